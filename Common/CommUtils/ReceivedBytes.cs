using System;
using System.Collections.Generic;

namespace CommUtils
{
    /// <summary>
    /// Bytes a data link has received and its protocol layer has not yet taken (thread-safe).
    /// </summary>
    internal class ReceivedBytes
    {
        private readonly List<byte> m_bytes = new List<byte>();

        public void Add(byte[] data)
        {
            lock (m_bytes)
            {
                m_bytes.AddRange(data);
            }
        }

        /// <summary>
        /// Hands newly received bytes to every handler of the link's DataReceivedEvent, each of which takes them with
        /// GetReceivedMessage: more than one protocol layer may be subscribed to the same link at a time, and each
        /// must get the bytes.
        /// </summary>
        public void Raise(object link, byte[] data, EventHandler handlers)
        {
            if (handlers == null)
            {
                // With no subscriber, the bytes wait for the next Take.
                Add(data);
                return;
            }
            // A copy is added for each handler just before it is called. Each handler must take
            // the bytes during its call, or the next handler gets them twice.
            foreach (EventHandler handler in handlers.GetInvocationList())
            {
                Add(data);
                handler(link, EventArgs.Empty);
            }
        }

        /// <summary>Takes all bytes received so far; null when there are none.</summary>
        public byte[] Take()
        {
            lock (m_bytes)
            {
                if (m_bytes.Count == 0)
                    return null;
                // Copying and clearing under one lock keeps bytes added meanwhile from being lost.
                byte[] data = m_bytes.ToArray();
                m_bytes.Clear();
                return data;
            }
        }
    }
}
