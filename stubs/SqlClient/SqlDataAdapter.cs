// Stand-in for Microsoft.Data.SqlClient (SQL Server is not here): a data adapter that fills a table from its select command.
using System.Data;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlDataAdapter
    {
        public SqlDataAdapter(string selectCommandText, SqlConnection selectConnection)
        {
            SelectCommand = new SqlCommand(selectCommandText, selectConnection);
        }

        public SqlCommand SelectCommand { get; set; }

        public int Fill(DataTable dataTable)
        {
            using (var reader = SelectCommand.ExecuteReader())
                dataTable.Load(reader);
            return dataTable.Rows.Count;
        }
    }
}
