// Stand-in for the host, AutoCAD Plant 3D: the drawing's symbol tables (layers, line types, blocks) and their records.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Records and entities are stored in the database, and the tables keep only their ids;
    /// look-ups, Has and enumeration read names without opening records and skip erased ones.
    /// </summary>
    public abstract class SymbolTableRecord : DBObject
    {
        private string _name;

        public string Name { get => Read(_name); set => _name = value; }

        /// <summary>The name, for the stand-in's own look-ups, which need no open record.</summary>
        internal string Key => _name;
    }

    /// <summary>A symbol table: records by name (compared without case); erased records drop out.</summary>
    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        private List<ObjectId> _records = new List<ObjectId>();

        public ObjectId this[string key] =>
            Records.FirstOrDefault(r => string.Equals(r.Key, key, StringComparison.OrdinalIgnoreCase))?.ObjectId
            ?? throw new Runtime.Exception(ErrorStatus.KeyNotFound, key);

        public bool Has(string key) => Records.Any(r => string.Equals(r.Key, key, StringComparison.OrdinalIgnoreCase));

        public bool Has(ObjectId id) => _records.Contains(id) && !id.IsErased;

        /// <summary>
        /// There is no open-for-write check here, whereas the library throws when the table is not
        /// open for write.
        /// </summary>
        public ObjectId Add(SymbolTableRecord value)
        {
            if (Has(value.Name))
            {
                throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, value.Name);
            }

            _records.Add(Database.AddObject(value, ObjectId));
            return value.ObjectId;
        }

        public IEnumerator<ObjectId> GetEnumerator() => Records.Select(r => r.ObjectId).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal override DBObject CloneObject()
        {
            var clone = (SymbolTable)base.CloneObject();
            clone._records = new List<ObjectId>();
            return clone;
        }

        private IEnumerable<SymbolTableRecord> Records =>
            _records.Where(id => !id.IsErased).Select(id => (SymbolTableRecord)Database.GetObject(id));
    }

    public class LayerTable : SymbolTable
    {
    }

    public class LayerTableRecord : SymbolTableRecord
    {
        public bool IsLocked { get; set; }

        public bool IsOff { get; set; }

        internal override string DxfName => "LAYER";
    }

    public class LinetypeTable : SymbolTable
    {
    }

    public class LinetypeTableRecord : SymbolTableRecord
    {
        internal override string DxfName => "LTYPE";
    }

    public class BlockTable : SymbolTable
    {
    }

    /// <summary>A block definition: a named list of entities.</summary>
    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";

        private List<ObjectId> _entities = new List<ObjectId>();

        /// <summary>Stand-in: the dynamic block's properties with their default values; a block with any is dynamic.</summary>
        public IDictionary<string, object> DynamicBlockProperties { get; private set; } = new Dictionary<string, object>();

        public bool IsDynamicBlock => DynamicBlockProperties.Count > 0;

        /// <summary>
        /// As with Add, the record need not be open for write here, unlike the library.
        /// </summary>
        public ObjectId AppendEntity(Entity entity)
        {
            _entities.Add(Database.AddObject(entity, ObjectId));
            return entity.ObjectId;
        }

        public IEnumerator<ObjectId> GetEnumerator() => _entities.Where(id => !id.IsErased).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal override string DxfName => "BLOCK_RECORD";

        internal override DBObject CloneObject()
        {
            var clone = (BlockTableRecord)base.CloneObject();
            clone._entities = new List<ObjectId>();
            clone.DynamicBlockProperties = new Dictionary<string, object>(DynamicBlockProperties);
            return clone;
        }
    }
}
