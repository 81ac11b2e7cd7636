namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// The plant tool that wrote a change-log entry.
    /// </summary>
    public enum PlantToolsName
    {
        /// <summary>
        /// The only member, and so also the default (0).
        /// </summary>
        PET
    }
}
