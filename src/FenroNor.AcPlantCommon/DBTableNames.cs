namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// Table names of a project part's database.
    /// </summary>
    public static class DBTableNames
    {
        public const string PnPDrawings = "PnPDrawings";
        public const string PnPDataLinks = "PnPDataLinks";
        public const string PipeLineGroup = "PipeLineGroup";
        public const string SignalLineGroup = "SignalLineGroup";
        /// <summary>
        /// Unlike the other two group tables, P3dLineGroup has no matching role or relationship
        /// constant.
        /// </summary>
        public const string P3dLineGroup = "P3dLineGroup";
    }
}
