using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CommInterfaces;
using CommUtils;
using HMI;
using Xunit;

namespace SUT.Tests
{
    public class HmiTests : IDisposable
    {
        private readonly StandInDrive m_drive = new StandInDrive("--startup", "300");
        private readonly CorruptingLink m_link;
        private HMIMain m_hmi;
        private readonly EMI.ExternalMessageInterface2 m_emi;

        /// <summary>Starts the stand-in drive (its application runs 300 ms after each connect) and goes online with HMI over TCPComm.</summary>
        public HmiTests()
        {
            // HMI only ever sees the wrapper, so a test can spoil one outgoing block;
            // A_new_session_opens_the_closed_link goes online again on this same wrapper.
            m_link = new CorruptingLink(NewLink());
            m_hmi = GoOnline(m_link);
            m_emi = new EMI.ExternalMessageInterface2(m_hmi);
        }

        public void Dispose()
        {
            // The session is closed while the drive still listens; the drive is stopped after it.
            m_hmi.Close();
            m_drive.Dispose();
        }

        private TcpIp.TCPComm NewLink()
        {
            return new TcpIp.TCPComm(new TcpIp.TCPCommSettings("127.0.0.1", m_drive.Port, 512, 10));
        }

        /// <summary>
        /// Fails the test unless the session reaches Online within 2000 polls of 10 ms, about 20 s.
        /// </summary>
        private static HMIMain GoOnline(IDataLinkLayer link)
        {
            HMIMain hmi = new HMIMain(link);
            // The small block and message sizes make the writes here span several frames;
            // Writes_a_file_in_blocks_into_folders_it_makes checks that BLOCK frames were sent.
            hmi.MaxBlockDataSize = 16;
            hmi.MaxMessageDataSize = 40;
            for (int i = 0; i < 2000 && hmi.GetMode() != CommunicationModes.Online; i++)
                Thread.Sleep(10);
            Assert.Equal(CommunicationModes.Online, hmi.GetMode());
            return hmi;
        }

        /// <summary>FileLoader.LoadFileToDrive: open; on error 2 find the missing folders with DirList, make them, open again; write in pieces; close.</summary>
        private bool LoadFile(string path, byte[] content, uint maxMessageSize)
        {
            byte handle = 0, error = 0;
            // Error 2 is what a path in a missing folder gives (see
            // Write_errors_are_reported_with_their_code); any other open error ends the load.
            if (!m_emi.OpenFile(2, path, ref handle, ref error))
            {
                if (error != 2)
                    return false;
                // The folders of the path without the file name: "/app/cfg/sub/data.bin" gives
                // app, cfg, sub.
                string[] dirs = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Reverse().Skip(1).Reverse().ToArray();
                bool[] missing = new bool[dirs.Length];
                string dirContent = string.Empty;
                // Walks from the deepest folder upward and stops at the first one whose listing
                // does not give error 2, so only a trailing run is marked missing. With only /app
                // present, /app/cfg/sub/ and /app/cfg/ give 2, /app/ stops the walk: missing =
                // false, true, true.
                for (int i = dirs.Length; i > 0; --i)
                {
                    // The listing text is not used; only the error code counts.
                    m_emi.DirList(0, "/" + string.Join("/", dirs, 0, i) + "/", ref dirContent, ref error);
                    if (error != 2)
                        break;
                    missing[i - 1] = true;
                }
                // Made from the top down, so each parent exists before its child.
                for (int i = 0; i < dirs.Length; ++i)
                    if (missing[i] && !m_emi.Mkdir("/" + string.Join("/", dirs, 0, i + 1) + "/"))
                        return false;
                m_emi.OpenFile(2, path, ref handle, ref error);
            }
            // Pieces of at most maxMessageSize bytes at rising positions: 700 bytes with 100 give
            // 7 writes at 0, 100, … 600. Empty content writes nothing and only closes.
            for (uint position = 0; position < content.Length; )
            {
                uint cut = Math.Min(maxMessageSize, (uint)content.Length - position);
                if (!m_emi.WriteFile(handle, cut, position, content.Skip((int)position).Take((int)cut).ToArray(), ref error))
                    return false;
                position += cut;
            }
            return m_emi.CloseFile(handle);
        }

        private string Local(string path)
        {
            // Drive paths map to files below the drive's "hmi" folder.
            return Path.Combine(m_drive.Folder, "hmi", path);
        }

        [Fact]
        public void Writes_a_file_in_blocks_into_folders_it_makes()
        {
            Directory.CreateDirectory(Local("app"));
            byte[] content = Enumerable.Range(0, 700).Select(i => (byte)(i * 7)).ToArray(); // holds DLE, STX, ETX bytes
            List<byte> framesSent = new List<byte>();
            m_hmi.FrameSentEvent += (s, e) => { lock (framesSent) framesSent.Add(e.FrameType); };

            // Only /app exists, so LoadFile has to make cfg and sub.
            Assert.True(LoadFile("/app/cfg/sub/data.bin", content, 100));

            Assert.Equal(content, File.ReadAllBytes(Local("app/cfg/sub/data.bin")));
            Assert.Contains((byte)HMIFrames.BLOCK, framesSent);
            // written again over the first, shorter: the file is emptied on open
            Assert.True(LoadFile("/app/cfg/sub/data.bin", new byte[] { 1, 2, 3 }, 100));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Local("app/cfg/sub/data.bin")));
        }

        [Fact]
        public void Write_errors_are_reported_with_their_code()
        {
            byte handle = 0, error = 0;
            // The open fails because the folder is missing, not the file.
            Assert.False(m_emi.OpenFile(2, "/none/data.bin", ref handle, ref error));
            Assert.Equal(2, error);
            Assert.True(m_emi.OpenFile(2, "/data.bin", ref handle, ref error));
            // a position past the end of the file is refused (FileLoader retries once on 22)
            Assert.False(m_emi.WriteFile(handle, 1, 5, new byte[] { 1 }, ref error));
            Assert.Equal(22, error);
            Assert.True(m_emi.CloseFile(handle));
            // The handle is no longer valid after CloseFile and gives error 9.
            Assert.False(m_emi.WriteFile(handle, 1, 0, new byte[] { 1 }, ref error));
            Assert.Equal(9, error);
        }

        [Fact]
        public void File_actions_change_the_drive_folder()
        {
            EMI.FileActions actions = new EMI.FileActions(m_emi);
            List<string> info = new List<string>();
            actions.DebugInfoEvent += (s, text) => info.Add(text);

            Assert.True(actions.MakeDirectory("/a/"));
            Assert.True(Directory.Exists(Local("a")));
            // /x/ does not exist, so its subfolder cannot be made in one step.
            Assert.False(actions.MakeDirectory("/x/y/"));
            for (int i = 0; i < 30; i++) // more names than one directory list answer holds
                File.WriteAllText(Local("a/file" + i + ".txt"), "x");
            Directory.CreateDirectory(Local("a/b/c"));
            File.WriteAllText(Local("a/b/c/f.txt"), "x");

            Assert.True(actions.DeleteFile("/a/file0.txt"));
            Assert.False(File.Exists(Local("a/file0.txt")));
            // The second delete fails because the file is gone.
            Assert.False(actions.DeleteFile("/a/file0.txt"));
            // A folder that still holds files is not removed by RemoveDirectory, but DeleteFolder
            // removes it with all of a/b/c.
            Assert.False(actions.RemoveDirectory("/a/"));
            // A path without a trailing slash is accepted too.
            Assert.True(actions.MakeDirectory("/e"));
            Assert.True(actions.RemoveDirectory("/e"));
            Assert.False(Directory.Exists(Local("e")));
            Assert.True(actions.DeleteFolder("/a/"));
            Assert.False(Directory.Exists(Local("a")));
            Assert.False(actions.DeleteFolder("/a/"));
            // A failed removal is reported through DebugInfoEvent as well as by the return value.
            Assert.Contains("Remove directory /a/ failed.", info);
        }

        [Fact]
        public void Rules_read_the_drive_values()
        {
            File.WriteAllLines(Local("device.txt"), new[] { "mcode=M5301A", "devicetype=1201", "rows 0:3:1=12",
                "var 1:2:3=t_uint:4660", "var 4:5:6=t_string:NX drive" });
            int rows = 0;
            Assert.True(m_emi.GetRowCount(0, 3, 1, ref rows));
            Assert.Equal(12, rows);
            // Only the listed triple has a row count; a neighbouring one fails.
            Assert.False(m_emi.GetRowCount(0, 3, 2, ref rows));

            // as FileLoader.Rule_GetValue converts them
            IECTypeConverter converter = new IECTypeConverter();
            List<IECDataTypes> types;
            List<byte[]> values;
            // Types and values come back in the order of the requested list.
            Assert.True(m_emi.GetVariables(new List<clsMtr> { new clsMtr(1, 2, 3), new clsMtr(4, 5, 6) }, out types, out values));
            string first = null, second = null;
            Assert.True(converter.ConvertToType(values[0], (int)types[0], ref first));
            Assert.True(converter.ConvertToType(values[1], (int)types[1], ref second));
            Assert.Equal(new[] { "4660", "NX drive" }, new[] { first, second });
            Assert.Equal(new List<IECDataTypes> { IECDataTypes.UINT, IECDataTypes.STRING }, types);
            // One unknown variable makes the whole request fail.
            Assert.False(m_emi.GetVariables(new List<clsMtr> { new clsMtr(9, 9, 9) }, out types, out values));

            DeviceScan.IdentificationChecker checker = new DeviceScan.IdentificationChecker(m_hmi);
            DeviceScan.IdentificationStructure id;
            Assert.True(checker.CheckIdentification(out id));
            Assert.Equal("M5301A", checker.GetAsString(id.WelvoviaCode));
            Assert.Equal("1201", id.DeviceType.ToString());
        }

        [Fact]
        public void A_block_with_a_wrong_checksum_is_sent_again()
        {
            List<string> debug = new List<string>();
            m_hmi.DebugInfoEvent += (s, text) => { lock (debug) debug.Add(text); };
            // One-shot: the next non-null frame goes out with a spoiled last byte, the drive
            // answers NAK, HMI sends it again, and Mkdir still succeeds.
            m_link.CorruptNextBlock = true;
            Assert.True(m_emi.Mkdir("/n"));
            Assert.True(Directory.Exists(Local("n")));
            Assert.Contains("NAK from the drive, attempt 1.", debug);
        }

        [Theory]
        [InlineData("10 02 A0 0A 00 01 10 03 9D", HMIFrames.LASTBLOCK, "0A 00 01")] // MbootMain.SendReset "HMI"
        [InlineData("10 02 80 00 10 03 2F", HMIFrames.NULL_NX, "00")]
        [InlineData("10 02 80 00 00 10 03 62", HMIFrames.NULL_M, "00 00")]
        [InlineData("10 02 C0 09 10 10 10 03 7C", HMIFrames.BLOCK, "09 10")]
        [InlineData("10 02 A0 0A 00 01 10 03 9E", HMIFrames.UNDEFINED, null)]
        public void Frames_of_the_first_commit_are_valid(string hex, HMIFrames type, string data)
        {
            // A leading byte that is not part of a frame must be skipped, and the bytes after the
            // frame must come out as a separate POS_ACK.
            List<byte> buffer = Bytes("33 " + hex + " 10 06");
            HMIFrames found;
            byte[] frame, frameData;
            Assert.True(HMIFraming.TakeNext(buffer, out found, out frame, out frameData));
            Assert.Equal(type, found);
            Assert.Equal(Bytes(hex), frame);
            // Build from the control byte (index 2) and the data must give back the same bytes.
            if (data != null)
                Assert.Equal(Bytes(hex), HMIFraming.Build(Bytes(hex)[2], Bytes(data).ToArray()));
            Assert.True(HMIFraming.TakeNext(buffer, out found, out frame, out frameData));
            Assert.Equal(HMIFrames.POS_ACK, found);
            // Both frames were taken, so nothing is left in the buffer.
            Assert.False(HMIFraming.TakeNext(buffer, out found, out frame, out frameData));
        }

        [Fact]
        public void A_new_session_opens_the_closed_link()
        {
            // Close also closes the link; the new HMIMain must open it again.
            m_hmi.Close();
            m_hmi = GoOnline(m_link);
            DeviceScan.IdentificationStructure id;
            Assert.False(new DeviceScan.IdentificationChecker(m_hmi).CheckIdentification(out id)); // no device.txt: error 2
            Assert.True(new EMI.ExternalMessageInterface2(m_hmi).Mkdir("/again"));
        }

        [Fact]
        public void Mboot_resets_the_application_into_the_boot_loader()
        {
            // A separate connection that HMI does not use, so Mboot talks to the drive alone.
            TcpIp.TCPComm link = NewLink();
            link.OpenPort();
            List<byte> seen = new List<byte>();
            // seen is joined as decimal numbers, so the pattern is written in decimal; the wait is
            // at most 1000 polls of 10 ms.
            for (int i = 0; i < 1000 && !string.Join(" ", seen).Contains("16 2 128 0 16 3"); i++) // a null frame: the application runs
            {
                Thread.Sleep(10);
                seen.AddRange(link.GetReceivedMessage() ?? new byte[0]);
            }
            Mboot.MbootMain mboot = new Mboot.MbootMain(link, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ScriptCommandDefinitions.xml"));
            try
            {
                // null, ACK, null, HMI reset (10 02 A0 0A 00 01 10 03 9D), then the boot loader's start-up and hand-shake
                Assert.True(mboot.ResetAndHandShake("HMI", 20000));
            }
            finally
            {
                // Closed even when the handshake fails, so the link does not outlive the test.
                mboot.Close();
            }
        }

        /// <summary>
        /// "0A 00" gives 0x0A, 0x00; one space between bytes.
        /// </summary>
        private static List<byte> Bytes(string hex)
        {
            return hex.Split(' ').Select(b => Convert.ToByte(b, 16)).ToList();
        }

        /// <summary>TCPComm that can spoil the checksum of the next block it sends.</summary>
        private class CorruptingLink : IDataLinkLayer
        {
            private readonly IDataLinkLayer m_inner;
            /// <summary>
            /// volatile, so a set on the test thread is seen by whichever thread calls Transmit.
            /// </summary>
            public volatile bool CorruptNextBlock;

            public CorruptingLink(IDataLinkLayer inner) { m_inner = inner; }
            public event EventHandler DataReceivedEvent { add { m_inner.DataReceivedEvent += value; } remove { m_inner.DataReceivedEvent -= value; } }
            /// <summary>
            /// Error events are not passed on: handlers attached through the wrapper never run.
            /// </summary>
            public event EventHandler ErrorReceivedEvent { add { } remove { } }
            public event ErrorEventDelegate ErrorInfoEvent { add { } remove { } }
            public Type GetCommType() { return m_inner.GetCommType(); }
            public object GetSettings() { return m_inner.GetSettings(); }
            public void EditSettings(object settings) { m_inner.EditSettings(settings); }
            public void OpenPort() { m_inner.OpenPort(); }
            public void ClosePort() { m_inner.ClosePort(); }
            public byte[] GetReceivedMessage() { return m_inner.GetReceivedMessage(); }

            public void Transmit(IMediaMessage message)
            {
                // Frames of more than 4 bytes whose control byte at index 2 is not the null
                // frame's. The flag is cleared first, so only one frame is spoiled.
                if (CorruptNextBlock && message.DataField.Length > 4 && message.DataField[2] != HMIFraming.CONTROL_NULL)
                {
                    CorruptNextBlock = false;
                    // A copy, so the sender's own array stays unchanged for the resend.
                    byte[] bytes = (byte[])message.DataField.Clone();
                    bytes[bytes.Length - 1] ^= 0xFF;
                    message = new Frame { DataField = bytes };
                }
                m_inner.Transmit(message);
            }
        }

        private class Frame : IMediaMessage
        {
            public byte[] DataField { get; set; }
        }
    }
}
