/*
 * Declares what callers do with one database through a DB processor: creating and dropping it,
 * defining tables, columns and indexes, reading and writing rows by table name with
 * column-to-value dictionaries and condition strings, and running raw SQL. IsSQLite tells which
 * backend is behind it.
 */
using System.Collections.Generic;
using System.Data;

namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// A database reached through one of the DB processors (a SQLite file or a SQL Server catalog).
    /// </summary>
    public interface IADBProcessor
    {
        string DbName { get; }
        void CreateDataBase();
        void DeleteDataBase();
        /// <summary>
        /// Nothing is kept unless Commit is called before the scope is disposed, so use it in a
        /// using block.
        /// </summary>
        IDBTransactionScope BeginTransaction();
        void CreateTable(string name, Dictionary<string, string> columns = null, List<string> unique = null, string onConflict = null);
        void AddColumn(string tableName, string name, string type);
        bool ContainsColumn(string tableName, string name);
        void Insert(string tableName, Dictionary<string, object> data);
        void Insert(string tableName, List<Dictionary<string, object>> records);
        void Update(string tableName, Dictionary<string, object> data, string[] conditions);
        void UpdateOrInsert(string tableName, List<Dictionary<string, object>> records);
        bool IsIndexed(string tableName, string column, string indexName);
        void CreateIndex(string tableName, string column, string indexName);
        DataTable Select(string tableName, string[] columns, string[] conditions);
        void Delete(string tableName, string[] conditions);
        /// <summary>
        /// The caller owns the reader and should dispose it to release it.
        /// </summary>
        IDataReader ExecuteReader(string query);
        void Close();
        IADBProcessor Create(string path);
        DataTable ExecuteQuery(string query);
        void ExecuteNonQuery(string query);
        bool HasConnection();
        bool IsDBExists();
        bool IsTableExists(string tableName);
        bool IsSQLite();
    }
}
