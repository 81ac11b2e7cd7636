using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using FenroNor.AcPlantCommon.ACP;
using FenroNor.AcPlantCommon.Enums;
using FenroNor.PlantToolsCommon;

namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// The caller's cache of not-placed-object edits (an XML task store): objects added, changed, related or removed in a
    /// drawing before they are written to the ACP database. The calling tool hands an implementation in.
    /// </summary>
    public interface INPOUtils
    {
        /// <summary>
        /// These lookups mirror IDatabase's, but they search the cache's own objects.
        /// </summary>
        string GetObjectGuid(PlantObjectId objId);

        string GetObjectGuid(int rowId);

        /// <summary>The cached object with that guid, and the drawing its task belongs to.</summary>
        PlantObjectId GetPlantObjectId(string objGuid, out string dwgGuid, string objTypeString);

        /// <summary>The object's type as the cache has it; <paramref name="currentType"/> when the cache does not change it.</summary>
        PlantObjectType GetPlantObjectType(PlantObjectId objId, PlantObjectType currentType);

        /// <summary>
        /// Both types are passed in, so the cache gets the type before and after the change along
        /// with the drawing and part.
        /// </summary>
        void SetPlantObjectType(PlantObjectId objId, PlantObjectType newType, string dwgGuid, ProjectPart part, PlantObjectType oldType);

        bool HasXmlProperty(PlantObjectId objId, string propName);

        object GetObjectProperty(PlantObjectId objId, string propName, out bool isEnumeration);

        /// <summary>Records a property change of the object in the drawing's task.</summary>
        void ChangeTask(PlantObjectId objId, string dwgGuid, ProjectPart part, string propName, object newValue, Type valueType, object oldValue);

        /// <summary>
        /// Relate and Unrelate take the main object first and the related one second; keep the same
        /// order so the two tasks refer to one pair.
        /// </summary>
        void Relate(string relationshipName, PlantObjectId mainPlantObjectId, PlantObjectId relatedPlantObjectId, string dwgGuid, ProjectPart part);

        void Unrelate(string relationshipName, PlantObjectId mainPlantObjectId, PlantObjectId relatedPlantObjectId, string dwgGuid, ProjectPart part);

        /// <summary>The cached objects related to the object with that guid, with their relationship's name.</summary>
        Dictionary<PlantObjectId, string> GetRelationships(string rowGuid, RelationshipGetRole role);

        bool HasRelationshipsRemoveTask(PlantObjectId objId1, PlantObjectId objId2);

        /// <summary>The property's acquisition mode as the cache has it (<see cref="AcquisitionMode.Unknown"/> when it has none).</summary>
        AcquisitionMode GetAcquisitionMode(PlantObjectId objId, string propertyName, out AcquisitionMode xmlMode);

        /// <summary>
        /// The new mode and the current mode are both passed; GetAcquisitionMode gives the current
        /// one.
        /// </summary>
        void ChangeAcquisitionMode(PlantObjectId objId, string dwgGuid, ProjectPart part, string propertyName, AcquisitionMode newMode, AcquisitionMode currentMode);

        /// <summary>Starts a task that adds an object of the class to the drawing.</summary>
        Guid AddTask(string className, string dwgGuid, ProjectPart part);

        /// <summary>
        /// taskGuid is the Guid that AddTask returned. The value comes with its type and old value,
        /// like ChangeTask.
        /// </summary>
        void SetObjectProperty(Guid taskGuid, string propName, object value, Type valueType, object oldValue);

        /// <summary>The temporary row id the cache gives the task's object.</summary>
        int GetDummyRowId(Guid taskGuid);

        void RemoveTask(PlantObjectId objId, string dwgGuid, ProjectPart part);

        /// <summary>
        /// Takes a string guid, unlike the task Guid that AddTask returns.
        /// </summary>
        bool HasRemoveTask(string guid);

        /// <summary>
        /// These three read the drawing of a task made by AddTask.
        /// </summary>
        string GetDrawingGuid(Guid taskGuid);

        string GetDrawingNumber(Guid taskGuid);

        string GetDrawingName(Guid taskGuid, bool fullPath);

        ProjectPart GetDrawingProjectPart(string dwgGuid);

        void SetDrawingName(string dwgGuid, ProjectPart part, string name, string number);

        /// <summary>
        /// The ACP database is passed in rather than taken from IDatabase.ACPDatabase, which is
        /// null when not loaded.
        /// </summary>
        bool HasObjectsOfType(IACPDatabase acpDatabase, string className);

        /// <summary>The cached objects of the class (in the drawings given, or all) that the action applies to.</summary>
        List<NPOTransferClass> GetRelatedTaskObjectIds(NPOTaskAction action, IACPDatabase acpDatabase, string className,
            StringCollection dwgGuids, List<PlantObjectId> filteredObjectIds, DataViewObjectType objectTypes);
    }
}
