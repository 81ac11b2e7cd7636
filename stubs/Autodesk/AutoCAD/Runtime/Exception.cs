// Stand-in for the host, AutoCAD Plant 3D: the host's exception with its error status, and an object's runtime class.
namespace Autodesk.AutoCAD.Runtime
{
    public enum ErrorStatus
    {
        NullObjectId,
        WasErased,
        KeyNotFound,
        DuplicateRecordName,
        InvalidExtents,
        FileNotFound,
        UndefinedLineType,
        NotOpenForRead,
    }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus errorStatus)
            : base(errorStatus.ToString())
        {
            ErrorStatus = errorStatus;
        }

        public Exception(ErrorStatus errorStatus, string message)
            : base(errorStatus + ": " + message)
        {
            ErrorStatus = errorStatus;
        }

        public ErrorStatus ErrorStatus { get; }
    }

    /// <summary>The runtime class of a drawing object.</summary>
    public class RXClass
    {
        internal RXClass(string name, string dxfName)
        {
            Name = name;
            DxfName = dxfName;
        }

        public string Name { get; }

        public string DxfName { get; }
    }
}
