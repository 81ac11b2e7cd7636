// Stand-in for the host, AutoCAD Plant 3D: id collections and the id mapping filled when objects are copied between drawings.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum DuplicateRecordCloning
    {
        NotApplicable = 0,
        Ignore = 1,
    }

    public class ObjectIdCollection : IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> _ids;

        public ObjectIdCollection(ObjectId[] values)
        {
            _ids = new List<ObjectId>(values);
        }

        public int Count => _ids.Count;

        public ObjectId this[int index] => _ids[index];

        public IEnumerator<ObjectId> GetEnumerator() => _ids.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct IdPair
    {
        public IdPair(ObjectId key, ObjectId value, bool isCloned)
        {
            Key = key;
            Value = value;
            IsCloned = isCloned;
        }

        public ObjectId Key { get; }

        public ObjectId Value { get; }

        /// <summary>The value is a new copy, not an object that was already in the target.</summary>
        public bool IsCloned { get; }
    }

    /// <summary>The source id to target id pairs of a copy between drawings.</summary>
    public class IdMapping
    {
        private readonly List<IdPair> _pairs = new List<IdPair>();

        public Database DestinationDatabase { get; set; }

        public IdPair Lookup(ObjectId key) =>
            _pairs.Cast<IdPair?>().FirstOrDefault(p => p.Value.Key == key) ?? throw new Runtime.Exception(ErrorStatus.KeyNotFound, key.ToString());

        internal bool Contains(ObjectId key) => _pairs.Any(p => p.Key == key);

        internal void Add(IdPair pair)
        {
            _pairs.Add(pair);
        }
    }
}
