using System.Collections.Generic;

namespace CommUtils
{
    /// <summary>
    /// Thread-safe first-in first-out buffer of messages.
    /// </summary>
    public class MessageBuffer
    {
        /// <summary>
        /// Every member locks this queue, so producers and consumers may run on different threads.
        /// </summary>
        private readonly Queue<object> m_items = new Queue<object>();

        public void Add(object item)
        {
            lock (m_items)
            {
                m_items.Enqueue(item);
            }
        }

        /// <summary>Takes the oldest message out of the buffer; null when it is empty.</summary>
        public object Next()
        {
            lock (m_items)
            {
                // null also means empty, so a null item that was added cannot be told apart from
                // no item.
                return m_items.Count > 0 ? m_items.Dequeue() : null;
            }
        }

        public void Clear()
        {
            lock (m_items)
            {
                m_items.Clear();
            }
        }

        public int Count
        {
            get
            {
                lock (m_items)
                {
                    return m_items.Count;
                }
            }
        }
    }
}
