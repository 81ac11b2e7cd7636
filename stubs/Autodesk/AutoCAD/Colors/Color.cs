// Stand-in for the host, AutoCAD Plant 3D: a drawing colour (by layer, by block, or an AutoCAD colour index).
namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod
    {
        ByLayer = 192,
        ByBlock = 193,
        ByAci = 195,
    }

    public sealed class Color
    {
        private Color(ColorMethod colorMethod, short colorIndex)
        {
            ColorMethod = colorMethod;
            ColorIndex = colorIndex;
        }

        public ColorMethod ColorMethod { get; }

        /// <summary>The AutoCAD colour index: 256 by layer, 0 by block, else 1..255.</summary>
        public short ColorIndex { get; }

        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex) =>
            new Color(colorMethod, colorMethod == ColorMethod.ByLayer ? (short)256 : colorMethod == ColorMethod.ByBlock ? (short)0 : colorIndex);

        public override string ToString() => ColorMethod == ColorMethod.ByAci ? ColorIndex.ToString() : ColorMethod.ToString();
    }
}
