/*
 * Maps tag format names to their format strings and owning class names, loaded either from a tag
 * formats file through PIDTagFormats or from a project database table. TagFormat objects are built
 * on first request and cached inside the private TagFormatData entries, so repeated lookups return
 * the same instance. Names are keyed case-sensitively, while class lookups ignore case.
 */
using System;
using System.Collections.Generic;
using FenroNor.AcPlantCommon;
using FenroNor.AcPlantCommon.Tag;
using Autodesk.ProcessPower.DataObjects;
using log4net;

namespace FenroNor.AcPlant
{
    public class TagFormatsManager
    {
        private static ILog Log => PlantToolLogger.LogHelper.Log();
        private readonly Dictionary<string, TagFormatData> m_tagFormats = new Dictionary<string, TagFormatData>();

        /// <summary>
        /// c-tor
        /// </summary>
        internal TagFormatsManager(string pidTagFormatsFile, string projectPath)
        {
            // When the loaded list repeats a name, the first entry is kept and later ones are
            // skipped.
            foreach(var tf in PIDTagFormats.Instance.Load(pidTagFormatsFile, projectPath).TagFormats)
            {
                if (!m_tagFormats.ContainsKey(tf.Name))
                {
                    var tfd = new TagFormatData() { FormatString = tf.FormatString, ClassName = tf.ClassName };

                    if (m_tagFormats.ContainsKey(tf.Name))
                    {
                        m_tagFormats[tf.Name] = tfd;
                    }
                    else
                    {
                        m_tagFormats.Add(tf.Name, tfd);
                    }
                }
            }       
        }

        internal TagFormatsManager(PnPTable tagFormatTable)
        {
            // The table is used only if it has Name, Value and ClassName columns; otherwise the
            // manager stays empty.
            if (tagFormatTable != null && tagFormatTable.AllColumns.Contains("Name") &&
                tagFormatTable.AllColumns.Contains("Value") && tagFormatTable.AllColumns.Contains("ClassName"))
            {
                foreach (PnPRow row in tagFormatTable.Select())
                {
                    var nameObj = row["Name"];
                    var valObj = row["Value"];
                    var classNameObj = row["ClassName"];
                    if (nameObj != null && valObj != null && classNameObj != null)
                    {// there should be a unique name in database
                        var name = nameObj.ToString();
                        var val = valObj.ToString();
                        var className = classNameObj.ToString();

                        // Rows with a null or empty name, value or class name are skipped; a
                        // repeated name takes the later row.
                        if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(val) && !string.IsNullOrEmpty(className))
                        {
                            var tfd = new TagFormatData() { FormatString = val, ClassName = className };

                            if (m_tagFormats.ContainsKey(name))
                            {
                                m_tagFormats[name] = tfd;
                            }
                            else
                            {
                                m_tagFormats.Add(name, tfd);
                            }
                        }
                    }
                }
            }
        }

        public TagFormat GetTagFormat(string tagFormatName)
        {
            // A null name makes ContainsKey throw ArgumentNullException; an unknown name returns
            // null.
            if (m_tagFormats.ContainsKey(tagFormatName))
            {
                var tfd = m_tagFormats[tagFormatName];
                if (tfd.TagFormat == null)
                {
                    // Built once from the stored format string and reused on later calls.
                    tfd.TagFormat = new TagFormat(tagFormatName, tfd.FormatString);
                }
                return tfd.TagFormat;
            }
            return null;
        }

        public bool IsTagFormatDefined(string tagFormatName)
        {
            return m_tagFormats.ContainsKey(tagFormatName);
        }

        public TagFormat GetTagFormatByName(string tagFormatName)
        {
            return GetTagFormat(tagFormatName);
        }

        public List<string> GetTagFormatNamesForClass(string className)
        {
            var list = new List<string>();

            foreach (var kv in m_tagFormats)
            {
                // Class names are compared ignoring case, and the names come back in dictionary
                // enumeration order.
                if (string.Equals(kv.Value.ClassName, className, StringComparison.OrdinalIgnoreCase))
                {
                    list.Add(kv.Key);
                }
            }

            return list;
        }

        private class TagFormatData
        {
            /// <summary>
            /// Null until GetTagFormat first builds it.
            /// </summary>
            public TagFormat TagFormat;
            public string FormatString;
            public string ClassName;
        }
    }
}
