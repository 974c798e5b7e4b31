namespace DeviceScan
{
    /// <summary>
    /// A drive found by a device scan.
    /// </summary>
    public class TargetDevice
    {
        public string DriveType { get; set; }
        public string DriveName { get; set; }
        public string Brand { get; set; }
        /// <summary>
        /// Null, like the text properties, until whoever builds the TargetDevice sets it.
        /// </summary>
        public Connection Connection { get; set; }
    }
}
