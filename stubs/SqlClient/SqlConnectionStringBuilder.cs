// Stand-in for Microsoft.Data.SqlClient (SQL Server is not here): the connection string builder, keys as written.
using System.Data.Common;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
    {
        public SqlConnectionStringBuilder()
        {
        }

        public SqlConnectionStringBuilder(string connectionString)
        {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// The catalog ("Initial Catalog" or "Database"); empty for the server's default catalog.
        /// </summary>
        public string InitialCatalog
        {
            get => TryGetValue("Initial Catalog", out var value) || TryGetValue("Database", out value) ? value?.ToString() ?? "" : "";
            // Leaves a "Database" key in place beside the one set here; the library's builder
            // keeps both names as one key.
            set => this["Initial Catalog"] = value;
        }
    }
}
