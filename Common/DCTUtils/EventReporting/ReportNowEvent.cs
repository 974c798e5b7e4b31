namespace DCTUtils.EventReporting
{
    /// <summary>
    /// Raised by EventStorage.AddAndReport for an event that is to be shown at once.
    /// </summary>
    public delegate void ReportNowEvent(DCTEvent report);
}
