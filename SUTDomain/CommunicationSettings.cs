/*
 * Holds user-chosen connection values plus HMI frame limits, defaulting both limits to 512, which
 * CommunicationHandler copies into each new HMIMain. Serial port name and baud-rate queries are
 * passed to an internal SerialPortSettings instance created in the constructor.
 */
using System;
using Serial;

namespace SUTDomain
{
    public class CommunicationSettings
    {
        private SerialPortSettings m_serialPortSettings;

        public CommunicationSettings()
        {
            ComPort = String.Empty;
            IP = String.Empty;
            Socket = 0;
            Baudrate = 0;
            HMIMaxMessage = 512;
            HMIMaxBlock = 512;
            m_serialPortSettings = new SerialPortSettings();
        }

        public string[] GetSerialPortNames()
        {
            return m_serialPortSettings.SerialPortNames;
        }
        public string[] GetSerialPortFriendlyNames()
        {
            return m_serialPortSettings.SerialPortFriendlyNames;
        }
        public string GetSerialPortName(string friendlyName)
        {
            return m_serialPortSettings.GetSerialPortName(friendlyName);
        }
        public string GetSerialPortFriendlyName(string portName)
        {
            return m_serialPortSettings.GetSerialPortFriendlyName(portName);
        }
        public int[] GetAvailableBaudrates()
        {
            return m_serialPortSettings.BaudRateOptions;
        }

        public string ComPort { get; set; }
        public int Baudrate { get; set; }
        public string IP { get; set; }
        public int Socket { get; set; }
        public UInt32 HMIMaxMessage { get; set; }
        public UInt32 HMIMaxBlock { get; set; }
        /// <summary>
        /// Not set in the constructor, so it stays 0 until assigned.
        /// </summary>
        public UInt32 FileSendBlockSize { get; set; }
    }
}
