using System;
using FenroNor.AcPlantCommon.ACP;

namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// A project part's database: its class schema, objects, properties, relationships and tags.
    /// </summary>
    public interface IDatabase
    {
        /// <summary>The part's database of not-placed objects; null when it is not loaded.</summary>
        IACPDatabase ACPDatabase { get; }

        /// <summary>The caller's cache of not-placed-object edits.</summary>
        INPOUtils NPOxUtils { get; }

        IClassDefinition GetClassDefinition(string className);

        IClassDefinition GetDrawingsClassDefinition();

        /// <summary>The row id of the object with that guid; -1 when there is none.</summary>
        long GetObjectId(string rowGuid);

        string GetObjectGuid(PlantObjectId plantObjId);

        string GetObjectGuid(int rowId);

        /// <summary>
        /// Each overload also returns the owning drawing's guid through dwgGuid; objTypeString may
        /// be left null.
        /// </summary>
        PlantObjectId GetPlantObjectId(string objGuid, out string dwgGuid, string objTypeString = null);

        PlantObjectId GetPlantObjectId(int pnpId, out string dwgGuid, string objTypeString = null);

        /// <summary>
        /// Takes the long that GetObjectId returns, so no narrowing cast to int is needed; check
        /// for -1 first.
        /// </summary>
        PlantObjectId GetPlantObjectId(long pnpId, out string dwgGuid, string objTypeString = null);

        Type GetObjectPropertyDataType(PlantObjectId plantObjectId, string propertyName);
    }
}
