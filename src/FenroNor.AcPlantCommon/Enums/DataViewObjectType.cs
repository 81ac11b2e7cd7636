using System;

namespace FenroNor.AcPlantCommon.Enums
{
    /// <summary>
    /// The kinds of plant objects a data view shows, as flags. The code names each kind under several spellings;
    /// the names of one kind stand for one value.
    /// </summary>
    [Flags]
    public enum DataViewObjectType
    {
        /// <summary>Placed objects.</summary>
        IPlantObjectType = 1,
        Po = IPlantObjectType,

        /// <summary>Non-graphical not-placed objects.</summary>
        NonGraphicalPlantObjectType = 2,
        NgnPo = NonGraphicalPlantObjectType,
        NonGraphicalNotPlacedObjects = NonGraphicalPlantObjectType,

        /// <summary>Graphical not-placed objects.</summary>
        GraphicalNonPlantObjectType = 4,
        GnPo = GraphicalNonPlantObjectType,

        /// <summary>
        /// Equals 1 | 2 | 4 = 7. Since aliases share a value, ToString may return any of a kind's
        /// names, so compare values, not names.
        /// </summary>
        AnyPlantObjectType = IPlantObjectType | NonGraphicalPlantObjectType | GraphicalNonPlantObjectType
    }
}
