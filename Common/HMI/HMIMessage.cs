using System;

namespace HMI
{
    /// <summary>
    /// An HMI message: primitive (1 byte), object (2 bytes, high byte first), data field.
    /// It is carried in the data of one or more frames (blocks).
    /// </summary>
    public class HMIMessage
    {
        private byte m_type;
        private ushort m_object;
        private byte[] m_dataField;

        public HMIMessage(byte type, ushort obj, byte[] dataField)
        {
            m_type = type;
            m_object = obj;
            // A null data field is stored as an empty array, so DataField and ToBytes never see
            // null.
            m_dataField = dataField ?? new byte[0];
        }

        /// <summary>The primitive (HMIPrimitives).</summary>
        public byte Type { get { return m_type; } }

        /// <summary>The object (HMIGlobalObjects).</summary>
        public ushort Object { get { return m_object; } }

        public byte[] DataField { get { return m_dataField; } }

        /// <summary>
        /// The message as it is cut into blocks.
        /// </summary>
        public byte[] ToBytes()
        {
            // Three header bytes, then the data: type 0x05, object 0x0102 and data {0xAA} give
            // {0x05, 0x01, 0x02, 0xAA}.
            byte[] bytes = new byte[3 + m_dataField.Length];
            bytes[0] = m_type;
            bytes[1] = (byte)(m_object >> 8);
            bytes[2] = (byte)m_object;
            Array.Copy(m_dataField, 0, bytes, 3, m_dataField.Length);
            return bytes;
        }

        /// <summary>
        /// The message from the joined data of its blocks; null when they are too short.
        /// </summary>
        public static HMIMessage FromBytes(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 3)
            {
                return null;
            }
            byte[] dataField = new byte[bytes.Length - 3];
            Array.Copy(bytes, 3, dataField, 0, dataField.Length);
            // The object is rebuilt high byte first, mirroring ToBytes. Exactly three bytes give
            // an empty data field.
            return new HMIMessage(bytes[0], (ushort)((bytes[1] << 8) | bytes[2]), dataField);
        }
    }
}
