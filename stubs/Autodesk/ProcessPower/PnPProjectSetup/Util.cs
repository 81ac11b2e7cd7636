// Stand-in for the host, AutoCAD Plant 3D: checks of the project setup.
using System.Linq;

namespace Autodesk.ProcessPower.PnPProjectSetup
{
    public static class Util
    {
        /// <summary>A class or property name may hold letters, digits and underscores only.</summary>
        public static bool CheckValidCharactersForClassOrPropertyName(string name) =>
            !string.IsNullOrEmpty(name) && name.All(c => char.IsLetterOrDigit(c) || c == '_');
    }
}
