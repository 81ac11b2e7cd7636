// Stand-in for Microsoft.Data.SqlClient (SQL Server is not here): the "server". Each catalog is a SQLite file in the folder
// that the setting FENRONOR_SQLSERVER_DATA names (default: FenroNor.SqlServer under the temp path); the T-SQL statements
// the library sends are turned into their SQLite work, everything else runs on SQLite as written.
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.Data.SqlClient
{
    /// <summary>
    /// Server errors here surface as InvalidOperationException, NotSupportedException or
    /// FileNotFoundException, where SqlClient reports them as SqlException.
    /// </summary>
    internal static class SqlServer
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        /// <summary>
        /// The catalogs set to single user mode: no new connection opens them until they are set back to multi user.
        /// </summary>
        private static readonly HashSet<string> SingleUserCatalogs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal static string DataFolder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("FENRONOR_SQLSERVER_DATA");
                return string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "FenroNor.SqlServer") : folder;
            }
        }

        internal static string CatalogFile(string catalog) => Path.Combine(DataFolder, catalog + ".sqlite");

        /// <summary>
        /// Opens a catalog's file; the default catalog (empty name) keeps no tables and is held in memory.
        /// </summary>
        internal static SQLiteConnection OpenCatalog(string catalog)
        {
            // Each open of the default catalog gets a new, empty in-memory database, so anything
            // written there is gone once the connection closes, unlike master on a server.
            if (string.IsNullOrEmpty(catalog))
                return OpenFile(":memory:");
            if (!File.Exists(CatalogFile(catalog)))
                throw new InvalidOperationException($"Cannot open database \"{catalog}\": it does not exist.");
            lock (SingleUserCatalogs)
                if (SingleUserCatalogs.Contains(catalog))
                    throw new InvalidOperationException($"Database '{catalog}' is in single user mode.");
            return OpenFile(CatalogFile(catalog));
        }

        internal static int ExecuteNonQuery(SqlCommand command)
        {
            var sql = command.CommandText.Trim();
            Match match;
            if (command.CommandType == CommandType.StoredProcedure)
                return RunProcedure(command);
            if ((match = Regex.Match(sql, @"^CREATE\s+DATABASE\s+\[(?<db>[^\]]+)\]$", Options)).Success)
                return CreateDatabase(match.Groups["db"].Value);
            if ((match = Regex.Match(sql, @"^use\s+\[(?<db>[^\]]+)\]$", Options)).Success)
            {
                command.Connection.ChangeDatabase(match.Groups["db"].Value);
                return -1;
            }
            // Permissions are not kept, and single user mode only keeps new connections out: a restore copies through
            // SQLite's backup, which is safe beside the catalog's open connections.
            if (Regex.IsMatch(sql, @"^grant\s", Options))
                return -1;
            if ((match = Regex.Match(sql, @"^ALTER\s+DATABASE\s+\[(?<db>[^\]]+)\]\s+SET\s+(?<mode>SINGLE|MULTI)_USER", Options)).Success)
            {
                lock (SingleUserCatalogs)
                    if (match.Groups["mode"].Value.Equals("SINGLE", StringComparison.OrdinalIgnoreCase))
                        SingleUserCatalogs.Add(match.Groups["db"].Value);
                    else
                        SingleUserCatalogs.Remove(match.Groups["db"].Value);
                return -1;
            }
            if ((match = Regex.Match(sql, @"^BACKUP\s+DATABASE\s+\[(?<db>[^\]]+)\]\s+TO\s+DISK\s*=\s*@FilePath\s+WITH\s+NOINIT", Options)).Success)
                return Backup(match.Groups["db"].Value, command);
            if ((match = Regex.Match(sql, @"^RESTORE\s+DATABASE\s+\[(?<db>[^\]]+)\]\s+FROM\s+DISK\s*=\s*@FilePath\s+WITH\s+FILE\s*=\s*(?<position>\d+)$", Options)).Success)
                return Restore(match.Groups["db"].Value, (string)command.Parameters["@FilePath"].Value, int.Parse(match.Groups["position"].Value));
            // SQL Server matches every source row in one atomic statement, but here the MERGE runs
            // as separate UPDATE and INSERT statements and serves only a single-row source.
            if (sql.StartsWith("MERGE", StringComparison.OrdinalIgnoreCase))
                return Merge(command, sql);
            using (var sqliteCommand = ToSQLite(command, sql))
                return sqliteCommand.ExecuteNonQuery();
        }

        internal static DbDataReader ExecuteReader(SqlCommand command)
        {
            var sql = command.CommandText.Trim();
            Match match;
            if (Regex.IsMatch(sql, @"^select\s+\*\s+from\s+sys\.databases\s+where\s+name\s*=\s*@name$", Options))
            {
                // The row holds only the name column, while sys.databases on a server has many
                // more.
                var databases = NewTable("name");
                var name = command.Parameters["@name"].Value as string;
                if (!string.IsNullOrEmpty(name) && File.Exists(CatalogFile(name)))
                    databases.Rows.Add(name);
                return databases.CreateDataReader();
            }
            if (Regex.IsMatch(sql, @"^RESTORE\s+HEADERONLY\s+FROM\s+DISK\s*=\s*@FilePath$", Options))
                return ReadBackupSets((string)command.Parameters["@FilePath"].Value);
            if ((match = Regex.Match(sql, @"FROM\s+INFORMATION_SCHEMA\.CONSTRAINT_COLUMN_USAGE\s+WHERE\s+TABLE_NAME\s*=\s*@tableName\s+AND\s+CONSTRAINT_NAME\s*=\s*'(?<name>[^']+)'$", Options)).Success)
                return ReadConstraintColumns(command, match.Groups["name"].Value);
            // The rewritten queries return only the name column, where sysobjects and sys.indexes
            // return full rows.
            sql = Regex.Replace(sql, @"^SELECT\s+\*\s+FROM\s+sysobjects\s+WHERE\s+name\s*=\s*@name\s+AND\s+xtype\s*=\s*'U'$",
                "SELECT name FROM sqlite_master WHERE type = 'table' AND name = @name", Options);
            sql = Regex.Replace(sql, @"^SELECT\s+\*\s+FROM\s+sys\.indexes\s+WHERE\s+name\s*=\s*@indexName\s+AND\s+object_id\s*=\s*OBJECT_ID\(@tableName\)$",
                "SELECT name FROM sqlite_master WHERE type = 'index' AND name = @indexName AND tbl_name = @tableName", Options);
            return ToSQLite(command, sql).ExecuteReader();
        }

        private static SQLiteConnection OpenFile(string file)
        {
            var connection = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = file }.ToString());
            connection.Open();
            return connection;
        }

        private static SQLiteCommand ToSQLite(SqlCommand command, string sql)
        {
            var sqliteCommand = new SQLiteCommand(sql, command.Connection.Inner, command.Transaction?.Inner);
            // Type, size and direction are dropped, so no output parameter is filled by a
            // statement run here; only RunProcedure sets one.
            foreach (var parameter in command.Parameters)
                sqliteCommand.Parameters.AddWithValue(parameter.ParameterName, parameter.Value ?? DBNull.Value);
            return sqliteCommand;
        }

        private static DataTable NewTable(string column)
        {
            var table = new DataTable();
            table.Columns.Add(column);
            return table;
        }

        private static int CreateDatabase(string catalog)
        {
            if (File.Exists(CatalogFile(catalog)))
                throw new InvalidOperationException($"Database '{catalog}' already exists.");
            Directory.CreateDirectory(DataFolder);
            SQLiteConnection.CreateFile(CatalogFile(catalog));
            return -1;
        }

        private static int RunProcedure(SqlCommand command)
        {
            switch (command.CommandText)
            {
                case "master.dbo.xp_instance_regread":
                    // The server's registry: data and log files in the catalogs' folder, backups in its Backup folder.
                    var value = command.Parameters["@RegValue"].Value as string;
                    var location = value == "BackupDirectory" ? Path.Combine(DataFolder, "Backup")
                        : value == "DefaultData" || value == "DefaultLog" ? DataFolder : null;
                    // Unlike the registry read it stands for, this also creates the folder it
                    // returns.
                    if (location != null)
                        Directory.CreateDirectory(location);
                    command.Parameters["@Location"].Value = (object)location ?? DBNull.Value;
                    return -1;
                case "master.dbo.xp_create_subdir":
                    Directory.CreateDirectory((string)command.Parameters["@Path"].Value);
                    return -1;
                default:
                    throw new NotSupportedException("Stored procedure not kept by the stand-in: " + command.CommandText);
            }
        }

        /// <summary>
        /// MERGE t [AS target] USING (SELECT v, ... | VALUES(v, ...)) AS source (c, ...) ON ... WHEN MATCHED THEN UPDATE SET ...
        /// WHEN NOT MATCHED THEN INSERT (...) VALUES (...): the UPDATE, then the INSERT when it changed no row.
        /// </summary>
        private static int Merge(SqlCommand command, string sql)
        {
            var match = Regex.Match(sql, @"^MERGE\s+(INTO\s+)?(?<table>\S+)(\s+AS\s+(?<target>\S+))?\s+USING\s*\(\s*(SELECT\s+(?<values>.*?)|VALUES\s*\((?<values>.*?)\))\s*\)"
                + @"\s*AS\s*(?<source>[^\s(]+)\s*\((?<columns>[^)]*)\)\s*ON\s*(?<on>.*?)\s+WHEN\s+MATCHED\s+THEN\s+UPDATE\s+SET\s+(?<set>.*?)"
                + @"\s+WHEN\s+NOT\s+MATCHED\s+THEN\s+INSERT\s*\((?<insert>[^)]*)\)\s*VALUES\s*\((?<insertValues>.*)\)\s*;?$", Options);
            if (!match.Success)
                throw new NotSupportedException("MERGE form not kept by the stand-in: " + sql);
            var table = match.Groups["table"].Value;
            var target = match.Groups["target"].Success ? match.Groups["target"].Value : table;
            var source = match.Groups["source"].Value;
            var values = match.Groups["values"].Value.Split(',');
            var columns = match.Groups["columns"].Value.Split(',');

            // source.c becomes its value, target.c becomes c
            string Rewrite(string text)
            {
                for (var i = 0; i < columns.Length; i++)
                    text = Regex.Replace(text, Regex.Escape(source) + @"\.\[?" + Regex.Escape(columns[i].Trim().Trim('[', ']')) + @"\]?(?!\w)",
                        values[i].Trim().Replace("$", "$$"));
                return Regex.Replace(text, Regex.Escape(target) + @"\.", "");
            }

            using (var update = ToSQLite(command, $"UPDATE {table} SET {Rewrite(match.Groups["set"].Value)} WHERE {Rewrite(match.Groups["on"].Value)}"))
            {
                var updated = update.ExecuteNonQuery();
                if (updated > 0)
                    return updated;
            }
            using (var insert = ToSQLite(command, $"INSERT INTO {table} ({match.Groups["insert"].Value}) VALUES ({Rewrite(match.Groups["insertValues"].Value)})"))
                return insert.ExecuteNonQuery();
        }

        private static DbDataReader ReadConstraintColumns(SqlCommand command, string constraintName)
        {
            // Only COLUMN_NAME is returned, and only for constraints written as CONSTRAINT name
            // UNIQUE (...) in the table's CREATE statement.
            var constraintColumns = NewTable("COLUMN_NAME");
            using (var createTable = ToSQLite(command, "SELECT sql FROM sqlite_master WHERE type = 'table' AND name = @tableName"))
            {
                var createSql = createTable.ExecuteScalar() as string ?? "";
                foreach (Match constraint in Regex.Matches(createSql, @"CONSTRAINT\s+\[?(?<name>\w+)\]?\s+UNIQUE\s*\((?<columns>[^)]*)\)", Options))
                {
                    if (string.Equals(constraint.Groups["name"].Value, constraintName, StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (var column in constraint.Groups["columns"].Value.Split(','))
                            constraintColumns.Rows.Add(column.Trim().Trim('[', ']'));
                    }
                }
            }
            return constraintColumns.CreateDataReader();
        }

        /// <summary>
        /// A backup file is a SQLite file of backup sets, each a whole copy of the catalog at its position (1, 2, ...).
        /// </summary>
        private static SQLiteConnection OpenBackupFile(string filePath, bool create)
        {
            if (!create && !File.Exists(filePath))
                throw new FileNotFoundException($"Cannot open backup device '{filePath}'.", filePath);
            var backup = OpenFile(filePath);
            using (var command = new SQLiteCommand("CREATE TABLE IF NOT EXISTS BackupSets (Position INTEGER PRIMARY KEY, BackupName TEXT, "
                                                   + "DatabaseName TEXT, BackupFinishDate TEXT, Data BLOB)", backup))
                command.ExecuteNonQuery();
            return backup;
        }

        private static int Backup(string catalog, SqlCommand command)
        {
            var copy = Path.GetTempFileName();
            try
            {
                using (var source = OpenCatalog(catalog))
                using (var target = OpenFile(copy))
                    source.BackupDatabase(target, "main", "main", -1, null, 0);
                using (var backup = OpenBackupFile((string)command.Parameters["@FilePath"].Value, true))
                using (var insert = new SQLiteCommand("INSERT INTO BackupSets (BackupName, DatabaseName, BackupFinishDate, Data) "
                                                      + "VALUES (@BackupName, @DatabaseName, @BackupFinishDate, @Data)", backup))
                {
                    insert.Parameters.AddWithValue("@BackupName", command.Parameters.FirstOrDefault(p => p.ParameterName == "@BackupName")?.Value);
                    insert.Parameters.AddWithValue("@DatabaseName", catalog);
                    insert.Parameters.AddWithValue("@BackupFinishDate", DateTime.Now.ToString("s"));
                    insert.Parameters.AddWithValue("@Data", File.ReadAllBytes(copy));
                    insert.ExecuteNonQuery();
                }
                return -1;
            }
            finally
            {
                File.Delete(copy);
            }
        }

        private static DbDataReader ReadBackupSets(string filePath)
        {
            // RESTORE HEADERONLY on a server returns many more columns; this gives only these
            // four.
            var sets = new DataTable();
            using (var backup = OpenBackupFile(filePath, false))
            using (var select = new SQLiteCommand("SELECT BackupName, DatabaseName, Position, BackupFinishDate FROM BackupSets ORDER BY Position", backup))
            using (var reader = select.ExecuteReader())
                sets.Load(reader);
            return sets.CreateDataReader();
        }

        private static int Restore(string catalog, string filePath, int position)
        {
            var copy = Path.GetTempFileName();
            try
            {
                using (var backup = OpenBackupFile(filePath, false))
                using (var select = new SQLiteCommand("SELECT Data, DatabaseName FROM BackupSets WHERE Position = " + position, backup))
                using (var reader = select.ExecuteReader())
                {
                    if (!reader.Read())
                        throw new InvalidOperationException($"The backup set at position {position} is not in '{filePath}'.");
                    // As the server does without REPLACE: an existing catalog is restored from its own backup sets only.
                    if (File.Exists(CatalogFile(catalog)) && !string.Equals(reader.GetString(1), catalog, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException($"The backup set holds a backup of a database other than the existing '{catalog}' database.");
                    File.WriteAllBytes(copy, (byte[])reader[0]);
                }
                Directory.CreateDirectory(DataFolder);
                using (var source = OpenFile(copy))
                using (var target = OpenFile(CatalogFile(catalog)))
                    source.BackupDatabase(target, "main", "main", -1, null, 0);
                return -1;
            }
            finally
            {
                File.Delete(copy);
            }
        }
    }
}
