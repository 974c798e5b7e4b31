namespace DCTUtils.UIComponents
{
    /// <summary>
    /// The window that MRUManager opens a recently used file or project in.
    /// </summary>
    public interface IMRUFilesClient
    {
        /// <summary>
        /// Opens a file picked from the recent files menu.
        /// </summary>
        void OpenMRUFile(string filename);

        /// <summary>
        /// Opens a project picked from the recent projects menu.
        /// </summary>
        void OpenMRUProject(string filename);
    }
}
