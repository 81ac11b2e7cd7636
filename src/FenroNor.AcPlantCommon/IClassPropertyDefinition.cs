using System;

namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// A property (column) of a class of the schema.
    /// </summary>
    public interface IClassPropertyDefinition
    {
        /// <summary>
        /// Name is the column's name; DisplayName is only for showing.
        /// </summary>
        string Name { get; }

        string DisplayName { get; }

        Type DataType { get; }

        /// <summary>The class the property belongs to.</summary>
        IClassDefinition ClassDefinition { get; }

        /// <summary>The property is defined by a base class.</summary>
        bool IsInherited { get; }
    }
}
