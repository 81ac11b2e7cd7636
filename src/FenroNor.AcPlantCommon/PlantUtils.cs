using System;
using System.Text.RegularExpressions;

namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// Reads the names that Project.xml gives to project parts and standards.
    /// </summary>
    public static class PlantUtils
    {
        /// <summary>
        /// The part type named by a project part's name (PnId, Piping, Iso, Ortho, Misc, case ignored); <see cref="ProjectPartType.Unknown"/> otherwise.
        /// </summary>
        public static ProjectPartType GetPartTypeFromName(string partName)
        {
            // Numeric names pass when defined ("1" gives Piping), as do the aliases P3d and
            // Plant3D.
            return !string.IsNullOrWhiteSpace(partName) && Enum.TryParse(partName.Trim(), true, out ProjectPartType type)
                                                       && Enum.IsDefined(typeof(ProjectPartType), type)
                ? type
                : ProjectPartType.Unknown;
        }

        /// <summary>
        /// The standard named by the text, its separators read as '_' (e.g. "ISA-S5A-1984" or "ISA_S5A_1984", case ignored);
        /// <see cref="StandardType.None"/> when empty or unknown.
        /// </summary>
        public static StandardType GetStandardTypeFromString(string standard)
        {
            // Each run of other characters becomes one '_': "IEC 60534-8-3" gives IEC_60534_8_3. A
            // leading or trailing separator leaves a '_' there, so no name matches.
            var name = standard == null ? null : Regex.Replace(standard.Trim(), @"[^A-Za-z0-9]+", "_");
            return !string.IsNullOrEmpty(name) && Enum.TryParse(name, true, out StandardType type)
                                                        && Enum.IsDefined(typeof(StandardType), type)
                ? type
                : StandardType.None;
        }
    }
}
