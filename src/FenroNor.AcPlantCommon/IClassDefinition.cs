using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// A class of a project part's schema (a table of its database), in the class tree.
    /// </summary>
    public interface IClassDefinition
    {
        /// <summary>The class's (table's) name.</summary>
        string Name { get; }

        /// <summary>
        /// LocalizedDisplayName is for showing only; use Name to find tables, properties or derived
        /// classes.
        /// </summary>
        string LocalizedDisplayName { get; }

        IClassDefinition BaseClass { get; }

        bool IsAbstract { get; }

        string GraphicalStyleName { get; }

        string TagFormatName { get; }

        /// <summary>The class's own properties.</summary>
        ReadOnlyCollection<IClassPropertyDefinition> Properties { get; }

        /// <summary>The class's own, inherited and extension properties.</summary>
        ReadOnlyCollection<IClassPropertyDefinition> AllProperties { get; }

        StringCollection AllPropertiesNames { get; }

        /// <summary>The key that sorts the class by its place in the tree.</summary>
        string SortKey { get; }

        /// <summary>The class is hidden in the UI because a derived class stands for it.</summary>
        bool IsBaseHidden { get; }

        /// <summary>A class above this one is hidden.</summary>
        bool IsChildHidden { get; }

        ReadOnlyCollection<IClassDefinition> GetDerivedClasses();

        IClassDefinition GetDerivedClassDefinition(string className);

        /// <summary>
        /// GetProperty and HasProperty take the property's name, not its display name.
        /// </summary>
        IClassPropertyDefinition GetProperty(string name);

        bool HasProperty(string propertyName, bool addMissing = false);

        /// <summary>The names of the classes from the root down to this one.</summary>
        StringCollection GetClassPath();

        /// <summary>
        /// Both HasBaseClass and IsKindOf take class names, and IsKindOf is also true for the named
        /// class itself.
        /// </summary>
        bool HasBaseClass(string className);

        /// <summary>The class is the named class or derives from it.</summary>
        bool IsKindOf(string className);
    }
}
