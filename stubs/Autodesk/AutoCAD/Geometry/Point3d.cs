// Stand-in for the host, AutoCAD Plant 3D: a plain 3D point value, as the library calls it.
namespace Autodesk.AutoCAD.Geometry
{
    public partial struct Point3d
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Point3d Origin => new Point3d(0, 0, 0);

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public override string ToString() => $"({X},{Y},{Z})";
    }
}
