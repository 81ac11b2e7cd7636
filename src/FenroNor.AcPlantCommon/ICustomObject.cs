namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// An object that a custom class definition holds (tree views made of custom classes and folders).
    /// </summary>
    public interface ICustomObject
    {
    }
}
