namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// Column names shared by the change log and the property accessors.
    /// </summary>
    public static class TableColumns
    {
        public const string PnPID = "PnPID";
        public const string GUID = "GUID";
        public const string PnPGuid = "PnPGuid";
        public const string ProjectPart = "ProjectPart";
        public const string PlantToolsName = "PlantToolsName";
        public const string Status = "Status";
    }
}
