using System;
using System.Globalization;

namespace FenroNor.PlantToolsCommon
{
    /// <summary>
    /// Compares property values.
    /// </summary>
    public static class ValueComparer
    {
        /// <summary>
        /// The two values are the same property value: both empty (null or DBNull), equal, or equal as invariant text
        /// (a cached text against a typed database value).
        /// </summary>
        public static bool AreValuesEqual(object value1, object value2)
        {
            var empty1 = value1 == null || value1 is DBNull;
            var empty2 = value2 == null || value2 is DBNull;
            // Null and DBNull count as the same empty value.
            if (empty1 || empty2)
                return empty1 && empty2;
            // The text test catches values of different types, e.g. the double 1.5 and the text
            // "1.5", or int 5 and long 5.
            return value1.Equals(value2)
                   || string.Equals(Convert.ToString(value1, CultureInfo.InvariantCulture), Convert.ToString(value2, CultureInfo.InvariantCulture), StringComparison.Ordinal);
        }
    }
}
