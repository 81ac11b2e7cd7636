/*
 * Builds one combined table of plant objects from several selected classes, each queried with its
 * own filters, sort order and optional drawing restriction. Callers register classes and
 * per-property column info through AddClassDefinition and AddColumnInfo, which fill
 * _selectedClasses in call order. GetDataTable then walks that list: it queries each class's
 * placed objects, tags every row with its object type and optionally the class position, and
 * merges each later class table into the first one by PnPID, object type and drawing id. Column
 * names and captions are rewritten with class prefixes and localized display names along the way.
 * A second path reads objects from the internal ACP database and can attach owning pipe line, line
 * group and equipment properties to their rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using Autodesk.ProcessPower.DataObjects;
using FenroNor.AcPlant.ACP; //ACPDatabase,...
using FenroNor.AcPlant.Database; //ClassDefinition, BaseDatabase,...
using FenroNor.PlantToolsCommon; //StringUtils
using FenroNor.AcPlantCommon;
using FenroNor.AcPlantCommon.Enums;
using FenroNor.AcPlantCommon.ACP;
using FenroNor.PlantToolResources;
using log4net;
using FenroNor.PlantToolLogger;


namespace FenroNor.AcPlant.DataViews
{
    public partial class MultiClassDataView : SimpleDataView
    {          
        /// <summary>
        /// Selected classes with their per-property column info. A list of pairs keeps insertion
        /// order, which sets the processing order and the ACP_ClassOrder number. Each class name
        /// appears once because AddClassDefinition and AddColumnInfo both check IsClassSelected
        /// before adding.
        /// </summary>
        private readonly List<KeyValuePair<IClassDefinition,ColumnFilters>> _selectedClasses = new List<KeyValuePair<IClassDefinition, ColumnFilters>>();
        /// <summary>
        /// Query definition file per class name. It is recorded only on the first three-argument
        /// AddClassDefinition call for a name, and its keys also guard _relatedClasses, so both
        /// dictionaries always hold the same names.
        /// </summary>
        private readonly Dictionary<string, string> _queryDefinitionFiles = new Dictionary<string, string>();
        /// <summary>
        /// Related classes per class name. PrepareSelectedColumns adds their qualified property
        /// names when asked to, and any entry at all makes PrepareNotPlacedObjectsClassData attach
        /// owner columns.
        /// </summary>
        private readonly Dictionary<string, List<IClassDefinition>> _relatedClasses = new Dictionary<string, List<IClassDefinition>>();
        /// <summary>
        /// Drawing GUIDs that restrict the results. The constructor replaces this collection with
        /// its argument, so it can be null. It is handed to the base GetDataTable and switches the
        /// not-placed query joins to inner joins.
        /// </summary>
        private readonly StringCollection _selectedDrawings  = new StringCollection();
        /// <summary>
        /// IN clause on drawing GUIDs, built once in the constructor. It stays null when no
        /// drawings are given, and the query builders test for null to decide whether to add it.
        /// </summary>
        private readonly string _drawingsFilter;
        private readonly bool _addClassOrderColumn;
        /// <summary>
        /// Integer column added to each class table when _addClassOrderColumn is set. It holds the
        /// class's 1-based position in _selectedClasses.
        /// </summary>
        private const string ACPClassOrderColumn = "ACP_ClassOrder";
        /// <summary>
        /// Text column holding PO, NGNPO or GNPO for each row. It is part of the merge key, so
        /// objects with the same PnPID but different types stay in separate rows.
        /// </summary>
        private const string ACPObjectTypeColumn = "ACP_ObjectType";
        /// <summary>
        /// Resolves the logger on every access instead of caching it in a field.
        /// </summary>
        private static ILog Log { get { return LogHelper.Log(); } }

        /// <summary>
        /// Called before each class is processed with the 1-based class index, the total number of
        /// selected classes and the class name.
        /// </summary>
        public Action<int, int, string> ProgressCallback { get; set; }

        /// <summary>
        /// Merge flag passed on when the PipeLineGroup and SignalLineGroup tables are read.
        /// </summary>
        public bool MergePipeAndSignalLineGroupRows { get; set; }

        /// <summary>
        /// Delimiter used when joining multiple DrawingNumber values for PipeLineGroup
        /// and SignalLineGroup rows.
        /// </summary>
        public string LineGroupDrawingNumberDelimiter { get; set; }

        /// <summary>
        /// Merge flag passed on when all other class tables are read.
        /// </summary>
        public bool MergeSymbolRows { get; set; }

        /// <summary>
        /// Delimiter used when joining multiple DrawingNumber values for merged symbol rows.
        /// </summary>
        public string SymbolRowsDrawingNumberDelimiter { get; set; }

        /// <summary>
        /// Picks whether PreparePlacedObjectsClassData uses the line-group or the symbol merge flag
        /// and delimiter. The comparison is exact and case-sensitive.
        /// </summary>
        private static bool IsPipeOrSignalLineGroupTable(string className)
            => className == "PipeLineGroup" || className == "SignalLineGroup";

        /// <summary>
        /// Stores the options and, when drawings are given, builds the drawings filter. For
        /// example, GUIDs a and b'c give PnPDrawings.PnPDrawingGuid IN ('a','b''c'). With a null or
        /// empty collection the filter stays null and no drawing restriction is applied.
        /// </summary>
        public MultiClassDataView(IDatabase database, StringCollection dwgGuids, 
            bool readOnlyMode, DataViewObjectType dataViewObjectTypeFlag, 
            bool addClassOrderColumn, INPOUtils npoxUtils)
            : base(database, readOnlyMode, dataViewObjectTypeFlag, npoxUtils)
        {
            _addClassOrderColumn = addClassOrderColumn;
            // Overrides the empty collection from the field initializer. A null argument leaves
            // _selectedDrawings null, which every reader checks before use.
            _selectedDrawings = dwgGuids;
            if(_selectedDrawings != null && _selectedDrawings.Count > 0)
            {
                _drawingsFilter = "PnPDrawings.PnPDrawingGuid IN (";
                bool firstDwg = true;
                foreach (string dwg in _selectedDrawings)
                {
                    if (firstDwg == false)
                    {
                        _drawingsFilter += ",";
                    }
                    else
                    {
                        firstDwg = false;
                    }
                    // Doubling single quotes keeps each GUID inside one quoted literal. A null
                    // entry becomes an empty literal rather than throwing.
                    _drawingsFilter += "'" + (dwg ?? string.Empty).Replace("'", "''") + "'";
                }
                _drawingsFilter += ")";
            }
        }

		/// <summary>
		/// Builds each selected class table in list order. The first non-null table becomes the
		/// result, and every later one is merged into it. If no class produces a table, null is
		/// returned. Any exception while handling a class is logged and rethrown wrapped, which
		/// aborts the whole build.
		/// </summary>
		public override PelberaDataTable GetDataTable()
		{
			PelberaDataTable result = null;
			var classOrder = 0;

			foreach (var kvp in _selectedClasses)
			{
				// Reported before classOrder is incremented, so classOrder + 1 equals the number
				// the class receives on the next line.
				ProgressCallback?.Invoke(classOrder + 1, _selectedClasses.Count, kvp.Key.Name);
				try
				{
					classOrder++;
					var clsDef = kvp.Key;
					var columnFilters = kvp.Value;
					var clsDt = PreparePlacedObjectsClassData(clsDef, columnFilters);
					// A class that yields no table is skipped, but its order number is already
					// used, so ACP_ClassOrder values can skip numbers.
					if (clsDt == null) continue;
					DataColumn col;

					// Add ACP_ClassOrder column before ObjectType if flag is set
					if (_addClassOrderColumn)
					{
						try
						{
							// Each bulk column change is bracketed by BeginPopulatingTable and
							// EndPopulatingTable. The finally block ends population even when
							// adding the column throws.
							clsDt.BeginPopulatingTable();
							// Every row of the class gets the same value; for example, all rows of
							// the third selected class get 3.
							col = clsDt.Columns.Add(ACPClassOrderColumn, typeof(int));
							foreach (DataRow row in clsDt.Rows)
							{
								row[col] = classOrder;
							}
						}
						finally
						{
							clsDt.EndPopulatingTable();
						}
					}

					try
					{
						clsDt.BeginPopulatingTable();
						col = clsDt.Columns.Add(ACPObjectTypeColumn, typeof(string));
						foreach (PelberaDataRow row in clsDt.Rows)
						{
							// Rows whose PlantObjectType is not one of these three values keep
							// DBNull in ACP_ObjectType.
							switch (row.PlantObjectType)
							{
								case PlantObjectType.PO: row[col] = "PO"; break;
								case PlantObjectType.NGNPO: row[col] = "NGNPO"; break;
								case PlantObjectType.GNPO: row[col] = "GNPO"; break;
							}
						}
					}
					finally
					{
						clsDt.EndPopulatingTable();
					}
					// The first table is used as the result directly. Each of its rows records
					// every non-related column through AddObjectColumn, which is the same
					// bookkeeping Merge applies to rows it copies later.
					if (result == null)
					{
						result = clsDt;
						foreach (PelberaDataRow row in result.Rows)
						{
							foreach (DataColumn clsDtCol in result.Columns)
							{
								var pelberaCol = clsDtCol as PelberaDataColumn;
								if (pelberaCol != null && !pelberaCol.IsRelatedColumn)
								{
									row.AddObjectColumn(clsDtCol.ColumnName);
								}
							}
						}
					}
					else
					{
						// Include ACP_ObjectType in the primary keys
						var primaryKeys = new StringCollection()
						{
							PnPDatabase.PnPID,
							ACPObjectTypeColumn
						};
						// The drawing id joins the key only when the class table has it. Rows for
						// the same object and type then stay apart when they come from different
						// drawings.
						if (clsDt.Columns.Contains("PnPDrawings_PnPID"))
							primaryKeys.Add("PnPDrawings_PnPID");
						try
						{
							result.BeginPopulatingTable();
							// Merge matches on these keys. For example, a source row with PnPID
							// 42, type PO and drawing 7 updates a result row with the same three
							// values and the same PlantObjectType; otherwise it is appended.
							Merge(result, clsDt, primaryKeys);
						}
						finally
						{
							result.EndPopulatingTable();
						}
					}
				}
				catch (Exception ex)
				{
					Log.Error("[GetDataTable] - exception", ex);
					// The original message is placed in the localized text, and the inner
					// exception is kept.
					throw new AcPlantException(PlantToolsCommon.ErrorType.GetViewDataError, string.Format(PlantToolResources.Resources.PlantToolsResources.Msg_FailedToGenerateViewData, ex.Message), ex);
				}
			}

			if (result == null)
				return null;

			// After all merges, each drawings column gets a caption made of the localized Drawings
			// label and the property's display name.
			var drwClsDef = Database.GetDrawingsClassDefinition();
			foreach (DataColumn col in result.Columns)
			{
				if (col.ColumnName.StartsWith("PnPDrawings"))
				{
					// Skips the PnPDrawings prefix plus one separator character; for example,
					// PnPDrawings_PnPID gives PnPID. When the drawings class has no such property,
					// the raw name is used as the caption part.
					var prNameInMadDb = col.ColumnName.Substring("PnPDrawings".Length + 1);
					var prDef = drwClsDef.GetProperty(prNameInMadDb);
					string prName = prDef != null ? prDef.DisplayName : prNameInMadDb;
					col.Caption = String.Format("{0}_{1}", PlantToolResources.Resources.PlantToolsResources.Drawings, prName);
				}
			}
			return result;
		}

        /// <summary>
        /// Selects a class with empty column filters. An unknown name throws. A class already
        /// selected by name is left as it is, so its earlier filters and position are kept.
        /// </summary>
        public void AddClassDefinition(string classDefName)
        {
            IClassDefinition classDef = Database.GetClassDefinition(classDefName);
            if (classDef == null)
            {
                string errMsg = string.Format(PlantToolResources.Resources.PlantToolsResources.ClassDefinitionNotFound, classDefName);
                throw new AcPlantException(PlantToolsCommon.ErrorType.CannotFindClassDefError, errMsg);
            }
            if (IsClassSelected(classDef))
                return;
            ColumnFilters columnFilters = new ColumnFilters();
            KeyValuePair<IClassDefinition, ColumnFilters> klass = new KeyValuePair<IClassDefinition, ColumnFilters>(classDef, columnFilters);
            _selectedClasses.Add(klass);
        }

        /// <summary>
        /// Selects the class, then records its query file and related classes only the first time.
        /// A later call for the same name with other related classes changes nothing. If the class
        /// is unknown, the first call throws before anything is recorded.
        /// </summary>
        public void AddClassDefinition(string classDefName, string queryDefinitionfile, List<IClassDefinition> relatedClasses)
        {
            AddClassDefinition(classDefName);
            if (_queryDefinitionFiles.ContainsKey(classDefName))
                return;
            _queryDefinitionFiles.Add(classDefName, queryDefinitionfile);
            _relatedClasses.Add(classDefName, relatedClasses);

        }


        /// <summary>
        /// Adds or replaces the column info for a property of the class itself, after checking that
        /// both the class and the property exist. If the class is not yet selected, this call
        /// selects it, so it also fixes the class's processing position.
        /// </summary>
        public void AddColumnInfo(string classDefName, ColumnInfo colInfo)
        {
            IClassDefinition classDef = Database.GetClassDefinition(classDefName);
            if (classDef == null)
            {
                string errMsg = string.Format(PlantToolResources.Resources.PlantToolsResources.ClassDefinitionNotFound, classDefName);
                throw new AcPlantException(PlantToolsCommon.ErrorType.CannotFindClassDefError, errMsg);
            }
            IClassPropertyDefinition prDef = classDef.GetProperty(colInfo.ColumnName);
            if (prDef == null)
            {
                string errMsg = string.Format(PlantToolResources.Resources.PlantToolsResources.ClassDefinitionColumnNotFound, colInfo.ColumnName);
                throw new AcPlantException(PlantToolsCommon.ErrorType.CannotFindClassPropertyError, errMsg);
            } 
            if (IsClassSelected(classDef))
            {
                foreach (KeyValuePair<IClassDefinition, ColumnFilters> pair in _selectedClasses)
                {
                    // Matches classes by name, the same test IsClassSelected uses.
                    if (pair.Key.Name == classDef.Name)
                    {
                        ColumnFilters columnFilters = pair.Value;
                        if (columnFilters.ContainsKey(prDef))
                        {
                            // Replacement depends on ColumnFilters finding the property definition
                            // returned by GetProperty as an existing key.
                            columnFilters[prDef] = colInfo;
                        }
                        else
                        {
                            columnFilters.Add(prDef, colInfo);
                        }
                    }
                }
            }
            else
            {
                ColumnFilters columnFilters = new ColumnFilters();
                columnFilters.Add(prDef, colInfo);
                KeyValuePair<IClassDefinition, ColumnFilters> pair = new KeyValuePair<IClassDefinition, ColumnFilters>(classDef, columnFilters);
                _selectedClasses.Add(pair);
            }
        }

        /// <summary>
        /// Like the two-argument overload, but the property is looked up on a related class. The
        /// entry is stored in the owning class's filters. PrepareColumnsSortFilter later qualifies
        /// it with pair.Key.ClassDefinition.Name read from this property definition.
        /// </summary>
        public void AddColumnInfo(string classDefName, string relatedClassName, ColumnInfo colInfo)
        {
            IClassDefinition classDef = Database.GetClassDefinition(classDefName);
            if (classDef == null)
            {
                string errMsg = string.Format(PlantToolResources.Resources.PlantToolsResources.ClassDefinitionNotFound, classDefName);
                throw new AcPlantException(PlantToolsCommon.ErrorType.CannotFindClassDefError, errMsg);
            }
            IClassDefinition relatedClassDef = Database.GetClassDefinition(relatedClassName);
            if (relatedClassDef == null)
            {
                string errMsg = string.Format(PlantToolResources.Resources.PlantToolsResources.ClassDefinitionNotFound, relatedClassName);
                throw new AcPlantException(PlantToolsCommon.ErrorType.CannotFindClassDefError, errMsg);
            }
            IClassPropertyDefinition prDef = relatedClassDef.GetProperty(colInfo.ColumnName);
            if (prDef == null)
            {
                // The error text names both the related class and the column so the failing
                // reference is clear.
                string errMsg = string.Format(PlantToolResources.Resources.PlantToolsResources.ClassDefinitionColumnNotFound, relatedClassDef.Name + "." + colInfo.ColumnName);
                throw new AcPlantException(PlantToolsCommon.ErrorType.CannotFindClassPropertyError, errMsg);
            }
            if (IsClassSelected(classDef))
            {
                foreach (KeyValuePair<IClassDefinition, ColumnFilters> pair in _selectedClasses)
                {
                    if (pair.Key.Name == classDef.Name)
                    {
                        ColumnFilters columnFilters = pair.Value;
                        if (columnFilters.ContainsKey(prDef))
                        {
                            columnFilters[prDef] = colInfo;
                        }
                        else
                        {
                            columnFilters.Add(prDef, colInfo);
                        }
                    }
                }
            }
            else
            {
                ColumnFilters columnFilters = new ColumnFilters();
                columnFilters.Add(prDef, colInfo);
                KeyValuePair<IClassDefinition, ColumnFilters> pair = new KeyValuePair<IClassDefinition, ColumnFilters>(classDef, columnFilters);
                _selectedClasses.Add(pair);
            }
        }

        public bool IsValid
        {
            get
            {
                // True once either AddClassDefinition or AddColumnInfo has selected at least one
                // class.
                return _selectedClasses.Count > 0;
            }
        }

        /// <summary>
        /// The query views are disposed by the using blocks in the methods that create them, so
        /// nothing is held here.
        /// </summary>
        public override void Dispose()
        {
            // no action needed        
        }
        
        /// <summary>
        /// Builds a select list with every class property as Class.Prop, except PnPID, which stays
        /// bare. Related classes' qualified names follow when requested, then every drawings
        /// property as PnPDrawings.Prop. For example, class Pumps with PnPID and Tag gives PnPID,
        /// Pumps.Tag, then PnPDrawings.* entries.
        /// </summary>
        private StringCollection PrepareSelectedColumns(IClassDefinition clsDef, bool includeRelatedClassesProps)
        {
            StringCollection prNames = new StringCollection();
            foreach (string prName in clsDef.AllPropertiesNames)
            {
                if (prName != PnPDatabase.PnPID)
                {
                    prNames.Add(clsDef.Name + "." + prName);
                }
                else
                {
                    prNames.Add(prName);
                }
            }

            if (includeRelatedClassesProps && _relatedClasses.ContainsKey(clsDef.Name))
            {
                foreach (IClassDefinition relatedCls in _relatedClasses[clsDef.Name])
                {
                    // The cast to ClassDefinition is needed for AllPropertiesQualifiedNames. A
                    // related class of another IClassDefinition type throws InvalidCastException
                    // here.
                    foreach (string prQName in ((ClassDefinition)relatedCls).AllPropertiesQualifiedNames)
                    {
                        prNames.Add(prQName);
                    }
                }
            }

            // When the drawings class returns a null name list, no drawings columns are added.
            StringCollection allDrwProps = Database.GetDrawingsClassDefinition().AllPropertiesNames;
            if (allDrwProps != null)
            {
                foreach (string prName in allDrwProps)
                {
                    prNames.Add("PnPDrawings." + prName);
                }
            }

            return prNames;
        }

        /// <summary>
        /// Runs the class query against the main database and loads the rows through the base
        /// GetDataTable with the class's merge settings. Each column that belongs to a described
        /// result table is then renamed and captioned. Any failure is logged and rethrown wrapped,
        /// and the query view is disposed in every case.
        /// </summary>
        private PelberaDataTable PreparePlacedObjectsClassData(IClassDefinition clsDef, ColumnFilters columnFilters)        
        {
            PelberaDataTable clsDt = null;
            try
            {
                PnPQueryDefinition pnpqueryDefinition = PreparePlacedObjectsClassQuery(clsDef, columnFilters);
                using (PnPDataView pnpDataView = new PnPDataView(new PnPQuery(Database.PnPDatabase, pnpqueryDefinition)))
                {
                    // Determine whether we need merging for this specific class table
                    bool isLineGroupTable = IsPipeOrSignalLineGroupTable(clsDef.Name);
                    // Line-group tables use the line-group flag and delimiter, and every other
                    // class uses the symbol ones.
                    bool mergeRows = isLineGroupTable ? MergePipeAndSignalLineGroupRows : MergeSymbolRows;
                    string delimiter = isLineGroupTable
                        ? LineGroupDrawingNumberDelimiter
                        : SymbolRowsDrawingNumberDelimiter;

                    // The delimiter is passed only when merging is on; otherwise null is passed.
                    clsDt = GetDataTable(pnpDataView, clsDef.Name, true, mergeRows,
                        mergeRows ? delimiter : null, _selectedDrawings);
                    foreach (var pnpCol in pnpDataView.DescribeResults())
                    {
                        var clm = pnpCol.Value;
                        var tbl = clm.Table;
                        // Takes the text after the last dot; for example, Pumps.Tag gives Tag, and
                        // a name without a dot is kept whole.
                        int pos = clm.Name.LastIndexOf(".") + 1;
                        var shortedColName = pos > 0 ? clm.Name.Substring(pos) : clm.Name;
                        // Only columns that really exist on the reporting table, or in its
                        // extension columns, are renamed. Other result columns keep their names.
                        if (tbl.Columns.Contains(shortedColName) || (clm.IsExtensionColumn && tbl.AllColumns.Contains(shortedColName)))
                        {
                            if (clsDt.Columns.Contains(clm.Name))
                            {
                                var col = clsDt.Columns[clm.Name];
                                // For the queried class's own columns, the base table keeps the
                                // short name, such as Tag. Any other table in the hierarchy, where
                                // tbl.IsPrincipalBase is false, gets its table name as a prefix,
                                // such as Pump_Tag, with a caption built from localized class and
                                // property names.
                                if (pnpCol.Key.Name == clsDef.Name)
                                {
                                    var prefix = string.Empty;
                                    var classNameRef = string.Empty;
                                    if (!tbl.IsPrincipalBase)
                                    {
                                        prefix = tbl.Name;
                                        classNameRef = Database.GetLocalizedClassDisplayName(tbl.Name);
                                    }
                                    col.ColumnName = DecorateColumnName(prefix, shortedColName);
                                    var prDispName = Database.GetLocalizedPropertyDisplayName(tbl.Name, clm.Name, false);
                                    col.Caption = DecorateColumnName(classNameRef, prDispName);
                                }
                                else
                                {
                                    // Columns from related or drawings tables are always prefixed
                                    // with that table's name, so they cannot clash with the
                                    // class's own short names.
                                    var prefix = pnpCol.Key.Name;
                                    col.ColumnName = DecorateColumnName(prefix, shortedColName);
                                    var prDispName = Database.GetLocalizedPropertyDisplayName(tbl.Name, clm.Name, false);
                                    var clsDispName = Database.GetLocalizedClassDisplayName(pnpCol.Key.Name);
                                    col.Caption = DecorateColumnName(clsDispName, prDispName);
                                }

                            }
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                Log.Error("[GetClassDataView]", ex);
                throw new AcPlantException(PlantToolsCommon.ErrorType.GetViewDataError, string.Format(PlantToolResources.Resources.PlantToolsResources.Msg_FailedToGenerateViewData, ex.Message), ex);
            }
            return clsDt;
        }

        /// <summary>
        /// Same flow as PreparePlacedObjectsClassData, but it queries the internal ACP database and
        /// returns null when that database is absent. Rows are read through
        /// GetDataTableForAcpDatabase using the IncludeNGNPOs and IncludeGNPOs settings.
        /// </summary>
        private PelberaDataTable PrepareNotPlacedObjectsClassData(IClassDefinition clsDef, ColumnFilters columnFilters)
        {
            PelberaDataTable clsDt = null;
            if (Database.ACPDatabaseInternal == null)
            {
                return clsDt;
            }        
            try
            {
                PnPQueryDefinition pnpqueryDefinition = PrepareNotPlacedObjectsClassQuery(clsDef, columnFilters);
                using (PnPDataView pnpDataView = new PnPDataView(new PnPQuery(Database.ACPDatabaseInternal.PnPDatabase, pnpqueryDefinition)))
                {
                    clsDt = GetDataTableForAcpDatabase(pnpDataView, Database.ACPDatabaseInternal, IncludeNGNPOs, IncludeGNPOs);
                    foreach (var pnpCol in pnpDataView.DescribeResults())
                    {
                        var clm = pnpCol.Value;
                        var tbl = clm.Table;
                        int pos = clm.Name.LastIndexOf(".") + 1;
                        var shortedColName = pos > 0 ? clm.Name.Substring(pos) : clm.Name; 
                        if (tbl.Columns.Contains(shortedColName) || (clm.IsExtensionColumn && tbl.AllColumns.Contains(shortedColName)))
                        {
                            if (clsDt.Columns.Contains(clm.Name))
                            {
                                var col = clsDt.Columns[clm.Name];
                                if (pnpCol.Key.Name == clsDef.Name)
                                {
                                    var prefix = string.Empty;
                                    var classNameRef = string.Empty;
                                    if (!tbl.IsPrincipalBase)
                                    {
                                        prefix = tbl.Name;
                                        classNameRef = Database.GetLocalizedClassDisplayName(tbl.Name);
                                    }
                                    col.ColumnName = DecorateColumnName(prefix, shortedColName);
                                    var prDispName = Database.GetLocalizedPropertyDisplayName(tbl.Name, clm.Name, false);
                                    col.Caption = DecorateColumnName(classNameRef, prDispName);
                                }
                                else
                                {
                                    var prefix = pnpCol.Key.Name;
                                    col.ColumnName = DecorateColumnName(prefix, shortedColName);
                                    var prDispName = Database.GetLocalizedPropertyDisplayName(tbl.Name, clm.Name, false);
                                    var clsDispName = Database.GetLocalizedClassDisplayName(pnpCol.Key.Name);
                                    col.Caption = DecorateColumnName(clsDispName, prDispName);
                                }

                            }
                        }
                    }
                }
                // Related classes registered for any class turn this step on, not only those
                // registered for clsDef.
                if (_relatedClasses.Count > 0)
                {
                    AddRelatedClassesPropertiesForNPO(clsDt, clsDef);
                }
            }

            catch (Exception ex)
            {
                Log.Error("[GetClassDataView]", ex);
                throw new AcPlantException(PlantToolsCommon.ErrorType.GetViewDataError, string.Format(PlantToolResources.Resources.PlantToolsResources.Msg_FailedToGenerateViewData, ex.Message), ex);
            }
            return clsDt;
        }

        /// <summary>
        /// Adds owner columns to rows read from the ACP database, and returns without change when
        /// that database is absent. The three blocks run independently by class kind, so a nozzle
        /// gets pipe line, line group and equipment columns. Owner values are read property by
        /// property, and rows with no owner keep DBNull in the new columns.
        /// </summary>
        private void AddRelatedClassesPropertiesForNPO(PelberaDataTable clsDt, IClassDefinition clsDef)
        {
            if (Database.ACPDatabase == null)
            {
                return;
            }
            if (clsDef.IsKindOf("HandValves") || clsDef.IsKindOf("Nozzles")
                || clsDef.IsKindOf("PipingSpecialtyItems") || clsDef.IsKindOf("PipingFittings"))
            {
                IClassDefinition classDef = Database.GetClassDefinition("PipeLines");
                if (classDef != null)
                {
                    foreach (IClassPropertyDefinition prDef in classDef.AllProperties)
                    {
                        // Columns are named PipeLines_Prop, the same DecorateColumnName result
                        // used below when writing values.
                        PelberaDataColumn col = new PelberaDataColumn(DecorateColumnName(classDef.Name, prDef.Name), prDef.DataType);
                        clsDt.Columns.Add(col);
                    }
                    IClassDefinition grClassDef = Database.GetClassDefinition("PipeLineGroup");
                    if (grClassDef != null)
                    {
                        foreach (IClassPropertyDefinition prDef in grClassDef.AllProperties)
                        {
                            PelberaDataColumn col = new PelberaDataColumn(DecorateColumnName(grClassDef.Name, prDef.Name), prDef.DataType);
                            clsDt.Columns.Add(col);
                        }
                    }
                    // An indexed loop is used because rows are inserted while it runs; a foreach
                    // over Rows would fail on the modified collection.
                    for (int i = 0; i < clsDt.Rows.Count; i++)
                    {
                        PelberaDataRow row = (PelberaDataRow)clsDt.Rows[i];
                        var owners = Database.ACPDatabase.GetOwners(row.PlantObjectId, "PipeLines");
                        if (owners != null)
                        {
                            int ownerCount = 0;
                            foreach (PlantObjectId owner in owners)
                            {
                                // The first valid owner fills the original row. Each further valid
                                // owner gets a copy inserted right after it, and i moves past the
                                // copy. For example, owners A, invalid, B: the row gets A, and a
                                // copy at i + 1 gets B. Invalid owners are skipped and not
                                // counted.
                                PelberaDataRow currentRow = row;
                                if (owner.IsValid)
                                {
                                    if (ownerCount > 0)
                                    {
                                        PelberaDataRow newRow = (PelberaDataRow)clsDt.NewRow();
                                        object[] itemArray = new object[row.ItemArray.Length];
                                        row.ItemArray.CopyTo(itemArray, 0);
                                        // The copy starts with the original's cell values,
                                        // including the first owner's values, which the loops
                                        // below overwrite.
                                        newRow.ItemArray = itemArray;
                                        clsDt.Rows.InsertAt(newRow, i + 1);
                                        currentRow = newRow;
                                        i++;
                                    }
                                    foreach (IClassPropertyDefinition prDef in classDef.AllProperties)
                                    {
                                        var propValue = Database.GetObjectProperty(owner, prDef.Name);
                                        string propName = DecorateColumnName(classDef.Name, prDef.Name);
                                        currentRow[propName] = propValue;
                                    }


                                    if (grClassDef != null)
                                    {
                                        var grOwners = Database.ACPDatabase.GetOwners(owner, "PipeLineGroup");
                                        if (grOwners != null && grOwners.Count > 0)
                                        {
                                            // Only the first owning group is used, even when the
                                            // pipe line has several.
                                            PlantObjectId grOwner = grOwners[0];
                                            if (grOwner.IsValid)
                                            {
                                                foreach (IClassPropertyDefinition prDef in grClassDef.AllProperties)
                                                {
                                                    var propValue = Database.GetObjectProperty(grOwner, prDef.Name);
                                                    string propName = DecorateColumnName(grClassDef.Name, prDef.Name);
                                                    currentRow[propName] = propValue;
                                                }
                                            }

                                        }
                                    }
                                    ownerCount++;
                                }
                            }
                        }
                    }
                }
            }
            // Pipe lines themselves get the properties of their first valid owning line group.
            if (clsDef.IsKindOf("PipeLines"))
            {
                IClassDefinition grClassDef = Database.GetClassDefinition("PipeLineGroup");
                if (grClassDef != null)
                { 
                    foreach (IClassPropertyDefinition prDef in grClassDef.AllProperties)
                    {
                        PelberaDataColumn col = new PelberaDataColumn(DecorateColumnName(grClassDef.Name, prDef.Name), prDef.DataType);
                        clsDt.Columns.Add(col);
                    }
                    foreach (PelberaDataRow row in clsDt.Rows)
                    {
                        var grOwners = Database.ACPDatabase.GetOwners(row.PlantObjectId, "PipeLineGroup");
                        if (grOwners != null && grOwners.Count > 0)
                        {
                            PlantObjectId grOwner = grOwners[0];
                            if (grOwner.IsValid)
                            {
                                foreach (IClassPropertyDefinition prDef in grClassDef.AllProperties)
                                {
                                    var propValue = Database.GetObjectProperty(grOwner, prDef.Name);
                                    string propName = DecorateColumnName(grClassDef.Name, prDef.Name);
                                    row[propName] = propValue;
                                }
                            }

                        }

                    }
                }
            }
            // Nozzles get the properties of their first valid owning equipment, in addition to any
            // pipe line columns added above.
            if (clsDef.IsKindOf("Nozzles"))
            {
                IClassDefinition equipment = Database.GetClassDefinition("Equipment");
                if (equipment != null)
                {
                    foreach (IClassPropertyDefinition prDef in equipment.AllProperties)
                    {
                        PelberaDataColumn col = new PelberaDataColumn(DecorateColumnName(equipment.Name, prDef.Name), prDef.DataType);
                        clsDt.Columns.Add(col);
                    }
                    foreach (PelberaDataRow row in clsDt.Rows)
                    {
                        var eqOwners = Database.ACPDatabase.GetOwners(row.PlantObjectId, "Equipment");
                        if (eqOwners != null && eqOwners.Count > 0)
                        {
                            PlantObjectId eqOwner = eqOwners[0];
                            if (eqOwner.IsValid)
                            {
                                foreach (IClassPropertyDefinition prDef in equipment.AllProperties)
                                {
                                    var propValue = Database.GetObjectProperty(eqOwner, prDef.Name);
                                    string propName = DecorateColumnName(equipment.Name, prDef.Name);
                                    row[propName] = propValue;
                                }
                            }

                        }

                    }
                }
            }
        }

        /// <summary>
        /// Builds the query for objects in the ACP database and returns null when that database is
        /// absent. Non-line-group classes are joined through PnPDataLinks to PnPDrawings. The
        /// column filter and drawings filter are combined with and. Line groups use their own join
        /// builders and are grouped by every selected column.
        /// </summary>
        private PnPQueryDefinition PrepareNotPlacedObjectsClassQuery(IClassDefinition clsDef, ColumnFilters columnFilters)
        {
            if (Database.ACPDatabase == null)
            {
                return null;
            }

            string columnFilter;
            List<PnPSortItem> sortItems;
            PrepareColumnsSortFilter(columnFilters, out columnFilter, out sortItems);
            // add drawings filter
            if (_drawingsFilter != null)
            {
                // For example, (Pumps.Tag = 'P1') becomes (Pumps.Tag = 'P1') and
                // (PnPDrawings.PnPDrawingGuid IN ('g1')). With no column filter, only the
                // parenthesized drawings clause remains.
                columnFilter = (string.IsNullOrEmpty(columnFilter) ? columnFilter : columnFilter + " and ") + "(" + _drawingsFilter + ")";
            }
            // An inner join drops objects that are not linked to any drawing. A left outer join
            // keeps them with null drawing columns.
            bool useInnerJoin = _selectedDrawings != null && _selectedDrawings.Count > 0;
            
            PnPQueryDefinition queryDef = new PnPQueryDefinition();
            PnPQuerySpecification querySpec;
            if (clsDef.Name == "PipeLineGroup")
            {
                // The line-group join builders are not given useInnerJoin, so the join-type choice
                // below applies only to other classes.
                querySpec = PipeLineGroupJoinWithDrawings(null);
                queryDef.QuerySpecification = querySpec;
            }
            else if (clsDef.Name == "SignalLineGroup")
            {
                querySpec = SignalLineGroupJoinWithDrawings(null);
                queryDef.QuerySpecification = querySpec;
            }
            else
            {
                PnPTableQuerySpecification drawingsTableQuerySpec = new PnPTableQuerySpecification("PnPDrawings");
                PnPTableQuerySpecification classTableQuerySpec = new PnPTableQuerySpecification(clsDef.Name);

                PnPEqualJoinQuerySpecification dataLinkJoinWithDrawings = new PnPEqualJoinQuerySpecification()
                {
                    RightQuerySpecification = drawingsTableQuerySpec,
                    LeftQuerySpecification = new PnPTableQuerySpecification("PnPDataLinks"),
                    RightJoinColumns = new StringCollection(),
                };
                // Drawings are matched on drawings PnPID equal to the data link's DwgId.
                dataLinkJoinWithDrawings.RightJoinColumns.Add(PnPDatabase.PnPID);
                dataLinkJoinWithDrawings.LeftJoinColumns = new StringCollection() { "DwgId" };
                dataLinkJoinWithDrawings.JoinOperation = useInnerJoin ? JoinType.InnerJoin : JoinType.LeftOuterJoin; 

                PnPEqualJoinQuerySpecification placedObjJoinWithDatalink = new PnPEqualJoinQuerySpecification()
                {
                    RightJoinColumns = new StringCollection(),
                };
                // Class rows are matched on their PnPID equal to the data link's RowId.
                placedObjJoinWithDatalink.RightJoinColumns.Add("RowId");
                placedObjJoinWithDatalink.LeftJoinColumns = new StringCollection() { PnPDatabase.PnPID };
                placedObjJoinWithDatalink.LeftQuerySpecification = classTableQuerySpec;
                placedObjJoinWithDatalink.RightQuerySpecification = dataLinkJoinWithDrawings;

                //INNER if there are drawings
                placedObjJoinWithDatalink.JoinOperation = useInnerJoin ? JoinType.InnerJoin : JoinType.LeftOuterJoin;

                queryDef.QuerySpecification = placedObjJoinWithDatalink;
            }

            // OrderBy and Filter are assigned only when there is something to set.
            if (sortItems.Count > 0)
            {
                queryDef.OrderBy = sortItems;
            }

            if (!string.IsNullOrEmpty(columnFilter))
            {
                queryDef.Filter = columnFilter;
            }
            // Related class properties are left out of this select list.
            queryDef.SelectList = PrepareSelectedColumns(clsDef, false);
            if (clsDef.Name == "PipeLineGroup" || clsDef.Name == "SignalLineGroup")
            {
                // Grouping by the full select list collapses identical result rows into one.
                queryDef.GroupBy = queryDef.SelectList;
            }
            return queryDef;
        }
        
        private bool IsClassSelected(IClassDefinition clsDef)
        {
            // A linear scan that compares by name, so two definition instances with the same name
            // count as one class.
            foreach (KeyValuePair<IClassDefinition, ColumnFilters> pair in _selectedClasses)
            {
                if (pair.Key.Name == clsDef.Name)
                    return true;
            }
            return false;
        }


        /// <summary>
        /// Creates one column per described result column, named with the full result name.
        /// Expression columns are typed as string. Each row gets a PlantObjectId built from its
        /// RowId and the object type from acpDatabase. When either NGNPO or GNPO rows are excluded,
        /// each row's type is checked and excluded kinds are skipped.
        /// </summary>
        private PelberaDataTable GetDataTableForAcpDatabase(PnPDataView pnpDataView, ACPDatabase acpDatabase, bool includeNGNPO,
            bool includeGNPO)
        {
            if (pnpDataView == null) 
                throw new ArgumentNullException("pnpDataView");

            var dt = new PelberaDataTable(pnpDataView.GetListName(null));

            try
            {
                dt.BeginPopulatingTable();

                foreach (KeyValuePair<PnPTable, PnPColumn> kvp in pnpDataView.DescribeResults())
                {
                    var c = kvp.Value;
                    var tbl = kvp.Key;
                    var cname = StringUtils.GetUndecoratedColumnName(c.Name);

                    var type = c.ColumnType;
                    if (c.IsExpression) type = typeof(string);

                    var dc = new PelberaDataColumn(c.Name, type);
                    dt.Columns.Add(dc);
                }

                for (var i = 0; i < pnpDataView.Count; i++)
                {
                    var rv = (PnPRowView)pnpDataView[i];
                    // The type lookup is skipped entirely when both kinds are included.
                    if (!(includeNGNPO && includeGNPO))
                    {
                        var objType = Database.ACPDatabase.GetObjectType(rv.RowId);
                        if ((!includeNGNPO && objType == PlantObjectType.NGNPO) ||
                            (!includeGNPO && objType == PlantObjectType.GNPO))
                        {
                            continue;
                        }
                    }
                    var dtRow = (PelberaDataRow)dt.NewRow();
                    dtRow.PlantObjectId = new PlantObjectId(rv.RowId, acpDatabase.GetObjectType(rv.RowId));

                    foreach (PelberaDataColumn currCol in dt.Columns)
                    {
                        var colname = currCol.ColumnName;
                        // Cells are read by column name, which matches the result column names
                        // used to create the columns above.
                        dtRow[currCol.ColumnName] = rv.IsNull(colname)? DBNull.Value : rv[colname];
                    }
                    dt.Rows.Add(dtRow);
                }
            }
            finally
            {
                dt.EndPopulatingTable();
            }

            return dt;
        }
        /// <summary>
        /// Inserts or updates source rows in destTable. Rows match only when the keys match and
        /// PlantObjectType is also equal. Matched rows take every source value, and unmatched rows
        /// are appended with their PlantObjectId. Source columns must be PelberaDataColumn or
        /// already exist in destTable, because both copy loops write every source column by name.
        /// </summary>
        private static void Merge(PelberaDataTable destTable, PelberaDataTable srcTable, StringCollection primaryKeys)
        {
            // --- 1. Add missing columns ---
            foreach (DataColumn documentColumn in srcTable.Columns)
            {
                var pelberaColumn = documentColumn as PelberaDataColumn;
                // Columns already in destTable are reused as they are, so the first table's column
                // type and settings are kept.
                if (pelberaColumn != null && !destTable.Columns.Contains(documentColumn.ColumnName))
                {
                    var newColumn = pelberaColumn.Clone();
                    destTable.Columns.Add(newColumn);
                }
            }

            // --- 2. Suspend ReadOnly constraints during merge ---
            var saveReadOnlyStates = new List<KeyValuePair<DataColumn, bool>>();
            foreach (DataColumn column in destTable.Columns)
            {
                saveReadOnlyStates.Add(new KeyValuePair<DataColumn, bool>(column, column.ReadOnly));
                // Copying into matched rows and setting AddObjectColumn values would otherwise
                // fail on read-only columns.
                column.ReadOnly = false;
            }

            // --- 3. Build key column list ---
            var keyColumns = new List<string>();
            foreach (string primaryKey in primaryKeys)
            {
                // Keys missing from the source are left out, so matching then uses fewer columns.
                // After step 1, every key column also exists in destTable.
                if (srcTable.Columns.Contains(primaryKey))
                    keyColumns.Add(primaryKey);
            }

            // --- 4. Pre-build a dictionary from dest rows for O(1) lookup ---
            // Key: concatenated primary-key values (null-safe)
            // Value: the destination PelberaDataRow
            var destRowMap = new Dictionary<string, PelberaDataRow>(StringComparer.OrdinalIgnoreCase);

            foreach (PelberaDataRow destRow in destTable.Rows)
            {
                // Destination rows lacking a key value get the null sentinel. For example, PnPID
                // 42, type PO and drawing 7 give 42, PO and 7 joined by the 0x02 separator.
                string mapKey = BuildMergeKey(destRow, keyColumns);
                // If duplicate keys exist, keep the first one
                if (!destRowMap.ContainsKey(mapKey))
                {
                    destRowMap[mapKey] = destRow;
                }
            }

            // --- 5. Single pass over source rows with O(1) lookup ---
            foreach (PelberaDataRow srcRow in srcTable.Rows)
            {
                string srcKey = BuildMergeKey(srcRow, keyColumns);
                bool isNewRow = true;

                PelberaDataRow matchedDestRow;
                // Keys compare without regard to case because of OrdinalIgnoreCase, and the object
                // type is checked as well.
                if (destRowMap.TryGetValue(srcKey, out matchedDestRow)
                    && srcRow.PlantObjectType == matchedDestRow.PlantObjectType)
                {
                    // Row exists in dest with same type -- update it
                    isNewRow = false;
                    foreach (DataColumn column in srcTable.Columns)
                    {
                        // Source values overwrite destination values, including DBNull, so the
                        // source row wins for every column it has.
                        matchedDestRow[column.ColumnName] = srcRow[column.ColumnName];
                        var pelberaColumn = column as PelberaDataColumn;
                        if (pelberaColumn != null && !pelberaColumn.IsRelatedColumn)
                            matchedDestRow.AddObjectColumn(column.ColumnName);
                    }
                }

                if (isNewRow)
                {
                    // Row not found -- add it to dest
                    var newRow = destTable.NewRow() as PelberaDataRow;
                    foreach (DataColumn column in srcTable.Columns)
                    {
                        newRow[column.ColumnName] = srcRow[column.ColumnName];
                        var pelberaColumn = column as PelberaDataColumn;
                        if (pelberaColumn != null && !pelberaColumn.IsRelatedColumn)
                            newRow.AddObjectColumn(column.ColumnName);
                    }
                    // Only new rows take the source PlantObjectId; matched rows keep the
                    // destination's.
                    newRow.PlantObjectId = srcRow.PlantObjectId;
                    destTable.Rows.Add(newRow);

                    // Register the newly added row so subsequent source rows can find it
                    if (!destRowMap.ContainsKey(srcKey))
                    {
                        destRowMap[srcKey] = newRow;
                    }
                }
            }

            // --- 6. Restore ReadOnly states ---
            foreach (var pair in saveReadOnlyStates)
            {
                // Restores each destination column's ReadOnly flag as saved in step 2, including
                // columns added in step 1.
                pair.Key.ReadOnly = pair.Value;
            }
        }

        /// <summary>
        /// Builds a composite null-safe string key from the specified columns of a DataRow.
        /// Null/DBNull values are represented as a sentinel string so that rows with
        /// all-null keys do not accidentally collide with rows that have actual values.
        /// </summary>
        private static string BuildMergeKey(DataRow row, List<string> keyColumns)
        {
            // Using 0x02 as column delimiter and
            // a different sentinel for null vs empty-string to avoid ambiguity
            var parts = new string[keyColumns.Count];
            // Values are formatted with the invariant culture, so the key does not change with the
            // user's culture; for example, 1.5 always gives 1.5.
            for (int i = 0; i < keyColumns.Count; i++)
            {
                // Each key column must exist on the row, or the indexer throws.
                object val = row[keyColumns[i]];
                if (val == null || val == DBNull.Value)
                {
                    parts[i] = "\x01NULL";
                }
                else
                {
                    parts[i] = Convert.ToString(val, CultureInfo.InvariantCulture);
                }
            }
            return string.Join("\x02", parts);
        }

        /// <summary>
        /// For example, Pump and Tag give Pump_Tag; a null or empty table name returns Tag alone.
        /// </summary>
        private static string DecorateColumnName(string tableName, string colName)
        {
			if (!string.IsNullOrEmpty(tableName))
			{
				return string.Format("{0}_{1}", tableName, colName);
			}
            return colName;
        }

        /// <summary>
        /// Builds the filter from every column info with a non-empty Filter as (Class.Prop Filter),
        /// joined with and, with PnPID left unqualified. Filter text is appended as written, so it
        /// must be a valid condition tail such as = 'P1'. Entries whose SortOrder is not None
        /// become sort items ordered by SortIndex.
        /// </summary>
        private static void PrepareColumnsSortFilter(ColumnFilters columnInfos, out string columnFilter, out List<PnPSortItem> sortItems)
        {
            List<ColumnInfo> filteredColumns = new List<ColumnInfo>();
            List<string> filteredTableNames = new List<string>();
            List<string> filteredColumnNames = new List<string>();
            sortItems = new List<PnPSortItem>();
            columnFilter = string.Empty;

            if (columnInfos != null && columnInfos.Count > 0)
            {
                bool first = true;
                foreach (KeyValuePair<IClassPropertyDefinition, ColumnInfo> pair in columnInfos)
                {
                    // Sorting and filtering are handled separately, so a column can contribute to
                    // the filter, the sort, or both.
                    if(!string.IsNullOrEmpty(pair.Value.Filter))
                    {
                        if(first)
                        { 
                            first = false;
                        }
                        else
                        {
                            columnFilter = columnFilter + " and ";
                        }
                        if (pair.Key.Name == PnPDatabase.PnPID)
                        {
                            columnFilter = columnFilter + "(" + pair.Key.Name + " " + pair.Value.Filter + ")";
                        }
                        else
                        {
                            columnFilter = columnFilter + "(" + pair.Key.ClassDefinition.Name + "." + pair.Key.Name + " " + pair.Value.Filter + ")";
                        }
                    }
                    if (pair.Value.SortOrder != PlantToolsCommon.Sort.SortOrderType.None)
                    {
                        ColumnInfo colInfo = pair.Value;

                        if (filteredColumns.Count == 0)
                        {
                            filteredColumns.Add(colInfo);
                            filteredTableNames.Add(pair.Key.ClassDefinition.Name);
                            filteredColumnNames.Add(pair.Key.Name);
                        }
                        else
                        {
                            // Inserts the entry before the first entry with a larger SortIndex, so
                            // equal indexes keep the order they were added in. For example,
                            // indexes 2, 0, 2 end up as 0, the first 2, then the second 2.
                            int pos = -1;
                            for (int i = 0; i < filteredColumns.Count; i++)
                            {
                                if (filteredColumns[i].SortIndex > colInfo.SortIndex)
                                {
                                    pos = i;
                                    break;
                                }
                            }
                            if (pos == -1)
                            {
                                filteredColumns.Add(colInfo);
                                filteredTableNames.Add(pair.Key.ClassDefinition.Name);
                                filteredColumnNames.Add(pair.Key.Name);
                            }
                            else
                            {
                                filteredColumns.Insert(pos, colInfo);
                                filteredTableNames.Insert(pos, pair.Key.ClassDefinition.Name);
                                filteredColumnNames.Insert(pos, pair.Key.Name);
                            }
                        }
                    }
                }
                for (int i = 0; i < filteredColumns.Count; i++)
                {
                    PnPSortItem sortItem = new PnPSortItem();
                    // PnPID stays bare, and every other column is qualified as Class.Prop,
                    // matching the filter names.
                    sortItem.SortColumn = filteredColumnNames[i] == PnPDatabase.PnPID ? filteredColumnNames[i] : filteredTableNames[i] + "." + filteredColumnNames[i];
                    // Only Ascending and Descending set a direction; any other value leaves the
                    // PnPSortItem default.
                    if (filteredColumns[i].SortOrder == PlantToolsCommon.Sort.SortOrderType.Ascending)
                    {
                        sortItem.SortDirection = System.ComponentModel.ListSortDirection.Ascending;
                    }
                    else if (filteredColumns[i].SortOrder == PlantToolsCommon.Sort.SortOrderType.Descending)
                    {
                        sortItem.SortDirection = System.ComponentModel.ListSortDirection.Descending;
                    }
                    sortItems.Add(sortItem);
                }
            }
        }

    }

}
