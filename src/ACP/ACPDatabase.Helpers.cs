/*
 * Helpers for the plant database class: they turn PnP rows and row ids into PlantObjectId values,
 * find the drawings linked to objects, delete orphaned not-placed objects and whole class tables,
 * and write rows in the PnPTagRegistry and PnPDataLinks tables. They also raise ACPOperation
 * events and map pairs of classes to one of four relationship types and their roles. Relationships
 * are served either from a per-object cache or by a direct lookup. State is shared through
 * _pnpDatabase and a few caches. Every change to the tag registry clears _objectsTagRegistry, and
 * the relationship type name list is built only once, on first read.
 */
using FenroNor.AcPlant.Database;
using FenroNor.AcPlant.Project;
using FenroNor.AcPlantCommon;
using FenroNor.AcPlantCommon.ACP;
using FenroNor.AcPlantCommon.Exceptions;
using FenroNor.PlantToolsCommon;
using FenroNor.PlantToolsCommon.Extensions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.EquipmentPartsRepository;
using Autodesk.ProcessPower.PnP3dObjects;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;

namespace FenroNor.AcPlant.ACP
{
    public partial class ACPDatabase : IACPDatabase, IDisposable, IObjectDataAccessor
    {
        /// <summary>
        /// 	Удаление "висящих" в БД альтернативных - оказавшихся без владельца, с выбранным типом класса(ов).
        /// </summary>
        /// <param name="acceptChanges">Сохранить изменения в БД? Да - сохранять, false - не сохранять.</param>
        /// <param name="nposClasses">Класс(ы) альтернативных, которые необходимо проверить</param>
        /// <returns> Кол-во удаленных. </returns>
        public int DeleteOrphanNPOs(List<string> nposClasses, bool acceptChanges)
        {
            // The method runs in two phases: it first scans every requested class, then deletes.
            // Every owner check therefore sees the database before any deletion in this call has
            // happened.
            int count = 0;
            List<PlantObjectId> lstToDelete = new();
            foreach (string className in nposClasses)
            {
                // Class names with no matching table are skipped without error.
                if (_pnpDatabase.Tables.Contains(className))
                {
                    foreach (PnPRow row in _pnpDatabase.Tables[className].Select())
                    {
                        long rowId = row.RowId;
                        // The object type comes from GetObjectType, so IsNotPlaced below depends
                        // on that lookup and not on the row alone.
                        PlantObjectId plantOId = new PlantObjectId(rowId, row.RowGuid.ToString(), this.GetObjectType(rowId), row.ClassName);
                        var owners = GetOwners(plantOId, false);
                        // A row qualifies only if it is not placed and GetOwners returns null or
                        // an empty list. Placed rows are never collected, even when they have no
                        // owner.
                        if (plantOId.IsNotPlaced && (owners is null || owners.Count == 0))
                        {
                            lstToDelete.Add(plantOId);
                        }
                    }
                }
            }
            // The returned count is the number of rows collected, not a count of confirmed
            // deletions. If a class name appears twice in the input, its rows are collected and
            // counted twice.
            count = lstToDelete.Count;
            foreach (var plantOId in lstToDelete)
            {
                // acceptChanges is passed straight through, so with false the deletions stay
                // pending in the PnP database.
                DeleteNPOInternal(plantOId, acceptChanges, true); // Удаляем без отзыва совмещения и поручения, связанных с альтернативной.
            }
            return count;
        }

        /// <summary>
        /// Returns one drawing number per drawing id that RelationsManager links to a not-placed
        /// object. Placed objects always give an empty list.
        /// </summary>
        internal IEnumerable<string> GetObjectDrawingNumbers(PlantObjectId objId)
        {
            var drawingNumbers = new List<string>();

            if (objId.IsNotPlaced)
            {
                // The row id is cast to int for the relations manager, so it must fit in the int
                // range.
                var ids = this.RelationsManager.GetObjectDrawingIds((int)objId.RowId);
                if (ids is not null)
                {
                    foreach (var dwgId in ids)
                    {
                        var drawingNumber = this.RelationsManager.GetDrawingNumber(dwgId);
                        drawingNumbers.Add(drawingNumber);
                    }
                }
            }

            return drawingNumbers;
        }
 
        /// <summary>
        /// Same rule as GetObjectDrawingNumbers: only not-placed objects are looked up, and
        /// anything else returns an empty list.
        /// </summary>
        internal List<Int32> GetObjectDrawingIds(PlantObjectId objId)
        {
            var resultList = new List<int>();

            if (objId.IsNotPlaced)
            {
                var ids = RelationsManager.GetObjectDrawingIds((int)objId.RowId);
                if (ids is not null)
                {
                    // The ids are copied into a new list, so the caller owns the result.
                    return resultList = ids.ToList();
                }
            }

            return resultList;
        }

        /// <summary>
        /// Invalid ids map to 0, and valid ids pass their RowId through unchanged.
        /// </summary>
        private static long PlantObjectIdToRelationRowId(PlantObjectId objId)
        {
            if (objId.IsValid)
                return objId.RowId;
            else
                return 0;
        }

        /// <summary>
        ///     Перевод внутреннего идентификатора строки в объект нового интерфейса ACP.
        ///     Внутренний идентификатор строки может быть как отрицательным так и положительным.
        /// </summary>
        /// <param name="rowId">Внутренний идентификатор объекта.</param>
        /// <param name="plantObjectType">Тип объекта (предопределенный).</param>
        public PlantObjectId RowIdToPlantObjectId(long rowId, PlantObjectType plantObjectType)
        {
            // The Null value is always replaced below; the method never returns
            // PlantObjectId.Null.
            PlantObjectId objId = PlantObjectId.Null;

            // Unlike the one-argument overload, this one does not strip a negative sign: the guid
            // and class name are looked up with rowId exactly as given, and the caller decides the
            // type.
            string gId = this.GetPetGuidFromPnId(rowId);
            string originalClassName = GetObjectClassName(rowId);

            objId = new PlantObjectId(rowId, gId, plantObjectType, originalClassName);
 
            return objId;
        }

        /// <summary>
        /// A null row gives PlantObjectId.Null. Otherwise the class name is taken from the row
        /// itself rather than looked up again, and the type comes from the caller.
        /// </summary>
        private PlantObjectId RowToPlantObjectId(PnPRow row, PlantObjectType plantObjectType)
        {
            PlantObjectId objId = PlantObjectId.Null;

            if (row == null)
                return PlantObjectId.Null;

            long nRowId = row.RowId;

            string gId = this.GetPetGuidFromPnId(nRowId);
            string originalClassName = row.ClassName;

            objId = new PlantObjectId(nRowId, gId, plantObjectType, originalClassName);

            return objId;
        }

        /// <summary>
        ///     Перевод внутреннего идентификатора строки в объект нового интерфейса ACP.
        ///     Внутренний идентификатор строки может быть как отрицательным так и положительным.
        /// </summary>
        /// <param name="rowId">Внутренний идентификатор объекта.</param>
        public PlantObjectId RowIdToPlantObjectId(long rowId)
        {
            PlantObjectId objId = PlantObjectId.Null;

            long nRowId;
            var plantObjectType = PlantObjectType.Undefined;
            // A negative id marks a not-placed object. For example, -42 becomes row 42 with type
            // NotPlaced, while 42 stays 42 and its type is looked up with GetObjectType.
            if (rowId < 0)
            {
                nRowId = -rowId;
                plantObjectType = PlantObjectType.NotPlaced;
            }
            else
            {
                nRowId = rowId;
                plantObjectType = this.GetObjectType(rowId);
            }

            // The guid and class name are looked up with the positive id, so both signs of the
            // same number resolve to the same row.
            string gId = this.GetPetGuidFromPnId(nRowId);
            string originalClassName = GetObjectClassName(nRowId);

            objId = new PlantObjectId(nRowId, gId, plantObjectType, originalClassName);
 

            return objId;
        }

        /// <summary>
        /// This does the same sign handling as RowIdToPlantObjectId(long), but works from a row: a
        /// null row gives Null, and the class name comes from the row.
        /// </summary>
        private PlantObjectId RowToPlantObjectId(PnPRow row)
        {
            PlantObjectId objId = PlantObjectId.Null;

            if (row == null)
                return PlantObjectId.Null;

            long nRowId;
            var plantObjectType = PlantObjectType.Undefined;
            if (row.RowId < 0)
            {
                nRowId = -row.RowId;
                plantObjectType = PlantObjectType.NotPlaced;
            }
            else
            {
                nRowId = row.RowId;
                // For positive ids the type comes from the row overload of GetObjectType, not from
                // the id.
                plantObjectType = this.GetObjectType(row);
            }

            string gId = this.GetPetGuidFromPnId(nRowId);
            string originalClassName = row.ClassName;

            objId = new PlantObjectId(nRowId, gId, plantObjectType, originalClassName);
 

            return objId;
        }

        /// <summary>
        /// 	Возвращает имя чертежа по Guid. Если не найден, возвращает пустую строку.
        /// </summary>
        /// <param name="dwgGuid"></param>
        public string GetDrawingName(string dwgGuid, out string dwgPath)
        {
            // dwgPath stays null unless a matching drawing row is found.
            dwgPath = null;
            if (_pnpDatabase.Tables.Contains("PnPDrawings"))
            {
                PnPTable tbl = _pnpDatabase.Tables["PnPDrawings"];
                // Single quotes are doubled to keep the filter expression well formed; for
                // example, a'b becomes PnPDrawingGuid='a''b'. A null guid produces
                // PnPDrawingGuid='', which normally matches nothing.
                string strcond = string.Format("{0}='{1}'", "PnPDrawingGuid", dwgGuid?.Replace("'", "''"));

                PnPRow[] rows = tbl.Select(strcond);
                if (rows.Length > 0)
                {
                    // Only the first matching row is used if several share the guid.
                    string cad_name = (string)rows[0]["Dwg Name"];
                    string relative_path = (string)rows[0]["PnPRelativePath"];

                    // The stored path is relative, so it is joined to the project folder to give
                    // the full drawing path.
                    dwgPath = Path.Combine(PlantProject_.ProjectFolderPath, relative_path);

                    return cad_name;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// 	Возвращает номер чертежа по Guid. Если не найден, возвращает пустую строку.
        /// </summary>
        /// <param name="dwgGuid"></param>
        public string GetDrawingNumber(string dwgGuid)
        {
            // There are three possible results: an empty string when the table or row is missing,
            // null when the PnID value is not a string, and otherwise the PnID text. Callers must
            // handle both null and empty.
            if (_pnpDatabase.Tables.Contains("PnPDrawings"))
            {
                PnPTable tbl = _pnpDatabase.Tables["PnPDrawings"];
                string strcond = string.Format("{0}='{1}'", "PnPDrawingGuid", dwgGuid?.Replace("'", "''"));

                PnPRow[] rows = tbl.Select(strcond);
                if (rows.Length > 0)
                {
                    object pnid = rows[0]["PnID"];

                    // A PnID cell that holds anything other than a string, such as a database null
                    // value, gives null rather than an empty string.
                    if (pnid is not string)
                        return null;

                    return pnid.ToString();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// 	Deletes a db row.
        /// </summary>
        private void DeleteRow(PnPRow row, bool save)
        {
            // Any exception from the delete or the accept step is caught and discarded, so the
            // caller gets no sign that the row was not removed.
            try
            {
                row.Delete();
                // With save set, only this one row id is committed. Other pending changes in the
                // database are left uncommitted.
                if (save)
                {
                    var rows = new PnPRowIdArray();
                    rows.AddLast(row.RowId);
                    _pnpDatabase.AcceptChanges(rows);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 	Removes a PnP table definition.
        /// </summary>
        /// <param name="className"></param>
        /// <param name="deleteOwnedObjectsTree">Indicates whether to delete the owned objects too.</param>
        private void RemoveClassDefinition(string className, bool deleteOwnedObjectsTree)
        {
            // The removal is recursive and depth-first: derived class tables are removed first,
            // then this table's rows are deleted through DeleteNPO, and only then is the table
            // definition itself removed.
            if (_pnpDatabase.Tables.Contains(className))
            {
                PnPTable tbl = _pnpDatabase.Tables[className];
                // To remove the table itself
                foreach (string derivedTableId in tbl.DerivedTables)
                {
                    RemoveClassDefinition(derivedTableId, deleteOwnedObjectsTree);
                }

                if (tbl.HasRows)
                {
                    foreach (PnPRow row in tbl.Select())
                    {
                        // Each row is wrapped in a PlantObjectId so that deletion goes through
                        // DeleteNPO, with the type looked up per row.
                        var plantId = new PlantObjectId(row.RowId, row.RowGuid.ToString(),
                            this.GetObjectType(row.RowId), row.ClassName);
                        DeleteNPO(plantId, deleteOwnedObjectsTree);
                    }
                }

                _pnpDatabase.Tables.Remove(className);
            }
        }


        /// <summary>
        /// 	Metodo que actualiza la tabla "PnPDataLinks".
        /// </summary>
        /// <param name="rowId"></param>
        /// <param name="dwgId"></param>
        /// <param name="className"></param>
        /// <param name="row"></param>
        private int UpdateDataLinkRecord(int rowId, int dwgId, string className, PnPRow row)
        {
            // This uses the table indexer directly, so the PnPDataLinks table is expected to
            // exist.
            PnPTable tbl = _pnpDatabase.Tables["PnPDataLinks"];

            // A non-null row is updated in place. A null row means a new link row is created and
            // added below.
            bool isBackendUpdate = row != null;

            if (row == null)
                row = tbl.NewRow();

            row["RowId"] = rowId;
            row["DwgId"] = dwgId;
            row["RowClassName"] = className;
            row["DwgHandleLow"] = 1; // Fixed value by AutoCAD implementation
            row["DwgHandleHigh"] = 0; // Fixed value by AutoCAD implementation
            row["DwgSubIndex"] = 0; // Fixed value by AutoCAD implementation

            // Only a newly created row is added; an existing row is already in the table and must
            // not be added twice.
            if (!isBackendUpdate)
                tbl.Rows.Add(row);

            // The result is the data link row's own id, not the object rowId that was passed in.
            return row.RowId;
        }

        /// <summary>
        /// 	Metodo que añade un registro a la tabla "PnPDataLinks".
        /// </summary>
        /// <param name="rowId"></param>
        /// <param name="dwgId"></param>
        /// <param name="className"></param>
        private int AddDataLinkRecord(int rowId, int dwgId, string className)
        {
            // Passing a null row makes UpdateDataLinkRecord create and add a new link row.
            return UpdateDataLinkRecord(rowId, dwgId, className, null);
        }

        /// <summary>
        /// 	Deletes a tag registry entry and saves the changes.
        /// </summary>
        public void RemoveTagRegistryEntryNow(long rowId)
        {
            try
            {
                // The entries are deleted first, then only the ids of the deleted registry rows
                // are committed. When nothing matched, nothing is committed.
                List<int> lTagRowIds = RemoveTagRegistryEntry(rowId);
                if (lTagRowIds != null && (lTagRowIds.Count > 0) && _pnpDatabase != null)
                {
                    var pnpRowIds = new PnPRowIdArray();
                    foreach (int item in lTagRowIds)
                        pnpRowIds.AddLast(item);
                    _pnpDatabase.AcceptChanges(pnpRowIds); // Every time a record is deleted this method is called so accept changes is required
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and then rethrown, so the caller still sees the failure.
                Log.Error(ex.Message, ex);

                throw;
            }
        }

        /// <summary>
        /// Every row of PnPTagRegistry is scanned and matched on its RowId column, which holds the
        /// object id, against rowId. The method returns the registry rows' own ids for the deleted
        /// entries, and it does not commit.
        /// </summary>
        private List<int> RemoveTagRegistryEntry(long rowId)
        {
            List<int> rowTagsDeleted = new List<int>();
            try
            {
                if (_pnpDatabase.Tables.Contains("PnPTagRegistry"))
                {
                    var elRowsToDelete = new Dictionary<int, PnPRow>();

                    foreach (PnPRow row in _pnpDatabase.Tables["PnPTagRegistry"].Select())
                    {
                        // The cell is unboxed as int, so the RowId column must hold int values for
                        // this cast to succeed.
                        int rowIdFromTagRegistry = (int)row["RowId"];
                        int tagTableRowId = row.RowId;
                        bool isEntryOfRow = rowId == rowIdFromTagRegistry;

                        if (isEntryOfRow)
                        {
                            // Keying by the registry row's own id means each row is recorded once.
                            // The deletes happen after the scan, so the rows being enumerated are
                            // not changed during the loop.
                            elRowsToDelete[tagTableRowId] = row;
                        }
                    }

                    foreach (var kvp in elRowsToDelete)
                    {
                        int key = kvp.Key;
                        PnPRow value = kvp.Value;

                        value.Delete();

                        rowTagsDeleted.Add(key);
                    }
                }

                // The tag cache is cleared even when the table is missing or nothing matched,
                // which forces the next tag read to rebuild it.
                _objectsTagRegistry = null; // reset dictionary cache
                return rowTagsDeleted;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);

                throw;
            }
        }

        /// <summary>
        /// 	Sets a tag register entry.
        /// </summary>
        private List<int> SetTagRegistryEntry
            (long rowId, object value, PnPRowIdArray migrateIntoPnpRowIdArray = null)
        {
            List<int> result = new List<int>(); // Rows updated/added
            PnPTable elTable = _pnpDatabase.Tables["PnPTagRegistry"];
            // The filter compares numbers without quotes, for example RowId=123.
            string strcond = string.Format("{0}={1}", "RowId", rowId);
            // A null value is stored as an empty string rather than as a database null.
            string sValue = value != null ? value.ToString() : string.Empty;
            PnPRow[] elRows = elTable.Select(strcond);
            if (elRows.Length > 0)
            {
                foreach (PnPRow row in elRows)
                {
                    row["Tag"] = sValue;
                    result.Add(row.RowId);
                    if (migrateIntoPnpRowIdArray is not null)
                        migrateIntoPnpRowIdArray.AddLast(row.RowId);
                }
            }
            else
            {
                PnPRow row = elTable.NewRow();
                row["Tag"] = sValue;
                row["RowId"] = rowId;
                elTable.Rows.Add(row);
                result.Add(row.RowId);
                if (migrateIntoPnpRowIdArray is not null)
                    migrateIntoPnpRowIdArray.AddLast(row.RowId);
            }

            // The tag cache is cleared after every write so that later reads do not serve the old
            // tag.
            _objectsTagRegistry = null; // reset dictionary cache

            return result;
        }

        /// <summary>
        /// 	Raises the PlantProjectOperation of the plant project.
        /// </summary>
        /// <param name="operationType"></param>
        /// <param name="plantObjId"></param>
        private void RaiseOperationEvent(ACPOperationType operationType, PlantObjectId plantObjId)
        {
            // Nothing is raised when there are no subscribers. An exception from a handler is
            // logged and not rethrown, so a failing subscriber cannot abort the database operation
            // that raised the event.
            if (ACPOperation != null)
            {
                try
                {
                    ACPOperation(this, new ACPOperationEventArgs(operationType, plantObjId));
                }
                catch (Exception exception)
                {
                    string msg = string.Format("[RaiseOperationEvent] - ex: {0} {1}", operationType, plantObjId);
                    Log.Error(msg, exception);
                }
            }
        }

        /// <summary>
        /// 	Raises the PlantProjectOperation of the plant project.
        /// </summary>
        /// <param name="operationType"></param>
        /// <param name="plantObjId"></param>
        private void RaiseOperationEvent(ACPOperationType operationType, PlantObjectId plantObjId, string propName)
        {
            // This works like the two-argument overload but carries a single property name. That
            // name is not included in the error log message.
            if (ACPOperation != null)
            {
                try
                {
                    ACPOperation(this, new ACPOperationEventArgs(operationType, plantObjId, propName));
                }
                catch (Exception exception)
                {
                    string msg = string.Format("[RaiseOperationEvent] - ex: {0} {1}", operationType, plantObjId);
                    Log.Error(msg, exception);
                }
            }
        }

        /// <summary>
        /// 	Raises the PlantProjectOperation of the plant project.
        /// </summary>
        /// <param name="operationType"></param>
        /// <param name="plantObjId"></param>
        private void RaiseOperationEvent(ACPOperationType operationType, PlantObjectId plantObjId, List<string> props)
        {
            // This works like the other overloads but carries a list of property names. For the
            // log message the list is merged into one string, and a null list logs as empty.
            if (ACPOperation != null)
            {
                try
                {
                    ACPOperation(this, new ACPOperationEventArgs(operationType, plantObjId, props));
                }
                catch (Exception exception)
                {
                    var strProps = props?.MergeItems();
                    string msg = string.Format("[RaiseOperationEvent] - ex: {0} {1} {2}", operationType, plantObjId, strProps);
                    Log.Error(msg, exception);
                }
            }
        }

        /// <summary>
        /// 	Raises the PlantProjectOperation of the plant project.
        /// </summary>
        /// <param name="plantObjId"></param>
        /// <param name="relatedPlantObjId"></param>
        private void RaiseRelationshipAddedEvent(PlantObjectId plantObjId, PlantObjectId relatedPlantObjId)
        {
            // This raises RelationshipAdded for the pair of objects. Handler exceptions are logged
            // with both ids and then swallowed.
            if (ACPOperation != null)
            {
                try
                {
                    ACPOperation(this, new ACPOperationEventArgs(ACPOperationType.RelationshipAdded, plantObjId, relatedPlantObjId));
                }
                catch (Exception exception)
                {
                    string msg = string.Format("[RaiseRelationshipAddedEvent] - ex: {0} {1}", plantObjId, relatedPlantObjId);
                    Log.Error(msg, exception);
                }
            }
        }

        /// <summary>
        /// 	Raises the PlantProjectOperation of the plant project.
        /// </summary>
        /// <param name="plantObjId"></param>
        /// <param name="relatedPlantObjId"></param>
        private void RaiseRelationshipDeletedEvent(PlantObjectId plantObjId, PlantObjectId relatedPlantObjId)
        {
            // This raises RelationshipDeleted for the pair of objects, with the same logging and
            // swallowing of handler exceptions as for an added relationship.
            if (ACPOperation != null)
            {
                try
                {
                    ACPOperation(this, new ACPOperationEventArgs(ACPOperationType.RelationshipDeleted, plantObjId, relatedPlantObjId));
                }
                catch (Exception exception)
                {
                    string msg = string.Format("[RaiseRelationshipDeletedEvent] - ex: {0} {1}", plantObjId, relatedPlantObjId);
                    Log.Error(msg, exception);
                }
            }
        }

        /// <summary>
        /// The method searches the per-drawing change sets for rowId and stops at the first drawing
        /// guid whose set contains it. If several drawings list the id, which guid is returned
        /// follows the dictionary's enumeration order. When nothing matches, dwgGuid stays null and
        /// the result is false.
        /// </summary>
        private bool IsObjectModified(int rowId, out string dwgGuid)
        {
            bool result = false;
            dwgGuid = null;
            foreach (var item in _dwgChangesObjects)
            {
                if (item.Value.Contains(rowId))
                {
                    dwgGuid = item.Key;
                    result = true;
                    return result;
                }
            }

            return result;
        }
        /// <summary>
        /// Внутренний метод получения Guid чертежа, в котором расположен объект.
        /// </summary>
        /// <param name="plantObjectId">Объект.</param>
        /// <returns>string - Guid чертежа.</returns>
        public string GetObjectDrawingGuid(PlantObjectId plantObjectId)
        {
            string dwgGuid = null;
            // Objects held in the XML data cache are resolved first through their task guid. If
            // NPOxUtils is null, this step yields null and the relations lookup below is used
            // instead.
            if (plantObjectId.IsInXmlDataCache)
            {
                dwgGuid = NPOxUtils?.GetDrawingGuid(plantObjectId.TaskGuid);
            }

            // The relations lookup is a fallback that runs only when the cache step gave a null or
            // blank guid.
            if (string.IsNullOrWhiteSpace(dwgGuid))
            {
                StringCollection collStr;
                // Placed objects are resolved through the main database's relations manager, and
                // all other objects through _relationsMng. Both paths first map the id with
                // GetPnIdRowIdFromPlantObjectId and ignore its out values.
                if (plantObjectId.IsPlaced)
                {
                    long pnpsRowId = this.GetPnIdRowIdFromPlantObjectId(plantObjectId, out string petid, out bool neg);
                    collStr = this._mainDb.RelationsManager.GetObjectDrawingGuids((int)pnpsRowId);
                }
                else
                {
                    long pnpsRowId = this.GetPnIdRowIdFromPlantObjectId(plantObjectId, out string petid, out bool neg);
                    collStr = this._relationsMng.GetObjectDrawingGuids((int)pnpsRowId);
                }

                // Only the first linked drawing guid is kept. When no drawing is linked, the
                // result is null.
                if (collStr is not null && collStr.Count > 0) dwgGuid = collStr[0];
            }

            return dwgGuid;
        }

        /// <summary>
        /// 	Returns the GUID of the drawing where the object is located.
        /// </summary>
        /// <param name="objectRowId"></param>
        /// <returns></returns>
        public string GetObjectDrawingGuid(long objectRowId)
        {
            // This queries only _relationsMng and returns the first linked drawing guid, or null.
            // The long id is cast to int, so it must fit in the int range.
            string dwgGuid = null;
            if (string.IsNullOrWhiteSpace(dwgGuid))
            {
                var collStr = this._relationsMng.GetObjectDrawingGuids((int)objectRowId);
                if (collStr is not null && collStr.Count > 0) dwgGuid = collStr[0];
            }
            return dwgGuid;
        }

        /// <summary>
        /// 	Returns the GUID of the drawing where the object is located.
        /// </summary>
        /// <param name="objectRowId"></param>
        /// <returns></returns>
        public string GetObjectDrawingGuid(int objectRowId)
        {
            // This is the int overload of the same lookup against _relationsMng: it returns the
            // first linked drawing guid, or null.
            string dwgGuid = null;
            if (string.IsNullOrWhiteSpace(dwgGuid))
            {
                var collStr = this._relationsMng.GetObjectDrawingGuids(objectRowId);
                if (collStr is not null && collStr.Count > 0) dwgGuid = collStr[0];
            }
            return dwgGuid;
        }


        /// <summary>
        /// The list is built lazily on first read and reused after that. It starts from the four
        /// predefined relationship names, adds any name that GetRelationshipType finds for the
        /// configured owner and owned class pairs, and keeps only the names that the PnP database
        /// actually defines.
        /// </summary>
        private List<string> InternalRelationshipTypeNames
        {
            get
            {
                if (_internalRelationshipTypeNames == null)
                {
                    _internalRelationshipTypeNames = new List<string>();
                    PnPRelationshipTypes allRelationshipTypes = _pnpDatabase.RelationshipTypes;

                    List<string> predefinedRelationships =
                        new()
                            {
                                "AssetOwnership",
                                "AssetNonEngineeringRelationship",
                                "PipeLineGroupRelationship",
                                "SignalLineGroupRelationship",
                            };

                    IEnumerable<ACPRelationshipType> relationshipTypes = new List<ACPRelationshipType>();

                    // When RelationshipTypes is null, the configured pairs are skipped and only
                    // the predefined names are checked.
                    if (RelationshipTypes is not null)
                        relationshipTypes = RelationshipTypes.RelationshipTypes;


                    foreach (ACPRelationshipType type in relationshipTypes)
                    {
                        string relationshipType;
                        string role1;
                        string role2;
                        // Each name is added at most once, because the list is checked with
                        // Contains before adding.
                        if (GetRelationshipType(type.Owner, type.Owned, out relationshipType, out role1, out role2))
                        {
                            if (!predefinedRelationships.Contains(relationshipType))
                            {
                                predefinedRelationships.Add(relationshipType);
                            }
                        }
                    }

                    foreach (string item in predefinedRelationships)
                    {
                        // A name that the database does not define is dropped, so the result can
                        // have fewer than four entries.
                        if (allRelationshipTypes.Contains(item))
                        {
                            _internalRelationshipTypeNames.Add(item);
                        }
                    }
                }
                return _internalRelationshipTypeNames;
            }
        }

        /// <summary>
        /// 	Gets the role and class names for a specefic relationship type.
        /// </summary>
        /// <param name="relationshipType">Relationship type.</param>
        /// <param name="role1">Role 1.</param>
        /// <param name="role2">Role 2.</param>
        /// <param name="class1">Class 1.</param>
        /// <param name="class2">Class2.</param>
        /// <returns>Relationship types.</returns>
        public static bool GetRelationshipRoles(string relationshipType, out string role1, out string role2,
            out string class1,
            out string class2)
        {
            // All out values start as null and stay null for any name not listed in the switch.
            // The method still returns true in that case, so callers cannot rely on the return
            // value to detect an unknown type.
            role1 = null;
            role2 = null;
            class1 = null;
            class2 = null;
            bool result = true;

            try
            {
                switch (relationshipType)
                {
                    // role1 and class1 describe the first, owning side of the relationship, and
                    // role2 and class2 describe the second side.
                    case "AssetOwnership":
                        role1 = "Owner";
                        role2 = "Owned";
                        class1 = "EngineeringItems";
                        class2 = "EngineeringItems";
                        break;

                    case "AssetNonEngineeringRelationship":
                        role1 = "Asset";
                        role2 = "NonEngineering";
                        class1 = "EngineeringItems";
                        class2 = "NonEngineeringItems";
                        break;

                    case "PipeLineGroupRelationship":
                        role1 = "PipeLineGroup";
                        role2 = "PipeLine";
                        class1 = "PipeLineGroup";
                        class2 = "PipeLines";
                        break;

                    case "SignalLineGroupRelationship":
                        role1 = "SignalLineGroup";
                        role2 = "SignalLine";
                        class1 = "SignalLineGroup";
                        class2 = "SignalLines";
                        break;
                }

                return result;
            }
            catch (Exception ex)
            {
                // Errors are logged and then rethrown.
                Log.Error(ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// 	Gets the relationship type associated to a specific combination of classes.
        /// </summary>
        /// <param name="mainClassName"></param>
        /// <param name="secondClassName"></param>
        /// <param name="relationshipType"></param>
        /// <param name="role1"></param>
        /// <param name="role2"></param>
        /// <returns></returns>
        private bool GetRelationshipType(string mainClassName, string secondClassName, out string relationshipType,
            out string role1, out string role2)
        {
            // This is a shorter form of GetRelationshipTypeDefinition that discards the two class
            // names.
            return GetRelationshipTypeDefinition(mainClassName, secondClassName, out relationshipType, out role1, out role2,
                out _, out _);
        }

        /// <summary>
        /// 	Gets the relationship type associated to a specific combination of classes.
        /// </summary>
        /// <param name="mainClassName"></param>
        /// <param name="secondClassName"></param>
        /// <param name="relationshipType"></param>
        /// <param name="role1"></param>
        /// <param name="role2"></param>
        /// <param name="class1"></param>
        /// <param name="class2"></param>
        /// <returns></returns>
        private bool GetRelationshipTypeDefinition(string mainClassName, string secondClassName,
            out string relationshipType, out string role1, out string role2, out string class1, out string class2)
        {
            // The checks are ordered, and only the first group that matches mainClassName is
            // tried. For example, if the main class is related to EngineeringItems but the second
            // class is related to neither EngineeringItems nor NonEngineeringItems, the result is
            // false and the pipe line and signal line groups are never checked.
            bool result = false;
            relationshipType = null;
            role1 = null;
            role2 = null;
            class1 = null;
            class2 = null;

            try
            {
                // Asset ownership 
                if (_mainDb.AreClassesRelated("EngineeringItems", mainClassName))
                {
                    if (_mainDb.AreClassesRelated("EngineeringItems", secondClassName))
                    {
                        relationshipType = "AssetOwnership";
                        result = true;
                    }
                    else
                        if (_mainDb.AreClassesRelated("NonEngineeringItems", secondClassName))
                    {
                        // For example, an engineering main class paired with a non-engineering
                        // class gives AssetNonEngineeringRelationship, with roles Asset and
                        // NonEngineering.
                        relationshipType = "AssetNonEngineeringRelationship";
                        result = true;
                    }
                }
                else if (_mainDb.AreClassesRelated("PipeLineGroup", mainClassName))
                {
                    if (_mainDb.AreClassesRelated("PipeLines", secondClassName))
                    {
                        relationshipType = "PipeLineGroupRelationship";
                        result = true;
                    }
                }
                else if (_mainDb.AreClassesRelated("SignalLineGroup", mainClassName) && _mainDb.AreClassesRelated("SignalLines", secondClassName))
                {
                    relationshipType = "SignalLineGroupRelationship";
                    result = true;
                }

                // The roles and class names are filled only when a type was found; otherwise all
                // the out values stay null.
                if (result)
                    GetRelationshipRoles(relationshipType, out role1, out role2, out class1, out class2);

                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
        }

        public System.Collections.ObjectModel.ReadOnlyCollection<Relationship> GetRelationships(PlantObjectId objId,
            RelationshipRole objRole, bool getAll = false)
        {
            // In cache mode the cache is keyed by object id only, and entries always hold
            // relationships for every role. The getAll value of the first fetch for an object
            // therefore decides what later calls see, whatever getAll those calls pass.
            if (_useCacheForRelationships)
            {
                if (_relationshipsCache is null)
                {
                    _relationshipsCache = new Dictionary<PlantObjectId, List<Relationship>>();
                }

                if (!_allRelationshipsLoaded)
                {
                    LoadAllRelationships();
                }

                // An object is fetched one by one only when the bulk load has not marked all
                // relationships as loaded.
                if (!_relationshipsCache.ContainsKey(objId) && !_allRelationshipsLoaded)
                {
                    var rels = GetRelationshipsInternal(objId, RelationshipRole.Any, getAll);
                    _relationshipsCache.Add(objId, rels);
                }

                var result = new List<Relationship>();

                if (_relationshipsCache.ContainsKey(objId))
                {
                    if (objRole == RelationshipRole.Any)
                    {
                        // For the Any role the cached list itself is wrapped as read-only, so
                        // later changes to that cache entry show through the returned collection.
                        return (_relationshipsCache[objId]).AsReadOnly();
                    }

                    if (objRole == RelationshipRole.Owner)
                    {
                        foreach (Relationship rel in _relationshipsCache[objId])
                        {
                            // A relationship counts as owner-side when the object's role in it
                            // equals role1 of its relationship type. Owned-side matching below
                            // uses role2 in the same way.
                            if (GetRelationshipRoles(rel.RelationshipName, out string ownerRole, out _, out _, out _) && rel.MainObjectRole == ownerRole)
                                result.Add(rel);
                        }
                    }
                    else if (objRole == RelationshipRole.Owned)
                    {
                        foreach (Relationship rel in _relationshipsCache[objId])
                        {
                            if (GetRelationshipRoles(rel.RelationshipName, out _, out string ownedRole, out _, out _) && rel.MainObjectRole == ownedRole)
                                result.Add(rel);
                        }
                    }
                }

                // An object missing from the cache, or a role other than Any, Owner or Owned,
                // gives an empty collection.
                return result.AsReadOnly();
            }
            else
            {
                // Without the cache, every call queries again with the requested role and getAll.
                return GetRelationshipsInternal(objId, objRole, getAll).AsReadOnly();
            }

        }

        /// <summary>
        /// Получить информацию о зависимостях объекта.
        /// </summary>
        /// <param name="objId"></param>
        /// <param name="objRole"></param>
        /// <param name="getAll"></param>
        /// <returns></returns>
        private List<Relationship> GetRelationshipsInternal(PlantObjectId objId, RelationshipRole objRole,
            bool getAll = false)
        {
            // The result list is filled in place by the five-argument overload. A single role is
            // passed through with false as the last argument, while Any gathers both the Owner and
            // the Owned relationships with true. Any other role value returns an empty list.
            List<Relationship> resultList = new List<Relationship>();

            if (objRole == RelationshipRole.Owner)
            {
                GetRelationshipsInternal(objId, objRole, resultList, getAll, false);
            }
            else if (objRole == RelationshipRole.Owned)
            {
                GetRelationshipsInternal(objId, objRole, resultList, getAll, false);
            }
            else if (objRole == RelationshipRole.Any)
            {
                GetRelationshipsInternal(objId, RelationshipRole.Owner, resultList, getAll, true);
                GetRelationshipsInternal(objId, RelationshipRole.Owned, resultList, getAll, true);
            }

            return resultList;
        }

    }
}
