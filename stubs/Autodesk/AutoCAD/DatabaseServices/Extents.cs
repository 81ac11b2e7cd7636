// Stand-in for the host, AutoCAD Plant 3D: extents, views and subentity paths, as the library calls them.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max)
        {
            MinPoint = min;
            MaxPoint = max;
        }

        public Point3d MinPoint { get; private set; }

        public Point3d MaxPoint { get; private set; }

        internal IEnumerable<Point3d> Corners
        {
            get
            {
                var min = MinPoint;
                var max = MaxPoint;
                return from x in new[] { min.X, max.X } from y in new[] { min.Y, max.Y } from z in new[] { min.Z, max.Z } select new Point3d(x, y, z);
            }
        }

        /// <summary>Transforms the box: the new extents hold its eight transformed corners.</summary>
        public void TransformBy(Matrix3d transform)
        {
            var corners = Corners.Select(c => c.TransformBy(transform)).ToList();
            var extents = corners.Aggregate(new Extents3d(corners[0], corners[0]), (e, c) => e.With(c));
            MinPoint = extents.MinPoint;
            MaxPoint = extents.MaxPoint;
        }

        internal Extents3d With(Point3d p) => new Extents3d(
            new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z)),
            new Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z)));

        public override string ToString() => $"({MinPoint},{MaxPoint})";
    }

    /// <summary>A view of the drawing: centre, size, direction, target and twist.</summary>
    public class ViewTableRecord : SymbolTableRecord
    {
        public Point2d CenterPoint { get; set; }

        public double Height { get; set; }

        public double Width { get; set; }

        public Vector3d ViewDirection { get; set; } = new Vector3d(0, 0, 1);

        public Point3d Target { get; set; }

        public double ViewTwist { get; set; }
    }

    public enum SubentityType
    {
        Null = 0,
        Face = 1,
        Edge = 2,
        Vertex = 3,
    }

    public struct SubentityId
    {
        public SubentityId(SubentityType type, IntPtr index)
        {
            Type = type;
            IndexPtr = index;
        }

        public SubentityType Type { get; }

        public IntPtr IndexPtr { get; }
    }

    public struct FullSubentityPath
    {
        /// <summary>
        /// This stub drops the object ids; AutoCAD keeps them in the path and returns them from
        /// GetObjectIds.
        /// </summary>
        public FullSubentityPath(ObjectId[] objectIds, SubentityId subentityId)
        {
            SubentId = subentityId;
        }

        public static FullSubentityPath Null => default;

        public SubentityId SubentId { get; }
    }
}
