namespace SUTDomain
{
    public static class SUTSettings
    {
        /// <summary>
        /// Version number of the application. Set in VDCToolUI.cs.
        /// </summary>
        public static string Version { get; set; }

        /// <summary>
        /// Highest supported precommand file format version.
        ///
        /// The compare mechanism used for version comparison can only read digits and dots (major.minor.build) We cannot use precommand1.00,
        /// so we use precommand100 instead, but this will change in the future so that we can not just hardcode the version.
        /// </summary>
        public static int SupportedVCXVersion { set; get; }

        /// <summary>
        /// Returns true if the given version is newer than the version in use.
        /// </summary>
        public static bool IsNewerVersion(string version)
        {
            // Both strings need two to four dot-separated numeric parts; null or other text throws
            // instead of returning false, so Version must be set first.
            System.Version versionAvailable = new System.Version(version);
            System.Version versionInUse = new System.Version(Version);
            // Missing parts rank below zero, so "1.2.0" counts as newer than "1.2"; equal versions
            // return false.
            if (versionAvailable.CompareTo(versionInUse) > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
