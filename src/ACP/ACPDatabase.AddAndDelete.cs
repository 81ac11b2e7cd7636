using System;
using System.Collections.Generic;
using FenroNor.AcPlant.Database;
using Autodesk.ProcessPower.DataObjects;
using FenroNor.PlantToolsCommon;
using FenroNor.PlantToolResources.Resources;
using log4net;
using FenroNor.AcPlantCommon;
using FenroNor.AcPlantCommon.ACP;
using FenroNor.AcPlantCommon.Enums;

namespace FenroNor.AcPlant.ACP
{
    /// <summary>
    /// Exposes methods to manage the plant object datatable records and plant object datalinks records
    /// </summary>
    public partial class ACPDatabase : IACPDatabase
    {
        #region Plant Object addition

        /// <summary>
        /// Creates a not placed object as a new row in its class table and links it to the drawing,
        /// or to the project when dwgGuid is empty. Every touched row id is filed under that
        /// drawing, so AcceptChanges(dwgGuid) or RejectChanges(dwgGuid) can commit or undo them
        /// later.
        /// </summary>
        private PlantObjectId AddNPOInternal(IClassDefinition clsDef, IClassDefinition bodyClsDef, IClassDefinition actClsDef, string dwgGuid, bool isGraphical, User user, bool raiseAddedEvent)
        {
            PlantObjectId addedPlantObjectId = PlantObjectId.Null;
            PnPTable datatable = _pnpDatabase.Tables[clsDef.Name];

            // create a new row
            PnPRow newDtRow = datatable.NewRow();
            foreach (PnPColumn col in datatable.AllColumns)
            {
                // Acquisition properties get no default. Every other column takes the class's
                // "VALUE" column attribute when one is set.
                if (!_mainDb.IsAcquisitionProperty(clsDef.Name, col.Name))
                {
                    string newDfltVal = GetClassPropertyAttributeValue(_mainDb.PnPDatabase, clsDef.Name, col.Name, "VALUE");
                    if (!string.IsNullOrEmpty(newDfltVal))
                    {
                        // A default that cannot be converted to the column type is dropped
                        // quietly, and the column keeps its new-row value.
                        try
                        {
                            var convertedVal = Convert.ChangeType(newDfltVal, col.ColumnType);
                            newDtRow.SetPropertyValue(col.Name, convertedVal);
                        }
                        catch (Exception)
                        { }
                    }
                }
            } // foreach

            // Any ControlValve kind is marked to own an actuator, even without a body class. The
            // actuator is only created later if actClsDef is given.
            bool haveOwnedBody = false;
            if (clsDef.IsKindOf("ControlValve"))
            {
                haveOwnedBody = true;
                if (bodyClsDef != null)
                {
                    if (datatable.AllColumns.Contains("BodyType"))
                    {
                        var col = datatable.AllColumns["BodyType"];
                        try
                        {
                            // BodyType holds the localized display name, while
                            // ACPBodyTypeClassName holds the class name itself.
                            var convertedVal = Convert.ChangeType(bodyClsDef.LocalizedDisplayName, col.ColumnType);
                            newDtRow.SetPropertyValue(col.Name, convertedVal);
                        }
                        catch (Exception ex)
                        {
                            Log.Warn($"[AddNPOInternal] - failed to set body type", ex);
                        }
                    } // if

                    if (datatable.AllColumns.Contains("ACPBodyTypeClassName"))
                    {
                        var col = datatable.AllColumns["ACPBodyTypeClassName"];
                        try
                        {
                            var convertedVal = Convert.ChangeType(bodyClsDef.Name, col.ColumnType);
                            newDtRow.SetPropertyValue(col.Name, convertedVal);
                        }
                        catch (Exception ex)
                        {
                            Log.Warn($"[AddNPOInternal] - failed to set body class type", ex);
                        }
                    } // if
                } // if

                if (actClsDef != null && datatable.AllColumns.Contains("ActuatorType"))
                {
                    var col = datatable.AllColumns["ActuatorType"];
                    try
                    {
                        var convertedVal = Convert.ChangeType(actClsDef.LocalizedDisplayName, col.ColumnType);
                        newDtRow.SetPropertyValue(col.Name, convertedVal);
                    }
                    catch (Exception ex)
                    {
                        Log.Warn($"[AddNPOInternal] - failed to set actuator class type", ex);
                    }
                } // if
            } // if

            // Collects the object row, its datalink and any imported drawing row, so the whole
            // creation can be accepted or rejected as one group.
            List<int> changedRowIdArray = new List<int>();

            // insert created row into the table
            datatable.Rows.Add(newDtRow);

            // add modified row id to the array
            ChangedRowIdListAdd(changedRowIdArray, newDtRow.RowId);

            // If the drawing is not yet in this database, it is imported and committed first, so
            // the datalink points at an existing drawing row.
            if (!string.IsNullOrEmpty(dwgGuid))
            {
                int drawingId = _relationsMng.GetDrawingId(dwgGuid);
                if (drawingId == -1)
                    drawingId = ImportDrawing(dwgGuid);

                int newLinkId = AddDataLinkRecord(newDtRow.RowId, drawingId, clsDef.Name);
                ChangedRowIdListAdd(changedRowIdArray, newLinkId);
            }
            else
            {
                // A drawing id of -1 links the object to the project rather than to a drawing.
                int newLinkId = AddDataLinkRecord(newDtRow.RowId, -1, clsDef.Name);
                ChangedRowIdListAdd(changedRowIdArray, newLinkId);
            }

            PlantObjectType poType = PlantObjectType.Undefined;
            if (isGraphical)
            {
                poType = PlantObjectType.GraphicalNotPlaced;
            }
            else
            {
                poType = PlantObjectType.NotGraphical;
            }

            // PT_ObjectType is only written when the class table has that column.
            if (newDtRow != null && newDtRow.Table.AllColumns.Contains("PT_ObjectType"))
            {
                newDtRow.SetPropertyValue("PT_ObjectType", poType.ToStringFromType());
            }

            addedPlantObjectId = new PlantObjectId(newDtRow.RowId, newDtRow.RowGuid.ToString(), poType, newDtRow.ClassName);

            // With an empty dwgGuid, the ids are filed under the "Project" key.
            StoreChangedRowIds(dwgGuid, changedRowIdArray);

            // Caches are reset before the owned actuator is added, because that step looks up this
            // new object's class and drawing.
            RefreshCachedData();

            if (haveOwnedBody && actClsDef != null)
            {
                // The actuator takes the valve's graphical flag and gets no body or actuator class
                // of its own. AddOwnedNPO raises the actuator's Added event, so it fires before
                // the valve's own event below.
                AddOwnedNPO(addedPlantObjectId, actClsDef, null, null, isGraphical, user);
            }

            // Owned-object creation passes false here and raises the event itself, once the
            // relationship to the owner exists.
            if (raiseAddedEvent)
            {
                // raises plant object created operation performed event that can be handled globally
                RaiseOperationEvent(ACPOperationType.Added, addedPlantObjectId);
            }

            return addedPlantObjectId;
        }

        /// <summary>
        /// Creates a new plant object as an xml task, writing the requestesd object properties into the task
        /// </summary>
        /// <param name="clsDef">class of the plant object.</param>
        /// <param name="dwgGuid">The drawing GUID.</param>
        /// <param name="user">user</param>
        /// <returns>Returns plant object id of the new object.</returns>
        public PlantObjectId AddNPO_Xml(IClassDefinition clsDef, IClassDefinition bodyClsDef, IClassDefinition actClsDef, string dwgGuid, bool addGraphicalObject, User user)
        {
            // Public entry point: creates the object with no owner and always raises the Added
            // event.
            return AddNPOInternal_Xml(clsDef: clsDef, bodyClsDef: bodyClsDef, actClsDef: actClsDef, dwgGuid: dwgGuid, isGraphical: addGraphicalObject, user: user, raiseAddedEvent: true, ownerId: PlantObjectId.Null);
        }


        /// <summary>
        /// count is a decimal compared against an int counter. A count of 2.5 creates 3 objects,
        /// and 0 or a negative count creates none. Each object raises its own Added event.
        /// </summary>
        public List<PlantObjectId> AddNPO_Xml(IClassDefinition clsDef, IClassDefinition bodyClsDef, IClassDefinition actClsDef, string dwgGuid, bool addGraphicalObject, User user, decimal count)
        {
            List<PlantObjectId> addedObjList = new List<PlantObjectId>();
            for (int i = 0; i < count; i++)
            {
                var addedPlantObjectId = AddNPOInternal_Xml(clsDef: clsDef, bodyClsDef: bodyClsDef, actClsDef: actClsDef, dwgGuid: dwgGuid, isGraphical: addGraphicalObject, user: user, raiseAddedEvent: true, ownerId: PlantObjectId.Null);
                addedObjList.Add(addedPlantObjectId);
            }
            return addedObjList;
        }

        /// <summary>
        /// Same steps as AddNPOInternal, but the values are written into an xml task and not a
        /// table row. The class table is only read for its columns. ownerId may be Null; otherwise
        /// the new task is related to that owner.
        /// </summary>
        private PlantObjectId AddNPOInternal_Xml(IClassDefinition clsDef, IClassDefinition bodyClsDef, IClassDefinition actClsDef, string dwgGuid, bool isGraphical, User user, bool raiseAddedEvent, PlantObjectId ownerId)
        {
            PlantObjectId addedPlantObjectId = PlantObjectId.Null;
            var table = _pnpDatabase.Tables[clsDef.Name];
            
            // add the task
            var taskGuid = NPOxUtils.AddTask(clsDef.Name, dwgGuid, IsPiping ? ProjectPart.Piping : ProjectPart.Process);

            // Each value is stored with its column type, so the task keeps the same typing the
            // table row would have.
            foreach (PnPColumn col in table.AllColumns)
            {
                if (!_mainDb.IsAcquisitionProperty(clsDef.Name, col.Name))
                {
                    string newDfltVal = GetClassPropertyAttributeValue(_mainDb.PnPDatabase, clsDef.Name, col.Name, "VALUE");
                    if (!string.IsNullOrEmpty(newDfltVal))
                    {
                        try
                        {
                            var convertedVal = Convert.ChangeType(newDfltVal, col.ColumnType);
                            NPOxUtils.SetObjectProperty(taskGuid, col.Name, convertedVal, col.ColumnType, null);
                        }
                        catch (Exception)
                        { }
                    }
                }
            } // foreach

            bool haveOwnedBody = false;
            if (clsDef.IsKindOf("ControlValve"))
            {
                haveOwnedBody = true;
                if (bodyClsDef != null)
                {
                    if (table.AllColumns.Contains("BodyType"))
                    {
                        var col = table.AllColumns["BodyType"];
                        try
                        {
                            var convertedVal = Convert.ChangeType(bodyClsDef.LocalizedDisplayName, col.ColumnType);
                            NPOxUtils.SetObjectProperty(taskGuid, col.Name, convertedVal, col.ColumnType, null);
                        }
                        catch (Exception ex)
                        {
                            Log.Warn($"[AddNPOInternal] - failed to set body type", ex);
                        }
                    } // if

                    if (table.AllColumns.Contains("ACPBodyTypeClassName"))
                    {
                        var col = table.AllColumns["ACPBodyTypeClassName"];
                        try
                        {
                            var convertedVal = Convert.ChangeType(bodyClsDef.Name, col.ColumnType);
                            NPOxUtils.SetObjectProperty(taskGuid, col.Name, convertedVal, col.ColumnType, null);
                        }
                        catch (Exception ex)
                        {
                            Log.Warn($"[AddNPOInternal] - failed to set body class type", ex);
                        }
                    } // if
                } // if

                if (actClsDef != null && table.AllColumns.Contains("ActuatorType"))
                {
                    var col = table.AllColumns["ActuatorType"];
                    try
                    {
                        var convertedVal = Convert.ChangeType(actClsDef.LocalizedDisplayName, col.ColumnType);
                        NPOxUtils.SetObjectProperty(taskGuid, col.Name, convertedVal, col.ColumnType, null);
                    }
                    catch (Exception ex)
                    {
                        Log.Warn($"[AddNPOInternal] - failed to set actuator class type", ex);
                    }
                } // if
            } // if

            // The task has no real row id yet. Its dummy row id goes into the change list, filed
            // under the drawing like a normal row.
            List<int> changedRowIdArray = new List<int>();

            // get the dummyRowId from the task. As a XML task has no rowId yet.
            var dummyRowId = NPOxUtils.GetDummyRowId(taskGuid);
            // add modified row id to the array
            ChangedRowIdListAdd(changedRowIdArray, dummyRowId);


            var poType = PlantObjectType.Undefined;
            if (isGraphical)
            {
                poType = PlantObjectType.GraphicalNotPlaced;
            }
            else
            {
                poType = PlantObjectType.NotGraphical;
            }

            // Skipped when no task was created or when the class has no PT_ObjectType column.
            if (taskGuid != Guid.Empty && table.AllColumns.Contains("PT_ObjectType"))
            {
                NPOxUtils.SetObjectProperty(taskGuid, "PT_ObjectType", poType.ToStringFromType(), typeof(string), null);
            }

            // create an temporary plant object id
            addedPlantObjectId = new PlantObjectId(dummyRowId: NPOxUtils.GetDummyRowId(taskGuid), type: poType, objClassName: clsDef.Name, guid: taskGuid);

            // if an owner id was given, try to estabish a relationship between the owner and the object
            if (ownerId != PlantObjectId.Null && CanRelateObjects(ownerId.ClassName, addedPlantObjectId.ClassName, out string relationshipName, out string mainRole, out string relatedRole))
            {
                // If no relationship type exists between the two classes, no relation is made and
                // no error is raised. AddOwnedNPOInternal_Xml checks this beforehand and throws.
                NPOxUtils.Relate(relationshipName: relationshipName, mainPlantObjectId: addedPlantObjectId, relatedPlantObjectId: ownerId, dwgGuid: dwgGuid, part: IsPiping ? ProjectPart.Piping : ProjectPart.Process);
            }
            StoreChangedRowIds(dwgGuid, changedRowIdArray);

            RefreshCachedData();

            // The owner passed here is the new temporary task id, so the actuator is created as a
            // task as well.
            if (haveOwnedBody && actClsDef != null)
            {
                AddOwnedNPOInternal_Xml(ownerId: addedPlantObjectId, clsDef: actClsDef, bodyClsDef: null, actClsDef: null, addGraphicalObject: isGraphical, user: user);
            }

            if (raiseAddedEvent)
            {
                // raises plant object created operation performed event that can be handled globally
                RaiseOperationEvent(ACPOperationType.Added, addedPlantObjectId);
            }

            return addedPlantObjectId;
        }
        #endregion Plant Object addition

        #region Owned plant object addition

        public PlantObjectId AddOwnedNPO(PlantObjectId ownerId, IClassDefinition clsDef, IClassDefinition bodyClsDef, IClassDefinition actClsDef, bool addGraphicalObject, User user)
        {
            return AddOwnedNPOInternal(ownerId: ownerId, clsDef: clsDef, bodyClsDef: bodyClsDef, actClsDef: actClsDef, addGraphicalObject: addGraphicalObject, user: user);
        }

        public List<PlantObjectId> AddOwnedNPO(PlantObjectId ownerId, IClassDefinition clsDef, IClassDefinition bodyClsDef, IClassDefinition actClsDef, bool addGraphicalObject, User user, decimal count)
        {
            List<PlantObjectId> addedObjList = new List<PlantObjectId>();
            for (int i = 0; i < count; i++)
            {
                var addedPlantObjectId = AddOwnedNPOInternal(ownerId: ownerId, clsDef: clsDef, bodyClsDef: bodyClsDef, actClsDef: actClsDef, addGraphicalObject: addGraphicalObject, user: user);
                addedObjList.Add(addedPlantObjectId);
            }
            return addedObjList;
        }

        /// <summary>
        /// Creates an object owned by ownerId, in the owner's drawing. Throws ObjectNotFound when
        /// no relationship type exists between the owner's class and clsDef. The Added event is
        /// raised only after the relationship is stored.
        /// </summary>
        private PlantObjectId AddOwnedNPOInternal(PlantObjectId ownerId, IClassDefinition clsDef, IClassDefinition bodyClsDef, IClassDefinition actClsDef, bool addGraphicalObject, User user)
        {
            PlantObjectId addedPlantObjectId = PlantObjectId.Null;

            string ownerClassName = _mainDb.GetObjectClassName(ownerId);
            IClassDefinition ownerClassDef = _mainDb.GetClassDefinition(ownerClassName);

            // check if a relationship type exists between the classes
            if (!CanRelateObjects(ownerClassName, clsDef.Name, out string relationshipName, out string mainRole, out string relatedRole))
            {
                string msg = string.Format(PlantToolsResources.Msg_NPO_FailedToCreateObjects_NoRelationshipTypeBetweenClasses, ownerClassDef.LocalizedDisplayName, clsDef.LocalizedDisplayName);
                throw new AcPlantException(ErrorType.ObjectNotFound, msg);
            }

            if (addGraphicalObject)
            {
                // A ControlValve may own at most one graphical, not placed actuator. Actuators
                // that are placed or not graphical do not block a new one.
                if (_mainDb.IsObjectOfClassType(ownerId, "ControlValve") && clsDef.IsKindOf("Actuators"))
                {
                    List<PlantObjectId> ownedActuatorsIds = GetOwnedObjects(ownerId, "Actuators");
                    if (ownedActuatorsIds != null && ownedActuatorsIds.Count > 0)
                    {
                        foreach (PlantObjectId actuatorId in ownedActuatorsIds)
                        {
                            if (actuatorId.IsGraphicalNotPlaced)
                            {
                                throw new AcPlantException(ErrorType.GraphicalObjectAlreadyExistsInNpoTree, PlantToolsResources.Msg_ControlValveAlreadyOwnsAGraphicalActuator);
                            }
                        } // foreach
                    } // if
                }
            } // if

            // The owned object goes into the owner's drawing, so both sets of changes share one
            // drawing key.
            string ownerDrawingGuid = GetObjectDrawingGuid(ownerId);

            // false suppresses the Added event until the relationship below has been added.
            addedPlantObjectId = AddNPOInternal(clsDef, bodyClsDef, actClsDef, ownerDrawingGuid, addGraphicalObject, user, false);

            // add the relationship between the new plant object and its owner
            AddRelationshipInternal(relationshipName, ownerId, mainRole, addedPlantObjectId, relatedRole, ownerDrawingGuid, false);

            // raises plant object created operation performed event that can be handled globally
            RaiseOperationEvent(ACPOperationType.Added, addedPlantObjectId);

            return addedPlantObjectId;
        }

        /// <summary>
        /// Creates a new plant object owned by the given owner as an xml task, writing the requestesd object properties into the task
        /// </summary>
        /// <param name="ownerId">Plant Object Id of the owner.</param>
        /// <param name="clsDef">class of the owned plant object.</param>
        public PlantObjectId AddOwnedNPO_Xml(PlantObjectId ownerId, IClassDefinition clsDef, IClassDefinition bodyClsDef, IClassDefinition actClsDef, bool addGraphicalObject, User user)
        {
            return AddOwnedNPOInternal_Xml(ownerId: ownerId, clsDef: clsDef, bodyClsDef: bodyClsDef, actClsDef: actClsDef, addGraphicalObject: addGraphicalObject, user: user);
        }

        public List<PlantObjectId> AddOwnedNPO_Xml(PlantObjectId ownerId, IClassDefinition clsDef, IClassDefinition bodyClsDef, IClassDefinition actClsDef, bool addGraphicalObject, User user, decimal count)
        {
            List<PlantObjectId> addedObjList = new List<PlantObjectId>();
            for (int i = 0; i < count; i++)
            {
                var addedPlantObjectId = AddOwnedNPOInternal_Xml(ownerId: ownerId, clsDef: clsDef, bodyClsDef: bodyClsDef, actClsDef: actClsDef, addGraphicalObject: addGraphicalObject, user: user);
                addedObjList.Add(addedPlantObjectId);
            }
            return addedObjList;
        }

        /// <summary>
        /// Xml variant of AddOwnedNPOInternal, with the same relationship and single-actuator
        /// checks.
        /// </summary>
        private PlantObjectId AddOwnedNPOInternal_Xml(PlantObjectId ownerId, IClassDefinition clsDef, IClassDefinition bodyClsDef, IClassDefinition actClsDef, bool addGraphicalObject, User user)
        {
            PlantObjectId addedPlantObjectId = PlantObjectId.Null;

            string ownerClassName = _mainDb.GetObjectClassName(ownerId);
            IClassDefinition ownerClassDef = _mainDb.GetClassDefinition(ownerClassName);

            // check if a relationship type exists between the classes
            if (!CanRelateObjects(ownerClassName, clsDef.Name, out string relationshipName, out string mainRole, out string relatedRole))
            {
                string msg = string.Format(PlantToolsResources.Msg_NPO_FailedToCreateObjects_NoRelationshipTypeBetweenClasses, ownerClassDef.LocalizedDisplayName, clsDef.LocalizedDisplayName);
                throw new AcPlantException(ErrorType.ObjectNotFound, msg);
            }

            if (addGraphicalObject)
            {
                if (_mainDb.IsObjectOfClassType(ownerId, "ControlValve") && clsDef.IsKindOf("Actuators"))
                {
                    List<PlantObjectId> ownedActuatorsIds = GetOwnedObjects(ownerId, "Actuators");
                    if (ownedActuatorsIds != null && ownedActuatorsIds.Count > 0)
                    {
                        foreach (PlantObjectId actuatorId in ownedActuatorsIds)
                        {
                            if (actuatorId.IsGraphicalNotPlaced)
                            {
                                throw new AcPlantException(ErrorType.GraphicalObjectAlreadyExistsInNpoTree, PlantToolsResources.Msg_ControlValveAlreadyOwnsAGraphicalActuator);
                            }
                        } // foreach
                    } // if
                }
            } // if

            string ownerDrawingGuid = null;
            // An owner that exists only as an xml task has no datalink row, so its drawing is read
            // from the task.
            if (ownerId.IsInXmlDataCache)
            {
                ownerDrawingGuid = NPOxUtils.GetDrawingGuid(ownerId.TaskGuid);
            }
            else
            {
                ownerDrawingGuid = GetObjectDrawingGuid(ownerId);
            }
            // add the plant object as an xml task, related to its owner
            addedPlantObjectId = AddNPOInternal_Xml(clsDef, bodyClsDef, actClsDef, ownerDrawingGuid, addGraphicalObject, user, false, ownerId);

            // raises plant object created operation performed event that can be handled globally
            RaiseOperationEvent(ACPOperationType.Added, addedPlantObjectId);

            return addedPlantObjectId;
        }
        #endregion Owned plant object addition

        #region Plant Object deletion

        /// <summary>
        /// Deletes the given not placed object.
        /// </summary>
        /// <param name="objGuid">guid of the object to delete.</param>
        public void DeleteNPO(string objGuid)
        {
            // Resolves the guid to an id. The same null and placed rules apply as in
            // DeleteNPO(PlantObjectId).
            var objId = GenerateId(objGuid);
            DeleteNPO(objId);
        }

        public void DeleteNPO(PlantObjectId objId)
        {
            // Null and placed objects are ignored; only not placed objects are deleted here.
            if (objId.IsNull || objId.IsPlaced) return;

            // The deletion is filed under the object's drawing and not accepted yet.
            DeleteNPOInternal(objId, false, refreshNow: true);
        }


        /// <summary>
        /// Deletes the given not placed object, optionally together with its owned objects tree.
        /// </summary>
        /// <param name="objId">plant object id of the object to delete.</param>
        public void DeleteNPO(PlantObjectId objId, bool deleteOwnedObjectsTree)
        {
            if (objId.IsNull || objId.IsPlaced) return;

            List<PlantObjectId> ownedObjIds = null;

            // if deleting the whole owned objects tree, retrieve the row of the items to be deleted
            if (deleteOwnedObjectsTree)
            {
                // Owned objects must be collected before the delete, because deleting removes
                // every relationship of the object.
                ownedObjIds = GetOwnedObjects(objId: objId, onlyNotPlacedObjects: false);
            }

            // delete the object
            DeleteNPOInternal(objId);

            // delete the owned objects tree
            if (deleteOwnedObjectsTree && ownedObjIds != null)
            {
                foreach (PlantObjectId ownedObjId in ownedObjIds)
                {
                    // Deletes the tree depth-first. A placed owned object hits the guard above, so
                    // it is kept and its own owned objects are not visited.
                    DeleteNPO(ownedObjId, true);
                }
            }
        }



        /// <summary>
        /// Deletes the given plant objects.
        /// </summary>
        /// <param name="objIds">plant object ids of the objects to delete.</param>
        public void DeleteNPOs(List<PlantObjectId> objIds, bool acceptChanges)
        {
            // Ids are passed on as given, without the null or placed check that DeleteNPO applies.
            // Each object refreshes caches and raises its own Deleted event.
            if (objIds == null || objIds.Count == 0) return;

            // delete the requested objects from the table
            foreach (PlantObjectId objId in objIds)
            {
                DeleteNPOInternal(objId, acceptChanges, refreshNow: true);
            }
        }

        /// <summary>
        /// Removes the object's relationships, row, tag registry entries and datalinks.
        /// acceptChange commits just these rows at once; otherwise they are filed under the
        /// object's drawing. refreshNow false leaves the cache refresh and Deleted event to the
        /// caller.
        /// </summary>
        private void DeleteNPOInternal(PlantObjectId plantObjId, bool acceptChange = false, bool refreshNow = true)
        {
            // The drawing is looked up before the row and its datalinks are deleted.
            string drawingGuid = GetObjectDrawingGuid(plantObjId);

            // create an array of changed records, as deleted
            // we need this because the table reject changes for deleted row
            List<int> changedRowIdArray = new List<int>();

            // remove relations
            List<Relationship> relationships = GetRelationshipsInternal(plantObjId, RelationshipRole.Any, true);
            // Relationships are removed first, while both ends still have their rows.
            foreach (Relationship relationship in relationships)
            {
                ACPDataLinksManager.Unrelate(relationship.RelationshipName, relationship.MainObjectRole, relationship.MainPlantObjectId.RowId, relationship.RelatedObjectRole, relationship.RelatedPlantObjectId.RowId);
            } // foreach

            // delete the object's datatable row, we need to delete the object from the table first to make changes accepting possible below (deleted records throws errors during AcceptChanges)
            int rowId = (int)plantObjId.RowId;
            var dataRow = _pnpDatabase.GetRow(rowId);
            // The id is taken before Delete is called.
            changedRowIdArray.Add(dataRow.RowId);
            dataRow.Delete();

            // remove tag registry entry
            List<int> deletedRegistryEntries = RemoveTagRegistryEntry(rowId);
            // Removed registry rows join the change list, so a reject restores them together with
            // the object.
            changedRowIdArray.AddRange(deletedRegistryEntries);

            // delete referenced datalink rows
            string rowFilterExp = String.Format("{0}={1}", "RowId", rowId);
            // Selects every datalink of the object. For row 42 the filter is "RowId=42".
            foreach (PnPRow dataLinkRow in _pnpDatabase.Tables["PnPDataLinks"].Select(rowFilterExp))
            {
                changedRowIdArray.Add(dataLinkRow.RowId);
                dataLinkRow.Delete();
            }

            // AcceptChanges is given exactly the rows deleted above, so other pending changes stay
            // pending.
            if (acceptChange)
            {
                PnPRowIdArray changedRowIdArrayPnP = new PnPRowIdArray();
                foreach (int id in changedRowIdArray) { changedRowIdArrayPnP.AddLast(id); };
                _pnpDatabase.AcceptChanges(changedRowIdArrayPnP);
            }
            else
            {
                // store the changes
                StoreChangedRowIds(drawingGuid, changedRowIdArray);
            }

            if (refreshNow)
            {
                RefreshCachedData();

                // raises plant object deleted operation performed event that can be handled globally
                RaiseOperationEvent(ACPOperationType.Deleted, plantObjId);
            }
        }
        #endregion Plant Object deletion


        # region Xml Task handling
        /// <summary>
        /// Null and placed objects are ignored.
        /// </summary>
        public void DeleteNPO_Xml(PlantObjectId objId)
        {
            if (objId.IsNull || objId.IsPlaced) return;

            DeleteNPOInternal_Xml(objId);
        }



        /// <summary>
        /// Deletes the given not placed object, optionally together with its owned objects tree.
        /// </summary>
        /// <param name="objId">plant object id of the object to delete.</param>
        public void DeleteNPO_Xml(PlantObjectId objId, bool deleteOwnedObjectsTree)
        {
            if (objId.IsNull || objId.IsPlaced) return;

            List<PlantObjectId> ownedObjIds = null;

            // if deleting the whole owned objects tree, retrieve the row of the items to be deleted
            if (deleteOwnedObjectsTree)
            {
                // Collected before the delete for the same reason as in DeleteNPO.
                ownedObjIds = GetOwnedObjects(objId: objId, onlyNotPlacedObjects: false);
            }

            // delete the object
            DeleteNPOInternal_Xml(objId);

            // delete the owned objects tree
            if (deleteOwnedObjectsTree && ownedObjIds != null)
            {
                foreach (PlantObjectId ownedObjId in ownedObjIds)
                {
                    // A placed owned object is kept, and its subtree is skipped.
                    DeleteNPO_Xml(ownedObjId, true);
                }
            }
        }



        /// <summary>
        /// Deletes the given plant objects.
        /// </summary>
        /// <param name="objIds">plant object ids of the objects to delete.</param>
        public void DeleteNPOs_Xml(List<PlantObjectId> objIds)
        {
            if (objIds == null || objIds.Count == 0) return;

            // delete the requested objects from the table
            foreach (PlantObjectId objId in objIds)
            {
                // No null or placed check is made here.
                DeleteNPOInternal_Xml(objId);
            }
        }

        /// <summary>
        /// Only objects linked to a drawing are handled. Project-level objects are left in place
        /// and raise no event.
        /// </summary>
        private void DeleteNPOInternal_Xml(PlantObjectId plantObjId)
        {
            string drawingGuid = null;

            drawingGuid = GetObjectDrawingGuid(plantObjId);

            // only objects assigned to a drawing are handled
            if (!string.IsNullOrWhiteSpace(drawingGuid))
            {
                // need to get the ClassName for plantObjId
                if (string.IsNullOrWhiteSpace(plantObjId.ClassName))
                {
                    // The class name is filled in from the row before the id is passed to
                    // RemoveTask.
                    plantObjId.ClassName = GetObjectClassName(plantObjId.RowId);
                }

                // get the task and remove it from the provider data
                NPOxUtils.RemoveTask(plantObjId, drawingGuid, IsPiping ? ProjectPart.Piping : ProjectPart.Process);

                // if the plantObjId came not from the xml!. If it does, we don't need to remove it from the DB cause it doesn't exist!
                if (!plantObjId.IsInXmlDataCache)
                {
                    DeleteNPOInternal(plantObjId, refreshNow: false);
                }
                RefreshCachedData();

                // raises plant object deleted operation performed event that can be handled globally
                RaiseOperationEvent(ACPOperationType.Deleted, plantObjId);
            }
        }
        #endregion Xml Task handling

        #region Graphical Plant Object state management

        /// <summary>
        /// Toggles the graphical placement state of the given object
        /// </summary>
        /// <param name="objId">plant object id to toggle the placement for.</param>
        public void ToggleNPOGraphicalProperty(PlantObjectId objId)
        {
            ToggleNPOGraphicalPropertyInternal(objId);
        }

        /// <summary>
        /// Switches a not placed object between GraphicalNotPlaced and NotGraphical. Null and
        /// placed objects are ignored.
        /// </summary>
        private void ToggleNPOGraphicalPropertyInternal(PlantObjectId plantObjId)
        {
            if (plantObjId.IsNull || plantObjId.IsPlaced) return;

            string drawingGuid = GetObjectDrawingGuid(plantObjId);

            // create an array of changed records
            List<int> changedRowIdArray = new List<int>();

            int rowId = (int)plantObjId.RowId;
            var dataRow = _pnpDatabase.GetRow(rowId);
            // The datalink rows are recorded without being modified, so accepting or rejecting the
            // drawing handles them together with the object row.
            changedRowIdArray.Add(dataRow.RowId);

            // get the objects datalink row
            string rowFilterExp = String.Format("{0}={1}", "RowId", rowId);
            foreach (PnPRow dataLinkRow in _pnpDatabase.Tables["PnPDataLinks"].Select(rowFilterExp))
            {
                changedRowIdArray.Add(dataLinkRow.RowId);
            }

            // Any type other than GraphicalNotPlaced, Undefined included, becomes
            // GraphicalNotPlaced. Without the column nothing changes, but caches are still
            // refreshed and Modify is still raised.
            if (dataRow != null && dataRow.Table.AllColumns.Contains("PT_ObjectType"))
            {
                var poType = GetObjectType(dataRow) == PlantObjectType.GraphicalNotPlaced ? PlantObjectType.NotGraphical : PlantObjectType.GraphicalNotPlaced;
                dataRow.SetPropertyValue("PT_ObjectType", poType.ToStringFromType());
            }

            // store the changes
            StoreChangedRowIds(drawingGuid, changedRowIdArray);

            RefreshCachedData();

            // raises operation performed event that can be handled globally
            RaiseOperationEvent(ACPOperationType.Modify, plantObjId);
        }

        /// <summary>
        /// Toggles the graphical placement state of the given object
        /// </summary>
        /// <param name="objId">plant object id to toggle the placement for.</param>
        public void ToggleNPOGraphicalProperty_Xml(PlantObjectId objId)
        {
            ToggleNPOGraphicalPropertyInternal_Xml(objId);
        }
        #endregion Graphical Plant Object state management
    }
}
