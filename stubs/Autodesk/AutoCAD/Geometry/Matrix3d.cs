// Stand-in for the host, AutoCAD Plant 3D: a 4x4 transformation matrix (row-major), as the library calls it.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>
    /// A 4x4 matrix is stored as 16 doubles row by row, or as null for identity, and the factories
    /// fill the top three rows with a last row of 0 0 0 1. Products multiply entry by entry, and
    /// Inverse runs Gauss-Jordan elimination with partial pivoting, throwing when a pivot falls
    /// below 1e-300.
    /// </summary>
    public struct Matrix3d
    {
        private readonly double[] _m;

        private Matrix3d(double[] m)
        {
            _m = m;
        }

        private double this[int row, int column] => _m == null ? (row == column ? 1 : 0) : _m[row * 4 + column];

        public static Matrix3d Identity => new Matrix3d(null);

        public static Matrix3d Displacement(Vector3d vector) =>
            FromRows(1, 0, 0, vector.X, 0, 1, 0, vector.Y, 0, 0, 1, vector.Z);

        public static Matrix3d Scaling(double scaleAll, Point3d center) =>
            FromRows(scaleAll, 0, 0, center.X * (1 - scaleAll), 0, scaleAll, 0, center.Y * (1 - scaleAll), 0, 0, scaleAll, center.Z * (1 - scaleAll));

        /// <summary>Rotation by an angle (radians) about an axis through a center point.</summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            var u = axis.Normal;
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            var rotation = FromRows(
                t * u.X * u.X + c, t * u.X * u.Y - s * u.Z, t * u.X * u.Z + s * u.Y, 0,
                t * u.X * u.Y + s * u.Z, t * u.Y * u.Y + c, t * u.Y * u.Z - s * u.X, 0,
                t * u.X * u.Z - s * u.Y, t * u.Y * u.Z + s * u.X, t * u.Z * u.Z + c, 0);
            var toCenter = center - Point3d.Origin;
            return Displacement(toCenter) * rotation * Displacement(new Vector3d(-toCenter.X, -toCenter.Y, -toCenter.Z));
        }

        /// <summary>The plane (through the origin, with the given normal) to world matrix, axes by the arbitrary axis algorithm.</summary>
        public static Matrix3d PlaneToWorld(Vector3d normal)
        {
            var n = normal.Normal;
            var xAxis = (Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? new Vector3d(0, 1, 0) : new Vector3d(0, 0, 1)).CrossProduct(n).Normal;
            var yAxis = n.CrossProduct(xAxis);
            return FromRows(xAxis.X, yAxis.X, n.X, 0, xAxis.Y, yAxis.Y, n.Y, 0, xAxis.Z, yAxis.Z, n.Z, 0);
        }

        public Matrix3d Inverse()
        {
            var a = new double[4, 8];
            for (var r = 0; r < 4; r++)
            {
                for (var c = 0; c < 4; c++)
                {
                    a[r, c] = this[r, c];
                }

                a[r, r + 4] = 1;
            }

            for (var col = 0; col < 4; col++)
            {
                var pivot = col;
                for (var r = col + 1; r < 4; r++)
                {
                    if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col]))
                    {
                        pivot = r;
                    }
                }

                if (Math.Abs(a[pivot, col]) < 1e-300)
                {
                    throw new InvalidOperationException("The matrix is singular.");
                }

                for (var c = 0; c < 8; c++)
                {
                    var swap = a[col, c];
                    a[col, c] = a[pivot, c];
                    a[pivot, c] = swap;
                }

                var div = a[col, col];
                for (var c = 0; c < 8; c++)
                {
                    a[col, c] /= div;
                }

                for (var r = 0; r < 4; r++)
                {
                    var factor = a[r, col];
                    if (r != col && factor != 0)
                    {
                        for (var c = 0; c < 8; c++)
                        {
                            a[r, c] -= factor * a[col, c];
                        }
                    }
                }
            }

            var m = new double[16];
            for (var r = 0; r < 4; r++)
            {
                for (var c = 0; c < 4; c++)
                {
                    m[r * 4 + c] = a[r, c + 4];
                }
            }

            return new Matrix3d(m);
        }

        public static Matrix3d operator *(Matrix3d left, Matrix3d right)
        {
            var m = new double[16];
            for (var r = 0; r < 4; r++)
            {
                for (var c = 0; c < 4; c++)
                {
                    for (var k = 0; k < 4; k++)
                    {
                        m[r * 4 + c] += left[r, k] * right[k, c];
                    }
                }
            }

            return new Matrix3d(m);
        }

        internal Point3d Apply(Point3d p) => new Point3d(
            this[0, 0] * p.X + this[0, 1] * p.Y + this[0, 2] * p.Z + this[0, 3],
            this[1, 0] * p.X + this[1, 1] * p.Y + this[1, 2] * p.Z + this[1, 3],
            this[2, 0] * p.X + this[2, 1] * p.Y + this[2, 2] * p.Z + this[2, 3]);

        private static Matrix3d FromRows(params double[] rows)
        {
            var m = new double[16];
            Array.Copy(rows, m, 12);
            m[15] = 1;
            return new Matrix3d(m);
        }
    }
}
