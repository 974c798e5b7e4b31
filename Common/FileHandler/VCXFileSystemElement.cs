using System.Collections.Generic;

namespace FileHandler
{
    /// <summary>
    /// An element of the package tree of a VCX file: a package (VCXPackage) or a file (VCXFile).
    /// </summary>
    public abstract class VCXFileSystemElement
    {
        /// <summary>
        /// Readonly only fixes the list object. Children hands out this list itself, so an insert
        /// through it moves every later child's number.
        /// </summary>
        private readonly List<VCXFileSystemElement> m_children = new List<VCXFileSystemElement>();

        /// <summary>
        /// Of a package: its child packages (by folder name), then its files (in content.vdb order).
        /// A child's place in this list is its number in the parent (1-based, see ContentVDB.GetRules). Empty for a file.
        /// </summary>
        public List<VCXFileSystemElement> Children
        {
            get { return m_children; }
        }
    }
}
