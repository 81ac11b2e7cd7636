/*
 * Builds a DrawingFileProjectItem from either an XML node or a database row. The file fields come
 * first from FileProjectItemBuilder, and both overloads pass them through unchanged. On top of
 * those fields it adds an id, a title and a drawing title. The two sources derive the drawing
 * title differently.
 */
using System;
using System.IO;
using System.Xml;
using Autodesk.ProcessPower.DataObjects;
using FenroNor.AcPlant.Database;
using FenroNor.AcPlantCommon;
using log4net;
using FenroNor.PlantToolLogger;

namespace FenroNor.AcPlant.Project
{
    internal static class DrawingFileProjectItemBuilder
    {
        private static ILog Log
        {
            get
            {
                return LogHelper.Log();
            }
        }

        private const string IdAttribute = "id";
        /// <summary>
        /// The same "Title" text serves as the XML attribute name and as the database column name
        /// in the row overload.
        /// </summary>
        private const string TitleAttribute = "Title";

        public static DrawingFileProjectItem BuildItem(XmlNode node, string parentFilePath, ProjectPart_ projectPart)
        {
            // base
            FileProjectItem fileItem = FileProjectItemBuilder.BuildItem(node, parentFilePath, projectPart);

            string id = null;
            string title = null;

            if (node.Attributes != null)
            {
                foreach (XmlAttribute attribute in node.Attributes)
                {
                    switch (attribute.Name)
                    {
                        case IdAttribute:
                            id = attribute.InnerText;
                            break;
                        case TitleAttribute:
                            title = attribute.InnerText;
                            break;
                    }
                }
            }

            // The drawing title is taken from the resolved path, so a resolved name of
            // "C:\Proj\Dwg\P-101.dwg" gives "P-101".
            string dwgTitle = null;

            try
            {
                string temp = System.IO.Path.GetFileNameWithoutExtension(fileItem.ResolvedFileName);
                if (!string.IsNullOrEmpty(temp))
                {
                    dwgTitle = temp;
                }
            }
            catch (Exception ex)
            {
                // Any exception from reading the path is logged at debug level and swallowed,
                // which leaves the drawing title empty so the fallback below applies.
                Log.Debug("[Size] - caught away exception", ex);
            }

            // When no title could be taken from the path, for example because the resolved file
            // name is null, the Title attribute is used instead.
            if (string.IsNullOrEmpty(dwgTitle))
            {
                dwgTitle = title;
            }

            return new DrawingFileProjectItem(projectPart, fileItem.FileName, fileItem.RelativeFileName, fileItem.UncFileName, fileItem.ResolvedFileName, id, title, dwgTitle);
        }

        public static DrawingFileProjectItem BuildItem(PnPRow row, string parentFilePath, ProjectPart_ projectPart)
        {
            // base
            FileProjectItem fileItem = FileProjectItemBuilder.BuildItem(row, parentFilePath, projectPart);

            // The row overload reads the drawing title straight from the "Dwg Name" column, with
            // no path derivation and no fallback to the title.
            string id = DatabaseUtils.GetPropertyValueAsString(row, "PnPDrawingGuid");
            string title = DatabaseUtils.GetPropertyValueAsString(row, TitleAttribute);
            string dwgTitle = DatabaseUtils.GetPropertyValueAsString(row, "Dwg Name");

            return new DrawingFileProjectItem(projectPart, fileItem.FileName, fileItem.RelativeFileName, fileItem.UncFileName, fileItem.ResolvedFileName, id, title, dwgTitle);
        }
    }
}
