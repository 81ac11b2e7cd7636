namespace FenroNor.AcPlantCommon.Enums
{
    /// <summary>
    /// What a data view covers.
    /// </summary>
    public enum DataViewScope
    {
        /// <summary>The whole project part.</summary>
        Project,

        /// <summary>The objects of one drawing.</summary>
        Document
    }
}
