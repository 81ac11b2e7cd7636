namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// The kind of custom objects a class definition holds.
    /// </summary>
    public enum CustomObjectType
    {
        /// <summary>A class of the plant database tree.</summary>
        PlantDBTree
    }
}
