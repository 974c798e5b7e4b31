using System.Collections.Generic;
using System.Xml.Linq;

namespace FileHandler
{
    /// <summary>
    /// A package of a VCX file: a folder holding a content.vdb, with its child packages, files, loader files and UI flags.
    /// </summary>
    public class VCXPackage : VCXFileSystemElement
    {
        private string m_path;
        private VCXPackage m_parent;
        private ContentVDB m_contentFile;
        /// <summary>
        /// Loader files are kept out of Children, so they take no place number and HasFiles never
        /// counts them.
        /// </summary>
        private List<VCXFile> m_loaderFile = new List<VCXFile>();
        /// <summary>
        /// Stays 0 until the setter runs; the root is never given a number.
        /// </summary>
        private int m_numberInParent;
        private bool m_lastPackage;
        private bool m_uiOption;
        private bool m_uiEnabled;
        private bool m_uiChecked;
        private bool m_uiHidden;
        private bool m_radio;
        private bool m_radioDefault;
        private int m_radioGroupNumber;

        /// <summary>
        /// A package at path (its folder in the archive, "" for the root) described by the &lt;Package&gt; element of its content.vdb.
        /// </summary>
        internal VCXPackage(string path, VCXPackage parent, ContentVDB contentFile, XElement package)
        {
            m_path = path;
            m_parent = parent;
            m_contentFile = contentFile;
            // UIEnabled and UIChecked are read with true as the last argument, the other flags
            // with false and RadioGroupNumber with 0.
            m_uiOption = ContentVDB.GetBool(package, "UIOption", false);
            m_uiEnabled = ContentVDB.GetBool(package, "UIEnabled", true);
            m_uiChecked = ContentVDB.GetBool(package, "UIChecked", true);
            m_uiHidden = ContentVDB.GetBool(package, "UIHidden", false);
            m_radio = ContentVDB.GetBool(package, "Radio", false);
            m_radioDefault = ContentVDB.GetBool(package, "RadioDefault", false);
            m_radioGroupNumber = ContentVDB.GetInt(package, "RadioGroupNumber", 0);
            // Every package starts included; only a later selection can exclude it.
            Include = true;
        }

        #region Tree

        /// <summary>Folder of the package in the archive, segments separated by '/'; "" for the root.</summary>
        public string Path
        {
            get { return m_path; }
        }

        /// <summary>The package holding this one; null for the root.</summary>
        public VCXPackage Parent
        {
            get { return m_parent; }
        }

        /// <summary>The package's content.vdb.</summary>
        public ContentVDB ContentFile
        {
            get { return m_contentFile; }
        }

        /// <summary>Loader files, one per &lt;Loader&gt; of content.vdb (empty when none).</summary>
        public List<VCXFile> LoaderFile
        {
            get { return m_loaderFile; }
        }

        /// <summary>True when the package holds files to load.</summary>
        public bool HasFiles
        {
            get
            {
                // Looks at direct children only; files held by child packages do not count.
                foreach (VCXFileSystemElement element in Children)
                {
                    if (element is VCXFile)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>Place of the package in its parent's Children, from 1 (child packages come first); 0 for the root.</summary>
        public int NumberInParent
        {
            get { return m_numberInParent; }
            // Set from outside the constructor once the package's place in its parent is known.
            internal set { m_numberInParent = value; }
        }

        /// <summary>True for the last child package of its parent.</summary>
        public bool LastPackage
        {
            get { return m_lastPackage; }
            // False until set, so the root and an unnumbered package both read false.
            internal set { m_lastPackage = value; }
        }

        /// <summary>The package is to be loaded (true at first).</summary>
        public bool Include { get; set; }

        #endregion

        #region UI flags

        /// <summary>The package is an option of the package listed before it.</summary>
        public bool UIOption
        {
            get { return m_uiOption; }
        }

        /// <summary>The user may change the selection of the package.</summary>
        public bool UIEnabled
        {
            get { return m_uiEnabled; }
        }

        /// <summary>The package is selected at first.</summary>
        public bool UIChecked
        {
            get { return m_uiChecked; }
        }

        /// <summary>The package is not shown.</summary>
        public bool UIHidden
        {
            get { return m_uiHidden; }
        }

        /// <summary>The package is one of a radio group (RadioGroupNumber): one of the group is selected.</summary>
        public bool Radio
        {
            get { return m_radio; }
        }

        /// <summary>The package is the one of its radio group selected at first.</summary>
        public bool RadioDefault
        {
            get { return m_radioDefault; }
        }

        /// <summary>Number of the package's radio group.</summary>
        public int RadioGroupNumber
        {
            get { return m_radioGroupNumber; }
        }

        #endregion
    }
}
