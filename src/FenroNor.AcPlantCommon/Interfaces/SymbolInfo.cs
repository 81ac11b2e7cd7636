using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace FenroNor.AcPlantCommon.Interfaces
{
    /// <summary>
    /// A P&amp;ID symbol's attachment points (read from its dynamic block's "AttachmentPoint&lt;n&gt; X|Y|Z" properties),
    /// their directions and the symbol's scaling.
    /// </summary>
    public class SymbolInfo
    {
        /// <summary>
        /// Keyed by point number: X, Y and Z in that order, an axis never set staying null.
        /// </summary>
        private readonly Dictionary<int, double?[]> _points = new Dictionary<int, double?[]>();
        private readonly Dictionary<int, double> _directions = new Dictionary<int, double>();

        public bool ScaleOnInsert { get; set; }

        public double ScaleFactor { get; set; } = 1;

        /// <summary>The offset of attachment point 1 from the insertion point.</summary>
        public Point3d OffsetAp1 => GetPoint(1);

        /// <summary>The offset of attachment point 2 from the insertion point.</summary>
        public Point3d OffsetAp2 => GetPoint(2);

        /// <summary>Sets one coordinate (axis "X", "Y" or "Z") of an attachment point; a value that failed to read is left out.</summary>
        public void SetPoint(int pointNo, string axis, double value, bool success)
        {
            var index = "XYZ".IndexOf((axis ?? string.Empty).ToUpperInvariant());
            // The length check also rejects "XY" and the empty string, which IndexOf would match
            // at 0.
            if (!success || index < 0 || axis.Length != 1)
                return;
            // The first axis set for a point creates its array; the other axes stay null until
            // set.
            if (!_points.TryGetValue(pointNo, out var point))
                _points[pointNo] = point = new double?[3];
            point[index] = value;
        }

        /// <summary>Sets the direction (end code angle) of an attachment point.</summary>
        public void SetDirection(int pointNo, double angle)
        {
            _directions[pointNo] = angle;
        }

        /// <summary>The attachment point has both its X and Y.</summary>
        public bool IsValidPoint2d(int pointNo)
        {
            // Z is not needed for a 2D point.
            return _points.TryGetValue(pointNo, out var point) && point[0].HasValue && point[1].HasValue;
        }

        private Point3d GetPoint(int pointNo)
        {
            // A missing point or axis reads as 0, so an unset point gives the insertion point
            // itself.
            return _points.TryGetValue(pointNo, out var point)
                ? new Point3d(point[0] ?? 0, point[1] ?? 0, point[2] ?? 0)
                : Point3d.Origin;
        }
    }
}
