namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// The id of a plant object, placed or not placed.
    /// </summary>
    public struct PlantObjectId
    {
    }
}
