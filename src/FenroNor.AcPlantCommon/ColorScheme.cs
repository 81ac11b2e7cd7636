namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// The AutoCAD colour theme; the ribbon images name it by the background they suit.
    /// </summary>
    public enum ColorScheme
    {
        Dark,
        Light,
        DefaultForDarkBackground = Dark,
        DefaultForLightBackground = Light,
        /// <summary>
        /// Numbered after the alias of Light (1), so this is 2 and the next is 3.
        /// </summary>
        DefaultForOtherBackgorund,
        PelberaForDarkBackground
    }
}
