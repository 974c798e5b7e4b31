using System;

namespace DCTUtils.EventReporting
{
    /// <summary>
    /// An event of the program: a message and its kind.
    /// </summary>
    public class DCTEvent
    {
        /// <summary>
        /// Kinds of events. The code spells some kinds in two ways; the upper-case spellings (and Information)
        /// are aliases with the same value, so that they are counted and shown alike.
        /// </summary>
        public enum EventType
        {
            Error,
            Warning,
            Info,
            SimpleEvent,
            Debug,
            Debug_Communication,
            /// <summary>
            /// The aliases share values, so a switch can list only Error, Warning and Info. A case
            /// for an alias as well would be a duplicate-case compile error.
            /// </summary>
            ERROR = Error,
            WARNING = Warning,
            INFO = Info,
            Information = Info,
            INFORMATION = Info
        }

        private readonly string m_message;
        private readonly EventType m_type;
        private readonly DateTime m_time;

        public DCTEvent(string message, EventType type)
        {
            m_message = message;
            m_type = type;
            // Local time at creation; the log file prints it.
            m_time = DateTime.Now;
        }

        public string Message
        {
            get { return m_message; }
        }

        public EventType Type
        {
            get { return m_type; }
        }

        /// <summary>
        /// When the event was created.
        /// </summary>
        internal DateTime Time
        {
            get { return m_time; }
        }
    }
}
