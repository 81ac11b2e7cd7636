/*
 * Presents the project database as a class tree: the root node is the base table, and each child
 * is a derived table that holds at least one object passing the view's filters. GetRootNode builds
 * the root once and caches it. GetChildNodes and RefreshChildNodes walk derived tables through
 * GetValidDerivedTables and MustIncludeTableInView, then collect ids with GetRowIdsInternal. That
 * method merges placed rows from the project tables with not-placed objects from the internal ACP
 * database and the NPO task utilities. PrepareDataTable queries one table into a data table and
 * can append a drawing-number column.
 */
namespace FenroNor.AcPlant.DataViews
{
	using System;
	using System.Collections.Generic;

	using Autodesk.ProcessPower.DataObjects;

	using FenroNor.AcPlant;
	using FenroNor.AcPlant.ACP;
	using FenroNor.AcPlant.Database;
	using FenroNor.AcPlantCommon;
	using FenroNor.AcPlantCommon.ACP;
	using FenroNor.AcPlantCommon.Enums;
	using FenroNor.PlantToolResources.Resources;
    using FenroNor.PlantToolsCommon;
    using log4net;

    public class ProjectDataView : HierarchicalDataView
	{
		#region Members

		/// <summary>
		/// Built lazily by GetRootNode and reused on every later call; Dispose disposes only this
		/// node, and child nodes are not tracked here.
		/// </summary>
		private ClassNodeView _rootNode;

		private static ILog Log
		{
			get { return PlantToolLogger.LogHelper.Log(); }
		}

		#endregion
		/// <summary>
		/// Use for exporting PnPClasses.
		/// </summary>
		public bool AddDrawingNumberColumnFlag { get; set; } = true;

		#region Constructors

		/// <summary>
		/// Overloads without a filter list pass null for filteredObjectIds, and those without merge
		/// settings pass false and a null delimiter; each ends in one of the two base constructors.
		/// </summary>
		public ProjectDataView(
			IDatabase database,
			bool readOnlyMode,
			DataViewObjectType dataViewObjectType,
			INPOUtils npoxUtils)
			: this(database, readOnlyMode, null, dataViewObjectType, false, null, npoxUtils)
		{ }

		public ProjectDataView(
			IDatabase database,
			bool readOnlyMode,
			DataViewObjectType dataViewObjectType,
			bool mergePipeAndSignalLineGroupRows, string drawingNumberDelimiter,
			INPOUtils npoxUtils)
			: this(database, readOnlyMode, null, dataViewObjectType, mergePipeAndSignalLineGroupRows, drawingNumberDelimiter, npoxUtils)
		{ }

		public ProjectDataView(
			IDatabase database,
			bool readOnlyMode,
			List<PlantObjectId> filteredObjectIds,
			DataViewObjectType dataViewObjectType,
			INPOUtils npoxUtils)
			: this(database, readOnlyMode, filteredObjectIds, dataViewObjectType, false, null, npoxUtils)
		{ }

		public ProjectDataView(
			IDatabase database,
			bool readOnlyMode,
			List<PlantObjectId> filteredObjectIds,
			DataViewObjectType dataViewObjectType,
			bool mergePipeAndSignalLineGroupRows, string drawingNumberDelimiter,
			INPOUtils npoxUtils)
			: base(database, readOnlyMode, filteredObjectIds, dataViewObjectType, mergePipeAndSignalLineGroupRows, drawingNumberDelimiter, npoxUtils)
		{ }

		public ProjectDataView(
			IDatabase database,
			bool readOnlyMode,
			DataViewObjectType dataViewObjectType,
			bool mergePipeAndSignalLineGroupRows, string drawingNumberDelimiter,
			bool mergeSymbolRows, string symbolDrawingNumberDelimiter,
			INPOUtils npoxUtils)
			: this(database, readOnlyMode, null, dataViewObjectType, mergePipeAndSignalLineGroupRows, drawingNumberDelimiter, mergeSymbolRows, symbolDrawingNumberDelimiter, npoxUtils)
		{ }

		/// <summary>
		/// The only overload taking the symbol-row merge setting and its delimiter; the overload
		/// above reaches it with a null filter list.
		/// </summary>
		public ProjectDataView(
			IDatabase database,
			bool readOnlyMode,
			List<PlantObjectId> filteredObjectIds,
			DataViewObjectType dataViewObjectType,
			bool mergePipeAndSignalLineGroupRows, string drawingNumberDelimiter,
			bool mergeSymbolRows, string symbolDrawingNumberDelimiter,
			INPOUtils npoxUtils)
			: base(
				  database, 
				  readOnlyMode, 
				  filteredObjectIds, 
				  dataViewObjectType, 
				  mergePipeAndSignalLineGroupRows, 
				  drawingNumberDelimiter, 
				  mergeSymbolRows, 
				  symbolDrawingNumberDelimiter, 
				  npoxUtils)
		{ }

		#endregion

		#region Public methodes

		public override NodeView GetRootNode()
		{
			// The cached root is returned without rechecking the database, so the base table is
			// looked up only until a root exists.
			if (_rootNode != null)
				return _rootNode;

			PnPDatabase pnpDatabase = Database.PnPDatabase;
			// Without the base table the call throws InvalidDatabaseStructure and _rootNode stays
			// null, so the next call tries again.
			if (pnpDatabase.Tables.Contains(PnPDatabase.PnPBase))
			{
				var class_ = pnpDatabase.Tables[PnPDatabase.PnPBase];

				_rootNode = new ClassNodeView(this, null, null, class_.Name);
			}
			else
			{
				string formatString = PlantToolsResources.BaseTableNotFound;

				throw new AcPlantException(ErrorType.InvalidDatabaseStructure, formatString);
			}

			return _rootNode;
		}

		public override NodeViewCollection GetChildNodes(NodeView nodeView)
		{
			// An unknown table name yields this empty collection rather than an error.
			NodeViewCollection nodeViews = new NodeViewCollection();

			if (nodeView == null)
				throw new ArgumentNullException("nodeView");

			ClassNodeView classNodeView = nodeView as ClassNodeView;
			if (classNodeView == null)
				throw new ArgumentException(PlantToolsResources.Msg_InvalidArgument, "nodeView");

			PnPDatabase pnpDatabase = Database.PnPDatabase;
			if (!pnpDatabase.Tables.Contains(classNodeView.TableName))
				return nodeViews;

			PnPTable class_ = pnpDatabase.Tables[classNodeView.TableName];
			// Tables with no qualifying object are skipped; any failure is rethrown wrapped in
			// AcPlantException, ending the loop.
			foreach (PnPTable derivedTable in GetValidDerivedTables(class_))
			{
				try
				{
					PnPRow[] rows;
					// The rows selected here come back through the out parameter and are handed to
					// GetRowIdsInternal, so the table is not selected twice; rows is null when the
					// placed-object check did not select.
					if (!MustIncludeTableInView(derivedTable.Name, out rows))
						continue;

					List<PlantObjectId> objectIds = GetRowIdsInternal(derivedTable.Name, rows);

					ClassNodeView childNodeView = new ClassNodeView(this, classNodeView, derivedTable.Name, objectIds);
					nodeViews.Add(childNodeView);
				}
				catch (Exception exception)
				{
					throw new AcPlantException("[ProjectDataView] GetChildNodes", exception);
				}
			}

			return nodeViews;
		}
		
		/// <summary>
		/// This is a standalone method. AddDrawingNumberColumnFlag is applicable on this method.
		/// </summary>
		public override PelberaDataTable PrepareDataTable(NodeView nodeView)
		{
			if (nodeView == null)
				throw new ArgumentNullException(nameof(nodeView));

			if (nodeView is not ClassNodeView classNodeView)
				throw new ArgumentException(PlantToolsResources.Msg_InvalidArgument, nameof(nodeView));

			PnPDatabase pnpDatabase = Database.PnPDatabase;
			if (!pnpDatabase.Tables.Contains(classNodeView.TableName))
				return null;

			PnPTable table = pnpDatabase.Tables[classNodeView.TableName];

			// Object types follow the include flags: with IncludePOs and IncludeGNPOs set the list
			// is SmartObject, GraphicalNotPlacedObject. The same list drives the id filter in
			// PreparePnPDataView and GetDataTable; with no flag set it is empty.
			List<PlantObjectType> plantObjectTypes = [];

			if (IncludePOs)
				plantObjectTypes.Add(PlantObjectType.SmartObject);

			if (IncludeNGNPOs)
				plantObjectTypes.Add(PlantObjectType.NonGraphicalNotPlacedObject);

			if (IncludeGNPOs)
				plantObjectTypes.Add(PlantObjectType.GraphicalNotPlacedObject);
		
			PelberaDataTable dataTable = null;

			// The using block disposes the PnPDataView once GetDataTable has built the table from
			// it.
			using (PnPDataView dataView = PreparePnPDataView(table, plantObjectTypes.ToArray()))
				dataTable = GetDataTable(dataView, table.Name, false, null, plantObjectTypes);

			// The drawing-number column is added only when the flag is set and a table was
			// produced.
			if (!AddDrawingNumberColumnFlag || dataTable == null)
				return dataTable;

			// The three line-group tables use the pipe and signal merge setting and delimiter;
			// every other table uses the symbol ones. For example, PipeLineGroup with
			// MergePipeAndSignalLineGroupRows true passes false as the third argument below.
			bool isPipeAndSignalLineGroup = table.Name == "PipeLineGroup" || table.Name == "SignalLineGroup" || table.Name == "P3dLineGroup";
			bool mergeRows = isPipeAndSignalLineGroup ? MergePipeAndSignalLineGroupRows : MergeSymbolRows;
			string numberDelimiter = isPipeAndSignalLineGroup ? DataView.DrawingNumberDelimiter : DataView.SymbolDrawingNumberDelimiter;

			// adding drawing number column
			base.AddDrawingNumberColumn(dataTable, null, !mergeRows, numberDelimiter);

			return dataTable;
		}

		public override List<PlantObjectId> GetNodeRowIds(NodeView nodeView)
		{
			if (nodeView == null)
				throw new ArgumentNullException("nodeView");

			ClassNodeView classNodeView = nodeView as ClassNodeView;
			if (classNodeView == null)
				throw new ArgumentException(PlantToolsResources.Msg_InvalidArgument, "nodeView");

			// No preselected rows are passed, so the table is selected afresh on every call.
			return GetRowIdsInternal(classNodeView.TableName);
		}

		public override void RefreshChildNodes(NodeView nodeView, NodeViewCollection childNodes)
		{
			if (nodeView == null)
				throw new ArgumentNullException("nodeView");

			ClassNodeView classNodeView = nodeView as ClassNodeView;
			if (classNodeView == null)
				throw new ArgumentException(PlantToolsResources.Msg_InvalidArgument, "nodeView");

			PnPDatabase pnpDatabase = Database.PnPDatabase;
			// If the table is gone, every existing child is cleared and disposed.
			if (!pnpDatabase.Tables.Contains(classNodeView.TableName))
			{
				ClearAndDisposeNodes(childNodes);
				return;
			}

			PnPTable class_ = pnpDatabase.Tables[classNodeView.TableName];

			// Used as a set of derived table names that still qualify; the values are never read.
			Dictionary<string, string> derivedTableDictionary = new Dictionary<string, string>();

			foreach (PnPTable derivedTable in GetValidDerivedTables(class_))
			{
				PnPRow[] rows;
				if (!MustIncludeTableInView(derivedTable.Name, out rows))
					continue;

				List<PlantObjectId> objectIds = GetRowIdsInternal(derivedTable.Name, rows);

				derivedTableDictionary.Add(derivedTable.Name, null);

				// A child whose name already exists is kept as it is, so only newly qualifying
				// tables get new nodes.
				if (!childNodes.Contains(derivedTable.Name))
				{
					ClassNodeView childNodeView = new ClassNodeView(this, classNodeView, derivedTable.Name, objectIds);
					childNodes.Add(childNodeView);
				}
			}

			// Second pass: children whose table no longer qualifies are removed and disposed. The
			// i-- after RemoveAt keeps the index on the node that slid into the freed slot;
			// removing B from A, B, C leaves C at index 1, which the next iteration checks.
			for (int i = 0; i < childNodes.Count; i++)
			{
				NodeView childNodeView = childNodes[i];
				if (derivedTableDictionary.ContainsKey(childNodeView.Name))
					continue;

				childNodes.RemoveAt(i--);
				childNodeView.Dispose();
			}
		}

		/// <summary>
		/// Dispose Root Node.
		/// </summary>
		public override void Dispose()
		{
			// Only the root is disposed; the null check covers a view whose root was never built.
			_rootNode?.Dispose();
		}

		#endregion

		#region Misc methodes

		/// <summary>
		/// Returns the derived tables in DerivedTables order, or an empty list when there are none.
		/// </summary>
		private IEnumerable<PnPTable> GetValidDerivedTables(PnPTable baseTable)
		{
			List<PnPTable> tables = new List<PnPTable>();

			if (!baseTable.HasDerivedTables)
				return tables;

			foreach (string derivedTableName in baseTable.DerivedTables)
			{
				// Under the principal base table, names starting with PnP in any case are skipped.
				if (baseTable.IsPrincipalBase && derivedTableName.StartsWith("PnP", StringComparison.OrdinalIgnoreCase))
					continue;

				// Names missing from the table collection, and system tables, are skipped.
				if (!Database.PnPDatabase.Tables.Contains(derivedTableName))
					continue;

				PnPTable derivedTable = Database.PnPDatabase.Tables[derivedTableName];
				if (PlantDatabase.IsSystemTable(derivedTable))
					continue;

				tables.Add(derivedTable);
			}

			return tables;
		}

		private PnPDataView PreparePnPDataView(PnPTable table, params PlantObjectType[] plantObjectTypes)
		{
			PnPDataView viewData = null;
			try
			{
				PnPQueryDefinition queryDefinition = new PnPQueryDefinition();
				PnPTableQuerySpecification tableQuerySpecification = new PnPTableQuerySpecification(table.Name);
				queryDefinition.QuerySpecification = tableQuerySpecification;
				// The query covers the whole table; any object restriction is applied only through
				// the id array below.
				PnPQuery query = new PnPQuery(table.Database, queryDefinition);

				// We cannot target an individual PlantObject.
				// As such, we are filtering by ObjectIds. Technically this means, that we pull
				// the entire data set into memory. Indeed a rather monstrous data footprint.
				PnPRowIdArray filteredIds = GetFilteredObjectIds(plantObjectTypes);
				// A null or empty id array leaves the view unrestricted; otherwise only the listed
				// ids are kept.
				if (filteredIds != null && filteredIds.Count > 0)
					viewData = new PnPDataView(query, string.Empty, filteredIds);
				else
					viewData = new PnPDataView(query);

				return viewData;
			}
			catch (Exception exception)
			{
				// Every failure is logged and rethrown as GenericDatabaseException carrying the
				// inner message.
				Log.Error("[PreparePnPDataView]", exception);

				throw new AcPlantException(ErrorType.GenericDatabaseException,
					string.Format(PlantToolsResources.Msg_FailedToGenerateViewData, exception.Message), exception);
			}
		}

        /// <summary>
        /// Builds the id list in up to three stages: placed rows from the project table when
        /// IncludePOs is set, then copy-task objects from NPOxUtils, then not-placed objects from
        /// the internal ACP database, kept by type flag.
        /// </summary>
        private List<PlantObjectId> GetRowIdsInternal(string primaryClassName, PnPRow[] array = null)
		{
			List<PlantObjectId> list = new List<PlantObjectId>();

			PnPDatabase pnpDatabase = Database.PnPDatabase;

			if (IncludePOs && pnpDatabase.Tables.Contains(primaryClassName))
			{
				var table = pnpDatabase.Tables[primaryClassName];
				if (table != null)
				{
					// With no rows from the caller, every row of the table is selected.
					if (array == null)
						array = table.Select(null);

					foreach (PnPRow row in array)
					{
						// Rows outside the view's object filter are skipped.
						if (!IsObjectIdFiltered(row.RowId))
							continue;

						PlantObjectType objectType = Database.ACPDatabase.GetObjectType(row);
						if (new PlantObjectId(row.RowId, objectType) is { IsNonGraphicalNotPlaced: true } or { IsGraphicalNotPlaced: true })
							continue; // the ACP database lives in the part's database: its NPOs are listed below
						string strRow = row.RowGuid.ToString();

						// Don't add removed npos
						if (NPOxUtils?.HasRemoveTask(strRow) == true)
							continue;

						// Each placed id carries the row id, the row GUID as a string, the object
						// type and the class name.
						PlantObjectId soId = new(row.RowId, strRow, objectType, row.ClassName);
						list.Add(soId);
					}
				}
			}

			// Without an internal ACPDatabase, or with IncludeNPOs off, only the placed ids are
			// returned.
			if (Database.ACPDatabaseInternal is not ACPDatabase acpInternalDb)
				return list;

			if (!IncludeNPOs)
				return list;

			// The same rows array is passed on, which is null when the placed stage did not
			// select.
			List<PlantObjectId> uNposIds = acpInternalDb.GetObjectsOfClassType(primaryClassName, array);

			// load objects from the nponet file
			List<NPOTransferClass> nponetIdNpoTransferClasses =
				NPOxUtils?.GetRelatedTaskObjectIds(NPOTaskAction.Copy, acpInternalDb,
					primaryClassName, null, _filteredObjectIds,
					DataViewObjectType.NonGraphicalNotPlacedObjects);

			// Task ids are appended as returned, without the filter and type-flag checks applied
			// below.
			if (nponetIdNpoTransferClasses != null)
				foreach (NPOTransferClass transferClass in nponetIdNpoTransferClasses)
					list.Add(transferClass.PlantObjectId);
			
			foreach (PlantObjectId uNpos in uNposIds)
			{
                if (!IsObjectIdFiltered((int)uNpos.RowId))
                    continue;

                // Each ACP id that passes the filter is kept when its not-placed kind matches an
                // enabled flag.
                if (IncludeNGNPOs && uNpos.IsNonGraphicalNotPlaced)
					list.Add(uNpos);

				if (IncludeGNPOs && uNpos.IsGraphicalNotPlaced)
					list.Add(uNpos);
			}

			return list;
		}

		/// <summary>
		/// Returns true as soon as one object of the class passes the filters; array returns any
		/// rows selected so callers can reuse them.
		/// </summary>
		private bool MustIncludeTableInView(string primaryClassName, out PnPRow[] array)
		{
			bool result = false;

			array = null;

			// The table must be known to the schema and also exist in the database engine.
			if (IncludePOs && Database.PnPDatabase.Tables.Contains(primaryClassName) &&
				Database.PnPDatabase.DBEngine.TableExists(primaryClassName))
			{
				PnPTable table = Database.PnPDatabase.Tables[primaryClassName];
				if (table.HasRows)
				{
					array = table.Select();

					foreach (PnPRow row in array)
					{
						if (IsObjectIdFiltered(row.RowId))
						{
							result = true;
							// One filtered placed row is enough, so the not-placed checks are
							// skipped.
							return result;
						}
					}
				}
			}

			if (Database.ACPDatabaseInternal is not ACPDatabase acpInternalDb)
				return result;

			// True only when NPOxUtils exists and reports objects of this class.
			bool hasRemoveTask = NPOxUtils?.HasObjectsOfType(acpInternalDb, primaryClassName) == true;
			// The not-placed stage runs only with IncludeNPOs set and objects of this class in
			// either source.
			if (!(IncludeNPOs && (hasRemoveTask || Database.ACPDatabaseInternal.HasObjectsOfType(primaryClassName))))
				return result;

			List<PlantObjectId> npoIds = acpInternalDb.GetObjectsOfClassType(primaryClassName, array);

			// load objects from the nponet file if any tasks exist
			if (hasRemoveTask)
			{
				List<NPOTransferClass> nponetIdNpoTransferClasses =
					NPOxUtils?.GetRelatedTaskObjectIds(NPOTaskAction.Copy, acpInternalDb,
					primaryClassName, null, _filteredObjectIds,
					DataViewObjectType.NonGraphicalNotPlacedObjects);

				if (nponetIdNpoTransferClasses != null)
					foreach (NPOTransferClass transferClass in nponetIdNpoTransferClasses)
						npoIds.Add(transferClass.PlantObjectId);
			}

			// The first id that passes the filter and matches an enabled not-placed kind decides
			// true.
			foreach (PlantObjectId npoId in npoIds)
			{
				if (!IsObjectIdFiltered((int)npoId.RowId))
					continue;

				if (IncludeNGNPOs && npoId.IsNonGraphicalNotPlaced)
				{
					result = true;
					break;
				}
					
				if (IncludeGNPOs && npoId.IsGraphicalNotPlaced)
				{
					result = true;
					break;
				}
			}

			return result;
		}

		#endregion
	}
}
