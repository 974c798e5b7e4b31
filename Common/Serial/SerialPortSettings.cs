using System;
using System.IO.Ports;

namespace Serial
{
    /// <summary>
    /// Settings of a serial data link: port name and baud rate (8 data bits, no parity, one stop bit).
    /// </summary>
    public class SerialPortSettings
    {
        private static readonly int[] m_baudRates = { 9600, 19200, 38400, 57600, 115200, 230400, 460800, 921600 };

        public SerialPortSettings()
        {
            PortName = "COM1";
            BaudRate = 9600;
        }

        public string PortName { get; set; }
        public int BaudRate { get; set; }

        /// <summary>Names of the serial ports of this computer.</summary>
        public string[] SerialPortNames
        {
            get { return SerialPort.GetPortNames(); }
        }

        /// <summary>Names of the serial ports as shown to the user, in the order of SerialPortNames.</summary>
        public string[] SerialPortFriendlyNames
        {
            // Each name is converted in place, so the same index names the same port in both
            // arrays.
            get { return Array.ConvertAll(SerialPortNames, GetSerialPortFriendlyName); }
        }

        public string GetSerialPortName(string friendlyName)
        {
            foreach (string name in SerialPortNames)
            {
                if (GetSerialPortFriendlyName(name) == friendlyName)
                    return name;
            }
            // A name matching no friendly name comes back as given, so a plain port name such as
            // COM1 passes through.
            return friendlyName;
        }

        public string GetSerialPortFriendlyName(string portName)
        {
            return "Serial port (" + portName + ")";
        }

        public int[] BaudRateOptions
        {
            // Returns a copy, so callers cannot change the shared list of rates.
            get { return (int[])m_baudRates.Clone(); }
        }
    }
}
