using System;

namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// Identifies a plant object: a row of the project part's database (placed object), a row of the ACP database
    /// (not-placed object), or a task of the caller's XML cache of not-placed objects (<see cref="TaskGuid"/>).
    /// </summary>
    public class PlantObjectId
    {
        public PlantObjectId(long rowId, PlantObjectType type)
            : this(rowId, null, type, null)
        {
        }

        public PlantObjectId(long rowId, string guid, PlantObjectType type)
            : this(rowId, guid, type, null)
        {
        }

        /// <summary>
        /// Every constructor ends here; TaskGuid stays empty unless the cache constructor sets it.
        /// </summary>
        public PlantObjectId(long rowId, string guid, PlantObjectType type, string className)
        {
            RowId = rowId;
            RowGuid = guid;
            ObjectType = type;
            ClassName = className;
        }

        /// <summary>
        /// An object that lives only in the XML cache: its task's guid and the cache's temporary row id.
        /// </summary>
        public PlantObjectId(int dummyRowId, PlantObjectType type, string objClassName, Guid guid)
            : this(dummyRowId, guid.ToString(), type, objClassName)
        {
            // The guid becomes both RowGuid (as text) and TaskGuid, so IsInXmlDataCache holds
            // unless it is Guid.Empty.
            TaskGuid = guid;
        }

        /// <summary>No object.</summary>
        public static PlantObjectId Null => new PlantObjectId(-1, PlantObjectType.NONE);

        public long RowId { get; private set; }

        public string RowGuid { get; set; }

        public string ClassName { get; set; }

        public PlantObjectType ObjectType { get; set; }

        /// <summary>The XML cache task of an object not yet written to a database; empty otherwise.</summary>
        public Guid TaskGuid { get; private set; }

        public bool IsInXmlDataCache => TaskGuid != Guid.Empty;

        /// <summary>
        /// All three must hold: an id known only by its guid, with row id -1, is not null.
        /// </summary>
        public bool IsNull => RowId == -1 && string.IsNullOrEmpty(RowGuid) && !IsInXmlDataCache;

        /// <summary>
        /// A row id of 0 or below is valid only for a cache object.
        /// </summary>
        public bool IsValid => RowId > 0 || IsInXmlDataCache;

        public bool IsPlaced => ObjectType == PlantObjectType.PO;

        /// <summary>
        /// UiPnPDB, ACWindowsPnPDB, NONE and INVALID are neither placed nor not placed.
        /// </summary>
        public bool IsNotPlaced => ObjectType == PlantObjectType.NPO || IsNonGraphicalNotPlaced || IsGraphicalNotPlaced;

        public bool IsNonGraphicalNotPlaced => ObjectType == PlantObjectType.NGNPO;

        public bool IsGraphicalNotPlaced => ObjectType == PlantObjectType.GNPO
                                            || ObjectType == PlantObjectType.GraphicalFigurePlaceholder
                                            || ObjectType == PlantObjectType.GraphicalSymbolPlaceholder;

        /// <summary>
        /// Makes this id name the same object as <paramref name="other"/>.
        /// </summary>
        public void AssignFrom(PlantObjectId other)
        {
            RowId = other.RowId;
            RowGuid = other.RowGuid;
            ClassName = other.ClassName;
            ObjectType = other.ObjectType;
            // TaskGuid is copied too, so a cache id stays a cache id.
            TaskGuid = other.TaskGuid;
        }

        /// <summary>
        /// Two ids are equal when they name the same row of the same database (placed or not), or the same XML cache task;
        /// ids known only by their guid (row id -1) are compared by guid.
        /// </summary>
        public bool Equals(PlantObjectId other)
        {
            if (other is null)
                return false;
            // ClassName is not compared, and of the type only placed or not: NPO, GNPO and NGNPO
            // of one row are equal.
            if (RowId != other.RowId || IsNotPlaced != other.IsNotPlaced || TaskGuid != other.TaskGuid)
                return false;
            // Guids are compared ignoring case, with null and empty matching.
            return RowId != -1 || string.Equals(RowGuid ?? string.Empty, other.RowGuid ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj) => Equals(obj as PlantObjectId);

        public override int GetHashCode()
        {
            // Uses the same fields as Equals, so equal ids hash alike; the guid counts only for
            // row id -1.
            var hash = RowId.GetHashCode() ^ (IsNotPlaced ? 0x5bd1e995 : 0) ^ TaskGuid.GetHashCode();
            return RowId == -1 ? hash ^ StringComparer.OrdinalIgnoreCase.GetHashCode(RowGuid ?? string.Empty) : hash;
        }

        /// <summary>
        /// Two nulls are equal; a null and an id are not.
        /// </summary>
        public static bool operator ==(PlantObjectId left, PlantObjectId right) => left is null ? right is null : left.Equals(right);

        public static bool operator !=(PlantObjectId left, PlantObjectId right) => !(left == right);

        public override string ToString() => $"{ClassName}[{RowId}, {ObjectType.ToStringFromType()}, {RowGuid}]";
    }
}
