using System.IO;

namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// Formatting helpers.
    /// </summary>
    public static class FormatUtils
    {
        /// <summary>
        /// The number shown for a drawing that has none: its file name in brackets, "(name)"; null for no name.
        /// </summary>
        public static string FormatTempDrawingNumber(string drawingName)
        {
            if (string.IsNullOrWhiteSpace(drawingName))
                return null;
            // E.g. "C:\Dwg\P-101.dwg" gives "(P-101)"; a blank name returns null before Path is
            // called.
            return "(" + Path.GetFileNameWithoutExtension(drawingName) + ")";
        }
    }
}
