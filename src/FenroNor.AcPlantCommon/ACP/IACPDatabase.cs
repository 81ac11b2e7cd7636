using System.Collections.Generic;

namespace FenroNor.AcPlantCommon.ACP
{
    /// <summary>
    /// The database of not-placed objects (NPOs) of a project part.
    /// </summary>
    public interface IACPDatabase
    {
        /// <summary>The id of the object in that row (a negative row id names a not-placed object).</summary>
        PlantObjectId GenerateId(long rowId);

        /// <summary>
        /// Here the row id is an int; GenerateId takes a long.
        /// </summary>
        PlantObjectType GetObjectType(int rowId);

        /// <summary>The type of the object in the row (a PnPRow).</summary>
        PlantObjectType GetObjectType(object rowObj);

        List<PlantObjectId> GetOwners(PlantObjectId objId, string ownerClassType);

        bool CanRelateObjects(string ownerClassName, string ownedClassName);

        bool HasRelationshipTypesDefined { get; }

        /// <summary>
        /// Returns the drawing's name and gives its path through dwgPath.
        /// </summary>
        string GetDrawingName(string dwgGuid, out string dwgPath);

        string GetDrawingNumber(string dwgGuid);
    }
}
