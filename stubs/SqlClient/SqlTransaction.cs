// Stand-in for Microsoft.Data.SqlClient (SQL Server is not here): a transaction, the SQLite transaction of the catalog file.
using System.Data;
using System.Data.SQLite;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlTransaction : IDbTransaction
    {
        internal SqlTransaction(SQLiteTransaction inner)
        {
            Inner = inner;
        }

        internal SQLiteTransaction Inner { get; }

        public IDbConnection Connection => Inner.Connection;

        public IsolationLevel IsolationLevel => Inner.IsolationLevel;

        public void Commit() => Inner.Commit();

        public void Rollback() => Inner.Rollback();

        public void Dispose() => Inner.Dispose();
    }
}
