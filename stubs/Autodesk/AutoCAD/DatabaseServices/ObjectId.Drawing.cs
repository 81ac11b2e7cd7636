// Stand-in for the host, AutoCAD Plant 3D: what an object id tells about its object in the in-memory drawing database.
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial struct ObjectId
    {
        /// <summary>The id is not null and names an object of its database.</summary>
        public bool IsValid => !IsNull && Database != null && Database.Contains(this);

        public bool IsErased => IsValid && Database.GetObject(this).IsErased;

        /// <summary>The object or one of its owners is erased.</summary>
        public bool IsEffectivelyErased => IsErased || (IsValid && Database.GetObject(this).OwnerId.IsEffectivelyErased);

        public RXClass ObjectClass
        {
            get
            {
                var obj = Database.GetObject(this);
                return new RXClass(obj.GetType().Name, obj.DxfName);
            }
        }
    }
}
