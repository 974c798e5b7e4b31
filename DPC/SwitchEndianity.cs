/*
 * Reverses the bytes data[start..end] in place, end included, for example Swap(4, 7) turns 01 02
 * 03 04 into 04 03 02 01.
 */
using System;

namespace DPC
{
    static class SwitchEndianity
    {
        public static void Swap(UInt32 start, UInt32 end, byte[] data)
        {
            byte[] tmp = new byte[(end - start + 1)];

            for (int i = (int)start; i <= end; i++)
            {
                // For i = start the byte lands at tmp[end - start], the last slot.
                tmp[end - i] = data[i];
            }

            int index = (int)start;
            Array.ForEach(tmp, delegate(byte val) { data[index] = val; ++index; });
        }
    }
}
