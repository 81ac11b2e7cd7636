// Stand-in for the host, AutoCAD Plant 3D: the Plant database (PnPDatabase), kept in a SQLite file through System.Data.SQLite.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.ProcessPower.DataObjects.DbEngine;

namespace Autodesk.ProcessPower.DataObjects
{
    public enum PnPDatabaseMode
    {
        Normal,
        PnPNormal,
        PnPTransaction
    }

    public enum PnPCompletionStatus
    {
        Success,
        InvalidObject,
        DatabaseDoesNotExist,
        DatabaseOpenFailure,
        DatabaseOpenExclusive
    }

    public class PnPException : Exception
    {
        public PnPException(PnPCompletionStatus errorCode, string message, Exception innerException = null)
            : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        public PnPCompletionStatus ErrorCode { get; }
    }

    /// <summary>Names of the database's own schema tables (SQLite tables of the stand-in).</summary>
    public static class PnPInformationSchema
    {
        public const string TABLES = "PnPTables";
        public const string PROPERTIES = "PnPProperties";
        public const string TABLEATTRIBUTES = "PnPTableAttributes";
        public const string COLUMNATTRIBUTES = "PnPColumnAttributes";
        public const string RELATIONSHIPTYPES = "PnPRelationshipTypes";
        public const string ROLETYPES = "PnPRoleTypes";
        public const string RELATIONSHIPPROPERTIES = "PnPRelationshipProperties";
        public const string INDEXES = "PnPIndexes";
        public const string INDEXCOLUMNS = "PnPIndexColumns";

        public static class PNPBASE_TABLE
        {
            public const string PNPID = "PnPID";
            public const string PNPGUID = "PnPGuid";
            public const string PNPCLASSNAME = "PnPClassName";
            public const string PNPTIMESTAMP = "PnPTimestamp";
            public const string PNPSTATUS = "PnPStatus";
        }
    }

    /// <summary>
    /// A Plant database. Layout of its SQLite file: one table per class holding the class's own columns
    /// (table name = class name, PnPID the key); a row of a derived class has a row in each base table under the
    /// same PnPID; a relationship type is a table with PnPID and one INTEGER column per role.
    /// Schema tables: PnPTables (Name, BaseTable, IsAbstract), PnPProperties (TableName, ColumnName, DataType,
    /// Length, IsSystem, Position), PnPTableAttributes (TableName, Name, Value, Type), PnPColumnAttributes
    /// (TableName, ColumnName, Name, Value), PnPRelationshipTypes (Name), PnPRoleTypes (RelationshipType, Name,
    /// Description, Cardinality, Position).
    /// Edits are written at once; until they are accepted each changed row keeps its former values, so that
    /// <see cref="RejectChanges()"/> can put them back.
    /// </summary>
    public class PnPDatabase : IDisposable
    {
        public const string PnPBase = "PnPBase";
        public const string PnPID = "PnPID";
        public const string DisplayNameAttribute = "DISPLAYNAME";
        public const int MaxColumnNameLength = 128;

        private sealed class JournalEntry
        {
            public string TableName;
            public Dictionary<string, object> Before;
        }

        private readonly Dictionary<int, JournalEntry> _journal = new Dictionary<int, JournalEntry>();
        private SQLiteConnection _connection;
        private SQLiteTransaction _transaction;
        private PnPDbEngine _engine;
        private PnPXDbReferenceManager _xdbReferenceManager;
        private int _users = 1;

        private static readonly Dictionary<string, PnPDatabase> OpenFiles = new Dictionary<string, PnPDatabase>(StringComparer.OrdinalIgnoreCase);

        private PnPDatabase(SQLiteConnection connection, string name)
        {
            _connection = connection;
            Name = name;
            Tables = new PnPTables(this);
            RelationshipTypes = new PnPRelationshipTypes(this);
            EnsureSchemaTables();
            LoadSchema();
        }

        /// <summary>The database file; for a database read from XML, the name it was given.</summary>
        public string Name { get; }

        /// <summary>Identifies this open database for the running session.</summary>
        public Guid DbId { get; } = Guid.NewGuid();

        public PnPDatabaseMode Mode { get; set; } = PnPDatabaseMode.Normal;

        public bool IsOpen => _connection != null;

        public bool IsDisposed { get; private set; }

        public PnPTables Tables { get; }

        public PnPRelationshipTypes RelationshipTypes { get; }

        public PnPDbEngine DBEngine => _engine ??= new PnPDbEngine(this);

        public PnPXDbReferenceManager XDbReferenceManager => _xdbReferenceManager ??= new PnPXDbReferenceManager(this);

        internal SQLiteConnection Connection => _connection ?? throw new PnPException(PnPCompletionStatus.InvalidObject, "The database is closed.");

        internal Dictionary<string, PnPDatabase> AttachedDatabases { get; } = new Dictionary<string, PnPDatabase>(StringComparer.OrdinalIgnoreCase);

        #region Open, create, copy

        public static PnPDatabase Open(PnPDatabaseLink link)
        {
            if (link == null)
                throw new ArgumentNullException(nameof(link));
            // This stub opens only SQLite links, and an empty engine name also passes. The Plant
            // database library can also open projects kept on SQL Server; here such a link fails
            // with DatabaseOpenFailure.
            if (link.DatabaseEngine.IndexOf("SQLite", StringComparison.OrdinalIgnoreCase) < 0 && link.DatabaseEngine.Length > 0)
                throw new PnPException(PnPCompletionStatus.DatabaseOpenFailure, $"The database engine '{link.DatabaseEngine}' is not available.");
            var fileName = link.Contains("Data Source") ? Convert.ToString(link["Data Source"].Value, CultureInfo.InvariantCulture) : link.Name;
            return Open(fileName);
        }

        /// <summary>Opens a database file; a file already open in this process gives the same database (closed when its last user closes it).</summary>
        public static PnPDatabase Open(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
                throw new PnPException(PnPCompletionStatus.DatabaseDoesNotExist, $"The database '{fileName}' does not exist.");
            if (OpenFiles.TryGetValue(Path.GetFullPath(fileName), out var open) && open.IsOpen)
            {
                open._users++;
                return open;
            }
            SQLiteConnection connection = null;
            try
            {
                connection = OpenConnection(fileName);
                using (var check = new SQLiteCommand("SELECT COUNT(*) FROM sqlite_master", connection))
                    check.ExecuteScalar();
                var db = new PnPDatabase(connection, Path.GetFullPath(fileName));
                if (!db.Tables.Contains(PnPBase))
                    throw new PnPException(PnPCompletionStatus.DatabaseOpenFailure, $"'{fileName}' is not a Plant database.");
                OpenFiles[db.Name] = db;
                return db;
            }
            catch (PnPException)
            {
                connection?.Dispose();
                throw;
            }
            catch (Exception ex)
            {
                connection?.Dispose();
                throw new PnPException(PnPCompletionStatus.DatabaseOpenFailure, $"The database '{fileName}' could not be opened.", ex);
            }
        }

        /// <summary>Reads a database written by <see cref="WriteXml"/> into memory, under the given name.</summary>
        public static PnPDatabase Open(string name, Stream xml)
        {
            var connection = new SQLiteConnection("Data Source=:memory:;Version=3;");
            connection.Open();
            var db = new PnPDatabase(connection, name);
            db.ReadXml(XDocument.Load(xml).Root);
            return db;
        }

        /// <summary>Writes a copy of <paramref name="source"/> to the file the link names and opens it.</summary>
        public static PnPDatabase CreateCopy(PnPDatabaseLink link, PnPDatabase source)
        {
            var fileName = link.Contains("Data Source") ? Convert.ToString(link["Data Source"].Value, CultureInfo.InvariantCulture) : link.Name;
            using (var target = OpenConnection(fileName))
                source.Connection.BackupDatabase(target, "main", "main", -1, null, 0);
            return Open(fileName);
        }

        /// <summary>
        /// Stand-in only (a sample or test builder's way to make a new project part database; the library opens
        /// databases that Plant made): creates an empty Plant database file with its root class PnPBase and the
        /// system classes the host itself keeps, PnPDrawings (drawings and folders of the part: PnPDrawingGuid,
        /// Dwg Name, Path, PnPRelativePath, PnPType, PnPParentGuid) and PnPDataLinks (links of drawing objects to
        /// rows: RowId, DwgId, RowClassName, DwgHandleLow, DwgHandleHigh, DwgSubIndex).
        /// </summary>
        public static PnPDatabase Create(string fileName)
        {
            if (File.Exists(fileName))
                throw new IOException($"'{fileName}' already exists.");
            var db = new PnPDatabase(OpenConnection(fileName), Path.GetFullPath(fileName));
            OpenFiles[db.Name] = db;
            var pnpBase = new PnPTable(PnPBase, null, true);
            db.Tables.Add(pnpBase);
            var drawings = new PnPTable("PnPDrawings", pnpBase, false);
            drawings.Columns.Add(new PnPColumn("PnPDrawingGuid", typeof(string), 255));
            drawings.Columns.Add(new PnPColumn("Dwg Name", typeof(string), 255));
            drawings.Columns.Add(new PnPColumn("Path", typeof(string), 1024));
            drawings.Columns.Add(new PnPColumn("PnPRelativePath", typeof(string), 1024));
            drawings.Columns.Add(new PnPColumn("PnPType", typeof(string), 64));
            drawings.Columns.Add(new PnPColumn("PnPParentGuid", typeof(string), 255));
            drawings.SetTableAttribute("ISSYSTEM", bool.TrueString, "String");
            db.Tables.Add(drawings);
            var links = new PnPTable("PnPDataLinks", pnpBase, false);
            links.Columns.Add(new PnPColumn("RowId", typeof(int), -1));
            links.Columns.Add(new PnPColumn("DwgId", typeof(int), -1));
            links.Columns.Add(new PnPColumn("RowClassName", typeof(string), 255));
            links.Columns.Add(new PnPColumn("DwgHandleLow", typeof(int), -1));
            links.Columns.Add(new PnPColumn("DwgHandleHigh", typeof(int), -1));
            links.Columns.Add(new PnPColumn("DwgSubIndex", typeof(int), -1));
            links.SetTableAttribute("ISSYSTEM", bool.TrueString, "String");
            db.Tables.Add(links);
            return db;
        }

        private static SQLiteConnection OpenConnection(string fileName)
        {
            var builder = new SQLiteConnectionStringBuilder { DataSource = fileName, Version = 3 };
            var connection = new SQLiteConnection(builder.ToString());
            connection.Open();
            return connection;
        }

        public PnPDatabaseLink GetDatabaseLink()
        {
            var link = new PnPDatabaseLink { Name = Name };
            link.Add("DatabaseEngine", "Autodesk.ProcessPower.DataObjects.DbEngine.PnPSQLiteEngine");
            link.Add("Data Source", Name);
            return link;
        }

        public void AttachDatabase(string partName, PnPDatabase database)
        {
            AttachedDatabases[partName] = database;
            if (database != null && File.Exists(database.Name))
                Execute($"ATTACH DATABASE {ToSQLLiteral(database.Name)} AS {Quote(partName)}");
        }

        public void Open()
        {
            if (_connection != null || !File.Exists(Name))
                return;
            _connection = OpenConnection(Name);
            _users = 1;
            OpenFiles[Name] = this;
        }

        public void Close()
        {
            if (_connection == null || --_users > 0)
                return;
            OpenFiles.Remove(Name);
            _transaction?.Commit();
            _transaction = null;
            _connection.Dispose();
            _connection = null;
        }

        public void Dispose()
        {
            Close();
            IsDisposed = _connection == null;
        }

        #endregion

        #region Edits and changes

        public void StartTransaction()
        {
            if (_transaction == null)
                _transaction = Connection.BeginTransaction();
        }

        public void CommitTransaction()
        {
            _transaction?.Commit();
            _transaction = null;
        }

        /// <summary>Edits are written as they are made; nothing to gather.</summary>
        public void BeginEdits()
        {
        }

        public void EndEdits()
        {
        }

        public bool HasChanges() => _journal.Count > 0;

        public void AcceptChanges() => _journal.Clear();

        public void AcceptChanges(PnPRowIdArray rowIds)
        {
            if (rowIds == null)
                return;
            foreach (var id in rowIds)
                _journal.Remove(id);
        }

        public void RejectChanges() => RejectChanges(new PnPRowIdArray(_journal.Keys.ToList()));

        public void RejectChanges(PnPRowIdArray rowIds)
        {
            if (rowIds == null)
                return;
            foreach (var id in rowIds.ToList())
            {
                if (!_journal.TryGetValue(id, out var entry))
                    continue;
                _journal.Remove(id);
                DeletePhysical(id, entry.TableName);
                if (entry.Before != null)
                    InsertPhysical(id, entry.TableName, entry.Before);
            }
        }

        /// <summary>The schema is written as it is changed.</summary>
        public void AcceptSchemaChanges()
        {
        }

        public void DeleteRows(PnPRowIdArray rowIds)
        {
            foreach (var id in rowIds.ToList())
                GetRow(id)?.Delete();
        }

        internal void Journal(int id, string tableName, bool added)
        {
            if (_journal.ContainsKey(id))
                return;
            _journal[id] = new JournalEntry { TableName = tableName, Before = added ? null : ReadRaw(id, tableName) };
        }

        #endregion

        #region Rows

        public PnPRow GetRow(int rowId) => GetRow(rowId, null);

        /// <summary>Gets the row with all its columns (the column list only names what the caller needs); null if there is none.</summary>
        public PnPRow GetRow(int rowId, StringCollection columnNames)
        {
            var className = GetRowTableName(rowId);
            if (string.IsNullOrEmpty(className) || !Tables.Contains(className))
                return null;
            var table = Tables[className];
            return LoadRows(table, $"{Quote(PnPID)} = {rowId}", null).FirstOrDefault();
        }

        /// <summary>The class (table) name of a row; null if there is no such row.</summary>
        public string GetRowTableName(int rowId)
        {
            foreach (var root in Tables.Where(t => t.BaseTable == null))
            {
                var name = Scalar($"SELECT {Quote(PnPInformationSchema.PNPBASE_TABLE.PNPCLASSNAME)} FROM {Quote(root.Name)} WHERE {Quote(PnPID)} = @p0", rowId);
                if (name != null && name != DBNull.Value)
                    return (string)name;
            }
            return null;
        }

        public bool RowExists(int rowId) => GetRowTableName(rowId) != null;

        public PnPRelationship[] SelectRowRelationships(int rowId)
        {
            var result = new List<PnPRelationship>();
            foreach (PnPRelationshipType type in RelationshipTypes)
            {
                var roles = type.RoleTypes.Select(r => $"{Quote(r.Name)} = @p0");
                result.AddRange(type.SelectWhere(string.Join(" OR ", roles), rowId));
            }
            return result.ToArray();
        }

        /// <summary>Loads the rows of a table (its own and those of its derived tables) that pass the SQL condition.</summary>
        internal List<PnPRow> LoadRows(PnPTable table, string condition, string orderBy, params object[] args)
        {
            var ids = new List<KeyValuePair<int, string>>();
            var sql = $"SELECT {Quote(PnPID)}, {Quote(PnPInformationSchema.PNPBASE_TABLE.PNPCLASSNAME)} FROM ({FlatSelect(table)}) AS {Quote(table.Name)}"
                      + (string.IsNullOrWhiteSpace(condition) ? "" : " WHERE " + condition)
                      + " ORDER BY " + (string.IsNullOrWhiteSpace(orderBy) ? Quote(PnPID) : orderBy);
            using (var reader = Reader(sql, args))
            {
                while (reader.Read())
                    ids.Add(new KeyValuePair<int, string>(Convert.ToInt32(reader.GetValue(0)), Convert.ToString(reader.GetValue(1))));
            }
            var loaded = new Dictionary<int, PnPRow>();
            foreach (var group in ids.GroupBy(p => p.Value, StringComparer.OrdinalIgnoreCase))
            {
                var rowTable = Tables.Contains(group.Key) ? Tables[group.Key] : table;
                var idList = string.Join(",", group.Select(p => p.Key));
                using (var reader = Reader($"SELECT * FROM ({FlatSelect(rowTable)}) WHERE {Quote(PnPID)} IN ({idList})"))
                {
                    while (reader.Read())
                    {
                        var values = ReadValues(reader, rowTable);
                        var id = Convert.ToInt32(values[PnPID]);
                        loaded[id] = new PnPRow(rowTable, id, values);
                    }
                }
            }
            return ids.Where(p => loaded.ContainsKey(p.Key)).Select(p => loaded[p.Key]).ToList();
        }

        /// <summary>SQL that selects the flat rows of a table: the join of its table with its base tables.</summary>
        internal static string FlatSelect(PnPTable table)
        {
            var chain = table.Chain();
            var sql = "SELECT * FROM " + Quote(chain[0].Name);
            for (var i = 1; i < chain.Count; i++)
                sql += " JOIN " + Quote(chain[i].Name) + " USING (" + Quote(PnPID) + ")";
            return sql;
        }

        internal static Dictionary<string, object> ReadValues(IDataRecord reader, PnPTable table)
        {
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var columns = table.AllColumns;
            for (var i = 0; i < reader.FieldCount; i++)
            {
                var name = reader.GetName(i);
                var column = columns.Contains(name) ? columns[name] : null;
                values[name] = ToColumnValue(reader.GetValue(i), column?.ColumnType);
            }
            return values;
        }

        /// <summary>Inserts a new row of a class; returns its PnPID.</summary>
        internal int InsertRow(PnPTable table, Dictionary<string, object> values)
        {
            var id = NextId();
            var all = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (PnPColumn column in table.AllColumns)
            {
                if (column.IsExtensionColumn)
                    continue;
                if (values.TryGetValue(column.Name, out var value) && value != null && value != DBNull.Value)
                    all[column.Name] = value;
                else
                {
                    var defaultValue = table.GetColumnAttribute(column.Name, "VALUE");
                    if (!string.IsNullOrEmpty(defaultValue))
                        all[column.Name] = TryToColumnValue(defaultValue, column.ColumnType);
                }
            }
            all[PnPID] = id;
            if (!all.ContainsKey(PnPInformationSchema.PNPBASE_TABLE.PNPGUID))
                all[PnPInformationSchema.PNPBASE_TABLE.PNPGUID] = Guid.NewGuid();
            all[PnPInformationSchema.PNPBASE_TABLE.PNPCLASSNAME] = table.Name;
            all[PnPInformationSchema.PNPBASE_TABLE.PNPTIMESTAMP] = DateTime.UtcNow;
            InsertPhysical(id, table.Name, all);
            Journal(id, table.Name, true);
            return id;
        }

        internal void UpdateValue(PnPRow row, PnPColumn column, object value)
        {
            Journal(row.RowId, row.Table.Name, false);
            Execute($"UPDATE {Quote(column.Table.Name)} SET {Quote(column.Name)} = @p0 WHERE {Quote(PnPID)} = @p1", ToDbValue(value), row.RowId);
            var root = row.Table.Chain()[0];
            if (root.Columns.Contains(PnPInformationSchema.PNPBASE_TABLE.PNPTIMESTAMP))
                Execute($"UPDATE {Quote(root.Name)} SET {Quote(PnPInformationSchema.PNPBASE_TABLE.PNPTIMESTAMP)} = @p0 WHERE {Quote(PnPID)} = @p1", DateTime.UtcNow, row.RowId);
        }

        /// <summary>Deletes a row of a class, with the relationships it takes part in.</summary>
        internal void DeleteRow(int id, string className)
        {
            foreach (var relationship in SelectRowRelationships(id))
                relationship.Delete();
            Journal(id, className, false);
            DeletePhysical(id, className);
        }

        private Dictionary<string, object> ReadRaw(int id, string tableName)
        {
            string sql;
            if (RelationshipTypes.Contains(tableName))
                sql = $"SELECT * FROM {Quote(tableName)} WHERE {Quote(PnPID)} = {id}";
            else if (Tables.Contains(tableName))
                sql = $"SELECT * FROM ({FlatSelect(Tables[tableName])}) WHERE {Quote(PnPID)} = {id}";
            else
                return null;
            using (var reader = Reader(sql))
            {
                if (!reader.Read())
                    return null;
                var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i < reader.FieldCount; i++)
                    values[reader.GetName(i)] = reader.GetValue(i);
                return values;
            }
        }

        private void DeletePhysical(int id, string tableName)
        {
            if (RelationshipTypes.Contains(tableName))
            {
                Execute($"DELETE FROM {Quote(tableName)} WHERE {Quote(PnPID)} = @p0", id);
                return;
            }
            if (!Tables.Contains(tableName))
                return;
            foreach (var table in Tables[tableName].Chain())
                Execute($"DELETE FROM {Quote(table.Name)} WHERE {Quote(PnPID)} = @p0", id);
        }

        internal void InsertPhysical(int id, string tableName, Dictionary<string, object> values)
        {
            if (RelationshipTypes.Contains(tableName))
            {
                InsertInto(tableName, RelationshipTypes[tableName].ColumnNames(), id, values);
                return;
            }
            foreach (var table in Tables[tableName].Chain())
                InsertInto(table.Name, table.Columns.Where(c => !c.IsExtensionColumn).Select(c => c.Name), id, values);
        }

        private void InsertInto(string tableName, IEnumerable<string> columnNames, int id, Dictionary<string, object> values)
        {
            var names = new List<string> { PnPID };
            var args = new List<object> { id };
            foreach (var name in columnNames)
            {
                if (string.Equals(name, PnPID, StringComparison.OrdinalIgnoreCase) || !values.TryGetValue(name, out var value))
                    continue;
                names.Add(name);
                args.Add(ToDbValue(value));
            }
            Execute($"INSERT INTO {Quote(tableName)} ({string.Join(", ", names.Select(Quote))}) VALUES ({string.Join(", ", args.Select((a, i) => "@p" + i))})", args.ToArray());
        }

        /// <summary>Row ids are unique over the whole database: one more than the largest in any root or relationship table.</summary>
        internal int NextId()
        {
            var names = Tables.Where(t => t.BaseTable == null).Select(t => t.Name)
                .Concat(RelationshipTypes.Select(t => t.Name)).ToList();
            if (names.Count == 0)
                return 1;
            var sql = "SELECT MAX(m) FROM (" + string.Join(" UNION ALL ", names.Select(n => $"SELECT MAX({Quote(PnPID)}) AS m FROM {Quote(n)}")) + ")";
            var max = Scalar(sql);
            return max == null || max == DBNull.Value ? 1 : Convert.ToInt32(max) + 1;
        }

        #endregion

        #region XML copy

        /// <summary>Writes the schema of this database and the given rows as XML (read back by <see cref="Open(string, Stream)"/>).</summary>
        public void WriteXml(PnPRowIdArray rowIds, Stream stream)
        {
            var root = new XElement("PnPDatabase");
            foreach (var table in Tables.OrderBy(t => t.Chain().Count))
            {
                var element = new XElement("Table", new XAttribute("Name", table.Name), new XAttribute("BaseTable", table.BaseTableName ?? ""), new XAttribute("IsAbstract", table.IsAbstract));
                foreach (PnPColumn column in table.Columns.Where(c => !c.IsExtensionColumn))
                    element.Add(new XElement("Column", new XAttribute("Name", column.Name), new XAttribute("Type", column.ColumnType.FullName), new XAttribute("Length", column.Length), new XAttribute("IsSystem", column.IsSystem)));
                foreach (var attribute in table.TableAttributes)
                    element.Add(new XElement("TableAttribute", new XAttribute("Name", attribute.Key), new XAttribute("Value", attribute.Value.Key ?? ""), new XAttribute("Type", attribute.Value.Value ?? "")));
                foreach (var column in table.ColumnAttributes)
                    foreach (var attribute in column.Value)
                        element.Add(new XElement("ColumnAttribute", new XAttribute("Column", column.Key), new XAttribute("Name", attribute.Key), new XAttribute("Value", attribute.Value ?? "")));
                root.Add(element);
            }
            foreach (PnPRelationshipType type in RelationshipTypes)
                root.Add(new XElement("RelationshipType", new XAttribute("Name", type.Name),
                    type.RoleTypes.Select(r => new XElement("Role", new XAttribute("Name", r.Name), new XAttribute("Description", r.Description ?? ""), new XAttribute("Cardinality", r.Cardinality)))));
            foreach (var id in rowIds ?? new PnPRowIdArray())
            {
                var className = GetRowTableName(id);
                var values = className == null ? null : ReadRaw(id, className);
                if (values == null)
                    continue;
                root.Add(new XElement("Row", new XAttribute("Table", className),
                    values.Where(v => v.Value != null && v.Value != DBNull.Value)
                        .Select(v => new XElement("Value", new XAttribute("Column", v.Key), new XAttribute("Type", v.Value.GetType().FullName), Convert.ToString(v.Value is byte[] b ? Convert.ToBase64String(b) : v.Value, CultureInfo.InvariantCulture)))));
            }
            new XDocument(root).Save(stream);
        }

        private void ReadXml(XElement root)
        {
            foreach (var element in root.Elements("Table"))
            {
                var baseName = (string)element.Attribute("BaseTable");
                var table = new PnPTable((string)element.Attribute("Name"), string.IsNullOrEmpty(baseName) ? null : Tables[baseName], (bool)element.Attribute("IsAbstract"));
                foreach (var column in element.Elements("Column"))
                {
                    if ((bool)column.Attribute("IsSystem"))
                        continue;
                    table.Columns.Add(new PnPColumn((string)column.Attribute("Name"), Type.GetType((string)column.Attribute("Type")), (int)column.Attribute("Length")));
                }
                foreach (var attribute in element.Elements("TableAttribute"))
                    table.SetTableAttribute((string)attribute.Attribute("Name"), (string)attribute.Attribute("Value"), (string)attribute.Attribute("Type"));
                Tables.Add(table);
                foreach (var attribute in element.Elements("ColumnAttribute"))
                    table.SetColumnAttribute((string)attribute.Attribute("Column"), (string)attribute.Attribute("Name"), (string)attribute.Attribute("Value"));
            }
            foreach (var element in root.Elements("RelationshipType"))
            {
                var type = new PnPRelationshipType((string)element.Attribute("Name"));
                foreach (var role in element.Elements("Role"))
                    type.RoleTypes.Add(new PnPRoleType((string)role.Attribute("Name"), (string)role.Attribute("Description"), (RoleCardinality)Enum.Parse(typeof(RoleCardinality), (string)role.Attribute("Cardinality"))));
                RelationshipTypes.Add(type);
            }
            foreach (var element in root.Elements("Row"))
            {
                var values = element.Elements("Value").ToDictionary(v => (string)v.Attribute("Column"), v =>
                {
                    var type = Type.GetType((string)v.Attribute("Type")) ?? typeof(string);
                    return type == typeof(byte[]) ? Convert.FromBase64String(v.Value) : Convert.ChangeType(v.Value, type, CultureInfo.InvariantCulture);
                }, StringComparer.OrdinalIgnoreCase);
                InsertPhysical(Convert.ToInt32(values[PnPID]), (string)element.Attribute("Table"), values);
            }
        }

        #endregion

        #region Schema storage

        private void EnsureSchemaTables()
        {
            Execute($"CREATE TABLE IF NOT EXISTS {Quote(PnPInformationSchema.TABLES)} (Name TEXT PRIMARY KEY COLLATE NOCASE, BaseTable TEXT, IsAbstract INTEGER)");
            Execute($"CREATE TABLE IF NOT EXISTS {Quote(PnPInformationSchema.PROPERTIES)} (TableName TEXT COLLATE NOCASE, ColumnName TEXT COLLATE NOCASE, DataType TEXT, Length INTEGER, IsSystem INTEGER, Position INTEGER, PRIMARY KEY (TableName, ColumnName))");
            Execute($"CREATE TABLE IF NOT EXISTS {Quote(PnPInformationSchema.TABLEATTRIBUTES)} (TableName TEXT COLLATE NOCASE, Name TEXT COLLATE NOCASE, Value TEXT, Type TEXT, PRIMARY KEY (TableName, Name))");
            Execute($"CREATE TABLE IF NOT EXISTS {Quote(PnPInformationSchema.COLUMNATTRIBUTES)} (TableName TEXT COLLATE NOCASE, ColumnName TEXT COLLATE NOCASE, Name TEXT COLLATE NOCASE, Value TEXT, PRIMARY KEY (TableName, ColumnName, Name))");
            Execute($"CREATE TABLE IF NOT EXISTS {Quote(PnPInformationSchema.RELATIONSHIPTYPES)} (Name TEXT PRIMARY KEY COLLATE NOCASE)");
            Execute($"CREATE TABLE IF NOT EXISTS {Quote(PnPInformationSchema.ROLETYPES)} (RelationshipType TEXT COLLATE NOCASE, Name TEXT, Description TEXT, Cardinality TEXT, Position INTEGER)");
        }

        private void LoadSchema()
        {
            var rows = new List<object[]>();
            using (var reader = Reader($"SELECT Name, BaseTable, IsAbstract FROM {Quote(PnPInformationSchema.TABLES)} ORDER BY rowid"))
                while (reader.Read())
                    rows.Add(new object[] { reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1), Convert.ToInt64(reader.GetValue(2)) != 0 });
            var pending = rows;
            while (pending.Count > 0)
            {
                var next = new List<object[]>();
                foreach (var row in pending)
                {
                    var baseName = (string)row[1];
                    if (!string.IsNullOrEmpty(baseName) && !Tables.Contains(baseName))
                    {
                        next.Add(row);
                        continue;
                    }
                    var table = new PnPTable((string)row[0], string.IsNullOrEmpty(baseName) ? null : Tables[baseName], (bool)row[2]);
                    Tables.AddLoaded(table);
                }
                if (next.Count == pending.Count)
                    break;
                pending = next;
            }
            using (var reader = Reader($"SELECT TableName, ColumnName, DataType, Length, IsSystem FROM {Quote(PnPInformationSchema.PROPERTIES)} ORDER BY Position"))
                while (reader.Read())
                {
                    if (!Tables.Contains(reader.GetString(0)))
                        continue;
                    var column = new PnPColumn(reader.GetString(1), Type.GetType(reader.GetString(2)) ?? typeof(string), Convert.ToInt32(reader.GetValue(3))) { IsSystem = Convert.ToInt64(reader.GetValue(4)) != 0 };
                    Tables[reader.GetString(0)].Columns.AddLoaded(column);
                }
            using (var reader = Reader($"SELECT TableName, Name, Value, Type FROM {Quote(PnPInformationSchema.TABLEATTRIBUTES)}"))
                while (reader.Read())
                    if (Tables.Contains(reader.GetString(0)))
                        Tables[reader.GetString(0)].TableAttributes[reader.GetString(1)] = new KeyValuePair<string, string>(reader.IsDBNull(2) ? null : reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3));
            using (var reader = Reader($"SELECT TableName, ColumnName, Name, Value FROM {Quote(PnPInformationSchema.COLUMNATTRIBUTES)}"))
                while (reader.Read())
                    if (Tables.Contains(reader.GetString(0)))
                        Tables[reader.GetString(0)].ColumnAttributesOf(reader.GetString(1))[reader.GetString(2)] = reader.IsDBNull(3) ? null : reader.GetString(3);
            var types = new List<string>();
            using (var reader = Reader($"SELECT Name FROM {Quote(PnPInformationSchema.RELATIONSHIPTYPES)} ORDER BY rowid"))
                while (reader.Read())
                    types.Add(reader.GetString(0));
            foreach (var name in types)
            {
                var type = new PnPRelationshipType(name);
                using (var reader = Reader($"SELECT Name, Description, Cardinality FROM {Quote(PnPInformationSchema.ROLETYPES)} WHERE RelationshipType = @p0 ORDER BY Position", name))
                    while (reader.Read())
                        type.RoleTypes.Add(new PnPRoleType(reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1), (RoleCardinality)Enum.Parse(typeof(RoleCardinality), reader.GetString(2))));
                RelationshipTypes.AddLoaded(type);
            }
        }

        #endregion

        #region SQL helpers

        public static string ToSQLIdentifier(string name) => Quote(name);

        public static string ToSQLLiteral(string value) => value == null ? "NULL" : "'" + value.Replace("'", "''") + "'";

        internal static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

        internal SQLiteCommand Command(string sql, params object[] args)
        {
            var command = new SQLiteCommand(sql, Connection, _transaction);
            for (var i = 0; i < args.Length; i++)
                command.Parameters.AddWithValue("@p" + i, ToDbValue(args[i]));
            return command;
        }

        internal int Execute(string sql, params object[] args)
        {
            using (var command = Command(sql, args))
                return command.ExecuteNonQuery();
        }

        internal object Scalar(string sql, params object[] args)
        {
            using (var command = Command(sql, args))
                return command.ExecuteScalar();
        }

        internal SQLiteDataReader Reader(string sql, params object[] args)
        {
            return Command(sql, args).ExecuteReader();
        }

        internal static string SqlType(Type type)
        {
            if (type == typeof(string) || type == typeof(char))
                return "TEXT";
            if (type == typeof(Guid))
                return "TEXT COLLATE NOCASE";
            if (type == typeof(bool))
                return "BOOLEAN";
            if (type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte) || type == typeof(uint))
                return "INTEGER";
            if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
                return "REAL";
            if (type == typeof(DateTime))
                return "DATETIME";
            if (type == typeof(byte[]))
                return "BLOB";
            return "TEXT";
        }

        internal static object ToDbValue(object value)
        {
            switch (value)
            {
                case null:
                    return DBNull.Value;
                case Guid guid:
                    return guid.ToString("D");
                case Enum e:
                    return e.ToString();
                case char c:
                    return c.ToString();
                default:
                    return value;
            }
        }

        /// <summary>Converts a stored value to the column's type; DBNull for no value.</summary>
        internal static object ToColumnValue(object value, Type type)
        {
            if (value == null || value == DBNull.Value)
                return DBNull.Value;
            if (type == null || type.IsInstanceOfType(value))
                return value;
            if (type == typeof(Guid))
                return value is byte[] bytes ? new Guid(bytes) : Guid.Parse(Convert.ToString(value, CultureInfo.InvariantCulture));
            if (type == typeof(string))
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            if (value is string text)
            {
                if (text.Length == 0)
                    return DBNull.Value;
                if (type == typeof(bool))
                    return text == "1" || bool.Parse(text);
                if (type == typeof(DateTime))
                    return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        internal static object TryToColumnValue(object value, Type type)
        {
            try
            {
                return ToColumnValue(value, type);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return DBNull.Value;
            }
        }

        #endregion
    }
}
