// Stand-in for the host, AutoCAD Plant 3D: transactions over the in-memory drawing database.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead,
        ForWrite,
    }

    public class TransactionManager
    {
        private readonly Database _database;

        internal TransactionManager(Database database)
        {
            _database = database;
        }

        /// <summary>The innermost transaction that has not ended, or null.</summary>
        internal Transaction TopTransaction { get; set; }

        public Transaction StartTransaction() => TopTransaction = new Transaction(_database, TopTransaction);

        public OpenCloseTransaction StartOpenCloseTransaction() => new OpenCloseTransaction(_database);
    }

    /// <summary>A transaction: objects are opened through it and closed when it ends; a nested one that commits hands them
    /// to the transaction around it, so they are closed when the outermost ends. The stand-in changes objects
    /// in place, so what was written stays; ending without <see cref="Commit"/> does not roll it back.</summary>
    public class Transaction : IDisposable
    {
        private readonly List<DBObject> _opened = new List<DBObject>();

        private readonly Transaction _outer;

        internal Transaction(Database database, Transaction outer = null)
        {
            Database = database;
            _outer = outer;
        }

        internal Database Database { get; }

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            var obj = Database.GetObject(id);
            if (obj.IsErased && !openErased)
            {
                throw new Runtime.Exception(ErrorStatus.WasErased, id.ToString());
            }

            obj.Open(mode);
            _opened.Add(obj);
            return obj;
        }

        /// <summary>Makes a newly added object part of the transaction, so it is closed with it.</summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            // With add false this stub does nothing, while AutoCAD takes the object back out of
            // the transaction.
            if (add)
            {
                obj.Open(OpenMode.ForWrite);
                _opened.Add(obj);
            }
        }

        public void Commit()
        {
            if (_outer != null)
            {
                _outer._opened.AddRange(_opened);
                _opened.Clear();
            }

            Dispose();
        }

        public void Dispose()
        {
            foreach (var obj in _opened)
            {
                obj.Close();
            }

            _opened.Clear();
            if (Database.TransactionManager.TopTransaction == this)
            {
                Database.TransactionManager.TopTransaction = _outer;
            }
        }
    }

    public class OpenCloseTransaction : Transaction
    {
        internal OpenCloseTransaction(Database database)
            : base(database)
        {
        }
    }
}
