// Stand-in for the host, AutoCAD Plant 3D: point arithmetic and transformation, as the library calls it.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public partial struct Point3d
    {
        /// <summary>
        /// Point and vector arithmetic works component by component; DistanceTo is the length of
        /// the difference, and TransformBy applies the matrix's top three rows as an affine map.
        /// </summary>
        public Point3d Add(Vector3d vector) => new Point3d(X + vector.X, Y + vector.Y, Z + vector.Z);

        public Point3d Subtract(Vector3d vector) => new Point3d(X - vector.X, Y - vector.Y, Z - vector.Z);

        public Vector3d GetVectorTo(Point3d point) => point - this;

        public double DistanceTo(Point3d point) => GetVectorTo(point).Length;

        public Point3d TransformBy(Matrix3d matrix) => matrix.Apply(this);

        public static Vector3d operator -(Point3d left, Point3d right) => new Vector3d(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        internal Vector3d Normal => new Vector3d(X / Length, Y / Length, Z / Length);

        internal Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);

        public override string ToString() => $"({X},{Y},{Z})";
    }

    public struct Point2d
    {
        public Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }

        public static Point2d operator +(Point2d point, Vector2d vector) => new Point2d(point.X + vector.X, point.Y + vector.Y);

        public static Vector2d operator -(Point2d left, Point2d right) => new Vector2d(left.X - right.X, left.Y - right.Y);

        public override string ToString() => $"({X},{Y})";
    }

    public struct Vector2d
    {
        public Vector2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }

        public static Vector2d operator /(Vector2d vector, double value) => new Vector2d(vector.X / value, vector.Y / value);

        public override string ToString() => $"({X},{Y})";
    }
}
