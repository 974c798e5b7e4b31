/*
 * Reads a zip archive fully into memory and builds a tree of VCXPackage objects, one for each
 * folder holding a content.vdb. Construction runs in two passes: the first parses each content.vdb
 * into a ContentVDB and links the package under its nearest package ancestor, the second appends
 * files and loader files and checks rule targets against the child counts. Parse errors become
 * InvalidDataException naming the archive and the content.vdb concerned. A root MbootLogic.dll is
 * accepted only with ScriptCommandDefinitions.xml beside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;

namespace FileHandler
{
    /// <summary>
    /// A VCX file, the firmware delivery: a zip archive in which every folder holding a content.vdb is a package (the root too),
    /// with MbootLogic.dll and ScriptCommandDefinitions.xml at its root when the packages bring their own Mboot logic.
    /// The whole archive is read when it is opened; no file handle is kept.
    /// </summary>
    public class VCX
    {
        private const string ContentFileName = "content.vdb";
        private const string MbootLogicFileName = "MbootLogic.dll";
        private const string ScriptCommandsFileName = "ScriptCommandDefinitions.xml";

        private VCXPackage m_rootFolder;
        private VCXFile m_mbootLogicDLL;
        private VCXFile m_scriptCommandsXML;

        /// <summary>
        /// Opens and reads a VCX file; throws when it is missing or broken, with a message naming the problem.
        /// </summary>
        /// <param name="vcxFilePath">Path of the VCX file</param>
        public VCX(string vcxFilePath)
        {
            // Keys ignore case, so later lookups of content.vdb or MbootLogic.dll also find
            // differently cased names.
            Dictionary<string, byte[]> entries = ReadArchive(vcxFilePath);

            List<string> folders = new List<string>();
            foreach (string name in entries.Keys)
            {
                if (string.Equals(GetFileName(name), ContentFileName, StringComparison.OrdinalIgnoreCase))
                {
                    // One folder per content.vdb: "Pkg/Sub/content.vdb" gives "Pkg/Sub", and a
                    // content.vdb at the root gives the empty string.
                    folders.Add(GetFolder(name));
                }
            }
            // The empty folder stands for the archive root; without a root package the other
            // packages have nothing to hang on.
            if (!folders.Contains(string.Empty))
            {
                throw new InvalidDataException(vcxFilePath + ": no " + ContentFileName + " at the archive root, not a VCX package");
            }

            // A parent folder sorts before its sub-folders, so every package finds its parent already made.
            folders.Sort(StringComparer.OrdinalIgnoreCase);
            List<VCXPackage> packages = new List<VCXPackage>();
            List<XElement> descriptions = new List<XElement>();
            foreach (string folder in folders)
            {
                string contentPath = Combine(folder, ContentFileName);
                try
                {
                    XElement description = XDocument.Load(new MemoryStream(entries[contentPath])).Root;
                    // Only packages made earlier are searched; the root gets null, and every other
                    // folder gets at least the root.
                    VCXPackage parent = FindParent(packages, folder);
                    VCXPackage package = new VCXPackage(folder, parent, new ContentVDB(description), description);
                    if (parent != null)
                    {
                        // At this point Children holds only child packages; files are appended in
                        // the second pass, so child packages always come before files.
                        parent.Children.Add(package);
                    }
                    packages.Add(package);
                    descriptions.Add(description);
                }
                catch (XmlException e)
                {
                    // Malformed XML is reported as InvalidDataException too, naming the archive
                    // and the content.vdb.
                    throw new InvalidDataException(vcxFilePath + ": " + contentPath + " is not well-formed XML: " + e.Message, e);
                }
                catch (InvalidDataException e)
                {
                    throw new InvalidDataException(vcxFilePath + ": " + contentPath + ": " + e.Message, e);
                }
            }

            // Files are added only now, when every package has all its child packages, because
            // AddFiles counts those before it appends files; descriptions matches packages index
            // for index.
            for (int i = 0; i < packages.Count; i++)
            {
                try
                {
                    AddFiles(packages[i], descriptions[i], entries);
                }
                catch (InvalidDataException e)
                {
                    throw new InvalidDataException(vcxFilePath + ": " + Combine(packages[i].Path, ContentFileName) + ": " + e.Message, e);
                }
            }
            // The empty root folder sorts before every other name, so the first package is the
            // root.
            m_rootFolder = packages[0];

            byte[] content;
            // Looked up under the bare name, so only a copy at the archive root is found.
            if (entries.TryGetValue(MbootLogicFileName, out content))
            {
                m_mbootLogicDLL = new VCXFile(content, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
                if (!entries.TryGetValue(ScriptCommandsFileName, out content))
                {
                    // The DLL needs its script definitions beside it; the XML alone is accepted
                    // without the DLL.
                    throw new InvalidDataException(vcxFilePath + ": " + MbootLogicFileName + " at the archive root, but no " + ScriptCommandsFileName + " beside it");
                }
                m_scriptCommandsXML = new VCXFile(content, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
            }
            else if (entries.TryGetValue(ScriptCommandsFileName, out content))
            {
                m_scriptCommandsXML = new VCXFile(content, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
            }
        }

        #region Properties

        /// <summary>The root package; null after ReleaseVCX.</summary>
        public VCXPackage RootFolder
        {
            get { return m_rootFolder; }
        }

        /// <summary>MbootLogic.dll at the archive root; null when the VCX has none.</summary>
        public VCXFile MbootLogicDLL
        {
            get { return m_mbootLogicDLL; }
        }

        /// <summary>ScriptCommandDefinitions.xml at the archive root (there whenever MbootLogicDLL is); null when the VCX has none.</summary>
        public VCXFile ScriptCommandsXML
        {
            get { return m_scriptCommandsXML; }
        }

        #endregion

        /// <summary>
        /// Releases what was read from the VCX file (the file itself was closed when it was read).
        /// </summary>
        public void ReleaseVCX()
        {
            // Only drops the references so the archive's bytes can be collected; the properties
            // return null afterwards.
            m_rootFolder = null;
            m_mbootLogicDLL = null;
            m_scriptCommandsXML = null;
        }

        #region Reading

        /// <summary>
        /// Reads every file of the archive; names use '/' and are looked up without regard to case.
        /// </summary>
        private static Dictionary<string, byte[]> ReadArchive(string vcxFilePath)
        {
            if (!File.Exists(vcxFilePath))
            {
                throw new FileNotFoundException("VCX file " + vcxFilePath + " not found.", vcxFilePath);
            }

            Dictionary<string, byte[]> entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Opened read-only with shared reading, and closed before the constructor
                // continues, since every entry is copied into memory.
                using (FileStream stream = new FileStream(vcxFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // For example "\Pkg\a.bin" becomes "Pkg/a.bin".
                        string name = NormalizeName(entry.FullName);
                        // Folder entries end in '/' and carry no data; they are skipped, so a
                        // folder is known here only through the files in it.
                        if (name.Length == 0 || name.EndsWith("/"))
                        {
                            continue;
                        }

                        using (Stream entryStream = entry.Open())
                        using (MemoryStream content = new MemoryStream())
                        {
                            entryStream.CopyTo(content);
                            // Two entries that normalize to the same name, even differing only in
                            // case, leave the content of the later one.
                            entries[name] = content.ToArray();
                        }
                    }
                }
            }
            catch (InvalidDataException e)
            {
                // ZipArchive reports a corrupt or non-zip file with InvalidDataException; the
                // message gains the file path.
                throw new InvalidDataException(vcxFilePath + " is not a readable zip archive: " + e.Message, e);
            }
            return entries;
        }

        /// <summary>
        /// Adds the package's files (after its child packages) and loader files, and numbers its child packages.
        /// </summary>
        private static void AddFiles(VCXPackage package, XElement description, Dictionary<string, byte[]> entries)
        {
            // Taken before any File element is added, this is the number of child packages; two
            // children get NumberInParent 1 and 2, and the second is LastPackage.
            int childPackages = package.Children.Count;
            for (int i = 0; i < childPackages; i++)
            {
                // The cast holds because Children still contains only packages here.
                VCXPackage child = (VCXPackage)package.Children[i];
                child.NumberInParent = i + 1;
                child.LastPackage = i == childPackages - 1;
            }

            foreach (XElement file in description.Elements("File"))
            {
                string name = ContentVDB.GetString(file, "Name", string.Empty);
                // A File without Name gets empty content instead of a lookup; a named one must
                // exist in the package folder or loading fails.
                byte[] content = name.Length == 0 ? new byte[0] : GetEntry(package, name, entries);
                package.Children.Add(new VCXFile(content,
                    ContentVDB.GetString(file, "PathOnDrive", string.Empty),
                    ContentVDB.GetString(file, "Action", string.Empty),
                    ContentVDB.GetString(file, "PreHook", string.Empty),
                    ContentVDB.GetString(file, "PostHook", string.Empty),
                    ContentVDB.GetString(file, "Key", string.Empty),
                    ContentVDB.GetString(file, "Attrib", string.Empty)));
            }

            ContentVDB contentFile = package.ContentFile;
            // LoaderFileName, LoaderPath and LoaderKey get one item per Loader element, so index i
            // matches across them.
            for (int i = 0; i < contentFile.LoaderFileName.Count; i++)
            {
                package.LoaderFile.Add(new VCXFile(GetEntry(package, contentFile.LoaderFileName[i], entries),
                    contentFile.LoaderPath[i], string.Empty, string.Empty, string.Empty, contentFile.LoaderKey[i], string.Empty));
            }

            // Checks every rule target against these counts: 2 child packages and 3 files give
            // Children.Count 5 and a file count of 3, so File="3" is the highest allowed and maps
            // to child number 5.
            contentFile.SetChildCounts(childPackages, package.Children.Count - childPackages);
        }

        private static byte[] GetEntry(VCXPackage package, string name, Dictionary<string, byte[]> entries)
        {
            byte[] content;
            // Names in content.vdb are relative to the package folder: package "Sub" with name
            // "bin\a.hex" looks for "Sub/bin/a.hex".
            if (!entries.TryGetValue(Combine(package.Path, NormalizeName(name)), out content))
            {
                throw new InvalidDataException("file " + name + " is not in the package folder");
            }
            return content;
        }

        /// <summary>
        /// The nearest package whose folder holds the given folder.
        /// </summary>
        private static VCXPackage FindParent(List<VCXPackage> packages, string folder)
        {
            VCXPackage parent = null;
            foreach (VCXPackage package in packages)
            {
                // The added '/' keeps "app" from parenting "apple/x"; ancestors precede
                // descendants in packages, so the last match is the nearest: for "a/b/c" with
                // packages "", "a" and "a/b" the parent is "a/b".
                if (folder.Length > 0 && (package.Path.Length == 0 || folder.StartsWith(package.Path + "/", StringComparison.OrdinalIgnoreCase)))
                {
                    parent = package;
                }
            }
            return parent;
        }

        private static string NormalizeName(string name)
        {
            return name.Replace('\\', '/').TrimStart('/');
        }

        private static string GetFileName(string name)
        {
            // With no '/', LastIndexOf gives -1 and the whole name is returned.
            return name.Substring(name.LastIndexOf('/') + 1);
        }

        private static string GetFolder(string name)
        {
            int slash = name.LastIndexOf('/');
            return slash < 0 ? string.Empty : name.Substring(0, slash);
        }

        private static string Combine(string folder, string name)
        {
            // The root folder is the empty string, so names there get no leading '/', matching the
            // normalized keys.
            return folder.Length == 0 ? name : folder + "/" + name;
        }

        #endregion
    }
}
