/*
 * Serializes one block of load data as a byte array: type byte, block number, a four-byte
 * big-endian load address and a two-byte big-endian data length. These are followed by the data,
 * zero padding when encrypted, and a two-byte CRC. It uses the same build-then-checksum scheme as
 * the command frame but adds an address and a wider length field. Checksum regenerates the whole
 * frame on every read.
 */
using System;
using CommUtils;

namespace Mboot
{
    /// <summary>
    /// MBoot protocol's data frame.
    /// </summary>
    public class DataFrame
    {
        private byte m_type = 68;
        private byte m_blockNumber = 0;
        private bool m_encrypted = false;
        private uint m_dataAddress = 0;
        private byte[] m_data = null;
        private CRC CRC = new CRC(CRC.CRCMode.MODBUS);

        public DataFrame(byte blockNumber, uint dataAddress, byte[] data, bool encrypted)
        {
            m_encrypted = encrypted;
            m_blockNumber = blockNumber;
            m_dataAddress = dataAddress;
            m_data = data;
        }

        /// <summary>
        /// Returns data frame as a byte-array.
        /// Type(1) + Blocknumber(1) + DataAddress(4) + DataLength(2) + Data + CRC(2)
        /// </summary>
        /// <returns>byte[]</returns>
        public byte[] GetFrameAsByteArray()
        {
            uint ind = 0;
            byte[] frame = null;

            if (m_encrypted)
            {
                // Encrypted frames pad the data with zeros to a multiple of four. For example, 300
                // data bytes need (4 - 0) % 4 = 0 pad bytes and give a 310-byte frame, while 301
                // need 3 and give 314.
                frame = new byte[1 + 1 + 4 + 2 + DataLength + (4 - DataLength % 4) % 4 + 2];
            }
            else
            {
                frame = new byte[1 + 1 + 4 + 2 + DataLength + 2];
            }
            // The type byte comes from the field initializer and cannot be changed through the
            // constructor.
            frame[ind++] = Type;
            frame[ind++] = BlockNumber;
            // The address is written most significant byte first, so 0x00012345 gives 00 01 23 45.
            frame[ind++] = (byte)(DataAddress >> 24);
            frame[ind++] = (byte)(DataAddress >> 16);
            frame[ind++] = (byte)(DataAddress >> 8);
            frame[ind++] = (byte)(DataAddress >> 0);
            // The length is also big-endian, so 300 gives 0x01, 0x2C.
            frame[ind++] = (byte)(DataLength >> 8);
            frame[ind++] = (byte)(DataLength >> 0);
            for (int datacounter = 0; datacounter < DataLength; datacounter++)
            {
                frame[ind++] = Data[datacounter];
            }
            if (m_encrypted)
            {
                for (int datacounter = 0; datacounter < (4 - DataLength % 4) % 4; datacounter++)
                {
                    frame[ind++] = 0;
                }
            }
            try
            {
                // The checksum covers all bytes before the last two, padding included. If it
                // throws, the error is printed and the frame is returned with any unwritten bytes
                // left zero.
                byte[] checksum = CRC.ComputeChecksumBytes(frame, frame.Length - 2);
                for (int count = 0; count < checksum.Length; count++)
                {
                    frame[ind++] = checksum[count];
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.Message);
            }
            return frame;
        }

        /// <summary>
        /// Frame type.
        /// </summary>
        public byte Type
        {
            get
            {
                return m_type;
            }
        }

        /// <summary>
        /// Frame data load address.
        /// </summary>
        public uint DataAddress
        {
            get
            {
                return m_dataAddress;
            }
        }

        /// <summary>
        /// Frame data.
        /// </summary>
        public byte[] Data
        {
            get
            {
                return m_data;
            }
        }

        /// <summary>
        /// Frame data length.
        /// </summary>
        public ushort DataLength
        {
            get
            {
                // There is no null check here, so Data must be set before any length or frame is
                // read. The ushort cast keeps the low 16 bits, so 70000 bytes report 4464.
                return (ushort)m_data.Length;
            }
        }

        /// <summary>
        /// Frame block number.
        /// </summary>
        public byte BlockNumber
        {
            get
            {
                return m_blockNumber;
            }
        }

        /// <summary>
        /// Frame checksum as calculated by the CRC utility class.
        /// </summary>
        public ushort Checksum
        {
            get
            {
                ushort checksum = 0;
                byte[] frame = GetFrameAsByteArray();
                // The first trailing CRC byte becomes the high byte of the returned value.
                checksum += (ushort)(frame[frame.Length - 2] << 8);
                checksum += frame[frame.Length - 1];
                return checksum;
            }
        }
    }
}
