using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.Common;
using FenroNor.PlantToolLogger;
using FenroNor.PlantToolsCommon.ExternalData;
using log4net;

namespace FenroNor.AcPlant.ExternalData
{
    /// <summary>
    /// Base of the external data sources (OLE DB, SQLite): connects, reads a table, and writes changed cells back.
    /// </summary>
    public abstract class ExternalDataSourceImp
    {
        protected static ILog Log => LogHelper.Log();

        /// <summary>
        /// The open connection, null until connected or when connecting failed.
        /// </summary>
        protected DbConnection _connection;

        /// <summary>
        /// Variables such as $(PP), the project path, expanded in the link file.
        /// </summary>
        public PathVariables PathVariables { get; set; }

        /// <summary>
        /// Gets the link file or database file of the source.
        /// </summary>
        public abstract string DataLinkPath { get; }

        protected abstract DbDataAdapter DataAdapter { get; }
        protected abstract DbCommand Command { get; }
        protected abstract DbConnection Connection { get; }
        protected abstract DataTable TablesSchema { get; }
        protected abstract DataTable ViewsSchema { get; }
        protected abstract DataTable ColumnsSchema { get; }
        protected abstract string DefaultSchemaName { get; }
        protected abstract DbCommand SelectCommand(string selectStatement);
        protected abstract DbCommand SelectCommand(string selectStatement, List<KeyValuePair<string, object>> parameters);

        /// <summary>
        /// The parameter of a changed column's new value (SET part of the update).
        /// </summary>
        protected abstract DbParameter ParameterModified(DataColumn col);

        /// <summary>
        /// The parameter of a linked column's original value (WHERE part of the update).
        /// </summary>
        protected abstract DbParameter ParameterLinked(DataColumn col);

        protected abstract string CreateConnectionString();

        /// <summary>
        /// Opens the connection; on failure it is logged and the connection stays null.
        /// </summary>
        protected void Connect()
        {
            try
            {
                // _connection is set only after Open returns, so a failed open leaves it null and
                // the next call to GetDataTable or CommitDataTableChanges tries to connect again.
                DbConnection connection = Connection;
                connection.ConnectionString = CreateConnectionString();
                connection.Open();
                _connection = connection;
            }
            catch (Exception ex)
            {
                Log.Error("[Connect] " + DataLinkPath, ex);
            }
        }

        /// <summary>
        /// Obtains the data of the specified table, of the given columns only (each once) when any are given.
        /// </summary>
        public virtual DataTable GetDataTable(string tableName, StringCollection columns)
        {
            // Connects on first use. The second check returns null when connecting failed, so
            // callers must handle a null table.
            if (_connection == null)
            {
                Connect();
            }
            if (_connection == null)
            {
                return null;
            }

            // A null or empty column list selects every column. Otherwise only the distinct
            // combinations of the given columns are read.
            string selectStatement = columns != null && columns.Count > 0
                ? CreateSelectDistinctStatement(tableName, columns)
                : CreateSelectStatement(tableName);
            DataTable table = new DataTable(tableName);
            using (DbDataAdapter dataAdapter = DataAdapter)
            {
                dataAdapter.SelectCommand = SelectCommand(selectStatement);
                dataAdapter.Fill(table);
            }
            // Column names are stored without [ ], so callers find columns by the plain names they
            // passed in.
            foreach (DataColumn column in table.Columns)
            {
                column.ColumnName = UnDecorateColumnName(column.ColumnName);
            }
            return table;
        }

        /// <summary>
        /// Writes the changed cells of each row to the source; the row is found by the original values of the linked columns.
        /// </summary>
        public void CommitDataTableChanges(DataTable table, Dictionary<DataRow, StringCollection> changedCells, StringCollection linkedColumns)
        {
            if (_connection == null)
            {
                Connect();
            }

            // One UPDATE is built per changed row. The ? markers are positional, so parameters are
            // added in the same order as the markers: SET columns first, then WHERE columns. For
            // example, changed {B, C} and linked {A} give "UPDATE [T] SET [B] = ?, [C] = ? WHERE
            // [A] = ?".
            using (DbDataAdapter dataAdapter = DataAdapter)
            {
                foreach (KeyValuePair<DataRow, StringCollection> changedRow in changedCells)
                {
                    using (DbCommand command = Command)
                    {
                        List<string> setClauses = new List<string>();
                        List<string> whereClauses = new List<string>();
                        foreach (string column in changedRow.Value)
                        {
                            command.Parameters.Add(ParameterModified(table.Columns[column]));
                            setClauses.Add(DecorateName(column) + " = ?");
                        }
                        foreach (string column in linkedColumns)
                        {
                            command.Parameters.Add(ParameterLinked(table.Columns[column]));
                            whereClauses.Add(DecorateName(column) + " = ?");
                        }

                        command.Connection = _connection;
                        command.CommandText = "UPDATE " + TableName(table.TableName) + " SET " + string.Join(", ", setClauses)
                                              + " WHERE " + string.Join(" AND ", whereClauses);
                        dataAdapter.UpdateCommand = command;
                        // The adapter acts on the row according to its RowState. Only a Modified
                        // row runs this UpdateCommand.
                        dataAdapter.Update(new[] { changedRow.Key });
                    }
                }
            }
        }

        protected string CreateSelectStatement(string tableName)
        {
            return "SELECT * FROM " + TableName(tableName);
        }

        protected string CreateSelectDistinctStatement(string tableName, StringCollection columns)
        {
            List<string> names = new List<string>();
            foreach (string column in columns)
            {
                // Duplicates are compared after decoration, so "Tag" and "[Tag]" count as one
                // column.
                if (!names.Contains(DecorateName(column)))
                {
                    names.Add(DecorateName(column));
                }
            }
            return "SELECT DISTINCT " + string.Join(", ", names) + " FROM " + TableName(tableName);
        }

        /// <summary>
        /// The column name without its [ ] decoration.
        /// </summary>
        protected string UnDecorateColumnName(string columnName)
        {
            // The Length > 1 test keeps a lone "[" unchanged. "[Tag]" gives "Tag" and "[]" gives
            // an empty name.
            return columnName.Length > 1 && columnName.StartsWith("[") && columnName.EndsWith("]")
                ? columnName.Substring(1, columnName.Length - 2)
                : columnName;
        }

        private static string DecorateName(string name)
        {
            // A name that already starts with [ is kept as it is. "Tag" becomes "[Tag]".
            return name.StartsWith("[") ? name : "[" + name + "]";
        }

        /// <summary>
        /// The decorated table name, with the default schema when the source has one.
        /// </summary>
        private string TableName(string tableName)
        {
            string schemaName = DefaultSchemaName;
            // For example, schema "dbo" and table "Pipe" give "[dbo].[Pipe]". An empty schema
            // gives "[Pipe]".
            return string.IsNullOrEmpty(schemaName) ? DecorateName(tableName) : DecorateName(schemaName) + "." + DecorateName(tableName);
        }
    }
}
