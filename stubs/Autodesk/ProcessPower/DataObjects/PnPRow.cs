// Stand-in for the host, AutoCAD Plant 3D: a row of a Plant database table (here only its values by column name).
using System;
using System.Collections.Generic;

namespace Autodesk.ProcessPower.DataObjects
{
    public class PnPRow
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string columnName]
        {
            get => _values[columnName];
            set => _values[columnName] = value;
        }
    }
}
