using System.Globalization;

namespace FenroNor.PlantToolResources
{
    /// <summary>
    /// The language of the PlantTools' texts.
    /// </summary>
    public static class PlantToolResources
    {
        /// <summary>
        /// The current language, as a culture name ("en-US" or "de-DE"); set by <see cref="LanguageManager"/>.
        /// </summary>
        public static string CurrentLanguage { get; internal set; } = "en-US";

        /// <summary>
        /// Occurs when the PlantTools' language has changed.
        /// </summary>
        public static event EventHandler<LanguageCultureEventArgs> PlantToolsLanguageChanged;

        /// <summary>
        /// The culture of the PlantTools' texts for a language: German for "de..", else English.
        /// </summary>
        /// <param name="language"></param>
        /// <returns></returns>
        public static CultureInfo GetLanguageCulture(string language)
        {
            return CultureInfo.GetCultureInfo(language != null && language.StartsWith("de", StringComparison.OrdinalIgnoreCase) ? "de-DE" : "en-US");
        }

        internal static void RaisePlantToolsLanguageChanged(CultureInfo culture)
        {
            PlantToolsLanguageChanged?.Invoke(null, new LanguageCultureEventArgs(culture));
        }
    }
}
