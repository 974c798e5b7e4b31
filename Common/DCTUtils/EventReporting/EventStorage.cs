using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DCTUtils.EventReporting
{
    /// <summary>
    /// The events of the program (thread-safe): counters, the report window's list and the log file.
    /// </summary>
    public static class EventStorage
    {
        private static readonly List<DCTEvent> m_events = new List<DCTEvent>();

        /// <summary>
        /// Raised by AddAndReport (the main window shows the event in a message box).
        /// </summary>
        public static event ReportNowEvent ReportEvent;

        public static void AddEvent(DCTEvent e)
        {
            lock (m_events)
            {
                m_events.Add(e);
            }
        }

        /// <summary>
        /// Adds the event and raises ReportEvent with it.
        /// </summary>
        public static void AddAndReport(DCTEvent e)
        {
            AddEvent(e);

            // The local copy keeps a handler removed on another thread, between the check and the
            // call, from giving a null call.
            ReportNowEvent handler = ReportEvent;
            if (handler != null)
            {
                // Called on the caller's thread, outside the lock.
                handler(e);
            }
        }

        /// <summary>
        /// A copy of the events so far, oldest first.
        /// </summary>
        public static List<DCTEvent> Events
        {
            get
            {
                lock (m_events)
                {
                    // The copy is taken under the lock, so callers can enumerate it while other
                    // threads add events.
                    return new List<DCTEvent>(m_events);
                }
            }
        }

        public static int ErrorCount
        {
            // Aliases such as ERROR share this value, so those events are counted too.
            get { return Count(DCTEvent.EventType.Error); }
        }

        public static int WarningCount
        {
            get { return Count(DCTEvent.EventType.Warning); }
        }

        public static int InfoCount
        {
            get { return Count(DCTEvent.EventType.Info); }
        }

        /// <summary>
        /// Writes the error, warning and info events (each when its flag is set) to a text file
        /// (the event log of production mode).
        /// </summary>
        public static void WriteLogFile(bool errors, bool warnings, bool infos, string filePath, string title)
        {
            WriteLogFile(errors, warnings, infos, false, false, filePath, title);
        }

        /// <summary>
        /// Writes the events of the kinds whose flags are set to a text file: errors, warnings, infos,
        /// simple events, debug events (Debug and Debug_Communication). One line per event: time, kind, message.
        /// </summary>
        public static void WriteLogFile(bool errors, bool warnings, bool infos, bool simpleEvents, bool debugEvents, string filePath, string applicationName)
        {
            StringBuilder log = new StringBuilder();
            log.AppendLine(applicationName);
            log.AppendLine("Event log " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            // The counts cover all events, including kinds the flags leave out of the list below.
            log.AppendLine("Errors: " + ErrorCount + ", warnings: " + WarningCount + ", infos: " + InfoCount);
            log.AppendLine();

            // Events is a copy, so events added while the file is being written are left out.
            foreach (DCTEvent e in Events)
            {
                string kind;
                bool include;
                switch (e.Type)
                {
                    case DCTEvent.EventType.Error: kind = "ERROR"; include = errors; break;
                    case DCTEvent.EventType.Warning: kind = "WARNING"; include = warnings; break;
                    case DCTEvent.EventType.Info: kind = "INFO"; include = infos; break;
                    case DCTEvent.EventType.SimpleEvent: kind = "EVENT"; include = simpleEvents; break;
                    // Debug and Debug_Communication share the debugEvents flag.
                    default: kind = "DEBUG"; include = debugEvents; break;
                }

                if (include)
                {
                    log.AppendLine(e.Time.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + kind + "\t" + e.Message);
                }
            }

            // Overwrites an existing file. IO errors propagate to the caller.
            File.WriteAllText(filePath, log.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Each count takes the lock on its own, so the header's counts and the listed events can
        /// differ if events arrive in between.
        /// </summary>
        private static int Count(DCTEvent.EventType type)
        {
            int count = 0;
            lock (m_events)
            {
                foreach (DCTEvent e in m_events)
                {
                    if (e.Type == type)
                    {
                        count++;
                    }
                }
            }
            return count;
        }
    }
}
