using System.Collections.Generic;
using FenroNor.AcPlantCommon.Enums;

namespace FenroNor.PlantToolsCommon.DataObjects
{
    /// <summary>
    /// The settings of an external extension link: which class's columns are filled from which external table, through
    /// which data source.
    /// </summary>
    public class ExtensionLinkInfo
    {
        public string Name { get; set; }

        /// <summary>The class whose table gets the extension columns.</summary>
        public string ClassName { get; set; }

        /// <summary>The kind of the class (the project part it belongs to).</summary>
        public ClassType ClassType { get; set; }

        /// <summary>The file that holds the link's column settings.</summary>
        public string InternalFileName { get; set; }

        /// <summary>The name of the XDb data source the link reads through.</summary>
        public string LinkHandlerName { get; set; }

        /// <summary>The .udl file of the external data source.</summary>
        public string DataSourceFileName { get; set; }

        public string DataSourceName { get; set; }

        public string DataSourceConnectionString { get; set; }

        public Dictionary<string, string> DataSourceParameters { get; set; } = new Dictionary<string, string>();

        public string ExternalTableName { get; set; }

        /// <summary>The extension columns: local column name to external column name.</summary>
        public Dictionary<string, string> ExtensionFields { get; set; } = new Dictionary<string, string>();

        /// <summary>The key columns that link a row to its external row: local column name to external column name.</summary>
        public Dictionary<string, string> LinkedFields { get; set; } = new Dictionary<string, string>();

        /// <summary>How each extension column is kept in sync, by local column name.</summary>
        public Dictionary<string, SyncMode> SyncModes { get; set; } = new Dictionary<string, SyncMode>();

        /// <summary>Values edited in the project are written back to the external table.</summary>
        public bool WriteBack { get; set; }
    }
}
