/*
 * Builds a FolderProjectItem from XML attributes or from a database row. The name and the plain,
 * relative and UNC directory names are stored exactly as read, without the path resolution that
 * file items get. Child items are added later by the caller.
 */
using System.Xml;
using Autodesk.ProcessPower.DataObjects;
using FenroNor.AcPlant.Database;
using FenroNor.AcPlantCommon;

namespace FenroNor.AcPlant.Project
{
    internal static class FolderProjectItemBuilder
    {
        private const string NameAttribute = "name";
        private const string DirectoryNameAttribute = "directoryName";
        private const string RelDirectoryNameAttribute = "relativeDirectoryName";
        private const string UncDirectoryNameAttribute = "uncDirectoryName";

        public static FolderProjectItem BuildItem(XmlNode node, ProjectPart_ projectPart)
        {
            string name = null;
            string directoryName = null;
            string relativeDirectoryName = null;
            string uncDirectoryName = null;

            // Attribute names are matched case-sensitively, and any attribute that is missing
            // leaves its value null.
            if (node.Attributes != null)
            {
                foreach (XmlAttribute attribute in node.Attributes)
                {
                    switch (attribute.Name)
                    {
                        case NameAttribute:
                            name = attribute.InnerText;
                            break;
                        case DirectoryNameAttribute:
                            directoryName = attribute.InnerText;
                            break;
                        case RelDirectoryNameAttribute:
                            relativeDirectoryName = attribute.InnerText;
                            break;
                        case UncDirectoryNameAttribute:
                            uncDirectoryName = attribute.InnerText;
                            break;
                    }
                }
            }

            return new FolderProjectItem(projectPart, name, directoryName, relativeDirectoryName, uncDirectoryName);
        }

        public static FolderProjectItem BuildItem(PnPRow row, ProjectPart_ projectPart)
        {
            // Folder rows reuse the drawing columns, so the folder name comes from "Dwg Name" and
            // its directory from "Path".
            string name = DatabaseUtils.GetPropertyValueAsString(row, "Dwg Name");
            string directoryName = DatabaseUtils.GetPropertyValueAsString(row, "Path");
            string relativeDirectoryName = DatabaseUtils.GetPropertyValueAsString(row, "PnPRelativePath");
            string uncDirectoryName = DatabaseUtils.GetPropertyValueAsString(row, "PnPUnc");

            return new FolderProjectItem(projectPart, name, directoryName, relativeDirectoryName, uncDirectoryName);
        }
    }
}
