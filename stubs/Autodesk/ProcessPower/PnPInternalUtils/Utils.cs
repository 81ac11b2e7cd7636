// Stand-in for the host, AutoCAD Plant 3D: a drawing's DBMOD bits (what of the drawing was modified).
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.ProcessPower.PnPInternalUtils
{
    public static class Utils
    {
        public static int GetDbMod(Database db) => db.DbMod;

        public static void SetDbMod(Database db, int value)
        {
            db.DbMod = value;
        }
    }
}
