/*
 * Carries out database work against SQL Server through one SqlConnection that the class opens
 * lazily and shares. That connection opens without a catalog, and IsDBExists or CreateDataBase
 * switch it to the named database, so calls on tables reach that database only after one of them
 * has run. IsTableExists calls IsDBExists itself. A transaction begun by BeginTransaction is kept
 * in a field and attached to every command that CreateCommand builds, while UpdateOrInsert opens
 * its own transaction when none is active. Insert builds MERGE statements keyed on the columns of
 * the unique constraint that CreateTable names and GetConstraintFields looks up.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using FenroNor.AcPlant.Database;
using FenroNor.AcPlantCommon;
using Microsoft.Data.SqlClient;

namespace FenroNor.AcPlant.Database;

public class MSSqlDBProcessor(string dbName, string user, string password) : ADBProcessor(dbName), IDisposable
{
    /// <summary>
    /// Created on first use by the DbConnection getter and reused by every command, so each
    /// operation and the current database choice share this one connection.
    /// </summary>
    private SqlConnection _dbConnection;
    /// <summary>
    /// Non-null only between BeginTransaction and the scope's callback, which sets it back to null;
    /// while it is set, CreateCommand enlists each command in it.
    /// </summary>
    private SqlTransaction _transaction;
    /// <summary>
    /// Appended to the connection string only when not empty.
    /// </summary>
    private readonly string _user = user;
    private readonly string _password = password;

    private SqlConnection DbConnection
    {
        get
        {
            if (_dbConnection is null)
            {
                // The catalog is removed so that opening works even before the database exists;
                // IsDBExists and CreateDataBase later call ChangeDatabase on this connection.
                var builder = new SqlConnectionStringBuilder(connectionString);
                builder.Remove("Initial Catalog");
                _dbConnection = new SqlConnection(builder.ConnectionString);
                _dbConnection.Open();
            }

            return _dbConnection;
        }
    }

    protected override string connectionString
    {
        // Adds credentials and the encryption setting to the base string, for example a base of
        // "Server=s;" with user u and password p gives "Server=s;User
        // Id=u;Password=p;Encrypt=False;".
        get
        {
            var result = base.connectionString;
            if (!string.IsNullOrEmpty(_user))
                result += $"User Id={_user};";
            if (!string.IsNullOrEmpty(_password))
                result += $"Password={_password};";
            // Added on every call, whether or not credentials were given.
            result += "Encrypt=False;";
            return result;
        }
    }

    public override bool HasConnection()
    {
        // Reading the property opens the connection on first use, so this returns true or lets the
        // failure to open propagate.
        return DbConnection is not null;
    }

    public override IDBTransactionScope BeginTransaction()
    {
        // Only one transaction can be held at a time, because _transaction is a single field
        // shared by all commands.
        if (_transaction is not null)
        {
            throw new InvalidOperationException("A transaction is already active on this processor.");
        }

        _transaction = DbConnection.BeginTransaction();
        // The callback clears the field, so a later BeginTransaction can start a new transaction
        // and new commands stop enlisting in the old one.
        return new DBTransactionScope(_transaction, () => { _transaction = null; }
        );
    }

    private SqlCommand CreateCommand(string sql)
    {
        // SqlClient rejects a command on a connection with a pending transaction unless the
        // command carries that transaction, so it is set here whenever one is active.
        return new SqlCommand(sql, DbConnection) { Transaction = _transaction };
    }

    private DataTable ExecuteParameterizedQuery(string query, Dictionary<string, object> parameters)
    {
        var command = CreateCommand(query);
        foreach (var parameter in parameters)
            command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
        var result = new DataTable();
        using (var reader = command.ExecuteReader())
            result.Load(reader);
        return result;
    }


    public override bool IsDBExists()
    {
        // While a transaction is active the check is skipped and the database is taken to exist,
        // so the shared connection is not switched in the middle of that transaction.
        if (_transaction is not null)
            return true;
        try
        {
            // Not connected to the DB to check for DB existence, so use sys.Databases to check for DB existence.
            var query = "select * from sys.Databases where Name=@name";
            DbConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);
            builder.Remove("Initial Catalog");
            var result = new DataTable();
            // A separate short-lived connection without a catalog does the lookup, so the shared
            // connection is not touched unless the database is found.
            using (var connection = new SqlConnection(builder.ConnectionString))
            {
                var command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("@name", (object)_dbName ?? DBNull.Value);
                connection.Open();
                var reader = command.ExecuteReader();
                result.Load(reader);
            }

            // When no row matches the name, false is returned and the shared connection stays on
            // whatever database it already used.
            if (result is null || result.Rows.Count <= 0) return false;
            // Database found, so connect to it.
            DbConnection.ChangeDatabase(_dbName);
            return true;
        }
        catch (Exception)
        {
            // Any failure, whether connecting, querying or switching, is reported as the database
            // not existing.
            return false;
        }
    }

    public override bool IsTableExists(string tableName)
    {
        // IsDBExists also switches the shared connection to the database, so the sysobjects query
        // below looks at that database's tables.
        if (IsDBExists())
        {
            // An xtype of 'U' limits the match to user tables.
            var sql = "SELECT * FROM sysobjects WHERE name = @name AND xtype = 'U'";
            var result = ExecuteParameterizedQuery(sql, new Dictionary<string, object> { ["@name"] = tableName });
            if (result is not null && result.Rows.Count > 0)
                return true;
            return false;
        }

        return false;
    }

    public override void AddColumn(string tableName, string name, string type)
    {
        // Returns without change when the column is already there, so calling it again is
        // harmless.
        if (ContainsColumn(tableName, name)) return;
        var sql = $"ALTER TABLE [{tableName}] ADD [{name}] {type};";
        ExecuteNonQuery(sql);
    }

    public override bool ContainsColumn(string tableName, string name)
    {
        // Reads the COLUMNS schema of the connection's current database and filters it with a
        // DataTable filter expression on both names.
        var rows = DbConnection.GetSchema("COLUMNS").Select($"COLUMN_NAME = '{name}' AND TABLE_NAME = '{tableName}'");
        return rows.Length != 0;
    }

    public override void CreateDataBase()
    {
        // Returns early when the database exists; IsDBExists has already switched the connection
        // to it in that case.
        if (IsDBExists()) return;

        var sql = $"CREATE DATABASE [{_dbName}]";
        ExecuteNonQuery(sql);
        // Switches the shared connection to the new database so later table calls run there.
        DbConnection.ChangeDatabase(_dbName);

        if (_grantPublicRole)
        {
            // Selects the new database before the grant so that the permission applies inside it.
            ExecuteNonQuery($"use [{_dbName}]");
            ExecuteNonQuery("grant control to public");
        }
    }

    public override void DeleteDataBase()
    {
    }

    public override void CreateTable(string name, Dictionary<string, string> columns = null,
        List<string> unique = null, string onConflict = null)
    {
        // Returns without change when the table exists, so repeated calls are harmless.
        if (IsTableExists(name)) return;
        var sql = $"CREATE TABLE [{name}]\n";
        var definition = "";
        // With no columns the statement is just CREATE TABLE followed by the name, and the unique
        // list is not used.
        if (columns != null && columns.Count > 0)
        {
            var columnDefinitions = new List<string>();
            foreach (var column in columns)
                columnDefinitions.Add($"[{column.Key}] {column.Value}");

            definition = string.Join(",\n\t", columnDefinitions.ToArray());
            sql += "(" + definition;
            var uniqueClause = "";
            // For columns {Id: "INT", Name: "NVARCHAR(50)"} and unique [Id] this produces ([Id]
            // INT, [Name] NVARCHAR(50), CONSTRAINT unique_constaraint UNIQUE(Id)); Insert later
            // finds the constraint by exactly this name.
            if (unique != null && unique.Count > 0)
                uniqueClause = ",\n\tCONSTRAINT unique_constaraint UNIQUE(" + string.Join(",", unique.ToArray()) +
                               ")\n";

            sql += uniqueClause + ")";
        }

        ExecuteNonQuery(sql);
    }

    public override void UpdateOrInsert(string tableName, List<Dictionary<string, object>> records)
    {
        if (records.Count == 0)
            return;

        // The column set comes from the first record, so every record must hold all of these keys;
        // a missing key throws KeyNotFoundException at rec[col].
        var columns = records[0].Keys.ToArray(); // Columns: field1, field2, field3
        var columnList = string.Join(", ", columns); // field1, field2, field3
        // The first column is the match key: for records with keys Id and Name, a row whose Id
        // equals the given @Id has its Id and Name updated, and otherwise a new row is inserted.
        var paramList = "@" + string.Join(", @", columns); // @field1, @field2, @field3
        // For SQL server you must specify the complete value, VALUES('value') and not 'value'
        // and you don't need to specify the table name, Source implies the new insert record
        var sql = $@"
      MERGE INTO {tableName}
      USING (VALUES({paramList})) AS vals({columnList})
      ON {tableName}.{columns[0]} = vals.{columns[0]}
      WHEN MATCHED THEN
         UPDATE SET
            {string.Join(", ", columns.Select(f => f + " = vals." + f))}
      WHEN NOT MATCHED THEN
         INSERT ({columnList})
         VALUES ({string.Join(", ", columns.Select(f => "vals." + f))});";

        // Check if a transaction exists on current connection
        var isLocalTransaction = _transaction is null;
        // Uses the processor's transaction when one is active; otherwise it starts its own so that
        // all records are written or none are.
        var transaction = isLocalTransaction ? DbConnection.BeginTransaction() : _transaction;

        try
        {
            using var cmd = new SqlCommand(sql, DbConnection);
            foreach (var rec in records)
            {
                // Each entry needs its own parameter list
                cmd.Parameters.Clear();
                foreach (var col in columns)
                {
                    cmd.Parameters.AddWithValue("@" + col, rec[col] ?? DBNull.Value);
                }

                // Add created transaction to the command
                cmd.Transaction = transaction;
                cmd.ExecuteNonQuery();
            }

            // Only a transaction started here is committed here; an outer transaction is left for
            // its owner to commit.
            if (isLocalTransaction)
            {
                transaction.Commit();
            }
        }
        catch (Exception)
        {
            // Only the transaction started here is rolled back, and the exception is rethrown so
            // the caller can handle it.
            if (isLocalTransaction)
            {
                transaction.Rollback();
            }

            throw;
        }
    }

    public override bool IsIndexed(string tableName, string column, string indexName)
    {
        // OBJECT_ID turns the table name into the object id that sys.indexes uses, so only an
        // index with that name on that table counts.
        var sql = "SELECT * FROM sys.indexes WHERE name = @indexName AND object_id = OBJECT_ID(@tableName)";
        return ExecuteParameterizedQuery(sql,
            new Dictionary<string, object> { ["@indexName"] = indexName, ["@tableName"] = tableName }).Rows.Count > 0;
    }

    public override void CreateIndex(string tableName, string column, string indexName)
    {
        var sql = $"CREATE INDEX {indexName} ON {tableName} ({column})";
        ExecuteNonQuery(sql);
    }

    public override DataTable Select(string tableName, string[] columns, string[] conditions)
    {
        var sql = "SELECT ";
        var columnSelect = "";
        if (columns is not null && columns.Length != 0)
        {
            // The given columns and the condition strings go into the SQL text as written; the
            // conditions are joined with AND.
            columnSelect = string.Join(",", columns);
        }
        else
        {
            columnSelect = "*";
        }

        sql += columnSelect;
        sql += $" FROM {tableName}";
        var clause = "";
        if (conditions is not null && conditions.Length != 0)
        {
            clause = " WHERE " + string.Join(" AND ", conditions);
        }

        sql += clause;
        return ExecuteQuery(sql);
    }

    public override void Insert(string tableName, Dictionary<string, object> data)
    {
        // The columns of unique_constaraint decide how a row is matched; an empty list leads to a
        // plain INSERT below.
        var constraintFields = GetConstraintFields(tableName);
        var tableAlias = "[Target]";
        var sourceAlias = "[Source]";
        var columnAliases = new List<string>();
        var columnAliasClause = "";

        var columnNames = new List<string>();
        var columnNameClause = "";

        var columnEqualsClause = new List<string>();
        var columnEqualsCondition = "";

        var columnConstraintUpdateClause = new List<string>();
        var columnConstraintUpdateClauseText = "";

        var insertColumnClause = new List<string>();
        var insertColumnClauseText = "";

        var insertcolumnValueClause = new List<string>();
        var columnValues = "";

        var command = new SqlCommand();
        foreach (var entry in data)
        {
            var columnAlias = $"@{entry.Key}";
            var columnName = $"[{entry.Key}]";
            var value = entry.Value;
            if (value is null) value = DBNull.Value;
            command.Parameters.AddWithValue(columnAlias, value);
            // Only constraint columns feed the MERGE source and its ON clause; every column is
            // still updated on a match and inserted otherwise.
            if (constraintFields.Contains(entry.Key))
            {
                columnAliases.Add(columnAlias);
                columnNames.Add(columnName);

                columnEqualsClause.Add(tableAlias + "." + columnName + "=" + sourceAlias + "." + columnName);
            }

            columnConstraintUpdateClause.Add(tableAlias + "." + columnName + "=" + columnAlias);
            insertColumnClause.Add(columnName);
            insertcolumnValueClause.Add(columnAlias);
        }

        columnAliasClause = string.Join(",", columnAliases);
        columnNameClause = string.Join(",", columnNames);
        columnEqualsCondition = string.Join(" AND ", columnEqualsClause);
        columnConstraintUpdateClauseText = string.Join(",", columnConstraintUpdateClause);
        insertColumnClauseText = string.Join(",", insertColumnClause);
        columnValues = string.Join(",", insertcolumnValueClause);

        // For data {Id: 1, Name: "a"} with constraint column Id, the source is SELECT @Id AS
        // [Source] ([Id]), matched ON [Target].[Id]=[Source].[Id], and then either both columns
        // are updated or both are inserted.
        var queryText = $@"MERGE {tableName} AS {tableAlias}
USING (SELECT {columnAliasClause})
AS {sourceAlias} ({columnNameClause})
ON({columnEqualsCondition})
WHEN MATCHED THEN  UPDATE SET {columnConstraintUpdateClauseText}
WHEN NOT MATCHED THEN  INSERT ({insertColumnClauseText})
VALUES ({columnValues});";

       
        // Without a unique constraint there is nothing to match on, so the MERGE text is replaced
        // by a plain INSERT that reuses the same parameters.
        if (constraintFields == null || constraintFields.Count == 0)
        {
          queryText =
            $@"INSERT INTO {tableName} ({insertColumnClauseText}) VALUES ({columnValues})";
       }
        command.CommandText = queryText;
        command.Connection = DbConnection;
        command.Transaction = _transaction;
        command.ExecuteNonQuery();
    }

    public override void Insert(string tableName, List<Dictionary<string, object>> records)
    {
        // Each record is written by its own statement; they share the processor's transaction only
        // when one is active.
        foreach (var record in records)
            Insert(tableName, record);
    }

    public override void Update(string tableName, Dictionary<string, object> data, string[] conditions)
    {
        var sql = "UPDATE " + tableName + " SET ";
        var list = new List<string>();
        // Add values as you do in an INSERT statement
        foreach (var pair in data)
            list.Add($"[{pair.Key}]=@{pair.Key}");

        var clause = string.Join(",", list.ToArray());
        sql += clause;
        var condition = "";
        if (conditions is not null && conditions.Length != 0)
            condition = " WHERE " + string.Join(" AND ", conditions);

        sql += condition;
        var command = CreateCommand(sql);
        // Add an SQL parameter for each value
        foreach (var pair in data)
            command.Parameters.AddWithValue("@" + pair.Key, pair.Value ?? DBNull.Value);

        command.ExecuteNonQuery(); // Execute the command
    }

    public override void Delete(string tableName, string[] conditions)
    {
        var sql = "DELETE FROM " + tableName + " ";
        // With no conditions there is no WHERE clause, so every row in the table is deleted.
        if (conditions is not null && conditions.Length != 0)
            sql += " WHERE " + string.Join(" AND ", conditions);

        ExecuteNonQuery(sql);
    }

    public override IDataReader ExecuteReader(string query)
    {
        var command = CreateCommand(query);
        // The open reader goes back to the caller, who must close it.
        return command.ExecuteReader();
    }

    public override void Close()
    {
    }

    public override IADBProcessor Create(string path)
    {
        // Builds a processor for another database name with the same credentials; it opens its own
        // connection on first use.
        return new MSSqlDBProcessor(path, _user, _password);
    }

    public override void ExecuteNonQuery(string query)
    {
        var command = CreateCommand(query);
        command.ExecuteNonQuery();
    }

    public override DataTable ExecuteQuery(string query)
    {
        var command = CreateCommand(query);
        var reader = command.ExecuteReader();
        var result = new DataTable();
        // The whole result is loaded into memory before the table is returned.
        result.Load(reader);
        return result;
    }

    public void Dispose()
    {
        // Nothing needs closing when no operation has touched DbConnection.
        if (_dbConnection is not null)
        {
            _dbConnection.Close();
            _dbConnection.Dispose();
        }
    }

    private List<string> GetConstraintFields(string tableName)
    {
        var searchConstraintQuery =
            "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.CONSTRAINT_COLUMN_USAGE WHERE TABLE_NAME = @tableName AND CONSTRAINT_NAME = 'unique_constaraint'";
        var results = new List<string>();
        var dt = ExecuteParameterizedQuery(searchConstraintQuery,
            new Dictionary<string, object> { ["@tableName"] = tableName });
        if (dt != null && dt.Rows.Count > 0)
        {
            foreach (DataRow row in dt.Rows)
            {
                results.Add(row["COLUMN_NAME"].ToString());
            }
        }

        return results;
    }
    public override bool IsSQLite()
    {
        // Always false, marking this processor as SQL Server rather than SQLite.
        return false;
    }
}
