// Stand-in for the host, AutoCAD Plant 3D: the in-memory drawing database: its objects, tables and dictionaries.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Database
    {
        private readonly Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();
        private long _lastHandle;

        /// <summary>Creates a drawing database; with <paramref name="buildDefaultDrawing"/> it holds what a new drawing holds:
        /// layer 0, the line types ByBlock, ByLayer and Continuous, model and paper space, and the named objects dictionary.</summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            NamedObjectsDictionaryId = AddObject(new DBDictionary(), ObjectId.Null);
            BlockTableId = AddObject(new BlockTable(), ObjectId.Null);
            LayerTableId = AddObject(new LayerTable(), ObjectId.Null);
            LinetypeTableId = AddObject(new LinetypeTable(), ObjectId.Null);
            var namedObjects = (DBDictionary)GetObject(NamedObjectsDictionaryId);
            MaterialDictionaryId = namedObjects.SetAt("ACAD_MATERIAL", new DBDictionary());
            PlotStyleNameDictionaryId = namedObjects.SetAt("ACAD_PLOTSTYLENAME", new DBDictionary());
            if (buildDefaultDrawing)
            {
                LayerZero = ((LayerTable)GetObject(LayerTableId)).Add(new LayerTableRecord { Name = "0" });
                Clayer = LayerZero;
                var linetypes = (LinetypeTable)GetObject(LinetypeTableId);
                foreach (var name in new[] { "ByBlock", "ByLayer", "Continuous" })
                {
                    linetypes.Add(new LinetypeTableRecord { Name = name });
                }

                var blocks = (BlockTable)GetObject(BlockTableId);
                blocks.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
                blocks.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
            }

            DbMod = 0; // a drawing just made or opened is not modified
        }

        public TransactionManager TransactionManager { get; }

        /// <summary>The drawing's file name; the stand-in keeps drawings in memory, so a sample builder may set it.</summary>
        public string Filename { get; set; } = string.Empty;

        public string OriginalFileName => Filename;

        public ObjectId NamedObjectsDictionaryId { get; }

        public ObjectId BlockTableId { get; }

        public ObjectId LayerTableId { get; }

        public ObjectId LinetypeTableId { get; }

        public ObjectId MaterialDictionaryId { get; }

        public ObjectId PlotStyleNameDictionaryId { get; }

        public ObjectId LayerZero { get; }

        /// <summary>The current layer.</summary>
        public ObjectId Clayer { get; set; }

        /// <summary>The DBMOD bits: 1 when an object was changed; others set by the host.</summary>
        internal int DbMod { get; set; }

        /// <summary>Copies objects into another database (the owner's), under the owner, filling the id mapping;
        /// references to layers, line types and blocks are matched by name in the target, or copied along.</summary>
        public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation)
        {
            // cloning and deferTranslation are ignored. An existing record with the same key is
            // always kept, as with Ignore in AutoCAD. References are always translated at once,
            // even when AutoCAD would defer them.
            var target = id.Database;
            mapping.DestinationDatabase ??= target;
            var cloned = new List<DBObject>();
            foreach (ObjectId sourceId in identifiers)
            {
                CloneInto(GetObject(sourceId), target.GetObject(id), mapping, cloned);
            }

            // A for loop, not foreach: translating can copy missing table records into cloned
            // while this loop runs. Those records are then translated too.
            for (var i = 0; i < cloned.Count; i++)
            {
                TranslateReferences(cloned[i], mapping, cloned);
            }
        }

        /// <summary>Adds the line type <paramref name="name"/> from a .lin file, found as given or in a folder of the ACADPREFIX system variable.</summary>
        public void LoadLineTypeFile(string name, string filename)
        {
            var folders = (ApplicationServices.Core.Application.GetSystemVariable("ACADPREFIX") as string ?? string.Empty).Split(';');
            var path = new[] { filename }.Concat(folders.Where(f => f.Length > 0).Select(f => Path.Combine(f, filename))).FirstOrDefault(File.Exists)
                ?? throw new Runtime.Exception(ErrorStatus.FileNotFound, filename);
            // Only the line type name is taken from the file. The record gets no dash pattern or
            // description, unlike AutoCAD, which loads both.
            var found = File.ReadLines(path)
                .Where(line => line.StartsWith("*"))
                .Select(line => line.Substring(1).Split(',')[0].Trim())
                .FirstOrDefault(lineTypeName => string.Equals(lineTypeName, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new Runtime.Exception(ErrorStatus.UndefinedLineType, name);
            ((LinetypeTable)GetObject(LinetypeTableId)).Add(new LinetypeTableRecord { Name = found });
        }

        internal DBObject GetObject(ObjectId id)
        {
            if (id.IsNull)
            {
                throw new Runtime.Exception(ErrorStatus.NullObjectId);
            }

            return id.Database._objects.TryGetValue(id.HandleValue, out var obj) ? obj : throw new Runtime.Exception(ErrorStatus.KeyNotFound, id.ToString());
        }

        internal bool Contains(ObjectId id) => ReferenceEquals(id.Database, this) && _objects.ContainsKey(id.HandleValue);

        /// <summary>Gives the object an id in this database, owned by <paramref name="ownerId"/>.</summary>
        internal ObjectId AddObject(DBObject obj, ObjectId ownerId)
        {
            obj.ObjectId = new ObjectId(this, ++_lastHandle);
            obj.OwnerId = ownerId;
            obj.IsNewObject = true;
            _objects.Add(_lastHandle, obj);
            MarkModified();
            return obj.ObjectId;
        }

        internal void MarkModified()
        {
            DbMod |= 1;
        }

        private static DBObject CloneInto(DBObject source, DBObject owner, IdMapping mapping, List<DBObject> cloned)
        {
            var target = owner.Database;
            var key = source is SymbolTableRecord record ? record.Key
                : source.OwnerId.IsNull ? null
                : (source.Database.GetObject(source.OwnerId) as DBDictionary)?.NameOf(source.ObjectId);
            var existing = owner is DBDictionary d && key != null && d.Contains(key) ? d.GetAt(key)
                : owner is SymbolTable t && key != null && t.Has(key) ? t[key]
                : ObjectId.Null;
            if (!existing.IsNull)
            {
                mapping.Add(new IdPair(source.ObjectId, existing, false));
                return target.GetObject(existing);
            }

            var clone = source.CloneObject();
            switch (owner)
            {
                case DBDictionary dictionary:
                    dictionary.SetAt(key, clone);
                    break;
                case SymbolTable table:
                    table.Add((SymbolTableRecord)clone);
                    break;
                case BlockTableRecord block:
                    block.AppendEntity((Entity)clone);
                    break;
                default:
                    target.AddObject(clone, owner.ObjectId);
                    break;
            }

            mapping.Add(new IdPair(source.ObjectId, clone.ObjectId, true));
            cloned.Add(clone);
            if (source is BlockTableRecord sourceBlock)
            {
                foreach (ObjectId entityId in sourceBlock)
                {
                    CloneInto(sourceBlock.Database.GetObject(entityId), clone, mapping, cloned);
                }
            }

            return clone;
        }

        /// <summary>Points the clone's references at the target database: at the clones made, at the table records of the
        /// same name (copied along when missing), and to null for anything else left behind.</summary>
        private static void TranslateReferences(DBObject clone, IdMapping mapping, List<DBObject> cloned)
        {
            var target = clone.Database;
            for (var type = clone.GetType(); type != typeof(DBObject); type = type.BaseType)
            {
                foreach (var field in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    // Only ObjectId fields pointing into another database are translated. Anything
                    // not cloned and not a table record becomes null.
                    if (field.FieldType != typeof(ObjectId) || !(field.GetValue(clone) is ObjectId reference) || reference.IsNull || ReferenceEquals(reference.Database, target))
                    {
                        continue;
                    }

                    var translated = ObjectId.Null;
                    if (mapping.Contains(reference))
                    {
                        translated = mapping.Lookup(reference).Value;
                    }
                    else if (reference.Database.GetObject(reference) is SymbolTableRecord record)
                    {
                        var tableType = record.Database.GetObject(record.OwnerId).GetType();
                        var table = target._objects.Values.First(o => o.GetType() == tableType);
                        translated = CloneInto(record, table, mapping, cloned).ObjectId;
                    }

                    field.SetValue(clone, translated);
                }
            }
        }
    }
}
