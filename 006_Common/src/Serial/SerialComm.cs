using System;
using System.IO.Ports;
using CommInterfaces;

namespace Serial
{
    /// <summary>
    /// A data link over a serial port.
    /// </summary>
    public class SerialComm : IDataLinkLayer
    {
        private SerialPortSettings m_settings;
        private SerialPort m_port = new SerialPort();
        private CommUtils.ReceivedBytes m_received = new CommUtils.ReceivedBytes();

        public event EventHandler DataReceivedEvent;
        public event EventHandler ErrorReceivedEvent;
        public event ErrorEventDelegate ErrorInfoEvent;

        public SerialComm(SerialPortSettings settings)
        {
            m_settings = settings;
            m_port.DataReceived += PortDataReceived;
            m_port.ErrorReceived += PortErrorReceived;
        }

        public Type GetCommType()
        {
            return typeof(SerialComm);
        }

        public object GetSettings()
        {
            return m_settings;
        }

        /// <summary>Takes new settings; a new baud rate is applied to the open port at once.</summary>
        public void EditSettings(object settings)
        {
            m_settings = (SerialPortSettings)settings;
            if (m_port.IsOpen)
            {
                m_port.BaudRate = m_settings.BaudRate;
            }
        }

        public void OpenPort()
        {
            try
            {
                if (m_port.IsOpen)
                    return;
                m_port.PortName = m_settings.PortName;
                m_port.BaudRate = m_settings.BaudRate;
                m_port.DataBits = 8;
                m_port.Parity = Parity.None;
                m_port.StopBits = StopBits.One;
                m_port.Handshake = Handshake.None;
                m_port.Open();
            }
            catch (Exception ex)
            {
                ReportError("Failed to open serial port " + m_settings.PortName + ". " + ex.Message);
                throw;
            }
        }

        public void ClosePort()
        {
            if (m_port.IsOpen)
            {
                m_port.Close();
            }
        }

        public void Transmit(IMediaMessage message)
        {
            try
            {
                m_port.Write(message.DataField, 0, message.DataField.Length);
            }
            catch (Exception ex)
            {
                ReportError("Failed to write to serial port " + m_settings.PortName + ". " + ex.Message);
            }
        }

        public byte[] GetReceivedMessage()
        {
            return m_received.Take();
        }

        private void PortDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            byte[] data;
            try
            {
                int count = m_port.BytesToRead;
                if (count <= 0)
                    return;
                data = new byte[count];
                count = m_port.Read(data, 0, count);
                Array.Resize(ref data, count);
            }
            catch (Exception ex)
            {
                ReportError("Failed to read from serial port " + m_settings.PortName + ". " + ex.Message);
                return;
            }
            m_received.Raise(this, data, DataReceivedEvent);
        }

        private void PortErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            if (ErrorReceivedEvent != null)
                ErrorReceivedEvent(this, e);
        }

        private void ReportError(string info)
        {
            if (ErrorInfoEvent != null)
                ErrorInfoEvent(this, info);
        }
    }
}
