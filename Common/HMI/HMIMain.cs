/*
 * Runs the HMI protocol's host side over an IDataLinkLayer. SendMessage cuts a message into
 * frames, sends each frame through SendBlock and waits on m_sync until HandleFrame records the
 * drive's acknowledge, and then, if an answer is expected, until HandleFrame stores an ANSWER_M
 * message. Received bytes pile up in m_received, and HMIFraming.TakeNext takes complete frames off
 * them. Until the drive's first valid frame sets the mode to Online, a timer sends the host null
 * frame.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CommInterfaces;

namespace HMI
{
    /// <summary>
    /// The HMI protocol on a data link: frames (see HMIFraming) carry messages (see HMIMessage)
    /// between the host and the drive's application. Each frame is answered with DLE ACK, or with
    /// DLE NAK when its checksum is wrong, and is then sent again. The host sends its null frame until
    /// the drive answers; from the first frame or acknowledge of the drive on, the mode is Online.
    /// </summary>
    public class HMIMain : IProtocolLayer
    {
        #region Events
        public delegate void HMIFrameEventHandler(object sender, HMIEventArgs e);
        public delegate void HMIMessageEventHandler(object sender, HMIMessage e);
        public delegate void HMIDebugInfoEventHandler(object sender, string debugInfo);

        public event HMIFrameEventHandler FrameReceivedEvent;
        public event HMIFrameEventHandler FrameSentEvent;
        public event HMIMessageEventHandler MessageReceivedEvent;
        public event HMIMessageEventHandler MessageSentEvent;
        public event HMIDebugInfoEventHandler DebugInfoEvent;
        #endregion

        #region Private variables
        /// <summary>
        /// All four values are milliseconds or counts. Each attempt waits up to ACK_TIMEOUT for DLE
        /// ACK or NAK, and up to SEND_ATTEMPTS attempts are made per frame. After the last block,
        /// ANSWER_TIMEOUT bounds the wait for the answer. NULL_INTERVAL is the period of the null
        /// frames.
        /// </summary>
        private const int ACK_TIMEOUT = 2000;
        private const int ANSWER_TIMEOUT = 10000;
        private const int SEND_ATTEMPTS = 3;
        private const int NULL_INTERVAL = 100;

        private IDataLinkLayer m_link;
        private CommunicationModes m_mode = CommunicationModes.Offline;
        private uint m_maxMessageDataSize = 512;
        private uint m_maxBlockDataSize = 512;
        /// <summary>
        /// Received bytes not yet forming a complete frame; TakeNext leaves partial frames here for
        /// the next DataReceived.
        /// </summary>
        private List<byte> m_received = new List<byte>();
        /// <summary>
        /// Message bytes gathered from BLOCK frames until a LASTBLOCK completes the message.
        /// </summary>
        private List<byte> m_messageBytes = new List<byte>();
        private Timer m_nullTimer;
        // guards m_ack and m_answer; waiting senders are pulsed
        private object m_sync = new object();
        private HMIFrames m_ack = HMIFrames.UNDEFINED;
        private HMIMessage m_answer;
        /// <summary>
        /// Held for a whole message exchange, so messages do not interleave; the null timer only
        /// sends while it can take this lock.
        /// </summary>
        private object m_sendLock = new object();
        private bool m_closed;
        #endregion

        #region Constructor
        /// <summary>
        /// Opens the link and looks for the drive.
        /// </summary>
        public HMIMain(IDataLinkLayer link)
        {
            m_link = link;
            m_link.DataReceivedEvent += new EventHandler(DataReceived);
            m_link.OpenPort();
            // A due time of 0 sends the first null frame at once, then one every NULL_INTERVAL ms
            // until NullTimerEvent sees the Online mode.
            m_nullTimer = new Timer(new TimerCallback(NullTimerEvent), null, 0, NULL_INTERVAL);
        }
        #endregion

        #region Public members
        public CommunicationModes GetMode()
        {
            return m_mode;
        }

        /// <summary>Largest data field of a message.</summary>
        public uint MaxMessageDataSize
        {
            get { return m_maxMessageDataSize; }
            set { m_maxMessageDataSize = value; }
        }

        /// <summary>Largest number of message bytes in one frame.</summary>
        public uint MaxBlockDataSize
        {
            get { return m_maxBlockDataSize; }
            set { m_maxBlockDataSize = value; }
        }

        /// <summary>
        /// Stops and closes the link; the link object can be used again afterwards.
        /// </summary>
        public void Close()
        {
            // Set first so a timer callback already running returns instead of sending on a link
            // being closed.
            m_closed = true;
            m_nullTimer.Dispose();
            // A new delegate for the same method and instance compares equal, so this removes the
            // handler added in the constructor.
            m_link.DataReceivedEvent -= new EventHandler(DataReceived);
            m_mode = CommunicationModes.Offline;
            m_link.ClosePort();
        }
        #endregion

        #region Sending
        /// <summary>
        /// Sends a message in blocks and, when an answer is expected, waits for it.
        /// </summary>
        /// <returns>the answer (the message itself when none is expected); null on failure</returns>
        internal HMIMessage SendMessage(HMIMessage message, bool answerExpected)
        {
            if (message.DataField.Length > m_maxMessageDataSize)
            {
                LogDebugInfo("Message data field of " + message.DataField.Length + " bytes exceeds " + m_maxMessageDataSize + ".");
                return null;
            }
            lock (m_sendLock)
            {
                // The answer is cleared before any block goes out, so an ANSWER_M left from an
                // earlier exchange cannot be taken as this message's answer.
                lock (m_sync)
                {
                    m_answer = null;
                }
                byte[] bytes = message.ToBytes();
                // Clamps the block size to at least 1, so a MaxBlockDataSize of 0 cannot make the
                // loop below run forever. Example: 1100 message bytes with 512 give blocks of 512,
                // 512 and 76, and only the last is sent with control byte 0xA0.
                int blockSize = (int)Math.Max(1, Math.Min(m_maxBlockDataSize, int.MaxValue));
                for (int position = 0; position < bytes.Length; position += blockSize)
                {
                    int length = Math.Min(blockSize, bytes.Length - position);
                    byte[] block = new byte[length];
                    Array.Copy(bytes, position, block, 0, length);
                    bool last = position + length >= bytes.Length;
                    if (!SendBlock(last ? HMIFraming.CONTROL_LASTBLOCK : HMIFraming.CONTROL_BLOCK, block))
                    {
                        // A frame that failed all its attempts ends the message; later blocks are
                        // not sent and no answer is awaited.
                        return null;
                    }
                }
                if (MessageSentEvent != null)
                {
                    MessageSentEvent(this, message);
                }
                if (!answerExpected)
                {
                    return message;
                }
                lock (m_sync)
                {
                    int start = Environment.TickCount;
                    // Both m_ack and m_answer are pulsed on m_sync, so a wake-up may not be the
                    // answer. The remaining time is computed again each pass, so the whole wait
                    // stays within ANSWER_TIMEOUT.
                    while (m_answer == null)
                    {
                        int left = ANSWER_TIMEOUT - (Environment.TickCount - start);
                        if (left <= 0 || !Monitor.Wait(m_sync, left))
                        {
                            LogDebugInfo("No answer from the drive.");
                            return null;
                        }
                    }
                    return m_answer;
                }
            }
        }

        private bool SendBlock(byte control, byte[] data)
        {
            byte[] frame = HMIFraming.Build(control, data);
            HMIFrames type = control == HMIFraming.CONTROL_LASTBLOCK ? HMIFrames.LASTBLOCK : HMIFrames.BLOCK;
            for (int attempt = 0; attempt < SEND_ATTEMPTS; attempt++)
            {
                lock (m_sync)
                {
                    // The reset comes before the frame is sent, so an ACK that arrives before Wait
                    // is reached is still seen by the loop check.
                    m_ack = HMIFrames.UNDEFINED;
                }
                Transmit(frame, type);
                lock (m_sync)
                {
                    int start = Environment.TickCount;
                    while (m_ack == HMIFrames.UNDEFINED)
                    {
                        int left = ACK_TIMEOUT - (Environment.TickCount - start);
                        if (left <= 0 || !Monitor.Wait(m_sync, left))
                        {
                            break;
                        }
                    }
                    // A NAK or a timeout leads to another attempt with the same frame bytes; after
                    // SEND_ATTEMPTS failures the block counts as not sent.
                    if (m_ack == HMIFrames.POS_ACK)
                    {
                        return true;
                    }
                    LogDebugInfo((m_ack == HMIFrames.NEG_ACK ? "NAK" : "No acknowledge") + " from the drive, attempt " + (attempt + 1) + ".");
                }
            }
            return false;
        }

        private void Transmit(byte[] frame, HMIFrames type)
        {
            m_link.Transmit(new HMIFrame(frame));
            if (FrameSentEvent != null)
            {
                FrameSentEvent(this, new HMIEventArgs(HMIEventArgs.SENT, type, frame));
            }
        }

        private void NullTimerEvent(object state)
        {
            if (m_closed)
            {
                return;
            }
            if (m_mode == CommunicationModes.Online)
            {
                // Stops the timer once the drive has answered; null frames are only sent while not
                // online.
                m_nullTimer.Change(Timeout.Infinite, Timeout.Infinite);
                return;
            }
            // TryEnter skips this tick when a message is being sent, so a null frame is never
            // slipped in between a block and its acknowledge.
            if (Monitor.TryEnter(m_sendLock))
            {
                try
                {
                    Transmit(HMIFraming.Build(HMIFraming.CONTROL_NULL, new byte[] { 0, 0 }), HMIFrames.NULL_M);
                }
                catch (Exception ex)
                {
                    LogDebugInfo("Failed to send null frame. " + ex.Message);
                }
                finally
                {
                    Monitor.Exit(m_sendLock);
                }
            }
        }
        #endregion

        #region Receiving
        private void DataReceived(object sender, EventArgs e)
        {
            byte[] bytes = m_link.GetReceivedMessage();
            if (bytes == null)
            {
                return;
            }
            // Guards the buffer in case the link raises DataReceivedEvent again before this call
            // returns. The loop handles every complete frame now buffered, and bytes of an
            // unfinished frame stay for later.
            lock (m_received)
            {
                m_received.AddRange(bytes);
                HMIFrames type;
                byte[] frame;
                byte[] data;
                while (HMIFraming.TakeNext(m_received, out type, out frame, out data))
                {
                    HandleFrame(type, frame, data);
                }
            }
        }

        private void HandleFrame(HMIFrames type, byte[] frame, byte[] data)
        {
            if (FrameReceivedEvent != null)
            {
                FrameReceivedEvent(this, new HMIEventArgs(HMIEventArgs.RECEIVED, type, frame));
            }
            // An UNDEFINED frame is answered with NAK and does not switch the mode to Online.
            if (type == HMIFrames.UNDEFINED)
            {
                LogDebugInfo("Frame with a wrong checksum or control byte received.");
                Transmit(new byte[] { HMIFraming.DLE, HMIFraming.NAK }, HMIFrames.NEG_ACK);
                return;
            }
            if (m_mode != CommunicationModes.Online)
            {
                m_mode = CommunicationModes.Online;
                LogDebugInfo("Drive answers, online.");
            }
            // The drive's acknowledges are not acknowledged. They only wake the sender waiting in
            // SendBlock.
            if (type == HMIFrames.POS_ACK || type == HMIFrames.NEG_ACK)
            {
                lock (m_sync)
                {
                    m_ack = type;
                    Monitor.PulseAll(m_sync);
                }
                return;
            }
            // Every valid frame of the drive, null frames included, is answered with ACK.
            Transmit(new byte[] { HMIFraming.DLE, HMIFraming.ACK }, HMIFrames.POS_ACK);
            if (type == HMIFrames.BLOCK || type == HMIFrames.LASTBLOCK)
            {
                m_messageBytes.AddRange(data);
            }
            if (type == HMIFrames.LASTBLOCK)
            {
                // The gathered bytes are cleared even when they do not form a message, so a bad
                // message does not corrupt the next one.
                HMIMessage message = HMIMessage.FromBytes(m_messageBytes.ToArray());
                m_messageBytes.Clear();
                if (message == null)
                {
                    return;
                }
                if (MessageReceivedEvent != null)
                {
                    MessageReceivedEvent(this, message);
                }
                // Only ANSWER_M messages wake a waiting SendMessage; other messages reach only
                // MessageReceivedEvent.
                if (message.Type == (byte)HMIPrimitives.ANSWER_M)
                {
                    lock (m_sync)
                    {
                        m_answer = message;
                        Monitor.PulseAll(m_sync);
                    }
                }
            }
        }
        #endregion

        #region LogDebugInfo
        private void LogDebugInfo(string info)
        {
            if (DebugInfoEvent != null)
            {
                DebugInfoEvent(this, info);
            }
        }
        #endregion

        #region HMIFrame
        /// <summary>
        /// Frame bytes handed to the data link.
        /// </summary>
        private class HMIFrame : IMediaMessage
        {
            private byte[] m_data;

            public HMIFrame(byte[] data)
            {
                m_data = data;
            }

            public byte[] DataField { get { return m_data; } }
        }
        #endregion
    }
}
