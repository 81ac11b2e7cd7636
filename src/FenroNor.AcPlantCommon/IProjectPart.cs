using System;

namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// A part of a Plant project (P&amp;ID, Piping, ...).
    /// </summary>
    public interface IProjectPart
    {
        /// <summary>
        /// Matches the text ClassTypeExtension.P3dName yields for the part's ClassType, e.g.
        /// "Piping".
        /// </summary>
        string Name { get; }

        ProjectPartType PartType { get; }

        string Description { get; }

        StandardType ProjectStandard { get; }

        /// <summary>The part's database.</summary>
        IDatabase Database { get; }

        /// <summary>The part's database file (.dcf or .dbl), resolved.</summary>
        string GetDatabaseFile();

        /// <summary>The type of a property of the object in that row.</summary>
        Type GetDataType(int rowId, string propertyName);
    }
}
