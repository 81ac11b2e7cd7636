// Stand-in for the host, AutoCAD Plant 3D: the id of an object in an in-memory drawing database.
using System;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial struct ObjectId : IEquatable<ObjectId>
    {
        internal ObjectId(Database database, long handle)
        {
            Database = database;
            HandleValue = handle;
        }

        public static ObjectId Null => default;

        /// <summary>The drawing database that holds the object; null for <see cref="Null"/>.</summary>
        public Database Database { get; }

        /// <summary>The object's number inside its database; 0 for <see cref="Null"/>.</summary>
        internal long HandleValue { get; }

        public bool IsNull => HandleValue == 0;

        public bool Equals(ObjectId other) => ReferenceEquals(Database, other.Database) && HandleValue == other.HandleValue;

        public override bool Equals(object obj) => obj is ObjectId other && Equals(other);

        public override int GetHashCode() => HandleValue.GetHashCode();

        public static bool operator ==(ObjectId left, ObjectId right) => left.Equals(right);

        public static bool operator !=(ObjectId left, ObjectId right) => !left.Equals(right);

        public override string ToString() => "(" + HandleValue + ")";
    }

    /// <summary>An in-memory drawing database.</summary>
    public partial class Database
    {
    }
}
