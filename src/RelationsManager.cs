/*
 * Answers "which drawings show this object, and which objects are on this drawing" for a plant
 * project database, and resolves drawing guids to row ids, numbers and full file paths. Every
 * public lookup takes one of two paths, chosen once by _useCache. With caching, lazily built
 * dictionaries are filled on first use and kept until Refresh clears them; without it, each call
 * queries tables or relationships directly. Links come from the PnPDataLinks table, drawing
 * details from PnPDrawings, and group objects from relationship types. Pipe and signal line groups
 * inherit their members' drawings, and P3d line groups are tied to drawings through their own
 * relationship.
 */
using FenroNor.AcPlantCommon;
using FenroNor.AcPlant.ACP;
using FenroNor.AcPlant.Database;
using FenroNor.PlantToolLogger;
using Autodesk.ProcessPower.DataObjects;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;


namespace FenroNor.AcPlant
{
    public abstract class RelationsManager
    {
        /// <summary>
        /// Shared by both lookup paths; every query in this class goes through it.
        /// </summary>
        protected readonly PnPDatabase _pnpDb;
        /// <summary>
        /// Stays null when the instance is built from a PnPDatabase alone.
        /// </summary>
        protected readonly ACPDatabase _acpDatabase;
        /// <summary>
        /// Drawing row id to the ids of objects linked to it. It is filled together with
        /// _objIdToDwgIdDict by PopulateObjDwgIdsDictionaries, and each holds the inverse of the
        /// other.
        /// </summary>
        private Dictionary<int, IdCollection> _dwgIdToObjIdDict;
        private Dictionary<int, IdCollection> _objIdToDwgIdDict;
        /// <summary>
        /// Memo of object id to table name, filled one entry at a time by GetObjectClassName rather
        /// than by a populate method.
        /// </summary>
        private Dictionary<int, string> _objIdToClassNameDict;
        /// <summary>
        /// This field and the four below are rebuilt together by PopulateDwgIdGuidDictionaries, so
        /// a null check on any one of them triggers a rebuild of all five.
        /// </summary>
        private Dictionary<int, string> _dwgIdToGuidDict;
        private Dictionary<string, int> _dwgGuidToIdDict;
        private Dictionary<int, string> _dwgIdToNumberDict;
        private Dictionary<int, string> _dwgIdToNameDict;
        /// <summary>
        /// Keyed by the parsed Guid, so differently formatted spellings of the same guid share a
        /// key. The value is the text exactly as stored in the drawing row.
        /// </summary>
        private Dictionary<Guid, string> _dwgGuidToStoredGuidDict;
        /// <summary>
        /// P3d line group id to its part ids, without duplicates; used only for part lookups.
        /// </summary>
        private Dictionary<int, IdCollection> _p3dLineGroupToPartDict;
        /// <summary>
        /// P3d line group id to drawing ids. It is merged into the object and drawing maps, because
        /// these groups have no data-link rows.
        /// </summary>
        private Dictionary<int, IdCollection> _p3dLineGroupToDwgIdDict;
        /// <summary>
        /// Fixed at construction. It decides, for every public lookup, between the dictionary path
        /// and the direct-query path.
        /// </summary>
        protected readonly bool _useCache;
        /// <summary>
        /// Subclasses classify a row. The three overloads accept the row id as an int or a long, or
        /// the row itself.
        /// </summary>
        public abstract PlantObjectType GetObjectType(int rowId);
        public abstract PlantObjectType GetObjectType(long rowId);
        public abstract PlantObjectType GetObjectType(PnPRow row);

        /// <summary>
        /// Fetched from LogHelper on every access rather than held in a field.
        /// </summary>
        private static log4net.ILog Log
        {
            get { return LogHelper.Log(); }
        }

        /// <summary>
        /// Takes the PnPDatabase from the given ACP database, so both database fields refer to the
        /// same project data.
        /// </summary>
        internal RelationsManager(ACPDatabase acpDatabase, bool useCache)
        {
            _acpDatabase = acpDatabase;
            _pnpDb = acpDatabase.PnPDatabase;
            _useCache = useCache;
        }

        internal RelationsManager(PnPDatabase pnpDatabase, bool useCache)
        {
            _pnpDb = pnpDatabase;
            _useCache = useCache;
        }

        /// <summary>
        /// Drops every cache, including the class-name memo. The next cached call of each kind then
        /// rebuilds its dictionaries from the database, which picks up changes made since the last
        /// build. It is virtual, so subclasses can clear their own state as well.
        /// </summary>
        public virtual void Refresh()
        {

            _dwgIdToObjIdDict = null;
            _objIdToDwgIdDict = null;
            _objIdToClassNameDict = null;
            _dwgIdToGuidDict = null;
            _dwgGuidToIdDict = null;
            _dwgIdToNumberDict = null;
            _dwgIdToNameDict = null;
            _dwgGuidToStoredGuidDict = null;
            _p3dLineGroupToPartDict = null;
            _p3dLineGroupToDwgIdDict = null;
        }

        /// <summary>
        /// Returns -1 when the guid is unknown, which callers such as GetDrawingObjectIds and
        /// IsObjectInDrawing test for. Both paths compare the guid as text, so it must match the
        /// stored spelling; GetStoredDrawingGuid gives that spelling.
        /// </summary>
        public int GetDrawingId(string dwgGuid)
        {

            int result = -1;

            if (_useCache)
            {
                if (_dwgGuidToIdDict == null)
                    PopulateDwgIdGuidDictionaries();

                // A null or empty guid is answered with -1 before the dictionary is touched,
                // because ContainsKey throws on a null key.
                result = (!string.IsNullOrEmpty(dwgGuid) && _dwgGuidToIdDict.ContainsKey(dwgGuid)) ?
                    _dwgGuidToIdDict[dwgGuid] : -1;
            }
            else
            {
                // A missing PnPDrawings table gives a null array, and an unmatched guid gives an
                // empty one; either leaves result at -1. With duplicate guids, the first returned
                // row wins here.
                var rowArray = SelectDrawing(dwgGuid);
                if (rowArray != null && rowArray.Length > 0)
                    result = rowArray[0].RowId;
            }

            return result;

        }

        /// <summary>
        /// Turns any parseable spelling of a guid into the text stored in PnPDrawings. For example,
        /// an upper-case braced form of a guid stored in lower case returns the lower-case stored
        /// text, which the exact-match lookups then accept. Blank or unparseable input returns
        /// null.
        /// </summary>
        public string GetStoredDrawingGuid(string dwgGuid)
        {
            if (string.IsNullOrWhiteSpace(dwgGuid) || !Guid.TryParse(dwgGuid, out Guid normalizedGuid))
                return null;

            if (!_useCache)
                return FindStoredDrawingGuid(normalizedGuid);

            if (_dwgGuidToStoredGuidDict == null)
                PopulateDwgIdGuidDictionaries();

            return _dwgGuidToStoredGuidDict.TryGetValue(normalizedGuid, out var storedGuid) ? storedGuid : null;
        }

        /// <summary>
        /// Scans every drawing row and compares parsed values, so formatting differences do not
        /// matter. It returns the first match, whereas the cached map keeps the last row's text
        /// when two rows hold the same guid.
        /// </summary>
        private string FindStoredDrawingGuid(Guid normalizedGuid)
        {
            if (!_pnpDb.Tables.Contains(DBTableNames.PnPDrawings))
                return null;

            var drawingsTable = _pnpDb.Tables[DBTableNames.PnPDrawings];
            if (drawingsTable == null || !drawingsTable.AllColumns.Contains(DBFieldNames.PnPDrawingGuid))
                return null;

            foreach (var row in drawingsTable.Select())
            {
                var value = row[DBFieldNames.PnPDrawingGuid];
                var storedGuid = value?.ToString();
                if (!string.IsNullOrEmpty(storedGuid) && Guid.TryParse(storedGuid, out var parsedGuid) && parsedGuid == normalizedGuid)
                    return storedGuid;
            }

            return null;
        }

        /// <summary>
        /// Returns null for an unknown id on the cached path. On the direct path, a missing row, a
        /// null field or any exception from the row lookup gives null as well.
        /// </summary>
        public string GetDrawingGuid(int dwgId)
        {
            if (_useCache)
            {
                if (_dwgIdToGuidDict == null)
                    PopulateDwgIdGuidDictionaries();

                return !_dwgIdToGuidDict.ContainsKey(dwgId) ? null : _dwgIdToGuidDict[dwgId];
            }
            else
            {
                try
                {
                    PnPRow row = _pnpDb.GetRow(dwgId);
                    if (row != null)
                    {
                        object guidObj = row[DBFieldNames.PnPDrawingGuid];
                        if (guidObj != null)
                            return guidObj.ToString();
                    }
                }
                catch (Exception)
                {
                }
            }

            return null;

        }


        /// <summary>
        /// The cached path returns null for a line group with no parts. The direct path returns
        /// null only when the needed tables or relationship type are absent, and an empty
        /// collection otherwise.
        /// </summary>
        public IdCollection GetP3dLineGroupParts(int lineId)
        {
            if (_useCache)
            {
                if (_p3dLineGroupToPartDict == null)
                    PopulateP3dLineGroupToPartDictionary();

                return !_p3dLineGroupToPartDict.ContainsKey(lineId) ? null : _p3dLineGroupToPartDict[lineId];
            }
            else
                return SelectP3dLineGroupParts(lineId);
        }

        /// <summary>
        /// On the cached path, the result also includes pipe, signal and P3d line groups on the
        /// drawing, because the populate step merges them in. On the direct path, the result adds
        /// P3d line groups to the data-linked objects.
        /// </summary>
        public IdCollection GetDrawingObjectIds(int dwgId)
        {
            if (_useCache)
            {
                if (_dwgIdToObjIdDict == null)
                    PopulateObjDwgIdsDictionaries();

                return !_dwgIdToObjIdDict.ContainsKey(dwgId) ? null : _dwgIdToObjIdDict[dwgId];
            }
            else
                return SelectDrawingObjects(dwgId);
        }

        /// <summary>
        /// Resolves the guid through GetDrawingId, so an unknown or empty guid gives null rather
        /// than an empty collection.
        /// </summary>
        public IdCollection GetDrawingObjectIds(string dwgGuid)
        {
            int dwgId = GetDrawingId(dwgGuid);
            if (dwgId != -1)
                return GetDrawingObjectIds(dwgId);
            else
                return null;
        }

        /// <summary>
        /// The cached path gives null for an object with no drawings. The direct path gives an
        /// empty collection, or null for an ordinary object when PnPDataLinks is missing.
        /// </summary>
        public IdCollection GetObjectDrawingIds(int objectId)
        {
            if (_useCache)
            {
                if (_objIdToDwgIdDict == null)
                    PopulateObjDwgIdsDictionaries();

                return !_objIdToDwgIdDict.ContainsKey(objectId) ? null : _objIdToDwgIdDict[objectId];
            }
            else
                return SelectObjectDrawingIds(objectId);
        }

        /// <summary>
        /// With caching, the result is every key of the object-to-drawing map, so it contains only
        /// objects placed on at least one drawing, plus the groups merged in. Without caching, it
        /// is the distinct data-linked row ids plus every P3d line group row.
        /// </summary>
        public IdCollection GetAllObjectsIds()
        {
            if (_useCache)
            {
                if (_objIdToDwgIdDict == null)
                    PopulateObjDwgIdsDictionaries();

                IdCollection ids = new IdCollection();
                foreach (var pair in _objIdToDwgIdDict)
                    ids.Add(pair.Key);

                return ids;
            }
            else
                return SelectAllObjects();
        }

        /// <summary>
        /// Concatenates the objects of each drawing without removing repeats, so an object on two
        /// of the listed drawings appears twice. Unknown guids add nothing, and a null list gives
        /// null instead of an empty collection.
        /// </summary>
        public IdCollection GetObjectIds(StringCollection dwgGuids)
        {
            if (dwgGuids == null)
                return null;

            var objectIds = new IdCollection();
            foreach (string guid in dwgGuids)
            {
                IdCollection collection = GetDrawingObjectIds(guid);
                if (collection != null && collection.Count > 0)
                    objectIds.AddRange(collection);
            }

            return objectIds;
        }

        /// <summary>
        /// Never returns null. An object with no drawings gives an empty collection, and drawings
        /// whose guid is unknown or empty are left out.
        /// </summary>
        public StringCollection GetObjectDrawingGuids(int objectId)
        {
            StringCollection dwgGuids = new StringCollection();

            var dwgIds = GetObjectDrawingIds(objectId);
            if (dwgIds != null)
            {
                foreach (int dwgId in dwgIds)
                {
                    string dwgGuid = GetDrawingGuid(dwgId);
                    if (!string.IsNullOrEmpty(dwgGuid))
                        dwgGuids.Add(dwgGuid);
                }
            }

            return dwgGuids;
        }

        /// <summary>
        /// An unknown guid answers false before the object's drawings are fetched.
        /// </summary>
        public bool IsObjectInDrawing(int objectId, string drawingGuid)
        {
            var id = GetDrawingId(drawingGuid);
            if (id == -1)
                return false;

            var ids = GetObjectDrawingIds(objectId);
            return ids != null && ids.Contains(id);
        }

        /// <summary>
        /// Returns the name of the table that holds the row. Cached lookups store only non-empty
        /// names, so an id with no table is queried again on every call. On the cached path, an
        /// exception is logged and rethrown by the outer handler; on the direct path, it is logged
        /// and null is returned.
        /// </summary>
        public string GetObjectClassName(int objectId)
        {
            string result = null;

            try
            {
                if (_useCache)
                {
                    if (_objIdToClassNameDict == null)
                        _objIdToClassNameDict = new Dictionary<int, string>();

                    if (_objIdToClassNameDict.TryGetValue(objectId, out result))
                        return result;

                    result = _pnpDb.GetRowTableName(objectId);
                    if (!string.IsNullOrEmpty(result))
                        _objIdToClassNameDict.Add(objectId, result);

                    return result;
                }

                // This inner handler catches the direct-path failure, so the outer catch never
                // sees it and the method falls through to return null.
                try
                {
                    result = _pnpDb.GetRowTableName(objectId);
                    return result;
                }
                catch (Exception e)
                {
                    Log.Error(e.Message, e);
                }

                result = null;
            }
            catch (Exception e)
            {
                Log.Error(e.Message, e);
                throw;
            }

            return result;
        }

        /// <summary>
        /// Gives 0 instead of null when the group is unknown or has no parts. For example, a group
        /// linked to parts 4, 4 and 9 counts 2, because the part map stores each part once.
        /// </summary>
        public int GetP3DLineGroupPartCount(int pipelineId)
        {
            if (_useCache)
            {
                if (_p3dLineGroupToPartDict == null)
                    PopulateP3dLineGroupToPartDictionary();

                return !_p3dLineGroupToPartDict.ContainsKey(pipelineId) ? 0 : _p3dLineGroupToPartDict[pipelineId].Count;
            }
            else
            {
                // On this path GetP3dLineGroupParts queries the relationship directly, and a null
                // result from missing tables is counted as 0.
                IdCollection Ids = GetP3dLineGroupParts(pipelineId);
                if (Ids != null)
                    return Ids.Count;
                else return 0;
            }
        }

        /// <summary>
        /// Keeps the input order and any repeats. Guids that resolve to -1 are skipped, and a null
        /// list returns null.
        /// </summary>
        public IdCollection GetDrawingIds(StringCollection dwgGuids)
        {
            IdCollection idCollection = null;

            if (dwgGuids != null)
            {
                idCollection = [];
                foreach (string guid in dwgGuids)
                {
                    var dwgId = GetDrawingId(guid);
                    if (dwgId != -1)
                        idCollection.Add(dwgId);
                }
            }

            return idCollection;
        }

        /// <summary>
        /// The cached check matches the guid text exactly. The direct check turns any query
        /// exception into false.
        /// </summary>
        public bool IsDrawingValid(string guid)
        {
            if (_useCache)
            {
                if (_dwgGuidToIdDict == null)
                    PopulateDwgIdGuidDictionaries();

                return _dwgGuidToIdDict.ContainsKey(guid);
            }
            else
            {
                try
                {
                    var rowArray = SelectDrawing(guid);
                    return (rowArray != null && rowArray.Length > 0);
                }
                catch (Exception)
                {
                    return false;
                }
            }

        }

        /// <summary>
        /// The number comes from the PnID column. On the cached path, it is null when that column
        /// is absent or the row has no value.
        /// </summary>
        public string GetDrawingNumber(int dwgId)
        {
            if (_useCache)
            {
                if (_dwgIdToNumberDict == null)
                    PopulateDwgIdGuidDictionaries();

                return _dwgIdToNumberDict.ContainsKey(dwgId) ? _dwgIdToNumberDict[dwgId] : null;
            }
            else
                return DatabaseUtils.TryGetObjectPropertyAsString(_pnpDb, dwgId, "PnID");
        }

        /// <summary>
        /// Returns the drawing's relative path resolved against the project folder.
        /// Path.GetFullPath also collapses segments, so a relative path starting with "..\" lands
        /// one folder above the project folder. A drawing with no stored path gives null.
        /// </summary>
        public string GetDrawingName(int dwgId)
        {
            if (_useCache)
            {
                if (_dwgIdToNameDict == null)
                    PopulateDwgIdGuidDictionaries();

                return _dwgIdToNameDict.ContainsKey(dwgId) ? _dwgIdToNameDict[dwgId] : null;
            }
            else
            {
                string path = null;

                if (DatabaseUtils.TryGetObjectPropertyAsString(_pnpDb, dwgId, "PnPRelativePath") is string relativePath)
                    path = Path.GetFullPath(Path.Combine(Project.PlantProject_.ProjectFolderPath, relativePath));

                return path;
            }
        }

        /// <summary>
        /// Builds both object/drawing maps in a fixed order. First come the data links; next, pipe
        /// and signal line groups, which read the lines' entries from the first step and so must
        /// follow it; last, P3d line groups from their own relationship. A failure in the data-link
        /// query is logged, and the later steps still run on whatever was read.
        /// </summary>
        private void PopulateObjDwgIdsDictionaries()
        {
            // Both maps are created before the query, so cached lookups find empty maps rather
            // than null even if the query throws.
            _dwgIdToObjIdDict = [];
            _objIdToDwgIdDict = [];

            try
            {
                PnPQueryDefinition PnpQueryDef = new();
                PnPTableQuerySpecification PnpQuerySpec = new(DBTableNames.PnPDataLinks);
                PnpQueryDef.QuerySpecification = PnpQuerySpec;
                // Only the two id columns are fetched, which is all each link row contributes.
                PnpQueryDef.SelectList = new System.Collections.Specialized.StringCollection
                {
                DBFieldNames.DwgId,
                 DBFieldNames.RowId
                };
                using (PnPDataView PnpView = new(new PnPQuery(_pnpDb, PnpQueryDef)))
                {
                    int nCount = PnpView.Count;
                    for (int nRow = 0; nRow < nCount; nRow++)
                    {
                        PnPRowView PnpRow = (PnPRowView)PnpView[nRow];
                        // A value that is not a boxed int makes this cast throw. The catch below
                        // then ends the loop and keeps the rows read so far.
                        int dwgId = (int)PnpRow[DBFieldNames.DwgId];
                        int objId = (int)PnpRow[DBFieldNames.RowId];

                        // Repeated link rows are not filtered, so the same pair read twice is
                        // stored twice in each map.
                        if (!_dwgIdToObjIdDict.ContainsKey(dwgId))
                            _dwgIdToObjIdDict.Add(dwgId, []);
                        _dwgIdToObjIdDict[dwgId].Add(objId);

                        if (!_objIdToDwgIdDict.ContainsKey(objId))
                            _objIdToDwgIdDict.Add(objId, []);
                        _objIdToDwgIdDict[objId].Add(dwgId);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("[PreparePnPDataView]", e);
            }

            if (_pnpDb.RelationshipTypes.Contains(DBRelationshipTypeNames.PipeLineGroupRelationship))
                PipeLineGroupObjDwgIdsDictionaries();

            if (_pnpDb.RelationshipTypes.Contains(DBRelationshipTypeNames.SignalLineGroupRelationship))
                SignalLineGroupObjDwgIdsDictionaries();

            // Built only when null, so after Refresh it is rebuilt along with the maps it feeds.
            if (_p3dLineGroupToDwgIdDict == null)
                PopulateP3dLineGroupToDwgDictionary();

            if (_p3dLineGroupToDwgIdDict != null)
            {
                // Each P3d line group is written into both directions, listing it under each of
                // its drawings and giving it those drawings as its own.
                foreach (var kvp in _p3dLineGroupToDwgIdDict)
                {
                    int lineGroupId = kvp.Key;
                    IdCollection dwgIds = kvp.Value;

                    foreach (int dwgId in dwgIds)
                    {
                        if (!_dwgIdToObjIdDict.ContainsKey(dwgId))
                            _dwgIdToObjIdDict.Add(dwgId, []);
                        _dwgIdToObjIdDict[dwgId].Add(lineGroupId);
                    }

                    if (!_objIdToDwgIdDict.ContainsKey(lineGroupId))
                        _objIdToDwgIdDict.Add(lineGroupId, []);
                    foreach (int dwgId in dwgIds)
                        _objIdToDwgIdDict[lineGroupId].Add(dwgId);
                }
            }
        }


        private void PipeLineGroupObjDwgIdsDictionaries()
        {
            foreach (PnPRelationship pnpRelationship in _pnpDb.RelationshipTypes[DBRelationshipTypeNames.PipeLineGroupRelationship].Select())
            {
                int pipelineGroupId = pnpRelationship[DBFieldNames.PipeLineGroup];
                int pipelineId = pnpRelationship[DBFieldNames.PipeLine];

                // Leaves dwgIds null for a line with no drawings, so such a line adds nothing. A
                // group whose lines are all undrawn gets no entry at all.
                _objIdToDwgIdDict.TryGetValue(pipelineId, out IdCollection dwgIds);

                if (dwgIds != null && dwgIds.Count > 0)
                {
                    if (!_objIdToDwgIdDict.ContainsKey(pipelineGroupId))
                        _objIdToDwgIdDict.Add(pipelineGroupId, []);

                    foreach (int dwgId in dwgIds)
                    {
                        if (!_objIdToDwgIdDict[pipelineGroupId].Contains(dwgId))
                        {
                            _objIdToDwgIdDict[pipelineGroupId].Add(dwgId);
                            if (!_dwgIdToObjIdDict.ContainsKey(dwgId))
                                _dwgIdToObjIdDict.Add(dwgId, []);
                            _dwgIdToObjIdDict[dwgId].Add(pipelineGroupId);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does the same as the pipe line group step, but for signal lines. It first checks that
        /// the relationship table exists in the database engine and leaves the maps unchanged when
        /// it does not.
        /// </summary>
        private void SignalLineGroupObjDwgIdsDictionaries()
        {
            PnPRelationshipType rType = _pnpDb.RelationshipTypes[DBRelationshipTypeNames.SignalLineGroupRelationship];
            var tableExists = _pnpDb.DBEngine.TableExists(DBRelationshipTypeNames.SignalLineGroupRelationship);
            if (!tableExists)
            {
                return;
            }
            foreach (PnPRelationship pnpRelationship in rType.Select())
            {
                int signalLineGroupId = pnpRelationship[DBFieldNames.SignalLineGroup];
                int signalLineId = pnpRelationship[DBFieldNames.SignalLine];

                IdCollection dwgIds = null;

                if (_objIdToDwgIdDict.ContainsKey(signalLineId))
                    dwgIds = _objIdToDwgIdDict[signalLineId];

                if (dwgIds != null && dwgIds.Count > 0)
                {
                    if (!_objIdToDwgIdDict.ContainsKey(signalLineGroupId))
                        _objIdToDwgIdDict.Add(signalLineGroupId, []);

                    foreach (int dwgId in dwgIds)
                    {
                        if (!_objIdToDwgIdDict[signalLineGroupId].Contains(dwgId))
                        {
                            _objIdToDwgIdDict[signalLineGroupId].Add(dwgId);
                            if (!_dwgIdToObjIdDict.ContainsKey(dwgId))
                                _dwgIdToObjIdDict.Add(dwgId, []);
                            _dwgIdToObjIdDict[dwgId].Add(signalLineGroupId);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// All five maps are created before any early return, so a database without PnPDrawings or
        /// its guid column yields empty maps rather than null. When two rows share a guid, the
        /// later row's id replaces the earlier one.
        /// </summary>
        private void PopulateDwgIdGuidDictionaries()
        {
            _dwgGuidToIdDict = [];
            _dwgIdToGuidDict = [];
            _dwgIdToNumberDict = [];
            _dwgIdToNameDict = [];
            _dwgGuidToStoredGuidDict = [];

            if (!_pnpDb.Tables.Contains(DBTableNames.PnPDrawings))
                return;

            PnPTable dwgPnPTable = _pnpDb.Tables[DBTableNames.PnPDrawings];
            if (dwgPnPTable == null || !dwgPnPTable.AllColumns.Contains(DBFieldNames.PnPDrawingGuid))
                return;

            // Checked once for the whole table. When the column is absent, every drawing's number
            // is stored as null.
            var hasPnIdField = dwgPnPTable.AllColumns.Contains(DBFieldNames.PnID);

            foreach (var pnpRow in dwgPnPTable.Select())
            {
                string guid = null;

                var guidObj = pnpRow[DBFieldNames.PnPDrawingGuid];
                if (guidObj != null)
                    guid = guidObj.ToString();

                // Rows without a guid are left out of the guid and path maps, but they still get
                // an entry in the number map below.
                if (!string.IsNullOrEmpty(guid))
                {
                    if (!_dwgGuidToIdDict.ContainsKey(guid))
                        _dwgGuidToIdDict.Add(guid, pnpRow.RowId);
                    else
                        _dwgGuidToIdDict[guid] = pnpRow.RowId;

                    if (!_dwgIdToGuidDict.ContainsKey(pnpRow.RowId))
                        _dwgIdToGuidDict.Add(pnpRow.RowId, guid);
                    else
                        _dwgIdToGuidDict[pnpRow.RowId] = guid;

                    // Guids that do not parse are still kept in the exact-text maps, but they
                    // cannot be found through GetStoredDrawingGuid.
                    if (Guid.TryParse(guid, out Guid normalizedGuid))
                        _dwgGuidToStoredGuidDict[normalizedGuid] = guid;

                    string dwgPath = null;
                    object pnpRelativePathObj = pnpRow[DBFieldNames.PnPRelativePath];
                    if (pnpRelativePathObj != null)
                    {
                        string relativePath = pnpRelativePathObj.ToString();
                        dwgPath = Path.GetFullPath(Path.Combine(Project.PlantProject_.ProjectFolderPath, relativePath));
                    }

                    if (!_dwgIdToNameDict.ContainsKey(pnpRow.RowId))
                        _dwgIdToNameDict.Add(pnpRow.RowId, dwgPath);
                    else
                        _dwgIdToNameDict[pnpRow.RowId] = dwgPath;
                }

                string dwgNumber = null;
                if (hasPnIdField)
                {
                    object pnIdObj = pnpRow[DBFieldNames.PnID];
                    if (pnIdObj != null)
                        dwgNumber = pnIdObj.ToString();
                }

                if (!_dwgIdToNumberDict.ContainsKey(pnpRow.RowId))
                    _dwgIdToNumberDict.Add(pnpRow.RowId, dwgNumber);
                else
                    _dwgIdToNumberDict[pnpRow.RowId] = dwgNumber;
            }
        }

        /// <summary>
        /// When the tables or the relationship type are missing, the map stays empty, so cached
        /// part lookups return null and counts return 0. A part linked twice to one group is stored
        /// once.
        /// </summary>
        private void PopulateP3dLineGroupToPartDictionary()
        {
            _p3dLineGroupToPartDict = [];
            if (!_pnpDb.Tables.Contains("EngineeringItems") || !_pnpDb.Tables.Contains("P3dLineGroup"))
                return;

            if (!_pnpDb.RelationshipTypes.Contains("P3dLineGroupPartRelationship"))
                return;

            PnPRelationshipType relType = _pnpDb.RelationshipTypes["P3dLineGroupPartRelationship"];
            foreach (PnPRelationship rel in relType.Select())
            {
                int lineGroupId = (int)rel["LineGroup"];
                int partId = (int)rel["Part"];

                if (!_p3dLineGroupToPartDict.ContainsKey(lineGroupId))
                    _p3dLineGroupToPartDict.Add(lineGroupId, []);
                if (!_p3dLineGroupToPartDict[lineGroupId].Contains(partId))
                    _p3dLineGroupToPartDict[lineGroupId].Add(partId);
            }
        }

        /// <summary>
        /// Follows the same pattern as the part map, but maps each P3d line group to its drawings,
        /// again without duplicates.
        /// </summary>
        private void PopulateP3dLineGroupToDwgDictionary()
        {
            _p3dLineGroupToDwgIdDict = [];
            if (!_pnpDb.Tables.Contains("EngineeringItems") || !_pnpDb.Tables.Contains("P3dLineGroup"))
                return;

            if (!_pnpDb.RelationshipTypes.Contains("P3dDrawingLineGroupRelationship"))
                return;

            PnPRelationshipType relType = _pnpDb.RelationshipTypes["P3dDrawingLineGroupRelationship"];
            foreach (PnPRelationship rel in relType.Select())
            {
                int lineGroupId = (int)rel["LineGroup"];
                int dwgId = (int)rel["Drawing"];

                if (!_p3dLineGroupToDwgIdDict.ContainsKey(lineGroupId))
                    _p3dLineGroupToDwgIdDict.Add(lineGroupId, []);
                if (!_p3dLineGroupToDwgIdDict[lineGroupId].Contains(dwgId))
                    _p3dLineGroupToDwgIdDict[lineGroupId].Add(dwgId);
            }
        }

        /// <summary>
        /// Direct-path counterpart of the cached drawing lookup. It filters data links by drawing
        /// id, then scans every P3d drawing relationship row to add line groups on that drawing. It
        /// returns null when PnPDataLinks is missing, even if such line groups exist.
        /// </summary>
        private IdCollection SelectDrawingObjects(int dwgId)
        {
            if (!_pnpDb.Tables.Contains("PnPDataLinks"))
                return null;

            IdCollection dwgObjectsIds = [];

            // Builds a filter such as the DwgId field equal to 7. The id is an int, so no quoting
            // is needed.
            var queryString = $"{DBFieldNames.DwgId}={dwgId}";
            foreach (PnPRow pnpRow in _pnpDb.Tables["PnPDataLinks"].Select(queryString))
            {
                int objId = (int)pnpRow["RowId"];
                dwgObjectsIds.Add(objId);
            }

            if (_pnpDb.RelationshipTypes.Contains("P3dDrawingLineGroupRelationship"))
            {
                PnPRelationshipType relationshipType = _pnpDb.RelationshipTypes["P3dDrawingLineGroupRelationship"];

                foreach (PnPRelationship rel in relationshipType.Select())
                {
                    int lineGroupId = (int)rel["LineGroup"];
                    int drawingId = (int)rel["Drawing"];

                    if (drawingId == dwgId && !dwgObjectsIds.Contains(lineGroupId))
                        dwgObjectsIds.Add(lineGroupId);
                }
            }
            return dwgObjectsIds;
        }

        /// <summary>
        /// Direct-path counterpart of the cached object lookup. It picks a strategy from the table
        /// the row belongs to, and the kinds are tested in order: pipe line group, then signal line
        /// group, then P3d line group. A missing row gives an empty collection.
        /// </summary>
        private IdCollection SelectObjectDrawingIds(int objectId)
        {
            IdCollection dwgIds = [];

            PnPRow pnpRow = null;

            bool isPipeLineGroup = false;
            bool isSignalLineGroup = false;
            bool isP3dLineGroup = false;

            // Any exception while reading the row leaves all three flags false, so the object is
            // then treated as an ordinary data-linked object.
            try
            {
                pnpRow = _pnpDb.GetRow(objectId);
                if (pnpRow == null)
                    return dwgIds;

                if (pnpRow.Table.IsKindOf(DBTableNames.PipeLineGroup))
                    isPipeLineGroup = true;
                else
                    if (pnpRow.Table.IsKindOf(DBTableNames.SignalLineGroup))
                    isSignalLineGroup = true;
                else if (pnpRow.Table.IsKindOf(DBTableNames.P3dLineGroup))
                    isP3dLineGroup = true;
            }
            catch (Exception)
            { }

            if (isP3dLineGroup)
            {
                // Na 3D línii není datalinček, musí se hledat přes relace mezi výkresem a línií
                if (!_pnpDb.RelationshipTypes.Contains("P3dDrawingLineGroupRelationship"))
                    return dwgIds;

                var relationshipType = _pnpDb.RelationshipTypes["P3dDrawingLineGroupRelationship"];
                foreach (PnPRelationship pnpRelationship in relationshipType.Select())
                {
                    int relLineGroupId = (int)pnpRelationship["LineGroup"];
                    int relDwgId = (int)pnpRelationship["Drawing"];

                    if (relLineGroupId == objectId && !dwgIds.Contains(relDwgId))
                        dwgIds.Add(relDwgId);
                }
            }
            else
            if (isPipeLineGroup)
            {
                // Only relationships of the pipe line group type are followed. Each member pipe
                // line is resolved through GetObjectDrawingIds, which on this path comes back here
                // for the line itself.
                var relationships = _pnpDb.SelectRowRelationships(objectId);
                if (relationships == null)
                    return dwgIds;

                foreach (var pnpRelationship in relationships)
                {
                    if (pnpRelationship.RelationshipType.Name == DBRelationshipTypeNames.PipeLineGroupRelationship)
                    {
                        int pipelineId = pnpRelationship.PropertyValues.Relationship[DBFieldNames.PipeLine];
                        var pipeDwgIds = GetObjectDrawingIds(pipelineId);
                        if (pipeDwgIds != null && pipeDwgIds.Count > 0)
                        {
                            foreach (int pipeDwgId in pipeDwgIds)
                            {
                                if (!dwgIds.Contains(pipeDwgId))
                                    dwgIds.Add(pipeDwgId);
                            }
                        }
                    }
                }
            }
            else
            if (isSignalLineGroup)
            {
                // Mirrors the pipe line group branch, following only signal line group
                // relationships to their signal lines' drawings.
                var relationships = _pnpDb.SelectRowRelationships(objectId);
                if (relationships == null)
                    return dwgIds;

                foreach (var pnpRelationship in relationships)
                {
                    if (pnpRelationship.RelationshipType.Name == DBRelationshipTypeNames.SignalLineGroupRelationship)
                    {
                        int signalLineId = pnpRelationship.PropertyValues.Relationship[DBFieldNames.SignalLine];
                        var signalLineDwgIds = GetObjectDrawingIds(signalLineId);
                        if (signalLineDwgIds != null && signalLineDwgIds.Count > 0)
                        {
                            foreach (int signalLineDwgId in signalLineDwgIds)
                            {
                                if (!dwgIds.Contains(signalLineDwgId))
                                    dwgIds.Add(signalLineDwgId);
                            }
                        }
                    }
                }
            }
            else
            // prevod objektu na dwgid
            {
                // Unlike the other branches, this one gives null instead of an empty collection
                // when the data-link table is missing.
                if (!_pnpDb.Tables.Contains("PnPDataLinks"))
                    return null;

                var queryString = $"{DBFieldNames.RowId}={objectId}";
                foreach (PnPRow pnpRow1 in _pnpDb.Tables["PnPDataLinks"].Select(queryString))
                {
                    int dwgId = (int)pnpRow1[DBFieldNames.DwgId];
                    if (!dwgIds.Contains(dwgId))
                        dwgIds.Add(dwgId);
                }
            }

            return dwgIds;
        }

        /// <summary>
        /// Data-linked ids are collected once each. P3d line group ids are then appended without a
        /// check, since they are not expected among the data-linked rows. A missing PnPDataLinks
        /// table gives null, even if P3d line groups exist.
        /// </summary>
        private IdCollection SelectAllObjects()
        {
            if (!_pnpDb.Tables.Contains("PnPDataLinks"))
                return null;

            IdCollection objectIds = [];

            foreach (PnPRow pnpRow in _pnpDb.Tables["PnPDataLinks"].Select())
            {
                int objId = (int)pnpRow["RowId"];
                if (!objectIds.Contains(objId))
                    objectIds.Add(objId);
            }

            if (_pnpDb.Tables.Contains("P3dLineGroup"))
            {
                foreach (PnPRow row in _pnpDb.Tables["P3dLineGroup"].Select())
                    objectIds.Add(row.RowId);
            }

            return objectIds;
        }

        /// <summary>
        /// Scans every part relationship row on each call. It returns null when the tables or the
        /// relationship type are missing, and an empty collection when the group simply has no
        /// parts.
        /// </summary>
        private IdCollection SelectP3dLineGroupParts(int lineGroupId)
        {
            if (!_pnpDb.Tables.Contains("EngineeringItems") || !_pnpDb.Tables.Contains("P3dLineGroup"))
                return null;

            if (!_pnpDb.RelationshipTypes.Contains("P3dLineGroupPartRelationship"))
                return null;

            IdCollection ids = [];
            PnPRelationshipType relType = _pnpDb.RelationshipTypes["P3dLineGroupPartRelationship"];
            foreach (PnPRelationship rel in relType.Select())
            {
                if ((int)rel["LineGroup"] == lineGroupId)
                {
                    int partId = (int)rel["Part"];
                    if (!ids.Contains(partId))
                        ids.Add(partId);
                }
            }
            return ids;
        }

        /// <summary>
        /// Returns the data-link rows of one object. It gives null when the table is missing, and
        /// an empty array when the object has no links.
        /// </summary>
        private PnPRow[] SelectPnPDataLinks(int rowId)
        {
            if (!_pnpDb.Tables.Contains("PnPDataLinks"))
                return null;
            var queryString = $"{DBFieldNames.RowId}={rowId}";
            PnPRow[] rowArray = _pnpDb.Tables["PnPDataLinks"].Select(queryString);

            return rowArray;
        }

        /// <summary>
        /// Single quotes in the guid are doubled so the value stays inside the quoted literal; for
        /// example, a'b becomes 'a''b'. It returns null when PnPDrawings is missing, and otherwise
        /// whatever rows match, possibly none.
        /// </summary>
        public PnPRow[] SelectDrawing(string dwgGuid)
        {
            if (!_pnpDb.Tables.Contains("PnPDrawings"))
                return null;

            var queryString = DBFieldNames.PnPDrawingGuid + "='" + dwgGuid?.Replace("'", "''") + "'";
            PnPRow[] rowArray = _pnpDb.Tables["PnPDrawings"].Select(queryString);

            return rowArray;
        }
    }
}
