namespace CommUtils
{
    /// <summary>
    /// 16-bit cyclic redundancy check.
    /// </summary>
    public class CRC
    {
        public enum CRCMode
        {
            MODBUS
        }

        private readonly ushort m_polynomial;
        private readonly ushort m_initialValue;

        /// <summary>
        /// CRCMode has only MODBUS, so every instance uses these constants.
        /// </summary>
        public CRC(CRCMode mode)
        {
            // MODBUS: reflected polynomial 0x8005, initial value 0xFFFF.
            m_polynomial = 0xA001;
            m_initialValue = 0xFFFF;
        }

        /// <summary>CRC of the first length bytes of data as two bytes, high byte first.</summary>
        public byte[] ComputeChecksumBytes(byte[] data, int length)
        {
            ushort crc = m_initialValue;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    // Shifts right with the reflected polynomial, so each byte is processed least
                    // significant bit first.
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ m_polynomial) : (ushort)(crc >> 1);
                }
            }
            // High byte first: a crc of 0x1234 gives { 0x12, 0x34 }.
            return new byte[] { (byte)(crc >> 8), (byte)crc };
        }
    }
}
