/*
 * Declares operations to relate, unrelate and query pairs of plant objects under a named
 * relationship type, pairing a role name with each object. Every operation has overloads taking a
 * PlantObjectId, a long row id or an int row id.
 */
using Autodesk.ProcessPower.DataObjects;
using FenroNor.BelvoViaCommon;
using PlantObjectId = FenroNor.AcPlantCommon.PlantObjectId;

namespace FenroNor.BelvoVia.ACP
{
    public interface IACPDatalinksManager
    {
        void Relate(string relationshipType, string role1, PlantObjectId objId1, string role2, PlantObjectId objId2);
        void Relate(string relationshipType, string role1, long rowId1, string role2, long rowid2);
        void Relate(string relationshipType, string role1, int rowId1, string role2, int rowid2);

        void Unrelate(string relationshipType, string role1, PlantObjectId objId1, string role2, PlantObjectId objId2);
        void Unrelate(string relationshipType, string role1, long rowId1, string role2, long rowid2);
        void Unrelate(string relationshipType, string role1, int rowId1, string role2, int rowid2);

        /// <summary>
        /// Takes one object with its role plus the role on the other side, and returns the matching
        /// row ids as a PnPRowIdArray.
        /// </summary>
        PnPRowIdArray GetRelatedRowIds(string relationshipType, string role1, PlantObjectId objId, string role2);

        PnPRowIdArray GetRelatedRowIds(string relationshipType, string role1, long rowid, string role2);

        PnPRowIdArray GetRelatedRowIds(string relationshipType, string role1, int rowid, string role2);
    }
}
