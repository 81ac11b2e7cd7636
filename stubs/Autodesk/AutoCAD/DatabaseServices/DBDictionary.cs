// Stand-in for the host, AutoCAD Plant 3D: a drawing dictionary, its keys sorted and compared without case; erased entries drop out.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }

        public ObjectId Value { get; }
    }

    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        private SortedDictionary<string, ObjectId> _entries = new SortedDictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        public int Count => Entries.Count();

        public ObjectId this[string entryName] => GetAt(entryName);

        public bool Contains(string entryName) => Entries.Any(e => string.Equals(e.Key, entryName, StringComparison.OrdinalIgnoreCase));

        public ObjectId GetAt(string entryName) =>
            Contains(entryName) ? _entries[entryName] : throw new Runtime.Exception(ErrorStatus.KeyNotFound, entryName);

        /// <summary>Adds the object under the key (replacing an entry of that key), giving it an id in this dictionary's database.</summary>
        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            // A replaced entry's old object stays in the database; AutoCAD's setAt erases it.
            Database.AddObject(newValue, ObjectId);
            _entries[searchKey] = newValue.ObjectId;
            return newValue.ObjectId;
        }

        public IEnumerator<DBDictionaryEntry> GetEnumerator() => Entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal string NameOf(ObjectId id) => _entries.FirstOrDefault(e => e.Value == id).Key;

        internal override DBObject CloneObject()
        {
            var clone = (DBDictionary)base.CloneObject();
            clone._entries = new SortedDictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
            return clone;
        }

        private IEnumerable<DBDictionaryEntry> Entries =>
            _entries.Where(e => !e.Value.IsErased).Select(e => new DBDictionaryEntry(e.Key, e.Value));
    }
}
