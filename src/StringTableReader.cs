/*
 * Reads localized display strings from one string-table XML file, loading the file lazily and
 * caching one dictionary per data category. GetLocalizedString builds the lookup key from a
 * category prefix plus the caller's value and loads that category on its first request.
 * LoadCategory fills the dictionary from the category's base data nodes. When a standard is set,
 * it then applies the matching Override section, whose entries replace the base ones. The
 * XmlDocument is kept after the first load and shared by every category.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using FenroNor.AcPlantCommon;
using Category = FenroNor.BelvoVia.Category;
using log4net;

namespace FenroNor.AcPlant
{
    internal class StringTableReader
    {
        /// <summary>
        /// Compared by enum name against each Override's standard attribute; None disables
        /// overrides entirely.
        /// </summary>
        private readonly StandardType m_stdType;
        private readonly string m_file;
        /// <summary>
        /// Loaded on the first LoadCategory call and reused for every later category.
        /// </summary>
        private XmlDocument m_xmlDoc;
        /// <summary>
        /// Holds one id-to-text dictionary per loaded category; a category present here is never
        /// loaded again, even if its dictionary is empty.
        /// </summary>
        private Dictionary<Category, Dictionary<string, string>> m_data = new Dictionary<Category, Dictionary<string, string>>();
        private static ILog Log => PlantToolLogger.LogHelper.Log();
        public StringTableReader(StandardType stdType, string file)
        {
            m_stdType = stdType;
            m_file = file;
        }

        public string GetLocalizedString(Category categ, string value)
        {
            // Ids in the file carry the category prefix, e.g. ClassOrProperty with value Pump
            // looks up id $$dn-Pump.
            var key = GetCategoryPrefix(categ) + value;

            // If the file failed to load, LoadCategory adds nothing, so TryGetValue yields null
            // and the method returns null.
            if (!m_data.ContainsKey(categ))
            {
                LoadCategory(categ);
            }

            m_data.TryGetValue(categ, out var dict);

            if (dict != null && dict.ContainsKey(key))
            {
                return dict[key];
            }

            // Null means not found; the dictionaries never hold empty strings because LoadCategory
            // skips empty text.
            return null;
        }

        private void LoadCategory(Category categ)
        {
            try
            {
                if (m_xmlDoc == null)
                {
                    m_xmlDoc = new XmlDocument();
                    m_xmlDoc.Load(m_file);
                }
            }
            catch (Exception ex)
            {
                // Load errors are logged at debug level only; the category is left out of m_data
                // and the caller gets null.
                Log.Debug("[LoadCategory] - caught away ex", ex);
                return; // silently bypass if errors
            }

            var dict = new Dictionary<string, string>();
            // The dictionary is registered before it is filled, so an unknown category, whose node
            // name is null, still caches an empty dictionary and is not looked up again.
            m_data.Add(categ, dict);

            var catNodeName = GetCategoryNodeName(categ);

            if (!string.IsNullOrEmpty(catNodeName))
            {
                // Selects data elements under MsgList/<node>, e.g. MsgList/Tables/data for
                // ClassOrProperty. An element is used only if it has non-empty text and a
                // non-empty id, and a repeated id keeps the last text.
                var dataNodes = m_xmlDoc.SelectNodes("./MsgList/" + catNodeName + "/data");

                if (dataNodes != null)
                {
                    foreach (XmlNode n in dataNodes)
                    {
                        if (n != null && !string.IsNullOrEmpty(n.InnerText) && n.Attributes != null)
                        {
                            var idAttr = (XmlAttribute) n.Attributes.GetNamedItem("id");
                            if (idAttr != null && !string.IsNullOrEmpty(idAttr.Value))
                            {
                                if (dict.ContainsKey(idAttr.Value))
                                {
                                    dict[idAttr.Value] = n.InnerText;
                                }
                                else
                                {
                                    dict.Add(idAttr.Value, n.InnerText);
                                }
                            }
                        }
                    }
                }

                if (m_stdType != StandardType.None)
                {
                    XmlNode overrideNode = null;
                    // Every Override is scanned, and the last one whose standard attribute matches
                    // the enum name, ignoring case, is the one applied.
                    dataNodes = m_xmlDoc.SelectNodes("./MsgList/Overrides/Override");

                    if (dataNodes != null)
                    {
                        foreach (XmlNode n in dataNodes)
                        {
                            if (n.Attributes != null)
                            {
                                var stdAttr = (XmlAttribute)n.Attributes.GetNamedItem("standard");
                                if (stdAttr != null && !string.IsNullOrEmpty(stdAttr.Value))
                                {
                                    if (m_stdType.ToString().Equals(stdAttr.Value, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        overrideNode = n;
                                    }
                                }
                            }
                        }
                    }

                    if (overrideNode != null)
                    {
                        // Override entries go into the same dictionary, so an id present in both
                        // places takes the override text and new ids are added.
                        dataNodes = overrideNode.SelectNodes("./" + catNodeName + "/data");

                        if (dataNodes != null)
                        {
                            foreach (XmlNode n in dataNodes)
                            {
                                if (n != null && !string.IsNullOrEmpty(n.InnerText) && n.Attributes != null)
                                {
                                    var idAttr = (XmlAttribute)n.Attributes.GetNamedItem("id");
                                    if (idAttr != null && !string.IsNullOrEmpty(idAttr.Value))
                                    {
                                        if (dict.ContainsKey(idAttr.Value))
                                        {
                                            dict[idAttr.Value] = n.InnerText;
                                        }
                                        else
                                        {
                                            dict.Add(idAttr.Value, n.InnerText);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private static string GetCategoryPrefix(Category categ)
        {// see Help (V12.8): USERDATA - Table of Data Categories
            // ClassOrProperty and P3DClassOrProperty share the $$dn- prefix; they stay separate
            // because they read different nodes (Tables and Tables3d) and are cached under
            // different categories.
            switch (categ)
            {
                case Category.ClassOrProperty:
                    return "$$dn-";    // Class definitions (attribute column names)
                case Category.Report:
                    return "$$preports-";    // Definition tables for project reports
                case Category.DrawingProperty:
                    return "$$dwg-";    // Drawing properties
                case Category.ProjectProperty:
                    return "$$pprops-";    // Project properties
                case Category.ProjectCategory:
                    return "$$pdetails-";    // Project details
                case Category.P3DClassOrProperty:
                    return "$$dn-";    // Plant 3D class names and properties
                default:
                    return string.Empty;
            }
        }

        private static string GetCategoryNodeName(Category categ)
        {// see Help (V12.8): USERDATA - Table of Data Categories
            switch (categ)
            {
                case Category.ClassOrProperty:
                    return "Tables";    // Class: class definition catalog; Property:  List       
                case Category.Report:
                    return "PnPProjectReports";    // Table:  project-specific reports (not supported)
                case Category.ProjectProperty:
                    return "PnPProjectProperties";    // Table:  project-specific properties (not supported)
                case Category.ProjectCategory:
                    return "PnPProjectDetails";    // Table:  project details catalog (not supported)
                case Category.DrawingProperty:
                    return "PnPDrawings";    // Table:  information for DWG-file designations
                case Category.P3DClassOrProperty:
                    return "Tables3d";    // Class: Plant 3D class definition catalog
                // Unlisted categories yield no node name, so LoadCategory caches them as empty.
                default:
                    return null;
            }
        }
    }
}
