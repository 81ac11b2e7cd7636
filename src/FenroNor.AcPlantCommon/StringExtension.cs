using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// Text helpers.
    /// </summary>
    public static class StringExtension
    {
        private const double MillimetresPerInch = 25.4;

        // A size: a number (with an optional fraction, "1 1/2" or "3/4") and an optional unit (" or in, mm).
        private static readonly Regex SizeRegex = new Regex(
            @"^\s*(?:(?<whole>\d+(?:[.,]\d+)?)(?:\s+(?<num>\d+)/(?<den>\d+))?|(?<num>\d+)/(?<den>\d+))\s*(?<unit>""|in|inch|mm)?\s*$",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// The size in millimetres of a Size text given in millimetres ("100", "100 mm") or inches ("4\"", "1 1/2\"",
        /// "3/4 in"); null for an empty or unreadable text.
        /// </summary>
        public static double? TryGetMmOrInchValue(this string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            var match = SizeRegex.Match(text);
            if (!match.Success)
                return null;

            // E.g. "1 1/2\"" gives 1 + 1/2 = 1.5 inches, returned as 38.1 mm.
            double value = 0;
            if (match.Groups["whole"].Success)
                value = double.Parse(match.Groups["whole"].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
            if (match.Groups["num"].Success)
            {
                var denominator = double.Parse(match.Groups["den"].Value, CultureInfo.InvariantCulture);
                // A zero denominator, as in "1/0", gives null instead of infinity.
                if (denominator == 0)
                    return null;
                value += double.Parse(match.Groups["num"].Value, CultureInfo.InvariantCulture) / denominator;
            }

            var unit = match.Groups["unit"].Value;
            // No unit means millimetres; "in" and "inch" both start with "in".
            var isInch = unit == "\"" || unit.StartsWith("in", StringComparison.OrdinalIgnoreCase);
            return isInch ? value * MillimetresPerInch : value;
        }
    }
}
