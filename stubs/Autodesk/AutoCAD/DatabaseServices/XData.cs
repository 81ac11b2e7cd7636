// Stand-in for the host, AutoCAD Plant 3D: extended data (XData) as a buffer of typed values.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Typed values are kept in a plain list, and only five of the library's DXF codes exist here.
    /// </summary>
    public enum DxfCode
    {
        ExtendedDataAsciiString = 1000,
        ExtendedDataRegAppName = 1001,
        ExtendedDataWorldXDir = 1013,
        ExtendedDataReal = 1040,
        ExtendedDataInteger16 = 1070,
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value)
        {
            TypeCode = (short)typeCode;
            Value = value;
        }

        public short TypeCode { get; }

        public object Value { get; }

        public override string ToString() => $"({TypeCode},{Value})";
    }

    public class ResultBuffer : IEnumerable<TypedValue>, IDisposable
    {
        private readonly List<TypedValue> _values;

        public ResultBuffer(params TypedValue[] values)
        {
            _values = new List<TypedValue>(values);
        }

        public IEnumerator<TypedValue> GetEnumerator() => _values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Empty here; the library's buffer frees native memory.
        /// </summary>
        public void Dispose()
        {
        }

        public override string ToString() => "(" + string.Join(",", _values) + ")";
    }
}
