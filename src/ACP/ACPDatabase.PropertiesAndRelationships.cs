/*
 * Handles property edits, relationship links and object-type queries for plant objects in a PnP
 * project database, with a second "_Xml" path for objects whose changes go through the XML data
 * cache via NPOxUtils. Public setters call a private "Internal" worker for each property. The
 * worker writes the value, updates the tag registry if needed, and records the changed row ids
 * under a drawing guid with StoreChangedRowIds; the public method then raises one SetProperty
 * event for the names that really changed. Relationship methods first resolve the relationship
 * type and roles with CanRelateObjects. They then link or unlink through ACPDataLinksManager
 * (database path) or NPOxUtils (XML path), refresh the cached data and raise an added or deleted
 * event. Property setters log and swallow exceptions, while relationship methods log and rethrow
 * them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using log4net;
using FenroNor.PlantToolsCommon;
using FenroNor.PlantToolResources.Resources;
using Autodesk.ProcessPower.DataObjects;
using FenroNor.AcPlantCommon;
using FenroNor.AcPlantCommon.Tag;
using FenroNor.AcPlantCommon.Enums;
using FenroNor.AcPlantCommon.ACP;
using FenroNor.AcPlant.Database;

namespace FenroNor.AcPlant.ACP
{
    public partial class ACPDatabase : IACPDatabase, IDisposable, IObjectDataAccessor
    {
        #region Private Methods
        /// <summary>
        /// Switches an unplaced object between GraphicalFigurePlaceholder and
        /// GraphicalSymbolPlaceholder; any other current type becomes GraphicalFigurePlaceholder.
        /// Placed or null ids are left untouched. Errors are logged and swallowed, so callers get
        /// no signal of failure.
        /// </summary>
        private void ToggleNPOGraphicalPropertyInternal_Xml(PlantObjectId plantObjId)
        {
            string dwgGuid= null;
            try
            {
                if(plantObjId.IsNull || plantObjId.IsPlaced)
                {
                    return;
                }

                // The guid is read before any change so the row ids collected below can be stored
                // under the drawing that owns the object.
                dwgGuid = this.GetObjectDrawingGuid(plantObjId);
                var rowIds = new List<int>();
                PlantObjectType newType = PlantObjectType.Unknown;
                PlantObjectType currentType = PlantObjectType.Unknown;
                // Cached objects take their current type from the id itself; database objects read
                // it from their row. In both cases newType stays Unknown if the table has no
                // PT_ObjectType column, and then nothing below is stored or raised.
                if(plantObjId.IsInXmlDataCache)
                {
                    if(_pnpDatabase.Tables[plantObjId.ClassName].AllColumns.Contains("PT_ObjectType"))
                    {
                        // Example: a current GraphicalFigurePlaceholder gives
                        // GraphicalSymbolPlaceholder, while a symbol placeholder or any other type
                        // gives GraphicalFigurePlaceholder.
                        newType = NPOxUtils.GetPlantObjectType(plantObjId, plantObjId.ObjectType) ==
                                  PlantObjectType.GraphicalFigurePlaceholder
                            ? PlantObjectType.GraphicalSymbolPlaceholder
                            : PlantObjectType.GraphicalFigurePlaceholder;
                        // In the cache branch the previous type is passed as Unknown; the database
                        // branch passes the type read from the row.
                        this.NPOxUtils.SetPlantObjectType(plantObjId, newType, dwgGuid,
                          this.IsPiping?ProjectPart.ProcessPiping: ProjectPart.ProcessEquipment, PlantObjectType.Unknown);
                        rowIds.Add((int)plantObjId.RowId);
                    }
                }
                else
                {
                    // Besides the object's own row, every row in PnPDataLinks whose RowId matches
                    // is collected, so linked rows are also recorded as changed.
                    var rowId = (int)plantObjId.RowId;
                    PnPRow row = _pnpDatabase.GetRow(rowId);
                    rowIds.Add(row.RowId);
                    // For row id 42 the filter is "RowId=42".
                    string filterString = string.Format("{0}={1}", "RowId", rowId);
                    foreach(PnPRow childRow in _pnpDatabase.Tables["PnPDataLinks"].Select(filterString))
                    {
                        rowIds.Add(childRow.RowId);
                    }

                    if (row != null && row.Table.AllColumns.Contains("PT_ObjectType"))
                    {
                        currentType = this.GetObjectType(row);
                        newType = NPOxUtils.GetPlantObjectType(plantObjId, currentType) ==
                                  PlantObjectType.GraphicalFigurePlaceholder
                            ? PlantObjectType.GraphicalSymbolPlaceholder
                            : PlantObjectType.GraphicalFigurePlaceholder;
                        this.NPOxUtils.SetPlantObjectType(plantObjId, newType, dwgGuid,
                          this.IsPiping ? ProjectPart.ProcessPiping : ProjectPart.ProcessEquipment, currentType);
                    }
                }

                // Unknown means no toggle happened, so no rows are stored, no cache refresh occurs
                // and no Modify event is raised.
                if (newType != PlantObjectType.Unknown)
                {
                    this.StoreChangedRowIds(dwgGuid,rowIds);
                    this.RefreshCachedData();
                    this.RaiseOperationEvent(ACPOperationType.Modify, plantObjId);
                    // The caller's id is updated only after the change is stored and the event
                    // raised, so it reflects the type written.
                    plantObjId.ObjectType = newType;
                }
            }
            catch(Exception e)
            {
                Log.Error(e.Message, e);
            }
        }
        #endregion

        #region IObjectRelationshipManager Interface
        /// <summary>
        /// Raises a SetProperty event for this one name only when the internal setter reports a
        /// real change. Exceptions are logged, not rethrown.
        /// </summary>
        public void SetObjectProperty(PlantObjectId objId, string propName, object value)
        {
            try
            {
                if (this.SetObjectPropertyInternal(objId, propName, value))
                {
                    this.RaiseOperationEvent(ACPOperationType.SetProperty, objId, propName);
                }
                
            }
            catch (Exception e)
            {
                Log.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Applies the values pairwise by index, so propNames[i] receives values[i].
        /// </summary>
        public void SetObjectProperties(PlantObjectId plantObjectId, List<string> propNames, List<object> values)
        {
            try
            {
                // Null or empty lists end the call quietly with no event.
                if (propNames == null || propNames.Count == 0 || values == null || values.Count == 0)
                {
                    return;
                }

                // The ArgumentException is caught by the handler below and only logged. For
                // example, two names with one value set nothing and the caller sees no error.
                if (propNames.Count != values.Count)
                {
                    throw new ArgumentException("Properties and values list don't match.");
                }

                var changedPropNames = new List<string>();

                // Each property is applied independently, so one that fails or is unchanged does
                // not stop the rest.
                for (int i = 0; i < propNames.Count; i++)
                {
                    if (this.SetObjectPropertyInternal(plantObjectId, propNames[i], values[i]))
                    {
                        changedPropNames.Add(propNames[i]);
                    }
                }

                // One event carries all names that changed. If none changed, no event is raised.
                if (changedPropNames.Count > 0)
                {
                    this.RaiseOperationEvent(ACPOperationType.SetProperty, plantObjectId, changedPropNames);
                }
            }
            catch (Exception e)
            {
                Log.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Same flow as the list overload, but names and values come from dictionary pairs, so no
        /// count mismatch is possible.
        /// </summary>
        public void SetObjectProperties(PlantObjectId plantObjectId, Dictionary<string, object> propertiesToChange)
        {
            try
            {
                if (propertiesToChange == null || propertiesToChange.Count == 0)
                {
                    return;
                }

                var changedPropNames = new List<string>();

                foreach (KeyValuePair<string, object> pair in propertiesToChange)
                {
                    if (this.SetObjectPropertyInternal(plantObjectId, pair.Key, pair.Value))
                    {
                        changedPropNames.Add(pair.Key);
                    }
                }

                if (changedPropNames.Count > 0)
                {
                    this.RaiseOperationEvent(ACPOperationType.SetProperty, plantObjectId, changedPropNames);
                }
            }
            catch (Exception e)
            {
                Log.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Returns true only when the column value was actually changed. False covers placed
        /// objects, unknown rows, unknown columns, an equal value and any exception.
        /// </summary>
        private bool SetObjectPropertyInternal(PlantObjectId objId, string propName, object value)
        {
            try
            {
                // Placed objects are not edited through this method; the caller just gets false.
                if (objId.IsPlaced)
                {
                    return false;
                }

                PnPRow row = _pnpDatabase.GetRow((int)objId.RowId);
                if (row == null)
                {
                    ACPDatabase.Log.Error("[SetObjectPropertyValue] - object not valid: " + objId.RowId.ToString());
                    return false;
                }

                var rowIds = new List<int>();

                // Only columns defined on the row's table can be set; other names are logged and
                // rejected.
                if (row.Table.AllColumns.Contains(propName))
                {
                    // An equal value counts as no change, so no row ids are stored and the caller
                    // raises no event.
                    if (!ValueComparer.AreValuesEqual(row[propName], value))
                    {
                        // A null value is written as DBNull.Value, the database form of an empty
                        // cell.
                        if (value == null)
                        {
                            row.SetPropertyValue(propName, DBNull.Value);
                        }
                        else
                        {
                            row.SetPropertyValue(propName, value);
                        }
                        rowIds.Add(row.RowId);
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    ACPDatabase.Log.Error("[SetObjectPropertyValue] - propName not valid: " + propName);
                    return false;
                }

                // Tag columns also keep the tag registry in step, but only for classes whose tag
                // column is enlisted in the main database.
                if (DatabaseUtils.IsTagProperty(propName))
                {
                    string objClass = this.GetObjectClassName(objId.RowId);
                    if (this._mainDb.IsClassTagColumnEnlisted(objClass))
                    {
                        string tagValue = null;
                        if (value != null)
                        {
                            tagValue = value.ToString();
                        }

                        // A complete tag is registered, while a null or incomplete tag removes the
                        // object's existing registry entry. Row ids touched by either action are
                        // added to the changed list.
                        if (TagUtils.IsComplete(tagValue))
                        {
                            // Nozzle tags are combined with their owner before registering, so the
                            // registry holds the assembled form rather than the raw value.
                            if (this._mainDb.IsNozzle(objId))
                            {
                                PlantObjectId ownerId = this._mainDb.GetNozzleOwner(objId);
                                tagValue = TagUtils.AssembleNozzleTag(tagValue, ownerId);
                            }

                            var newRowIdList = this.SetTagRegistryEntry(objId.RowId, tagValue);
                            rowIds.AddRange(newRowIdList);
                        }
                        else
                        {
                            var newRowIdList = this.RemoveTagRegistryEntry(objId.RowId);
                            rowIds.AddRange(newRowIdList);
                        }
                    }
                }

                // A row already marked as modified keeps the drawing guid it was recorded under;
                // otherwise the object's own drawing guid is used.
                string dwgGuid;
                if (!this.IsObjectModified(row.RowId, out dwgGuid))
                {
                    dwgGuid = this.GetObjectDrawingGuid(objId);
                }

                // The column value is written before the tag and storage steps. If one of those
                // throws, the new value stays in the row but the method returns false, so no event
                // is raised.
                this.StoreChangedRowIds(dwgGuid, rowIds);

                return true;
            }
            catch (System.Exception e)
            {
                Log.Error(e.Message, e);
                return false;
            }
        }

        /// <summary>
        /// For XML cache mode only
        /// </summary>
        /// <param name="objId"></param>
        /// <param name="propName"></param>
        /// <param name="value"></param>
        public void SetObjectProperty_Xml(PlantObjectId objId, string propName, object value)
        {
            try
            {
                // Raises the SetProperty event only when the XML-cache worker reports a real
                // change; exceptions are logged and swallowed.
                if (this.SetObjectPropertyInternal_Xml(objId, propName, value))
                {
                    this.RaiseOperationEvent(ACPOperationType.SetProperty, objId, propName);
                }

            }
            catch (Exception e)
            {
                Log.Error(e.Message, e);
            }
        }

        /// <summary>
        /// For XML cache mode only
        /// </summary>
        /// <param name="plantObjectId"></param>
        /// <param name="propNames"></param>
        /// <param name="values"></param>
        public void SetObjectProperties_Xml(PlantObjectId plantObjectId, List<string> propNames, List<object> values)
        {
            try
            {
                // Empty or null lists return quietly, and a count mismatch is thrown and then
                // caught and logged below, as in the database overload.
                if (propNames == null || propNames.Count == 0 || values == null || values.Count == 0)
                {
                    return;
                }

                if (propNames.Count != values.Count)
                {
                    throw new ArgumentException("Properties and values list don't match.");
                }

                var changedPropNames = new List<string>();

                // Uses the same index pairing and the same one-event-for-all-changes rule as the
                // database overload, but through the XML-cache worker.
                for (int i = 0; i < propNames.Count; i++)
                {
                    if (this.SetObjectPropertyInternal_Xml(plantObjectId, propNames[i], values[i]))
                    {
                        changedPropNames.Add(propNames[i]);
                    }
                }

                if (changedPropNames.Count > 0)
                {
                    this.RaiseOperationEvent(ACPOperationType.SetProperty, plantObjectId, changedPropNames);
                }
            }
            catch (Exception e)
            {
                Log.Error(e.Message, e);
            }
        }

        /// <summary>
        /// For XML cache mode only
        /// </summary>
        /// <param name="plantObjectId"></param>
        /// <param name="propertiesToChange"></param>
        public void SetObjectProperties_Xml(PlantObjectId plantObjectId, Dictionary<string, object> propertiesToChange)
        {
            try
            {
                if (propertiesToChange == null || propertiesToChange.Count == 0)
                {
                    return;
                }

                var changedPropNames = new List<string>();

                // Each pair is applied independently, and one SetProperty event lists every key
                // whose value changed.
                foreach (KeyValuePair<string, object> pair in propertiesToChange)
                {
                    if (this.SetObjectPropertyInternal_Xml(plantObjectId, pair.Key, pair.Value))
                    {
                        changedPropNames.Add(pair.Key);
                    }
                }

                if (changedPropNames.Count > 0)
                {
                    this.RaiseOperationEvent(ACPOperationType.SetProperty, plantObjectId, changedPropNames);
                }
            }
            catch (Exception e)
            {
                Log.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Records a property change through NPOxUtils instead of writing the row. It works even
        /// when the object has no database row yet, as long as its class name matches a table.
        /// </summary>
        private bool SetObjectPropertyInternal_Xml(PlantObjectId objId, string propName, object newValue)
        {
            string dwgGuid = null;
            try
            {
                if (objId.IsPlaced)
                {
                    return false;
                }

                var rowIds = new List<int>();
                object oldValue = null;
                // The class name from the id is used unless a row exists, in which case the row's
                // table, current value and class name are taken instead.
                string className = objId.ClassName;
                PnPTable table = null;
                PnPRow row = _pnpDatabase.GetRow((int)objId.RowId);
                dwgGuid = this.GetObjectDrawingGuid(objId);
                if (row != null)
                {
                    table = row.Table;
                    oldValue = row[propName];
                    className = row.ClassName;
                }
                else if(!string.IsNullOrWhiteSpace(objId.ClassName) && _pnpDatabase.Tables.Contains(objId.ClassName))
                {
                    table = _pnpDatabase.Tables[objId.ClassName];
                }

                // Neither a row nor a table named after the id's class was found, so the property
                // cannot be checked.
                if (table == null)
                {
                    Log.Error("class name not valid: <" + objId.ClassName + ">");
                    return false;
                }

                if (!table.AllColumns.Contains(propName))
                {
                    Log.Error("property name not valid: <" + propName + ">");
                    return false;
                }

                // The column's declared type is passed to ChangeTask so the change is recorded
                // with the column's type.
                Type valueType = table.AllColumns[propName].ColumnType;

                bool isEnumeration= false;
                // A value already held in the XML cache takes priority over the row value as the
                // old value, because it is the latest pending change.
                if (this.NPOxUtils?.HasXmlProperty(objId, propName) ?? false)
                {
                    oldValue = this.NPOxUtils.GetObjectProperty(objId, propName, out isEnumeration);
                }

                // Equal values return false, so nothing is stored and no event is raised.
                if (!ValueComparer.AreValuesEqual(oldValue, newValue))
                {
                    // ChangeTask receives both old and new values along with the drawing guid and
                    // project part (piping or equipment).
                    this.NPOxUtils.ChangeTask(objId, dwgGuid,
                        this.IsPiping ? ProjectPart.ProcessPiping : ProjectPart.ProcessEquipment,
                        propName, newValue, valueType, oldValue);
                    rowIds.Add((int)objId.RowId);
                }
                else
                {
                    return false;
                }


                this.StoreChangedRowIds(dwgGuid, rowIds);

                return true;
            }
            catch (System.Exception e)
            {
                Log.Error(e.Message, e);
                return false;
            }
        }
        #endregion

        #region Relationships Methods
        /// <summary>
        /// Returns false at once when the two objects are already related, and leaves all three
        /// outputs null in that case. Otherwise the decision is made from the objects' class names.
        /// </summary>
        public bool CanRelateObjects(PlantObjectId ownerId, PlantObjectId ownedId,
            out string relationshipType, out string role1, out string role2)
        {
            relationshipType = null;
            role1 = null;
            role2 = null;

            try
            {
                if (this.AreRelated(ownerId, ownedId))
                {
                    return false;
                }

                string className1 = _mainDb.GetObjectClassName(ownerId);
                string className2 = _mainDb.GetObjectClassName(ownedId);
                return this.CanRelateObjects(className1, className2,
                  out relationshipType, out role1, out role2);
            }
            catch (Exception e)
            {
                Log.Error(e.Message, e);
                // Unlike the property setters, relationship checks rethrow after logging.
                throw;
            }
        }

        /// <summary>
        /// Same test by class name, with the type and roles thrown away.
        /// </summary>
        public bool CanRelateObjects(string ownerClassName, string ownedClassName)
        {
            try
            {
                return this.CanRelateObjects(ownerClassName, ownedClassName,
                  out string _, out string _, out string _);
            }
            catch (Exception e)
            {
                Log.Error(e.Message, e);
                throw;
            }
        }

        /// <summary>
        /// A class pair can be related when a relationship type exists for it, either defined
        /// directly for the two names or for base classes they are kinds of. The outputs come from
        /// GetRelationshipType and can stay set even when the final result is false.
        /// </summary>
        public bool CanRelateObjects(string ownerClassName, string ownedClassName,
            out string relationshipType, out string role1, out string role2)
        {
            relationshipType = null;
            role1 = null;
            role2 = null;

            try
            {
                // Without any relationship types loaded, no pair can be related.
                if (!this.RelationshipTypes.HasRelationshipTypes)
                {
                    return false;
                }

                if (this.GetRelationshipType(ownerClassName, ownedClassName,
                  out relationshipType, out role1, out role2) == false)
                {
                    return false;    
                }


                // A type defined for these exact class names is accepted without walking the class
                // hierarchy.
                if (this.RelationshipTypes.IsRelationshipTypeDefined(ownerClassName, ownedClassName))
                {
                    return true;
                }

                IClassDefinition ownerClassDef = this._mainDb.GetClassDefinition(ownerClassName);
                IClassDefinition ownedClassDef = this._mainDb.GetClassDefinition(ownedClassName);

                if (ownerClassDef != null && ownedClassDef != null)
                {
                    // Otherwise the first relationship type whose owner and owned classes are
                    // bases of the given classes allows the link. For example, if a type is
                    // defined for a base owner class and the given owner class is a kind of it,
                    // the pair qualifies.
                    foreach (ACPRelationshipType type in RelationshipTypes.RelationshipTypes)
                    {
                        if (ownerClassDef.IsKindOf(type.Owner) && ownedClassDef.IsKindOf(type.Owned))
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
            catch(Exception e)
            {
                Log.Error(e.Message, e);
                throw;
            }
        }

        /// <summary>
        /// Throws AcPlantException when the objects are already related or when their classes
        /// cannot be related. Otherwise links them under the owner's drawing guid and raises the
        /// added event.
        /// </summary>
        public bool AddRelationship(PlantObjectId ownerId, PlantObjectId ownedId)
        {
            bool added = false;
            
            if (AreRelated(ownerId, ownedId))
            {
                throw new AcPlantException(ErrorType.DB_RelationshipAlreadyExists, PlantToolsResources.Msg_RelationshipAlreadyExists);
            }

            string className1 = _mainDb.GetObjectClassName(ownerId);
            string className2 = _mainDb.GetObjectClassName(ownedId);

            string relationshipType;
            string role1;
            string role2;

            if (this.CanRelateObjects(className1, className2, out relationshipType, out role1, out role2))
            {
                added = this.AddRelationshipInternal(relationshipType, ownerId, role1,
                  ownedId, role2, true);
            }
            else
            {
                // The error message uses localized class display names, not internal class names.
                string class1DisplayName = _mainDb.GetLocalizedClassDisplayName(className1);
                string class2DisplayName = _mainDb.GetLocalizedClassDisplayName(className2);
                string msg = string.Format(PlantToolsResources.Msg_NPO_FailToRelateObjects_NoRelationshipTypeBetweenClasses,
                  class1DisplayName, class2DisplayName);

                throw new AcPlantException(ErrorType.DB_RelationshipAddingError, msg);
            }

            return added;
        }

        /// <summary>
        /// Returns true when the link exists after the call, including when it already existed. The
        /// cache is refreshed and the event is raised whether or not a new link was made.
        /// </summary>
        private bool AddRelationshipInternal(string relationshipType, PlantObjectId objId1, string role1, 
            PlantObjectId objId2, string role2, string dwgGuid, bool raiseEvent)
        {
            bool added = false;
            try
            {
                Convert.ToInt32(objId1.RowId);
                int objId2Int = Convert.ToInt32(objId2.RowId);

                // Determine the owner and owned role.
                string ownerRole;
                string ownerClassName;
                string ownedRole;
                string ownedClassName;
                // Roles come from the relationship type's definition, not from the role arguments.
                GetRelationshipRoles(relationshipType, out ownerRole, out ownedRole, out ownerClassName, out ownedClassName);

                // The link counts as present when objId2's row id is among the rows related to
                // objId1 in the owner role. A null lookup counts as absent.
                added = ACPDataLinksManager.GetRelatedRowIds(relationshipType, ownerRole, objId1, ownedRole)?.Contains(objId2Int) ?? false;
                if (!added)
                {
                    // Relate is followed by the same lookup, so the result reports whether the
                    // link is really in place afterwards.
                    this.ACPDataLinksManager.Relate(relationshipType, ownerRole, objId1, ownedRole, objId2);
                    added= ACPDataLinksManager.GetRelatedRowIds(relationshipType, ownerRole, objId1, ownedRole)?.Contains(objId2Int) ?? false;
                }

                RefreshCachedData();

                if (raiseEvent)
                {
                    this.RaiseRelationshipAddedEvent(objId1, objId2);
                }

                return added;
            }
            catch (Exception e)
            {
                Log.Error(e.Message, e);
                throw;
            }
        }

        private bool AddRelationshipInternal(string relationshipType, PlantObjectId objId1, string role1,
            PlantObjectId objId2, string role2, bool raiseEvent)
        {
            try
            {
                // The drawing guid of the first object is looked up here for the overload that
                // does the work.
                string dwgGuid = this.GetObjectDrawingGuid(objId1);
                return this.AddRelationshipInternal(relationshipType, objId1, role1, objId2, role2,
                  dwgGuid, raiseEvent);
            }
            catch (Exception e)
            {
                Log.Error(e.Message, e);
                throw;
            }
        }

        /// <summary>
        /// For XML cache only
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="ownedId"></param>
        public void AddRelationship_Xml(PlantObjectId ownerId, PlantObjectId ownedId)
        {
            // Same checks and exceptions as AddRelationship, but the link is recorded through the
            // XML cache and nothing is returned.
            if (AreRelated(ownerId, ownedId))
            {
                throw new AcPlantException(ErrorType.DB_RelationshipAlreadyExists, PlantToolsResources.Msg_RelationshipAlreadyExists);
            }

            string ownerClassName = _mainDb.GetObjectClassName(ownerId);
            string ownedClassName = _mainDb.GetObjectClassName(ownedId);

            if (this.CanRelateObjects(ownerClassName, ownedClassName, out string relationshipType, out string role1, out string role2))
            {
                this.AddRelationshipInternal_Xml(relationshipType, ownerId, role1,
                  ownedId, role2, true);
            }
            else
            {
                string ownerClassDisplayName = _mainDb.GetLocalizedClassDisplayName(ownerClassName);
                string ownedClassDisplayName = _mainDb.GetLocalizedClassDisplayName(ownedClassName);
                string msg = string.Format(PlantToolsResources.Msg_NPO_FailToRelateObjects_NoRelationshipTypeBetweenClasses,
                  ownerClassDisplayName, ownedClassDisplayName);

                throw new AcPlantException(ErrorType.DB_RelationshipAddingError, msg);
            }
        }

        /// <summary>
        /// For XML cache only
        /// </summary>
        /// <param name="relationshipType"></param>
        /// <param name="objId1"></param>
        /// <param name="role1"></param>
        /// <param name="objId2"></param>
        /// <param name="role2"></param>
        /// <param name="raiseEvent"></param>
        private void AddRelationshipInternal_Xml(string relationshipType, PlantObjectId objId1, string role1,
            PlantObjectId objId2, string role2, bool raiseEvent)
        {
            try
            {
                // The first object's drawing guid is passed on; the worker falls back to the
                // owner's guid if it is blank.
                string dwgGuid = this.GetObjectDrawingGuid(objId1);
                this.AddRelationshipInternal_Xml(relationshipType, objId1, role1, objId2, role2, dwgGuid, raiseEvent);
               
            }
            catch (Exception e)
            {
                Log.Error(e.Message, e);
                throw;
            }
        }
        /// <summary>
        /// For XML cache only
        /// </summary>
        /// <param name="relationshipType"></param>
        /// <param name="objId1"></param>
        /// <param name="role1"></param>
        /// <param name="objId2"></param>
        /// <param name="role2"></param>
        /// <param name="dwgGuid"></param>
        /// <param name="raiseEvent"></param>
        private void AddRelationshipInternal_Xml(string relationshipType, PlantObjectId objId1, string role1,
            PlantObjectId objId2, string role2, string dwgGuid, bool raiseEvent)
        {
            try
            {
                Convert.ToInt32(objId1.RowId);
                int objId2Int = Convert.ToInt32(objId2.RowId);

                // Determine the owner and owned role.
                bool hasReverseProperty = GetRelationshipRoles(relationshipType, out string ownerRole, out string ownedRole, out _, out _);

                
                {
                    // A link already visible through the data-links lookup is not recorded again,
                    // but the cache refresh and event below still happen.
                    if (!(ACPDataLinksManager.GetRelatedRowIds(relationshipType, ownerRole, objId1, ownedRole)?.Contains(objId2Int) ?? false))
                    {
                        PlantObjectId owner = PlantObjectId.Null;
                        PlantObjectId owned = PlantObjectId.Null;
                        // When the relationship type reports a reverse property, the two objects
                        // are swapped, so objId2 is recorded as owner and objId1 as owned.
                        if (hasReverseProperty)
                        {
                            owner = objId2;
                            owned = objId1;
                        }
                        else
                        {
                            owner = objId1;
                            owned = objId2;
                        }

                        if (!owner.IsNull && !owned.IsNull)
                        {
                            // An empty or whitespace guid is replaced by the drawing guid of the
                            // object chosen as owner.
                            if (string.IsNullOrWhiteSpace(dwgGuid))
                            {
                                dwgGuid = this.GetObjectDrawingGuid(owner);
                            }
                            this.NPOxUtils.Relate(relationshipType, owner, owned, dwgGuid, 
                                    this.IsPiping ? ProjectPart.ProcessPiping : ProjectPart.ProcessEquipment);
                        }
                    }
                }

                // The refresh and the added event run even when no new link was recorded.
                RefreshCachedData();

                if (raiseEvent)
                {
                    this.RaiseRelationshipAddedEvent(objId1, objId2);
                }
            }
            catch (Exception e)
            {
                Log.Error(e.Message, e);
                throw;
            }
        }

        /// <summary>
        /// The new owner's class is checked before anything is deleted, so an incompatible owner
        /// throws and leaves the old link in place. Deletion runs before the add, so if the add
        /// throws the old link is already gone.
        /// </summary>
        public bool ChangeRelationship(PlantObjectId ownedObjId, PlantObjectId oldOwnerObjId, PlantObjectId newOwnerObjId)
        {
            string ownedClassName = _mainDb.GetObjectClassName(ownedObjId);
            string newOwnerClassName = _mainDb.GetObjectClassName(newOwnerObjId);

            IClassDefinition ownedClassDef = _mainDb.GetClassDefinition(ownedClassName);
            IClassDefinition newOwnerClassDef = _mainDb.GetClassDefinition(newOwnerClassName);

            if (!this.CanRelateObjects(newOwnerClassName, ownedClassName, out string relationshipType, out string role1, out string role2))
            {
                string msg = string.Format(PlantToolsResources.Msg_NPO_FailToRelateObjects_NoRelationshipTypeBetweenClasses,
                    newOwnerClassDef.LocalizedDisplayName, ownedClassDef.LocalizedDisplayName);

                throw new AcPlantException(ErrorType.DB_RelationshipAddingError, msg);
            }

            
            // Removes only links where the old owner owns this object.
            this.DeleteRelationshipBetween(oldOwnerObjId, ownedObjId);

            
            return this.AddRelationshipInternal(relationshipType, newOwnerObjId, role1, ownedObjId, role2, true);
        }

        /// <summary>
        /// Same order as ChangeRelationship: validate the new owner, remove the old link through
        /// the XML cache, then add the new one through the XML cache.
        /// </summary>
        public void ChangeRelationship_Xml(PlantObjectId ownedObjId, PlantObjectId oldOwnerObjId, PlantObjectId newOwnerObjId)
        {
            string ownedClassName = _mainDb.GetObjectClassName(ownedObjId);
            string newOwnerClassName = _mainDb.GetObjectClassName(newOwnerObjId);

            IClassDefinition ownedClassDef = _mainDb.GetClassDefinition(ownedClassName);
            IClassDefinition newOwnerClassDef = _mainDb.GetClassDefinition(newOwnerClassName);

            if (!this.CanRelateObjects(newOwnerClassName, ownedClassName, out string relationshipType, out string role1, out string role2))
            {
                string msg = string.Format(PlantToolsResources.Msg_NPO_FailToRelateObjects_NoRelationshipTypeBetweenClasses,
                    newOwnerClassDef.LocalizedDisplayName, ownedClassDef.LocalizedDisplayName);

                throw new AcPlantException(ErrorType.DB_RelationshipAddingError, msg);
            }


            this.DeleteRelationshipBetween_Xml(oldOwnerObjId, ownedObjId);


            this.AddRelationshipInternal_Xml(relationshipType, newOwnerObjId, role1, ownedObjId, role2, true);
        }

        /// <summary>
        /// Removes every owner-role link from the owner to the owned object and raises one deleted
        /// event if any link was removed.
        /// </summary>
        public void DeleteRelationshipBetween(PlantObjectId ownerObjId, PlantObjectId ownedObjId)
        {
           
            this.DeleteRelationshipInternal(ownerObjId, ownedObjId, true);
        }

        private void DeleteRelationshipInternal(PlantObjectId ownerObjId, PlantObjectId ownedObjId, bool raiseEvent)
        {
            bool deleted = false;

            // Only links where ownerObjId is the main object in the owner role are considered. A
            // null list removes nothing and raises no event.
            List<Relationship> relationships = GetRelationshipsInternal(ownerObjId, RelationshipRole.OwnerRole, true);
            if (relationships != null)
            {
                foreach (Relationship rel in relationships)
                {
                    // Every matching link is removed, so several links of different types between
                    // the same pair all go.
                    if (rel.RelatedPlantObjectId == ownedObjId)
                    {
                        this.ACPDataLinksManager.Unrelate(rel.RelationshipName, rel.MainObjectRole,
                          rel.MainPlantObjectId.RowId, rel.RelatedObjectRole, rel.RelatedPlantObjectId.RowId);
                        deleted = true;
                    }
                }

                // The event is raised once per call, not once per removed link.
                if (raiseEvent && deleted)
                {
                    RaiseRelationshipDeletedEvent(ownerObjId, ownedObjId);
                }
            }

        }

        /// <summary>
        /// FOr XML cache only
        /// </summary>
        /// <param name="ownerObjId"></param>
        /// <param name="ownedObjId"></param>
        public void DeleteRelationshipBetween_Xml(PlantObjectId ownerObjId, PlantObjectId ownedObjId)
        {
            // Removes links between the pair through the XML cache, raising one deleted event if
            // anything was unrelated.
            this.DeleteRelationshipInternal_Xml(ownerObjId, ownedObjId, true);
        }

        private void DeleteRelationshipInternal_Xml(PlantObjectId ownerObjId, PlantObjectId ownedObjId, bool raiseEvent)
        {
            bool deleted = false;

            // Starts from the owner's owner-role links, then accepts a link if ownedObjId is on
            // either side.
            List<Relationship> relationships = GetRelationshipsInternal(ownerObjId, RelationshipRole.OwnerRole, true);
            if (relationships != null)
            {
                foreach (Relationship rel in relationships)
                {
                    bool isRelated = false;
                    PlantObjectId owner = PlantObjectId.Null;
                    PlantObjectId owned = PlantObjectId.Null;
                    // When ownedObjId is the related side, it is passed to Unrelate as owner and
                    // the main side as owned. When it is the main side, the main side is passed as
                    // owner.
                    if(rel.RelatedPlantObjectId == ownedObjId)
                    {
                        owner = rel.RelatedPlantObjectId;
                        owned = rel.MainPlantObjectId;
                        isRelated = true;
                    }
                    else if(rel.MainPlantObjectId == ownedObjId)
                    {
                        owner = rel.MainPlantObjectId;
                        owned = rel.RelatedPlantObjectId;
                        isRelated = true;
                    }

                    if (isRelated && !owner.IsNull && !owned.IsNull)
                    {
                        // The drawing guid is taken from the object passed as owner for each link.
                        string dwgGuid = this.GetObjectDrawingGuid(owner);
                        this.NPOxUtils.Unrelate(rel.RelationshipName, owner, owned, dwgGuid, 
                            this.IsPiping ? ProjectPart.ProcessPiping : ProjectPart.ProcessEquipment);
                        deleted = true;
                    }
                }

                if (raiseEvent && deleted)
                {
                    RaiseRelationshipDeletedEvent(ownerObjId, ownedObjId);
                }
            }
        }

        /// <summary>
        /// Removes every owner-role link from objId1 to objId2 and records the main objects' row
        /// ids as changed under the given drawing guid.
        /// </summary>
        private void DeleteRelationshipBetweenObjects(string dwgGuid, PlantObjectId objId1, PlantObjectId objId2)
        {
            Convert.ToInt32(objId1.RowId);
            int objId2Int = Convert.ToInt32(objId2.RowId);

            List<int> rowIds = new List<int>();
            ReadOnlyCollection<Relationship> relationships = GetRelationships(objId1, RelationshipRole.OwnerRole, true);
            if (relationships != null)
            {
                foreach (Relationship rel in relationships)
                {
                    // Links are matched by row id, converted to int, rather than by comparing
                    // whole ids.
                    if (rel.RelatedPlantObjectId.RowId == objId2Int)
                    {
                        ChangedRowIdListAdd(rowIds, Convert.ToInt32(rel.MainPlantObjectId.RowId));
                        this.ACPDataLinksManager.Unrelate(rel.RelationshipName, rel.MainObjectRole,
                          rel.MainPlantObjectId.RowId, rel.RelatedObjectRole, rel.RelatedPlantObjectId.RowId);

                    }
                }
            }

            // The cache is refreshed after all removals and before the changed rows are stored.
            this.RefreshCachedData();

            this.StoreChangedRowIds (dwgGuid,rowIds);
        }


        /// <summary>
        /// Lists the owner class of every relationship type whose owned class the given class is a
        /// kind of. Example: a class that is a kind of two owned classes gets both owners. The list
        /// is empty when there are no relationship types or the class is unknown, and can hold the
        /// same owner more than once.
        /// </summary>
        public StringCollection GetOwnerClassTypes(string className)
        {
            StringCollection result = new StringCollection();

            if (RelationshipTypes != null)
            {
                IClassDefinition classDef = this._mainDb.GetClassDefinition(className);
                if (classDef != null)
                {
                    foreach (ACPRelationshipType type in RelationshipTypes.RelationshipTypes)
                    {
                        if (classDef.IsKindOf(type.Owned))
                        {
                            result.Add(type.Owner);
                        }
                    }
                }
            }

            return result;
        }
        #endregion

        #region Class Definition Methods
        /// <summary>
        /// An unknown class name gives false rather than an error; other exceptions are logged and
        /// rethrown.
        /// </summary>
        public bool IsKindOf(string className, string kindOfClassName)
        {
            bool result = false;
            try
            {
                IClassDefinition classDef = this._mainDb.GetClassDefinition(className);
                if (classDef != null)
                {
                    result = classDef.IsKindOf(kindOfClassName);
                }

                return result;
            }
            catch (Exception e)
            {
                Log.Error(e.Message, e);
                throw;
            }
        }
        #endregion

        #region IObjectDataAccessor Interface
        /// <summary>
        /// The long and int overloads both pass the row id to RelationsManager.
        /// </summary>
        public PlantObjectType GetObjectType(long rowId)
        {
            return this.RelationsManager.GetObjectType(rowId);
        }

        public PlantObjectType GetObjectType(int rowId)
        {
            return this.RelationsManager.GetObjectType(rowId);
        }

        /// <summary>
        /// Anything that is not a PnPRow, including null, gives Unknown without consulting
        /// RelationsManager.
        /// </summary>
        public PlantObjectType GetObjectType(object rowObj)
        {
            PnPRow row = rowObj as PnPRow;
            if(row == null)
            {
                return PlantObjectType.Unknown;
            }
            
            return this.RelationsManager.GetObjectType(row);
        }

        /// <summary>
        /// Returns the name of the table that holds the row, with the long id narrowed to int for
        /// the lookup.
        /// </summary>
        public string GetObjectClassName(long objId)
        {
           return _pnpDatabase.GetRowTableName((int)objId);
        }
        #endregion
    }
}
