using System.Diagnostics;
using System.Reflection;
using log4net;

namespace FenroNor.PlantToolLogger
{
    /// <summary>
    /// Gives the log4net logger of the calling class.
    /// </summary>
    public static class LogHelper
    {
        public static ILog Log()
        {
            var type = new StackFrame(1, false).GetMethod()?.DeclaringType ?? typeof(LogHelper);
            return LogManager.GetLogger(type);
        }

        /// <summary>
        /// The name of the calling assembly: the module that owns a ribbon resource.
        /// </summary>
        public static string GetResourceName()
        {
            var type = new StackFrame(1, false).GetMethod()?.DeclaringType;
            return (type?.Assembly ?? Assembly.GetCallingAssembly()).GetName().Name;
        }
    }
}
