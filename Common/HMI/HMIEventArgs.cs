using System;

namespace HMI
{
    /// <summary>
    /// A frame sent or received by HMIMain.
    /// </summary>
    public class HMIEventArgs : EventArgs
    {
        /// <summary>
        /// The values stored in MessageType.
        /// </summary>
        public const byte SENT = 1;
        public const byte RECEIVED = 2;

        private byte m_messageType;
        /// <summary>
        /// Stored as a byte; cast FrameType back to HMIFrames before comparing.
        /// </summary>
        private byte m_frameType;
        private byte[] m_messageFrame;

        public HMIEventArgs(byte messageType, HMIFrames frameType, byte[] messageFrame)
        {
            m_messageType = messageType;
            m_frameType = (byte)frameType;
            // The array is kept as given, not copied, so every handler sees any change a handler
            // makes to it.
            m_messageFrame = messageFrame;
        }

        /// <summary>SENT (1) or RECEIVED (2).</summary>
        public byte MessageType { get { return m_messageType; } }

        /// <summary>The kind of frame (HMIFrames).</summary>
        public byte FrameType { get { return m_frameType; } }

        /// <summary>The frame's bytes as on the wire.</summary>
        public byte[] MessageFrame { get { return m_messageFrame; } }
    }
}
