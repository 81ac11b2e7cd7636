// Stand-in for the host, AutoCAD Plant 3D: project-side namespaces that the library names in using directives but calls nothing from; each needs one (internal) type to exist.
namespace Autodesk.ProcessPower.Common { internal static class PlantDataNamespace { } }
namespace Autodesk.ProcessPower.DataEngine { internal static class PlantDataNamespace { } }
namespace Autodesk.ProcessPower.EquipmentPartsRepository { internal static class PlantDataNamespace { } }
namespace Autodesk.ProcessPower.P3dProjectParts { internal static class PlantDataNamespace { } }
namespace Autodesk.ProcessPower.PnPCommonDbx { internal static class PlantDataNamespace { } }
namespace Autodesk.ProcessPower.PnPDataLinks { internal static class PlantDataNamespace { } }
namespace Autodesk.ProcessPower.PnPDataObjects { internal static class PlantDataNamespace { } }
namespace Autodesk.ProcessPower.PnPProject { internal static class PlantDataNamespace { } }
namespace Autodesk.ProcessPower.PnPProjectManager { internal static class PlantDataNamespace { } }
namespace Autodesk.ProcessPower.PnPProjectManager.Structures { internal static class PlantDataNamespace { } }
namespace Autodesk.ProcessPower.ProjectPartsRepository { internal static class PlantDataNamespace { } }
namespace Autodesk.ProcessPower.ProjectSchematicsManager { internal static class PlantDataNamespace { } }
namespace Autodesk.ProcessPower.Projects { internal static class PlantDataNamespace { } }
