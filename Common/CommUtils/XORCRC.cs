namespace CommUtils
{
    /// <summary>
    /// XOR checksum of a frame.
    /// </summary>
    public class XORCRC
    {
        /// <summary>XOR of the first length bytes of frame.</summary>
        public byte CalculateChecksum(byte[] frame, uint length)
        {
            byte checksum = 0;
            // A length of 0 gives 0. length must not exceed frame.Length.
            for (uint i = 0; i < length; i++)
            {
                checksum ^= frame[i];
            }
            return checksum;
        }
    }
}
