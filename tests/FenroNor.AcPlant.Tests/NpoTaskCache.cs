/*
 * Implements INPOUtils in memory so tests can see what the library asks of a caller's cache of
 * not-placed objects. AddTask creates a task under a new guid, and SetObjectProperty writes into
 * that task's property bag. Relate and Unrelate keep a list of relationship triples, which
 * GetRelationships answers from by row guid. RemoveTask drops a task and every triple naming its
 * row guid. Changes, type changes and mode changes are only recorded as text in Changes, and
 * several lookups throw NotImplementedException, so any call to them fails the test.
 */
using System.Collections.Specialized;
using FenroNor.AcPlantCommon;
using FenroNor.AcPlantCommon.ACP;
using FenroNor.AcPlantCommon.Enums;
using FenroNor.PlantToolsCommon;

namespace FenroNor.AcPlant.Tests
{
    /// <summary>
    /// The calling tool's XML cache of not-placed objects (handed in as NPOxUtils), as small as the tests need: tasks
    /// with their class, drawing and properties (a task's object has the dummy row id -1), relationships as the library
    /// hands them in (main = the owned object, related = its owner) kept by guid, and the changes recorded.
    /// </summary>
    internal sealed class NpoTaskCache : INPOUtils
    {
        /// <summary>
        /// Keyed by the guid AddTask returns. SetObjectProperty throws KeyNotFoundException for a
        /// guid that was not added here.
        /// </summary>
        public readonly Dictionary<Guid, (string ClassName, string DwgGuid, Dictionary<string, object> Properties)> Tasks = new();
        /// <summary>
        /// Owned holds the id passed as main and Owner the id passed as related. The same triple
        /// can be added more than once.
        /// </summary>
        public readonly List<(string Name, PlantObjectId Owned, PlantObjectId Owner)> Relations = new();
        /// <summary>
        /// Entries are written in call order, in four forms: 'Tag=P-104' from ChangeTask, 'type=…'
        /// from SetPlantObjectType, 'remove Pump' from RemoveTask, and 'Prop:Mode' from
        /// ChangeAcquisitionMode.
        /// </summary>
        public readonly List<string> Changes = new();

        public Guid AddTask(string className, string dwgGuid, ProjectPart part)
        {
            var guid = Guid.NewGuid();
            Tasks[guid] = (className, dwgGuid, new Dictionary<string, object>());
            return guid;
        }

        public void SetObjectProperty(Guid taskGuid, string propName, object value, Type valueType, object oldValue) => Tasks[taskGuid].Properties[propName] = value;
        /// <summary>
        /// Every task reports row id -1, so task objects are told apart only by their task guid.
        /// </summary>
        public int GetDummyRowId(Guid taskGuid) => -1;
        /// <summary>
        /// An unknown guid gives null here, whereas SetObjectProperty throws for one.
        /// </summary>
        public string GetDrawingGuid(Guid taskGuid) => Tasks.TryGetValue(taskGuid, out var task) ? task.DwgGuid : null;
        public void Relate(string relationshipName, PlantObjectId main, PlantObjectId related, string dwgGuid, ProjectPart part) => Relations.Add((relationshipName, main, related));
        /// <summary>
        /// Matches on row guids alone and ignores relationshipName, so it removes every triple
        /// between the pair whatever its name.
        /// </summary>
        public void Unrelate(string relationshipName, PlantObjectId main, PlantObjectId related, string dwgGuid, ProjectPart part) => Relations.RemoveAll(r => r.Owned.RowGuid == main.RowGuid && r.Owner.RowGuid == related.RowGuid);
        public bool HasRelationshipsRemoveTask(PlantObjectId objId1, PlantObjectId objId2) => false;

        /// <summary>
        /// Relating skips the owner check and ChildObject skips the owned check; any other role
        /// runs both. For example, with the triple (AssetOwnership, nozzle, pump), the pump's guid
        /// under ChildObject gives the nozzle, and the nozzle's guid under Relating gives the pump.
        /// A later triple with the same related id overwrites the name stored for it.
        /// </summary>
        public Dictionary<PlantObjectId, string> GetRelationships(string rowGuid, RelationshipGetRole role)
        {
            var result = new Dictionary<PlantObjectId, string>();
            foreach (var (name, owned, owner) in Relations)
            {
                if (role != RelationshipGetRole.Relating && owner.RowGuid == rowGuid)
                    result[ByGuid(owned)] = name;
                if (role != RelationshipGetRole.ChildObject && owned.RowGuid == rowGuid)
                    result[ByGuid(owner)] = name;
            }
            return result;
        }

        // The cache knows the objects of the database by their guid only.
        private static PlantObjectId ByGuid(PlantObjectId id) => id.IsInXmlDataCache ? id : new PlantObjectId(-1, id.RowGuid, PlantObjectType.NONE);

        /// <summary>
        /// The task is removed by TaskGuid but the triples by RowGuid, so the id passed in needs
        /// both set. The recorded class name comes from the id.
        /// </summary>
        public void RemoveTask(PlantObjectId objId, string dwgGuid, ProjectPart part)
        {
            Tasks.Remove(objId.TaskGuid);
            Relations.RemoveAll(r => r.Owned.RowGuid == objId.RowGuid || r.Owner.RowGuid == objId.RowGuid);
            Changes.Add($"remove {objId.ClassName}");
        }

        /// <summary>
        /// Recorded only: the stored Properties of the task keep their old values.
        /// </summary>
        public void ChangeTask(PlantObjectId objId, string dwgGuid, ProjectPart part, string propName, object newValue, Type valueType, object oldValue) => Changes.Add($"{propName}={newValue}");
        public PlantObjectType GetPlantObjectType(PlantObjectId objId, PlantObjectType currentType) => currentType;
        public void SetPlantObjectType(PlantObjectId objId, PlantObjectType newType, string dwgGuid, ProjectPart part, PlantObjectType oldType) => Changes.Add($"type={newType}");
        public bool HasXmlProperty(PlantObjectId objId, string propName) => false;
        /// <summary>
        /// Assigns the out value and returns the same value, so both the result and xmlMode are
        /// Unknown.
        /// </summary>
        public AcquisitionMode GetAcquisitionMode(PlantObjectId objId, string propertyName, out AcquisitionMode xmlMode) => xmlMode = AcquisitionMode.Unknown;
        public void ChangeAcquisitionMode(PlantObjectId objId, string dwgGuid, ProjectPart part, string propertyName, AcquisitionMode newMode, AcquisitionMode currentMode) => Changes.Add($"{propertyName}:{newMode}");

        public object GetObjectProperty(PlantObjectId objId, string propName, out bool isEnumeration) => throw new NotImplementedException();
        public string GetObjectGuid(PlantObjectId objId) => throw new NotImplementedException();
        public string GetObjectGuid(int rowId) => throw new NotImplementedException();
        public PlantObjectId GetPlantObjectId(string objGuid, out string dwgGuid, string objTypeString) => throw new NotImplementedException();
        public bool HasRemoveTask(string guid) => false;
        public string GetDrawingNumber(Guid taskGuid) => throw new NotImplementedException();
        public string GetDrawingName(Guid taskGuid, bool fullPath) => throw new NotImplementedException();
        public ProjectPart GetDrawingProjectPart(string dwgGuid) => throw new NotImplementedException();
        public void SetDrawingName(string dwgGuid, ProjectPart part, string name, string number) => throw new NotImplementedException();
        /// <summary>
        /// Answers from the tasks alone: it is true when any task was added with exactly this class
        /// name.
        /// </summary>
        public bool HasObjectsOfType(IACPDatabase acpDatabase, string className) => Tasks.Values.Any(t => t.ClassName == className);
        /// <summary>
        /// Returns one NgnPo id with row id -1 for each task of the class whose drawing guid is in
        /// dwgGuids. The action, filteredObjectIds and objectTypes arguments do not narrow the
        /// result.
        /// </summary>
        public List<NPOTransferClass> GetRelatedTaskObjectIds(NPOTaskAction action, IACPDatabase acpDatabase, string className,
            StringCollection dwgGuids, List<PlantObjectId> filteredObjectIds, DataViewObjectType objectTypes) =>
            Tasks.Where(t => t.Value.ClassName == className && dwgGuids.Contains(t.Value.DwgGuid))
                .Select(t => new NPOTransferClass { PlantObjectId = new PlantObjectId(-1, PlantObjectType.NgnPo, className, t.Key) }).ToList();
    }
}
