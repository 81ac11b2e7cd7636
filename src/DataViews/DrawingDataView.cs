/*
 * Presents the plant objects found on a chosen set of drawings as a tree of class nodes. The tree
 * is rooted at the base table and branches into derived tables that hold at least one matching
 * object. The drawing GUIDs given at construction drive two things: an or-filter joined into each
 * table query, and drawing id lookups in each database that keep only objects related to those
 * drawings. GetChildNodes and RefreshChildNodes build children from GetValidDerivedTables and
 * GetRowIdsInternal, which gathers ordinary objects, ACP database objects and pending add tasks.
 * PrepareDataTable turns a node into a table through PreparePnPDataView and then rebuilds the
 * drawing number column.
 */
using FenroNor.AcPlant.ACP;
using FenroNor.AcPlant.Database;
using FenroNor.AcPlantCommon;
using FenroNor.AcPlantCommon.ACP;
using FenroNor.AcPlantCommon.Enums;
using FenroNor.PlantToolLogger;
using FenroNor.PlantToolResources.Resources;
using FenroNor.PlantToolsCommon;
using Autodesk.ProcessPower.DataObjects;
using log4net;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;

namespace FenroNor.AcPlant.DataViews
{
    /// <summary>
    /// Hierarchical view limited to the given drawings; the root node is created once and reused,
    /// and every other node is a ClassNodeView named after its table.
    /// </summary>
    public class DrawingDataView : HierarchicalDataView
    {
        #region Private Member Variables
        /// <summary>
        /// Drawing GUIDs the view is limited to; every row id lookup reads them, and they are
        /// passed on when data tables and drawing number columns are built.
        /// </summary>
        readonly StringCollection _dwgGuids = new StringCollection();
        /// <summary>
        /// Query filter built once in the constructor; for example, GUIDs A and B give
        /// PnPDrawingGuid='A' or PnPDrawingGuid='B', and each single quote inside a GUID is doubled
        /// so it stays inside its literal.
        /// </summary>
        readonly string _drawingFilter = string.Empty;
        /// <summary>
        /// Root node cached by GetRootNode and disposed together with the view.
        /// </summary>
        ClassNodeView _rootClass;
        #endregion Private Member Variables
        #region Private Properties
        static ILog Log { get { return LogHelper.Log(); } }
        #endregion Private Properties
        #region Constructor
        /// <summary>
        /// The shorter overloads pass a null object id list and, where these are missing, no row
        /// merging and a null delimiter, ending in one of the two constructors that build the
        /// drawing filter.
        /// </summary>
        public DrawingDataView(IDatabase database, bool readOnlyMode, StringCollection dwgGuids, DataViewObjectType dataViewObjectType, INPOUtils npoxUtils) : 
            this(database, readOnlyMode, dwgGuids, null, dataViewObjectType, npoxUtils)
        {
        }

        public DrawingDataView(IDatabase database, bool readOnlyMode, StringCollection dwgGuids, DataViewObjectType dataViewObjectType,
            bool mergePipeAndSignalLineGroupRows, string drawingNumberDelimiter, INPOUtils npoxUtils) :
            this(database, readOnlyMode, dwgGuids, null, dataViewObjectType, mergePipeAndSignalLineGroupRows, drawingNumberDelimiter, npoxUtils)
        {
        }

        public DrawingDataView(IDatabase database, bool readOnlyMode, StringCollection dwgGuids, List<PlantObjectId> filteredObjectIds,
            DataViewObjectType dataViewObjectType, INPOUtils npoxUtils) : 
            this(database, readOnlyMode, dwgGuids, filteredObjectIds, dataViewObjectType, false, null, npoxUtils)
        {
        }

        public DrawingDataView(IDatabase database, bool readOnlyMode, StringCollection dwgGuids, List<PlantObjectId> filteredObjectIds,
            DataViewObjectType dataViewObjectType, bool mergePipeAndSignalLineGroupRows, string drawingNumberDelimiter, INPOUtils npoxUtils) :
            base(database, readOnlyMode, filteredObjectIds, dataViewObjectType, mergePipeAndSignalLineGroupRows, drawingNumberDelimiter, npoxUtils)
        {
            // A null GUID collection is rejected before the filter loop walks it.
            _dwgGuids = dwgGuids ?? throw new ArgumentNullException(nameof(dwgGuids));
            bool first = true;
            foreach (string drawing in _dwgGuids)
            {
                // Every GUID after the first is preceded by or, so three GUIDs give three terms
                // joined by two separators.
                if (first == false)
                    _drawingFilter += " or ";
                else
                    first = false;
                _drawingFilter += "PnPDrawingGuid='" + drawing?.Replace("'", "''") + "'";
            }
        }

        public DrawingDataView(IDatabase database, bool readOnlyMode, StringCollection dwgGuids, DataViewObjectType dataViewObjectType,
            bool mergePipeAndSignalLineGroupRows, string drawingNumberDelimiter, bool mergeSymbolRows, string symbolDrawingNumberDelimiter, INPOUtils npoxUtils) :
            this(database, readOnlyMode, dwgGuids, null, dataViewObjectType, mergePipeAndSignalLineGroupRows, drawingNumberDelimiter, mergeSymbolRows, symbolDrawingNumberDelimiter, npoxUtils)
        {
        }

        public DrawingDataView(IDatabase database, bool readOnlyMode, StringCollection dwgGuids, List<PlantObjectId> filteredObjectIds,
            DataViewObjectType dataViewObjectType, bool mergePipeAndSignalLineGroupRows, string drawingNumberDelimiter, bool mergeSymbolRows, string symbolDrawingNumberDelimiter, INPOUtils npoxUtils) :
            base(database, readOnlyMode, filteredObjectIds, dataViewObjectType, mergePipeAndSignalLineGroupRows, drawingNumberDelimiter, mergeSymbolRows, symbolDrawingNumberDelimiter, npoxUtils)
        {
            // Same filter building as the other full constructor; the only difference is the
            // symbol merge settings handed to the base.
            _dwgGuids = dwgGuids ?? throw new ArgumentNullException(nameof(dwgGuids));
            bool first = true;
            foreach (string drawing in _dwgGuids)
            {
                if (first == false)
                    _drawingFilter += " or ";
                else
                    first = false;
                _drawingFilter += "PnPDrawingGuid='" + drawing?.Replace("'", "''") + "'";
            }
        }
        #endregion Constructor
        /// <summary>
        /// Builds the root node from the PnPBase table on the first call and returns the same
        /// instance afterwards; throws an AcPlantException with a database error type when the
        /// project has no such table.
        /// </summary>
        public override NodeView GetRootNode()
        {
            if (_rootClass != null)
                return _rootClass;

            PnPDatabase pnpDatabase = Database.PnPDatabase;
            if (pnpDatabase.Tables.Contains(PnPDatabase.PnPBase))
            {
                PnPTable baseTable = pnpDatabase.Tables[PnPDatabase.PnPBase];
                _rootClass = new ClassNodeView(this, null, null, baseTable.Name);
            }
            else
            {
                string message = PlantToolsResources.BaseTableNotFound;
                throw new AcPlantException(ErrorType.Database, message);
            }
            return _rootClass;
        }

        /// <summary>
        /// Lists one child node for each valid derived table of the node's table that yields at
        /// least one row id for these drawings, so tables with none never appear as empty branches.
        /// An unknown table name returns an empty collection instead of failing.
        /// </summary>
        public override NodeViewCollection GetChildNodes(NodeView nodeView)
        {
            if (nodeView == null)
                throw new ArgumentNullException(nameof(nodeView));

            if (nodeView is not ClassNodeView classNode)
                throw new ArgumentException(PlantToolsResources.Msg_InvalidArgument, nameof(nodeView));

            NodeViewCollection childNodes = new NodeViewCollection();

            PnPDatabase pnpDatabase = Database.PnPDatabase;
            if (!pnpDatabase.Tables.Contains(classNode.TableName))
                return childNodes;

            PnPTable pnpTable = pnpDatabase.Tables[classNode.TableName];
            foreach (PnPTable derivedTable in GetValidDerivedTables(pnpTable))
            {
                List<PlantObjectId> rowIds = GetRowIdsInternal(derivedTable.Name);
                if (rowIds.Count > 0)
                {
                    ClassNodeView derivedClassNode = new ClassNodeView(this, classNode, derivedTable.Name, rowIds);
                    childNodes.Add(derivedClassNode);
                }
            }
            return childNodes;
        }

        /// <summary>
        /// Builds the grid table for a class node, or returns null when its table no longer exists.
        /// PipeLineGroup and SignalLineGroup use the line group merge switch and delimiter; every
        /// other table uses the symbol settings.
        /// </summary>
        public override PelberaDataTable PrepareDataTable(NodeView nodeView)
        {
            if (nodeView == null)
                throw new ArgumentNullException(nameof(nodeView));

            if (nodeView is not ClassNodeView classNode)
                throw new ArgumentException(PlantToolsResources.Msg_InvalidArgument, nameof(nodeView));

            PnPDatabase pnpDatabase = Database.PnPDatabase;
            if (!pnpDatabase.Tables.Contains(classNode.TableName))
                return null;

            PelberaDataTable dataTable = null;

            // Object kinds the data view is queried for, taken from the view's include switches.
            List<PlantObjectType> plantObjectTypes = new List<PlantObjectType>();
            if (IncludePOs) plantObjectTypes.Add(PlantObjectType.Po);
            if (IncludeNGNPOs) plantObjectTypes.Add(PlantObjectType.NgnPo);
            if (IncludeGNPOs) plantObjectTypes.Add(PlantObjectType.GnPo);

            PnPTable table = pnpDatabase.Tables[classNode.TableName];
            bool isLineGroupTable = (table.Name == "PipeLineGroup" || table.Name == "SignalLineGroup");
            bool mergeRows = (isLineGroupTable ? MergePipeAndSignalLineGroupRows : MergeSymbolRows);
            string delimiter = (isLineGroupTable ? DataView.DrawingNumberDelimiter : DataView.SymbolDrawingNumberDelimiter);

            // The PnP data view is disposed as soon as GetDataTable has returned.
            using (PnPDataView dataView = PreparePnPDataView(table, plantObjectTypes.ToArray()))
            {
                dataTable = GetDataTable(dataView, table.Name, false, null, plantObjectTypes, mergeRows, delimiter, _dwgGuids);
            }

            if (dataTable != null)
            {
                // Any drawing number column already in the result is dropped and built again from
                // this view's GUIDs; AddDrawingNumberColumn receives the inverse of the merge flag
                // together with the chosen delimiter.
                string dwgNumColName = DataView.DwgNumberColumnName;
                if (!string.IsNullOrEmpty(dwgNumColName) && dataTable.Columns.Contains(dwgNumColName))
                    dataTable.Columns.Remove(dwgNumColName);
                AddDrawingNumberColumn(dataTable, _dwgGuids, !mergeRows, delimiter);
            }
            return dataTable;
        }

        /// <summary>
        /// Returns the row ids of the node's table through the same drawing-limited lookup that
        /// child building uses, or null when the table no longer exists.
        /// </summary>
        public override List<PlantObjectId> GetNodeRowIds(NodeView nodeView)
        {
            if (nodeView == null)
                throw new ArgumentNullException(nameof(nodeView));

            if (nodeView is not ClassNodeView classNode)
                throw new ArgumentException(PlantToolsResources.Msg_InvalidArgument, nameof(nodeView));

            PnPDatabase pnpDatabase = Database.PnPDatabase;
            if (!pnpDatabase.Tables.Contains(classNode.TableName))
                return null;

            PnPTable table = pnpDatabase.Tables[classNode.TableName];
            return GetRowIdsInternal(table.Name);
        }

        /// <summary>
        /// Updates an existing child list in place. It adds nodes for derived tables that now have
        /// rows, keeps the nodes of tables that still have rows, and removes and disposes all
        /// others. When the parent table itself is gone, all children are cleared and disposed.
        /// </summary>
        public override void RefreshChildNodes(NodeView nodeView, NodeViewCollection childNodes)
        {
            if (nodeView == null)
                throw new ArgumentNullException(nameof(nodeView));

            if (nodeView is not ClassNodeView classNode)
                throw new ArgumentException(PlantToolsResources.Msg_InvalidArgument, nameof(nodeView));

            PnPDatabase pnpDatabase = Database.PnPDatabase;
            if (!pnpDatabase.Tables.Contains(classNode.TableName))
            {
                DataView.ClearAndDisposeNodes(childNodes);
                return;
            }

            PnPTable parentTable = pnpDatabase.Tables[classNode.TableName];
            // Names of derived tables that still have rows; only the keys are used, and the values
            // stay null.
            Dictionary<string, string> derivedTableNames = new Dictionary<string, string>();
            foreach (PnPTable derivedTable in GetValidDerivedTables(parentTable))
            {
                List<PlantObjectId> rowIds = GetRowIdsInternal(derivedTable.Name);
                bool isLineGroupTable = (derivedTable.Name == "PipeLineGroup" || derivedTable.Name == "SignalLineGroup");

                if (rowIds.Count == 0 && !isLineGroupTable)
                    continue;

                if (rowIds.Count > 0)
                {
                    derivedTableNames.Add(derivedTable.Name, null);
                    // An existing node for the table is kept as it is rather than rebuilt.
                    if (!childNodes.Contains(derivedTable.Name))
                    {
                        ClassNodeView derivedClassNode = new ClassNodeView(this, classNode, derivedTable.Name, rowIds);
                        childNodes.Add(derivedClassNode);
                    }
                }
            }

            // The index steps back after each removal so the element that moves into the freed
            // slot is checked too; for example, removing at 2 of 5 leaves the next candidate at 2.
            for (int i = 0; i < childNodes.Count; i++)
            {
                NodeView childNode = childNodes[i];
                if (!derivedTableNames.ContainsKey(childNode.Name))
                {
                    childNodes.RemoveAt(i--);
                    childNode.Dispose();
                }
            }
        }

        public override void Dispose()
        {
            _rootClass?.Dispose();
        }

        /// <summary>
        /// Collects the derived tables of a table that exist in the project database and are not
        /// system tables. Below the principal base table, names starting with PnP, in any case, are
        /// skipped. Returns an empty list when the table has no derived tables.
        /// </summary>
        private ICollection<PnPTable> GetValidDerivedTables(PnPTable baseTable)
        {
            List<PnPTable> derivedTables = new List<PnPTable>();

            if (!baseTable.HasDerivedTables)
                return derivedTables;

            foreach (string name in baseTable.DerivedTables)
            {
                if (baseTable.IsPrincipalBase && name.StartsWith("PnP", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (Database.PnPDatabase.Tables.Contains(name))
                {
                    PnPTable derivedTable = Database.PnPDatabase.Tables[name];
                    if (!PlantDatabase.IsSystemTable(derivedTable))
                        derivedTables.Add(derivedTable);
                }
            }
            return derivedTables;
        }

        /// <summary>
        /// Gathers the ids of objects of one class that relate to at least one of the view's
        /// drawings. It reads three sources in turn: plant objects in the project database, NgnPo
        /// and GnPo objects in the ACP database, and objects of pending add tasks from NPOxUtils.
        /// Each source is read only when the include switches allow it.
        /// </summary>
        private List<PlantObjectId> GetRowIdsInternal(string primaryClassName)
        {
            List<PlantObjectId> plantObjIds = new List<PlantObjectId>();

            PnPDatabase pnpDatabase = Database.PnPDatabase;

            // get PO row ids
            if (IncludePOs && pnpDatabase.Tables.Contains(primaryClassName))
            {
                PnPTable pnpTable = pnpDatabase.Tables[primaryClassName];
                if (pnpTable != null && pnpTable.HasRows)
                {
                    // Drawing GUIDs are turned into this database's drawing ids; a GUID with no
                    // drawing there gives -1 and is dropped.
                    List<int> viewDwgIds = new List<int>();
                    foreach (string dwgGuid in _dwgGuids)
                    {
                        int dwgId = Database.RelationsManager.GetDrawingId(dwgGuid);
                        if (dwgId != -1) viewDwgIds.Add(dwgId);
                    }
                    PnPRowIdArray pnpIds = pnpTable.SelectIds(null, null);

                    if (pnpIds != null)
                    {
                        // Filter row ids with drawing ids
                        foreach (int pnpId in pnpIds)
                        {
                            // Objects rejected by the base filter are skipped.
                            if (!IsObjectIdFiltered(pnpId))
                                continue;
                            if (Database.ACPDatabaseInternal?.GetObjectType(pnpId) is PlantObjectType.NgnPo or PlantObjectType.GnPo)
                                continue; // the ACP database lives in the part's database: its NPOs are taken below

                            IdCollection objDwgIds = Database.RelationsManager.GetObjectDrawingIds(pnpId);
                            // An object is kept when any of its drawing ids is among the view's:
                            // view ids {3, 7} and object ids {7, 9} share 7, so it is added as a
                            // Po.
                            if (objDwgIds != null && viewDwgIds.Any(dwgId => objDwgIds.Contains(dwgId)))
                                plantObjIds.Add(new PlantObjectId(pnpId, PlantObjectType.Po));
                        }
                    }
                }
            }

            // get NPO row ids
            ACPDatabase acpDatabase = Database.ACPDatabaseInternal;
            // With no ACP database, or with NPOs excluded, only the Po ids gathered above are
            // returned.
            if (acpDatabase == null)
                return plantObjIds;
            if (!IncludeNPOs)
                return plantObjIds;

            // Pending tasks for the class keep the lookup going even when the ACP database has no
            // table or no rows for it.
            bool hasTaskInNPOx = NPOxUtils?.HasObjectsOfType(acpDatabase, primaryClassName) ?? false;
            if (!acpDatabase.PnPDatabase.Tables.Contains(primaryClassName) && !hasTaskInNPOx)
                return plantObjIds;

            PnPTable npoPnPTable = acpDatabase.PnPDatabase.Tables[primaryClassName];
            if (npoPnPTable?.HasRows != true && !hasTaskInNPOx)
                return plantObjIds;

            // Drawing ids are resolved again in the ACP database, because its ids are looked up
            // apart from the project database's.
            List<int> dwgIds = new List<int>();
            foreach (string dwgGuid in _dwgGuids)
            {
                int dwgId = acpDatabase.RelationsManager.GetDrawingId(dwgGuid);
                if (dwgId != -1) dwgIds.Add(dwgId);
            }

            PnPRowIdArray ids = npoPnPTable?.SelectIds(null, null);
            if (ids != null)
            {
                foreach (int pnpId in ids)
                {
                    PlantObjectType plantObjType = acpDatabase.GetObjectType(pnpId);
                    // Only NgnPo and GnPo objects whose switch is on are considered; an object
                    // with a pending remove task for its GUID is skipped before the filter and
                    // drawing checks.
                    if ((IncludeNGNPOs && plantObjType == PlantObjectType.NgnPo) ||
                        (IncludeGNPOs && plantObjType == PlantObjectType.GnPo))
                    {
                        string className = acpDatabase.GetObjectClassName(pnpId);
                        string petGuid = acpDatabase.GetPetGuidFromPnId(pnpId, plantObjType);

                        if (NPOxUtils?.HasRemoveTask(petGuid) ?? false)
                            continue;

                        PlantObjectId plantObjectId = new PlantObjectId(pnpId, petGuid, plantObjType, className);
                        if (!IsObjectIdFiltered(pnpId)) continue;
                        IdCollection objectDwgIds = acpDatabase.RelationsManager.GetObjectDrawingIds(pnpId);
                        if (objectDwgIds != null && dwgIds.Any(dwgId => objectDwgIds.Contains(dwgId)))
                            plantObjIds.Add(plantObjectId);
                    }
                }
            }

            // Query tasks
            if (hasTaskInNPOx)
            {
                // The kinds passed to the task query always include Po and add NgnPo and GnPo only
                // when their switches are on; for example, Po | GnPo when only GnPo objects are
                // included.
                DataViewObjectType dataViewObjTypeToCompare = DataViewObjectType.Po;
                if (IncludeNGNPOs) dataViewObjTypeToCompare |= DataViewObjectType.NgnPo;
                if (IncludeGNPOs) dataViewObjTypeToCompare |= DataViewObjectType.GnPo;
                List<NPOTransferClass> npxRowIds = NPOxUtils?.GetRelatedTaskObjectIds(NPOTaskAction.Add, acpDatabase,
                    primaryClassName, _dwgGuids, _filteredObjectIds, dataViewObjTypeToCompare);
            
                if (npxRowIds != null)
                {
                    // Task objects are appended after the database ids without a drawing check
                    // here; GetRelatedTaskObjectIds receives the GUIDs and the filtered ids for
                    // that selection.
                    foreach (NPOTransferClass npoRowId in npxRowIds)
                        plantObjIds.Add(npoRowId.PlantObjectId);
                }
            }

            return plantObjIds;
        }

        /// <summary>
        /// Builds a PnP data view over the table joined with drawings through the GUID filter,
        /// using special joins for the three line group tables. Any failure, including a null
        /// table, is logged and rethrown as an AcPlantException that keeps the original as its
        /// inner exception.
        /// </summary>
        private PnPDataView PreparePnPDataView(PnPTable table, params PlantObjectType[] plantObjectTypes)
        {
            PnPDataView dataView = null;
            try
            {
                if (table == null)
                    throw new ArgumentNullException(nameof(table));
                
                PnPTableQuerySpecification tableQsPrimary = new PnPTableQuerySpecification(table.Name);
                PnPQuerySpecification tableQsJoined;
                if (table.Name == "PipeLineGroup")
                {
                    tableQsJoined = DataView.PipeLineGroupJoinWithDrawings(_drawingFilter);
                }
                else if (table.Name == "SignalLineGroup")
                {
                    tableQsJoined = DataView.SignalLineGroupJoinWithDrawings(_drawingFilter);
                }
                else if (table.Name == "P3dLineGroup")
                {
                    tableQsJoined = DataView.P3dLineGroupJoinWithDrawings(_drawingFilter);
                }
                else
                {
                    tableQsJoined = DataView.JoinWithDrawings(tableQsPrimary, _drawingFilter);
                }

                PnPQueryDefinition queryDef = new PnPQueryDefinition()
                {
                    QuerySpecification = tableQsJoined
                };

                // For PipeLineGroup, the select list starts with the table-qualified PnPID, adds
                // each table column not already listed and ends with PnID; grouping by that same
                // list merges joined rows that have identical values.
                if (table.Name == "PipeLineGroup")
                {
                    PnPColumns tableCols = table.Columns;
                    StringCollection colsToSelect = new StringCollection() { "PipeLineGroup.PnPID" };
                    foreach (PnPColumn col in tableCols)
                    {
                        if (!colsToSelect.Contains(col.Name))
                            colsToSelect.Add(col.Name);
                    }
                    colsToSelect.Add("PnID");
                    queryDef.SelectList = colsToSelect;
                    queryDef.GroupBy = colsToSelect;
                }
                else if (table.Name == "SignalLineGroup")
                {
                    // SignalLineGroup gets the same select list and grouping; other tables get no
                    // select list or grouping here.
                    PnPColumns tableCols = table.Columns;
                    StringCollection colsToSelect = new StringCollection() { "SignalLineGroup.PnPID" };
                    foreach (PnPColumn col in tableCols)
                    {
                        if (!colsToSelect.Contains(col.Name))
                            colsToSelect.Add(col.Name);
                    }
                    colsToSelect.Add("PnID");
                    queryDef.SelectList = colsToSelect;
                    queryDef.GroupBy = colsToSelect;
                }

                PnPQuery query = new PnPQuery(table.Database, queryDef);
                // When GetFilteredObjectIds returns ids, the view is restricted to them; a null or
                // empty result leaves the view unrestricted.
                PnPRowIdArray rowIds = GetFilteredObjectIds(plantObjectTypes);
                if (rowIds != null && rowIds.Count > 0)
                    dataView = new PnPDataView(query, String.Empty, rowIds);
                else
                    dataView = new PnPDataView(query);

                return dataView;
            }
            catch (Exception error)
            {
                Log.Error("[PreparePnPDataView]", error);
                throw new AcPlantException(ErrorType.DataView, string.Format(PlantToolsResources.Msg_FailedToGenerateViewData, error.Message), error);
            }
        }
    }
}
