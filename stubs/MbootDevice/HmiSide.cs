// Stand-in for the drive's application (HMI side): answers the host's HMI frames from its own state,
// the folder fileRoot (the HMI file object's root) and the text file device.txt in it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using CommUtils;
using HMI;

namespace MbootDevice
{
    /// <summary>
    /// The drive's application as seen over HMI (framing: HMI.HMIFraming; requests: EMI.ExternalMessageInterface2,
    /// DeviceScan.IdentificationChecker). device.txt holds "key=value" lines: mcode=M-code,
    /// devicetype=number, "rows n:a:b=row count" of a data table, "var a:b:c=type:value" of a variable
    /// (type an IEC61131Types name, e.g. t_uint:1234 or t_string:text). It is read at each request.
    /// </summary>
    internal class HmiSide
    {
        private const byte ENOENT = 2;
        private const byte EBADF = 9;
        private const byte EEXIST = 17;
        private const byte EINVAL = 22;
        private const byte ENOTEMPTY = 39;
        private const int BLOCK_SIZE = 64;
        private const int DIRLIST_SIZE = 200;
        private static readonly Encoding Text = Encoding.GetEncoding("iso-8859-1");

        private string m_root;
        private List<byte> m_message = new List<byte>();
        private Dictionary<byte, string> m_openFiles = new Dictionary<byte, string>();
        private bool m_resetRequested;

        public HmiSide(string fileRoot)
        {
            m_root = Path.GetFullPath(fileRoot);
            Directory.CreateDirectory(m_root);
        }

        /// <summary>The host sent the HMI reset (WRITE_NX to PLC_OBJECT without data).</summary>
        public bool ResetRequested { get { return m_resetRequested; } }

        /// <summary>The drive's null frame, sent while idle.</summary>
        public byte[] NullFrame()
        {
            return HMIFraming.Build(HMIFraming.CONTROL_NULL, new byte[] { 0 });
        }

        /// <summary>
        /// Takes the complete frames off buffer; returns the acknowledges and answers to send, or null.
        /// </summary>
        public byte[] Receive(List<byte> buffer)
        {
            List<byte> send = new List<byte>();
            HMIFrames type;
            byte[] frame;
            byte[] data;
            while (HMIFraming.TakeNext(buffer, out type, out frame, out data))
            {
                if (type == HMIFrames.UNDEFINED)
                {
                    send.AddRange(new byte[] { HMIFraming.DLE, HMIFraming.NAK });
                    continue;
                }
                if (type == HMIFrames.POS_ACK || type == HMIFrames.NEG_ACK)
                {
                    continue;
                }
                send.AddRange(new byte[] { HMIFraming.DLE, HMIFraming.ACK });
                if (type == HMIFrames.BLOCK || type == HMIFrames.LASTBLOCK)
                {
                    m_message.AddRange(data);
                }
                if (type == HMIFrames.LASTBLOCK)
                {
                    HMIMessage message = HMIMessage.FromBytes(m_message.ToArray());
                    m_message.Clear();
                    if (message != null)
                    {
                        byte[] answer = Answer(message);
                        if (answer != null && message.Type != (byte)HMIPrimitives.WRITE_NX)
                        {
                            AddAnswer(send, new HMIMessage((byte)HMIPrimitives.ANSWER_M, message.Object, answer));
                        }
                    }
                }
            }
            return send.Count > 0 ? send.ToArray() : null;
        }

        private static void AddAnswer(List<byte> send, HMIMessage answer)
        {
            byte[] bytes = answer.ToBytes();
            for (int position = 0; position < bytes.Length; position += BLOCK_SIZE)
            {
                int length = Math.Min(BLOCK_SIZE, bytes.Length - position);
                byte[] block = new byte[length];
                Array.Copy(bytes, position, block, 0, length);
                bool last = position + length >= bytes.Length;
                send.AddRange(HMIFraming.Build(last ? HMIFraming.CONTROL_LASTBLOCK : HMIFraming.CONTROL_BLOCK, block));
            }
        }

        /// <summary>The answer's data field (error code first).</summary>
        private byte[] Answer(HMIMessage message)
        {
            byte[] data = message.DataField;
            try
            {
                switch ((HMIGlobalObjects)message.Object)
                {
                    case HMIGlobalObjects.PLC_OBJECT:
                        if (message.Type == (byte)HMIPrimitives.WRITE_NX && data.Length == 0)
                        {
                            m_resetRequested = true;
                            return null;
                        }
                        return Identification();
                    case HMIGlobalObjects.FILE_OBJECT:
                        return FileRequest(data);
                    case HMIGlobalObjects.DATATABLE_OBJECT:
                        string rows = State("rows " + Number(data, 1, 2) + ":" + Number(data, 3, 2) + ":" + Number(data, 5, 2));
                        if (data[0] != 1 || rows == null)
                        {
                            return new byte[] { ENOENT };
                        }
                        uint count = uint.Parse(rows);
                        return new byte[] { 0, (byte)(count >> 24), (byte)(count >> 16), (byte)(count >> 8), (byte)count };
                    case HMIGlobalObjects.PARAMETER_ACCESS_OBJECT:
                        return Variables(data);
                    default:
                        return new byte[] { EINVAL };
                }
            }
            catch (Exception)
            {
                return new byte[] { EINVAL };
            }
        }

        #region Identification and variables
        private byte[] Identification()
        {
            string code = State("mcode");
            string type = State("devicetype");
            if (code == null || type == null)
            {
                return new byte[] { ENOENT };
            }
            ushort deviceType = ushort.Parse(type);
            byte[] answer = new byte[11];
            answer[1] = (byte)(deviceType >> 8);
            answer[2] = (byte)deviceType;
            byte[] codeBytes = Text.GetBytes(code);
            Array.Copy(codeBytes, 0, answer, 3, Math.Min(8, codeBytes.Length));
            return answer;
        }

        private byte[] Variables(byte[] data)
        {
            List<byte> answer = new List<byte>();
            answer.Add(0);
            IECTypeConverter converter = new IECTypeConverter();
            for (int i = 0; i < data[0]; i++)
            {
                string value = State("var " + Number(data, 1 + 6 * i, 2) + ":" + Number(data, 3 + 6 * i, 2) + ":" + Number(data, 5 + 6 * i, 2));
                if (value == null)
                {
                    return new byte[] { ENOENT };
                }
                int colon = value.IndexOf(':');
                IEC61131Types type = (IEC61131Types)Enum.Parse(typeof(IEC61131Types), value.Substring(0, colon));
                byte[] bytes = null;
                if (!converter.ConvertToType(value.Substring(colon + 1), (int)type, ref bytes))
                {
                    return new byte[] { EINVAL };
                }
                answer.Add((byte)type);
                answer.Add((byte)bytes.Length);
                answer.AddRange(bytes);
            }
            return answer.ToArray();
        }

        /// <summary>A value of device.txt; null when it is not there.</summary>
        private string State(string key)
        {
            string file = Path.Combine(m_root, "device.txt");
            if (!File.Exists(file))
            {
                return null;
            }
            foreach (string line in File.ReadAllLines(file))
            {
                int equals = line.IndexOf('=');
                if (equals > 0 && line.Substring(0, equals).Trim() == key)
                {
                    return line.Substring(equals + 1).Trim();
                }
            }
            return null;
        }
        #endregion

        #region File object
        private byte[] FileRequest(byte[] data)
        {
            switch (data[0])
            {
                case 1:
                    return Open(data[1], LocalPath(data, 2));
                case 2:
                    return new byte[] { m_openFiles.Remove(data[1]) ? (byte)0 : EBADF };
                case 3:
                    return Write(data);
                case 4:
                    return DirList((int)Number(data, 1, 2), LocalPath(data, 3));
                case 5:
                    return MakeDirectory(LocalPath(data, 1));
                case 6:
                    return RemoveDirectory(LocalPath(data, 1));
                case 7:
                    string file = LocalPath(data, 1);
                    if (!File.Exists(file))
                    {
                        return new byte[] { ENOENT };
                    }
                    File.Delete(file);
                    return new byte[] { 0 };
                default:
                    return new byte[] { EINVAL };
            }
        }

        private byte[] Open(byte mode, string file)
        {
            if (mode != 2 || Directory.Exists(file))
            {
                return new byte[] { EINVAL };
            }
            if (!Directory.Exists(Path.GetDirectoryName(file)))
            {
                return new byte[] { ENOENT };
            }
            for (int handle = 1; handle < 256; handle++)
            {
                if (!m_openFiles.ContainsKey((byte)handle))
                {
                    File.Create(file).Dispose();
                    m_openFiles[(byte)handle] = file;
                    return new byte[] { 0, (byte)handle };
                }
            }
            return new byte[] { EINVAL };
        }

        private byte[] Write(byte[] data)
        {
            string file;
            if (!m_openFiles.TryGetValue(data[1], out file))
            {
                return new byte[] { EBADF };
            }
            uint position = Number(data, 2, 4);
            int length = (int)Number(data, 6, 2);
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Write))
            {
                if (position > stream.Length || 8 + length > data.Length)
                {
                    return new byte[] { EINVAL };
                }
                stream.Position = position;
                stream.Write(data, 8, length);
            }
            return new byte[] { 0 };
        }

        private byte[] DirList(int entry, string folder)
        {
            if (!Directory.Exists(folder))
            {
                return new byte[] { ENOENT };
            }
            List<string> names = new List<string>();
            foreach (string dir in Directory.GetDirectories(folder))
            {
                names.Add(Path.GetFileName(dir) + "/");
            }
            foreach (string file in Directory.GetFiles(folder))
            {
                names.Add(Path.GetFileName(file));
            }
            names.Sort(StringComparer.Ordinal);
            StringBuilder content = new StringBuilder();
            for (int i = entry; i < names.Count && (content.Length == 0 || content.Length + names[i].Length < DIRLIST_SIZE); i++)
            {
                content.Append(names[i]).Append('\n');
            }
            List<byte> answer = new List<byte>();
            answer.Add(0);
            answer.AddRange(Text.GetBytes(content.ToString()));
            return answer.ToArray();
        }

        private byte[] MakeDirectory(string folder)
        {
            if (Directory.Exists(folder) || File.Exists(folder))
            {
                return new byte[] { EEXIST };
            }
            if (!Directory.Exists(Path.GetDirectoryName(folder)))
            {
                return new byte[] { ENOENT };
            }
            Directory.CreateDirectory(folder);
            return new byte[] { 0 };
        }

        private byte[] RemoveDirectory(string folder)
        {
            if (folder == m_root)
            {
                return new byte[] { EINVAL };
            }
            if (!Directory.Exists(folder))
            {
                return new byte[] { ENOENT };
            }
            if (Directory.GetFileSystemEntries(folder).Length > 0)
            {
                return new byte[] { ENOTEMPTY };
            }
            Directory.Delete(folder);
            return new byte[] { 0 };
        }

        /// <summary>The local path of the 0-terminated drive path at offset ('/' separated, from the root).</summary>
        private string LocalPath(byte[] data, int offset)
        {
            int end = Array.IndexOf(data, (byte)0, offset);
            string path = Text.GetString(data, offset, (end < 0 ? data.Length : end) - offset);
            string local = m_root;
            foreach (string part in path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (part == "." || part == ".." || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    throw new ArgumentException("Invalid path " + path);
                }
                local = Path.Combine(local, part);
            }
            return local;
        }
        #endregion

        private static uint Number(byte[] data, int offset, int size)
        {
            uint value = 0;
            for (int i = 0; i < size; i++)
            {
                value = (value << 8) | data[offset + i];
            }
            return value;
        }
    }
}
