/*
 * Holds one command as a numeric value, a name and an ordered list of typed parameters, and packs
 * or reads those parameters. GetFrameAsCommandFrame lays each parameter out at its offset in a
 * data block sized from the last parameter and wraps the block in a CommandFrame, reversing what
 * MessageParser.GetScriptCommandFrame does. The lookup and edit methods act on the first parameter
 * whose name matches exactly and throw when none does.
 */
using System;
using System.Collections.Generic;
using CommUtils;


namespace Mboot
{

    /// <summary>
    /// Defines script command frame which consist of CommandFrame and CommandParameters
    /// </summary>
    [Serializable]
    public class ScriptCommandFrame
    {
        #region Variables

        /// <summary>
        /// Command value carried into the CommandFrame built by GetFrameAsCommandFrame.
        /// </summary>
        private ushort m_value;
        private List<CommandParameter> m_parameters = new List<CommandParameter>();
        private IECTypeConverter m_converter = new IECTypeConverter();
        private string m_name = string.Empty;       

        #endregion

        #region Public methods
        #region Constructor
        public ScriptCommandFrame(string name, ushort value)
        {
            m_name = name;
            m_value = value;
        }
        #endregion
        #region GetFrameAsCommandFrame
        /// <summary>
        /// With no parameters, the frame carries null data. Otherwise the buffer length is the last
        /// parameter's offset plus its Length, or plus its value's byte count when Length is 0, and
        /// the data is cut back to where the last parameter ends.
        /// </summary>
        public CommandFrame GetFrameAsCommandFrame()
        {
            if (Parameters.Count != 0)
            {
                 ushort length = 0;
                
                if (Parameters[Parameters.Count - 1].Length != 0)
                {
                    length = Convert.ToUInt16((ushort)Parameters[Parameters.Count - 1].Offset +
                        Parameters[Parameters.Count - 1].Length);                            
                }
                else
                {
                    length = Convert.ToUInt16((ushort)Parameters[Parameters.Count - 1].Offset +
                        Parameters[Parameters.Count-1].GetValueAsByteArray().Length);
                }
                byte[] frameData = new byte[length];
                
                ushort dataPlace = 0;

                foreach (CommandParameter parameter in m_parameters)
                {
                    dataPlace = (ushort)parameter.Offset;                

                    if (parameter.IECType == (byte)CommInterfaces.IEC1131Types.BIT)
                    {
                            // Uses the same offset rule as the parser: Offset 3.5 sets or clears
                            // mask 0x20 in byte 3. The buffer starts zeroed, so several BIT
                            // parameters can share one byte.
                            byte temp = (byte)(parameter.Offset * 10 % 10);
                            temp = (byte)(1 << temp);   

                        if (Convert.ToInt32(parameter.GetValueAsString()) == 0)
                        {
                            frameData[dataPlace] = (byte)(frameData[dataPlace] & (~temp));
                        }

                        else
                        {
                            frameData[dataPlace] = (byte)(frameData[dataPlace] | temp);
                        }       
                        dataPlace++;
                    }
                    else if (parameter.IECType == (byte)CommInterfaces.IEC1131Types.WSTRING ||
                             parameter.IECType == (byte)CommInterfaces.IEC1131Types.ARRAY_OF_BYTES)
                    {
                        byte[] array = parameter.GetValueAsByteArray();

                        for (int i = 0; i < array.Length; i++)
                        {
                            frameData[dataPlace] = array[i];
                            dataPlace++;
                        }

                        // A zero terminator is added only while room remains in the buffer; with
                        // Length 8 at offset 4 and a 3-byte value, the bytes go to 4 to 6 and the
                        // zero to 7.
                        if (dataPlace < frameData.Length)
                            frameData[dataPlace++] = 0;
                    }       
                    else
                    {
                        byte[] array = parameter.GetValueAsByteArray();

                        // Written in reverse byte order, matching the reversal done when parsing.
                        for (int i = (array.Length - 1); i >= 0; i--)
                        {
                            frameData[dataPlace] = array[i];
                            dataPlace++;
                        }
                    }
                    // After the last parameter, the buffer is trimmed to dataPlace. If that last
                    // parameter is the array from the example above, the 12-byte buffer becomes 8
                    // bytes; with Length 0 and the same value, the buffer is 7 bytes and no
                    // terminator fits.
                    if (parameter == Parameters[Parameters.Count - 1])
                    {
                        byte[] tempFrameData = new byte[dataPlace];
                        Array.Copy(frameData, tempFrameData, dataPlace);
                        frameData = tempFrameData;
                    }
                }
               return new CommandFrame(Value, frameData, false);
            }
            else
            {
                return new CommandFrame(Value, null, false);
            }
        }
        #endregion
        #region GetFrameAsByteArray
        public byte[] GetFrameAsByteArray()
        {
            return GetFrameAsCommandFrame().GetFrameAsByteArray();
        }
        #endregion
        #region AddParameter
        public void AddParameter(CommandParameter parameter)
        {
            m_parameters.Add(parameter);
        }
        #endregion
        #region GetParameterAsString
        public string GetParameterAsString(string name)
        {
            foreach (CommandParameter param in Parameters)
            {
                if (param.Name.Equals(name))
                {
                    // Convert.ToString covers string and int values; a byte-array value yields its
                    // type name rather than its contents.
                    return Convert.ToString(param.Value);                    
                }
            }   
            throw new Exception("Parameter not found.");
        }
        #endregion
        #region GetParameterAsByteArray
        public byte[] GetParameterAsByteArray(string name)
        {  
            foreach (CommandParameter param in Parameters)
            {
                if (param.Name.Equals(name))
                {
                    // Only values stored as byte arrays, such as ARRAY_OF_BYTES values filled by
                    // the parser, can be returned here.
                    if (param.Value is byte[])
                    {
                        return (byte[])param.Value;
                    }
                    else
                    {
                        throw new Exception("Parameter can't be returned as byte array");
                    }
                }
            }
            throw new Exception("Parameter not found.");
        }
        #endregion
        #region EditParameter
        public void EditParameter(string name, byte[] value)
        {
            foreach (CommandParameter param in Parameters)
            {
                if (param.Name.Equals(name))
                {
                    // The byte-array overload stores the value without validation.
                    param.Value = value;                    
                    return;
                }
            }
            throw new Exception("Parameter not found.");                
        }

        public void EditParameter(string name, string value)
        {
            foreach (CommandParameter param in Parameters)
            {
                if (param.Name.Equals(name))
                {
                    string error = string.Empty;
                    object tempValue = null;

                    // The string is checked against the parameter's type and then stored as the
                    // original string, not as the converted tempValue; an invalid value throws and
                    // leaves the parameter unchanged.
                    if (!m_converter.ValidateValue(param.IECType, value, ref tempValue, out error))
                    {
                        throw new Exception("Value invalid. " + error);
                    }

                    param.Value = value;
                    
                    return;
                }
            }
            throw new Exception("Parameter not found.");
        }
        #endregion
        #endregion

        #region Public properties
        #region Parameters
        /// <summary>
        /// Returns the live list, so changes a caller makes to it alter this frame directly.
        /// </summary>
        public List<CommandParameter> Parameters
        {
            get
            {
                return m_parameters;
            }
        }
        #endregion
        #region Value
        public ushort Value
        {
            get
            {
                return m_value;
            }
        }
        #endregion
        #region Name
        public string Name
        {
            get
            {
                return m_name;
            }
        }
        #endregion
        #endregion
    }
}
