// Namespaces that first-commit files import (using directives) but whose types are not part of this library.
// Each gets one small internal placeholder so that the using directives resolve; nothing uses these types.

namespace FenroNor.AcPlant.Utilities { internal static class NamespaceDoc { } }
namespace FenroNor.AcPlant.PlantACDBUtilities { internal static class NamespaceDoc { } }
namespace FenroNor.AcPlant.DBTableParameterForm { internal static class NamespaceDoc { } }
namespace FenroNor.AcPlant.Environment { internal static class NamespaceDoc { } }
namespace FenroNor.AcPlant.EventArguments { internal static class NamespaceDoc { } }
namespace FenroNor.AcPlant.LogManager { internal static class NamespaceDoc { } }
namespace FenroNor.AcPlantUI.Application { internal static class NamespaceDoc { } }
namespace FenroNor.PlantToolsCommon.Controls { internal static class NamespaceDoc { } }
namespace PelberaPlantToolsAll.Common { internal static class NamespaceDoc { } }
namespace PelberaPlantToolsAll.Database { internal static class NamespaceDoc { } }
namespace PelberaPlantToolsAll.Properties { internal static class NamespaceDoc { } }
namespace LingTran.PP3D { internal static class NamespaceDoc { } }
namespace Rename { internal static class NamespaceDoc { } }
namespace AcPlantCommon.Interfaces { internal static class NamespaceDoc { } }
namespace AcPlant { internal static class NamespaceDoc { } }
namespace MelbeRio.DataObjects { internal static class NamespaceDoc { } }
namespace FenroNor.AcPlant.AcPlantUtils { internal static class NamespaceDoc { } }
