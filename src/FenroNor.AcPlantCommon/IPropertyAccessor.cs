namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// Reads an object's properties by name.
    /// </summary>
    public interface IPropertyAccessor
    {
        /// <summary>
        /// What an unknown name yields is left to each implementation.
        /// </summary>
        object this[string propertyName] { get; }
    }
}
