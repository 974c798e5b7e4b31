// Stand-in for the maker's updater program ToolUpdater.exe, which SUT starts from Help > Check for Updates (and at start-up
// when the automatic update check is on) with the arguments "<settings xml file>" <language file name>. The real updater asks
// the update service at Settings.URL for a newer version and installs it; this stand-in only reads and prints the settings it
// was given, since no update service is reachable here.
using System;
using System.IO;
using System.Xml.Serialization;

namespace ToolUpdater
{
    /// <summary>
    /// Reads the settings XML that SUT hands over and prints what it received.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: ToolUpdater \"<settings xml file>\" [<language file name>]");
                return 2;
            }

            Settings settings;
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Settings));
                using (StreamReader reader = new StreamReader(args[0]))
                {
                    settings = (Settings)serializer.Deserialize(reader);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Failed to read the settings file " + args[0] + ". " + (ex.InnerException ?? ex).Message);
                return 1;
            }

            Console.WriteLine("ToolUpdater (stand-in) received:");
            Console.WriteLine("  Settings file: " + args[0]);
            Console.WriteLine("  Language:      " + (args.Length > 1 ? args[1] : string.Empty));
            Console.WriteLine("  Process ID:    " + settings.ProcessID);
            Console.WriteLine("  Name:          " + settings.Name);
            Console.WriteLine("  Vendor:        " + settings.Vendor);
            Console.WriteLine("  Brand ID:      " + settings.BrandID);
            Console.WriteLine("  Version:       " + settings.Version);
            Console.WriteLine("  URL:           " + settings.URL);
            Console.WriteLine("  Path:          " + settings.Path);
            Console.WriteLine("  Silent:        " + settings.silent);
            Console.WriteLine("No update service is reachable: this stand-in checks nothing and installs nothing.");

            // a manual check opens a console window on Windows: keep it open until the user has read it
            if (!settings.silent && !Console.IsInputRedirected)
            {
                Console.WriteLine("Press Enter to close.");
                Console.ReadLine();
            }
            return 0;
        }
    }
}
