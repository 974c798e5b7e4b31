namespace DeviceScan
{
    /// <summary>
    /// How a found drive is connected.
    /// </summary>
    public class Connection
    {
        public enum ConnectionType
        {
            /// <summary>
            /// A new Connection has NONE, the enum's first value, until Type is set.
            /// </summary>
            NONE,
            COM_PORT,
            USB
        }

        public ConnectionType Type { get; set; }
        public string Port { get; set; }
        public string Device { get; set; }
    }
}
