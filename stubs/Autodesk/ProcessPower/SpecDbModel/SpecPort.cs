// Stand-in for the host, AutoCAD Plant 3D: a port of a spec part and its named values.
using System.Collections.Generic;

namespace Autodesk.ProcessPower.SpecDbModel
{
    public class SpecPort
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public ICollection<string> PropNames => _values.Keys;

        public object PropValue(string propName) => _values.TryGetValue(propName, out var value) ? value : null;

        /// <summary>Stand-in: sets a named value, for a sample builder.</summary>
        public void SetPropValue(string propName, object value)
        {
            _values[propName] = value;
        }
    }
}
