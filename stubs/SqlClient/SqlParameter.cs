// Stand-in for Microsoft.Data.SqlClient (SQL Server is not here): a command parameter and the command's parameter list.
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlParameter
    {
        public string ParameterName { get; set; }
        public object Value { get; set; }
        public SqlDbType SqlDbType { get; set; }
        public int Size { get; set; }
        public ParameterDirection Direction { get; set; } = ParameterDirection.Input;
    }

    /// <summary>
    /// This collection enumerates as SqlParameter, so LINQ works on it directly; the library's
    /// collection is a DbParameterCollection, which enumerates untyped objects.
    /// </summary>
    public sealed class SqlParameterCollection : IEnumerable<SqlParameter>
    {
        private readonly List<SqlParameter> _parameters = new List<SqlParameter>();

        public SqlParameter this[string parameterName] =>
            _parameters.FirstOrDefault(p => string.Equals(p.ParameterName, parameterName, StringComparison.OrdinalIgnoreCase))
            ?? throw new IndexOutOfRangeException($"The parameter '{parameterName}' is not in the command.");

        public SqlParameter AddWithValue(string parameterName, object value)
        {
            return Add(new SqlParameter { ParameterName = parameterName, Value = value });
        }

        public SqlParameter Add(string parameterName, SqlDbType sqlDbType, int size)
        {
            return Add(new SqlParameter { ParameterName = parameterName, SqlDbType = sqlDbType, Size = size });
        }

        public void Clear() => _parameters.Clear();

        public IEnumerator<SqlParameter> GetEnumerator() => _parameters.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private SqlParameter Add(SqlParameter parameter)
        {
            _parameters.Add(parameter);
            return parameter;
        }
    }
}
