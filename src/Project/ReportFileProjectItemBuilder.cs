/*
 * Builds a ReportFileProjectItem from an XML node. It takes the file fields from
 * FileProjectItemBuilder and adds a report name and a system flag read from the node's own
 * attributes.
 */
using System.Xml;
using Autodesk.ProcessPower.DataObjects;
using FenroNor.AcPlant.Database;
using FenroNor.AcPlantCommon;
using log4net;
using FenroNor.PlantToolLogger;

namespace FenroNor.AcPlant.Project
{
    internal static class ReportFileProjectItemBuilder
    {
        private const string NameAttribute = "name";
        private const string IsSystemAttribute = "isSystem";

        public static ReportFileProjectItem BuildItem(XmlNode node, string parentFilePath, ProjectPart_ projectPart)
        {
            // base
            FileProjectItem fileItem = FileProjectItemBuilder.BuildItem(node, parentFilePath, projectPart);

            string name = null;
            bool isSystem = false;

            if (node.Attributes != null)
            {
                foreach (XmlAttribute attribute in node.Attributes)
                {
                    switch (attribute.Name)
                    {
                        case NameAttribute:
                            name = attribute.InnerText;
                            break;
                        case IsSystemAttribute:
                            // The flag compares the text with "True" ignoring case, so "true" or
                            // "TRUE" give true, while "1", "yes" or a missing attribute give
                            // false.
                            isSystem = string.Compare(attribute.InnerText, bool.TrueString, true) == 0;
                            break;
                    }
                }
            }

            return new ReportFileProjectItem(projectPart, fileItem.FileName, fileItem.RelativeFileName, fileItem.UncFileName, fileItem.ResolvedFileName, name, isSystem);
        }
    }
}
