namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// Reads the property values of one plant object by property name.
    /// </summary>
    public interface IPropertyAccessor
    {
        object this[string propertyName] { get; }
    }
}
