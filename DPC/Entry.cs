/*
 * Decodes one record of the memory entry table into an ID and an offset. A record is 4 bytes (two
 * 16-bit values) or 8 bytes (two 32-bit values), assembled big-endian with the high byte first.
 * When littleEndian is set, each half is first passed through SwitchEndianity.Swap: indices 0–1
 * and 2–3 for 4 bytes, and 0–3 and 4–7 for 8 bytes. For example, the 4 bytes 00 02 01 F4 without
 * swapping give ID 2 and offset 500.
 */
using System;

namespace DPC
{
    public class Entry
    {
        private UInt32 m_Id;
        private UInt32 m_offset;

        public Entry(uint address, uint length, Byte[] data, bool littleEndian)
        {
            // Checks the record length only against the whole buffer. A record starting too near
            // the end is rejected by Array.Copy instead.
            if (length > data.Length)
            {
                throw new Exception("Invalid Entry array size.");
            }

            byte[] entry = new byte[length];

            Array.Copy(data, address, entry, 0, length);

            switch (length)
            {
                case 4:
                case 8:
                    if (littleEndian)
                    {
                        SwitchEndianity.Swap(0, (length / 2) - 1, entry);
                        SwitchEndianity.Swap((length / 2), (length - 1), entry);
                    }

                    if (length == 4)
                    {
                        m_Id = (UInt16)(entry[1] + (entry[0] << 8));
                        m_offset = (UInt16)(entry[3] + (entry[2] << 8));

                    }
                    else if (length == 8)
                    {
                        m_Id = (UInt32)(entry[3] + (entry[2] << 8) + (entry[1] << 16) + (entry[0] << 24));
                        m_offset = (UInt32)(entry[7] + (entry[6] << 8) + (entry[5] << 16) + (entry[4] << 24));
                    }

                    break;

                // Any length other than 4 or 8 throws here, after the copy.
                default:
                    if (length != 4 && length != 8)
                    {
                        throw new Exception("Invalid length.");
                    }

                    break;
            }
        }

        public UInt32 ID
        {
            get
            {
                return m_Id;
            }
        }
        public UInt32 Offset
        {
            get
            {
                return m_offset;
            }
        }
    }
}
