using System.Collections.Generic;

namespace FenroNor.PlantToolsCommon.Extensions
{
    /// <summary>
    /// Sequence helpers.
    /// </summary>
    public static class EnumerableExtension
    {
        /// <summary>The items in one text, separated by ", ".</summary>
        public static string MergeItems(this IEnumerable<string> items)
        {
            return string.Join(", ", items);
        }
    }
}
