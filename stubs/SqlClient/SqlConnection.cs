// Stand-in for Microsoft.Data.SqlClient (SQL Server is not here): a connection to one catalog, a SQLite file of the server's folder.
using System.Data;
using System.Data.SQLite;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlConnection : IDisposable
    {
        public SqlConnection()
        {
        }

        public SqlConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; set; }

        /// <summary>
        /// The current catalog; empty for the server's default catalog (master), which keeps no tables here.
        /// </summary>
        public string Database { get; private set; } = "";

        internal SQLiteConnection Inner { get; private set; }

        public void Open()
        {
            OpenCatalog(new SqlConnectionStringBuilder(ConnectionString).InitialCatalog);
        }

        public void ChangeDatabase(string database)
        {
            if (Inner == null || database != Database)
                OpenCatalog(database);
        }

        public SqlTransaction BeginTransaction()
        {
            return new SqlTransaction(Inner.BeginTransaction());
        }

        public DataTable GetSchema(string collectionName)
        {
            return Inner.GetSchema(collectionName);
        }

        public void Close()
        {
            Inner?.Dispose();
            Inner = null;
        }

        public void Dispose()
        {
            Close();
        }

        private void OpenCatalog(string catalog)
        {
            var inner = SqlServer.OpenCatalog(catalog);
            Close();
            Inner = inner;
            Database = catalog ?? "";
        }
    }
}
