namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// Column names of the project part's tables and of the change log.
    /// </summary>
    public static class TableColumns
    {
        /// <summary>
        /// Columns are found by these names, so renaming a constant changes which column is read.
        /// </summary>
        public const string PnPID = "PnPID";
        public const string PnPGuid = "PnPGuid";
        public const string GUID = "GUID";
        public const string ProjectPart = "ProjectPart";
        public const string PlantToolsName = "PlantToolsName";
        public const string Status = "Status";
        public const string Drawing = "Drawing";
    }
}
