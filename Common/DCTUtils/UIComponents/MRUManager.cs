using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace DCTUtils.UIComponents
{
    /// <summary>
    /// Keeps the list of the most recently used files, shows it as the items of a menu and keeps it in the registry
    /// (values File1..File10 of the key root\subKey\Recent File List, the newest first).
    /// </summary>
    public class MRUManager
    {
        /// <summary>
        /// How Initialize starts the manager.
        /// </summary>
        public enum InitializationMode
        {
            /// <summary>Reads the list from the registry and fills the menu at once; the menu follows every AddMRUFile.</summary>
            Automatic
        }

        #region Fields

        private const int m_maxFiles = 10;
        private const string m_listKeyName = "Recent File List";
        private const string m_valuePrefix = "File";

        private IMRUFilesClient m_client;
        private MenuItem m_recentFilesMenu;
        private RegistryKey m_root;
        private string m_subKey;
        private List<string> m_files = new List<string>();

        #endregion

        #region Public methods

        /// <summary>
        /// Starts the manager.
        /// </summary>
        /// <param name="client">Opens the file the user picks.</param>
        /// <param name="recentFilesMenu">Menu whose items are the recent files.</param>
        /// <param name="recentProjectsMenu">Menu of recent projects; projects are not kept by this manager (null).</param>
        /// <param name="root">Registry root, e.g. Registry.CurrentUser.</param>
        /// <param name="subKey">Key of the application under the root, e.g. "Software\Company\Product".</param>
        /// <param name="mode">How to start.</param>
        public void Initialize(IMRUFilesClient client, MenuItem recentFilesMenu, MenuItem recentProjectsMenu, RegistryKey root, string subKey, InitializationMode mode)
        {
            m_client = client;
            m_recentFilesMenu = recentFilesMenu;
            m_root = root;
            m_subKey = subKey;

            m_files.Clear();
            // A missing key gives null, and the list stays empty.
            using (RegistryKey key = m_root.OpenSubKey(ListKeyPath))
            {
                if (key != null)
                {
                    // Empty and missing values and paths already read are skipped, so the list may
                    // be shorter than ten. The registry order is kept.
                    for (int i = 1; i <= m_maxFiles; i++)
                    {
                        string path = key.GetValue(m_valuePrefix + i) as string;
                        if (!string.IsNullOrEmpty(path) && !Contains(path))
                        {
                            m_files.Add(path);
                        }
                    }
                }
            }

            FillMenu();
        }

        /// <summary>
        /// Puts a file at the top of the list (moving it there when it is in the list already).
        /// </summary>
        public void AddMRUFile(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            // Case-insensitive, so a path is listed once, in its newest spelling.
            m_files.RemoveAll(delegate(string file) { return string.Equals(file, path, StringComparison.OrdinalIgnoreCase); });
            m_files.Insert(0, path);
            if (m_files.Count > m_maxFiles)
            {
                // The eleventh, oldest entry is dropped.
                m_files.RemoveRange(m_maxFiles, m_files.Count - m_maxFiles);
            }

            FillMenu();
        }

        /// <summary>
        /// Writes the list to the registry.
        /// </summary>
        public void SaveAll()
        {
            using (RegistryKey key = m_root.CreateSubKey(ListKeyPath))
            {
                // All existing values go first, so a shorter list leaves no stale FileN from an
                // earlier save.
                foreach (string name in key.GetValueNames())
                {
                    key.DeleteValue(name);
                }

                for (int i = 0; i < m_files.Count; i++)
                {
                    // Numbering starts at 1; File1 is the newest.
                    key.SetValue(m_valuePrefix + (i + 1), m_files[i]);
                }
            }
        }

        #endregion

        #region Private methods

        private bool Contains(string path)
        {
            return m_files.Exists(delegate(string file) { return string.Equals(file, path, StringComparison.OrdinalIgnoreCase); });
        }

        private void FillMenu()
        {
            m_recentFilesMenu.Items.Clear();

            for (int i = 0; i < m_files.Count; i++)
            {
                // Declared inside the loop, so each item's handler opens its own path.
                string path = m_files[i];
                MenuItem item = new MenuItem();
                // "_1 " makes the number the access key; an underscore in the path must not be read as one
                item.Header = "_" + (i + 1) + " " + path.Replace("_", "__");
                item.ToolTip = path;
                item.Click += delegate(object sender, RoutedEventArgs e)
                {
                    // Handled stops the click from also reaching the parent menu items.
                    e.Handled = true;
                    try
                    {
                        m_client.OpenMRUFile(path);
                    }
                    catch (Exception ex)
                    {
                        // A file that cannot be opened is reported to the user and does not
                        // propagate out of the menu's click handler.
                        MessageBox.Show(ex.Message, "Recent files", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                };
                m_recentFilesMenu.Items.Add(item);
            }
        }

        private string ListKeyPath
        {
            get { return m_subKey + "\\" + m_listKeyName; }
        }

        #endregion
    }
}
