namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// The kind of a plant object: placed in a drawing (PO), or not placed (NPO), graphical (GNPO) or not (NGNPO).
    /// The code names each kind under several spellings; the names of one kind stand for one value.
    /// </summary>
    public enum PlantObjectType
    {
        /// <summary>No type (an empty or unknown PT_ObjectType text).</summary>
        NONE = 0,
        /// <summary>
        /// Aliases share NONE's value, so Enum.ToString may give any of them; ToStringFromType
        /// gives the stored text.
        /// </summary>
        Unknown = NONE,
        Undefined = NONE,
        Null = NONE,

        /// <summary>The object's row is missing or unreadable.</summary>
        INVALID = -1,

        /// <summary>A placed object: a row of the project part's database.</summary>
        PO = 1,
        /// <summary>
        /// Aliases of PO; ToTypeFromString reads each of them, case ignored.
        /// </summary>
        Po = PO,
        PlantItem = PO,
        SmartObject = PO,
        IPlantObject = PO,
        PnP = PO,
        Dynamic = PO,
        Instrument = PO,

        /// <summary>A not-placed object whose graphical state is not told.</summary>
        NPO = 2,
        Npo = NPO,
        NotPlaced = NPO,
        NotPlacedObject = NPO,
        Static = NPO,

        /// <summary>A non-graphical not-placed object.</summary>
        NGNPO = 3,
        NgnPo = NGNPO,
        NotGraphical = NGNPO,
        NonGraphicalPlantObject = NGNPO,
        NonGraphicalNotPlacedObject = NGNPO,

        /// <summary>A graphical not-placed object.</summary>
        GNPO = 4,
        GnPo = GNPO,
        GraphicalNotPlaced = GNPO,
        GraphicalNonPlantObject = GNPO,
        GraphicalNotPlacedObject = GNPO,

        /// <summary>A graphical not-placed object shown by a figure placeholder.</summary>
        GraphicalFigurePlaceholder = 5,

        /// <summary>A graphical not-placed object shown by a symbol placeholder.</summary>
        GraphicalSymbolPlaceholder = 6,

        /// <summary>Legacy ACP relationships: an object of the database migrated into (negative row id).</summary>
        UiPnPDB = 7,

        /// <summary>Legacy ACP relationships: an object of the database migrated from.</summary>
        ACWindowsPnPDB = 8
    }
}
