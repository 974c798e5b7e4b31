// Stand-in for the drive: placeholder of the application's HMI side (the HMI issue replaces this file).
using System.Collections.Generic;

namespace MbootDevice
{
    /// <summary>
    /// The HMI side of the drive's application: null frames while idle, answers to HMI frames, the HMI reset.
    /// </summary>
    internal class HmiSide
    {
        public HmiSide(string fileRoot)
        {
        }

        /// <summary>What the application sends every ~100 ms while idle.</summary>
        public byte[] NullFrame()
        {
            return new byte[] { 0x10, 0x02, 0x80, 0x00, 0x10, 0x03, 0x93 };
        }

        /// <summary>Consumes complete HMI frames from buffer; returns the bytes to send (or null).</summary>
        public byte[] Receive(List<byte> buffer)
        {
            buffer.Clear();
            return null;
        }

        /// <summary>True once the host has sent the HMI reset.</summary>
        public bool ResetRequested
        {
            get { return false; }
        }
    }
}
