namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// Relationship type names of a project part's database.
    /// </summary>
    public static class DBRelationshipTypeNames
    {
        /// <summary>
        /// Each type name is its group role plus "Relationship", e.g. PipeLineGroup gives
        /// PipeLineGroupRelationship.
        /// </summary>
        public const string PipeLineGroupRelationship = "PipeLineGroupRelationship";
        public const string SignalLineGroupRelationship = "SignalLineGroupRelationship";
    }
}
