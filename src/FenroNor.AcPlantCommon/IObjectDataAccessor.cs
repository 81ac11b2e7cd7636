namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// Reads the properties of plant objects.
    /// </summary>
    public interface IObjectDataAccessor
    {
        /// <summary>
        /// Returns object, so the caller converts the value; no type is given.
        /// </summary>
        object GetObjectProperty(PlantObjectId objId, string propName);
    }
}
