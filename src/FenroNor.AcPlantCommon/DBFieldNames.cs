namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// Column and relationship role names of a project part's database.
    /// </summary>
    public static class DBFieldNames
    {
        /// <summary>PnPDrawings: the drawing's guid.</summary>
        public const string PnPDrawingGuid = "PnPDrawingGuid";

        /// <summary>PnPDrawings: the drawing's path relative to the project folder.</summary>
        public const string PnPRelativePath = "PnPRelativePath";

        /// <summary>PnPDrawings: the P&amp;ID drawing number.</summary>
        public const string PnID = "PnID";

        /// <summary>PnPDataLinks: the drawing's row id.</summary>
        public const string DwgId = "DwgId";

        /// <summary>PnPDataLinks: the object's row id.</summary>
        public const string RowId = "RowId";

        /// <summary>Roles of the line group relationships.</summary>
        public const string PipeLineGroup = "PipeLineGroup";
        /// <summary>
        /// PipeLine and SignalLine are the member roles beside the group roles. The group role
        /// strings equal the DBTableNames table names but are separate constants, so renaming one
        /// leaves the other unchanged.
        /// </summary>
        public const string PipeLine = "PipeLine";
        public const string SignalLineGroup = "SignalLineGroup";
        public const string SignalLine = "SignalLine";
    }
}
