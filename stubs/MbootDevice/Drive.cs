// Stand-in for the drive: its storage (memory areas, file system, board-test registers) kept in a folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace MbootDevice
{
    /// <summary>
    /// A refusal of the drive, answered with BL_RESPONSE_ERROR and its error code (Mboot.Responses).
    /// </summary>
    internal class DriveError : Exception
    {
        public DriveError(int code, string message)
            : base(message)
        {
            Code = code;
        }

        public int Code { get; private set; }
    }

    /// <summary>
    /// What the drive keeps, shared by every link to it. In its folder: memory/&lt;n&gt;.bin holds memory area n
    /// (bytes past the end of the file are erased, 0xFF), fs/ is the file system (disk "/"), hmi/ the HMI file object.
    /// </summary>
    internal class Drive
    {
        public const uint AreaSize = 0x10000;
        public const uint DiskSize = 0x100000;
        public const uint BlockSize = 512;
        public const int NotImplemented = 52, BlockNumber = 55, NotRelaying = 56, BadCrc = 57, IllegalArgument = 58, OperationFailed = 59, SecurityViolation = 60;

        /// <summary>Area 254 holds the drive's unique key (first 16 bytes); Sign uses it.</summary>
        public const byte KeyArea = 254;

        private readonly string m_memory;
        private readonly string m_disk;
        private readonly Dictionary<ulong, uint> m_testRegisters = new Dictionary<ulong, uint>();

        public Drive(string folder)
        {
            m_memory = Path.Combine(folder, "memory");
            m_disk = Path.Combine(folder, "fs");
            HmiRoot = Path.Combine(folder, "hmi");
            Directory.CreateDirectory(m_memory);
            Directory.CreateDirectory(m_disk);
            Directory.CreateDirectory(HmiRoot);
        }

        public string HmiRoot { get; private set; }

        #region Memory areas

        public byte[] ReadArea(byte area, uint address, uint count)
        {
            CheckRange(address, count);
            lock (this)
            {
                byte[] image = AreaImage(area);
                byte[] data = new byte[count];
                Array.Copy(image, address, data, 0, count);
                return data;
            }
        }

        public void WriteArea(byte area, uint address, byte[] data)
        {
            CheckRange(address, (uint)data.Length);
            lock (this)
            {
                byte[] image = AreaImage(area);
                Array.Copy(data, 0, image, address, data.Length);
                SaveArea(area, image, (int)Math.Max(address + data.Length, AreaLength(area)));
            }
        }

        public void EraseArea(byte area)
        {
            lock (this)
            {
                SaveArea(area, Enumerable.Repeat((byte)0xFF, (int)AreaSize).ToArray(), (int)AreaSize);
            }
        }

        /// <summary>Stores at destination the 16-byte HMAC-MD5 of length bytes from address, keyed with the unique key.</summary>
        public void Sign(byte area, uint address, uint length, uint destination)
        {
            CheckRange(address, length);
            CheckRange(destination, 16);
            byte[] mac;
            using (HMACMD5 hmac = new HMACMD5(ReadArea(KeyArea, 0, 16)))
            {
                mac = hmac.ComputeHash(ReadArea(area, address, length));
            }
            WriteArea(area, destination, mac);
        }

        private static void CheckRange(uint address, uint count)
        {
            if ((ulong)address + count > AreaSize)
                throw new DriveError(IllegalArgument, "outside the memory area");
        }

        private string AreaFile(byte area)
        {
            return Path.Combine(m_memory, area + ".bin");
        }

        private long AreaLength(byte area)
        {
            FileInfo file = new FileInfo(AreaFile(area));
            return file.Exists ? file.Length : 0;
        }

        private byte[] AreaImage(byte area)
        {
            byte[] image = Enumerable.Repeat((byte)0xFF, (int)AreaSize).ToArray();
            if (File.Exists(AreaFile(area)))
            {
                byte[] stored = File.ReadAllBytes(AreaFile(area));
                Array.Copy(stored, image, Math.Min(stored.Length, image.Length));
            }
            return image;
        }

        private void SaveArea(byte area, byte[] image, int length)
        {
            using (FileStream file = new FileStream(AreaFile(area), FileMode.Create))
            {
                file.Write(image, 0, length);
            }
        }

        #endregion

        #region File system

        /// <summary>Refuses a file name that cannot be written: a bad path, a folder, a file in a folder that does not exist.</summary>
        public string CheckNewFile(string path)
        {
            string file = LocalPath(path);
            if (file == m_disk || Directory.Exists(file) || !Directory.Exists(Path.GetDirectoryName(file)))
                throw new DriveError(OperationFailed, "no such folder");
            return file;
        }

        /// <summary>Writes a whole file; its folder must exist and the disk must hold it.</summary>
        public void WriteFile(string path, byte[] data)
        {
            lock (this)
            {
                string file = CheckNewFile(path);
                long old = File.Exists(file) ? Blocks(new FileInfo(file).Length) : 0;
                if (UsedBytes() - old + Blocks(data.Length) > DiskSize)
                    throw new DriveError(OperationFailed, "disk full");
                File.WriteAllBytes(file, data);
            }
        }

        public void DeleteFile(string path)
        {
            string file = LocalPath(path);
            if (!File.Exists(file))
                throw new DriveError(OperationFailed, "no such file");
            File.Delete(file);
        }

        public void MakeFolder(string path)
        {
            string folder = LocalPath(path);
            if (!Directory.Exists(Path.GetDirectoryName(folder)) || Directory.Exists(folder) || File.Exists(folder))
                throw new DriveError(OperationFailed, "cannot make this folder");
            Directory.CreateDirectory(folder);
        }

        public void RemoveFolder(string path)
        {
            string folder = LocalPath(path);
            if (folder == m_disk || !Directory.Exists(folder) || Directory.EnumerateFileSystemEntries(folder).Any())
                throw new DriveError(OperationFailed, "no such empty folder");
            Directory.Delete(folder);
        }

        public void Format(string disk)
        {
            CheckDisk(disk);
            lock (this)
            {
                foreach (string folder in Directory.GetDirectories(m_disk))
                    Directory.Delete(folder, true);
                foreach (string file in Directory.GetFiles(m_disk))
                    File.Delete(file);
            }
        }

        /// <summary>
        /// Entry number index of a folder as one line: the name in 28 characters, then "&lt;DIR&gt;" or the size.
        /// Entries 0 and 1 are "." and "..", then the folders and the files in name order.
        /// </summary>
        public string DirEntry(string path, uint index)
        {
            string folder = LocalPath(path);
            if (!Directory.Exists(folder))
                throw new DriveError(OperationFailed, "no such folder");
            List<string> lines = new List<string> { Line(".", null), Line("..", null) };
            foreach (string sub in Directory.GetDirectories(folder).OrderBy(f => f, StringComparer.Ordinal))
                lines.Add(Line(Path.GetFileName(sub), null));
            foreach (string file in Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal))
                lines.Add(Line(Path.GetFileName(file), new FileInfo(file).Length));
            if (index >= lines.Count)
                throw new DriveError(IllegalArgument, "no such entry");
            return lines[(int)index];
        }

        /// <summary>Total, free and used bytes and the block size of a disk.</summary>
        public uint[] DiskInfo(string disk)
        {
            CheckDisk(disk);
            lock (this)
            {
                uint used = (uint)UsedBytes();
                return new uint[] { DiskSize, DiskSize - used, used, BlockSize };
            }
        }

        private static string Line(string name, long? size)
        {
            return string.Format("{0,-28}{1,12}", name, size.HasValue ? size.Value.ToString() : "<DIR>");
        }

        private static void CheckDisk(string disk)
        {
            if (disk != "/")
                throw new DriveError(IllegalArgument, "no such disk");
        }

        private static long Blocks(long bytes)
        {
            return (bytes + BlockSize - 1) / BlockSize * BlockSize;
        }

        private long UsedBytes()
        {
            return Directory.GetFiles(m_disk, "*", SearchOption.AllDirectories).Sum(f => Blocks(new FileInfo(f).Length));
        }

        /// <summary>The local path of a drive path such as "/a/b/" (names without "." or ".." steps).</summary>
        private string LocalPath(string path)
        {
            string[] names = path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if ((path.Length > 0 && path[0] != '/') || names.Any(n => n == "." || n == ".." || n.Contains("\\")))
                throw new DriveError(IllegalArgument, "bad path");
            return names.Length == 0 ? m_disk : Path.Combine(m_disk, Path.Combine(names));
        }

        #endregion

        #region Board-test registers

        public uint ReadTestRegister(ushort type, uint index)
        {
            lock (m_testRegisters)
            {
                uint value;
                m_testRegisters.TryGetValue(((ulong)type << 32) | index, out value);
                return value;
            }
        }

        public void WriteTestRegister(ushort type, uint index, uint value)
        {
            lock (m_testRegisters)
            {
                m_testRegisters[((ulong)type << 32) | index] = value;
            }
        }

        #endregion
    }
}
