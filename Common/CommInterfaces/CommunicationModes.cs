namespace CommInterfaces
{
    /// <summary>
    /// State of a protocol layer's connection to the drive.
    /// </summary>
    public enum CommunicationModes
    {
        /// <summary>The drive has not answered (yet), or the connection is closed.</summary>
        Offline = 0,
        /// <summary>The drive answers.</summary>
        Online = 1
    }
}
