using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace SUT.Tests
{
    /// <summary>
    /// The stand-in drive (MbootDevice.exe under Mono) on a free loopback port with a fresh folder;
    /// Dispose kills it and removes the folder. Its log (one line per event and boot-loader frame) can be awaited.
    /// </summary>
    public sealed class StandInDrive : IDisposable
    {
        private readonly Process m_process;
        private readonly List<string> m_log = new List<string>();

        /// <param name="options">e.g. "--startup", "10000", "--inactivity", "1500"</param>
        public StandInDrive(params string[] options)
        {
            Folder = Path.Combine(Path.GetTempPath(), "drive" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MbootDevice.exe");
            // Every argument is quoted so that paths with spaces stay one argument. The fixed "0"
            // and the folder always come before the caller's options.
            ProcessStartInfo start = new ProcessStartInfo("mono", string.Join(" ", new[] { exe, "0", Folder }.Concat(options).Select(a => "\"" + a + "\"")));
            start.UseShellExecute = false;
            start.RedirectStandardInput = true; // the stand-in ends when this pipe closes
            start.RedirectStandardOutput = true;
            m_process = Process.Start(start);
            m_process.OutputDataReceived += (sender, e) =>
            {
                lock (m_log)
                {
                    // A null line marks the end of output. The waiters are still pulsed so they
                    // notice the exit at once.
                    if (e.Data != null)
                        m_log.Add(e.Data);
                    Monitor.PulseAll(m_log);
                }
            };
            m_process.BeginOutputReadLine();
            string listening = WaitForLog("listening on 127.0.0.1:", 1, 30000);
            Port = int.Parse(listening.Substring(listening.LastIndexOf(':') + 1));
        }

        public int Port { get; private set; }

        /// <summary>The drive's storage: memory/&lt;n&gt;.bin (memory area n), fs/ (file system), hmi/ (HMI file object).</summary>
        public string Folder { get; private set; }

        public string[] Log
        {
            get { lock (m_log) return m_log.ToArray(); }
        }

        /// <summary>Waits for the occurrence-th log line that contains text and returns it.</summary>
        public string WaitForLog(string text, int occurrence = 1, int timeoutMs = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            lock (m_log)
            {
                while (true)
                {
                    // The whole log is scanned on every wake-up. occurrence counts from 1 over the
                    // matching lines only.
                    string[] lines = m_log.Where(l => l.Contains(text)).ToArray();
                    if (lines.Length >= occurrence)
                        return lines[occurrence - 1];
                    // The match is checked before the exit, so lines logged just before the drive
                    // ended still count. A drive that has ended fails the wait at once instead of
                    // at the deadline.
                    if (DateTime.Now > end || m_process.HasExited)
                        throw new TimeoutException("The stand-in drive did not log '" + text + "'. Its log:\n" + string.Join("\n", m_log));
                    // Waiting releases the lock so the output handler can add lines. The 100 ms
                    // limit rechecks the deadline and the exit even when no line arrives.
                    Monitor.Wait(m_log, 100);
                }
            }
        }

        /// <summary>The bytes of memory area n as the drive keeps them (null when it has none yet).</summary>
        public byte[] Area(int area)
        {
            string file = Path.Combine(Folder, "memory", area + ".bin");
            return File.Exists(file) ? File.ReadAllBytes(file) : null;
        }

        /// <summary>The local path of a path of the drive's file system, e.g. "/a/b.bin".</summary>
        public string FsPath(string drivePath)
        {
            // Leading slashes are trimmed because Path.Combine would treat a rooted second path as
            // absolute and drop Folder. For example, "/a/b.bin" becomes Folder/fs/a/b.bin.
            return Path.Combine(Folder, "fs", drivePath.Trim('/'));
        }

        public void Dispose()
        {
            try
            {
                if (!m_process.HasExited)
                    m_process.Kill();
                // InvalidOperationException, thrown when the process has already gone, is ignored
                // so that the folder below is still removed.
                m_process.WaitForExit(10000);
            }
            catch (InvalidOperationException)
            {
            }
            m_process.Dispose();
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
