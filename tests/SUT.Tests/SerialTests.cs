/*
 * Checks that SUTMbootLogic can connect, run actions and close over SerialComm. The one test runs
 * in two modes, chosen by LD_PRELOAD. Without the shim, it compiles ptyshim.c with gcc and reruns
 * only itself in a child dotnet test with LD_PRELOAD set. It passes only if the child reports the
 * test as passed. With the shim loaded, socat links two pseudo-terminals, StandInDrive serves one
 * end and an MbootLogicTests.Host drives the other.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Serial;
using Xunit;

namespace SUT.Tests
{
    /// <summary>
    /// Serial.SerialComm on one end of a pseudo-terminal pair (socat), the stand-in drive on the other. Mono's SerialPort
    /// cannot open a pseudo-terminal (see ptyshim.c), so the test builds ptyshim.c with gcc and runs itself again in a
    /// child `dotnet test` with LD_PRELOAD set to it.
    /// </summary>
    public class SerialTests
    {
        /// <summary>
        /// The shim run is recognised by LD_PRELOAD ending in this name.
        /// </summary>
        private const string Shim = "ptyshim.so";

        [Fact]
        public void SUTMbootLogic_connects_acts_and_closes_over_SerialComm_on_a_pseudo_terminal()
        {
            // This folder holds the built shim and the socat links, and it is removed in both
            // modes.
            string folder = Path.Combine(Path.GetTempPath(), "serial" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                if ((Environment.GetEnvironmentVariable("LD_PRELOAD") ?? "").EndsWith(Shim))
                    ConnectOverPty(folder);
                else
                    RunWithShim(folder, "SUT.Tests.SerialTests.SUTMbootLogic_connects_acts_and_closes_over_SerialComm_on_a_pseudo_terminal");
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        private static void ConnectOverPty(string folder)
        {
            string hostEnd = Path.Combine(folder, "host"), driveEnd = Path.Combine(folder, "drive");
            // Both ends are raw with echo off, so bytes pass unchanged; the links give fixed paths
            // to the pseudo-terminals.
            using (Process socat = Start("socat", "pty,raw,echo=0,link=" + hostEnd + " pty,raw,echo=0,link=" + driveEnd, null))
            {
                try
                {
                    // The test polls for up to 10 seconds until socat has created both links.
                    Assert.True(SpinWait.SpinUntil(() => File.Exists(hostEnd) && File.Exists(driveEnd), 10000), "socat made no pseudo-terminals");
                    using (StandInDrive drive = new StandInDrive("--serial", driveEnd, "--startup", "60000"))
                    using (MbootLogicTests.Host host = new MbootLogicTests.Host(new SerialComm(new SerialPortSettings { PortName = hostEnd, BaudRate = 115200 }), 115200))
                    {
                        // The test waits until the drive serves its end before the host connects.
                        drive.WaitForLog("serving " + driveEnd);
                        host.Connect("0");
                        drive.WaitForLog("level 0: BL_COMMAND_SET_BAUD_RATE Channel number=255 Baud rate=115200 -> BL_RESPONSE_OK");
                        Assert.Equal((ushort)0x5301, host.Do("getbootid", ""));
                        host.Do("mkdir", "/serial");
                        Assert.True(Directory.Exists(drive.FsPath("/serial")));
                        host.Logic.Close();
                        drive.WaitForLog("level 0: BL_COMMAND_EXIT_BOOTLOADER -> BL_RESPONSE_OK");
                    }
                }
                finally
                {
                    // Inner using blocks have already disposed the drive and host, so socat is
                    // killed last, even after a failed assertion.
                    socat.Kill();
                }
            }
        }

        private static void RunWithShim(string folder, string test)
        {
            string shim = Path.Combine(folder, Shim);
            string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ptyshim.c");
            string assembly = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SUT.Tests.dll"); // not the shadow copy
            // -ldl links libdl; the build output is kept for the failure message.
            string output = Run("gcc", "-shared -fPIC -o \"" + shim + "\" \"" + source + "\" -ldl", null);
            Assert.True(File.Exists(shim), "gcc did not build " + Shim + ":\n" + output);
            // The filter on the full name makes the child run only this test.
            output = Run("dotnet", "test \"" + assembly + "\" --filter FullyQualifiedName=" + test + " --logger \"console;verbosity=normal\"", shim);
            Assert.True(output.Contains("Passed " + test), "The test failed with LD_PRELOAD=" + shim + ":\n" + output);
        }

        /// <summary>Runs a program (with LD_PRELOAD=shim unless null) for at most 5 minutes and returns its output.</summary>
        private static string Run(string file, string arguments, string shim)
        {
            using (Process process = Start(file, arguments, shim))
            {
                StringBuilder output = new StringBuilder();
                // Both streams raise events on pool threads concurrently, so appends are locked;
                // the final null data appends an empty line.
                DataReceivedEventHandler add = (sender, e) => { lock (output) output.AppendLine(e.Data); };
                process.OutputDataReceived += add;
                process.ErrorDataReceived += add;
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                if (!process.WaitForExit(300000))
                    process.Kill();
                // The untimed wait also lets the asynchronous output handlers finish before the
                // text is read.
                process.WaitForExit();
                lock (output)
                    return output.ToString();
            }
        }

        private static Process Start(string file, string arguments, string shim)
        {
            ProcessStartInfo start = new ProcessStartInfo(file, arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.WorkingDirectory = Path.GetTempPath();
            if (shim != null)
            {
                start.EnvironmentVariables["LD_PRELOAD"] = shim;
                start.EnvironmentVariables["DOTNET_CLI_UI_LANGUAGE"] = "en"; // the child's "Passed <test>" is read below
            }
            try
            {
                return Process.Start(start);
            }
            catch (Win32Exception ex)
            {
                // Win32Exception here means the program could not be started, usually because it
                // is not installed.
                throw new InvalidOperationException(file + " is needed for this test (apt-get install " + file + "): " + ex.Message);
            }
        }
    }
}
