/*
 * Turns a database path into a backend processor, and writes renamed copies of database link
 * files. A path that parses as a PnPDatabaseLink XML file is treated as a server database;
 * otherwise it is treated as a SQLite file path. GetProcessor makes that choice between the two
 * processors. The constructor repeats the same parse to fill _dbName, _grantPublicRole and _link,
 * and connectionString is derived from _link. DBTransactionScope wraps one transaction and runs a
 * callback once it is committed or rolled back.
 */
using FenroNor.AcPlantCommon;
using FenroNor.PlantToolLogger;
using Autodesk.AutoCAD.Runtime;
using Autodesk.ProcessPower.DataObjects;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Exception = System.Exception;

namespace FenroNor.AcPlant.Database
{
    public abstract class ADBProcessor : IADBProcessor
    {
        /// <summary>
        /// For a link file this is its Initial Catalog value; for a plain SQLite path it is the
        /// path itself.
        /// </summary>
        protected string _dbName;
        protected PnPDatabaseLink _link;
        protected bool _isDbExists;
        /// <summary>
        /// Stays true when the link has no GrantPublicRole value, or the value is empty or cannot
        /// be converted.
        /// </summary>
        protected bool _grantPublicRole = true;

        public ADBProcessor(string dbName)
        {
            PnPDatabaseLink link = null;
            try
            {
                // Throws when dbName is not a readable link XML file, which sends control to the
                // outer catch and the SQLite fallback.
                link = PnPDatabaseLink.FromXmlFile(dbName);
                _dbName = link.GetParameter("Initial Catalog").ToString();
                // A bad GrantPublicRole value is swallowed here, so it never triggers the SQLite
                // fallback.
                try
                {
                    object paramVal = link.GetParameter("GrantPublicRole");
                    if (paramVal != null && !string.IsNullOrEmpty(paramVal.ToString()))
                    {
                        // Convert.ToBoolean accepts "true" or "false" in any letter case; other
                        // text throws and the default is kept.
                        _grantPublicRole = Convert.ToBoolean(paramVal.ToString());
                    }
                }
                catch (Exception)
                {
                }
            }
            catch
            {
                // For a path "C:\p\a.sqlite", the link's connection string becomes "Data
                // Source=C:\p\a.sqlite;Version=3;".
                link = new PnPDatabaseLink();
                link.Add("DatabaseEngine", "Autodesk.ProcessPower.DataObjects.DbEngine.PnPSQLiteEngine");
                link.Add("Data Source", dbName);
                _dbName = dbName;
            }
            _link = link;
        }

        protected virtual string connectionString
        {
            get
            {
                // Returns an empty string, not null, when no link is set.
                var connectionString = string.Empty;
                if (_link != null)
                {
                    connectionString = _link.ToConnectionString();
                }

                return connectionString;
            }
        }
        // Properties            
        public string DbName { get { return _dbName; } }

        /// <summary>
        /// Makes the same link-file test as the constructor, so the chosen subclass matches the
        /// link that subclass builds; the credentials are passed only to the MS SQL processor.
        /// </summary>
        public static ADBProcessor GetProcessor(string dbName, string user, string password)
        {
            try
            {
                PnPDatabaseLink.FromXmlFile(dbName);
                return new MSSqlDBProcessor(dbName, user, password);
            }
            catch
            {
                return new SQLiteDBProcessor(dbName);
            }
        }

        public abstract void CreateDataBase();
        public abstract void DeleteDataBase();
        public abstract IDBTransactionScope BeginTransaction();
        public abstract void CreateTable(string name, Dictionary<string, string> columns = null, List<string> unique = null, string onConflict = null);
        public abstract void AddColumn(string tableName, string name, string type);
        public abstract bool ContainsColumn(string tableName, string name);
        public abstract void Insert(string tableName, Dictionary<string, object> data);
        public abstract void Insert(string tableName, List<Dictionary<string, object>> records);
        public abstract void Update(string tableName, Dictionary<string, object> data, string[] conditions);
        public abstract void UpdateOrInsert(string tableName, List<Dictionary<string, object>> records);
        public abstract bool IsIndexed(string tableName, string column, string indexName);
        public abstract void CreateIndex(string tableName, string column, string indexName);
        public abstract DataTable Select(string tableName, string[] columns, string[] conditions);
        public abstract void Delete(string tableName, string[] conditions);
        public abstract IDataReader ExecuteReader(string query);
        public abstract void Close();
        public abstract IADBProcessor Create(string path);
        public abstract DataTable ExecuteQuery(string query);
        public abstract void ExecuteNonQuery(string query);
        /// <summary>
        /// Example: a catalog of "Proj_PnId" and a destination of "D:\x\Reports.dcf" give
        /// "Proj_Reports"; Replace is case-sensitive and replaces every "PnId".
        /// </summary>
        public static void CreateDbFileCopy(string projectFolder, string destination)
        {
            // An existing destination is never overwritten, so repeated calls are harmless.
            if(System.IO.File.Exists(destination))
            {
                return;
            }

            string sourceLinkPath = System.IO.Path.Combine(projectFolder, "ProcessPower.dcf");

            // Any failure, such as a missing ProcessPower.dcf, leaves no file and throws nothing
            // to the caller.
            try
            {
                PnPDatabaseLink sourceLink = PnPDatabaseLink.FromXmlFile(sourceLinkPath);

                string catalog = sourceLink.GetParameter("Initial Catalog").ToString();
                catalog = catalog.Replace("PnId", System.IO.Path.GetFileNameWithoutExtension(destination));


                sourceLink.SetParameter("Initial Catalog", catalog);
                // ToXmlFile needs the folder to exist; CreateDirectory does nothing if it already
                // does.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(destination));
                sourceLink.ToXmlFile(destination);

            }
            catch
            { 
            }
        }

        /// <summary>
        /// Differs from CreateDbFileCopy: it changes the caller's sourceLink catalog in place and
        /// does not create the destination folder.
        /// </summary>
        public static void CreateDbLinkFileCopy(PnPDatabaseLink sourceLink, string destination)
        {
            if (System.IO.File.Exists(destination))
            {
                return;
            }

            try
            {
                string catalog = sourceLink.GetParameter("Initial Catalog").ToString();
                catalog = catalog.Replace("PnId", System.IO.Path.GetFileNameWithoutExtension(destination));
                sourceLink.SetParameter("Initial Catalog", catalog);
                sourceLink.ToXmlFile(destination);
            }
            catch
            {
            }
        }
        public abstract bool HasConnection();
        public abstract bool IsDBExists();
        public abstract bool IsTableExists(string tableName);

        public abstract bool IsSQLite();
    }

    /// <summary>
    /// Commit or Dispose closes the transaction; _onFinished runs once, on whichever comes first.
    /// </summary>
    internal sealed class DBTransactionScope : IDBTransactionScope, IDisposable
    {
        private IDbTransaction _transaction;
        private readonly Action _onFinished;

        internal DBTransactionScope(IDbTransaction transaction, Action onFinished)
        {
            _transaction = transaction;
            _onFinished = onFinished;
        }

        /// <summary>
        /// Commit clears _transaction, so a later Dispose from a using block returns without
        /// rolling back.
        /// </summary>
        public void Commit()
        {
            _transaction.Commit();
            Finish();
        }

        /// <summary>
        /// Disposing without a prior Commit rolls back. A failed rollback is only logged, and
        /// cleanup still runs.
        /// </summary>
        public void Dispose()
        {
            if (_transaction == null)
            {
                return;
            }

            try
            {
                _transaction.Rollback();
            }
            catch (Exception exception)
            {
                LogHelper.Log().Warn("Transaction rollback failed: " + exception.Message, exception);
            }

            Finish();
        }

        private void Finish()
        {
            _transaction.Dispose();
            // Clearing the field marks the scope as finished before the callback runs.
            _transaction = null;
            _onFinished();
        }
    }
}
