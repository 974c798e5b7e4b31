// Stand-in for the drive: one link to the host (a TCP connection or the serial device) and the drive's power-ups on it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Mboot;

namespace MbootDevice
{
    /// <summary>
    /// Runs the drive on one link: at power-up the boot loader sends DLE SYN for the start-up window; a host that answers
    /// DLE DC1 gets DLE DC2 and the boot loader, otherwise (and after BL_COMMAND_EXIT_BOOTLOADER) the application runs
    /// and speaks HMI. The MPI reset, the HMI reset and the boot loader's inactivity timeout power the drive up again.
    /// </summary>
    internal class DriveLink
    {
        private static readonly byte[] m_mpiReset = { 0x00, 0x02, 0x00, 0x00, 0x02, 0x0E, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x4A };

        private readonly Stream m_stream;
        private readonly Drive m_drive;
        private readonly CommandXMLParser m_commands;
        private readonly int m_startup;
        private readonly int m_inactivity;
        private readonly List<byte> m_buffer = new List<byte>();
        private bool m_closed;

        public DriveLink(Stream stream, Drive drive, CommandXMLParser commands, int startup, int inactivity)
        {
            m_stream = stream;
            m_drive = drive;
            m_commands = commands;
            m_startup = startup;
            m_inactivity = inactivity;
        }

        /// <summary>Serves the link until the host closes it.</summary>
        public void Run()
        {
            Thread reader = new Thread(ReadLink);
            reader.IsBackground = true;
            reader.Start();
            while (!m_closed)
            {
                if (!StartUp() || BootLoader())
                    Application();
            }
        }

        /// <summary>The start-up window; true when the host took the boot loader, false when the window passed.</summary>
        private bool StartUp()
        {
            Program.Log("power-up");
            DateTime end = DateTime.Now.AddMilliseconds(m_startup);
            while (!m_closed && DateTime.Now < end)
            {
                Send(new byte[] { 0x10, 0x16 });
                DateTime next = DateTime.Now.AddMilliseconds(100);
                lock (m_buffer)
                {
                    while (!m_closed && DateTime.Now < next)
                    {
                        if (MpiReset())
                            return StartUp();
                        int at = Find(new byte[] { 0x10, 0x11 });
                        if (at >= 0)
                        {
                            m_buffer.RemoveRange(0, at + 2);
                            Send(new byte[] { 0x10, 0x12 });
                            Program.Log("boot loader");
                            return true;
                        }
                        Monitor.Wait(m_buffer, 20);
                    }
                }
            }
            return false;
        }

        /// <summary>Serves the boot-loader protocol; true when it is left for the application, false to power up again.</summary>
        private bool BootLoader()
        {
            BootLoader bootLoader = new BootLoader(m_drive, m_commands, m_inactivity);
            lock (m_buffer)
            {
                while (!m_closed)
                {
                    if (MpiReset())
                        return false;
                    Send(bootLoader.Receive(m_buffer));
                    if (bootLoader.ExitRequested)
                        return true;
                    if (bootLoader.Inactive())
                    {
                        Program.Log("inactivity timeout");
                        return false;
                    }
                    Monitor.Wait(m_buffer, 20);
                }
            }
            return false;
        }

        /// <summary>Runs the application (HMI) until a reset.</summary>
        private void Application()
        {
            Program.Log("application");
            HmiSide hmi = new HmiSide(m_drive.HmiRoot);
            DateTime idle = DateTime.Now;
            lock (m_buffer)
            {
                while (!m_closed && !MpiReset())
                {
                    byte[] answer = m_buffer.Count > 0 ? hmi.Receive(m_buffer) : null;
                    if (answer != null)
                    {
                        Send(answer);
                        idle = DateTime.Now;
                    }
                    if (hmi.ResetRequested)
                        return;
                    if ((DateTime.Now - idle).TotalMilliseconds >= 100)
                    {
                        Send(hmi.NullFrame());
                        idle = DateTime.Now;
                    }
                    Monitor.Wait(m_buffer, 20);
                }
            }
        }

        /// <summary>True (and the bytes up to it gone) when the buffer holds the MPI reset.</summary>
        private bool MpiReset()
        {
            int at = Find(m_mpiReset);
            if (at < 0)
                return false;
            m_buffer.RemoveRange(0, at + m_mpiReset.Length);
            Program.Log("MPI reset");
            return true;
        }

        private int Find(byte[] bytes)
        {
            for (int at = 0; at + bytes.Length <= m_buffer.Count; at++)
            {
                int i = 0;
                while (i < bytes.Length && m_buffer[at + i] == bytes[i])
                    i++;
                if (i == bytes.Length)
                    return at;
            }
            return -1;
        }

        private void Send(byte[] bytes)
        {
            if (bytes == null)
                return;
            try
            {
                m_stream.Write(bytes, 0, bytes.Length);
                m_stream.Flush();
            }
            catch (Exception)
            {
                Close();
            }
        }

        private void ReadLink()
        {
            byte[] data = new byte[4096];
            try
            {
                int count;
                while ((count = m_stream.Read(data, 0, data.Length)) > 0)
                {
                    lock (m_buffer)
                    {
                        m_buffer.AddRange(new ArraySegment<byte>(data, 0, count));
                        Monitor.PulseAll(m_buffer);
                    }
                }
            }
            catch (Exception)
            {
            }
            Close();
        }

        private void Close()
        {
            lock (m_buffer)
            {
                m_closed = true;
                Monitor.PulseAll(m_buffer);
            }
        }
    }
}
