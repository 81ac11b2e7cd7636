using System;

namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// The text of a <see cref="PlantObjectType"/> as stored in the PT_ObjectType column, and back.
    /// </summary>
    public static class PlantObjectTypeExtension
    {
        /// <summary>
        /// The type named by the text (any of its spellings, case ignored); <see cref="PlantObjectType.NONE"/> for an empty or unknown text.
        /// </summary>
        public static PlantObjectType ToTypeFromString(this string text)
        {
            // Null, empty and blank texts all give NONE.
            if (string.IsNullOrWhiteSpace(text))
                return PlantObjectType.NONE;
            // Numeric text passes when it names a value: "2" gives NPO, while "9" gives NONE.
            return Enum.TryParse(text.Trim(), true, out PlantObjectType type) && Enum.IsDefined(typeof(PlantObjectType), type)
                ? type
                : PlantObjectType.NONE;
        }

        /// <summary>
        /// The text stored for the type: one name for all the spellings of a value.
        /// </summary>
        public static string ToStringFromType(this PlantObjectType type)
        {
            switch (type)
            {
                // NONE and its aliases are stored as empty text, which ToTypeFromString reads back
                // as NONE.
                case PlantObjectType.NONE: return string.Empty;
                case PlantObjectType.INVALID: return nameof(PlantObjectType.INVALID);
                case PlantObjectType.PO: return nameof(PlantObjectType.PO);
                case PlantObjectType.NPO: return nameof(PlantObjectType.NPO);
                case PlantObjectType.NGNPO: return nameof(PlantObjectType.NGNPO);
                case PlantObjectType.GNPO: return nameof(PlantObjectType.GNPO);
                case PlantObjectType.GraphicalFigurePlaceholder: return nameof(PlantObjectType.GraphicalFigurePlaceholder);
                case PlantObjectType.GraphicalSymbolPlaceholder: return nameof(PlantObjectType.GraphicalSymbolPlaceholder);
                case PlantObjectType.UiPnPDB: return nameof(PlantObjectType.UiPnPDB);
                case PlantObjectType.ACWindowsPnPDB: return nameof(PlantObjectType.ACWindowsPnPDB);
                // A value outside the enum is written as its number, which ToTypeFromString reads
                // back as NONE.
                default: return ((int)type).ToString();
            }
        }
    }
}
