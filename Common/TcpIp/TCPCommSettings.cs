namespace TcpIp
{
    /// <summary>
    /// Settings of a TCP/IP data link: the address and port of the device, the size of one socket read
    /// and how long a connection attempt may take.
    /// </summary>
    public class TCPCommSettings
    {
        /// <summary>
        /// Takes the settings of a TCP/IP link.
        /// </summary>
        /// <param name="ipAddress">IP address (or host name) of the device.</param>
        /// <param name="port">TCP port (the "socket" of the communication settings).</param>
        /// <param name="maxMessageSize">Largest number of bytes taken from the socket in one read.</param>
        /// <param name="connectTimeout">Seconds that OpenPort waits for the device to accept the connection
        /// (SUTDomainMain passes 2).</param>
        public TCPCommSettings(string ipAddress, int port, int maxMessageSize, int connectTimeout)
        {
            // None of the values are checked here.
            IPAddress = ipAddress;
            Port = port;
            MaxMessageSize = maxMessageSize;
            // ConnectTimeout is in whole seconds: with 2, OpenPort gives up after 2000 ms with a
            // TimeoutException.
            ConnectTimeout = connectTimeout;
        }

        public string IPAddress { get; private set; }
        public int Port { get; private set; }
        /// <summary>
        /// ReceiverThread reads with a buffer of at least one byte, whatever this holds.
        /// </summary>
        public int MaxMessageSize { get; private set; }

        /// <summary>Seconds to wait for the connection.</summary>
        public int ConnectTimeout { get; private set; }
    }
}
