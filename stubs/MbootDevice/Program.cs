// Stand-in for the drive: the program that plays it on a loopback TCP port (and on a serial device if one is named).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Mboot;

namespace MbootDevice
{
    /// <summary>
    /// MbootDevice.exe &lt;port&gt; &lt;folder&gt; [--serial &lt;device&gt;] [--startup &lt;ms&gt;] [--inactivity &lt;ms&gt;]:
    /// every connection accepted on 127.0.0.1:port (0 = a free port) is a power-up of the drive whose storage is folder;
    /// the first line written is "listening on 127.0.0.1:&lt;port&gt;", then one line per event and per boot-loader frame.
    /// The program ends when its standard input closes.
    /// </summary>
    internal static class Program
    {
        private static readonly object m_logLock = new object();

        private static int Main(string[] args)
        {
            if (args.Length < 2 || args.Length % 2 != 0)
            {
                Console.Error.WriteLine("usage: mono MbootDevice.exe <port> <folder> [--serial <device>] [--startup <ms>] [--inactivity <ms>]");
                return 2;
            }
            string serial = null;
            int startup = 2000;
            int inactivity = 10000;
            for (int i = 2; i < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--serial": serial = args[i + 1]; break;
                    case "--startup": startup = int.Parse(args[i + 1]); break;
                    case "--inactivity": inactivity = int.Parse(args[i + 1]); break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            }
            Drive drive = new Drive(args[1]);
            CommandXMLParser commands = new CommandXMLParser(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ScriptCommandDefinitions.xml"));
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Log("listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);

            if (serial != null)
            {
                FileStream device = new FileStream(serial, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
                Start(() => new DriveLink(device, drive, commands, startup, inactivity).Run());
                Log("serving " + serial);
            }
            Start(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    client.NoDelay = true;
                    Start(() =>
                    {
                        using (client)
                        {
                            new DriveLink(client.GetStream(), drive, commands, startup, inactivity).Run();
                        }
                        Log("connection closed");
                    });
                }
            });
            while (Console.In.ReadLine() != null)
            {
            }
            return 0;
        }

        private static void Start(ThreadStart work)
        {
            Thread thread = new Thread(work);
            thread.IsBackground = true;
            thread.Start();
        }

        public static void Log(string line)
        {
            lock (m_logLock)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }
    }
}
