/*
 * Serial data link: OpenPort sets up the port from the settings with fixed 8N1 framing and no
 * handshake, opens it and only then starts a background reader thread. The reader copies each read
 * into a fresh array and passes it to m_received.Raise with DataReceivedEvent, and
 * GetReceivedMessage takes from that same m_received. ClosePort clears m_readerThread, which the
 * reader checks on each pass, waits for it and then closes the port. Open, read and write failures
 * go out as text through ErrorInfoEvent, and port errors from SerialPort pass to
 * ErrorReceivedEvent.
 */
using System;
using System.IO.Ports;
using System.Threading;
using CommInterfaces;

namespace Serial
{
    /// <summary>
    /// A data link over a serial port. A thread of its own reads the port (Mono never raises SerialPort.DataReceived).
    /// </summary>
    public class SerialComm : IDataLinkLayer
    {
        private SerialPortSettings m_settings;
        private SerialPort m_port = new SerialPort();
        private CommUtils.ReceivedBytes m_received = new CommUtils.ReceivedBytes();
        /// <summary>The thread that reads the open port; it ends once it is no longer this one.</summary>
        private volatile Thread m_readerThread;

        public event EventHandler DataReceivedEvent;
        public event EventHandler ErrorReceivedEvent;
        public event ErrorEventDelegate ErrorInfoEvent;

        public SerialComm(SerialPortSettings settings)
        {
            m_settings = settings;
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
            // The cast throws InvalidCastException for any other settings type. Only the baud rate
            // reaches an open port; a new port name takes effect at the next OpenPort.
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
                // A second call on an open port returns here, so no second reader thread is
                // started.
                if (m_port.IsOpen)
                    return;
                m_port.PortName = m_settings.PortName;
                m_port.BaudRate = m_settings.BaudRate;
                m_port.DataBits = 8;
                m_port.Parity = Parity.None;
                m_port.StopBits = StopBits.One;
                m_port.Handshake = Handshake.None;
                m_port.ReadTimeout = 100; // the reader thread looks this often whether the port is closed
                m_port.Open();
            }
            catch (Exception ex)
            {
                ReportError("Failed to open serial port " + m_settings.PortName + ". " + ex.Message);
                // The exception is rethrown after it is reported, so the caller sees it and no
                // reader thread is started.
                throw;
            }
            m_readerThread = new Thread(ReaderThread);
            m_readerThread.IsBackground = true;
            m_readerThread.Start();
        }

        public void ClosePort()
        {
            // The field is cleared first so the reader's loop ends within about one 100 ms read
            // timeout. The join is skipped when ClosePort runs on the reader itself, for example
            // from a DataReceivedEvent handler, since a thread cannot wait for itself.
            Thread reader = m_readerThread;
            m_readerThread = null;
            if (reader != null && reader != Thread.CurrentThread)
                reader.Join();
            // The port is closed only after the join, so the reader ends on its timeout and not by
            // reading a closed port and reporting that as an error.
            if (m_port.IsOpen)
            {
                m_port.Close();
            }
        }

        public void Transmit(IMediaMessage message)
        {
            try
            {
                // Write errors, including on a port that is not open, are reported and not
                // rethrown, so the caller gets no exception.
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

        /// <summary>
        /// Reads the port until ClosePort or a read error.
        /// </summary>
        private void ReaderThread()
        {
            byte[] buffer = new byte[4096];
            while (m_readerThread == Thread.CurrentThread)
            {
                int count;
                try
                {
                    count = m_port.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    // A timeout only means that no bytes came within ReadTimeout; the loop checks
                    // m_readerThread again.
                    continue;
                }
                catch (Exception ex)
                {
                    ReportError("Failed to read from serial port " + m_settings.PortName + ". " + ex.Message);
                    // Any other read error ends the thread, and the port stays open until
                    // ClosePort.
                    return;
                }
                // The data is copied because buffer is reused by the next Read.
                byte[] data = new byte[count];
                Array.Copy(buffer, data, count);
                m_received.Raise(this, data, DataReceivedEvent);
            }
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
