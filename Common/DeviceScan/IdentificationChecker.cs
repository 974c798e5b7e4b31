using System;
using System.Text;
using HMI;

namespace DeviceScan
{
    /// <summary>
    /// Reads the drive's identification over HMI: READ_NX to PLC_OBJECT without data; the drive
    /// answers with an error code, the device type (2 bytes, high byte first) and the M-code
    /// (Welvovia code, 8 ISO-8859-1 characters filled up with 0 bytes).
    /// </summary>
    public class IdentificationChecker
    {
        private const int MCODE_SIZE = 8;

        private HMIMain m_HMI;

        public IdentificationChecker(HMIMain hmi)
        {
            m_HMI = hmi;
        }

        public bool CheckIdentification(out IdentificationStructure id)
        {
            // id is never null, even when false is returned.
            id = new IdentificationStructure();
            HMIMessage answer = m_HMI.SendMessage(new HMIMessage((byte)HMIPrimitives.READ_NX, (ushort)HMIGlobalObjects.PLC_OBJECT, null), true);
            // 11 bytes are needed: error code, 2 type bytes, 8 M-code bytes. Any nonzero error
            // code gives false; extra bytes are ignored.
            if (answer == null || answer.Object != (ushort)HMIGlobalObjects.PLC_OBJECT
                || answer.DataField.Length < 3 + MCODE_SIZE || answer.DataField[0] != 0)
            {
                return false;
            }
            // High byte first: 0x01 0x2C gives 300.
            id.DeviceType = (ushort)((answer.DataField[1] << 8) | answer.DataField[2]);
            id.WelvoviaCode = new byte[MCODE_SIZE];
            Array.Copy(answer.DataField, 3, id.WelvoviaCode, 0, MCODE_SIZE);
            return true;
        }

        /// <summary>
        /// The M-code as text.
        /// </summary>
        public string GetAsString(byte[] welvoviaCode)
        {
            // Trailing 0 bytes are removed: "AB" with six 0 bytes gives "AB".
            return Encoding.GetEncoding("iso-8859-1").GetString(welvoviaCode).TrimEnd('\0');
        }
    }
}
