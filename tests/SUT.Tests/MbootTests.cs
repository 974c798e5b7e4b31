/*
 * Checks MbootMain's framing without a network. FakeLink takes the data link's place: it queues
 * every transmitted message for TakeSent, and it hands bytes given to Receive to MbootMain by
 * raising DataReceivedEvent. Tests compare sent bytes with literal frames, or catch the parsed
 * ScriptCommandFrame or an error code from MbootMain's events in blocking collections and wait for
 * them within Timeout. Where a test sets CRCUsed, it does so before any bytes arrive, and every
 * test closes MbootMain in finally.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommInterfaces;
using Mboot;
using Xunit;

namespace SUT.Tests
{
    /// <summary>
    /// Mboot through MbootMain as the boot-loader logic drives it: a fake data link plays the drive.
    /// Expected frames are literal bytes (CRC16 MODBUS high byte first, XOR of the transport bytes).
    /// </summary>
    public class MbootTests
    {
        /// <summary>
        /// Upper bound in milliseconds for each wait; a wait ends as soon as its item arrives.
        /// </summary>
        private const int Timeout = 10000;

        /// <summary>A data link that records what is sent and lets the test hand in received bytes.</summary>
        private class FakeLink : IDataLinkLayer
        {
            /// <summary>
            /// A blocking collection, so TakeSent can wait for a message sent from another thread,
            /// as in the handshake test.
            /// </summary>
            private readonly BlockingCollection<byte[]> m_sent = new BlockingCollection<byte[]>();
            /// <summary>
            /// Holds one pending message only; a second Receive before it is taken replaces it.
            /// </summary>
            private byte[] m_received;

            public event EventHandler DataReceivedEvent;
            public event EventHandler ErrorReceivedEvent;
            public event ErrorEventDelegate ErrorInfoEvent;

            /// <summary>
            /// The settings and port members do nothing, so building MbootMain on this link cannot
            /// fail while opening it.
            /// </summary>
            public Type GetCommType() { return GetType(); }
            public object GetSettings() { return null; }
            public void EditSettings(object settings) { }
            public void OpenPort() { }
            public void ClosePort() { }
            public void Transmit(IMediaMessage message) { m_sent.Add(message.DataField); }

            /// <summary>
            /// Cleared after reading so the same bytes are not handed out twice; null when nothing
            /// is pending.
            /// </summary>
            public byte[] GetReceivedMessage()
            {
                byte[] data = m_received;
                m_received = null;
                return data;
            }

            /// <summary>
            /// Raises the event on the caller's thread. With no subscriber the event is null, and
            /// the call throws NullReferenceException.
            /// </summary>
            public void Receive(params byte[] data)
            {
                m_received = data;
                DataReceivedEvent(this, EventArgs.Empty);
            }

            /// <summary>
            /// Returns null when nothing was sent within the timeout, which the assertion then
            /// reports as a mismatch.
            /// </summary>
            public byte[] TakeSent(int timeoutInMs)
            {
                byte[] data;
                return m_sent.TryTake(out data, timeoutInMs) ? data : null;
            }
        }

        private static MbootMain Open(FakeLink link)
        {
            return new MbootMain(link, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ScriptCommandDefinitions.xml"));
        }

        /// <summary>
        /// Parses hex pairs separated by single spaces, so "50 0A" gives 0x50, 0x0A.
        /// </summary>
        private static byte[] Bytes(string hex)
        {
            return hex.Split(' ').Select(b => Convert.ToByte(b, 16)).ToArray();
        }

        [Fact]
        public async Task Handshake_answers_DLE_SYN_and_succeeds_only_on_DLE_DC2()
        {
            FakeLink link = new FakeLink();
            MbootMain mboot = Open(link);
            try
            {
                // With no bytes arriving, a 300 ms handshake returns false.
                Assert.False(mboot.ResetAndHandShake("", 300));

                // Runs on the thread pool because ResetAndHandShake blocks until the handshake
                // ends or times out.
                Task<bool> handshake = Task.Run(() => mboot.ResetAndHandShake("", Timeout));
                byte[] answer = null;
                // DLE SYN is repeated every 200 ms, up to 50 times, because the first bytes may
                // arrive before the background handshake listens. The loop stops at the first
                // answer.
                for (int i = 0; i < 50 && answer == null; i++)
                {
                    link.Receive(0x10, 0x16);
                    answer = link.TakeSent(200);
                }
                Assert.Equal(new byte[] { 0x10, 0x11 }, answer);
                // After the DLE DC1 answer, DLE DC2 finishes the handshake with true.
                link.Receive(0x10, 0x12);
                Assert.True(await handshake);
            }
            finally
            {
                mboot.Close();
            }
        }

        [Theory]
        [InlineData("BL_COMMAND_IS_VALID_BAUD_RATE", "Channel number=255|Baud rate=115200", 0, "50 00 00 0B 43 00 32 05 FF 00 01 C2 00 E1 28 DA")]
        [InlineData("BL_COMMAND_FILE_DIR", "Entry=2|Dir name=/a\0", 2, "50 02 00 0D 43 00 4A 07 00 00 00 02 2F 61 00 05 4B 53")]
        [InlineData("BL_COMMAND_GET_BOOT_INFO", "", 1, "50 01 00 06 43 00 1E 00 00 1C 16")]
        public void Script_command_is_sent_as_its_frame_bytes(string name, string parameters, byte level, string expected)
        {
            FakeLink link = new FakeLink();
            MbootMain mboot = Open(link);
            try
            {
                // The definition is looked up by name. Each "name=value" pair, split on '|', then
                // sets one parameter; an empty string sets none, as for GET_BOOT_INFO.
                ScriptCommandFrame frame = mboot.GetSriptCommandFrame(name);
                foreach (string parameter in parameters.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] nameAndValue = parameter.Split('=');
                    frame.EditParameter(nameAndValue[0], nameAndValue[1]);
                }
                // The command frame goes inside a transport frame of type SCRIPT_COMMAND for the
                // given level.
                mboot.SendMessage(new TransportFrame(Convert.ToByte(TransportFrameDefinitions.SCRIPT_COMMAND), level, frame.GetFrameAsByteArray()));

                // The whole transmitted message must equal the expected bytes exactly, checksums
                // included.
                Assert.Equal(Bytes(expected), link.TakeSent(Timeout));
            }
            finally
            {
                mboot.Close();
            }
        }

        [Fact]
        public void Boot_info_response_gives_all_its_fields()
        {
            FakeLink link = new FakeLink();
            MbootMain mboot = Open(link);
            BlockingCollection<Tuple<byte, byte, ScriptCommandFrame>> received = new BlockingCollection<Tuple<byte, byte, ScriptCommandFrame>>();
            // The frame goes through a blocking collection, so the test can wait for it whichever
            // thread raises the event.
            mboot.SriptCommandFrameReceivedEvent += (sender, level, type, frame) => received.Add(Tuple.Create(level, type, frame));
            try
            {
                // CRC16 is on, so the trailing CRC of the command frame is part of the check on
                // these bytes.
                mboot.CRCUsed = true;
                // ID 0x1234, version 7, 3 channels, buffer 256, flags 0x25 (bits 0, 2, 5), minimum version 0x0203, generic version 0x0A0B,
                // encryption block size 16.
                link.Receive(Bytes("50 01 00 12 43 00 66 0C 12 34 07 03 01 00 25 02 03 0A 0B 10 FA 56 D0"));

                Tuple<byte, byte, ScriptCommandFrame> response;
                Assert.True(received.TryTake(out response, Timeout));
                // Item1 is the level and Item2 the transport frame type of the received frame.
                Assert.Equal(1, response.Item1);
                Assert.Equal(0x50, response.Item2);
                ScriptCommandFrame info = response.Item3;
                Assert.Equal("BL_RESPONSE_BOOT_INFO", info.Name);
                string[] names = { "ID", "Version", "Channels", "Communication buffer size", "Encrypted reception", "Encrypted responses",
                                   "CRC16", "Relaying", "Changeable baud rate", "File system", "Minimum version", "M-boot generic version",
                                   "Encryption block size" };
                // Each named parameter reads as decimal text, for example ID 0x1234 as 4660 and
                // minimum version 0x0203 as 515.
                Assert.Equal(new[] { "4660", "7", "3", "256", "1", "0", "1", "0", "0", "1", "515", "2571", "16" },
                             names.Select(info.GetParameterAsString).ToArray());
                // A BootInfo built from the same frame gives the block size as a number.
                Assert.Equal(16, new MbootLogic.BootInfo(info).EncryptionBlockSize);
                // The logic writes a received frame back into bytes for its log.
                Assert.Equal(Bytes("43 00 66 0C 12 34 07 03 01 00 25 02 03 0A 0B 10 FA 56"), info.GetFrameAsByteArray());
            }
            finally
            {
                mboot.Close();
            }
        }

        [Fact]
        public void Bits_at_x6_and_x7_are_read_and_written_in_their_own_byte()
        {
            // A definition whose last parameters are bits 6 and 7 of byte 1 (Offset 1.6 and 1.7).
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "<Commands><Command Name=\"T\" Value=\"900\">" +
                "<Parameter Name=\"Byte\" Offset=\"0\" IECType=\"5\" Length=\"1\" />" +
                "<Parameter Name=\"Bit6\" Offset=\"1.6\" IECType=\"1\" Length=\"1\" />" +
                "<Parameter Name=\"Bit7\" Offset=\"1.7\" IECType=\"1\" Length=\"1\" /></Command></Commands>");
            FakeLink link = new FakeLink();
            MbootMain mboot = new MbootMain(link, path);
            BlockingCollection<ScriptCommandFrame> received = new BlockingCollection<ScriptCommandFrame>();
            mboot.SriptCommandFrameReceivedEvent += (sender, level, type, frame) => received.Add(frame);
            try
            {
                mboot.CRCUsed = true;
                // The second data byte is 0x80, with only bit 7 set, so Bit6 reads 0 and Bit7
                // reads 1. Writing the frame back must give 80 again, with neither bit spilling
                // into another byte.
                link.Receive(Bytes("50 01 00 08 43 03 84 02 05 80 28 C1 F3"));

                ScriptCommandFrame response;
                Assert.True(received.TryTake(out response, Timeout));
                Assert.Equal(new[] { "5", "0", "1" }, new[] { "Byte", "Bit6", "Bit7" }.Select(response.GetParameterAsString).ToArray());
                Assert.Equal(Bytes("43 03 84 02 05 80 28 C1"), response.GetFrameAsByteArray());
            }
            finally
            {
                mboot.Close();
                // The temporary definition file is deleted only after MbootMain is closed.
                File.Delete(path);
            }
        }

        [Fact]
        public void Encrypted_frames_pad_their_data_to_a_multiple_of_four_bytes()
        {
            byte[] data = { 1, 2, 3, 4, 5 };
            // With the encryption flag true, 5 data bytes get 3 zero bytes to reach 8, the next
            // multiple of four; both frame kinds pad the same way.
            Assert.Equal(Bytes("43 00 1E 05 01 02 03 04 05 00 00 00 3A 2D"), new CommandFrame(0x1E, data, true).GetFrameAsByteArray());
            Assert.Equal(Bytes("44 00 00 00 00 10 00 05 01 02 03 04 05 00 00 00 60 F5"), new DataFrame(0, 0x10, data, true).GetFrameAsByteArray());
        }

        [Theory]
        [InlineData(false, "50 00 00 06 43 00 64 00 60 3F D1", -2)] // transport XOR wrong
        [InlineData(true, "50 00 00 06 43 00 64 00 60 C0 D1", -2)]  // command CRC16 wrong while the drive uses CRC16
        [InlineData(false, "50 00 00 06 43 03 E7 00 50 AE 0F", -3)] // command 999 is not defined
        public void Faulty_frame_raises_ErrorReceivedEvent(bool crcUsed, string frame, int expectedError)
        {
            FakeLink link = new FakeLink();
            MbootMain mboot = Open(link);
            BlockingCollection<int> errors = new BlockingCollection<int>();
            // Error codes from the handler go to a blocking collection, and frameReceived records
            // whether a frame event came for the same bytes.
            mboot.ErrorReceivedEvent += (sender, errorCode) => errors.Add(errorCode);
            bool frameReceived = false;
            mboot.SriptCommandFrameReceivedEvent += (sender, level, type, scFrame) => frameReceived = true;
            try
            {
                // The first case leaves CRC16 off yet still fails, so the transport XOR is checked
                // whatever CRCUsed says.
                mboot.CRCUsed = crcUsed;
                link.Receive(Bytes(frame));

                int error;
                Assert.True(errors.TryTake(out error, Timeout));
                Assert.Equal(expectedError, error);
                // A faulty frame gives the error event and no frame event.
                Assert.False(frameReceived);
            }
            finally
            {
                mboot.Close();
            }
        }
    }
}
