using System.Globalization;

namespace FenroNor.PlantToolResources
{
    /// <summary>
    /// Keeps the PlantTools' language in step with the language of AutoCAD's user interface.
    /// </summary>
    public class LanguageManager
    {
        public static LanguageManager Instance { get; } = new LanguageManager();

        /// <summary>
        /// Takes the user interface's language as the PlantTools' language and sets the resources' culture to it;
        /// raises <see cref="PlantToolResources.PlantToolsLanguageChanged"/> when it changed and <paramref name="notify"/> is set.
        /// </summary>
        /// <param name="notify"></param>
        public void UpdateLanguage(bool notify)
        {
            var culture = PlantToolResources.GetLanguageCulture(CultureInfo.CurrentUICulture.Name);
            var changed = culture.Name != PlantToolResources.CurrentLanguage;
            PlantToolResources.CurrentLanguage = culture.Name;
            Resources.PlantToolsResources.Culture = culture;
            if (notify && changed)
            {
                PlantToolResources.RaisePlantToolsLanguageChanged(culture);
            }
        }
    }
}
