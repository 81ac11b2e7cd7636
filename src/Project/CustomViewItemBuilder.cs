/*
 * Turns one XML node into a CustomViewItem. It first reads the node's name, scope and id
 * attributes and ignores any other attribute. It then converts each ProjectDataViewLevel element
 * under the node's Levels child into a Level through BuildLevel, keeping document order. The
 * project part is passed through unchanged.
 */
using System.Collections.ObjectModel;
using System.Xml;
using Autodesk.ProcessPower.DataObjects;
using FenroNor.AcPlantCommon;

namespace FenroNor.AcPlant.Project
{
    internal static class CustomViewItemBuilder
    {
        private const string NameAttribute = "name";
        private const string ScopeAttribute = "scope";
        private const string IdAttribute = "id";
        private const string ObjectAttribute = "object";
        private const string PropertyAttribute = "property";
        private const string ProjectDataViewLevelXPath = "./Levels/ProjectDataViewLevel";

        public static CustomViewItem BuildItem(XmlNode node, ProjectPart_ projectPart)
        {
            string name = null;
            bool isDrawingScope = false;
            string id = null;

            if (node.Attributes != null)
            {
                foreach (XmlAttribute attribute in node.Attributes)
                {
                    switch (attribute.Name)
                    {
                        case NameAttribute:
                            name = attribute.InnerText;
                            break;
                        case ScopeAttribute:
                            // Only the exact, case-sensitive text "Drawing" sets drawing scope, so
                            // "drawing" or a missing scope attribute both leave it false.
                            isDrawingScope = attribute.InnerText == "Drawing";
                            break;
                        case IdAttribute:
                            id = attribute.InnerText;
                            break;
                    }
                }
            }

            Collection<CustomViewItem.Level> levels = new Collection<CustomViewItem.Level>();

            // The XPath is relative to this node, so only levels under its own Levels child are
            // read; with no matches the item is still built with an empty level collection.
            XmlNodeList levelNodes = node.SelectNodes(ProjectDataViewLevelXPath);
            if (levelNodes != null && levelNodes.Count > 0)
            {
                foreach (XmlNode levelNode in levelNodes)
                {
                    CustomViewItem.Level level = BuildLevel(levelNode);
                    // BuildLevel returns null for a node without attributes, and such levels are
                    // left out rather than added as empty entries.
                    if (level != null)
                    {
                        levels.Add(level);
                    }
                }
            }

            return new CustomViewItem(projectPart, name, isDrawingScope, id, levels);
        }
        private static CustomViewItem.Level BuildLevel(XmlNode node)
        {
            if (node == null || node.Attributes == null)
            {
                return null;
            }

            string objectProperty = null;
            string dataFieldId = null;

            foreach (XmlAttribute attribute in node.Attributes)
            {
                switch (attribute.Name)
                {
                    case ObjectAttribute:
                        objectProperty = attribute.InnerText;
                        break;
                    case PropertyAttribute:
                        dataFieldId = attribute.InnerText;
                        break;
                }
            }
            // Missing object or property attributes still give a Level, with null in the matching
            // field.
            return new CustomViewItem.Level(objectProperty, dataFieldId);
        }
    }
}
