namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// The state of a change-log entry (its Status column).
    /// </summary>
    public enum ChangeLoggingStatus
    {
        /// <summary>
        /// The only state; a Status value other than Pending has no member.
        /// </summary>
        Pending
    }
}
