/*
 * Builds a transport frame of type, level, a two-byte big-endian length, the payload and a
 * trailing XOR checksum byte. The constructor keeps the given array reference, and serialization
 * reads it on every call, so the Checksum property rebuilds the whole frame each time.
 */
using System;

namespace Mboot
{
    public class TransportFrame
    {
        private byte m_type;
        private byte m_level;
        private byte[] m_data;
        CommUtils.XORCRC CRC = new CommUtils.XORCRC();

        public TransportFrame(byte type, byte level, byte[] data)
        {
            m_type = type;
            m_level = level;
            m_data = data;
        }

        public byte[] GetFrameAsByteArray()
        {
            uint index = 0;
            // Four header bytes, then the payload, then one checksum byte; a 3-byte payload gives
            // 8 bytes.
            byte[] frame = new byte[(int)TransportFrameDefinitions.DATA + DataLength + 1];
            frame[index++] = this.Type;
            frame[index++] = this.Level;
            // High byte first; a 300-byte payload writes 0x01 then 0x2C.
            frame[index++] = (byte)(DataLength >> 8); //higher part of datalength
            frame[index++] = (byte)DataLength;        //lower part of datalength
            for (int i = 0; i < DataLength; ++i)
            {
                frame[index++] = this.Data[i];
            }
            // Length minus one is passed as the count, leaving out the still-empty checksum slot.
            frame[index] = CRC.CalculateChecksum(frame, (uint)frame.Length - 1);
            return frame;
        }

        public byte Type
        {
            get { return m_type; }
        }

        public byte Level
        {
            get { return m_level; }
        }

        public byte[] Data
        {
            get { return m_data; }
        }

        public UInt16 DataLength
        {
            get { return (ushort)m_data.Length; }
        }

        /// <summary>
        /// Returns XOR/CheckSum of transport frame
        /// </summary>
        public byte Checksum 
        {
            get 
            {
                byte[] fromFrame = GetFrameAsByteArray();
                // Returns the last byte of a freshly rebuilt frame.
                return fromFrame[fromFrame.Length - 1];
 
            }
        
        }
    }
}
