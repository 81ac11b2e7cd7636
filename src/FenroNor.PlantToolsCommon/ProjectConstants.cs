using System.Collections.Generic;

namespace FenroNor.PlantToolsCommon
{
    /// <summary>
    /// Constants of the project.
    /// </summary>
    public static class ProjectConstants
    {
        /// <summary>SQL words that cannot stand as a column name.</summary>
        public static IEnumerable<string> BasicSqlKeywords { get; } = new[]
        {
            "SELECT", "FROM", "WHERE", "AND", "OR", "NOT", "NULL", "IS", "IN", "LIKE", "BETWEEN", "AS", "ON", "JOIN",
            "ORDER", "GROUP", "BY", "HAVING", "DISTINCT", "UNION", "INSERT", "INTO", "VALUES", "UPDATE", "SET",
            "DELETE", "CREATE", "ALTER", "DROP", "TABLE", "INDEX", "VIEW", "PRIMARY", "KEY", "TOP", "LIMIT"
        };
    }
}
