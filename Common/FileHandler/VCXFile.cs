namespace FileHandler
{
    /// <summary>
    /// A file of a VCX package: its content and what to do with it on the drive (a &lt;File&gt; of content.vdb).
    /// Also a loader file, MbootLogic.dll and ScriptCommandDefinitions.xml, whose other members are empty.
    /// </summary>
    public class VCXFile : VCXFileSystemElement
    {
        /// <summary>
        /// The array is stored as given, not copied, and Content returns that same array, so
        /// writing into it changes the file's bytes.
        /// </summary>
        private byte[] m_content;
        private string m_pathOnDrive;
        private string m_action;
        private string m_preHook;
        private string m_postHook;
        private string m_key;
        private string m_attrib;

        /// <summary>
        /// Stores every value as given; none is checked here, so any null reaches the getters
        /// unchanged.
        /// </summary>
        internal VCXFile(byte[] content, string pathOnDrive, string action, string preHook, string postHook, string key, string attrib)
        {
            m_content = content;
            m_pathOnDrive = pathOnDrive;
            m_action = action;
            m_preHook = preHook;
            m_postHook = postHook;
            m_key = key;
            m_attrib = attrib;
        }

        /// <summary>The bytes of the file (empty for a file entry that names no file, e.g. a mkdir action).</summary>
        public byte[] Content
        {
            get { return m_content; }
        }

        /// <summary>Target path on the drive (Mboot: "&lt;memory area&gt;:&lt;path&gt;").</summary>
        public string PathOnDrive
        {
            get { return m_pathOnDrive; }
        }

        /// <summary>What to do with the file; "" or "sendfile" sends it.</summary>
        public string Action
        {
            get { return m_action; }
        }

        /// <summary>Action done before the file action (e.g. "eraseflash(30)"); "" for none.</summary>
        public string PreHook
        {
            get { return m_preHook; }
        }

        /// <summary>Action done after the file action; "" for none.</summary>
        public string PostHook
        {
            get { return m_postHook; }
        }

        /// <summary>Key selector ("" for none; the entry number for the action dir).</summary>
        public string Key
        {
            // Kept as a string even when it holds an entry number, so compare it as text.
            get { return m_key; }
        }

        /// <summary>"1": a failure of the action is ignored; never null.</summary>
        public string Attrib
        {
            // Compared as text: only "1" marks the failure as ignored.
            get { return m_attrib; }
        }
    }
}
