using System;
using System.Globalization;

namespace FenroNor.AcPlant
{
    public partial class Utils
    {
        /// <summary>
        /// Compares two cell or property values; null and DBNull are equal, other values by value or by their invariant text.
        /// </summary>
        public static bool AreEqual(object value1, object value2)
        {
            // null and DBNull count as the same missing value.
            bool isNull1 = value1 == null || value1 == DBNull.Value;
            bool isNull2 = value2 == null || value2 == DBNull.Value;
            if (isNull1 || isNull2)
                return isNull1 == isNull2;
            // The text fallback matches values of different types. For example, int 5 and long 5
            // both give "5", and double 1.0 and string "1" both give "1".
            return value1.Equals(value2)
                   || string.Equals(Convert.ToString(value1, CultureInfo.InvariantCulture), Convert.ToString(value2, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Compares a class property value with an external value, both as text, as numbers when the property's type is numeric.
        /// Null and empty are equal.
        /// </summary>
        public static bool AreEqual(string value1, string value2, Type type)
        {
            if (string.IsNullOrEmpty(value1) || string.IsNullOrEmpty(value2))
                return string.IsNullOrEmpty(value1) && string.IsNullOrEmpty(value2);
            // Numbers are parsed in the current culture. Primitive types that fail to parse, such
            // as bool, fall back to text. For example, "1.50" equals "1.5" for a double property.
            if (type != null && type != typeof(string) && type.IsPrimitive
                && double.TryParse(value1, NumberStyles.Float, CultureInfo.CurrentCulture, out var number1)
                && double.TryParse(value2, NumberStyles.Float, CultureInfo.CurrentCulture, out var number2))
                return number1 == number2;
            // This is an ordinal, case-sensitive comparison.
            return string.Equals(value1, value2);
        }

        /// <summary>
        /// The text of an external value as the class property's type writes it (null for null and DBNull).
        /// </summary>
        public static string ExternalValueToString(object value, Type type)
        {
            if (value == null || value == DBNull.Value)
                return null;
            if (type != null && type != value.GetType())
            {
                try
                {
                    // Conversion uses the current culture and may round. For example, double 3.7
                    // becomes "4" for an int property. On failure the value's own ToString is
                    // used.
                    return Convert.ChangeType(value, type, CultureInfo.CurrentCulture).ToString();
                }
                catch (Exception)
                {
                }
            }
            return value.ToString();
        }
    }
}
