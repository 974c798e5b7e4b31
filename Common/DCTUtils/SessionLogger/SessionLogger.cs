using System;
using System.Globalization;
using System.IO;

namespace DCTUtils.SessionLogger
{
    /// <summary>
    /// Keeps copies of the files of each program run (options, event report, ...) for later fault finding.
    /// </summary>
    /// <remarks>
    /// Every start makes a session folder "Sessions\yyyy-MM-dd HH-mm-ss" under the given application data location; files are
    /// copied into it as they are added, so a session is on disk even when the program ends abruptly. Saving a session keeps it
    /// and removes the oldest session folders beyond the newest ten.
    /// </remarks>
    public static class SessionLogger
    {
        #region Fields

        private const string m_sessionsFolderName = "Sessions";
        private const string m_sessionFolderFormat = "yyyy-MM-dd HH-mm-ss";
        private const int m_keptSessions = 10;

        private static readonly object m_lock = new object();
        private static string m_sessionsFolderPath;
        private static string m_currentSessionFolderPath;

        #endregion

        #region Public methods

        /// <summary>
        /// Makes the folder of a new session under applicationDataLocation\Sessions.
        /// </summary>
        /// <param name="applicationDataLocation">Folder of the application's data, e.g. %APPDATA%\Company\Product.</param>
        public static void StartNewSession(string applicationDataLocation)
        {
            lock (m_lock)
            {
                string sessionsFolder = Path.Combine(applicationDataLocation, m_sessionsFolderName);
                // The invariant culture keeps the name the same on every machine. The time part
                // uses dashes because ':' is not allowed in a folder name.
                string name = DateTime.Now.ToString(m_sessionFolderFormat, CultureInfo.InvariantCulture);
                string folder = Path.Combine(sessionsFolder, name);
                // The name only resolves to the second, so two starts in the same second would
                // collide. The second start becomes "... (2)", the next "... (3)".
                for (int i = 2; Directory.Exists(folder); i++)
                {
                    folder = Path.Combine(sessionsFolder, name + " (" + i + ")");
                }

                Directory.CreateDirectory(folder);
                // Both fields are set only after the folder exists, so a failing CreateDirectory
                // leaves the previous session (or null) in place.
                m_sessionsFolderPath = sessionsFolder;
                m_currentSessionFolderPath = folder;
            }
        }

        /// <summary>
        /// Copies a file into the session folder under its own name (replacing an earlier copy).
        /// </summary>
        /// <param name="sourceFilePath">Path of the file to be copied.</param>
        public static void AddFileToSession(string sourceFilePath)
        {
            AddFileToSession(sourceFilePath, Path.GetFileName(sourceFilePath));
        }

        /// <summary>
        /// Copies a file into the session (replacing an earlier copy).
        /// </summary>
        /// <param name="sourceFilePath">Path of the file to be copied.</param>
        /// <param name="destination">Name of the copy in the session folder, or a full path (e.g. below CurrentSessionFolderPath).</param>
        public static void AddFileToSession(string sourceFilePath, string destination)
        {
            lock (m_lock)
            {
                // A rooted destination is used as it is, even outside the session folder. An
                // existing copy is overwritten.
                string target = Path.IsPathRooted(destination) ? destination : Path.Combine(SessionFolder, destination);
                File.Copy(sourceFilePath, target, true);
            }
        }

        /// <summary>
        /// Keeps the current session and removes the oldest sessions beyond the newest ten.
        /// </summary>
        public static void SaveCurrentSession()
        {
            lock (m_lock)
            {
                // SessionFolder throws before m_sessionsFolderPath, which is null without a
                // session, is used. The folder is made again if it was removed meanwhile.
                Directory.CreateDirectory(SessionFolder);

                string[] sessions = Directory.GetDirectories(m_sessionsFolderPath);
                // Oldest first: Array.Sort reorders the paths along with their creation times.
                // With 13 folders, the first 3 are deleted.
                DateTime[] started = Array.ConvertAll(sessions, Directory.GetCreationTimeUtc);
                Array.Sort(started, sessions);
                for (int i = 0; i < sessions.Length - m_keptSessions; i++)
                {
                    // The current session is never deleted, even if its creation time sorts it
                    // among the oldest.
                    if (!string.Equals(sessions[i], m_currentSessionFolderPath, StringComparison.OrdinalIgnoreCase))
                    {
                        Directory.Delete(sessions[i], true);
                    }
                }
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Folder of the current session; null before StartNewSession.
        /// </summary>
        public static string CurrentSessionFolderPath
        {
            get
            {
                lock (m_lock)
                {
                    return m_currentSessionFolderPath;
                }
            }
        }

        private static string SessionFolder
        {
            get
            {
                // Not locked here; every caller already holds m_lock.
                if (m_currentSessionFolderPath == null)
                {
                    throw new InvalidOperationException("No session started.");
                }
                return m_currentSessionFolderPath;
            }
        }

        #endregion
    }
}
