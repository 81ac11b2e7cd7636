/*
 * Holds one folder of a project part's drawing tree: the folder's path in three forms, plus a
 * child list that starts empty and grows only through AddProjectItem, so nested folders and
 * drawings build a tree.
 */
using System.Collections.ObjectModel;

namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// A folder of a project part's drawings, and the drawings and folders in it.
    /// </summary>
    public class FolderProjectItem : ProjectItem
    {
        public FolderProjectItem(IProjectPart projectPart, string name, string directoryName, string relativeDirectoryName, string uncDirectoryName)
        {
            ProjectPart = projectPart;
            Name = name;
            DirectoryName = directoryName;
            RelativeDirectoryName = relativeDirectoryName;
            UncDirectoryName = uncDirectoryName;
        }

        public IProjectPart ProjectPart { get; }

        public string Name { get; }

        public string DirectoryName { get; }

        public string RelativeDirectoryName { get; }

        public string UncDirectoryName { get; }

        /// <summary>
        /// Created empty with each folder; AddProjectItem appends in call order and keeps
        /// duplicates.
        /// </summary>
        public Collection<ProjectItem> ChildItems { get; } = new Collection<ProjectItem>();

        public void AddProjectItem(ProjectItem item)
        {
            ChildItems.Add(item);
        }
    }
}
