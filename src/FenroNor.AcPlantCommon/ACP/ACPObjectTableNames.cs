namespace FenroNor.AcPlantCommon.ACP
{
    /// <summary>
    /// Table names of the ACP database.
    /// </summary>
    public static class ACPObjectTableNames
    {
        /// <summary>The row ids that the legacy ACP migration gave the objects it copied.</summary>
        public const string ACPMigratedPnpIds = "ACPMigratedPnpIds";
    }
}
