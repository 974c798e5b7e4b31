using System.Collections.Generic;

namespace HMI
{
    /// <summary>
    /// The HMI frame: DLE STX, control byte, data, DLE ETX, checksum.
    /// A DLE (0x10) inside control byte and data is sent twice (10 10). The checksum is the
    /// CRC-8/MAXIM (polynomial 0x31 reflected, start 0) of control byte and data as they are before
    /// the DLE doubling; it follows DLE ETX as it is. The control byte has bit 7 set: 0x80 null frame,
    /// 0xA0 last block of a message, 0xC0 a block that more blocks follow. Besides the frames, DLE ACK
    /// (10 06) and DLE NAK (10 15) answer each frame. Examples: reset 10 02 A0 0A 00 01 10 03 9D,
    /// drive's null frame 10 02 80 00 10 03 2F, host's null frame 10 02 80 00 00 10 03 62.
    /// </summary>
    public static class HMIFraming
    {
        public const byte DLE = 0x10;
        public const byte STX = 0x02;
        public const byte ETX = 0x03;
        public const byte ACK = 0x06;
        public const byte NAK = 0x15;
        public const byte CONTROL_NULL = 0x80;
        public const byte CONTROL_LASTBLOCK = 0xA0;
        public const byte CONTROL_BLOCK = 0xC0;

        /// <summary>
        /// CRC-8/MAXIM of the control byte and the data.
        /// </summary>
        public static byte Checksum(byte control, byte[] data)
        {
            byte crc = AddToChecksum(0, control);
            foreach (byte b in data)
            {
                crc = AddToChecksum(crc, b);
            }
            return crc;
        }

        private static byte AddToChecksum(byte crc, byte value)
        {
            crc ^= value;
            for (int bit = 0; bit < 8; bit++)
            {
                // 0x8C is 0x31 with its bits reversed; the reflected CRC shifts right and feeds in
                // the low bit first.
                crc = (byte)((crc & 1) != 0 ? (crc >> 1) ^ 0x8C : crc >> 1);
            }
            return crc;
        }

        /// <summary>
        /// Builds the frame bytes for a control byte and its data.
        /// </summary>
        public static byte[] Build(byte control, byte[] data)
        {
            // Six bytes are fixed (DLE STX, control, DLE ETX, checksum); the other two leave room
            // for two doubled DLEs before the list grows.
            List<byte> frame = new List<byte>(data.Length + 8);
            frame.Add(DLE);
            frame.Add(STX);
            // The control byte is never doubled; 0x80, 0xA0 and 0xC0 all differ from 0x10.
            frame.Add(control);
            foreach (byte b in data)
            {
                frame.Add(b);
                if (b == DLE)
                {
                    frame.Add(DLE);
                }
            }
            frame.Add(DLE);
            frame.Add(ETX);
            // The checksum is computed over the undoubled data and is written once, even when it
            // is 0x10.
            frame.Add(Checksum(control, data));
            return frame.ToArray();
        }

        /// <summary>
        /// Takes the next complete frame or DLE ACK / DLE NAK off the front of the buffer; bytes that
        /// belong to neither are dropped. Returns false while nothing complete is there.
        /// A frame with a wrong checksum or an unknown control byte gives UNDEFINED.
        /// </summary>
        /// <param name="buffer">received bytes</param>
        /// <param name="type">kind of the frame taken</param>
        /// <param name="frame">the bytes taken, as on the wire</param>
        /// <param name="data">the frame's data (without control byte); null for ACK and NAK</param>
        public static bool TakeNext(List<byte> buffer, out HMIFrames type, out byte[] frame, out byte[] data)
        {
            type = HMIFrames.UNDEFINED;
            frame = null;
            data = null;
            while (true)
            {
                // With no DLE anywhere, nothing in the buffer can start a frame, so all of it is
                // dropped.
                int start = buffer.IndexOf(DLE);
                if (start < 0)
                {
                    buffer.Clear();
                    return false;
                }
                buffer.RemoveRange(0, start);
                // Two bytes are needed to tell DLE ACK, DLE NAK and DLE STX apart; the lone DLE
                // stays in the buffer.
                if (buffer.Count < 2)
                {
                    return false;
                }
                if (buffer[1] == ACK || buffer[1] == NAK)
                {
                    type = buffer[1] == ACK ? HMIFrames.POS_ACK : HMIFrames.NEG_ACK;
                    frame = buffer.GetRange(0, 2).ToArray();
                    buffer.RemoveRange(0, 2);
                    return true;
                }
                if (buffer[1] != STX)
                {
                    // Only the DLE is dropped, so a DLE at the next byte can still start a frame.
                    buffer.RemoveAt(0);
                    continue;
                }

                List<byte> content = new List<byte>();
                int i = 2;
                while (true)
                {
                    if (i >= buffer.Count)
                    {
                        // Incomplete: the bytes stay in the buffer and the next call parses the
                        // frame again from its start.
                        return false;
                    }
                    if (buffer[i] != DLE)
                    {
                        content.Add(buffer[i]);
                        i++;
                        continue;
                    }
                    if (i + 1 >= buffer.Count)
                    {
                        return false;
                    }
                    if (buffer[i + 1] == DLE)
                    {
                        content.Add(DLE);
                        i += 2;
                        continue;
                    }
                    if (buffer[i + 1] == ETX)
                    {
                        // The checksum byte after DLE ETX has not arrived yet.
                        if (i + 2 >= buffer.Count)
                        {
                            return false;
                        }
                        frame = buffer.GetRange(0, i + 3).ToArray();
                        byte checksum = buffer[i + 2];
                        buffer.RemoveRange(0, i + 3);
                        // An empty frame (DLE STX DLE ETX, checksum) stays UNDEFINED with data
                        // null.
                        if (content.Count > 0)
                        {
                            data = content.GetRange(1, content.Count - 1).ToArray();
                            if (Checksum(content[0], data) == checksum)
                            {
                                type = GetFrameType(content[0], data);
                            }
                        }
                        return true;
                    }
                    // A DLE that neither doubles a DLE nor ends the frame: the frame is broken.
                    frame = buffer.GetRange(0, i).ToArray();
                    buffer.RemoveRange(0, i);
                    return true;
                }
            }
        }

        private static HMIFrames GetFrameType(byte control, byte[] data)
        {
            switch (control)
            {
                case CONTROL_NULL:
                    // The drive's null frame carries one zero byte and the host's carries two; any
                    // other null data is UNDEFINED.
                    if (data.Length == 1 && data[0] == 0)
                    {
                        return HMIFrames.NULL_NX;
                    }
                    if (data.Length == 2 && data[0] == 0 && data[1] == 0)
                    {
                        return HMIFrames.NULL_M;
                    }
                    return HMIFrames.UNDEFINED;
                case CONTROL_LASTBLOCK:
                    return HMIFrames.LASTBLOCK;
                case CONTROL_BLOCK:
                    return HMIFrames.BLOCK;
                default:
                    return HMIFrames.UNDEFINED;
            }
        }
    }
}
