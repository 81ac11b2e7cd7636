namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// The maker's general helpers. DataView names the class in an alias (<c>using Utils = FenroNor.AcPlantCommon.Utils</c>)
    /// and calls nothing of it.
    /// </summary>
    public static class Utils
    {
    }
}
