// Stand-in for the host, AutoCAD Plant 3D: the COM interop namespace, imported by the library but not used.
namespace Autodesk.AutoCAD.Interop
{
    /// <summary>Placeholder: the library imports this namespace and calls nothing in it.</summary>
    public interface AcadApplication
    {
    }
}
