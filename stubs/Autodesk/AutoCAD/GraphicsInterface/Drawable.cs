// Stand-in for the host, AutoCAD Plant 3D: the drawable base of every drawing object.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public enum DrawableType
    {
        Geometry,
    }

    public abstract class Drawable
    {
        public abstract bool IsPersistent { get; }

        public abstract ObjectId Id { get; }

        public DrawableType DrawableType => DrawableType.Geometry;

        /// <summary>The drawable's extents, when it has geometry.</summary>
        public virtual Extents3d? Bounds => null;

        /// <summary>The cached graphics stream; the stand-in draws nothing.</summary>
        public object DrawStream => null;
    }
}
