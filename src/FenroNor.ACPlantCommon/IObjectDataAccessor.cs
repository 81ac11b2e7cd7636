namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// Reads the property values of plant objects by their id.
    /// </summary>
    public interface IObjectDataAccessor
    {
        object GetObjectProperty(PlantObjectId objectId, string propertyName);
    }
}
