/*
 * Builds a FileProjectItem from XML attributes or from database columns. It keeps the stored names
 * as they are and also computes an absolute resolved path. Both overloads hand their values to
 * ResolveFilePath, which resolves against the directory of the parent file.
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
    internal static class FileProjectItemBuilder
    {
        private static ILog Log
        {
            get
            {
                return LogHelper.Log();
            }
        }

        private const string FileNameAttribute = "fileName";
        private const string RelFileNameAttribute = "relativeFileName";
        private const string UncFileNameAttribute = "uncFileName";

        public static FileProjectItem BuildItem(XmlNode node, string parentFilePath, ProjectPart_ projectPart)
        {
            // For a parent file "C:\Proj\Project.xml" this gives "C:\Proj", the base for every
            // relative name below.
            string parentFileDirectory = Path.GetDirectoryName(parentFilePath);

            string fileName = null;
            string relativeFileName = null;
            string uncFileName = null;

            if (node.Attributes != null)
            {
                foreach (XmlAttribute attribute in node.Attributes)
                {
                    switch (attribute.Name)
                    {
                        case FileNameAttribute:
                            fileName = attribute.InnerText;
                            break;
                        case RelFileNameAttribute:
                            relativeFileName = attribute.InnerText;
                            break;
                        case UncFileNameAttribute:
                            uncFileName = attribute.InnerText;
                            break;
                    }
                }
            }

            string resolvedFileName = ResolveFilePath(fileName, relativeFileName, parentFileDirectory);

            return new FileProjectItem(projectPart, fileName, relativeFileName, uncFileName, resolvedFileName);
        }

        public static FileProjectItem BuildItem(PnPRow row, string parentFilePath, ProjectPart_ projectPart)
        {
            string parentFileDirectory = Path.GetDirectoryName(parentFilePath);

            string fileName = DatabaseUtils.GetPropertyValueAsString(row, "Path");
            string relativeFileName = DatabaseUtils.GetPropertyValueAsString(row, "PnPRelativePath");
            string uncFileName = DatabaseUtils.GetPropertyValueAsString(row, "PnPUnc");

            string resolvedFileName = ResolveFilePath(fileName, relativeFileName, parentFileDirectory);

            return new FileProjectItem(projectPart, fileName, relativeFileName, uncFileName, resolvedFileName);
        }

        /// <summary>
        /// A relative file name takes precedence over the file name. A result is only normalised to
        /// a full path when one was resolved; otherwise the method returns null.
        /// </summary>
        private static string ResolveFilePath(string fileName, string relativeFileName, string parentFileDirectory)
        {
            string resolvedFilePath = null;

            if (!string.IsNullOrEmpty(relativeFileName))
            {
                try
                {
                    // A rooted relative name produces no resolved path, so the result stays null.
                    if (!Path.IsPathRooted(relativeFileName))
                    {
                        string combinedPath = Path.Combine(parentFileDirectory, relativeFileName);
                        // A combined path without an extension is treated as a directory, and the
                        // file name is appended to it unless that name is already rooted. With
                        // base "C:\Proj", relative "Dwg\Area1" and file "A.dwg", the result is
                        // "C:\Proj\Dwg\Area1\A.dwg". A relative name of "Dwg\A.dwg" gives
                        // "C:\Proj\Dwg\A.dwg", and the file name is then ignored.
                        if (string.IsNullOrEmpty(Path.GetExtension(combinedPath)))
                        {
                            resolvedFilePath = Path.IsPathRooted(fileName) ? fileName : Path.Combine(combinedPath, fileName);
                        }
                        else
                        {
                            resolvedFilePath = combinedPath;
                        }
                    }
                }
                catch (ArgumentException ex)
                {
                    // Invalid path characters raise ArgumentException here, which is logged as a
                    // warning and leaves the result null.
                    Log.Warn("[GetValidFilePath] - Invalid characters in path " + relativeFileName + " or " + parentFileDirectory, ex);
                }
            }
            else
            {
                // Without a relative name, a rooted file name is used as it is; otherwise it is
                // combined with the parent directory.
                resolvedFilePath = Path.IsPathRooted(fileName) ? fileName : Path.Combine(parentFileDirectory, fileName);
            }

            if (!string.IsNullOrEmpty(resolvedFilePath))
            {
                // GetFullPath removes segments such as "..", so "C:\Proj\..\Shared\A.dwg" becomes
                // "C:\Shared\A.dwg".
                resolvedFilePath = Path.GetFullPath(resolvedFilePath);
            }
            return resolvedFilePath;
        }
    }
}
