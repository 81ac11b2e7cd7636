// Stand-in for the host, AutoCAD Plant 3D: the Autodesk.ProcessPower.PnPCommonDbx namespace, imported by the library but not used.
namespace Autodesk.ProcessPower.PnPCommonDbx
{
    /// <summary>Placeholder: the library imports this namespace and calls nothing in it.</summary>
    internal static class NamespaceDoc
    {
    }
}
