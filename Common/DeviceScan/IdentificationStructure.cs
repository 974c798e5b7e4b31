namespace DeviceScan
{
    /// <summary>
    /// The drive's identification.
    /// </summary>
    public class IdentificationStructure
    {
        /// <summary>The M-code (see IdentificationChecker.GetAsString).</summary>
        public byte[] WelvoviaCode { get; set; }

        /// <summary>
        /// From two answer bytes, high byte first.
        /// </summary>
        public ushort DeviceType { get; set; }
    }
}
