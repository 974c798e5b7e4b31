using System;
using CommUtils;

namespace Mboot
{
    /// <summary>
    /// A Mboot ScriptCommand parameter.
    /// </summary>
    /// 
    [Serializable]
    public class CommandParameter
    {
        private string m_name = string.Empty;
        private double m_offset = 0;
        private ushort m_IECType = 0;
        private ushort m_length = 0;
        /// <summary>
        /// The default is a boxed int 0, so GetValueAsString returns "0" until a value is set.
        /// </summary>
        private object m_value = 0;
        private IECTypeConverter m_converter = new IECTypeConverter();

        public CommandParameter(string name, double offset, ushort IECType, ushort length)
        {
            m_name = name;
            m_offset = offset;
            m_IECType = IECType;
            m_length = length;
        }

        /// <summary>
        /// Returns the parameter value as a byte array.
        /// </summary>
        /// <returns></returns>
        public byte[] GetValueAsByteArray()
        {
            // Byte arrays are returned as the same array reference. Changing the result changes
            // this parameter's value.
            if (m_IECType == (byte)CommInterfaces.IEC1131Types.ARRAY_OF_BYTES)
            {
                return (byte[])m_value; //Toavoid converting a byte array -> string -> byte array.
            }
            byte[] valueAsBytes = null;
            // Every other type passes through its string form. Convert.ToString formats numbers
            // with the current culture, so a double may come out with a comma.
            m_converter.ConvertToType(GetValueAsString(), m_IECType, ref valueAsBytes);
            return valueAsBytes;
        }

        /// <summary>
        /// Returns the parameter value as a string.
        /// </summary>
        /// <returns></returns>
        public string GetValueAsString()
        {
            return Convert.ToString(m_value);
        }

        /// <summary>
        /// Get or set the parameter value.
        /// </summary>
        public object Value
        {
            get { return m_value; }
            set { m_value = value; }
        }

        /// <summary>
        /// Name of the parameter.
        /// </summary>
        public string Name
        {
            get { return m_name; }
        }

        /// <summary>
        /// The parameters IEC type.
        /// </summary>
        public ushort IECType
        {
            get { return m_IECType; }
        }

        /// <summary>
        /// Byte offset where the parameter is placed in the command frame.
        /// The offset begins from 2.
        /// </summary>
        public double Offset
        {
            get { return m_offset; }
        }

        /// <summary>
        /// Parameter length.
        /// </summary>
        public ushort Length
        {
            get { return m_length; }
        }
    }
}
