// Stand-in for the host, AutoCAD Plant 3D: the database engine of a Plant database (its SQLite connection) and its select commands.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.SQLite;
using System.Linq;

namespace Autodesk.ProcessPower.DataObjects.DbEngine
{
    public class PnPDbEngine
    {
        private readonly PnPDatabase _database;

        internal PnPDbEngine(PnPDatabase database)
        {
            _database = database;
        }

        /// <summary>The open SQLite connection of the database.</summary>
        public IDbConnection Connection => _database.Connection;

        public bool TableExists(string tableName) =>
            _database.Scalar("SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = @p0 COLLATE NOCASE", tableName) != null;

        public IDbCommand CreateCommand(string commandText) => _database.Command(commandText);

        /// <summary>A select of columns of a class's flat rows (the class joined with its base classes) with a filter that may use :name parameters.</summary>
        public PnPDbSelectCommand CreateSelectCommand(string tableName, string filter, StringCollection columnNames, bool distinct, object sort)
        {
            var table = _database.Tables[tableName] ?? throw new PnPException(PnPCompletionStatus.InvalidObject, $"The table '{tableName}' does not exist.");
            var columns = columnNames == null || columnNames.Count == 0 ? "*" : string.Join(", ", columnNames.Cast<string>().Select(PnPDatabase.Quote));
            var sql = $"SELECT {(distinct ? "DISTINCT " : "")}{columns} FROM ({PnPDatabase.FlatSelect(table)}) AS {PnPDatabase.Quote(table.Name)}"
                      + (string.IsNullOrWhiteSpace(filter) ? "" : " WHERE " + filter)
                      + (sort is string order && order.Length > 0 ? " ORDER BY " + order : "");
            return new PnPDbSelectCommand(_database.Command(sql));
        }
    }

    public class PnPDbSelectCommand : IDisposable
    {
        private readonly SQLiteCommand _command;

        internal PnPDbSelectCommand(SQLiteCommand command)
        {
            _command = command;
        }

        /// <summary>Declares a parameter of the filter; declaring it again keeps the one there is.</summary>
        public void AddParameter(string name, Type type, int length)
        {
            if (!_command.Parameters.Contains(":" + name))
                _command.Parameters.Add(new SQLiteParameter(":" + name));
        }

        public void SetParameterValue(string name, object value)
        {
            if (!_command.Parameters.Contains(":" + name))
                AddParameter(name, value?.GetType(), -1);
            _command.Parameters[":" + name].Value = PnPDatabase.ToDbValue(value);
        }

        public void Prepare() => _command.Prepare();

        public IDataReader Execute() => _command.ExecuteReader();

        public void Dispose() => _command.Dispose();
    }
}
