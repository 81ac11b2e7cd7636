// Stand-in for Microsoft.Data.SqlClient (SQL Server is not here): a command, run by the SQLite work that stands for its T-SQL.
using System.Data;
using System.Data.Common;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlCommand : IDisposable
    {
        public SqlCommand()
        {
        }

        public SqlCommand(string cmdText, SqlConnection connection)
        {
            CommandText = cmdText;
            Connection = connection;
        }

        public string CommandText { get; set; }
        public SqlConnection Connection { get; set; }
        public SqlTransaction Transaction { get; set; }
        public CommandType CommandType { get; set; } = CommandType.Text;
        public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();

        public int ExecuteNonQuery() => SqlServer.ExecuteNonQuery(this);

        public DbDataReader ExecuteReader() => SqlServer.ExecuteReader(this);

        /// <summary>
        /// Does nothing here; the library's command releases its resources.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
