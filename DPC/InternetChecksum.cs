using System;

namespace DPC
{
    /// <summary>
    /// Computes the ones' complement sum over big-endian 16-bit words. An odd length is padded with
    /// a trailing zero.
    /// </summary>
    public static class InternetChecksum
    {
        public static UInt16 CalculateChecksum(byte[] data)
        {
            UInt32 checksum = 0;
            UInt32 i = 0;
            byte[] dataArr = null;

            //if lenght of data is odd then we make new array with one extra 0 in the end of array
            if (data.Length % 2 != 0)
            {
                dataArr = new byte[data.Length + 1];
                Array.Copy(data, dataArr, data.Length);
            }
            else
            {
                dataArr = data;
            }

            //add 16 bits for the summary
            for (i = 0; i < dataArr.Length; i += 2)
            {
                // The high byte comes first. Bytes 0x01 0x02 0x03 give words 0x0102 and 0x0300,
                // which sum to 0x0402 and return 0xFBFD.
                checksum += (UInt32)(dataArr[i] << 8) + dataArr[i + 1];
            }

            //the carry from the top 16bits is added to the rest of the sum
            while (checksum >> 16 != 0)
            {
                // One fold can carry again, so this repeats. 0x1FFFF folds to 0x10000, then to
                // 0x0001.
                checksum = (checksum & 0xFFFF) + (checksum >> 16);
            }

            return (UInt16)~checksum;
        }

        public static bool ValidateChecksum(byte[] data)
        {
            UInt32 checksum = 0;
            UInt32 i = 0;
            byte[] dataArr = null;

            //if lenght of data is odd then we make new array with one extra 0 in the end of array
            if (data.Length % 2 != 0)
            {
                dataArr = new byte[data.Length + 1];
                Array.Copy(data, dataArr, data.Length);
            }
            else
            {
                dataArr = data;
            }

            //add 16 bits for the summary
            for (i = 0; i < dataArr.Length; i += 2)
            {
                checksum += (UInt32)(dataArr[i] << 8) + dataArr[i + 1];
            }

            //the carry from the top 16bits is added to the rest of the sum
            while (checksum >> 16 != 0)
            {
                checksum = (checksum & 0xFFFF) + (checksum >> 16);
            }

            // Data holding its correct checksum sums to 0xFFFF. An empty array sums to 0 and
            // fails.
            if (checksum == 0xFFFF)
            {
                return true;
            }

            return false;
        }
    }
}
