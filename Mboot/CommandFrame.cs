/*
 * Serializes one command as a byte array: type byte, command high byte first, one-byte data
 * length, data, zero padding when encrypted, then a two-byte CRC. GetFrameAsByteArray builds the
 * frame from the constructor's values through the properties. Checksum rebuilds the whole frame on
 * each read and combines its last two bytes.
 */
using System;
using CommUtils;

namespace Mboot
{
    /// <summary>
    /// MBoot protocol's Command-frame.
    /// </summary>
    public class CommandFrame
    {
        private byte m_type = 67;
        private ushort m_command;
        private byte[] m_data;
        private CRC CRC = new CRC(CRC.CRCMode.MODBUS);
        private bool m_encrypted;

        public CommandFrame(ushort command, byte[] data, bool encrypted)
        {
            m_encrypted = encrypted;
            m_command = command;
            m_data = data;
        }

        /// <summary>
        /// Returns command frame as a byte-array.
        /// Type(1) + Command(2) + DataLength(1) + Data + CRC(2)
        /// </summary>
        /// <returns>byte[]</returns>
        public byte[] GetFrameAsByteArray()
        {
            uint ind = 0;
            byte[] frame = null;

            if (m_encrypted)
            {
                // When encrypted, the data is zero-padded to a multiple of four bytes. For
                // example, 5 data bytes give (4 - 5 % 4) % 4 = 3 pad bytes and a 14-byte frame,
                // while 8 data bytes give 0 pad bytes.
                frame = new byte[1 + 2 + 1 + DataLength + (4 - DataLength % 4) % 4 + 2];
            }
            else
            {
                frame = new byte[1 + 2 + 1 + DataLength + 2];
            }

            frame[ind++] = Type;
            // The command is written high byte first, so 0x1234 becomes 0x12, 0x34.
            frame[ind++] = (byte)(Command >> 8);
            frame[ind++] = (byte)(Command >> 0);
            frame[ind++] = DataLength;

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
                // The CRC covers every byte before the last two, padding included, and is written
                // into those last two bytes. If the computation throws, the message is printed and
                // the frame is still returned, with any unwritten bytes left zero.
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
        /// Frame command.
        /// </summary>
        public ushort Command
        {
            get
            {
                return m_command;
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
        public byte DataLength
        {
            get
            {
                if (m_data == null)
                {
                    return 0;
                }
                // The byte cast keeps only the low eight bits, so a 300-byte array reports 44, and
                // only 44 data bytes are copied into the frame.
                return (byte)m_data.Length;
            }
        }

        /// <summary>
        /// Frame checksum as calculated by the CRC utility class
        /// </summary>
        public ushort Checksum
        {
            get
            {
                ushort checksum = 0;
                byte[] frame = GetFrameAsByteArray();
                // The first of the two trailing CRC bytes becomes the high byte of the returned
                // value.
                checksum += (ushort)(frame[frame.Length - 2] << 8);
                checksum += frame[frame.Length - 1];
                return checksum;
            }
        }
    }
}
