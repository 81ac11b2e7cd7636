// Stand-in for the host, AutoCAD Plant 3D: external data references (XDb) of a Plant database, read from SQLite data sources; kept for the open database.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;

namespace Autodesk.ProcessPower.DataObjects
{
    public enum PnPXDbValidationResult
    {
        VALIDATESUCCESS,
        NeedsColumnMap,
        TableNotFound,
        COLUMNMAP_ENCODING,
        COLUMNMAP_REFERENCING_MISMATCH,
        COLUMNMAP_REFERENCED_MISMATCH,
        CantConnectToDataSource,
        UnmappedForeignKey,
        ReferencingKeyMismatch,
        ReferencingTableMissing,
        ReferenceAlreadyExists,
        EditColumnMapCells,
        DuplicateColumnMapItems
    }

    public class PnPXDbConnectionParameter
    {
        public PnPXDbConnectionParameter(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public string Value { get; set; }
    }

    public class PnPXDbConnectionParameters : List<PnPXDbConnectionParameter>
    {
    }

    /// <summary>An external data source: a SQLite database named by its connection string ("Data Source=file") or parameters.</summary>
    public class PnPXDbDatasource : IDisposable
    {
        private SQLiteConnection _connection;

        public PnPXDbDatasource(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public string ConnectionString { get; set; }

        public PnPXDbConnectionParameters Parameters { get; } = new PnPXDbConnectionParameters();

        public bool IsConnected => _connection != null;

        internal SQLiteConnection Connection => _connection;

        /// <summary>Opens the data source; stays unconnected when its file is missing.</summary>
        public void Connect(string user, string password)
        {
            if (_connection != null)
                return;
            var builder = new DbConnectionStringBuilder { ConnectionString = ConnectionString ?? string.Empty };
            var file = builder.ContainsKey("Data Source") ? Convert.ToString(builder["Data Source"]) : Parameters.FirstOrDefault(p => string.Equals(p.Name, "Data Source", StringComparison.OrdinalIgnoreCase))?.Value;
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                return;
            var connection = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = file, Version = 3, FailIfMissing = true }.ToString());
            connection.Open();
            _connection = connection;
        }

        public void Dispose()
        {
            _connection?.Dispose();
            _connection = null;
        }
    }

    public class PnPXDbDatasources : IEnumerable<PnPXDbDatasource>
    {
        private readonly List<PnPXDbDatasource> _items = new List<PnPXDbDatasource>();

        public PnPXDbDatasource this[string name] => _items.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));

        public bool Contains(string name) => this[name] != null;

        public void Add(PnPXDbDatasource datasource) => _items.Add(datasource);

        public bool Remove(PnPXDbDatasource datasource) => _items.Remove(datasource);

        public bool Remove(string name) => _items.Remove(this[name]);

        public IEnumerator<PnPXDbDatasource> GetEnumerator() => _items.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PnPXDbColumnMapEntry : IEquatable<PnPXDbColumnMapEntry>
    {
        public PnPXDbColumnMapEntry(string localColumn, string externalColumn)
        {
            LocalColumn = localColumn;
            ExternalColumn = externalColumn;
        }

        public string LocalColumn { get; }

        public string ExternalColumn { get; }

        public bool Equals(PnPXDbColumnMapEntry other) => other != null && LocalColumn == other.LocalColumn && ExternalColumn == other.ExternalColumn;

        public override bool Equals(object obj) => Equals(obj as PnPXDbColumnMapEntry);

        public override int GetHashCode() => (LocalColumn ?? "").GetHashCode() ^ (ExternalColumn ?? "").GetHashCode();
    }

    /// <summary>The referencing side of a reference: a class and its key columns.</summary>
    public class PnPXDbReferencing
    {
        public string TableName { get; set; }

        public StringCollection ForeignKey { get; } = new StringCollection();
    }

    /// <summary>The referenced side of a reference: a table of a data source and its key columns.</summary>
    public class PnPXDbReferenced
    {
        public string DatasourceName { get; set; }

        public string TableName { get; set; }

        public StringCollection PrimaryKey { get; } = new StringCollection();
    }

    /// <summary>
    /// A reference from rows of a class to rows of an external table: the class's foreign key columns equal the
    /// table's primary key columns; the column map names the external columns shown as (extension) columns of the class.
    /// </summary>
    public class PnPXDbReference
    {
        public PnPXDbReference(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public bool IsExtension { get; set; }

        public PnPXDbReferencing Referencing { get; } = new PnPXDbReferencing();

        public PnPXDbReferenced Referenced { get; } = new PnPXDbReferenced();

        public List<PnPXDbColumnMapEntry> ColumnMap { get; } = new List<PnPXDbColumnMapEntry>();

        internal PnPXDbReferenceManager Manager { get; set; }

        public PnPXDbValidationResult Validate()
        {
            var datasource = Manager?.Datasources[Referenced.DatasourceName ?? ""];
            if (datasource == null || !datasource.IsConnected)
                return PnPXDbValidationResult.CantConnectToDataSource;
            if (!Manager.Database.Tables.Contains(Referencing.TableName))
                return PnPXDbValidationResult.ReferencingTableMissing;
            using (var command = new SQLiteCommand("SELECT 1 FROM sqlite_master WHERE type IN ('table', 'view') AND name = @name COLLATE NOCASE", datasource.Connection))
            {
                command.Parameters.AddWithValue("@name", (Referenced.TableName ?? "").Trim('[', ']'));
                if (command.ExecuteScalar() == null || Referenced.TableName.StartsWith("[") != Referenced.TableName.EndsWith("]"))
                    return PnPXDbValidationResult.TableNotFound;
            }
            if (ColumnMap.Count == 0)
                return PnPXDbValidationResult.NeedsColumnMap;
            if (ColumnMap.Select(c => c.LocalColumn).Distinct(StringComparer.OrdinalIgnoreCase).Count() != ColumnMap.Count)
                return PnPXDbValidationResult.DuplicateColumnMapItems;
            if (Referencing.ForeignKey.Count == 0 || Referencing.ForeignKey.Count != Referenced.PrimaryKey.Count)
                return PnPXDbValidationResult.UnmappedForeignKey;
            return PnPXDbValidationResult.VALIDATESUCCESS;
        }

        /// <summary>The external values are read when asked for; nothing to fill.</summary>
        public void Fill()
        {
        }

        /// <summary>Writes a value to the external row that the row refers to.</summary>
        public void SetColumnValue(PnPXDbColumnMapEntry entry, PnPTableRow row, object value)
        {
            using (var command = ExternalCommand(row, $"UPDATE {Referenced.TableName} SET {PnPDatabase.Quote(entry.ExternalColumn)} = @value WHERE "))
            {
                command.Parameters.AddWithValue("@value", PnPDatabase.ToDbValue(value));
                command.ExecuteNonQuery();
            }
        }

        internal object GetColumnValue(PnPXDbColumnMapEntry entry, PnPTableRow row)
        {
            using (var command = ExternalCommand(row, $"SELECT {PnPDatabase.Quote(entry.ExternalColumn)} FROM {Referenced.TableName} WHERE "))
                return command.ExecuteScalar() ?? DBNull.Value;
        }

        private SQLiteCommand ExternalCommand(PnPTableRow row, string sql)
        {
            var datasource = Manager.Datasources[Referenced.DatasourceName];
            datasource.Connect(string.Empty, string.Empty);
            var command = new SQLiteCommand(datasource.Connection);
            var conditions = new List<string>();
            for (var i = 0; i < Referencing.ForeignKey.Count; i++)
            {
                conditions.Add($"{PnPDatabase.Quote(Referenced.PrimaryKey[i])} = @k{i}");
                command.Parameters.AddWithValue("@k" + i, PnPDatabase.ToDbValue(row[Referencing.ForeignKey[i]]));
            }
            command.CommandText = sql + string.Join(" AND ", conditions);
            return command;
        }
    }

    public class PnPXDbReferenceCollection : IEnumerable<PnPXDbReference>
    {
        private readonly List<PnPXDbReference> _items = new List<PnPXDbReference>();
        private readonly PnPXDbReferenceManager _manager;

        internal PnPXDbReferenceCollection(PnPXDbReferenceManager manager)
        {
            _manager = manager;
        }

        public int Count => _items.Count;

        public PnPXDbReference this[string name] => _items.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

        public bool Contains(string name) => this[name] != null;

        public void Add(PnPXDbReference reference)
        {
            reference.Manager = _manager;
            _items.Add(reference);
        }

        public bool Remove(PnPXDbReference reference) => _items.Remove(reference);

        public bool Remove(string name) => _items.Remove(this[name]);

        public IEnumerator<PnPXDbReference> GetEnumerator() => _items.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The references of one project part.</summary>
    public class PnPXDbProjectReference
    {
        public PnPXDbProjectReference(string projectPart)
        {
            ProjectPart = projectPart;
        }

        public string ProjectPart { get; }

        public PnPXDbReferenceCollection References { get; internal set; }
    }

    public class PnPXDbProjectReferenceCollection : IEnumerable<PnPXDbProjectReference>
    {
        private readonly List<PnPXDbProjectReference> _items = new List<PnPXDbProjectReference>();
        private readonly PnPXDbReferenceManager _manager;

        internal PnPXDbProjectReferenceCollection(PnPXDbReferenceManager manager)
        {
            _manager = manager;
        }

        public PnPXDbProjectReference this[string projectPart] => _items.FirstOrDefault(r => string.Equals(r.ProjectPart, projectPart, StringComparison.OrdinalIgnoreCase));

        public bool Contains(string projectPart) => this[projectPart] != null;

        public void Add(PnPXDbProjectReference reference)
        {
            reference.References ??= new PnPXDbReferenceCollection(_manager);
            _items.Add(reference);
        }

        public IEnumerator<PnPXDbProjectReference> GetEnumerator() => _items.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The external data sources and references of a database.</summary>
    public class PnPXDbReferenceManager
    {
        internal PnPXDbReferenceManager(PnPDatabase database)
        {
            Database = database;
            References = new PnPXDbReferenceCollection(this);
            ProjectReferences = new PnPXDbProjectReferenceCollection(this);
        }

        internal PnPDatabase Database { get; }

        public PnPXDbDatasources Datasources { get; } = new PnPXDbDatasources();

        public PnPXDbReferenceCollection References { get; }

        public PnPXDbProjectReferenceCollection ProjectReferences { get; }

        /// <summary>The project part whose references <see cref="ProjectReference"/> gives.</summary>
        public string ProjectPart { get; set; }

        /// <summary>The references of the current <see cref="ProjectPart"/>.</summary>
        public PnPXDbProjectReference ProjectReference
        {
            get
            {
                var part = ProjectPart ?? string.Empty;
                if (!ProjectReferences.Contains(part))
                    ProjectReferences.Add(new PnPXDbProjectReference(part));
                return ProjectReferences[part];
            }
        }

        internal PnPXDbReference FindReference(string name) =>
            References[name] ?? ProjectReferences.Select(p => p.References[name]).FirstOrDefault(r => r != null);

        /// <summary>The value of an extension column of a row, read from the external row it refers to.</summary>
        internal object GetExtensionValue(PnPTableRow row, string columnName)
        {
            foreach (var table in row.Table.Chain())
                foreach (var name in table.RuntimeExtensions)
                {
                    var reference = FindReference(name);
                    var entry = reference?.ColumnMap.FirstOrDefault(c => string.Equals(c.LocalColumn, columnName, StringComparison.OrdinalIgnoreCase));
                    if (entry != null)
                        return reference.GetColumnValue(entry, row);
                }
            return DBNull.Value;
        }
    }
}
