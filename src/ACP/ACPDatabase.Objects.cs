using System;
using System.Collections.Generic;
using System.Linq;

using FenroNor.AcPlant;
using FenroNor.AcPlant.Database;
using FenroNor.AcPlantCommon;
using FenroNor.AcPlantCommon.ACP;
using FenroNor.AcPlantCommon.Enums;
using FenroNor.PlantToolsCommon;

using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.ProjectManager;

using DevExpress.XtraEditors;

using log4net;

namespace FenroNor.AcPlant.ACP
{
    // This class is the project implementation of the IACPDatabase interface, for NPO basic operations
    public partial class ACPDatabase : FenroNor.AcPlantCommon.ACP.IACPDatabase, System.IDisposable, FenroNor.AcPlantCommon.IObjectDataAccessor
    {
        #region Relationship Operations

        /// <summary>
        /// Retrieves a list of owning objects for a specified object ID.
        /// </summary>
        /// <param name="objId">The ID of the object for which to retrieve owning objects.</param>
        /// <param name="onlyNotPlacedObjects">Optional. If true, only NPO objects are gathered.</param>
        /// <returns>A list of owning object IDs.</returns>
        public List<PlantObjectId> GetOwners(PlantObjectId objId, bool onlyNotPlacedObjects = false)
        {
            var ownerObjIdList = new List<PlantObjectId>();
            List<string> npdRelationshipsList = new();
            foreach (var rel in GetRelationships(objId, RelationshipRole.Related))
            {
                var ownerObjId = rel.RelatedPlantObjectId;
                if (!string.IsNullOrWhiteSpace(ownerObjId.RowGuid))
                {
                    npdRelationshipsList.Add(ownerObjId.RowGuid);
                }

                if (!onlyNotPlacedObjects || ownerObjId.IsNotPlaced)
                {
                    if (string.IsNullOrWhiteSpace(ownerObjId.RowGuid))
                    {
                        ownerObjId.RowGuid = this.GetPetGuidFromPnId(ownerObjId.RowId, ownerObjId.ObjectType);
                    }
                    ownerObjIdList.Add(ownerObjId);
                }
            }
            var relationshipReference = NPOxUtils?.GetRelationships(objId.RowGuid, RelationshipGetRole.Relating);
            if (relationshipReference is { } npOxRelationshipList)
            {
                foreach (var kvp in npOxRelationshipList)
                {
                    var ownerObjId = kvp.Key;
                    if (ownerObjId.RowId == -1)
                    {
                        if (npdRelationshipsList.Contains(ownerObjId.RowGuid))
                            continue;
                        ownerObjId = GenerateId(ownerObjId.RowGuid);
                    }
                    if (!onlyNotPlacedObjects || ownerObjId.IsNotPlaced)
                    {
                        ownerObjIdList.Add(kvp.Key);
                    }
                }
            }
            return ownerObjIdList;
        }
#if !PIPING_3DREPOS
        /// <summary>
        /// Retrieves a list of owner objects of the specified object ID and owner class type.
        /// </summary>
        /// <param name="objId">The object ID.</param>
        /// <param name="ownerClassType">The owner class type.</param>
        /// <returns>A list of owner objects.</returns>
        public List<PlantObjectId> GetOwners(PlantObjectId objId, string ownerClassType)
        {
            var ownerObjList = new List<PlantObjectId>();
            foreach (var ownerObjId in GetOwners(objId))
            {
                var objClassName = ownerObjId.IsInXmlDataCache ? ownerObjId.ClassName : _mainDb.GetObjectClassName(ownerObjId);
                var ownerClassDef = _mainDb.GetClassDefinition(objClassName);
                if (ownerClassDef is { } && ownerClassDef.IsKindOf(ownerClassType))
                {
                    ownerObjList.Add(ownerObjId);
                }
            }
            return ownerObjList;
        }
        /// <summary>
        /// Retrieves a list of object child of the specified plant object.
        /// </summary>
        /// <param name="objId">The plant object ID.</param>
        /// <param name="onlyNotPlacedObjects">Indicates whether to filter NPO objects. Default is false.</param>
        /// <returns>A list of owned objects.</returns>
        public List<PlantObjectId> GetOwnedObjects(PlantObjectId objId, bool onlyNotPlacedObjects = false)
        {
            var ownedObjList = new List<PlantObjectId>();
            List<string> npdRelationshipsList = new();
            foreach (var rel in GetRelationships(objId, RelationshipRole.Main))
            {

                var ownedObjId = rel.RelatedPlantObjectId;
                if (!string.IsNullOrWhiteSpace(ownedObjId.RowGuid))
                {
                    npdRelationshipsList.Add(ownedObjId.RowGuid);
                }
                if (!onlyNotPlacedObjects || ownedObjId.IsNotPlaced)
                {
                    if (string.IsNullOrWhiteSpace(ownedObjId.RowGuid))
                    {
                        ownedObjId.RowGuid = this.GetPetGuidFromPnId(ownedObjId.RowId, ownedObjId.ObjectType);
                    }
                    ownedObjList.Add(ownedObjId);
                }
            }
            var relationshipReference = NPOxUtils?.GetRelationships(objId.RowGuid, RelationshipGetRole.ChildObject);
            if (relationshipReference is { } npOxRelationshipList)
            {
                foreach (var kvp in npOxRelationshipList)
                {
                    var ownedObjId = kvp.Key;
                    if (ownedObjId.RowId == -1)
                    {
                        if (npdRelationshipsList.Contains(ownedObjId.RowGuid))
                            continue;
                        ownedObjId = GenerateId(ownedObjId.RowGuid);
                    }

                    if (!onlyNotPlacedObjects || ownedObjId.IsNotPlaced)
                    {
                        ownedObjList.Add(kvp.Key);
                    }
                }
            }
            return ownedObjList;
        }
        /// <summary>
        /// Retrieves the owned objects of the specified plant object.
        /// </summary>
        /// <param name="objId">The plant object ID.</param>
        /// <param name="ownedClassType">The type of owned objects to retrieve.</param>
        /// <returns>A list of owned objects.</returns>
       public List<PlantObjectId> GetOwnedObjects(PlantObjectId objId, string ownedClassType)
        {
            var ownedObjList = new List<PlantObjectId>();
            foreach (var ownedObjId in GetOwnedObjects(objId))
            {
                var objClassName = ownedObjId.IsInXmlDataCache ? ownedObjId.ClassName : _mainDb.GetObjectClassName(ownedObjId);
                var ownedClassDef = _mainDb.GetClassDefinition(objClassName);
                if (ownedClassDef is { } && ownedClassDef.IsKindOf(ownedClassType))
                {
                    ownedObjList.Add(ownedObjId);
                }
            }
            return ownedObjList;
        }
#endif

        /// <summary>
        /// Determines whether the specified owner and owned objects are related.
        /// </summary>
        /// <param name="ownerId">The owner object id.</param>
        /// <param name="ownedId">The owned object id.</param>
        /// <returns>True if the objects are related, otherwise false.</returns>
        public bool AreRelated(PlantObjectId ownerId, PlantObjectId ownedId)
        {
            var ret = false;
            foreach (var rel in GetRelationshipsInternal(ownerId, RelationshipRole.Main))
            {
                if (rel.RelatedPlantObjectId == ownedId)
                {
                    return true;
                }
            }
            return ret;
        }

        /// <summary>
        /// Retrieves the properties of a given object.
        /// </summary>
        /// <param name="objectId">The ID of the object.</param>
        /// <returns>A dictionary containing the properties of the object.</returns>
        public List<KeyValuePair<string, object>> GetObjectProperties(PlantObjectId objectId)
        {
            var ret = new List<KeyValuePair<string, object>>();
            // for placed do nothing
            if (objectId.IsPlaced)
            {
                return ret;
            }
            try
            {
                int pnpRowid = GetPnIdRowIdFromPlantObjectId(objectId, out var tableName, out var isGraphical);

                // for not-placed
                var objRow = _pnpDatabase.GetRow(pnpRowid);
                if (objRow is { })
                {
                    var columns = objRow.Table.AllColumns;
                    foreach (var column in columns)
                    {
                        ret.Add(new KeyValuePair<string, object>(column.Name, objRow[column]));
                    }
                }
            }
            catch (Exception)
            {
            }
            return ret;
        }

        /// <summary>
        /// Retrieves the registry tags for the objects in the database.
        /// </summary>
        /// <returns>A dictionary containing the registry tags, where the key is the tag and the value is the corresponding PlantObjectId.</returns>
        public Dictionary<string, PlantObjectId> GetObjectsRegistryTags()
        {
            try
            {
                if (this._objectsTagRegistry is null)
                {
                    _objectsTagRegistry = new();
                    foreach (var key in DatabaseUtils.GetObjectsRegistryTags(_pnpDatabase))
                    {
                        var pnProw = _pnpDatabase.GetRow((int)key.Value["RowId"]);
                        var plantObjId = new AcPlantCommon.PlantObjectId(pnProw.RowId, pnProw.RowGuid.ToString(), GetObjectType(pnProw), pnProw.ClassName);
                        _objectsTagRegistry.Add(key.Key, plantObjId);
                    }
                }
                return _objectsTagRegistry;
            }
            catch (Exception ex)
            {
                Log.Debug(ex.Message, ex);
                var partialTagRegistry = _objectsTagRegistry;
                _objectsTagRegistry = null; // not cached, so the next call builds it again
                return partialTagRegistry;
            }
        }
        #endregion
        #region Acquisition

        /// <summary>
        /// Retrieves the acquisition mode for a specific plant object and property name.
        /// </summary>
        /// <param name="plantObjId">The ID of the plant object.</param>
        /// <param name="propertyName">The name of the property.</param>
        /// <returns>The acquisition mode for the specified plant object and property.</returns>
        /// <exception cref="AcPlantException">Thrown when the plant object is a placed object.</exception>
        public AcquisitionMode GetAcquisitionMode(PlantObjectId plantObjId, string propertyName)
        {
            if (plantObjId.IsNotPlaced)
            {
                return DatabaseUtils.GetAcquisitionMode(_pnpDatabase, (int)plantObjId.RowId, propertyName);
            }
            throw new AcPlantException(PlantToolResources.Resources.PlantToolsResources.Error_NPO_InvalidPlantObjectType);
        }

        /// <summary>
        /// Retrieves the acquisition mode for a specific plant object and property in dual Xml NPO/Non Xml NPO.
        /// </summary>
        /// <param name="plantObjId">The plant object ID.</param>
        /// <param name="propertyName">The name of the property.</param>
        /// <returns>The acquisition mode for the specified plant object and property.</returns>
        public AcquisitionMode GetAcquisitionMode_Xml(PlantObjectId plantObjId, string propertyName)
        {
            var acqMode = AcquisitionMode.Unknown;
            AcquisitionMode acqModeXml;
            if (plantObjId.IsNotPlaced)
            {
                acqMode = NPOxUtils.GetAcquisitionMode(plantObjId, propertyName, out acqModeXml);
                if (acqMode == AcquisitionMode.Unknown)
                {
                    acqMode = DatabaseUtils.GetAcquisitionMode(_pnpDatabase, (int)plantObjId.RowId, propertyName);
                }
            }
            else
            {
                throw new AcPlantException(PlantToolResources.Resources.PlantToolsResources.Error_NPO_InvalidPlantObjectType);
            }
            return acqMode;
        }

        /// <summary>
        /// Sets the acquisition mode for a given plant object and property.
        /// </summary>
        /// <param name="plantObjId">The plant object ID.</param>
        /// <param name="propertyName">The name of the property.</param>
        /// <param name="acqMode">The acquisition mode.</param>
        /// <exception cref="AcPlantException">Thrown when the plant object type is invalid.</exception>
        public void SetAcquisitionMode(PlantObjectId plantObjId, string propertyName, AcquisitionMode acqMode)
        {
            if (plantObjId.IsNotPlaced)
            {

                int pnpRowid = GetPnIdRowIdFromPlantObjectId(plantObjId, out var tableName, out var isGraphical);
                DatabaseUtils.SetAcquisitionMode(_pnpDatabase, pnpRowid, propertyName, acqMode);
                var dwgGuid = GetObjectDrawingGuid(plantObjId);
                var changedRowIds = new List<int>() { pnpRowid };
                StoreChangedRowIds(dwgGuid, changedRowIds);
                RaiseOperationEvent(ACPOperationType.AcquisitionModeChange, plantObjId, propertyName);
                return;
            }
            throw new AcPlantException(PlantToolResources.Resources.PlantToolsResources.Error_NPO_InvalidPlantObjectType);
        }
#if !PIPING_3DREPOS
        /// <summary>
        /// Sets the acquisition mode for a specific property of a plant object in an XML data cache.
        /// </summary>
        /// <param name="plantObjId">The plant object ID.</param>
        /// <param name="propertyName">The name of the property.</param>
        /// <param name="newAcquisitionMode">The new acquisition mode.</param>
        /// <exception cref="AcPlantException">Thrown when the plant object type is invalid.</exception>
        public void SetAcquisitionMode_Xml(PlantObjectId plantObjId, string propertyName, AcquisitionMode newAcquisitionMode)
        {
            if (plantObjId.IsNotPlaced)
            {
                int pnpRowid = GetPnIdRowIdFromPlantObjectId(plantObjId, out var tableName, out var isGraphical);
                var dwgGuid = GetObjectDrawingGuid(plantObjId);
                var isPiping = this.IsPiping;

                AcquisitionMode currentAcqMode = GetAcquisitionMode_Xml(plantObjId, propertyName);
                if (currentAcqMode == AcquisitionMode.Unknown)
                {
                    currentAcqMode = GetAcquisitionMode(plantObjId, propertyName);
                }

                NPOxUtils.ChangeAcquisitionMode(plantObjId, dwgGuid, isPiping ? ProjectPart.Piping : ProjectPart.Plant, propertyName, newAcquisitionMode, currentAcqMode);
                var changedRowIds = new List<int>() { pnpRowid };
                StoreChangedRowIds(dwgGuid, changedRowIds);
                RaiseOperationEvent(ACPOperationType.AcquisitionModeChange, plantObjId, propertyName);
                return;
            }
            throw new AcPlantException(PlantToolResources.Resources.PlantToolsResources.Error_NPO_InvalidPlantObjectType);
        }
#endif

        #endregion

        /// <summary>
        /// Retrieves all objects.
        /// </summary>
        /// <returns>A list of PlantObjectId.</returns>
        public List<PlantObjectId> GetAllObjects()
        {
            var objList = new List<PlantObjectId>();
            var objIds = _relationsMng.GetAllObjectsIds();
            foreach (var objId in objIds)
                objList.Add(GenerateId(objId));
            return objList;
        }

        public PlantObjectId GenerateId(long rowId)
        {
            if (rowId == -1)
                return PlantObjectId.Null;

            if (rowId < 0)
            {
                // not placed object
                return new PlantObjectId(-rowId, PlantObjectType.NotPlacedObject);
            }

            var objectType = _relationsMng.GetObjectType(rowId);
            string pnpGuid = this.GetPetGuidFromPnId(rowId);
            string className = GetObjectClassName(rowId);
            return new PlantObjectId(rowId, pnpGuid, objectType, className);
        }
        public PlantObjectId GenerateId(string pnpGuid)
        {
            long rowId = 0;

            if (!string.IsNullOrWhiteSpace(pnpGuid))
            {
                rowId = GetPnIdRowIdFromPetGuid(pnpGuid, out var tableName, out var isGraphical);
            }

            if (rowId == -1)
                return PlantObjectId.Null;

            if (rowId < 0)
            {
                // not placed object
                return new PlantObjectId(-rowId, PlantObjectType.NotPlacedObject);
            }

            var objectType = _relationsMng.GetObjectType(rowId);
            string className = GetObjectClassName(rowId);
            return new PlantObjectId(rowId, pnpGuid, objectType, className);
        }


        #region IACPDatabase Members

        public bool HasGNPOChanges(string dwgGuid)
        {
            if (_dwgChangesObjects.ContainsKey(dwgGuid))
            {
                var changedObjects = _dwgChangesObjects[dwgGuid];
                return (changedObjects != null && changedObjects.Count > 0);
            }
            return false;
        }

        public void HandleGNPOPlaced(string poDwgGuid, PlantObjectId gnpoObjId, PlantObjectId poObjId)
        {
            if (!gnpoObjId.IsGraphicalNotPlaced)
                throw new ArgumentException("Object is not of type GNPO", $"gnpoObjId: {gnpoObjId.RowId}");

            var changedRowIdList = new List<int>();

            var gnpoDataLinkRowId = System.Convert.ToInt32(PlantObjectIdToRelationRowId(gnpoObjId));
            var poDataLinkRowId = System.Convert.ToInt32(PlantObjectIdToRelationRowId(poObjId));

            string gnpoDwgGuid = null;

            var gnpoDataLinkSelectFilter = $"RowId={gnpoDataLinkRowId}";
            var gnpoDataLinkTable = _pnpDatabase.Tables["PnPDataLinks"];
            var gnpoDataLinks = gnpoDataLinkTable.Select(gnpoDataLinkSelectFilter);
            foreach (var gnpoDataLink in gnpoDataLinks)
            {
                var gnpoDwgId = System.Convert.ToInt32(gnpoDataLink["DwgId"]);
                if (gnpoDwgId > 0)
                {
                    var gnpoDwgRow = _mainDb.PnPDatabase.GetRow(gnpoDwgId);
                    if (gnpoDwgRow is { })
                    {
                        gnpoDwgGuid = (string)gnpoDwgRow["PnPDrawingGuid"];
                    }
                }
            }

            var poRow = _pnpDatabase.GetRow(poDataLinkRowId);

            if (poRow is { })
            {
                if (poRow.Table.AllColumns.Contains("PT_ObjectType"))
                    poRow.SetPropertyValue("PT_ObjectType", poObjId.ObjectType != PlantObjectType.NotPlacedObject ? poObjId.ObjectType.ToString() : System.DBNull.Value);
            }
            ChangedRowIdListAdd(changedRowIdList, poRow.RowId);
            var relationshipGnpoObjIds = new List<PlantObjectId>();
            HandleGNPOPlaced_Relationship(gnpoObjId, poObjId, relationshipGnpoObjIds, true);
            HandleGNPOPlaced_Relationship(gnpoObjId, poObjId, relationshipGnpoObjIds, false);

            HandleGNPOPlaced_DataLink(relationshipGnpoObjIds, gnpoDwgGuid, poDwgGuid, changedRowIdList);

            var gnpoRow = _pnpDatabase.GetRow(gnpoDataLinkRowId);
            ChangedRowIdListAdd(changedRowIdList, gnpoRow.RowId);
            gnpoRow.Delete();

            foreach (var gnpoDataLinkRow in gnpoDataLinks)
            {
                ChangedRowIdListAdd(changedRowIdList, gnpoDataLinkRow.RowId);
                gnpoDataLinkRow.Delete();
            }

            changedRowIdList.AddRange(RemoveTagRegistryEntry(gnpoDataLinkRowId));
            StoreChangedRowIds(poDwgGuid, changedRowIdList);
            RefreshCachedData();
        }
        public void HandleGNPOPlaced_DataLink(List<PlantObjectId> updateDwgAssignment, string gnpoDwgGuid, string poDwgGuid, List<int> changedRowIdList)
        {
            if (updateDwgAssignment is { } && updateDwgAssignment.Count > 0)
            {
                PnPTable dataLinksTable = _pnpDatabase.Tables["PnPDataLinks"];
                PnPTable drwTable = _pnpDatabase.Tables["PnPDrawings"];

                int poDwgRowId = -1;
                PnPRow drwRow = DatabaseUtils.GetDrawingRow(drwTable, poDwgGuid);
                if (drwRow is { })
                {
                    poDwgRowId = drwRow.RowId;
                }

                foreach (var objId in updateDwgAssignment)
                {
                    if (!objId.IsPlaced)
                    {
                        var objRow = _mainDb.PnPDatabase.GetRow(System.Convert.ToInt32(objId.RowId));
                        bool isFirstTime = true;
                        bool isDifferent = false;
                        string selectFilter = $"RowId={objId.RowId}";
                        foreach (var objDataLink in dataLinksTable.Select(selectFilter))
                        {
                            var dwgId = System.Convert.ToInt32(objDataLink["DwgId"]);
                            if (dwgId > 0)
                            {
                                var dwgRow = _mainDb.PnPDatabase.GetRow(dwgId);
                                if (dwgRow is { })
                                {
                                    string pnpDwgGuid = (string)dwgRow["PnPDrawingGuid"];
                                    if (poDwgGuid.Equals(pnpDwgGuid))
                                    {
                                        isFirstTime = false;
                                    }
                                    else
                                    {
                                        isDifferent = true;
                                    }
                                }
                            }
                            else
                            {
                                isDifferent = true;
                            }

                            if (isDifferent)
                            {
                                var dataLinkRowId = UpdateDataLinkRecord(objRow.RowId, poDwgRowId, objRow.ClassName, objDataLink);
                                ChangedRowIdListAdd(changedRowIdList, dataLinkRowId);
                                isFirstTime = false;
                            }
                        }

                        if (isFirstTime)
                        {
                            var dataLinkRowId = AddDataLinkRecord(objRow.RowId, poDwgRowId, objRow.ClassName);
                            ChangedRowIdListAdd(changedRowIdList, dataLinkRowId);
                        }

                        var relatedObjIds = new List<PlantObjectId>();
                        foreach (var rel in GetRelationshipsInternal(objId, RelationshipRole.Main, true))
                        {
                            var relObjId = rel.RelatedPlantObjectId;
                            if (!relatedObjIds.Contains(relObjId))
                                relatedObjIds.Add(relObjId);
                        }
                        if (relatedObjIds.Count > 0)
                            HandleGNPOPlaced_DataLink(relatedObjIds, gnpoDwgGuid, poDwgGuid, changedRowIdList);
                    }
                }
            }
        }
        private void HandleGNPOPlaced_Relationship(PlantObjectId gnpoObjId, PlantObjectId poObjId, List<PlantObjectId> updateDwgAssignment, bool isMain)
        {
            try
            {
                // moving relationships to the placed object
                var relationships = GetRelationshipsInternal(gnpoObjId, isMain ? RelationshipRole.Main : RelationshipRole.Related, true);
                foreach (var rel in relationships)
                {
                    string mainRole = rel.MainObjectRole;
                    var mainObjId = rel.MainPlantObjectId;
                    int mainRowId = System.Convert.ToInt32(mainObjId.RowId);

                    string relatedRole = rel.RelatedObjectRole;
                    var relObjId = rel.RelatedPlantObjectId;
                    int relRowId = System.Convert.ToInt32(relObjId.RowId);

                    var relationshipName = rel.RelationshipName;

                    this.ACPDataLinksManager.Unrelate(relationshipName, mainRole, mainRowId, relatedRole, relRowId);

                    var newMainObjId = (rel.MainPlantObjectId.RowId == gnpoObjId.RowId) ? poObjId : rel.MainPlantObjectId;
                    var newRelObjId = (rel.RelatedPlantObjectId.RowId == gnpoObjId.RowId) ? poObjId : rel.RelatedPlantObjectId;
                    var newUpdateId = (newMainObjId.RowId == poObjId.RowId) ? newRelObjId : newMainObjId;
                    this.ACPDataLinksManager.Relate(relationshipName, mainRole, newMainObjId, relatedRole, newRelObjId);

                    if (isMain && !updateDwgAssignment.Contains(newUpdateId))
                        updateDwgAssignment.Add(newUpdateId);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
        }
        private void ChangedRowIdListAdd(List<int> changedRowIdList, int rowId)
        {
            if (!changedRowIdList.Contains(rowId))
                changedRowIdList.Add(rowId);
        }

        public void HandleGNPOControlValvePlaced(string dwgGuid, PlantObjectId gnpoControlValveObjId, PlantObjectId poControlValveObjId, PlantObjectId gnpoActuatorObjId, PlantObjectId poActuatorObjId)
        {
            HandleGNPOPlaced(dwgGuid, gnpoControlValveObjId, poControlValveObjId);
            HandleGNPOPlaced(dwgGuid, gnpoActuatorObjId, poActuatorObjId);
            DeleteRelationshipBetweenObjects(dwgGuid, poControlValveObjId, poActuatorObjId);
        }

        public void HandleGNPOLinePlaced(string dwgGuid, bool isSignalLine, PlantObjectId gnpoLineObjId, PlantObjectId poLineObjId, PlantObjectId oldGroupObjId, PlantObjectId newGroupId)
        {
            HandleGNPOPlaced(dwgGuid, gnpoLineObjId, poLineObjId);

            if (oldGroupObjId.IsValid && newGroupId.IsValid)
            {
                if (oldGroupObjId.IsGraphicalNotPlaced)
                {
                    var ownedObjIds = this.GetOwnedObjects(oldGroupObjId,"Lines");

                    if (ownedObjIds is { } && ownedObjIds.Count > 0)
                    {
                        if (ownedObjIds.Count == 1)
                        {
                            // last line: the old group is replaced by the new one
                            HandleGNPOPlaced(dwgGuid, oldGroupObjId, newGroupId);
                            // clean old relationship
                            DeleteRelationshipBetweenObjects(dwgGuid, newGroupId, poLineObjId);
                        }
                        else
                            DeleteRelationshipBetweenObjects(dwgGuid, oldGroupObjId, poLineObjId);
                    }
                }
                else if (oldGroupObjId.IsNonGraphicalNotPlaced)
                    DeleteRelationshipBetweenObjects(dwgGuid, oldGroupObjId, poLineObjId);
                else
                    DeleteRelationshipBetweenObjects(dwgGuid, oldGroupObjId, poLineObjId);
            }
        }

        #region Drawing Objects


        /// <summary>
        /// Retrieves the list of objects in a given drawing.
        /// </summary>
        /// <param name="dwgGuid">The GUID of the drawing.</param>
        /// <returns>A list of PlantObjectIds representing the objects in the drawing.</returns>
        public List<PlantObjectId> GetObjectsInDrawing(string dwgGuid)
        {
            var objs = new List<PlantObjectId>();
            var ids = _relationsMng.GetDrawingObjectIds(dwgGuid);
            if (ids is { })
            {
                foreach (int id in ids)
                {
                    var objType = GetObjectType(id);
                    var plantObjId = RowIdToPlantObjectId(id, objType);
                    objs.Add(plantObjId);
                }
            }
            return objs;
        }

        #endregion

        #region IObjectDataAccessor Members

        public bool NullConvert { get; set; } = false;
        public object GetObjectProperty(PlantObjectId objId, string propName)
        {
            if (objId.IsNotPlaced)
            {
                return DatabaseUtils.GetObjectProperty(_pnpDatabase, (int)objId.RowId, propName, this.NullConvert);
            }
            return null;
        }

        public object[] GetObjectProperties(PlantObjectId objId, System.Collections.Specialized.StringCollection propertyNames)
        {
            if (objId.IsNotPlaced)
            {
                return DatabaseUtils.GetObjectProperties(_pnpDatabase, (int)objId.RowId, propertyNames, this.NullConvert);
            }
            return null;
        }
        public string GetObjectPropertyAsString(PlantObjectId objId, string propName)
        {
            var val = GetObjectProperty(objId, propName);
            if (val is { })
                return val.ToString();
            return null;
        }
        public System.Collections.Specialized.StringCollection GetObjectDrawingGuids(PlantObjectId objId)
        {
            return this.RelationsManager.GetObjectDrawingGuids((int)objId.RowId);
        }

        /// <summary>
        /// Retrieves a list of PlantObjectId objects of the specified class type.
        /// </summary>
        /// <param name="className">The name of the class type.</param>
        /// <param name="array">Optional. If provided, only retrieves objects from the specified array.</param>
        /// <returns>A list of PlantObjectId objects.</returns>
        public List<PlantObjectId> GetObjectsOfClassType(string className, object array = null)
        {
            var objs = new List<PlantObjectId>();
            if (!_pnpDatabase.Tables.Contains(className))
                return objs;
            var table = _pnpDatabase.Tables[className];
            var _rows = array as PnPRow[];
            if (_rows is null)
                _rows = table.Select(null, (PnPRowIdArray)null);
            foreach (var row in _rows)
            {
                var objType = GetObjectType(row);
                var plantObjId = new PlantObjectId(row.RowId, row.RowGuid.ToString(), objType, row.ClassName);
                objs.Add(plantObjId);
            }
            return objs;
        }

        /// <summary>
        /// Retrieves a list of PlantObjectIds representing objects of a specific class type within a given DWG.
        /// </summary>
        /// <param name="className">The name of the class type.</param>
        /// <param name="dwgGuid">The GUID of the DWG.</param>
        /// <returns>A list of PlantObjectIds representing objects of the specified class type within the given DWG.</returns>
        public List<PlantObjectId> GetObjectsOfClassType(string className, string dwgGuid)
        {
            var objs = new List<PlantObjectId>();
            if (_pnpDatabase.Tables.Contains(className))
            {
                var table = _pnpDatabase.Tables[className];
                var dwgObjIds = _relationsMng.GetDrawingObjectIds(dwgGuid);
                if (dwgObjIds is { } && dwgObjIds.Count > 0)
                {
                    var rows = (LinkedList<int>)table.SelectIds(null, (PnPRowIdArray)null);
                    foreach (var rowId in rows)
                    {
                        if (dwgObjIds.Contains(rowId))
                        {
                            objs.Add(GenerateId(rowId));
                        }
                    }
                }
            }
            return objs;
        }
        #endregion
    }
    #endregion
}
