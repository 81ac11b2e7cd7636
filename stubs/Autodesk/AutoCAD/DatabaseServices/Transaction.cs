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

        public Transaction StartTransaction() => new Transaction(_database);

        public OpenCloseTransaction StartOpenCloseTransaction() => new OpenCloseTransaction(_database);
    }

    /// <summary>A transaction: objects are opened through it and closed when it ends. The stand-in changes objects
    /// in place, so what was written stays; ending without <see cref="Commit"/> does not roll it back.</summary>
    public class Transaction : IDisposable
    {
        private readonly List<DBObject> _opened = new List<DBObject>();

        internal Transaction(Database database)
        {
            Database = database;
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
            if (add)
            {
                obj.Open(OpenMode.ForWrite);
                _opened.Add(obj);
            }
        }

        public void Commit()
        {
            Dispose();
        }

        public void Dispose()
        {
            foreach (var obj in _opened)
            {
                obj.Close();
            }

            _opened.Clear();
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
