using System;

namespace FenroNor.PlantToolsCommon
{
    /// <summary>
    /// Small text helpers.
    /// </summary>
    public static class StringUtils
    {
        /// <summary>
        /// A column name without its table prefix: the part after the last dot ("A.B" gives "B").
        /// </summary>
        public static string GetUndecoratedColumnName(string columnName)
        {
            if (string.IsNullOrEmpty(columnName))
                return columnName;
            var index = columnName.LastIndexOf('.');
            // No dot gives the whole name; a trailing dot gives an empty name.
            return index < 0 ? columnName : columnName.Substring(index + 1);
        }

        /// <summary>
        /// Two guid texts name the same guid, whatever their format and case; texts that are no guids are compared ignoring case.
        /// </summary>
        public static bool AreGuidsEqual(string guid1, string guid2)
        {
            // Both texts must parse, so braced and unbraced forms of one guid are equal.
            if (Guid.TryParse(guid1, out var g1) && Guid.TryParse(guid2, out var g2))
                return g1 == g2;
            // When either text is no guid, the texts are compared as they are, apart from case.
            return string.Equals(guid1, guid2, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A debug log line that marks the start or the end of a step.
        /// </summary>
        public static string DebuStartEndMsg(string message, bool isStart)
        {
            return (isStart ? ">>> " : "<<< ") + message;
        }

        /// <summary>
        /// A debug log line inside a step.
        /// </summary>
        public static string DebuStartEndMsg(string message)
        {
            return "--- " + message;
        }
    }
}
