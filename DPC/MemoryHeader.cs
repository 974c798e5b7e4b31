/*
 * Parses the fixed header at the start of a memory image. Two marker bytes select the byte order,
 * and a version word picks a 16-bit layout (1) or a 32-bit layout (2) for the size field, followed
 * by the checksum and the entry count. For little-endian images each multi-byte field is reversed
 * in place in the caller's array, so it can be read big-endian afterwards; the array is therefore
 * altered. ValidateChecksum sums the whole header, and it builds a recomputed checksum only for
 * the failure message.
 */
using System;

namespace DPC
{
    internal class MemoryHeader
    {
        private bool littleEndian = false;
        private bool version16Bit = false;
        private UInt32 memorySize; //total memory size of file (16 or 32 bits)
        private UInt16 checkSum; //checksum (16 bits)
        private UInt16 entries; //number of the base properties (16 bits)

        /// <summary>
        /// Version 2 layout: bytes 0-1 marker, 2-3 version, 4-7 size, 8-9 checksum, 10-11 entries.
        /// Version 1 layout: 4-5 size, 6-7 checksum, 8-9 entries. Any marker other than 0x4D48 or
        /// 0x484D throws.
        /// </summary>
        public MemoryHeader(byte[] data)
        {
            //endiannes
            if (data[0] == 0x4D && data[1] == 0x48)
            {
                littleEndian = false;
            }
            else if (data[0] == 0x48 && data[1] == 0x4D) // "HM"
            {
                littleEndian = true;
            }
            else
            {
                throw new Exception("Invalid Endianity.");
            }

            // The version word has to be put into big-endian order before it is read, because the
            // layout chosen below depends on it.
            if (littleEndian)
            {
                SwitchEndianity.Swap(2, 3, data);
            }

            // version
            UInt16 version = (UInt16)(data[3] + (data[2] << 8));
            if (version == 1)
            {
                version16Bit = true;
            }
            else if (version == 2)
            {
                version16Bit = false;
            }
            else
            {
                throw new Exception("Invalid Version.");
            }

            if (version16Bit)
            {
                if (littleEndian)
                {
                    SwitchEndianity.Swap(4, 5, data);
                    SwitchEndianity.Swap(8, 9, data);
                }

                memorySize = (UInt16)(data[5] + (data[4] << 8));
                checkSum = (UInt16)(data[7] + (data[6] << 8));
                entries = (UInt16)(data[9] + (data[8] << 8));
            }
            else
            {
                if (littleEndian)
                {
                    SwitchEndianity.Swap(4, 7, data);
                    SwitchEndianity.Swap(10, 11, data);
                }

                memorySize = (UInt32)(data[7] + (data[6] << 8) + (data[5] << 16) + (data[4] << 24));
                checkSum = (UInt16)(data[9] + (data[8] << 8));
                entries = (UInt16)(data[11] + (data[10] << 8));
            }
        }

        /// <summary>
        /// Passes only when the ones'-complement sum of the header, including its stored checksum,
        /// equals 0xFFFF.
        /// </summary>
        public void ValidateChecksum(byte[] memoryHeader)
        {
            if (!InternetChecksum.ValidateChecksum(memoryHeader))
            {
                throw new Exception("MemoryHeader Checksum validation failed. Checksum calculated from data: " + CalculateChecksum(memoryHeader).ToString() + ", received Checksum: " + checkSum.ToString() + ".");
            }
        }

        /// <summary>
        /// Zeroes the checksum field in the passed array itself, so the caller's bytes change. The
        /// result is the checksum that would belong in that field.
        /// </summary>
        private UInt16 CalculateChecksum(byte[] memoryHeader)
        {
            if (version16Bit)
            {
                memoryHeader[6] = 0x00;
                memoryHeader[7] = 0x00;
            }
            else
            {
                memoryHeader[8] = 0x00;
                memoryHeader[9] = 0x00;
            }

            return InternetChecksum.CalculateChecksum(memoryHeader);
        }

        public bool LittleEndian
        {
            get { return littleEndian; }
        }

        public bool Version16Bit
        {
            get { return version16Bit; }
        }

        public UInt32 MemorySize
        {
            get { return memorySize; }
        }

        public UInt16 Entries
        {
            get { return entries; }
        }
    }
}
