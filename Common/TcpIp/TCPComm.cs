/*
 * TCP data link: OpenPort connects on a thread of its own, bounded by ConnectTimeout, then stores
 * the client and its stream under m_lock and starts a receiver thread that is handed that client.
 * The receiver passes each read to m_received.Raise, and GetReceivedMessage takes from that same
 * m_received. When the stream ends or fails, the receiver calls Disconnect with its own client.
 * Disconnect closes a client only while it is still the current one, so whichever of ClosePort and
 * the receiver comes first does the closing. Only a loss not caused by ClosePort raises
 * ErrorReceivedEvent and ErrorInfoEvent. Afterwards m_client is null and OpenPort can connect
 * again.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using CommInterfaces;

namespace TcpIp
{
    /// <summary>
    /// A data link over a TCP/IP connection to the device; OpenPort connects, ClosePort disconnects
    /// and OpenPort may connect again.
    /// </summary>
    public class TCPComm : IDataLinkLayer
    {
        private TCPCommSettings m_settings;
        private TcpClient m_client;
        private NetworkStream m_stream;
        private Thread m_receiverThread;
        private readonly object m_lock = new object();
        private CommUtils.ReceivedBytes m_received = new CommUtils.ReceivedBytes();

        public event EventHandler DataReceivedEvent;
        public event EventHandler ErrorReceivedEvent;
        public event ErrorEventDelegate ErrorInfoEvent;

        public TCPComm(TCPCommSettings settings)
        {
            m_settings = settings;
        }

        public Type GetCommType()
        {
            return typeof(TCPComm);
        }

        public object GetSettings()
        {
            return m_settings;
        }

        /// <summary>Takes new settings; they are used by the next OpenPort.</summary>
        public void EditSettings(object settings)
        {
            m_settings = (TCPCommSettings)settings;
        }

        public void OpenPort()
        {
            // A non-null m_client means a connection is up, so a repeated OpenPort does nothing.
            if (m_client != null)
                return;
            TcpClient client = new TcpClient();
            Exception failure = null;
            // connects on a thread of its own: under Mono, BeginConnect completes on the thread pool,
            // and a busy pool outlasted the timeout
            Thread connecting = new Thread(delegate()
            {
                try
                {
                    client.Connect(m_settings.IPAddress, m_settings.Port);
                }
                catch (Exception ex)
                {
                    // The exception is kept here and rethrown on the caller's thread below.
                    failure = ex;
                }
            });
            connecting.IsBackground = true;
            try
            {
                connecting.Start();
                // With ConnectTimeout 2, the call waits at most 2 s. On timeout the connecting
                // thread is left running in the background, and the client is closed in the catch
                // below.
                if (!connecting.Join(TimeSpan.FromSeconds(m_settings.ConnectTimeout)))
                {
                    throw new TimeoutException("No answer within " + m_settings.ConnectTimeout + " s.");
                }
                if (failure != null)
                {
                    throw failure;
                }
                // Disabling Nagle's algorithm sends small frames at once instead of holding them
                // back to be coalesced.
                client.NoDelay = true;
            }
            catch (Exception ex)
            {
                client.Close();
                ReportError("Failed to connect to " + m_settings.IPAddress + ":" + m_settings.Port + ". " + ex.Message);
                // The error is rethrown after the report; m_client stays null, so a later OpenPort
                // tries again.
                throw;
            }
            lock (m_lock)
            {
                m_client = client;
                m_stream = client.GetStream();
            }
            m_receiverThread = new Thread(ReceiverThread);
            m_receiverThread.IsBackground = true;
            // The receiver gets its own client, so its Disconnect cannot close a newer connection
            // made after a reconnect.
            m_receiverThread.Start(client);
        }

        public void ClosePort()
        {
            // A null result means there was no connection or the receiver had already closed it.
            // The join is skipped when ClosePort runs on the receiver thread itself.
            TcpClient client = Disconnect(m_client);
            if (client != null && m_receiverThread != Thread.CurrentThread)
                m_receiverThread.Join();
        }

        /// <summary>Closes the connection if it is still the current one; returns it then, else null.</summary>
        private TcpClient Disconnect(TcpClient client)
        {
            lock (m_lock)
            {
                // A client other than m_client is an earlier connection that is already closed; it
                // is left alone.
                if (client == null || client != m_client)
                    return null;
                m_client = null;
                m_stream = null;
            }
            // Closing the client makes the receiver's blocked Read return or throw, which ends
            // that thread.
            client.Close();
            return client;
        }

        public void Transmit(IMediaMessage message)
        {
            try
            {
                // Without a connection m_stream is null; the resulting exception is caught and
                // reported like any other send failure.
                m_stream.Write(message.DataField, 0, message.DataField.Length);
            }
            catch (Exception ex)
            {
                ReportError("Failed to send to " + m_settings.IPAddress + ":" + m_settings.Port + ". " + ex.Message);
            }
        }

        public byte[] GetReceivedMessage()
        {
            return m_received.Take();
        }

        /// <summary>
        /// Reads the connection until it is closed, here or by the device.
        /// </summary>
        private void ReceiverThread(object connection)
        {
            TcpClient client = (TcpClient)connection;
            // At least one byte, so a MaxMessageSize of 0 or less still gives a 1-byte buffer
            // instead of a zero-length read that returns 0 and looks like a close.
            byte[] buffer = new byte[Math.Max(1, m_settings.MaxMessageSize)];
            // This text is kept when Read returns 0, which is the end of the stream: the device
            // closed its side.
            string error = "Connection closed by " + m_settings.IPAddress + ":" + m_settings.Port + ".";
            try
            {
                NetworkStream stream = client.GetStream();
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    byte[] data = new byte[count];
                    Array.Copy(buffer, data, count);
                    m_received.Raise(this, data, DataReceivedEvent);
                }
            }
            catch (Exception ex)
            {
                // This also runs when ClosePort closes the client under a blocked Read; the
                // Disconnect check below then keeps it from being reported.
                error = "Failed to receive from " + m_settings.IPAddress + ":" + m_settings.Port + ". " + ex.Message;
            }
            if (Disconnect(client) == null)
                return; // closed by ClosePort
            // Only here, for a loss the receiver itself detected, are both error events raised,
            // ErrorReceivedEvent first.
            if (ErrorReceivedEvent != null)
                ErrorReceivedEvent(this, EventArgs.Empty);
            ReportError(error);
        }

        private void ReportError(string info)
        {
            if (ErrorInfoEvent != null)
                ErrorInfoEvent(this, info);
        }
    }
}
