/*
 * Runs the boot-loader actions end to end over a real TCP connection. Each test starts a
 * StandInDrive, points a TCPComm at its loopback port, and builds a Host that puts MbootMain and a
 * logic object on that link. The test connects along a route such as "0" or "0.1", runs actions
 * through ExecuteAction, and then checks the drive's memory-area files, its file-system folder and
 * its log lines. Each host sits in an inner using, so it is disposed, closing the boot loader,
 * before its drive. FrameFile, Bytes, WriteArea and DpcImage build the inputs that the drive and
 * the logic read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CommInterfaces;
using Mboot;
using MbootLogic;
using TcpIp;
using Xunit;

namespace SUT.Tests
{
    /// <summary>Tests that hold the thread pool run alone: the other tests' file writes and timers wait on it.</summary>
    [CollectionDefinition("Thread pool", DisableParallelization = true)]
    public class ThreadPoolCollection
    {
    }

    /// <summary>
    /// The boot-loader actions of MbootLogic.dll through MbootMain on TCPComm against the stand-in drive,
    /// joined as CommunicationHandler joins them.
    /// </summary>
    [Collection("Thread pool")]
    public class MbootLogicTests
    {
        /// <summary>A start-up window long enough for any test host to answer the boot loader.</summary>
        private static readonly string[] Startup = { "--startup", "10000" };

        /// <summary>
        /// Makes Command.xsd reachable at BaseDirectory plus the bare file name, and runs once
        /// before any test of the class. When BaseDirectory ends in a separator, both paths name
        /// the same file, File.Exists is true and nothing is copied. When it does not, for example
        /// "/x/bin", the concatenated path is "/x/binCommand.xsd", and the copy from
        /// "/x/bin/Command.xsd" puts the file where that path looks.
        /// </summary>
        static MbootLogicTests()
        {
            // BatchParser (executexml) appends "Command.xsd" to the base directory, which lacks its final separator under Mono.
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            if (!File.Exists(baseDirectory + "Command.xsd"))
                File.Copy(Path.Combine(baseDirectory, "Command.xsd"), baseDirectory + "Command.xsd", true);
        }

        #region Helpers

        /// <summary>MbootMain and an Mboot logic on a data link, as CommunicationHandler.GetMbootLogicCommunication makes them.</summary>
        internal sealed class Host : IDisposable
        {
            /// <summary>
            /// Built on the link in the constructor; Dispose closes it last, after the logic that
            /// drives it.
            /// </summary>
            public readonly MbootMain Mboot;
            public readonly AbstractMbootLogic Logic;

            /// <summary>
            /// The optional factory lets a test put another logic, such as BoardTesterInterface, on
            /// the same MbootMain; without it the logic is SUTMbootLogic. Building MbootMain opens
            /// the link, so a refused connection fails here, as
            /// TCPComm_reports_a_refused_and_a_lost_connection shows.
            /// </summary>
            public Host(IDataLinkLayer link, uint maxBaudrate = 0, Func<MbootMain, AbstractMbootLogic> logic = null)
            {
                // Loads the script command definitions, which name the frames and their
                // parameters, from the test output folder.
                Mboot = new MbootMain(link, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ScriptCommandDefinitions.xml"));
                Logic = logic == null ? new SUTMbootLogic(Mboot) : logic(Mboot);
                Logic.MaxBaudrate = maxBaudrate; // CommunicationHandler: the user's serial baud rate, 0 on TCP
                Logic.KeepAlive = true;
            }

            public SUTMbootLogic Sut
            {
                // A plain cast, so on a host built with another logic it throws
                // InvalidCastException. Connect and Do therefore serve only SUTMbootLogic hosts,
                // and the board-tester tests use Logic directly.
                get { return (SUTMbootLogic)Logic; }
            }

            /// <summary>Connects without the baud-rate change delay (2 s by default).</summary>
            public void Connect(string route, string resetCommand = "")
            {
                // The delay is set through an action before Connect so that the baud-rate change
                // made while connecting does not wait. The first test instead sets 3000 and
                // measures it. The null and empty arguments sit where that test passes a loader
                // frame file, an area and an address.
                Sut.ExecuteAction("setbaudratechangedelay(0)", null, "", "");
                Logic.Connect(null, route, "", "", "", resetCommand);
            }

            /// <summary>
            /// Reorders ExecuteAction's (action, file, path, key) so that most calls give only
            /// action and path. The type of the returned object depends on the action; the tests
            /// cast it to ushort, byte, string, bool or uint[].
            /// </summary>
            public object Do(string action, string path, string key = "", byte[] file = null)
            {
                return Sut.ExecuteAction(action, file, path, key);
            }

            /// <summary>
            /// Any exception from Logic.Close is dropped so that Mboot.Close in finally still runs.
            /// Tests that call Logic.Close themselves reach this second Close too.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    Logic.Close();
                }
                catch (Exception)
                {
                }
                finally
                {
                    Mboot.Close();
                }
            }
        }

        /// <summary>
        /// Only describes the loopback connection to the drive's port. The link is opened later, by
        /// MbootMain's constructor or by an explicit OpenPort.
        /// </summary>
        private static IDataLinkLayer Tcp(StandInDrive drive)
        {
            return new TCPComm(new TCPCommSettings("127.0.0.1", drive.Port, 512, 2));
        }

        /// <summary>A frame file as Send_File reads it: per line the hex of one data frame 'D' (block number, address, data, CRC).</summary>
        private static byte[] FrameFile(byte[] data, uint address = 0, int blockSize = 100)
        {
            StringBuilder text = new StringBuilder();
            // Each step takes the next blockSize bytes, and the last block may be shorter.
            // Example: 250 bytes at 0x1000 with the default of 100 give three lines, block numbers
            // 0, 1 and 2 at 0x1000, 0x1064 and 0x10C8, the last holding 50 bytes.
            for (int i = 0; i < data.Length; i += blockSize)
            {
                // The block number is cast to byte, so past 256 blocks it wraps to 0. The final
                // false leaves the frame unencrypted and so unpadded.
                DataFrame frame = new DataFrame((byte)(i / blockSize), (uint)(address + i), data.Skip(i).Take(blockSize).ToArray(), false);
                // BitConverter writes upper-case hex pairs joined by dashes; removing the dashes
                // leaves one unbroken hex string per frame, ended by CRLF.
                text.Append(BitConverter.ToString(frame.GetFrameAsByteArray()).Replace("-", "")).Append("\r\n");
            }
            return Encoding.ASCII.GetBytes(text.ToString());
        }

        private static byte[] Bytes(int count, int seed)
        {
            // A repeatable pattern: byte k is (seed + k) * 7 cut to 8 bits, so Bytes(3, 1) gives
            // 7, 14, 21. Different seeds give contents the tests can tell apart.
            return Enumerable.Range(seed, count).Select(i => (byte)(i * 7)).ToArray();
        }

        private static void WriteArea(StandInDrive drive, int area, int address, params byte[] data)
        {
            // Writes area.bin in the drive's memory folder: 0xFF up to the address, the value an
            // erased area holds in the eraseflash test, then the data. Example: WriteArea(drive,
            // 255, 0x1FFC, four bytes) makes a file of 0x2000 bytes whose last four are the data.
            byte[] image = Enumerable.Repeat((byte)0xFF, address + data.Length).ToArray();
            data.CopyTo(image, address);
            File.WriteAllBytes(Path.Combine(drive.Folder, "memory", area + ".bin"), image);
        }

        private static string Failure(Action action)
        {
            // Any exception type passes; the message is returned so that the test can compare the
            // exact text the logic produces.
            return Assert.ThrowsAny<Exception>(action).Message;
        }

        #endregion

        #region Connect and Close

        [Fact]
        public void Connect_sends_the_loader_negotiates_the_baud_rate_and_Close_leaves_the_boot_loader()
        {
            using (StandInDrive drive = new StandInDrive(Startup))
            using (Host host = new Host(Tcp(drive), 460800))
            {
                byte[] loader = Bytes(250, 1);
                // 3000 ms here, so the stopwatch below can show that the delay took effect;
                // Host.Connect would have set 0.
                host.Do("setbaudratechangedelay(3000)", "");
                Stopwatch watch = Stopwatch.StartNew();
                // Sends the 250-byte loader as a frame file to area 3 at 0x1000 on route 0. The
                // drive logs START_LOADER at 4096, which is 0x1000.
                host.Logic.Connect(FrameFile(loader, 0x1000), "0", "3", "0x00001000", "", "");

                Assert.True(watch.ElapsedMilliseconds >= 3000);
                Assert.Equal(loader, drive.Area(3).Skip(0x1000).Take(250));
                drive.WaitForLog("level 0: BL_COMMAND_START_LOADER Address=4096 -> BL_RESPONSE_OK");
                // With MaxBaudrate 460800, the rate 921600, which is above the limit, never
                // appears in the log. 230400 is refused with error 58, and the link settles at
                // 115200.
                Assert.DoesNotContain(drive.Log, l => l.Contains("921600"));
                drive.WaitForLog("BL_COMMAND_IS_VALID_BAUD_RATE Channel number=255 Baud rate=230400 -> BL_RESPONSE_ERROR Error code=58");
                drive.WaitForLog("level 0: BL_COMMAND_SET_BAUD_RATE Channel number=255 Baud rate=115200 -> BL_RESPONSE_OK");

                // Close leaves the boot loader with EXIT_BOOTLOADER, after which the drive logs
                // that its application runs.
                host.Logic.Close();
                drive.WaitForLog("level 0: BL_COMMAND_EXIT_BOOTLOADER -> BL_RESPONSE_OK");
                drive.WaitForLog("application");
            }
        }

        [Fact]
        public void Connect_over_a_relay_reaches_the_next_node_and_Close_closes_the_relay_first()
        {
            using (StandInDrive drive = new StandInDrive(Startup))
            {
                IDataLinkLayer link = Tcp(drive);
                using (Host host = new Host(link, 115200))
                {
                    // On route 0.1, level 0 opens relay channel 1, and frames for level 1 reach
                    // the next node. That node's boot ID 0x5302 differs from level 0's 0x5301,
                    // which is checked below.
                    host.Connect("0.1");

                    Assert.Equal((ushort)0x5302, host.Do("getbootid", ""));
                    Assert.Equal((byte)2, host.Do("getbootversion", ""));
                    drive.WaitForLog("level 0: BL_COMMAND_OPEN_RELAY Channel number=1 -> BL_RESPONSE_OK");
                    drive.WaitForLog("level 0: BL_COMMAND_SET_BAUD_RATE Channel number=254 Baud rate=115200 -> BL_RESPONSE_OK");
                    drive.WaitForLog("level 1: BL_COMMAND_SET_BAUD_RATE Channel number=255 Baud rate=115200 -> BL_RESPONSE_OK");

                    host.Logic.Close();
                    string[] log = drive.Log;
                    // FindIndex returns -1 when a line is missing. The check closed >= 0 keeps a
                    // missing CLOSE_RELAY from passing, and a missing EXIT_BOOTLOADER (-1) fails
                    // the order comparison.
                    int closed = Array.FindIndex(log, l => l.StartsWith("level 0: BL_COMMAND_CLOSE_RELAY -> BL_RESPONSE_OK"));
                    Assert.True(closed >= 0 && closed < Array.FindIndex(log, l => l.Contains("BL_COMMAND_EXIT_BOOTLOADER")));
                }

                // CommunicationHandler opens the same link again for the next protocol: a new connection, a new power-up.
                using (Host host = new Host(link))
                {
                    // The new MbootMain opens the same TCPComm object again. The drive counts a
                    // second power-up, and route 0 answers with level 0's ID.
                    host.Connect("0");
                    Assert.Equal((ushort)0x5301, host.Do("getbootid", ""));
                    drive.WaitForLog("power-up", 2);
                }
            }
        }

        [Fact]
        public void TCPComm_reports_a_refused_and_a_lost_connection()
        {
            List<string> errors = new List<string>();
            // Binding port 0 lets the system pick a free port. Stopping the listener leaves
            // nothing on it, so the connect below is refused.
            TcpListener unused = new TcpListener(IPAddress.Loopback, 0);
            unused.Start();
            int port = ((IPEndPoint)unused.LocalEndpoint).Port;
            unused.Stop();
            TCPComm refused = new TCPComm(new TCPCommSettings("127.0.0.1", port, 512, 2));
            refused.ErrorInfoEvent += (sender, info) => errors.Add(info);
            // The constructor opens the link, so the refused connection shows up both as an
            // exception here and as exactly one ErrorInfoEvent message (Single).
            Assert.ThrowsAny<Exception>(() => new MbootMain(refused, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ScriptCommandDefinitions.xml")));
            Assert.StartsWith("Failed to connect to 127.0.0.1:" + port + ".", errors.Single());

            using (StandInDrive drive = new StandInDrive(Startup))
            {
                TCPComm link = (TCPComm)Tcp(drive);
                // The same list gathers the second link's messages, now under a lock because the
                // handler may run on another thread while the test polls Count. The refused
                // message stays at index 0.
                link.ErrorInfoEvent += (sender, info) => { lock (errors) errors.Add(info); };
                link.OpenPort();
                drive.WaitForLog("power-up");
                drive.Dispose(); // the drive goes away
                // A count of 2 means the refused message plus the one for the closed connection,
                // which therefore sits at index 1. The wait gives up after 10 s.
                Assert.True(SpinWait.SpinUntil(() => { lock (errors) return errors.Count == 2; }, 10000));
                Assert.Equal("Connection closed by 127.0.0.1:" + drive.Port + ".", errors[1]);
            }
        }

        [Fact]
        public void TCPComm_connects_while_the_thread_pool_is_busy()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            TCPComm link = new TCPComm(new TCPCommSettings("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, 512, 1));
            // Mono adds pool threads slowly; a connect that completes on the pool outlasts the timeout
            ManualResetEvent release = new ManualResetEvent(false);
            // Sixteen work items block on the event and hold their pool threads until finally sets
            // it. OpenPort must still return without an exception.
            for (int i = 0; i < 16; i++)
                ThreadPool.QueueUserWorkItem(state => release.WaitOne());
            try
            {
                link.OpenPort();
            }
            finally
            {
                // Set first so that the held threads are freed even when OpenPort throws; then the
                // link and the listener are closed.
                release.Set();
                link.ClosePort();
                listener.Stop();
            }
        }

        [Fact]
        public void Connect_with_the_MPI_reset_restarts_a_drive_that_runs_its_application()
        {
            // With a 300 ms start-up window, the drive enters its application before the host
            // connects, so only a reset can bring the boot loader back.
            using (StandInDrive drive = new StandInDrive("--startup", "300"))
            using (Host host = new Host(Tcp(drive)))
            {
                drive.WaitForLog("application"); // the host did not take the boot loader within the start-up window
                // The "MPI" reset command makes Connect reset the drive, after which the log shows
                // the reset and then the boot loader.
                host.Connect("0", "MPI");

                drive.WaitForLog("MPI reset");
                drive.WaitForLog("boot loader");
                Assert.Equal((ushort)0x5301, host.Do("getbootid", ""));
            }
        }

        [Fact]
        public void A_refused_relay_an_error_response_an_unknown_path_and_a_silent_drive_end_in_exceptions()
        {
            using (StandInDrive drive = new StandInDrive("--startup", "10000", "--inactivity", "1500"))
            using (Host host = new Host(Tcp(drive)))
            {
                // Relay channel 7 is refused with error 58, and Connect turns that into this
                // message.
                Assert.Equal("Unable to open relays.", Failure(() => host.Connect("0.7")));
                drive.WaitForLog("level 0: BL_COMMAND_OPEN_RELAY Channel number=7 -> BL_RESPONSE_ERROR Error code=58");

                // Each failed action's message starts with "ExecuteAction failed." and then gives
                // the reason, for a drive error or for a path or variable the logic rejects.
                Assert.Equal("ExecuteAction failed. Failed to remove directory /missing", Failure(() => host.Do("rmdir", "/missing")));
                Assert.Equal("ExecuteAction failed. Invalid variable mrpower.", Failure(() => host.Do("readvariable", "mrpower")));
                Assert.Equal("ExecuteAction failed. Invalid path syntax. Failed to parse memory area.", Failure(() => host.Do("eraseflash", "/nodrive")));

                // The boot loader leaves after 1.5 s without a frame; the next command gets no answer.
                drive.WaitForLog("inactivity timeout");
                // Once the drive has left the boot loader nothing answers, so the response timeout
                // is cut to 300 ms to keep the failing call short.
                host.Logic.TimeoutInMs = 300;
                Assert.Equal("ExecuteAction failed. Timeout.", Failure(() => host.Do("mkdir", "/late")));
                // The missing folder shows that the late mkdir was not carried out.
                Assert.False(Directory.Exists(drive.FsPath("/late")));
            }
        }

        #endregion

        #region Actions

        [Fact]
        public void SendFile_and_sendfile_put_the_file_in_a_memory_area_or_in_the_file_system_making_its_folders()
        {
            using (StandInDrive drive = new StandInDrive(Startup))
            using (Host host = new Host(Tcp(drive)))
            {
                host.Connect("0");
                byte[] image = Bytes(700, 2), file = Bytes(450, 3), keyed = Bytes(120, 4);

                // SendFile writes area 2 at the addresses inside the frames, here from 0x200, so
                // only the bytes from that offset on are compared.
                host.Sut.SendFile(FrameFile(image, 0x200), "2", "");
                // A path of "1:" followed by a file name goes to the file system. The key "7" on
                // the next line shows up with the data blocks in the log.
                host.Do("sendfile", "1:/app/cfg/data.bin", "", FrameFile(file));
                host.Do("sendfile", "1:/app/keyed.bin", "7", FrameFile(keyed));

                Assert.Equal(image, drive.Area(2).Skip(0x200));
                Assert.Equal(file, File.ReadAllBytes(drive.FsPath("/app/cfg/data.bin")));
                Assert.Equal(keyed, File.ReadAllBytes(drive.FsPath("/app/keyed.bin")));
                // The first SET_FILENAME fails with error 59 while /app/cfg is missing. The logic
                // then makes /app/ and /app/cfg/ in that order, and the file arrives.
                drive.WaitForLog("BL_COMMAND_SET_FILENAME File name=/app/cfg/data.bin -> BL_RESPONSE_ERROR Error code=59");
                drive.WaitForLog("BL_COMMAND_FILE_MKDIR Dir name=/app/ -> BL_RESPONSE_OK");
                drive.WaitForLog("BL_COMMAND_FILE_MKDIR Dir name=/app/cfg/ -> BL_RESPONSE_OK");
                // The 120 keyed bytes go in blocks of 100, so block 1 starts at 100 (0x64) and
                // holds the last 20.
                drive.WaitForLog("data block 1 at 0x00000064, 20 bytes, key 7 -> BL_RESPONSE_BLOCK_OK");
            }
        }

        [Fact]
        public void Eraseflash_and_the_eraseflash_hooks_erase_the_memory_area_and_a_timeout_also_holds_the_relays()
        {
            using (StandInDrive drive = new StandInDrive(Startup))
            using (Host host = new Host(Tcp(drive)))
            {
                // Each of areas 4 to 7 starts as 16 bytes of 0xFF followed by 1, 2, 3, so an erase
                // must rewrite those data bytes.
                for (int area = 4; area <= 7; area++)
                    WriteArea(drive, area, 16, 1, 2, 3);
                host.Connect("0.1");

                host.Do("eraseflash", "4:");
                // A number in parentheses becomes an inactivity timeout in seconds at level 0, as
                // the log shows: eraseflash(3) gives Timeout=3000 and eraseflash(2) gives 2000.
                // The file part /file.bin does not stop area 5 from being erased.
                host.Do("eraseflash(3)", "5:/file.bin");
                host.Sut.PreActionHook("eraseflash", "6:");
                host.Sut.PreActionHook("eraseflash(2)", "7:");

                for (int area = 4; area <= 7; area++)
                    Assert.True(drive.Area(area).Length == 0x10000 && drive.Area(area).All(b => b == 0xFF));
                drive.WaitForLog("level 0: BL_COMMAND_SET_INACTIVITY_TIMEOUT Timeout=3000 -> BL_RESPONSE_OK");
                drive.WaitForLog("level 0: BL_COMMAND_SET_INACTIVITY_TIMEOUT Timeout=2000 -> BL_RESPONSE_OK");
                drive.WaitForLog("level 0: BL_COMMAND_SET_INACTIVITY_TIMEOUT Timeout=10000 -> BL_RESPONSE_OK", 2);
                // All four erases appear at level 1, the node behind relay 1, while level 0 holds
                // the relay.
                drive.WaitForLog("level 1: BL_COMMAND_ERASE -> BL_RESPONSE_OK", 4);
            }
        }

        [Fact]
        public void File_system_actions_change_and_report_the_drives_file_system()
        {
            using (StandInDrive drive = new StandInDrive(Startup))
            using (Host host = new Host(Tcp(drive)))
            {
                host.Connect("0");
                host.Do("mkdir", "/data");
                host.Do("mkdir", "/data/sub");
                foreach (string name in new[] { "/data/a.txt", "/data/b.txt", "/data/sub/c.txt", "/top.txt" })
                    host.Do("sendfile", "1:" + name, "", FrameFile(Bytes(600, 5)));

                // The key argument of dir picks the entry by index: 0 is ".", 2 is the folder
                // "sub", and 3 is a.txt with its 600 bytes. The trailing slash on /data/ gives the
                // same listing.
                Assert.Matches("^\\. +<DIR>$", (string)host.Do("dir", "/data", "0"));
                Assert.Matches("^sub +<DIR>$", (string)host.Do("dir", "/data", "2"));
                Assert.Matches("^a.txt +600$", (string)host.Do("dir", "/data/", "3"));
                // exist is true for a file and for a folder given with a trailing slash, and false
                // for a missing file or folder.
                Assert.Equal(new object[] { true, false, true, false, true },
                    new[] { "/data/b.txt", "/data/x.txt", "/data/sub/", "/none/", "/top.txt" }.Select(p => host.Do("exist", p)));
                uint[] info = (uint[])host.Do("diskinfo", "/");
                // Four 600-byte files in 512-byte blocks take two blocks each, so 4 × 1024 bytes
                // are used. Free is the 0x100000 total minus that, and the folders add nothing.
                Assert.Equal(new uint[] { 0x100000, 0x100000 - 4 * 1024, 4 * 1024, 512 }, info);
                // The four single-value actions return the same figures as the diskinfo array, in
                // the order total, free, used, block.
                Assert.Equal(new object[] { info[0], info[1], info[2], info[3] },
                    new[] { "getdisktotal", "getdiskfree", "getdiskused", "getdiskblock" }.Select(a => host.Do(a, "/")));

                host.Do("del", "/data/a.txt");
                Assert.False(File.Exists(drive.FsPath("/data/a.txt")));
                // The wildcard removes the remaining files but not the subfolder; deltree then
                // removes the folder with its contents.
                host.Do("del", "/data/*");
                Assert.Equal(new[] { "sub" }, Directory.GetFileSystemEntries(drive.FsPath("/data")).Select(Path.GetFileName));
                host.Do("deltree", "/data");
                Assert.False(Directory.Exists(drive.FsPath("/data")));
                host.Do("mkdir", "/empty");
                host.Do("rmdir", "/empty");
                Assert.False(Directory.Exists(drive.FsPath("/empty")));
                // format leaves the root of the drive's file system empty.
                host.Do("format", "/");
                Assert.Empty(Directory.GetFileSystemEntries(drive.FsPath("/")));
            }
        }

        [Fact]
        public void Exist_finds_a_file_named_with_capitals_but_not_a_file_whose_name_ends_another_name()
        {
            using (StandInDrive drive = new StandInDrive(Startup))
            using (Host host = new Host(Tcp(drive)))
            {
                // The files are made in the drive's folder before Connect, so the drive sees them
                // without any sendfile.
                Directory.CreateDirectory(drive.FsPath("/cfg"));
                File.WriteAllText(drive.FsPath("/cfg/Data.bin"), "1");
                File.WriteAllText(drive.FsPath("/cfg/ab.bin"), "2");
                host.Connect("0");

                // Data.bin is found with its capital letter. b.bin is not matched by ab.bin, whose
                // name only ends in b.bin.
                Assert.Equal(new object[] { true, true, false },
                    new[] { "/cfg/Data.bin", "/cfg/ab.bin", "/cfg/b.bin" }.Select(p => host.Do("exist", p)));
            }
        }

        [Fact]
        public void Readvariable_generateuniquekey_and_reset_use_the_drives_memory_and_restart()
        {
            using (StandInDrive drive = new StandInDrive(Startup))
            using (Host host = new Host(Tcp(drive)))
            {
                // MRcurrent must read 0x1234 and mrvoltage 0x5678 from the pairs 34 12 and 78 56,
                // low byte first. The names are accepted in mixed case.
                WriteArea(drive, 255, 0x1FFC, 0x34, 0x12, 0x78, 0x56);
                host.Connect("0");

                Assert.Equal((ushort)0x1234, host.Do("readvariable", "MRcurrent"));
                Assert.Equal((ushort)0x5678, host.Do("readvariable", "mrvoltage"));

                // generateuniquekey leaves area 254 at exactly 16 bytes, and a second call gives
                // different bytes.
                host.Do("generateuniquekey", "");
                byte[] first = drive.Area(254).Take(16).ToArray();
                host.Do("generateuniquekey", "");
                Assert.Equal(16, drive.Area(254).Length);
                Assert.NotEqual(first, drive.Area(254));

                // reset MPI restarts the drive. ResetAndHandShake with no reset command then waits
                // up to 10 s for the boot loader and succeeds, and the log shows its second start.
                host.Do("reset", "MPI");
                drive.WaitForLog("MPI reset");
                Assert.True(host.Mboot.ResetAndHandShake("", 10000));
                drive.WaitForLog("boot loader", 2);
            }
        }

        [Fact]
        public void Readvariable_reads_area_255_again_after_eraseflash_sendfile_and_generateuniquekey_selected_another_area()
        {
            using (StandInDrive drive = new StandInDrive(Startup))
            using (Host host = new Host(Tcp(drive)))
            {
                WriteArea(drive, 255, 0x1FFC, 0x34, 0x12);
                host.Connect("0");
                Assert.Equal((ushort)0x1234, host.Do("readvariable", "MRcurrent"));

                foreach (Action action in new Action[] { () => host.Do("eraseflash", "4:"),
                    () => host.Do("sendfile", "2:", "", FrameFile(Bytes(10, 1))), () => host.Do("generateuniquekey", "") })
                {
                    // Each action works on another area (4, 2 or 254). readvariable after it must
                    // still read area 255, not the area the action left selected.
                    action();
                    Assert.Equal((ushort)0x1234, host.Do("readvariable", "MRcurrent"));
                }
            }
        }

        [Fact]
        public void Getproperty_and_executexml_run_DPC_on_a_memory_area_of_the_drive()
        {
            using (StandInDrive drive = new StandInDrive(Startup))
            using (Host host = new Host(Tcp(drive)))
            {
                // The DPC image fills area 9 from address 0.
                WriteArea(drive, 9, 0, DpcImage());
                host.Connect("0");

                // A path of area 9, root list 0 and property 1 returns the UDInt 1000 as text.
                Assert.Equal("1000", host.Do("getproperty", "9:/0/1"));
                // The path may also sit in parentheses after the action name; [0] selects data
                // number 0 of property 51 inside list 5.
                Assert.Equal("7", host.Do("getproperty(9:/0/5/51[0])", ""));
                // [1] asks for a second value, which UDInt 1 does not have.
                Assert.Contains("Data number 1 not found", Failure(() => host.Do("getproperty(9:/0/1[1])", "")));

                // The batch sets property 1 to 2000 and signs list 0/5. executexml takes it as
                // UTF-8 bytes in place of a frame file, and its parser looks for Command.xsd (see
                // the static constructor).
                string batch = "<?xml version=\"1.0\" encoding=\"utf-8\"?><Batch xmlns=\"welvovia\">" +
                    "<Command Type='set' PropertyId='1'><Property PropertyId='1'><UDInt>2000</UDInt></Property></Command>" +
                    "<Command Type='sign' PropertyId='0/5'/></Batch>";
                host.Do("executexml", "9:", "", Encoding.UTF8.GetBytes(batch));

                Assert.Equal("2000", host.Do("getproperty", "9:/0/1"));
                // Property 1 starts at 36 and holds its value after the 8-byte header, so 2000 =
                // 0x07D0 lands big endian at 44.
                Assert.Equal(new byte[] { 0, 0, 0x07, 0xD0 }, drive.Area(9).Skip(36 + 8).Take(4));
                // From DpcImage: list 5 starts at 48, MAC property 50 at 56 with its 16 data bytes
                // at 64, and property 51 at 80. List 5 spans 288 bytes to 336, so 80 + 256 = 336
                // covers property 51 and the end mark. The bytes at 64 must then no longer be all
                // zero.
                drive.WaitForLog("level 0: BL_COMMAND_SIGN Address=80 Length=256 Destination=64 -> BL_RESPONSE_OK");
                Assert.Contains(drive.Area(9).Skip(64).Take(16), b => b != 0);
            }
        }

        /// <summary>
        /// A DPC memory image (32-bit header, big endian) whose root list at 28 holds 1 UDInt 1000 (at 36)
        /// and 5 ProtectedList (280, at 48) of 50 Binary MAC (16) and 51 UDInt 7.
        /// </summary>
        private static byte[] DpcImage()
        {
            // num writes a value big endian in size bytes, so num(1000, 4) gives 00 00 03 E8.
            Func<long, int, byte[]> num = (value, size) => Enumerable.Range(0, size).Select(i => (byte)(value >> (8 * (size - 1 - i)))).ToArray();
            Func<byte[], int, ushort> sum = DpcTests.Sum;
            // Declared as null first so that the lambda can call itself for the end-of-list mark.
            Func<int, DPC.PropertyType, int, byte[][], byte[]> prop = null;
            prop = (id, type, dataLength, data) =>
            {
                // Layout of a property: id, type and total length as 2-byte fields, a 2-byte field
                // at 6, then dataLength bytes. Data shorter than dataLength leaves zeros, as for
                // the 16-byte MAC.
                byte[] p = new byte[8 + dataLength];
                num(id, 2).Concat(num((int)type, 2)).Concat(num(p.Length, 2)).ToArray().CopyTo(p, 0);
                data.SelectMany(d => d).ToArray().CopyTo(p, 8);
                // A list gets an 8-byte PT_END_OF_LIST with id 0xFFFF right after its children and
                // keeps 0 at byte 6. Any other property gets DpcTests.Sum over all its bytes,
                // taken while bytes 6 and 7 are still 0, and written at 6.
                bool list = type == DPC.PropertyType.PT_LIST || type == DPC.PropertyType.PT_PREMT_LIST;
                if (list)
                    prop(0xFFFF, DPC.PropertyType.PT_END_OF_LIST, 0, new byte[0][]).CopyTo(p, 8 + data.Sum(d => d.Length));
                else
                    num(sum(p, p.Length), 2).CopyTo(p, 6);
                return p;
            };
            // Root list 0 of 320 data bytes, placed at 28, holds property 1 (12 bytes, at 36),
            // list 5 (8 + 280 = 288 bytes, at 48) and the end mark at 336. Its last 12 bytes stay
            // zero.
            byte[] root = prop(0, DPC.PropertyType.PT_LIST, 320, new[]
            {
                prop(1, DPC.PropertyType.PT_UINT32, 4, new[] { num(1000, 4) }),
                prop(5, DPC.PropertyType.PT_PREMT_LIST, 280, new[]
                {
                    prop(50, DPC.PropertyType.PT_BINARY, 16, new byte[0][]),
                    prop(51, DPC.PropertyType.PT_UINT32, 4, new[] { num(7, 4) })
                })
            });
            // 28 header bytes, the 328-byte root and 64 spare bytes make 420 bytes, the length
            // written into the header.
            byte[] image = new byte[28 + root.Length + 64];
            // The header fields in order, 28 bytes in all: the two letters, then 2- and 4-byte
            // numbers with the image length at 4, a 2-byte slot at 8 left at 0, and the root
            // offset 28 in the last four bytes.
            new byte[] { (byte)'M', (byte)'H' }.Concat(num(2, 2)).Concat(num(image.Length, 4)).Concat(num(0, 2)).Concat(num(2, 2))
                .Concat(num(1, 4)).Concat(num(0, 4)).Concat(num(2, 4)).Concat(num(28, 4)).ToArray().CopyTo(image, 0);
            // The header checksum, DpcTests.Sum over bytes 0 to 27 while the slot is still 0,
            // fills the slot at 8.
            num(sum(image, 28), 2).CopyTo(image, 8);
            root.CopyTo(image, 28);
            return image;
        }

        #endregion

        [Fact]
        public void BoardTesterInterface_connects_with_a_loader_file_and_reads_and_writes_the_test_registers()
        {
            string loaderFile = Path.GetTempFileName();
            byte[] loader = Bytes(130, 6);
            // The board tester takes the loader as a file path, so the frame file is written to a
            // temporary file, which finally deletes.
            File.WriteAllBytes(loaderFile, FrameFile(loader));
            try
            {
                using (StandInDrive drive = new StandInDrive(Startup))
                using (Host host = new Host(Tcp(drive), 0, mboot => new BoardTesterInterface(mboot)))
                {
                    BoardTesterInterface tester = (BoardTesterInterface)host.Logic;
                    // Route 0, area 8, address 0: the 130 bytes land at the start of area 8.
                    tester.BoardTesterConnect(loaderFile, "0", "8", "0x0000", "", "");
                    Assert.Equal(loader, drive.Area(8).Take(130));

                    // Values written under (2, 7) and (3, 7) are read back separately, and (2, 8),
                    // never written, reads 0.
                    tester.BoardTesterWrite(2, 7, 123456);
                    tester.BoardTesterWrite(3, 7, 99);
                    Assert.Equal(123456u, tester.BoardTesterRead(2, 7));
                    Assert.Equal(99u, tester.BoardTesterRead(3, 7));
                    Assert.Equal(0u, tester.BoardTesterRead(2, 8));
                }
            }
            finally
            {
                // Removes the temporary loader file even when the test fails.
                File.Delete(loaderFile);
            }
        }

        [Fact]
        public void BoardTesterInterface_sends_the_loader_file_read_while_the_thread_pool_is_busy()
        {
            string loaderFile = Path.GetTempFileName();
            byte[] loader = Bytes(130, 9);
            File.WriteAllBytes(loaderFile, FrameFile(loader));
            try
            {
                using (StandInDrive drive = new StandInDrive("--startup", "30000")) // the held pool slows the connect
                using (Host host = new Host(Tcp(drive), 0, mboot => new BoardTesterInterface(mboot)))
                {
                    // Mono reads the file on the thread pool; busy pool threads hold the read back until the same moment
                    int end = Environment.TickCount + 4000;
                    // Thirty-two items sleep until the same deadline 4 s ahead and so free their
                    // threads together. Math.Max keeps the sleep from going negative, because
                    // Thread.Sleep treats -1 as infinite and throws for other negative values.
                    for (int i = 0; i < 32; i++)
                        ThreadPool.QueueUserWorkItem(state => Thread.Sleep(Math.Max(0, end - Environment.TickCount)));
                    ((BoardTesterInterface)host.Logic).BoardTesterConnect(loaderFile, "0", "8", "0x0000", "", "");
                    Assert.Equal(loader, drive.Area(8).Take(130));
                }
            }
            finally
            {
                File.Delete(loaderFile);
            }
        }
    }
}
