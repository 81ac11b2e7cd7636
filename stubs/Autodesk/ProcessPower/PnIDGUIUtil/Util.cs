// Stand-in for the host, AutoCAD Plant 3D: the P&ID user interface helpers.
namespace Autodesk.ProcessPower.PnIDGUIUtil
{
    public static class Util
    {
        /// <summary>Rebuilds the substitution tool palette's file. The stand-in has no tool palettes: nothing to rebuild.</summary>
        public static void CreateSubstitutionPaletteXML(bool includeSubclasses, bool save)
        {
        }
    }
}
