namespace FenroNor.AcPlantCommon.Enums
{
    /// <summary>
    /// How an external extension column is kept in sync with its external data.
    /// </summary>
    public enum SyncMode
    {
        /// <summary>Synchronised automatically.</summary>
        Auto
    }
}
