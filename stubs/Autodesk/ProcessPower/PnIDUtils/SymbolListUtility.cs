// Stand-in for the host, AutoCAD Plant 3D: the P&ID class symbol lists kept as styles in the project's symbol and style drawing.
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.ProjectManager;
using Autodesk.ProcessPower.Styles;

namespace Autodesk.ProcessPower.PnIDUtils
{
    public static class SymbolListUtility
    {
        /// <summary>Gives a new class the symbols of its base class: each symbol style of the base class in the project's
        /// symbol and style drawing is copied for the new class, named "&lt;class&gt;_&lt;base style name&gt;".</summary>
        public static void copySymbolsList_NewClass(Project project, PnPDatabase pnpDatabase, string className, string baseClassName)
        {
            var db = project.SymbolAndStyleDwg;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (!nod.Contains("Autodesk_PNP") || !((DBDictionary)tr.GetObject(nod.GetAt("Autodesk_PNP"), OpenMode.ForRead)).Contains("PNP_STYLES"))
                {
                    return;
                }

                var styles = (DBDictionary)tr.GetObject(((DBDictionary)tr.GetObject(nod.GetAt("Autodesk_PNP"), OpenMode.ForRead)).GetAt("PNP_STYLES"), OpenMode.ForWrite);
                foreach (var baseStyle in styles.Select(e => tr.GetObject(e.Value, OpenMode.ForRead)).OfType<AssetStyle>().Where(s => s.ClassName == baseClassName).ToList())
                {
                    var style = (Style)baseStyle.CloneObject();
                    style.ClassName = className;
                    style.Name = className + "_" + baseStyle.Name;
                    styles.SetAt(style.Name, style);
                }

                tr.Commit();
            }
        }
    }
}
