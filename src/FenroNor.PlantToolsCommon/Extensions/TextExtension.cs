using System;

namespace FenroNor.PlantToolsCommon.Extensions
{
    /// <summary>
    /// Text helpers that .NET Framework lacks.
    /// </summary>
    public static class TextExtension
    {
        /// <summary>The text holds <paramref name="value"/>, compared the given way.</summary>
        public static bool Contains(this string text, string value, StringComparison comparisonType)
        {
            return text.IndexOf(value, comparisonType) >= 0;
        }
    }
}
