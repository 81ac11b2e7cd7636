using System.Collections.ObjectModel;

namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// A custom grouping view of a project part: its name and scope, and the levels it groups the objects by.
    /// </summary>
    public class CustomViewItem : ProjectItem
    {
        /// <summary>
        /// A level of the view: the objects of a class grouped by one of its properties.
        /// </summary>
        public class Level
        {
            /// <summary>
            /// Names are stored as given; Level overrides no equality, so two levels with the same
            /// names are still different objects.
            /// </summary>
            public Level(string objectName, string property)
            {
                ObjectName = objectName;
                Property = property;
            }

            /// <summary>The class whose objects the level shows.</summary>
            public string ObjectName { get; }

            /// <summary>The property the level groups the objects by.</summary>
            public string Property { get; }
        }

        /// <summary>
        /// The levels collection is stored, not copied, so later changes by the caller show in
        /// Levels.
        /// </summary>
        public CustomViewItem(IProjectPart projectPart, string name, bool isDrawingScope, string id, Collection<Level> levels)
        {
            ProjectPart = projectPart;
            Name = name;
            IsDrawingScope = isDrawingScope;
            Id = id;
            Levels = levels;
        }

        public IProjectPart ProjectPart { get; }

        public string Name { get; }

        /// <summary>The view covers the objects of one drawing (else the whole project part).</summary>
        public bool IsDrawingScope { get; }

        public string Id { get; }

        public Collection<Level> Levels { get; }
    }
}
