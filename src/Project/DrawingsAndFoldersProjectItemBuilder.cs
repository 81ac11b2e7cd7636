/*
 * Builds the drawings-and-folders tree of a project part from one of two sources. The XML source
 * is walked recursively, with each Folder element filled by ExploreFolder. The database table is
 * flat, so it takes two passes. First every row becomes an item tagged with its own guid and its
 * parent guid. Then each item is attached under the folder whose guid matches its parent guid. The
 * top-level items are wrapped in a DrawingsAndFoldersProjectItem.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using Autodesk.ProcessPower.DataObjects;
using FenroNor.AcPlant.Database;
using FenroNor.AcPlantCommon;
using FenroNor.PlantToolsCommon;

namespace FenroNor.AcPlant.Project
{
    internal static class DrawingsAndFoldersProjectItemBuilder
    {
        /// <summary>
        /// Holds an item together with its own guid and its parent's guid while the flat table is
        /// linked. The constructor also writes the guid onto the item itself.
        /// </summary>
        private class ProjectItemGuidInfo
        {
            public ProjectItemGuidInfo(ProjectItem item, string guid, string parentGuid)
            {
                this.Item = item;
                this.Guid = guid;
                this.ParentGuid = parentGuid;
                this.Item.Guid = guid;
            }

            internal ProjectItem Item { get; private set; }

            internal string Guid { get; private set; }

            internal string ParentGuid { get; private set; }
        }

        private const string FileNodeName = "File";
        private const string FolderNodeName = "Folder";

        public static DrawingsAndFoldersProjectItem BuildItem(XmlNode node, string parentFilePath, ProjectPart_ projectPart)
        {
            Collection<ProjectItem> drawingsAndFolders = new Collection<ProjectItem>();

            // Only direct children whose names are exactly "File" or "Folder" become items; text,
            // comments and other elements are skipped.
            foreach (XmlNode childNode in node.ChildNodes)
            {
                if (childNode.Name == FileNodeName)
                {
                    var drawingFileItem = DrawingFileProjectItemBuilder.BuildItem(childNode, parentFilePath, projectPart);
                    drawingsAndFolders.Add(drawingFileItem);
                }
                else if (childNode.Name == FolderNodeName)
                {
                    var folderItem = FolderProjectItemBuilder.BuildItem(childNode, projectPart);
                    drawingsAndFolders.Add(folderItem);

                    // The folder is added to the list first and then filled recursively from its
                    // own child nodes.
                    ExploreFolder(folderItem, childNode, parentFilePath, projectPart);
                }
            }

            return new DrawingsAndFoldersProjectItem(projectPart, drawingsAndFolders);
        }

        public static DrawingsAndFoldersProjectItem BuildItem(PnPTable drawingsTable, string parentFilePath, ProjectPart_ projectPart)
        {
            Collection<ProjectItem> folders = new Collection<ProjectItem>();
            List<ProjectItemGuidInfo> drawingsAndFolders = new List<ProjectItemGuidInfo>();
            // First pass: a row becomes an item only when its PnPType is "DWG" or "FOLDER",
            // compared case-insensitively; rows of any other type are ignored.
            foreach (PnPRow row in drawingsTable.Select())
            {
                string type = DatabaseUtils.GetPropertyValueAsString(row, "PnPType");
                string guid = DatabaseUtils.GetPropertyValueAsString(row, "PnPDrawingGuid");
                string parentGuid = DatabaseUtils.GetPropertyValueAsString(row, "PnPParentGuid");

                if (string.Compare(type, "DWG", StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    var drawingFileItem = DrawingFileProjectItemBuilder.BuildItem(row, parentFilePath, projectPart);
                    drawingsAndFolders.Add(new ProjectItemGuidInfo(drawingFileItem, guid, parentGuid));
                }
                else if (string.Compare(type, "FOLDER", StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    var folderItem = FolderProjectItemBuilder.BuildItem(row, projectPart);
                    drawingsAndFolders.Add(new ProjectItemGuidInfo(folderItem, guid, parentGuid));
                }
            }

            // Second pass: every item already exists at this point, so a child is linked correctly
            // whether its parent row comes before or after it. Items with no parent guid become
            // roots. Any other item appears only inside the folders whose guid matches its parent
            // guid, and it is dropped from the result if none match. Children keep the table's row
            // order.
            foreach (ProjectItemGuidInfo projectItemGuidInfo in drawingsAndFolders)
            {
                if (string.IsNullOrEmpty(projectItemGuidInfo.ParentGuid))
                {
                    folders.Add(projectItemGuidInfo.Item);
                }
                else
                {
                    foreach (ProjectItemGuidInfo tmp in drawingsAndFolders)
                    {
                        // Only folders can act as parents, so a drawing whose guid matches is
                        // never used. The whole list is scanned for each child, so an item is
                        // added to every folder that shares the parent guid.
                        if (tmp.Item is FolderProjectItem && StringUtils.AreGuidsEqual(projectItemGuidInfo.ParentGuid, tmp.Guid))
                        {
                            ((FolderProjectItem)tmp.Item).AddProjectItem(projectItemGuidInfo.Item);
                        }
                    }
                }
            }

            return new DrawingsAndFoldersProjectItem(projectPart, folders);
        }

        /// <summary>
        /// Recursion depth follows the nesting of Folder elements in the XML.
        /// </summary>
        private static void ExploreFolder(FolderProjectItem parentItem, XmlNode node, string parentFilePath, ProjectPart_ projectPart)
        {
            if (parentItem == null)
            {
                throw new ArgumentNullException("parentItem");
            }
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }

            // A node that is not a Folder element adds nothing to the parent item.
            if (node.Name != FolderNodeName)
            {
                return;
            }

            foreach (XmlNode childNode in node.ChildNodes)
            {
                if (childNode.Name == FileNodeName)
                {
                    var drawingFileItem = DrawingFileProjectItemBuilder.BuildItem(childNode, parentFilePath, projectPart);
                    parentItem.AddProjectItem(drawingFileItem);
                }
                else if (childNode.Name == FolderNodeName)
                {
                    var folderItem = FolderProjectItemBuilder.BuildItem(childNode, projectPart);
                    parentItem.AddProjectItem(folderItem);

                    ExploreFolder(folderItem, childNode, parentFilePath, projectPart);
                }
            }
        }
    }
}
