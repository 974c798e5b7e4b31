using System.IO;
using System.Xml.Serialization;

namespace ToolUpdater
{
    /// <summary>
    /// What a program hands to the updater program (ToolUpdater.exe) when it checks for updates: which program, which version,
    /// where to look for updates and where the program is. Written as XML to a file whose path is the updater's first argument.
    /// </summary>
    public class Settings
    {
        /// <summary>Process id of the program to update (the updater waits for it to end before replacing its files).</summary>
        public int ProcessID { get; set; }

        /// <summary>Name of the program.</summary>
        public string Name { get; set; }

        /// <summary>Vendor of the program.</summary>
        public string Vendor { get; set; }

        /// <summary>Brand id of the program.</summary>
        public string BrandID { get; set; }

        /// <summary>Version of the program.</summary>
        public string Version { get; set; }

        /// <summary>Address of the update service.</summary>
        public string URL { get; set; }

        /// <summary>Path of the program's executable.</summary>
        public string Path { get; set; }

        /// <summary>True for the automatic check at start-up: the updater shows something only when an update is found.</summary>
        public bool silent { get; set; }

        /// <summary>
        /// Writes these settings to a file as XML (XmlSerializer).
        /// </summary>
        public void SerializeToXML(string filePath)
        {
            // XmlSerializer writes every public read-write property as an element named after it.
            // Renaming one, silent included, changes the file that the updater reads.
            XmlSerializer serializer = new XmlSerializer(typeof(Settings));
            // StreamWriter replaces an existing file, and the using block closes it even when
            // Serialize throws.
            using (StreamWriter writer = new StreamWriter(filePath))
            {
                serializer.Serialize(writer, this);
            }
        }
    }
}
