// Stand-in for the host, AutoCAD Plant 3D: the host's services; here its product registry key.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class HostApplicationServices
    {
        public static HostApplicationServices Current { get; } = new HostApplicationServices();

        /// <summary>The product's key under HKEY_LOCAL_MACHINE; the stand-in's follows the host version, and a test may set it.</summary>
        public string MachineRegistryProductRootKey { get; set; } =
            $@"Software\Autodesk\AutoCAD\R{ApplicationServices.Core.Application.Version.Major}.{ApplicationServices.Core.Application.Version.Minor}";
    }
}
