/*
 * Converts .NET type codes to OLE DB and ADO.NET parameter types, and provides two
 * ExternalDataSourceImp subclasses, one for OLE DB reached through a .udl file and one for a
 * SQLite database file. Each subclass supplies the provider-specific pieces the base class calls:
 * new adapter, command and connection objects, schema queries, select commands, update parameters
 * and the connection string. In both, a modified-value parameter binds the column's Current
 * version, while a linked parameter, named with an "Original" suffix, binds its Original version.
 * The SQLite class also overrides GetDataTable to fill through its own adapter and strip
 * column-name decoration.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.Common;
using FenroNor.AcPlantCommon.ExternalData;
using FenroNor.PlantToolsCommon;
using FenroNor.PlantToolsCommon.ExternalData;

namespace FenroNor.AcPlant.ExternalData
{
    /// <summary>
    /// Utility class with generic support (System.TypeCode) for odbc specific value types
    /// </summary>
    internal static class ExternalDataSourceUtils
    {
        /// <summary>
        /// Maps a type to the OLE DB parameter type. Char, UInt16 and UInt32 fall onto signed types
        /// of the same width, and Decimal onto Double. Unlisted codes such as DateTime, SByte,
        /// UInt64 and Object throw.
        /// </summary>
        internal static System.Data.OleDb.OleDbType SystemTypeCode2OleDbType(System.TypeCode typeCode)
        {
            switch (typeCode)
            {
                case System.TypeCode.Boolean:
                    return System.Data.OleDb.OleDbType.Boolean;
                case System.TypeCode.Char:
                case System.TypeCode.Int16:
                case System.TypeCode.UInt16:
                    return System.Data.OleDb.OleDbType.SmallInt;
                case System.TypeCode.Byte:
                    return System.Data.OleDb.OleDbType.UnsignedTinyInt;
                case System.TypeCode.Int32:
                case System.TypeCode.UInt32:
                    return System.Data.OleDb.OleDbType.Integer;
                case System.TypeCode.Int64:
                    return System.Data.OleDb.OleDbType.BigInt;
                case System.TypeCode.Single:
                    return System.Data.OleDb.OleDbType.Single;
                case System.TypeCode.Double:
                case System.TypeCode.Decimal:
                    return System.Data.OleDb.OleDbType.Double;
                case System.TypeCode.String:
                    return System.Data.OleDb.OleDbType.VarWChar;
                default:
                    throw new Exception("Unsupported data type: " + typeCode);
            }
        }

        /// <summary>
        /// Unlike the OLE DB mapping, this keeps unsigned types and Decimal distinct and maps
        /// Empty, Object and DBNull to DbType.Object. DateTime, SByte and UInt64 still throw.
        /// </summary>
        internal static DbType TypeCode2DbType(System.TypeCode typeCode)
        {
            switch (typeCode)
            {
                case System.TypeCode.Boolean:
                    return DbType.Boolean;
                case System.TypeCode.Char:
                    return DbType.Int16;
                case System.TypeCode.Byte:
                    return DbType.Byte;
                case System.TypeCode.Int16:
                    return DbType.Int16;
                case System.TypeCode.UInt16:
                    return DbType.UInt16;
                case System.TypeCode.Int32:
                    return DbType.Int32;
                case System.TypeCode.UInt32:
                    return DbType.UInt32;
                case System.TypeCode.Int64:
                    return DbType.Int64;
                case System.TypeCode.Single:
                    return DbType.Single;
                case System.TypeCode.Double:
                    return DbType.Double;
                case System.TypeCode.Decimal:
                    return DbType.Decimal;
                case System.TypeCode.String:
                    return DbType.String;
                case System.TypeCode.Empty:
                case System.TypeCode.Object:
                case System.TypeCode.DBNull:
                    return DbType.Object;
                default:
                    throw new Exception("Unsupported data type: " + typeCode);
            }
        }
    }

    /// <summary>
    /// Externaldata implementation for OLE databases
    /// </summary>
    public sealed class OleDbExternalDataSourceImp : ExternalDataSourceImp
    {
        /// <summary>
        /// Name for the Universal Data Link file (*.udl) that links to database
        /// </summary>
	    private readonly string _udlFileName;

        /// <summary>
        /// Only stores the .udl path; it is parsed when the connection string is built.
        /// </summary>
        public OleDbExternalDataSourceImp(string udlFile)
	    {
		    _udlFileName = udlFile;
	    }

	    /// <summary>
	    /// Returns Universal Data Link file (*.udl) that links to database
	    /// </summary>
	    public string UdlFileName
	    {
		    get { return _udlFileName; }
	    }

	    #region Implemented Abstract Methods

	    /// <summary>
	    /// Gets the name of Universal Data Link file (*.udl) that links to database
	    /// </summary>
	    public override string DataLinkPath
	    {
		    get { return _udlFileName; }
	    }

	    protected override DbDataAdapter DataAdapter
	    {
		    // Each access creates a new instance, which the caller owns and must dispose.
		    get { return new System.Data.OleDb.OleDbDataAdapter(); }
	    }

	    protected override DbCommand Command
	    {
		    get { return new System.Data.OleDb.OleDbCommand(); }
	    }

	    protected override DbConnection Connection
	    {
		    get { return new System.Data.OleDb.OleDbConnection(); }
	    }

	    protected override DataTable TablesSchema
	    {
		    get
		    {
			    // The fourth restriction is the table type, so this lists only base tables, while
			    // ViewsSchema passes "VIEW". Both rely on _connection already having been created
			    // by the base class.
			    return _connection.GetSchema(System.Data.OleDb.OleDbMetaDataCollectionNames.Tables,
				    new string[] { null, null, null, "TABLE" });
		    }
	    }

		protected override DataTable ViewsSchema
		{
			get
			{
				return _connection.GetSchema(System.Data.OleDb.OleDbMetaDataCollectionNames.Tables,
					new string[] { null, null, null, "VIEW" });
			}
		}

	    protected override DataTable ColumnsSchema
	    {
		    get { return _connection.GetSchema(System.Data.OleDb.OleDbMetaDataCollectionNames.Columns); }
	    }

        /// <summary>
        /// Obtains the default schema name. If default schema is supported.
        /// Default schema is not supported in access and excel.
        /// </summary>
        protected override string DefaultSchemaName
        {
            // Queries schema_name() only when the provider name contains "SQL" in any letter case,
            // and returns the first column of the first row. Other providers, an empty result and
            // any exception (logged) give null.
            get
            {
	            try
	            {
		            System.Data.OleDb.OleDbConnection conn = (System.Data.OleDb.OleDbConnection) _connection;
		            if (conn.Provider.ToUpper().Contains("SQL"))
		            {
			            using (System.Data.OleDb.OleDbCommand cmd = new System.Data.OleDb.OleDbCommand("select schema_name()", conn))
			            {
				            cmd.Prepare();
				            using (DbDataReader reader = cmd.ExecuteReader())
				            {
					            if (reader != null)
					            {
						            if (reader.Read() && reader[0] != null)
						            {
							            return reader[0].ToString();
						            }

						            reader.Close();
					            }
				            }
			            }
		            }
	            }
	            catch (Exception ex)
	            {
		            Log.Error("[DefaultSchemaName]", ex);
	            }
	            return null;
            }
        }

	    protected override DbCommand SelectCommand(string selectStatement)
	    {
		    return new System.Data.OleDb.OleDbCommand(selectStatement, _connection as System.Data.OleDb.OleDbConnection);
	    }

	    protected override DbCommand SelectCommand(string selectStatement, List<KeyValuePair<string, object>> parameters)
	    {
		    // Parameters are added in list order; the OLE DB provider binds positional
		    // placeholders, so that order must match the statement.
		    System.Data.OleDb.OleDbCommand selectCmd = new System.Data.OleDb.OleDbCommand(selectStatement, _connection as System.Data.OleDb.OleDbConnection);
		    if (parameters != null)
		    {
			    foreach (KeyValuePair<string, object> pair in parameters)
			    {
				    selectCmd.Parameters.AddWithValue(pair.Key, pair.Value);
			    }
		    }
		    return selectCmd;
	    }

	    protected override DbParameter ParameterModified(DataColumn col)
	    {
		    // Named after the column, taking the row's Current value; zero size, precision and
		    // scale leave those to the provider.
		    return new System.Data.OleDb.OleDbParameter(col.ColumnName, ExternalDataSourceUtils.SystemTypeCode2OleDbType(Type.GetTypeCode(col.DataType)), 0, ParameterDirection.Input, 0, 0, col.ColumnName, DataRowVersion.Current, false, null);
	    }

	    protected override DbParameter ParameterLinked(DataColumn col)
	    {
		    // Column "Tag" yields parameter "TagOriginal", bound to the row's Original version,
		    // the value from before the uncommitted edit.
		    return new System.Data.OleDb.OleDbParameter(col.ColumnName + "Original", ExternalDataSourceUtils.SystemTypeCode2OleDbType(Type.GetTypeCode(col.DataType)), 0, ParameterDirection.Input, 0, 0, col.ColumnName, DataRowVersion.Original, false, null);
	    }

	    protected override string CreateConnectionString()
	    {
		    // The .udl file is parsed with the base class path variables substituted, and a SQL
		    // Server connect timeout is applied to the result.
		    return UdlHelper.ApplySqlServerConnectTimeout(UdlHelper.ParseFile(_udlFileName, PathVariables));
	    }

	    #endregion
    }

    /// <summary>
    /// Externaldata implementation for SQLite databases
    /// </summary>
    public sealed class SQLiteExternalDataSourceImp : ExternalDataSourceImp
    {
	    /// <summary>
	    /// Full path name for the sqlite database file
	    /// </summary>
	    private readonly string _sqliteDbFileName;
	    /// <summary>
	    /// Null leaves the builder's BinaryGUID setting untouched; only the two-argument
	    /// constructor sets it.
	    /// </summary>
	    private bool? _binaryGuid;

	    public SQLiteExternalDataSourceImp(string sqliteDb)
	    {
		    _sqliteDbFileName = sqliteDb;
	    }

        public SQLiteExternalDataSourceImp(string sqliteDb, bool binaryGuid)
        {
            _sqliteDbFileName = sqliteDb;
            _binaryGuid = binaryGuid;
        }

	    /// <summary>
	    /// Gets full path name for the sqlite database file
	    /// </summary>
	    public string Database
	    {
		    get { return _sqliteDbFileName; }
	    }

	    #region Implemented Abstract Methods

	    /// <summary>
	    /// Gets full path name for the sqlite database file
	    /// </summary>
	    public override string DataLinkPath
	    {
		    get { return _sqliteDbFileName; }
	    }

        /// <summary>
        /// Derived class' implementation.
        /// Obtains full data from the specified table.
        /// </summary>
        /// <param name="tableName">Table name.</param>
        /// <param name="columns">Columns for which the data is required. If null or empty collection is passed then
        /// data from all columns are returned.</param>
        /// <returns></returns>
        public override DataTable GetDataTable(string tableName, StringCollection columns)
        {
            // Connects on first use and returns null if Connect leaves no connection. A non-empty
            // column list produces a distinct select over those columns; otherwise the whole table
            // is read.
            if (_connection == null)
            {
                Connect();
            }
            if (_connection == null)
            {
                return null;
            }

            string selectStatement;
            if (columns != null && columns.Count > 0)
            {
                selectStatement = CreateSelectDistinctStatement(tableName, columns);
            }
            else
            {
                selectStatement = CreateSelectStatement(tableName);
            }

            DataTable table = new DataTable();
            using (DbCommand selectCommand = _connection.CreateCommand())
            {
                selectCommand.CommandText = selectStatement;
                selectCommand.Prepare();
                // The command is cast to SQLiteCommand, which holds because _connection was
                // created by the Connection override in this class.
                using (System.Data.SQLite.SQLiteDataAdapter dataAdapter = new System.Data.SQLite.SQLiteDataAdapter((System.Data.SQLite.SQLiteCommand)selectCommand))
                {
                    dataAdapter.Fill(table);
                    // The filled table is named after the requested table, not after any name the
                    // adapter assigns.
                    table.TableName = tableName;
                }
            }
            // Remove the decoration from the column names.
            foreach (DataColumn column in table.Columns)
            {
                // Restores plain column names so that callers can index rows by the external
                // column names they configured.
                column.ColumnName = UnDecorateColumnName(column.ColumnName);
            }
            return table;
        }

        protected override DbDataAdapter DataAdapter
        {
            get { return new System.Data.SQLite.SQLiteDataAdapter(); }
        }

        protected override DbCommand Command
        {
            get { return new System.Data.SQLite.SQLiteCommand(); }
        }

        protected override DbConnection Connection
        {
            get { return new System.Data.SQLite.SQLiteConnection(); }
        }

        protected override DataTable TablesSchema
        {
            // The Tables, Views and Columns collections come from the SQLite provider's own
            // metadata names.
            get { return _connection.GetSchema(System.Data.SQLite.SQLiteMetaDataCollectionNames.Tables); }
        }

        protected override DataTable ViewsSchema
        {
            get { return _connection.GetSchema(System.Data.SQLite.SQLiteMetaDataCollectionNames.Views); }
        }

        protected override DataTable ColumnsSchema
        {
            get { return _connection.GetSchema(System.Data.SQLite.SQLiteMetaDataCollectionNames.Columns); }
        }

        /// <summary>
        /// Obtains the default schema name. If default schema is not supported.
        /// Default schema is not supported in sqlite.
        /// </summary>
        protected override string DefaultSchemaName
        {
            get
            {
                // Always null; no schema name is put in front of table names.
                return null;
             }
        }

	    protected override DbCommand SelectCommand(string selectStatement)
	    {
		    return new System.Data.SQLite.SQLiteCommand(selectStatement, _connection as System.Data.SQLite.SQLiteConnection);
	    }

	    protected override DbCommand SelectCommand(string selectStatement,
		    List<KeyValuePair<string, object>> parameters)
	    {
		    System.Data.SQLite.SQLiteCommand selectCmd = new System.Data.SQLite.SQLiteCommand(selectStatement, _connection as System.Data.SQLite.SQLiteConnection);
		    if (parameters != null)
		    {
			    foreach (KeyValuePair<string, object> pair in parameters)
			    {
				    selectCmd.Parameters.AddWithValue(pair.Key, pair.Value);
			    }
		    }
		    return selectCmd;
	    }

	    protected override DbParameter ParameterModified(DataColumn col)
	    {
		    // Same layout as the OLE DB version, but typed with DbType through TypeCode2DbType.
		    return new System.Data.SQLite.SQLiteParameter(col.ColumnName,
			    ExternalDataSourceUtils.TypeCode2DbType(Type.GetTypeCode(col.DataType)), 0,
			    ParameterDirection.Input, 0, 0, col.ColumnName, DataRowVersion.Current, false, null);
	    }

	    protected override DbParameter ParameterLinked(DataColumn col)
	    {
		    return new System.Data.SQLite.SQLiteParameter(col.ColumnName + "Original",
			    ExternalDataSourceUtils.TypeCode2DbType(Type.GetTypeCode(col.DataType)), 0,
			    ParameterDirection.Input, 0, 0, col.ColumnName, DataRowVersion.Original, false, null);
	    }

	    protected override string CreateConnectionString()
	    {
            // Each pair of consecutive backslashes gets a third one, so a path starting
            // "\\server\share" is passed on starting "\\\server\share".
            System.Data.SQLite.SQLiteConnectionStringBuilder builder = new System.Data.SQLite.SQLiteConnectionStringBuilder
            {
                DataSource = _sqliteDbFileName.Replace(@"\\", @"\\\")
            };
            // BinaryGUID is written only when a value was given, so the builder otherwise keeps
            // its default.
            if (_binaryGuid.HasValue)
            {
                builder.BinaryGUID = _binaryGuid.Value;
            }

            return builder.ToString();
	    }

	    #endregion
    }
}
