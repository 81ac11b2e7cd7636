using System.Globalization;

namespace FenroNor.PlantToolResources
{
    /// <summary>
    /// The culture of the PlantTools' new language.
    /// </summary>
    public class LanguageCultureEventArgs : EventArgs
    {
        public LanguageCultureEventArgs(CultureInfo culture)
        {
            Culture = culture;
        }

        public CultureInfo Culture { get; }
    }
}
