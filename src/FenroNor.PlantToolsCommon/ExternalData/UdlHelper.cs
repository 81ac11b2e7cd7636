using System;
using System.IO;
using System.Linq;

namespace FenroNor.PlantToolsCommon.ExternalData
{
    /// <summary>
    /// Reads the connection string of a Microsoft Data Link (.udl) file.
    /// </summary>
    public static class UdlHelper
    {
        private const string ConnectTimeoutKey = "Connect Timeout";

        /// <summary>
        /// The connection string of the .udl file: its first line that is not a section or a comment, with the path variables expanded.
        /// </summary>
        public static string ParseFile(string udlPath, PathVariables pathVariables)
        {
            var line = File.ReadAllLines(udlPath)
                .Select(l => l.Trim())
                .FirstOrDefault(l => l.Length > 0 && !l.StartsWith("[") && !l.StartsWith(";"));
            if (line == null)
                throw new InvalidDataException($"'{udlPath}' holds no connection string.");
            return pathVariables != null ? pathVariables.Expand(line) : line;
        }

        /// <summary>
        /// Adds a connect timeout to a SQL Server connection string that has none.
        /// </summary>
        public static string ApplySqlServerConnectTimeout(string connectionString, int seconds = 15)
        {
            if (string.IsNullOrEmpty(connectionString)
                || connectionString.IndexOf("SQLOLEDB", StringComparison.OrdinalIgnoreCase) < 0 && connectionString.IndexOf("MSOLEDBSQL", StringComparison.OrdinalIgnoreCase) < 0
                || connectionString.IndexOf(ConnectTimeoutKey, StringComparison.OrdinalIgnoreCase) >= 0)
                return connectionString;
            return connectionString.TrimEnd(';') + ";" + ConnectTimeoutKey + "=" + seconds;
        }
    }
}
