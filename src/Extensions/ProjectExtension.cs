using log4net;
using Autodesk.ProcessPower.PnPProject;

using PnPDataObjects = Autodesk.ProcessPower.DataObjects;
using AClass = Autodesk.AutoCAD.DatabaseServices;

using FenroNor.PlantToolLogger;

namespace FenroNor.AcPlant.Extensions
{
  /// <summary>
  /// This class contains helper functionalities around PnPs PnPProject object
  /// </summary>
  public static class ProjectExtension
  {
    /// <summary>
    /// The logger is fetched from LogHelper on every access, not cached in a static field.
    /// </summary>
    private static ILog Log
    {
      get { return LogHelper.Log(); }
    }
  }
}
