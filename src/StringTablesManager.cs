/*
 * Looks up localized display names for classes, properties, reports, drawing data and project data
 * across up to four string tables: main and customized, each in English and German. Create
 * resolves the main table files, writing embedded resource copies to the temp folder when they are
 * missing, and points the customized tables at the project's StringTables folder. Each public
 * getter builds a key from its arguments and goes through GetLocalizedStringInternal. That method
 * tries the German tables first under a German UI culture and then falls back to English.
 */
using System;
using System.IO;
using FenroNor.AcPlantCommon;
using Category = FenroNor.BelvoVia.Category;
using FenroNor.PlantToolResources.Resources;
using log4net;

namespace FenroNor.AcPlant
{
    public class StringTablesManager : IProjectLocalizationManager
    {
        private readonly StringTableReader m_mainEnStringTable;         // P&ID - PnP en string table; always exist
        private readonly StringTableReader m_mainDeStringTable;         // P&ID - PnP de string table; always exist
        private readonly StringTableReader m_custEnStringTable;         // PnP - customized en-US string table; may not exist
        private readonly StringTableReader m_custDeStringTable;         // PnP - customized de-DE string table; may not exist
        private static ILog Log => PlantToolLogger.LogHelper.Log();

        /// <summary>
        /// c-tor
        /// </summary>
        /// <param name="stdType"></param>
        /// <param name="mainEnFile">PnP - main en-US string table; always exist</param>
        /// <param name="mainDeFile">PnP - main de-DE string table; always exist</param>
        /// <param name="customEnFile">PnP - customized en-US string table; may not exist</param>
        /// <param name="customDeFile">PnP - customized de-DE string table; may not exist</param>
        public StringTablesManager(StandardType stdType, string mainEnFile, string mainDeFile, string customEnFile, string customDeFile)
        {
            // A reader is created only for a file that exists at construction time; otherwise its
            // field stays null and lookups skip it. A reader does not open its file until its
            // first lookup.
            if (!string.IsNullOrEmpty(mainEnFile) && File.Exists(mainEnFile))
            {
                try
                {
                    m_mainEnStringTable = new StringTableReader(stdType, mainEnFile);
                }
                catch { }
            }

            if (!string.IsNullOrEmpty(mainDeFile) && File.Exists(mainDeFile))
            {
                try
                {
                    m_mainDeStringTable = new StringTableReader(stdType, mainDeFile);
                }
                catch { }
            }

            if (!string.IsNullOrEmpty(customEnFile) && File.Exists(customEnFile))
            {
                try
                {
                    m_custEnStringTable = new StringTableReader(stdType, customEnFile);
                }
                catch { }
            }

            if (!string.IsNullOrEmpty(customDeFile) && File.Exists(customDeFile))
            {
                try
                {
                    m_custDeStringTable = new StringTableReader(stdType, customDeFile);
                }
                catch { }
            }
        }

        public static void GetPnPLocFileNames(out string mainEn, out string mainDe, string mainStringTablesPath = null)
        {
            var tempPath = Path.GetTempPath();
            // An empty or whitespace path falls back to the temp folder, where PnPen-US.xml and
            // PnPde-DE.xml are then looked for.
            mainEn = Path.Combine(string.IsNullOrWhiteSpace(mainStringTablesPath) ? tempPath : mainStringTablesPath, @"PnPen-US.xml");
            mainDe = Path.Combine(string.IsNullOrWhiteSpace(mainStringTablesPath) ? tempPath : mainStringTablesPath, @"PnPde-DE.xml");

            // A missing file is replaced by writing the embedded resource text into the temp
            // folder, overwriting any file already there, so both out values name an existing file
            // unless the write throws.
            if (!File.Exists(mainEn))
            {
                mainEn = Path.Combine(tempPath, @"PnPen-US.xml");
                File.WriteAllText(mainEn, PlantToolsResources.PnPen_US);
            }

            if (!File.Exists(mainDe))
            {
                mainDe = Path.Combine(tempPath, @"PnPde-DE.xml");
                File.WriteAllText(mainDe, PlantToolsResources.PnPde_DE);
            }
        }

        public static StringTablesManager Create(string mainStringTablesPath, string projectStringTablesPath, StandardType stdType)
        {
            try
            {
                GetPnPLocFileNames(out var mainEn, out var mainDe, mainStringTablesPath);
                // Customized tables are expected at <project>/StringTables/en-US.xml and
                // de-DE.xml; a null project path makes Path.Combine throw, which is logged and
                // yields a null manager.
                var custEn = Path.Combine(projectStringTablesPath, "StringTables", "en-US.xml");
                var custDe = Path.Combine(projectStringTablesPath, "StringTables", "de-DE.xml");
                return new StringTablesManager(stdType, mainEn, mainDe, custEn, custDe);
            }
            catch (Exception ex)
            { Log.Error("[Create] - caught away exception", ex); }

            return null;
        }

        public string GetClassDisplayName(string className, bool isP3D)
        {
            var categ = isP3D ? Category.P3DClassOrProperty : Category.ClassOrProperty;
            return GetLocalizedStringInternal(categ, className);
        }

        public string GetClassPropertyDisplayName(string className, string propertyName, bool isP3D)
        {
            var categ = isP3D ? Category.P3DClassOrProperty : Category.ClassOrProperty;
            // Property keys join class and property with a hyphen, e.g. Pump and Flow give
            // Pump-Flow, which is looked up as $$dn-Pump-Flow.
            return GetLocalizedStringInternal(categ, className + '-' + propertyName);
        }

        public string GetReportDisplayName(string reportName)
        {
            return GetLocalizedStringInternal(Category.Report, reportName);
        }

        public string GetDrawingPropertyDisplayName(string category, string property)
        {
            var name = category;
            // Without a property, only the category name is used as the key.
            if (!string.IsNullOrEmpty(property))
                name += '-' + property;
            return GetLocalizedStringInternal(Category.DrawingProperty, name);
        }

        public string GetProjectPropertyDisplayName(string property)
        {
            return GetLocalizedStringInternal(Category.ProjectProperty, property);
        }

        public string GetProjectCategoryDisplayName(string category)
        {
            return GetLocalizedStringInternal(Category.ProjectCategory, category);
        }

        private string GetLocalizedStringInternal(Category categ, string name)
        {
            string output = null;

            // PlantToolsResources.Culture takes priority over the thread's UI culture; only a
            // German two-letter language code enables the German tables.
            if ((PlantToolsResources.Culture ?? System.Globalization.CultureInfo.CurrentUICulture).TwoLetterISOLanguageName.Equals("de", StringComparison.InvariantCultureIgnoreCase))
            {
                // Customized tables are tried before main ones, so under German the order is
                // custom de, main de, custom en, main en; the first non-empty result wins.
                if (m_custDeStringTable != null)
                {
                    output = m_custDeStringTable.GetLocalizedString(categ, name);
                }

                if (string.IsNullOrEmpty(output) && m_mainDeStringTable != null)
                {
                    output = m_mainDeStringTable.GetLocalizedString(categ, name);
                }
            }

            if (string.IsNullOrEmpty(output))
            {
                if (m_custEnStringTable != null)
                {
                    output = m_custEnStringTable.GetLocalizedString(categ, name);
                }

                if (string.IsNullOrEmpty(output) && m_mainEnStringTable != null)
                {
                    output = m_mainEnStringTable.GetLocalizedString(categ, name);
                }
            }

            // Null when no table has the key.
            return output;
        }
    }
}
