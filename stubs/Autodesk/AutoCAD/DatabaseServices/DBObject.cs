// Stand-in for the host, AutoCAD Plant 3D: an object of the in-memory drawing database, and the entity base.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct Handle
    {
        public Handle(long value)
        {
            Value = value;
        }

        public long Value { get; }

        public override string ToString() => Value.ToString("X");
    }

    public abstract class DBObject : Drawable, IDisposable
    {
        private int _openCount;

        private bool _closed;

        public ObjectId ObjectId { get; internal set; }

        public override ObjectId Id => ObjectId;

        public ObjectId OwnerId { get; internal set; }

        public Handle Handle => new Handle(ObjectId.HandleValue);

        public Database Database => ObjectId.Database;

        public override bool IsPersistent => !ObjectId.IsNull;

        public Drawable Drawable => this;

        /// <summary>The stand-in keeps no extension dictionaries.</summary>
        public ObjectId ExtensionDictionary => ObjectId.Null;

        public DuplicateRecordCloning MergeStyle => DuplicateRecordCloning.NotApplicable;

        /// <summary>The extended data (XData) attached to the object.</summary>
        public ResultBuffer XData { get; set; }

        public bool IsErased { get; private set; }

        /// <summary>
        /// Fixed values: this stub tracks no notification, undo, cancelling or erase toggling, so
        /// these flags are always false whatever the object's state, unlike AutoCAD's, which follow
        /// it.
        /// </summary>
        public bool IsEraseStatusToggled => false;

        public bool IsReadEnabled => _openCount > 0;

        public bool IsWriteEnabled { get; private set; }

        public bool IsNotifyEnabled => false;

        public bool IsModified { get; private set; }

        public bool IsModifiedXData => false;

        public bool IsModifiedGraphics => false;

        public bool IsNewObject { get; internal set; }

        public bool IsNotifying => false;

        public bool IsUndoing => false;

        public bool IsCancelling => false;

        public bool IsReallyClosing => false;

        public bool IsTransactionResident => _openCount > 0;

        public bool IsAProxy => false;

        public object UndoFiler => null;

        public bool IsObjectIdsInFlux => false;

        public bool HasSaveVersionOverride => false;

        public object ObjectBirthVersion => null;

        public Guid ClassID => GetType().GUID;

        public object AcadObject => this;

        public bool HasFields => false;

        public bool Annotative => false;

        public bool PaperOrientation => false;

        /// <summary>The DXF class name of the object's runtime class.</summary>
        internal virtual string DxfName => GetType().Name.ToUpperInvariant();

        public void UpgradeOpen()
        {
            MarkWritten();
        }

        public void DowngradeOpen()
        {
            IsWriteEnabled = false;
        }

        /// <summary>
        /// No open-for-write check here, whereas AutoCAD throws eNotOpenForWrite when an object
        /// opened only for read is erased.
        /// </summary>
        public void Erase()
        {
            MarkWritten();
            IsErased = true;
        }

        /// <summary>
        /// Does nothing in this stub; in AutoCAD, disposing a DBObject releases its native object,
        /// closing it or, when it is not in a database, deleting it.
        /// </summary>
        public void Dispose()
        {
        }

        internal void Open(OpenMode mode)
        {
            _openCount++;
            _closed = false;
            if (mode == OpenMode.ForWrite)
            {
                MarkWritten();
            }
        }

        internal void Close()
        {
            if (_openCount > 0 && --_openCount == 0)
            {
                IsWriteEnabled = false;
                IsNewObject = false;
                _closed = true;
            }
        }

        /// <summary>A property read: an object that the transactions it was opened in have closed throws, as in the host.</summary>
        protected T Read<T>(T value) => _closed ? throw new Runtime.Exception(ErrorStatus.NotOpenForRead, ObjectId.ToString()) : value;

        /// <summary>A copy of the object for cloning, not yet in any database.</summary>
        internal virtual DBObject CloneObject()
        {
            var clone = (DBObject)MemberwiseClone();
            clone.ObjectId = ObjectId.Null;
            clone.OwnerId = ObjectId.Null;
            clone._openCount = 0;
            clone._closed = false;
            clone.IsWriteEnabled = false;
            clone.IsErased = false;
            return clone;
        }

        private void MarkWritten()
        {
            IsWriteEnabled = true;
            IsModified = true;
            Database?.MarkModified();
        }
    }

    public abstract class Entity : DBObject
    {
        /// <summary>The name of the entity's layer.</summary>
        public string Layer { get; set; } = "0";

        /// <summary>Stand-in record: the entity is highlighted on screen.</summary>
        public bool IsHighlighted { get; private set; }

        /// <summary>Stand-in record: the indexes of the highlighted subentities.</summary>
        public ISet<long> HighlightedSubentities { get; private set; } = new HashSet<long>();

        public virtual Extents3d GeometricExtents => throw new Runtime.Exception(ErrorStatus.InvalidExtents);

        public override Extents3d? Bounds
        {
            get
            {
                try
                {
                    return GeometricExtents;
                }
                catch (Runtime.Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>The extents of a subentity; the stand-in keeps no subentity geometry, so these are the entity's own.</summary>
        public Extents3d GetSubentityGeometricExtents(FullSubentityPath path) => GeometricExtents;

        public void Highlight()
        {
            IsHighlighted = true;
        }

        /// <summary>
        /// The highlightAll argument is ignored; only the subentity's index is recorded.
        /// </summary>
        public void Highlight(FullSubentityPath path, bool highlightAll)
        {
            HighlightedSubentities.Add(path.SubentId.IndexPtr.ToInt64());
        }

        public void Unhighlight()
        {
            IsHighlighted = false;
        }

        public void Unhighlight(FullSubentityPath path, bool highlightAll)
        {
            HighlightedSubentities.Remove(path.SubentId.IndexPtr.ToInt64());
        }

        internal override DBObject CloneObject()
        {
            var clone = (Entity)base.CloneObject();
            clone.IsHighlighted = false;
            clone.HighlightedSubentities = new HashSet<long>();
            return clone;
        }
    }
}
