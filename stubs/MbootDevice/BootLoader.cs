// Stand-in for the drive: its Mboot boot loader, from the hand-shake to BL_COMMAND_EXIT_BOOTLOADER.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mboot;

namespace MbootDevice
{
    /// <summary>
    /// The boot loader of one power-up. Frames at level n are meant for the node reached through n open relays;
    /// the stand-in plays each such node itself (its own boot info and settings, the drive's storage).
    /// </summary>
    internal class BootLoader
    {
        private const int Levels = 3;
        private const ushort BufferSize = 256;
        private static readonly ushort[] m_ids = { 0x5301, 0x5302, 0x5303 };
        private static readonly byte[] m_versions = { 4, 2, 2 };
        private static readonly byte[] m_channels = { 2, 2, 0 };
        private static readonly uint[] m_baudRates = { 9600, 19200, 38400, 57600, 115200 };

        private readonly Drive m_drive;
        private readonly CommandXMLParser m_commands;
        private readonly MessageParser m_parser;
        private readonly int m_defaultInactivity;

        private int m_relayDepth;
        private readonly int[] m_inactivity = new int[Levels];
        private readonly DateTime[] m_lastFrame = new DateTime[Levels];

        private byte m_area;
        private string m_fileName;
        private MemoryStream m_fileData = new MemoryStream();
        private int m_key = -1;
        private byte m_block;

        public BootLoader(Drive drive, CommandXMLParser commands, int inactivity)
        {
            m_drive = drive;
            m_commands = commands;
            m_parser = new MessageParser(commands);
            m_parser.CRCUsed = true;
            m_defaultInactivity = inactivity;
            ResetNode(0);
        }

        /// <summary>True once BL_COMMAND_EXIT_BOOTLOADER has been answered.</summary>
        public bool ExitRequested { get; private set; }

        /// <summary>
        /// Applies the inactivity timeouts: a relayed node that heard nothing for its timeout restarts (its relay is gone);
        /// true when the drive itself (level 0) has, and so restarts.
        /// </summary>
        public bool Inactive()
        {
            for (int level = m_relayDepth; level > 0; level--)
            {
                if ((DateTime.Now - m_lastFrame[level]).TotalMilliseconds > m_inactivity[level])
                {
                    Program.Log("level " + level + ": inactivity timeout, relay of level " + (level - 1) + " closed");
                    m_relayDepth = level - 1;
                }
            }
            return (DateTime.Now - m_lastFrame[0]).TotalMilliseconds > m_inactivity[0];
        }

        /// <summary>
        /// Takes the complete transport frames out of buffer and returns the answers (null when there is none).
        /// </summary>
        public byte[] Receive(List<byte> buffer)
        {
            List<byte> answers = new List<byte>();
            TransportFrame frame = null;
            while (buffer.Count > 0 && !ExitRequested)
            {
                int result = m_parser.GetNextTransportFrame(buffer, ref frame);
                if (result == 0 || result == -1)
                    break;
                answers.AddRange(result == -2 ? Error(frame.Level, Drive.BadChecksum, "frame", "bad checksum") : Answer(frame));
            }
            return answers.Count > 0 ? answers.ToArray() : null;
        }

        private byte[] Answer(TransportFrame frame)
        {
            int level = frame.Level;
            string done = "";
            try
            {
                if (level > m_relayDepth)
                    throw new DriveError(Drive.NotRelaying, "no relay open to this level");
                for (int node = 0; node <= level; node++)
                    m_lastFrame[node] = DateTime.Now;
                if (frame.Type == 0x45 && m_key < 0)
                    throw new DriveError(Drive.SecurityViolation, "keyed frame without a key");
                if (frame.DataLength + 5 > BufferSize)
                    throw new DriveError(Drive.ErrorBlockSize, "frame larger than the buffer");

                byte[] data = frame.Data;
                if (data.Length > 0 && data[0] == 0x44)
                {
                    DataFrame block = null;
                    if (m_parser.GetDataFrame(data, ref block) != 1)
                        throw new DriveError(Drive.BadCrc, "bad data frame");
                    done = "data block " + block.BlockNumber + " at 0x" + block.DataAddress.ToString("X8") + ", " + block.DataLength + " bytes" +
                           (frame.Type == 0x45 ? ", key " + m_key : "");
                    return Respond(level, done, DataBlock(block));
                }
                CommandFrame command = null;
                ScriptCommandFrame script = null;
                if (data.Length == 0 || data[0] != 0x43)
                    throw new DriveError(Drive.UnknownApplicationFrame, "unknown application frame");
                if (m_parser.GetCommandFrame(data, ref command) != 1)
                    throw new DriveError(Drive.BadCrc, "bad command frame");
                if (m_parser.GetScriptCommandFrame(command, ref script) != 1)
                    throw new DriveError(Drive.NotImplemented, "command " + command.Command);
                done = script.Name + string.Concat(script.Parameters.Select(p => " " + p.Name + "=" + p.Value));
                return Respond(level, done, Command(level, script));
            }
            catch (DriveError error)
            {
                return Error(level, error.Code, done, error.Message);
            }
            catch (Exception ex)
            {
                return Error(level, Drive.OperationFailed, done, ex.Message);
            }
        }

        private byte[] Error(int level, int code, string what, string reason)
        {
            return Respond(level, what, Frame("BL_RESPONSE_ERROR", "Error code", code.ToString()), " (" + reason + ")");
        }

        /// <summary>Logs "level n: what -> answer" and returns the answer as a transport frame.</summary>
        private byte[] Respond(int level, string what, ScriptCommandFrame answer, string reason = "")
        {
            string shown = answer.Name + string.Concat(answer.Parameters.Where(p => !(p.Value is byte[])).Select(p => " " + p.Name + "=" + p.Value));
            Program.Log("level " + level + ": " + what + " -> " + shown + reason);
            return new TransportFrame(0x50, (byte)level, answer.GetFrameAsByteArray()).GetFrameAsByteArray();
        }

        private ScriptCommandFrame Frame(string name, params string[] parameters)
        {
            ScriptCommandFrame frame = m_commands.GenerateFrame(name);
            for (int i = 0; i < parameters.Length; i += 2)
                frame.EditParameter(parameters[i], parameters[i + 1]);
            return frame;
        }

        private ScriptCommandFrame DataBlock(DataFrame block)
        {
            if (block.BlockNumber != m_block)
                throw new DriveError(Drive.BlockNumber, "expected block " + m_block);
            if (m_fileName != null)
            {
                m_fileData.Position = block.DataAddress;
                m_fileData.Write(block.Data, 0, block.DataLength);
            }
            else
            {
                m_drive.WriteArea(m_area, block.DataAddress, block.Data);
            }
            m_block++;
            return Frame("BL_RESPONSE_BLOCK_OK");
        }

        private ScriptCommandFrame Command(int level, ScriptCommandFrame command)
        {
            Func<string, string> text = name => command.GetParameterAsString(name);
            Func<string, uint> number = name => Convert.ToUInt32(text(name));
            switch (command.Name)
            {
                case "BL_COMMAND_GET_BOOT_INFO":
                    return Frame("BL_RESPONSE_BOOT_INFO", "ID", m_ids[level].ToString(), "Version", m_versions[level].ToString(),
                        "Channels", m_channels[level].ToString(), "Communication buffer size", BufferSize.ToString(),
                        "Encrypted reception", "1", "Encrypted responses", "0", "CRC16", "1",
                        "Relaying", m_channels[level] > 0 ? "1" : "0", "Changeable baud rate", "1", "File system", "1",
                        "Minimum version", "1", "M-boot generic version", "2", "Encryption block size", "4");
                case "BL_COMMAND_OPEN_RELAY":
                    if (number("Channel number") >= m_channels[level])
                        throw new DriveError(Drive.IllegalArgument, "no such channel");
                    m_relayDepth = level + 1;
                    ResetNode(level + 1);
                    break;
                case "BL_COMMAND_CLOSE_RELAY":
                    if (m_relayDepth <= level)
                        throw new DriveError(Drive.NotRelaying, "no relay open");
                    m_relayDepth = level;
                    break;
                case "BL_COMMAND_IS_VALID_BAUD_RATE":
                case "BL_COMMAND_SET_BAUD_RATE":
                    uint channel = number("Channel number");
                    uint baudRate = number("Baud rate");
                    if (!m_baudRates.Contains(baudRate) || !(channel == 255 || (channel == 254 && m_channels[level] > 0)))
                        throw new DriveError(Drive.IllegalArgument, "baud rate not supported");
                    break; // a TCP link or a pseudo-terminal runs at any baud rate
                case "BL_COMMAND_SET_INACTIVITY_TIMEOUT":
                    m_inactivity[level] = (int)number("Timeout");
                    break;
                case "BL_COMMAND_SET_MEMORY_AREA":
                    m_area = (byte)number("Memory area");
                    m_fileName = null;
                    m_key = -1;
                    break;
                case "BL_COMMAND_SET_FILENAME":
                    m_drive.CheckNewFile(text("File name"));
                    m_fileName = text("File name");
                    break;
                case "BL_COMMAND_SET_KEY":
                    m_key = (int)number("Key selector");
                    break;
                case "BL_COMMAND_RESET_BLOCK_NUMBER":
                    m_block = 0;
                    m_fileData = new MemoryStream();
                    break;
                case "BL_COMMAND_WRITE":
                    if (m_fileName != null)
                        m_drive.WriteFile(m_fileName, m_fileData.ToArray());
                    break;
                case "BL_COMMAND_READ":
                    ScriptCommandFrame read = Frame("BL_RESPONSE_READ");
                    read.EditParameter("Data", m_drive.ReadArea(m_area, number("Address"), number("Count")));
                    return read;
                case "BL_COMMAND_ERASE":
                    m_drive.EraseArea(m_area);
                    break;
                case "BL_COMMAND_SIGN":
                    m_drive.Sign(m_area, number("Address"), number("Length"), number("Destination"));
                    break;
                case "BL_COMMAND_START_LOADER":
                    if (number("Address") >= Drive.AreaSize)
                        throw new DriveError(Drive.IllegalArgument, "outside the memory area");
                    break;
                case "BL_COMMAND_EXIT_BOOTLOADER":
                    ExitRequested = true;
                    break;
                case "BL_COMMAND_FILE_DEL":
                    m_drive.DeleteFile(text("File name"));
                    break;
                case "BL_COMMAND_FILE_MKDIR":
                    m_drive.MakeFolder(text("Dir name"));
                    break;
                case "BL_COMMAND_FILE_RMDIR":
                    m_drive.RemoveFolder(text("Dir name"));
                    break;
                case "BL_COMMAND_FILE_FORMAT":
                    m_drive.Format(text("Disk name"));
                    break;
                case "BL_COMMAND_FILE_DIR":
                    return Frame("BL_RESPONSE_FILE_DIR", "Entry", m_drive.DirEntry(text("Dir name"), number("Entry")));
                case "BL_COMMAND_FILE_DISKINFO":
                    uint[] info = m_drive.DiskInfo(text("Disk name"));
                    return Frame("BL_RESPONSE_FILE_DISKINFO", "Total", info[0].ToString(), "Free", info[1].ToString(),
                        "Used", info[2].ToString(), "Block size", info[3].ToString());
                case "BL_COMMAND_BOARD_TEST_READ":
                    return Frame("BL_RESPONSE_BOARD_TEST_READ", "Value",
                        m_drive.ReadTestRegister((ushort)number("Type"), number("Index")).ToString());
                case "BL_COMMAND_BOARD_TEST_WRITE":
                    m_drive.WriteTestRegister((ushort)number("Type"), number("Index"), number("Value"));
                    break;
                default:
                    throw new DriveError(Drive.NotImplemented, "not implemented");
            }
            return Frame("BL_RESPONSE_OK");
        }

        /// <summary>A node reached through a newly opened relay starts with its defaults.</summary>
        private void ResetNode(int level)
        {
            m_inactivity[level] = m_defaultInactivity;
            m_lastFrame[level] = DateTime.Now;
        }
    }
}
