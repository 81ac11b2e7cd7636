// Stand-in for the host, AutoCAD Plant 3D: namespaces the library imports where it uses none of their types yet
// (a namespace reaches another assembly only through a type in it).
namespace Autodesk.AutoCAD.Runtime
{
    internal static class NamespaceMarker
    {
    }
}

namespace Autodesk.ProcessPower.PnP3dObjects
{
    internal static class NamespaceMarker
    {
    }
}
