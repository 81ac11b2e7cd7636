// Stand-in for the host, AutoCAD Plant 3D: block references (with dynamic block properties) and plain lines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>An insert of a block definition, placed by its block transform.</summary>
    public class BlockReference : Entity
    {
        private ObjectId _blockTableRecord;
        private List<DynamicBlockReferenceProperty> _dynamicProperties;

        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            _blockTableRecord = blockTableRecord;
            BlockTransform = Matrix3d.Displacement(position - Point3d.Origin);
        }

        public ObjectId BlockTableRecord => _blockTableRecord;

        /// <summary>The dynamic block definition: for the stand-in's references, the block inserted.</summary>
        public ObjectId DynamicBlockTableRecord => _blockTableRecord;

        /// <summary>
        /// BlockTransform and Position have no setters in this stub, so a reference is moved only
        /// through TransformBy; in AutoCAD both can be set.
        /// </summary>
        public Matrix3d BlockTransform { get; private set; }

        public Point3d Position => Point3d.Origin.TransformBy(BlockTransform);

        public bool IsDynamicBlock => Block?.IsDynamicBlock ?? false;

        /// <summary>The dynamic properties, starting from the block definition's defaults.</summary>
        public DynamicBlockReferencePropertyCollection DynamicBlockReferencePropertyCollection =>
            new DynamicBlockReferencePropertyCollection(_dynamicProperties ??= (Block?.DynamicBlockProperties ?? new Dictionary<string, object>())
                .Select(p => new DynamicBlockReferenceProperty(p.Key, p.Value)).ToList());

        public override Extents3d GeometricExtents
        {
            get
            {
                var block = Block ?? throw new Runtime.Exception(ErrorStatus.InvalidExtents);
                Extents3d? extents = null;
                foreach (ObjectId id in block)
                {
                    var entity = (Entity)block.Database.GetObject(id);
                    var corners = entity.Bounds?.Corners ?? Enumerable.Empty<Point3d>();
                    foreach (var corner in corners.Select(c => c.TransformBy(BlockTransform)))
                    {
                        extents = extents?.With(corner) ?? new Extents3d(corner, corner);
                    }
                }

                return extents ?? throw new Runtime.Exception(ErrorStatus.InvalidExtents);
            }
        }

        internal override string DxfName => "INSERT";

        private BlockTableRecord Block => _blockTableRecord.IsValid ? (BlockTableRecord)_blockTableRecord.Database.GetObject(_blockTableRecord) : null;

        public void TransformBy(Matrix3d transform)
        {
            BlockTransform = transform * BlockTransform;
        }

        internal override DBObject CloneObject()
        {
            var clone = (BlockReference)base.CloneObject();
            clone._dynamicProperties = _dynamicProperties?.Select(p => new DynamicBlockReferenceProperty(p.PropertyName, p.Value)).ToList();
            return clone;
        }
    }

    public class DynamicBlockReferenceProperty
    {
        internal DynamicBlockReferenceProperty(string propertyName, object value)
        {
            PropertyName = propertyName;
            Value = value;
        }

        public string PropertyName { get; }

        public object Value { get; set; }
    }

    public class DynamicBlockReferencePropertyCollection : IEnumerable<DynamicBlockReferenceProperty>, IDisposable
    {
        private readonly List<DynamicBlockReferenceProperty> _properties;

        internal DynamicBlockReferencePropertyCollection(List<DynamicBlockReferenceProperty> properties)
        {
            _properties = properties;
        }

        public int Count => _properties.Count;

        public IEnumerator<DynamicBlockReferenceProperty> GetEnumerator() => _properties.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
        }
    }

    /// <summary>A straight line: the stand-in's geometry for sample blocks.</summary>
    public class Line : Entity
    {
        public Line(Point3d pointer1, Point3d pointer2)
        {
            StartPoint = pointer1;
            EndPoint = pointer2;
        }

        public Point3d StartPoint { get; set; }

        public Point3d EndPoint { get; set; }

        public override Extents3d GeometricExtents => new Extents3d(StartPoint, StartPoint).With(EndPoint);
    }
}
