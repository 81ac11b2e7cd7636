using System.Linq;
using System.Reflection;

namespace FenroNor.PlantToolsCommon.Extensions
{
    /// <summary>
    /// Object helpers.
    /// </summary>
    public static class ObjectExtension
    {
        /// <summary>
        /// The object's type has a public instance method of that name (e.g. "get_ProjectReferences", a property's getter):
        /// the way to tell which version of a host API is loaded.
        /// </summary>
        public static bool HasMethod(this object obj, string methodName)
        {
            return obj != null && obj.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance).Any(m => m.Name == methodName);
        }
    }
}
