/*
 * Wraps the drive's file operations from ExternalMessageInterface2 so that each raises a done or
 * failed debug message, and deletes a whole folder tree through them.
 */
using System;
using System.Collections.Generic;

namespace EMI
{
    /// <summary>
    /// File actions of a package on the drive's file system.
    /// </summary>
    public class FileActions
    {
        public event DebugInfoEventDelegate DebugInfoEvent;

        private ExternalMessageInterface2 m_EMI;

        public FileActions(ExternalMessageInterface2 emi)
        {
            m_EMI = emi;
        }

        public bool DeleteFile(string path)
        {
            return Report(m_EMI.DeleteFile(path), "Delete file " + path);
        }

        /// <summary>
        /// Deletes a folder with all it holds.
        /// </summary>
        public bool DeleteFolder(string path)
        {
            // A trailing '/' lets entry names be appended directly; sub-folder names already end
            // in '/', so recursive calls keep their path unchanged.
            string folder = path.EndsWith("/") ? path : path + "/";
            List<string> entries = new List<string>();
            while (true)
            {
                string content = string.Empty;
                byte error = 0;
                // entries.Count is the number of the next entry to ask for, so each page continues
                // where the last ended; the whole listing is read before anything is deleted.
                if (!m_EMI.DirList(entries.Count, folder, ref content, ref error))
                {
                    return Report(false, "List folder " + folder);
                }
                string[] names = content.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (names.Length == 0)
                {
                    break;
                }
                entries.AddRange(names);
            }
            foreach (string name in entries)
            {
                // Depth first: a sub-folder is emptied and removed before the next entry is
                // touched.
                bool done = name.EndsWith("/") ? DeleteFolder(folder + name) : DeleteFile(folder + name);
                if (!done)
                {
                    // The first failure stops the walk; entries deleted before it stay deleted.
                    return Report(false, "Delete folder " + folder);
                }
            }
            return RemoveDirectory(folder);
        }

        public bool MakeDirectory(string path)
        {
            return Report(m_EMI.Mkdir(path), "Make directory " + path);
        }

        public bool RemoveDirectory(string path)
        {
            return Report(m_EMI.Rmdir(path), "Remove directory " + path);
        }

        private bool Report(bool done, string action)
        {
            // Without subscribers nothing is raised, but done is still passed through.
            if (DebugInfoEvent != null)
            {
                DebugInfoEvent(this, action + (done ? " done." : " failed."));
            }
            return done;
        }
    }
}
