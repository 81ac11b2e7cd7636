// Stand-in for the host, AutoCAD Plant 3D: the P&ID drawing objects (assets, line segments, annotations) and their helpers.
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.ProcessPower.PnIDObjects
{
    /// <summary>A P&amp;ID symbol (equipment, valve, instrument...): a block reference drawn by its style.</summary>
    public class Asset : BlockReference
    {
        public Asset(Point3d position, ObjectId blockTableRecord)
            : base(position, blockTableRecord)
        {
        }

        public ObjectId StyleId { get; set; }

        /// <summary>Where lines attach to the symbol.</summary>
        public List<Point3d> AttachmentPoints { get; private set; } = new List<Point3d>();

        internal override DBObject CloneObject()
        {
            var clone = (Asset)base.CloneObject();
            clone.AttachmentPoints = new List<Point3d>(AttachmentPoints);
            return clone;
        }
    }

    /// <summary>A P&amp;ID line segment (SLine), drawn by its line style.</summary>
    public class LineSegment : Entity
    {
        public ObjectId StyleID { get; set; }

        /// <summary>Highlights the line alone, not its annotations.</summary>
        public void HighlightOnlySline()
        {
            Highlight();
        }

        public void UnhighlightOnlySline()
        {
            Unhighlight();
        }
    }

    /// <summary>Stand-in: a P&amp;ID annotation (tag) placed in a drawing, drawn by its annotation style.</summary>
    public class AnnotationEntity : BlockReference
    {
        public AnnotationEntity(Point3d position, ObjectId blockTableRecord)
            : base(position, blockTableRecord)
        {
        }

        public ObjectId StyleId { get; set; }
    }

    /// <summary>Access to a placed annotation by its id.</summary>
    public class Annotation : System.IDisposable
    {
        private readonly AnnotationEntity _entity;

        public Annotation(ObjectId annotationId)
        {
            _entity = (AnnotationEntity)annotationId.Database.GetObject(annotationId);
        }

        public ObjectId StyleId => _entity.StyleId;

        public void Dispose()
        {
        }
    }

    public static class PnIDAnnotationUtils
    {
        public static bool IsPnIDAnnotation(Entity entity) => entity is AnnotationEntity;
    }

    public static class ProjectSymbolStyleUtils
    {
        /// <summary>Copies the symbol's block definition from one drawing to another; a block of that name in the
        /// target is replaced by the source's content.</summary>
        public static void CopyBlock(string symbolName, Database srcDb, Database tgtDb)
        {
            var source = (BlockTableRecord)srcDb.GetObject(((BlockTable)srcDb.GetObject(srcDb.BlockTableId))[symbolName]);
            var targetBlocks = (BlockTable)tgtDb.GetObject(tgtDb.BlockTableId);
            if (!targetBlocks.Has(symbolName))
            {
                srcDb.WblockCloneObjects(new ObjectIdCollection(new[] { source.ObjectId }), tgtDb.BlockTableId, new IdMapping(), DuplicateRecordCloning.Ignore, false);
                return;
            }

            var target = (BlockTableRecord)tgtDb.GetObject(targetBlocks[symbolName]);
            foreach (var id in target.ToList())
            {
                tgtDb.GetObject(id).Erase();
            }

            target.XData = source.XData;
            target.DynamicBlockProperties.Clear();
            foreach (var property in source.DynamicBlockProperties)
            {
                target.DynamicBlockProperties.Add(property);
            }

            srcDb.WblockCloneObjects(new ObjectIdCollection(source.ToArray()), target.ObjectId, new IdMapping(), DuplicateRecordCloning.Ignore, false);
        }
    }
}
