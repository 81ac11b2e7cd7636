namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// The AutoCAD colour theme.
    /// </summary>
    public enum ColorScheme
    {
        Dark,
        Light
    }
}
