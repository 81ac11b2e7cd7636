using Autodesk.AutoCAD.ApplicationServices.Core;

namespace FenroNor.PlantToolsCommon
{
    /// <summary>
    /// Writes to the AutoCAD command line.
    /// </summary>
    public static class EditorHelper
    {
        /// <summary>Writes the text as a line of the active drawing's command line; nothing when no drawing is open.</summary>
        public static void WriteLine(string text)
        {
            Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n" + text);
        }
    }
}
