using System.Collections.ObjectModel;

namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// The top drawings and folders of a project part.
    /// </summary>
    public class DrawingsAndFoldersProjectItem : ProjectItem
    {
        /// <summary>
        /// The child list is kept as passed, not copied; it may hold drawings and folders.
        /// </summary>
        public DrawingsAndFoldersProjectItem(IProjectPart projectPart, Collection<ProjectItem> childItems)
        {
            ProjectPart = projectPart;
            ChildItems = childItems;
        }

        public IProjectPart ProjectPart { get; }

        public Collection<ProjectItem> ChildItems { get; }
    }
}
