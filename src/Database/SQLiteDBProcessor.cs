/*
 * Carries out the database operations of ADBProcessor on the SQLite file named by _dbName. One
 * connection is opened lazily, only once the file exists, and is kept until Close; every command
 * runs on it. At most one explicit transaction is tracked in _transaction: BeginTransaction sets
 * it, the returned scope clears it through a callback, and the batch insert methods either join it
 * or wrap their work in a local transaction. Table, column and condition text is built into the
 * SQL strings, while inserted and updated values are passed as command parameters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using FenroNor.AcPlantCommon;
using DialogResult = System.Windows.Forms.DialogResult;
using log4net;
using FenroNor.PlantToolLogger;
using FenroNor.PlantToolsCommon;

namespace FenroNor.AcPlant.Database
{
    public class SQLiteDBProcessor : ADBProcessor, IDisposable
    {
        private SQLiteConnection _dbConnection;
        private SQLiteTransaction _transaction;

        /// <summary>
        /// Resolved through LogHelper on each use; only the batch insert logs, to warn about
        /// missing keys.
        /// </summary>
        static ILog Log => LogHelper.Log();

        /// <summary>
        /// Returns null while the file is missing. Once opened, the same connection is reused until
        /// Close sets it to null, and the next access then opens a new one.
        /// </summary>
        SQLiteConnection DbConnection
        {
            get
            {
                if (_dbConnection == null && IsDBExists())
                {
                    _dbConnection = new SQLiteConnection(connectionString);
                    _dbConnection.Open();
                }

                return _dbConnection;
            }
        }

        /// <summary>
        /// Each pair of backslashes in the base string becomes three; for example, \\server\share
        /// becomes \\\server\share.
        /// </summary>
        protected override string connectionString => base.connectionString.Replace(@"\\", @"\\\");

        public SQLiteDBProcessor(string dbName) : base(dbName)
        {
        }
        public override IDBTransactionScope BeginTransaction()
        {
            // Allows only one transaction per processor, so a second call before the first scope
            // ends throws.
            if (_transaction != null)
            {
                throw new InvalidOperationException(
                    "A transaction is already active on this processor.");
            }

            // A null connection here means the file does not exist, because the getter opens a
            // connection whenever it does.
            if (DbConnection == null)
            {
                throw new InvalidOperationException(
                    "Cannot begin a transaction, the database does not exist: <" + _dbName + ">");
            }

            _transaction = DbConnection.BeginTransaction();

            // Clearing the field lets a later BeginTransaction succeed and lets Close run; the
            // scope is given this callback.
            void OnCommitOrRollback() => _transaction = null;

            return new DBTransactionScope(_transaction, OnCommitOrRollback);
        }
        /// <summary>
        /// Create a database
        /// </summary>
        public override void CreateDataBase()
        {
            // Returns early for an existing file, so repeated calls leave that file and its data
            // untouched.
            if (IsDBExists())
            {
                return;
            }

            if (string.IsNullOrEmpty(_dbName))
            {
                throw new NullReferenceException("Path to database generated not properly");
            }
            // Creates any missing parent folders before the empty database file is created.
            Directory.CreateDirectory(Path.GetDirectoryName(_dbName));
            SQLiteConnection.CreateFile(_dbName);
        }

        /// <summary>
        /// Delete a database
        /// </summary>
        public override void DeleteDataBase()
        {
            if (IsDBExists())
            {
                // Removes the file only; a connection already cached in _dbConnection is not
                // closed here.
                File.Delete(_dbName);
            }
        }

        /// <summary>
        /// Create a table
        /// </summary>
        /// <param name="name">name of the new table</param>
        /// <param name="columns">Column names and data types in the format of ["idColumn" : "INT"] or ["nameColumn", "Varchar(32)"]</param>
        /// <param name="unique">The columns with unique constraint</param>
        /// <param name="onConflict">With constraints: ABORT, ROLLBACK, FAIL, IGNORE or REPLACE</param>
        public override void CreateTable(
            string name,
            Dictionary<string, string> columns = null,
            List<string> unique = null,
            string onConflict = null)
        {
            // Example: columns {PnPID: INT, Tag: VARCHAR(255)}, unique [PnPID] and onConflict
            // IGNORE give CREATE TABLE IF NOT EXISTS [T](PnPID INT,Tag VARCHAR(255),UNIQUE(PnPID)
            // ON CONFLICT IGNORE); IF NOT EXISTS leaves an existing table unchanged.
            var sqlCommand = "CREATE TABLE IF NOT EXISTS [" + name + "]";
            string columnsCommand = "";
            
            if (columns != null && columns.Count > 0)
            {
                List<string> columnDataList = new List<string>();
                foreach (var m in columns)
                {
                    columnDataList.Add(m.Key + " " + m.Value);
                }

                columnsCommand = string.Join(",", columnDataList.ToArray());
                sqlCommand += "(" + columnsCommand;

                var uniqueConstraint = "";
                // unique and onConflict are used only when columns are given; without columns the
                // statement is just CREATE TABLE IF NOT EXISTS [T];.
                if (unique != null && unique.Count > 0)
                {
                    uniqueConstraint = ",UNIQUE(" + string.Join(",", unique.ToArray()) + ")";
                }
                sqlCommand += uniqueConstraint;

                if (!string.IsNullOrEmpty(onConflict))
                {
                    sqlCommand += " ON CONFLICT " + onConflict;
                }
                sqlCommand += ")";
            }

            sqlCommand += ";";

            //Create table
            SQLiteCommand command = new SQLiteCommand(sqlCommand, DbConnection);
            command.ExecuteNonQuery();
        }
        public override void AddColumn(string tableName, string name, string type)
        {
            // The existence check means repeated calls add each column at most once, which
            // ChangeLog.InitializeDb relies on when it passes every column for an existing table.
            if (ContainsColumn(tableName, name))
            {
                return;
            }

            string sqlCommand = "ALTER TABLE [" + tableName + "] ADD COLUMN [" + name + "] " + type + ";";

            SQLiteCommand command = new SQLiteCommand(sqlCommand, DbConnection);
            command.ExecuteNonQuery();
        }
        /// <summary>
        /// Check if a table contains a given column.
        /// </summary>
        /// <param name="tableName">name of the table to check</param>
        /// <param name="name">name of the column to check</param>
        public override bool ContainsColumn(string tableName, string name)
        {
            // Returns false for a missing file before DbConnection would be null.
            if (!IsDBExists())
            {
                return false;
            }
            
            // Reads the connection's COLUMNS schema table and filters it by column name and table
            // name with a DataTable filter expression.
            DataRow[] rows = DbConnection.GetSchema("COLUMNS")
                .Select("COLUMN_NAME = '" + name 
                        + "' AND TABLE_NAME = '" + tableName + "'");
            
            return rows.Length != 0;
        }

        /// <summary>
        /// Insert a new row in the given table with the given values
        /// </summary>
        /// <param name="tableName">Name of the table to insert data</param>
        /// <param name="data">The data, containing the column and values</param>
        public override void Insert(string tableName, Dictionary<string, object> data)
        {
            // Keys serve as both column names and parameter names; for example, {A: 1, B: x} gives
            // INSERT INTO T (A, B) VALUES (@A, @B) with @A = 1 and @B = x.
            string nameColumns = string.Join(", ", data.Keys);

            var nameParamColumns = "@" + string.Join(", @", data.Keys);

            SQLiteCommand command = new SQLiteCommand(string.Format("INSERT INTO {0} ({1}) VALUES ({2})",
                tableName, nameColumns, nameParamColumns), DbConnection);

            foreach (var param in data)
            {
                command.Parameters.AddWithValue("@" + param.Key, param.Value);
            }
            command.ExecuteNonQuery();
        }
        /// <summary>
        /// Insert multiple records in the table with a single command. 
        /// This method uses SQLiteCommand to execute batch inserts more efficiently by reusing the same command object with different parameters. 
        /// It collects all records in a list and iterates over them to set the parameters for each insert operation, executing the command once per record.
        /// This approach reduces the overhead of creating multiple command objects and preparing SQL statements for each insert, 
        /// improving performance when inserting large datasets. 
        /// All inserts are performed within the same transaction, ensuring atomicity.
        /// </summary>
        /// <param name="tableName">Name of the table to insert data</param>
        /// <param name="records">Records to be inserted. This is a list of dictionaries 
        /// where each dictionary represents a row of data to insert</param>
        public override void Insert(string tableName, List<Dictionary<string, object>> records)
        {
            if (records.Count == 0)
            {
                return;
            }

            // The column list comes from the first record only: later records missing a key get
            // DBNull, and keys that appear only in later records are not inserted.
            string[] keys = new List<string>(records[0].Keys).ToArray();
            string nameColumns = string.Join(", ", keys);

            var nameParamColumns = "@" + string.Join(", @", keys);

            string sql = $"INSERT INTO {tableName} ({nameColumns}) VALUES ({nameParamColumns})";

            // With an outer transaction active, the inserts join it and leave commit or rollback
            // to its owner. Otherwise a local transaction commits all rows at once, or rolls all
            // of them back on any exception before rethrowing.
            bool startedLocalTransaction = _transaction == null;
            var transaction = startedLocalTransaction 
                ? DbConnection.BeginTransaction() 
                : _transaction;
            try
            {
                using (var cmd = new SQLiteCommand(sql, DbConnection))
                {
                    foreach (var record in records)
                    {
                        foreach (var key in keys)
                        {
                            if (record.ContainsKey(key))
                            {
                                cmd.Parameters.AddWithValue("@" + key, record[key]);
                            }
                            else
                            {
                                Log.Warn($"Warning: The key '{key}' is missing in the record. " +
                                          $"Defaulting to DBNull for database insertion.");

                                cmd.Parameters.AddWithValue("@" + key, DBNull.Value);
                            }
                        }

                        // Binds each execution to the chosen transaction so the row belongs to it.
                        cmd.Transaction = transaction;
                        cmd.ExecuteNonQuery();
                    }
                }

                if (startedLocalTransaction)
                {
                    transaction.Commit();
                }
            }
            catch (Exception)
            {
                if (startedLocalTransaction)
                {
                    transaction.Rollback();
                }
                throw;
            }
        }
        public override void UpdateOrInsert(string tableName, List<Dictionary<string, object>> records)
        {
            if (records.Count == 0)
            {
                return;
            }

            // Keys again come from the first record, but here a later record missing one of them
            // throws KeyNotFoundException, which rolls back a local transaction.
            string[] keys = new List<string>(records[0].Keys).ToArray();
            string nameColumns = string.Join(", ", keys);

            var nameParamColumns = "@" + string.Join(", @", keys);

            // With INSERT OR REPLACE, SQLite first deletes any existing row that conflicts on a
            // unique or primary key, so each record either replaces that row or adds a new one.
            string sql = $"INSERT OR REPLACE INTO {tableName} ({nameColumns}) VALUES ({nameParamColumns})";

            bool startedLocalTransaction = _transaction == null;
            var transaction = startedLocalTransaction ? DbConnection.BeginTransaction() : _transaction;
            try
            {
                using (var cmd = new SQLiteCommand(sql, DbConnection))
                {
                    foreach (var record in records)
                    {
                        foreach (var key in keys)
                        {
                            cmd.Parameters.AddWithValue("@" + key, record[key]);
                        }

                        cmd.Transaction = transaction;
                        cmd.ExecuteNonQuery();
                    }
                }

                if (startedLocalTransaction)
                {
                    transaction.Commit();
                }
            }
            catch (Exception)
            {
                if (startedLocalTransaction)
                {
                    transaction.Rollback();
                }
                throw;
            }
        }
        public override bool IsIndexed(string tableName, string column, string indexName)
        {
            var cmd = new SQLiteCommand("PRAGMA index_list(" + tableName + ")", DbConnection);
            var dt = new DataTable();
            dt.Load(cmd.ExecuteReader());
            foreach (DataRow row in dt.Rows)
            {
                // An index with that name that does not include the column still gives false.
                if ((string)row["name"] == indexName)
                {
                    cmd = new SQLiteCommand("PRAGMA index_info(" + indexName + ")", DbConnection);
                    var dt2 = new DataTable();
                    dt2.Load(cmd.ExecuteReader());
                    foreach (DataRow row2 in dt2.Rows)
                    {
                        if ((string)row2["name"] == column)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Has no IF NOT EXISTS, so an existing index name makes this throw; ChangeLog calls it
        /// only after IsIndexed reports false.
        /// </summary>
        public override void CreateIndex(string tableName, string column, string indexName)
        {
            // Create index
            var command = new SQLiteCommand(
                "CREATE INDEX " + indexName +
                " ON " + tableName +
                " (" + column + ")", DbConnection);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Extract the data from table with the given parameters
        /// </summary>
        /// <param name="tableName">The name of the table to extract data</param>
        /// <param name="columns">The name of the columns to extract [null, empty] selects all the columns</param>
        /// <param name="conditions">conditions to filter the data.</param>
        public override DataTable Select(string tableName, string[] columns, string[] conditions)
        {
            // Example: null columns with conditions [Status = 'x', Tag = 'y'] give SELECT * FROM T
            // WHERE Status = 'x' AND Tag = 'y'.
            var sqlCommand = "SELECT ";
            string columnsCommand;
            if (columns != null && columns.Length > 0)
                columnsCommand = string.Join(",", columns);
            else
                columnsCommand = "*";

            sqlCommand += columnsCommand + " FROM " + tableName;
            string conditionCommand = "";
            if (conditions != null && conditions.Length > 0)
            {
                conditionCommand = " WHERE " + string.Join(" AND ", conditions);
            }

            sqlCommand += conditionCommand;

            IDataReader rdr = new SQLiteCommand(sqlCommand, DbConnection).ExecuteReader();

            DataTable dtable = new DataTable();
            // Loading inside a DataSet with EnforceConstraints off stops schema constraints from
            // the reader from failing the load; removing the table afterwards returns it detached
            // from the set.
            using (var ds = new DataSet { EnforceConstraints = false })
            {
                ds.Tables.Add(dtable);
                dtable.Load(rdr);
                ds.Tables.Remove(dtable);
            }

            return dtable;
        }
        public override void Update(string tableName, Dictionary<string, object> data, string[] conditions)
        {
            // Example: data {A: 1, B: x} with conditions [Id = 3] gives UPDATE T SET A=@A,B=@B
            // WHERE Id = 3; with no conditions, every row of the table is updated.
            string sqlCommand = "UPDATE " + tableName + " SET ";

            List<string> columnDataList = new List<string>();
            foreach (var m in data)
            {
                string newValue = string.Format("{0}=@{0}", m.Key);
                columnDataList.Add(newValue);
            }

            var columnsCommand = string.Join(",", columnDataList.ToArray());

            sqlCommand += columnsCommand;
            string conditionCommand = "";
            if (conditions != null && conditions.Length > 0)
            {
                conditionCommand = " WHERE " + string.Join(" AND ", conditions);
            }

            sqlCommand += conditionCommand;

            using (SQLiteCommand command = new SQLiteCommand(sqlCommand, DbConnection))
            {
                foreach (var param in data)
                {
                    command.Parameters.AddWithValue("@" + param.Key, param.Value);
                }

                command.ExecuteNonQuery();
            }
        }

        public override void Delete(string tableName, string[] conditions)
        {
            // With null or empty conditions, the statement has no WHERE clause and deletes every
            // row.
            string sqlCommand = "DELETE FROM [" + tableName + "]";

            string conditionCommand = "";
            if (conditions != null && conditions.Length > 0)
            {
                conditionCommand = " WHERE " + string.Join(" AND ", conditions);
            }
            sqlCommand += conditionCommand;

            using (SQLiteCommand command = new SQLiteCommand(sqlCommand, DbConnection))
            {
                command.ExecuteNonQuery();
            }
        }

        public override IDataReader ExecuteReader(string query)
        {
            // The reader runs on the cached connection and stays open until the caller disposes
            // it.
            SQLiteCommand command = new SQLiteCommand(query, DbConnection);
            return command.ExecuteReader();
        }
        
        /// <summary>
        /// Close and disconnect the database.
        /// </summary>
        public override void Close()
        {
            // Refuses to close while a transaction is open, so the scope must end before the
            // connection can close.
            if (_transaction != null)
            {
                throw new InvalidOperationException(
                    "Cannot close the connection while a transaction is active.");
            }

            // Setting the field to null makes the next DbConnection access open a fresh
            // connection.
            _dbConnection?.Close();
            _dbConnection?.Dispose();
            _dbConnection = null;
            // Forcing a collection and waiting for finalizers lets objects still tied to the old
            // connection be finalized before Close returns.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        public override IADBProcessor Create(string path)
        {
            // Each new processor has its own lazily opened connection and its own transaction
            // state.
            return new SQLiteDBProcessor(path);
        }

        public override DataTable ExecuteQuery(string query)
        {
            // Unlike ExecuteReader, this loads the whole result and disposes the command and
            // reader before returning.
            DataTable dt = new DataTable();
            using (var command = new SQLiteCommand(query, DbConnection))
            {
                using (var reader = command.ExecuteReader())
                {
                    dt.Load(reader);
                }
            }
            return dt;
        }

        public override void ExecuteNonQuery(string query)
        {
            using (var command = new SQLiteCommand(query, DbConnection))
            {
                command.ExecuteNonQuery();
            }
        }

        public override bool HasConnection()
        {
            // Reading DbConnection opens the connection as a side effect when the file exists, so
            // this returns false only when the file is missing.
            return DbConnection != null;
        }

        public override bool IsDBExists()
        {
            // Checks only that the file exists, not that it is a valid SQLite database.
            return File.Exists(_dbName);
        }

        public override bool IsTableExists(string tableName)
        {
            if (IsDBExists())
            {
                // Binds the table name as a parameter in the sqlite_master lookup; any returned
                // row means the table exists.
                string sql = "SELECT name FROM sqlite_master WHERE type='table' AND name=@name;";
                using (var command = new SQLiteCommand(sql, DbConnection))
                {
                    command.Parameters.AddWithValue("@name", tableName);
                    using (var reader = command.ExecuteReader())
                    {
                        return reader.HasRows;
                    }
                }
            }
            return false;
        }

        public override bool IsSQLite()
        {
            return true;
        }

        public void Dispose()
        {
            // Disposes the cached connection without the transaction check or field reset that
            // Close performs.
            _dbConnection?.Dispose();
        }
    }
}
