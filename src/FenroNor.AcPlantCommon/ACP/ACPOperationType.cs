namespace FenroNor.AcPlantCommon.ACP
{
    /// <summary>
    /// An operation done on not-placed objects.
    /// </summary>
    public enum ACPOperationType
    {
        Added,
        Deleted,
        Modify,
        SetProperty,
        AcquisitionModeChange,
        /// <summary>
        /// Relationship operations carry the other object in RelatedPlantObjectId.
        /// </summary>
        RelationshipAdded,
        RelationshipDeleted
    }
}
