/*
 * Exercises SUTDomainMain end to end against a StandInDrive process reached over loopback TCP.
 * Each test builds a VCX zip in its own temporary folder, connects a domain through Open and runs
 * the load through Load. It then checks the drive's memory areas, file-system folders and log. The
 * static constructor prepares shared files and settings once, before any test runs. The instance
 * constructor makes the folder, and Dispose closes every domain registered in m_domains before
 * deleting that folder. Vcx, Logic, Frames, Bytes and Package produce the archive entries, and
 * PackageLogic compiles a replacement MbootLogic.dll at run time for the version-selection test.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using DCTUtils;
using DCTUtils.EventReporting;
using FileHandler;
using Mboot;
using SUTDomain;
using Xunit;

namespace SUT.Tests
{
    /// <summary>
    /// SUTDomainMain as MainWindow and LoadingView drive it: LoadVCX, CommunicationSettings, CreateCommunication,
    /// LoadVCXFoldersToDrive, polling of the statuses, Close; against the stand-in drive over IP and socket.
    /// A rule that fails without being optional reaches FileLoader.HandleRuleAction, which names WPF types and cannot be
    /// compiled under Mono: here such a rule ends the load without success (the tests' rules pass, or are optional).
    /// </summary>
    public class SUTDomainTests : IDisposable
    {
        /// <summary>
        /// The static constructor and Logic read the program's own files from here; it may or may
        /// not end in a separator.
        /// </summary>
        private static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder; the "N"
        /// format gives 32 hex digits without hyphens.
        /// </summary>
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "domain-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Every domain a test creates goes in here, so Dispose can close it even when an assertion
        /// fails part way through.
        /// </summary>
        private readonly List<SUTDomainMain> m_domains = new List<SUTDomainMain>();

        static SUTDomainTests()
        {
            // CommunicationHandler appends the file names to the base directory, which lacks its final separator under Mono.
            foreach (string name in new[] { "MbootLogic.dll", "ScriptCommandDefinitions.xml" })
            {
                // Base + name differs from Path.Combine only when Base lacks the final separator,
                // e.g. "/out" gives "/outMbootLogic.dll" next to the folder; with a trailing
                // separator both paths are equal, File.Exists is true and nothing is copied.
                if (!File.Exists(Base + name))
                    File.Copy(Path.Combine(Base, name), Base + name, true);
            }
            SUTSettings.Version = "1.0.0.0"; // as App sets them at start
            // The syntax-version test relies on this: a package with SyntaxVer 2 is newer and
            // warns, while SyntaxVer 1, which Package always writes, does not.
            SUTSettings.SupportedVCXVersion = 1;
        }

        public SUTDomainTests()
        {
            Directory.CreateDirectory(m_dir);
        }

        public void Dispose()
        {
            foreach (SUTDomainMain domain in m_domains)
                domain.Close(); // its worker thread would keep the test host alive
            // Recursive delete removes the VCX archives and any logic.dll compiled by
            // PackageLogic.
            Directory.Delete(m_dir, true);
        }

        #region Helpers

        /// <summary>A VCX (zip) of name/content pairs; content is a string or bytes.</summary>
        private string Vcx(params object[] nameThenContent)
        {
            // Arguments alternate name, content; an odd count throws IndexOutOfRangeException when
            // the missing content is read.
            string path = Path.Combine(m_dir, Guid.NewGuid().ToString("N") + ".vcx");
            // Disposing the archive writes its central directory and closes the file stream, so
            // the zip is complete before the path is returned.
            using (ZipArchive zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                for (int i = 0; i < nameThenContent.Length; i += 2)
                {
                    // A byte[] is stored as it is; anything else is cast to string and UTF-8
                    // encoded, so other types throw InvalidCastException.
                    byte[] content = nameThenContent[i + 1] as byte[] ?? Encoding.UTF8.GetBytes((string)nameThenContent[i + 1]);
                    using (Stream entry = zip.CreateEntry((string)nameThenContent[i]).Open())
                        entry.Write(content, 0, content.Length);
                }
            }
            return path;
        }

        /// <summary>The program's own MbootLogic.dll and ScriptCommandDefinitions.xml, as a VCX carries them.</summary>
        private static object[] Logic(byte[] dll = null)
        {
            // With dll null the program's own copy is used; callers concatenate these pairs, so
            // both entries land at the archive root.
            return new object[] { "MbootLogic.dll", dll ?? File.ReadAllBytes(Path.Combine(Base, "MbootLogic.dll")),
                "ScriptCommandDefinitions.xml", File.ReadAllBytes(Path.Combine(Base, "ScriptCommandDefinitions.xml")) };
        }

        /// <summary>A file as Send_File loads it: per line the hex of one data frame.</summary>
        private static byte[] Frames(byte[] data, uint address = 0)
        {
            StringBuilder text = new StringBuilder();
            // Data is cut into 100-byte frames numbered i/100 at address + i; e.g. 250 bytes at 0
            // give frames 0, 1 and 2 of 100, 100 and 50 bytes at 0, 100 and 200.
            for (int i = 0; i < data.Length; i += 100)
            {
                DataFrame frame = new DataFrame((byte)(i / 100), (uint)(address + i), data.Skip(i).Take(100).ToArray(), false);
                // BitConverter gives "0A-1B"-style upper-case hex; removing the dashes and ending
                // with CRLF yields one frame per line.
                text.Append(BitConverter.ToString(frame.GetFrameAsByteArray()).Replace("-", "")).Append("\r\n");
            }
            return Encoding.ASCII.GetBytes(text.ToString());
        }

        private static byte[] Bytes(int count, int seed)
        {
            // Range yields seed .. seed+count-1, each times 7 and truncated to a byte, e.g. seed 1
            // gives 7, 14, 21 and 37*7=259 wraps to 3; different seeds give each file a distinct
            // pattern.
            return Enumerable.Range(seed, count).Select(i => (byte)(i * 7)).ToArray();
        }

        /// <summary>A domain made, opened and connected as MainWindow does it (App's default HMI options).</summary>
        private SUTDomainMain Open(string vcx, int port)
        {
            SUTDomainMain domain = new SUTDomainMain();
            m_domains.Add(domain);
            domain.CommunicationSettings.HMIMaxBlock = 512;
            domain.CommunicationSettings.HMIMaxMessage = 512;
            domain.CommunicationSettings.FileSendBlockSize = 492;
            // The VCX must open before the connection settings are filled in and
            // CreateCommunication is called; a failure here stops the test early.
            Assert.True(domain.LoadVCX(vcx));
            domain.CommunicationSettings.IP = "127.0.0.1";
            domain.CommunicationSettings.Socket = port;
            Assert.True(domain.CreateCommunication(false, true));
            return domain;
        }

        /// <summary>Loads the root package and polls as LoadingView does (more often) until the worker is done.</summary>
        private static void Load(SUTDomainMain domain)
        {
            // Only the root folder is passed; the first test shows its child package is loaded
            // too.
            domain.LoadVCXFoldersToDrive(new List<VCXPackage> { domain.VCXObject.RootFolder });
            DateTime end = DateTime.Now.AddMinutes(2);
            // The loop waits until a status text exists and Loading is false, so it does not end
            // just because the worker has not yet set Loading.
            while (domain.LoadStatus == "" || domain.Loading)
            {
                // The two-minute deadline turns a hang into a failure that shows the last status.
                Assert.True(DateTime.Now < end, "still loading: " + domain.LoadStatus);
                // These properties are read from the test thread while the worker updates them, as
                // the UI does.
                FileLoader loader = domain.FileLoader;
                // what LoadingView reads; the Mboot file progress reaches the package's only through FileStatusNow
                string shown = domain.StatusNow + "/" + domain.StatusMax + " " + loader.FileLoadStatus + loader.FileStatusNow + "/" + loader.FileStatusMax
                    + loader.FolderLoadStatus + loader.FolderStatusNow + "/" + loader.FolderStatusMax;
                Thread.Sleep(1);
            }
        }

        private static string Package(string attributes, string content)
        {
            // SyntaxVer is always 1, matching SupportedVCXVersion; attributes go in as they are,
            // so Package("", "") yields an empty package named P.
            return "<Package Name='P' SyntaxVer='1' " + attributes + ">" + content + "</Package>";
        }

        #endregion

        [Fact]
        public void Mboot_package_with_loader_rules_file_actions_and_a_child_package_is_loaded()
        {
            // The loader goes to 0x1000 as its Address attribute says, and area.hex to 0x200 in
            // area 2; the others start at 0.
            byte[] loader = Frames(Bytes(150, 1), 0x1000), app = Frames(Bytes(250, 2)), area = Frames(Bytes(120, 3), 0x200), child = Frames(Bytes(90, 4));
            // Compared with the failing-load test, Attrib='1' on the rmdir of the missing /nothere
            // is what lets this load succeed.
            string root = Package("Protocol='Mboot' Route='0'",
                "<Loader File='boot.hex' Path='3' Address='0x00001000'/>" +
                "<File Name='app.hex' PathOnDrive='0:/app/app.bin'/>" +
                "<File Name='area.hex' PathOnDrive='2:' Action='sendfile' PreHook='eraseflash(5)' PostHook='done'/>" +
                "<File PathOnDrive='/data' Action='mkdir'/>" +
                "<File PathOnDrive='/nothere' Action='rmdir' Attrib='1'/>" +
                "<Rule Place='loader' Symbol='getbootversion' Min='4' Max='n/a'/>" +
                "<Rule Symbol='getbootid' Min='21249' Max='21249'/>" +
                // or-chain: the first optional rule fails, the second passes, the last alternative is skipped
                "<Rule Symbol='exist' Value='/nothere' Optional='true' Min='True'/>" +
                "<Rule Symbol='exist' Value='/' Optional='true' Min='True'/>" +
                "<Rule Symbol='mkdir' Value='/skipped' Min='null'/>" +
                "<Rule Symbol='exist' Value='/nothere' Inverse='true' Min='True'/>" +
                "<Rule Symbol='mkdir' Value='/ran' Min='null'/>" +
                "<Rule File='2' Symbol='exist' Value='/app/app.bin' Min='True'/>" +
                "<Rule Place='after' File='4' Symbol='exist' Value='/data' Min='True'/>" +
                "<Rule Place='before' Package='1' Symbol='mkdir' Value='/before' Min='null'/>" +
                "<Rule Package='1' Symbol='mkdir' Value='/at' Min='null'/>" +
                "<Rule Place='after' Package='1' Symbol='mkdir' Value='/after' Min='null'/>");
            // The entries under child/ form the child package, whose File name is resolved inside
            // that folder.
            string vcx = Vcx(new object[] { "content.vdb", root, "boot.hex", loader, "app.hex", app, "area.hex", area,
                "child/content.vdb", Package("Route='0'", "<File Name='c.hex' PathOnDrive='0:/child.bin'/>"), "child/c.hex", child }.Concat(Logic()).ToArray());

            using (StandInDrive drive = new StandInDrive("--startup", "10000"))
            {
                SUTDomainMain domain = Open(vcx, drive.Port);
                Load(domain);

                Assert.True(domain.Success, domain.ErrorMessage);
                Assert.Equal("All modules loaded. ", domain.LoadStatus);
                // The total counts the hex text of the four sent files, not their data, and rules
                // and folder actions add nothing.
                Assert.Equal((uint)(loader.Length + app.Length + area.Length + child.Length), domain.StatusMax);
                Assert.Equal(domain.StatusMax, domain.StatusNow);
                // Area returns null when the area file is missing, so Skip then throws instead of
                // comparing.
                Assert.Equal(Bytes(150, 1), drive.Area(3).Skip(0x1000).Take(150));
                Assert.Equal(Bytes(250, 2), File.ReadAllBytes(drive.FsPath("/app/app.bin")));
                Assert.Equal(Bytes(120, 3), drive.Area(2).Skip(0x200).Take(120));
                // Byte 0 lies before the 0x200 write, so 0xFF there can only come from the erase.
                Assert.Equal(0xFF, drive.Area(2)[0]); // erased by the pre-hook
                Assert.Equal(Bytes(90, 4), File.ReadAllBytes(drive.FsPath("/child.bin")));
                foreach (string folder in new[] { "/data", "/ran", "/before", "/at", "/after" })
                    Assert.True(Directory.Exists(drive.FsPath(folder)), folder);
                // The or-chain stopped at the passing optional rule, so the mkdir of /skipped
                // never ran.
                Assert.False(Directory.Exists(drive.FsPath("/skipped")));
                // WaitForLog throws TimeoutException if the exit is not logged within its default
                // 10 seconds.
                drive.WaitForLog("BL_COMMAND_EXIT_BOOTLOADER -> BL_RESPONSE_OK");
            }
        }

        [Fact]
        public void HMI_package_with_rules_and_file_actions_is_loaded_through_EMI()
        {
            // The data is raw, not hex frames, so StatusMax below is exactly its 1000 bytes.
            byte[] app = Bytes(1000, 5);
            string vcx = Vcx("content.vdb", Package("Protocol='HMI'",
                "<File Name='app.bin' PathOnDrive='/app/app.bin'/>" +
                "<File PathOnDrive='/data' Action='mkdir'/>" +
                "<File PathOnDrive='/nothere' Action='rmdir' Attrib='1'/>" +
                "<Rule Symbol='getrowcount' Value='3:1' Min='12' Max='12'/>" +
                "<Rule Symbol='getvalue' Value='1:2:3' Min='4660' Max='n/a'/>" +
                "<Rule Symbol='getmcode' Min='M5301A'/>" +
                "<Rule File='2' Symbol='getdevicetype' Min='1201' Max='1201'/>"), "app.bin", app);

            using (StandInDrive drive = new StandInDrive("--startup", "300"))
            {
                // This file is written before the domain connects; its values match the Min and
                // Max of the package's rules.
                File.WriteAllLines(Path.Combine(drive.Folder, "hmi", "device.txt"), new[] { "mcode=M5301A", "devicetype=1201", "rows 0:3:1=12", "var 1:2:3=t_uint:4660" });
                SUTDomainMain domain = Open(vcx, drive.Port);
                Load(domain);

                Assert.True(domain.Success, domain.ErrorMessage);
                Assert.Equal(1000u, domain.StatusMax);
                Assert.Equal(domain.StatusMax, domain.StatusNow);
                // Over HMI the file lands under hmi/ instead of fs/.
                Assert.Equal(app, File.ReadAllBytes(Path.Combine(drive.Folder, "hmi", "app", "app.bin")));
                Assert.True(Directory.Exists(Path.Combine(drive.Folder, "hmi", "data")));
            }
        }

        /// <summary>A package MbootLogic.dll of the given version whose SUTMbootLogic answers the action "packagelogic".</summary>
        private byte[] PackageLogic(Version version)
        {
            // The output goes to m_dir, so Dispose deletes it.
            CompilerParameters options = new CompilerParameters(new[] { "System.dll" }.Concat(
                new[] { "Common.dll", "Mboot.dll", "MbootLogic.dll", "DPC.dll" }.Select(n => Path.Combine(Base, n))).ToArray(), Path.Combine(m_dir, "logic.dll"));
            // The derived class lists ISUTMbootLogic again, so calls through the interface reach
            // its new ExecuteAction; other actions pass to the base class.
            CompilerResults result = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(options,
                "[assembly: System.Reflection.AssemblyVersion(\"" + version + "\")]\n" +
                "public class SUTMbootLogic : MbootLogic.SUTMbootLogic, Mboot.ISUTMbootLogic {\n" +
                "  public SUTMbootLogic(Mboot.MbootMain m) : base(m) { }\n" +
                "  public new object ExecuteAction(string a, byte[] f, string p, string k) { return a == \"packagelogic\" ? \"package\" : base.ExecuteAction(a, f, p, k); }\n}");
            // CompilerErrorCollection also lists warnings, so any warning fails here too.
            Assert.Empty(result.Errors);
            return File.ReadAllBytes(options.OutputAssembly);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void The_newer_of_the_package_and_the_program_MbootLogic_dll_is_used(bool packageNewer)
        {
            // GetAssemblyName reads the version from the file without loading the assembly.
            Version own = AssemblyName.GetAssemblyName(Path.Combine(Base, "MbootLogic.dll")).Version;
            // When the package is not newer it carries the same version, so the test also shows
            // that a tie keeps the program's copy.
            byte[] dll = PackageLogic(packageNewer ? new Version(own.Major + 1, 0, 0, 0) : own);
            // With the package logic, "packagelogic" returns "package" and the optional rule
            // passes, ending the chain before the mkdir of /project; with the program's logic it
            // fails, and mkdir runs.
            string vcx = Vcx(new object[] { "content.vdb", Package("Route='0'",
                "<File PathOnDrive='/x' Action='mkdir'/>" +
                "<Rule Symbol='packagelogic' Optional='true' Min='package'/>" +
                "<Rule Symbol='mkdir' Value='/project' Min='null'/>") }.Concat(Logic(dll)).ToArray());

            using (StandInDrive drive = new StandInDrive("--startup", "10000"))
            {
                SUTDomainMain domain = Open(vcx, drive.Port);
                Load(domain);

                Assert.True(domain.Success, domain.ErrorMessage);
                Assert.Equal(!packageNewer, Directory.Exists(drive.FsPath("/project")));
            }
        }

        [Theory]
        [InlineData(true, "ExecuteAction failed. Failed to remove directory /nothere")]
        [InlineData(false, "Unable to go online.")]
        public void A_failed_load_ends_without_success_and_with_its_error(bool driveAnswers, string error)
        {
            // The rmdir of a missing folder has no Attrib, so it fails, and the following mkdir of
            // /later must never run.
            string vcx = Vcx(new object[] { "content.vdb", Package("Route='0'",
                "<File PathOnDrive='/nothere' Action='rmdir'/><File PathOnDrive='/later' Action='mkdir'/>") }.Concat(Logic()).ToArray());
            // Port 0 lets the OS choose a free port; the listener never answers, which produces
            // "Unable to go online."
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                using (StandInDrive drive = new StandInDrive("--startup", "10000"))
                {
                    SUTDomainMain domain = Open(vcx, driveAnswers ? drive.Port : ((IPEndPoint)silent.LocalEndpoint).Port);
                    Load(domain);

                    Assert.False(domain.Success);
                    Assert.Equal(error, domain.ErrorMessage);
                    Assert.Equal("Failed to load module. Error: " + error, domain.LoadStatus);
                    // This is checked in both cases; with the silent listener the drive is never
                    // contacted.
                    Assert.False(Directory.Exists(drive.FsPath("/later")));
                }
            }
            finally
            {
                // Stopping in finally frees the port even when an assertion fails.
                silent.Stop();
            }
        }

        [Fact]
        public void A_rule_limit_with_N_A_in_upper_case_next_to_a_number_is_read_as_the_number()
        {
            // Upper-case N/A is tested both alone as a limit and next to a number in one limit.
            string vcx = Vcx(new object[] { "content.vdb", Package("Route='0'",
                "<File PathOnDrive='/x' Action='mkdir'/>" +
                "<Rule Symbol='getbootversion' Min='4' Max='N/A'/>" +
                "<Rule Symbol='getbootid' Min='N/A, 21249' Max='21249'/>") }.Concat(Logic()).ToArray());

            using (StandInDrive drive = new StandInDrive("--startup", "10000"))
            {
                SUTDomainMain domain = Open(vcx, drive.Port);
                Load(domain);

                Assert.True(domain.Success, domain.ErrorMessage);
                Assert.True(Directory.Exists(drive.FsPath("/x")));
            }
        }

        [Theory]
        [InlineData("2", "Software package #FILENAME# has syntax version 2, newer than the supported version 1. Loading may fail.")]
        [InlineData("1", null)]
        [InlineData(null, "Failed to open the software package. Details: #FILENAME#")]
        public void A_VCX_is_opened_with_a_warning_for_a_newer_syntax_version_or_refused_when_broken(string syntax, string expected)
        {
            // the texts of Languages/SUT/en.xml, as the program's language manager gives them
            EventDefinitionManager.AddDefinition("SUT_DOMAINMAIN1", "Failed to open the software package.");
            EventDefinitionManager.AddDefinition("SUT_DOMAINMAIN2", "Software package #FILENAME# has syntax version #SYNTAX_VERSION#, newer than the supported version #SUPPORTED_VERSION#. Loading may fail.");
            // When syntax is null, the file is plain text rather than a zip, so LoadVCX must
            // refuse it.
            string vcx = syntax == null ? Path.Combine(m_dir, "broken.vcx") : Vcx("content.vdb", "<Package Name='P' SyntaxVer='" + syntax + "'/>");
            if (syntax == null)
                File.WriteAllText(vcx, "not a zip");
            SUTDomainMain domain = new SUTDomainMain();
            m_domains.Add(domain);

            Assert.Equal(syntax != null, domain.LoadVCX(vcx));
            Assert.Equal(syntax != null, domain.VCXObject != null);
            // EventStorage is shared by all tests; filtering on this test's unique path keeps out
            // events from the others.
            DCTEvent[] events = EventStorage.Events.Where(e => e.Message.Contains(vcx)).ToArray();
            if (expected == null)
            {
                Assert.Empty(events);
                return;
            }
            // StartsWith allows the message to continue after the expected text, and Single
            // requires exactly one matching event.
            Assert.StartsWith(expected.Replace("#FILENAME#", vcx), Assert.Single(events).Message);
            Assert.Equal(syntax == null ? DCTEvent.EventType.Error : DCTEvent.EventType.Warning, events[0].Type);
        }

        [Fact]
        public void Close_ends_the_worker_and_removes_the_temporary_files()
        {
            object[] logic = Logic();
            string vcx = Vcx(new object[] { "content.vdb", Package("", "") }.Concat(logic).ToArray());
            // The snapshot lets files that LoadVCX adds to the temp folder be told apart from
            // earlier ones.
            HashSet<string> before = new HashSet<string>(Directory.GetFiles(Path.GetTempPath()));
            SUTDomainMain domain = new SUTDomainMain();
            m_domains.Add(domain);
            // The private worker field is read by reflection so the test can join it after Close.
            Thread worker = (Thread)typeof(SUTDomainMain).GetField("m_workerThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(domain);

            Assert.True(domain.LoadVCX(vcx));
            // A new temp file counts only if its bytes equal the DLL or the XML carried in the
            // VCX.
            string[] saved = Directory.GetFiles(Path.GetTempPath()).Where(f => !before.Contains(f) &&
                (Same(f, (byte[])logic[1]) || Same(f, (byte[])logic[3]))).ToArray();
            Assert.Equal(2, saved.Length);
            Assert.True(worker.IsAlive);
            domain.Close();

            // Join returns false if the thread is still running after 10 seconds.
            Assert.True(worker.Join(10000));
            Assert.All(saved, f => Assert.False(File.Exists(f)));
        }

        private static bool Same(string file, byte[] content)
        {
            try
            {
                // The length is compared before the bytes are read; files deleted or locked
                // meanwhile throw IOException and count as different.
                return new FileInfo(file).Length == content.Length && File.ReadAllBytes(file).SequenceEqual(content);
            }
            catch (IOException)
            {
                return false;
            }
        }
    }
}
