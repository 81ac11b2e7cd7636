/*
 * Builds a tree of plant items grouped by a user-defined sequence of levels, where each level
 * names a table and one of its properties. GetRootNode checks that all level tables lie on one
 * inheritance chain, then builds and caches a root node holding every matching object id, either
 * project-wide or limited to the given drawings. GetChildNodes and RefreshChildNodes split a
 * node's rows by the distinct values of the next level's property. Each resulting child keeps a
 * filter that GetNodeRowIds later reapplies against its parent's rows. PrepareDataTable loads a
 * node's rows through a query on the nearest common base table of those rows' classes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;


using log4net;
using Autodesk.ProcessPower.DataObjects;

using FenroNor.PlantToolLogger;
using FenroNor.AcPlantCommon;

using FenroNor.PlantToolResources.Resources;
using FenroNor.AcPlantCommon.Enums;
using FenroNor.PlantToolsCommon;
using FenroNor.AcPlantCommon.ACP;
using FenroNor.AcPlant.Database;
namespace FenroNor.AcPlant.DataViews
{
    public class CustomDataView : HierarchicalDataView
    {
        /// <summary>
        /// Fetches the logger from LogHelper on every access instead of holding it in a field.
        /// </summary>
        private static ILog Log
        {
            get
            {
                return LogHelper.Log();
            }
        }
        /// <summary>
        /// Drives every tree operation: a node at level index i is grouped by Levels[i], and the
        /// root uses index -1, so its children use Levels[0].
        /// </summary>
        private readonly CustomViewInfo _viewDefinition;
        private readonly bool _is2009;//Is the project a 2009 project?
        /// <summary>
        /// Built lazily by GetRootNode and reused on later calls; it stays null while validation
        /// fails, so each call validates again until it succeeds.
        /// </summary>
        private LevelNodeView _rootNode;

        #region Constructors

        /// <summary>
        /// Constructs the Custom DataView.
        /// </summary>
        public CustomDataView(IDatabase database, bool readOnlyMode, CustomViewInfo viewDefinition, bool is2009, DataViewObjectType dataViewObjectType, INPOUtils npoxUtils)
            :this(database, readOnlyMode, viewDefinition,null, is2009, null, dataViewObjectType, npoxUtils)
        {
        }

        /// <summary>
        /// Constructs the Custom DataView.
        /// </summary>
        public CustomDataView(IDatabase database, bool readOnlyMode, CustomViewInfo viewDefinition, StringCollection dwgs, bool is2009,DataViewObjectType dataViewObjectType,INPOUtils npoxUtils)
            : this(database, readOnlyMode, viewDefinition, dwgs, is2009, null, dataViewObjectType, npoxUtils)
        {
        }

        /// <summary>
        /// Constructs the Custom DataView.
        /// </summary>
        public CustomDataView(IDatabase database, bool readOnlyMode, CustomViewInfo viewDefinition, StringCollection dwgs, bool is2009, List<PlantObjectId> filteredObjectIds,DataViewObjectType dataViewObjectType,INPOUtils npoxUtils)
            : base(database, readOnlyMode, filteredObjectIds,dataViewObjectType,false,null, npoxUtils)
        {
            if (viewDefinition == null)
                throw new ArgumentNullException("viewDefinition");
            _is2009 = is2009;
            
            // Field initializers run before this body, so this assignment replaces the initial
            // empty collection, possibly with null when the shorter constructor is used.
            _dwgGuids = dwgs;
            
            _viewDefinition = viewDefinition;

            // Document scope needs at least one drawing; an empty non-null collection is rejected
            // the same way as null.
            if(viewDefinition.ViewScope == DataViewScope.Document)
            {
                if (_dwgGuids == null || _dwgGuids.Count == 0)
                    throw new ArgumentNullException("dwgs");
            }
            // Joins the guids into one OR expression, e.g. guids A and B give "PnPDrawingGuid='A'
            // or PnPDrawingGuid='B'".
            if (_dwgGuids != null && _dwgGuids.Count > 0)
            {
                _drawingFilter = string.Empty;
                // The flag places " or " only between terms, never before the first.
                bool first = true;
                foreach (string str in _dwgGuids)
                {
                    if (!first)
                        _drawingFilter += " or ";
                    else
                        first = false;
                    _drawingFilter += "PnPDrawingGuid='" + str + "'";
                }
            }
        }

        /// <summary>
        /// The initializer value is always overwritten by the constructor, which assigns the
        /// caller's collection.
        /// </summary>
        private readonly StringCollection _dwgGuids = new StringCollection();
        /// <summary>
        /// Stays empty when no drawings are given.
        /// </summary>
        private readonly string _drawingFilter = string.Empty;

        #endregion Constructors

        #region HierarchicalDataView Implementation

        public override NodeView GetRootNode()
        {
            // With IncludePOs off, the view shows no tree at all.
            if (!IncludePOs)
                return null;
            // A view with no levels never gets a root node, so this method returns null for it.
            if (_rootNode == null && _viewDefinition.Levels.Count > 0)
            {
                try
                {
                    // A level fails validation when its table is neither an ancestor nor a
                    // descendant of the first level's table; each level is compared only with the
                    // first, not with each other.
                    bool isValid = true;
                    PnPTable rootTable = null;
                    PnPDatabase pnpDb = Database.PnPDatabase;

                    //validate, to make sure all tables have one root.

                    foreach (CustomViewInfo.Level level in _viewDefinition.Levels)
                    {
                        // The property may belong to a base table of the named one; the table that
                        // owns the column is the one compared.
                        PnPTable table = pnpDb.Tables[level.Object];
                        PnPColumn column = table.AllColumns[level.Property];
                        // Unlike the child-node code, this switch to the owning table happens
                        // whatever the value of _is2009.
                        if (column.Table.Name != table.Name)
                            table = column.Table;

                        if (rootTable == null)
                            rootTable = table;
                        else if (!IsChildTable(rootTable, table) && !IsChildTable(table, rootTable))
                        {
                            isValid = false;
                            break;
                        }
                    }
                    // Repeats the constructor's drawing check, so document scope without drawings
                    // leaves the root unbuilt.
                    if (_viewDefinition.ViewScope == DataViewScope.Document)
                    {
                        if (_dwgGuids == null || _dwgGuids.Count == 0)
                            isValid = false;
                    }
                    if (isValid)
                    {
                        List<PlantObjectId> rowIds = GetRootIds();
                        // Level index -1 makes the first child level Levels[0]; the root has no
                        // parent, table name or filter.
                        _rootNode = new LevelNodeView(this, null, -1, _viewDefinition.Name, _viewDefinition.Name, rowIds, null, null);
                    }
                }
                catch (Exception ex)
                {
                    // Wraps any failure, including lookups of unknown tables or properties, in an
                    // AcPlantException carrying the inner message.
                    throw new AcPlantException(ErrorType.AcPlantDll,
                        String.Format(PlantToolsResources.Msg_FailedToGenerateViewData, ex.Message),
                        ex);
                }
            }
            return _rootNode;
        }

        public override NodeViewCollection GetChildNodes(NodeView parentNodeView)
        {
            if (!IncludePOs)
                return new NodeViewCollection();
            if (parentNodeView == null)
                throw new ArgumentNullException("parentNodeView");
            LevelNodeView parentNode = parentNodeView as LevelNodeView;
            if (parentNode == null)
                throw new ArgumentException(PlantToolsResources.Msg_InvalidArgument, "parentNodeView");
            NodeViewCollection childNodeCollection = new NodeViewCollection();
            if (!IncludePOs)
                return childNodeCollection; 
            PnPDatabase pnpDb = Database.PnPDatabase;
            // The root's index -1 gives 0 here, so the root's children come from the first level.
            int childLevelIndex = parentNode.LevelIndex + 1;
            // A node at the last level is a leaf and gets no children.
            if (childLevelIndex >= _viewDefinition.Levels.Count)
                return childNodeCollection;

            CustomViewInfo.Level childLevel = _viewDefinition.Levels[childLevelIndex];
            PnPTable childTable = pnpDb.Tables[childLevel.Object];
            PnPColumn childColumn = childTable.AllColumns[childLevel.Property];
            // For 2009 projects, rows are read from the base table that actually owns the property
            // column.
            if (_is2009 && childColumn.Table.Name != childTable.Name)
                childTable = childColumn.Table;
            
            PnPRowIdArray rowIds = ConvertToPnPRowIdArray(parentNodeView.GetRowIds(), PlantObjectType.PlantItem);
            // The empty-ids shortcut is skipped when the parent is the root (child index 0), so
            // the select still runs in that case.
            if (childLevelIndex > 0 && rowIds.Count == 0)
                return childNodeCollection;

            // No filter is used; the parent's row ids alone restrict the rows.
            PnPRow[] childRows = childTable.Select(null, rowIds);
            if (childRows.Length == 0)
                return childNodeCollection;

            // Each distinct value of the child property becomes one child node holding the ids of
            // the rows with that value.
            foreach (KeyValuePair<object, List<PlantObjectId>> kvp in GetDistinctValues(childRows, childLevel.Property, childColumn.ColumnType))
            {
                try
                {
                    List<PlantObjectId> childRowIds = kvp.Value;
                    if (childRowIds.Count > 0)
                    {
                        // The raw property name forms the node key that RefreshChildNodes matches
                        // on; the localized name on the next line is only for display.
                        string name = GenerateNameForDistinctValue(childLevel.Property, kvp.Key);
                        string nameLocal = GenerateNameForDistinctValue(Database.GetLocalizedPropertyDisplayName(childTable.Name, childColumn.Name, false), kvp.Key); 
                        // Stored on the node so GetNodeRowIds can reselect its rows later against
                        // the parent's current ids.
                        string filter = CreateFilter(childLevel.Property, kvp.Key, childColumn.ColumnType); 
                        NodeView child = new LevelNodeView(this, parentNode, childLevelIndex, name, nameLocal, childRowIds, childTable.Name, filter);
                        childNodeCollection.Add(child);
                    }
                }
                catch (Exception ex)
                {
                    throw new AcPlantException(ErrorType.AcPlantDll,
                        String.Format(PlantToolsResources.Msg_FailedToGenerateViewData, ex.Message),
                        ex);
                }
            }
            
            return childNodeCollection;
        }

        /// <summary>
        /// Returns null instead of an empty table when IncludePOs is off, the node's table is
        /// unknown, or no rows are found.
        /// </summary>
        public override PelberaDataTable PrepareDataTable(NodeView nodeView)
        {
            if (!IncludePOs)
                return null;
            if (nodeView == null)
                throw new ArgumentNullException("nodeView");
            

            LevelNodeView node = nodeView as LevelNodeView;
            if (node == null)
                throw new ArgumentException(PlantToolsResources.Msg_InvalidArgument, "nodeView");
            
            PnPRow[] rows = null;

            // The root has no table of its own, since its objects may come from many classes, so
            // each row is fetched by id.
            if (node.IsRoot)
            {
                IEnumerable<PlantObjectId> objectIds = node.GetRowIds();
                if (objectIds != null)
                {
                    List<Autodesk.ProcessPower.DataObjects.PnPRow> rowList = new List<Autodesk.ProcessPower.DataObjects.PnPRow>();
                    foreach (PlantObjectId objectId in objectIds)
                    {
                        try
                        {
                            // A row that throws while loading is skipped instead of aborting the
                            // whole table.
                            Autodesk.ProcessPower.DataObjects.PnPRow row = Database.PnPDatabase.GetRow((int)objectId.RowId);
                            if (row != null)
                                rowList.Add(row);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    rows = rowList.ToArray();
                }
            }
            else
            {
                if (string.IsNullOrEmpty(node.TableName))
                    return null;
                if(!Database.PnPDatabase.Tables.Contains(node.TableName))
                    return null;
                // A non-root node reads its own table, restricted to the ids it stored when it was
                // built.
                rows = Database.PnPDatabase.Tables[node.TableName].Select(null, ConvertToPnPRowIdArray(node.GetRowIds(), PlantObjectType.PlantItem));
            }
            

            if (rows == null || rows.Length == 0)
                return null;
            // Rows may belong to several derived classes; querying their nearest common base table
            // lets one query cover all of them.
            PnPTable rootTable = GetRootTable(rows);
            PnPQuery query = PrepareQuery(rootTable);

            // When the node has ids, the view is limited to them; otherwise it is built from the
            // query alone, with no id restriction.
            using (PnPDataView dataView =
                node.GetRowIds() != null && node.GetRowIds().GetEnumerator().MoveNext() ?
                new PnPDataView(query, (string)null, ConvertToPnPRowIdArray(node.GetRowIds(), PlantObjectType.PlantItem)) :
                new PnPDataView(query, (string)null))
            {
                PelberaDataTable table = GetDataTable(dataView, query.PrimaryTable.Name, false, _dwgGuids);
                if(table != null && _viewDefinition.ViewScope == DataViewScope.Document)
                {
                    // Only document-scope views get the drawing-number column, built from the same
                    // drawing guids.
                    AddDrawingNumberColumn(table, _dwgGuids, true, null);

                }
                return table;
            }
        }

        /// <summary>
        /// Recomputes ids from the database instead of returning the ids cached on the node, so the
        /// result reflects current data.
        /// </summary>
        public override List<PlantObjectId> GetNodeRowIds(NodeView nodeView)
        {
            if (!IncludePOs)
                return null;
            if (nodeView == null)
                throw new ArgumentNullException("nodeView");

            LevelNodeView node = nodeView as LevelNodeView;
            if (node == null)
                throw new ArgumentException(PlantToolsResources.Msg_InvalidArgument, "nodeView");

            var rowIds = new List<PlantObjectId>();

            if (node.IsRoot)
                rowIds = GetRootIds();
            else
            {
                // Reapplies the node's value filter to its parent's current rows; this relies on
                // TableName and Filter being set, which holds for every non-root node.
                PnPRow[] rows = Database.PnPDatabase.Tables[node.TableName].Select(node.Filter, ConvertToPnPRowIdArray(node.ParentNode.GetRowIds(), PlantObjectType.PlantItem));
                if (rows == null || rows.Length == 0)
                    return rowIds;
                foreach (PnPRow row in rows)
                {
                    rowIds.Add((new PlantObjectId(row.RowId, PlantObjectType.PlantItem)));
                }
            }
            return rowIds;
        }

        /// <summary>
        /// Updates an existing child collection in place: it adds nodes for new values, gives
        /// surviving nodes fresh row ids, and removes and disposes nodes whose value no longer
        /// occurs.
        /// </summary>
        public override void RefreshChildNodes(NodeView parentNodeView, NodeViewCollection childNodes)
        {
            if (!IncludePOs)
                return;
            if (parentNodeView == null)
                throw new ArgumentNullException("parentNodeView");
            LevelNodeView parentNode = parentNodeView as LevelNodeView;
            if (parentNode == null)
                throw new ArgumentException(PlantToolsResources.Msg_InvalidArgument, "parentNodeView");

            PnPDatabase pnpDb = Database.PnPDatabase;
            // Mirrors GetChildNodes; a parent at the last level loses all its children.
            int childLevelIndex = parentNode.LevelIndex + 1;
            if(childLevelIndex >= _viewDefinition.Levels.Count)
            {
                ClearAndDisposeNodes(childNodes);
                return;
            }
            
            CustomViewInfo.Level childLevel = _viewDefinition.Levels[childLevelIndex];
            PnPTable childTable = pnpDb.Tables[childLevel.Object];
            PnPColumn childColumn = childTable.AllColumns[childLevel.Property];
            if (_is2009 && childColumn.Table.Name != childTable.Name)
                childTable = childColumn.Table;


            PnPRowIdArray rowIds = ConvertToPnPRowIdArray(parentNodeView.GetRowIds(), PlantObjectType.PlantItem);
            // Unlike GetChildNodes, empty parent ids clear the children even under the root.
            if (rowIds.Count == 0)
            {
                ClearAndDisposeNodes(childNodes);
                return;
            }

            PnPRow[] childRows = childTable.Select(null, rowIds);
            if (childRows.Length == 0)
            {
                ClearAndDisposeNodes(childNodes);
                return;
            }

            Dictionary<object, List<PlantObjectId>> distinctValues = GetDistinctValues(childRows, childLevel.Property, childColumn.ColumnType);

            // Records every name that still occurs, so that stale nodes can be found in the loop
            // below.
            Dictionary<string, string> childNodeNames = new Dictionary<string,string>();

            foreach (KeyValuePair<object, List<PlantObjectId>> kvp in distinctValues)
            {
                List<PlantObjectId> childRowIds = kvp.Value;
                if (childRowIds.Count > 0)
                {
                    string name = GenerateNameForDistinctValue(childLevel.Property, kvp.Key);
                    childNodeNames.Add(name, null);
                    // Matches by generated name, so a node survives a refresh as long as its
                    // property value is unchanged.
                    if(!childNodes.Contains(name))
                    {
                        string nameLocal = GenerateNameForDistinctValue(Database.GetLocalizedPropertyDisplayName(childTable.Name, childColumn.Name, false), kvp.Key);
                        string filter = CreateFilter(childLevel.Property, kvp.Key, childColumn.ColumnType);
                        NodeView child = new LevelNodeView(this, parentNode, childLevelIndex, name, nameLocal, childRowIds, childTable.Name, filter);
                        childNodes.Add(child);
                    }
                    else
                    {
                        ((LevelNodeView)childNodes[name]).SetRowIds(childRowIds);
                    }
                }
            }

            // After RemoveAt, i-- keeps the loop on the element that moved into the gap, e.g. with
            // [A,B,C] and B stale, B is removed and the next step checks C at index 1.
            for (int i = 0; i < childNodes.Count; i++)
            {
                NodeView cn = childNodes[i];
                if(!childNodeNames.ContainsKey(cn.Name))
                {
                    childNodes.RemoveAt(i--);
                    // The node is disposed only after it leaves the collection.
                    cn.Dispose();
                }
            }
        }

        /// <summary>
        /// Disposes only the cached root node; nothing happens if GetRootNode never built one.
        /// </summary>
        public override void Dispose()
        {
            if (_rootNode != null)
                _rootNode.Dispose();
        }

        #endregion HierarchicalDataView Implementation

        #region Static Methods

        /// <summary>
        /// Example: property "Size" with value 4 gives "Size - 4"; an empty string or DBNull (whose
        /// text is empty) gives "Size - ???". Keys from GetDistinctValues are never null, so
        /// ToString is always safe here.
        /// </summary>
        private static string GenerateNameForDistinctValue(string property, object obj)
        {
            string value = obj.ToString();
            if (value.Length == 0)
                value = "???";
            return property + " - " + value;
        }

        /// <summary>
        /// Groups row ids by property value and keeps the rows' order within each group; boxed keys
        /// compare by value, so equal numbers from different rows share one group.
        /// </summary>
        private static Dictionary<object, List<PlantObjectId>> GetDistinctValues(PnPRow[] rows, string property, Type dataType)
        {
            Dictionary<object, List<PlantObjectId>> distinctValues = new Dictionary<object, List<PlantObjectId>>();
            foreach (PnPRow row in rows)
            {
                object val = row[property];
                // A missing boolean counts as false, so those rows join the false group;
                // CreateFilter's false branch also matches NULL to stay consistent with this.
                if (dataType == typeof(bool))
                {
                    if (val == null || val == DBNull.Value)
                        val = false;
                }
                else
                {
                    // Other types use DBNull for a missing value, giving one shared group for
                    // missing values.
                    if (val == null)
                        val = DBNull.Value;
                }

                // For strings, missing and empty values share the empty-string group, matching
                // CreateFilter's '' OR IS NULL branch.
                if (val == DBNull.Value && dataType == typeof(string))
                    val = string.Empty;
                if (!distinctValues.ContainsKey(val))
                {
                    distinctValues.Add(val, new List<PlantObjectId>());
                }
                distinctValues[val].Add(new PlantObjectId(row.RowId, PlantObjectType.PlantItem));
            }
            return distinctValues;
        }

        /// <summary>
        /// Builds the row filter for one distinct value; its NULL handling must mirror the
        /// normalization in GetDistinctValues, or GetNodeRowIds would return different rows than
        /// the node was built with.
        /// </summary>
        private static string CreateFilter(string propertyName, object objValue, Type objType)
        {
            string filter;
            // Integers are also formatted as doubles; e.g. 3 becomes "\"Size\"=3", and 2.5 becomes
            // "\"Size\"=2.5" with a point in any culture, because the invariant culture is used.
            if (objType == typeof(int) || objType == typeof(double))
            {
                if (objValue == DBNull.Value)
                    filter = String.Format("\"{0}\" IS NULL", propertyName);
                else
                {
                    double val = Convert.ToDouble(objValue, CultureInfo.InvariantCulture);
                    filter = String.Format(CultureInfo.InvariantCulture, "\"{0}\"={1}", propertyName, val);
                }
            }
            else if (objType == typeof(bool))
            {
                if (objValue == DBNull.Value)
                    filter = String.Format("\"{0}\" IS NULL", propertyName);
                else
                {
                    if ((bool) objValue)
                        filter = String.Format("\"{0}\"={1}", propertyName, "TRUE");
                    else
                        filter = String.Format("\"{0}\"={1} OR \"{0}\" IS NULL", propertyName, "FALSE");
                }
            }
            else//assuming that the type is string:
            {
                // Any type other than numbers and booleans is matched by its text form.
                string strVal = objValue.ToString();
                if (!string.IsNullOrEmpty(strVal))
                {
                    // Quotes are doubled for the literal, e.g. a'b becomes 'a''b'.
                    if (strVal.Contains("'"))
                        strVal = strVal.Replace("'", "''");
                    filter = String.Format("\"{0}\"='{1}'", propertyName, strVal);
                }
                else
                    filter = String.Format("\"{0}\"='' OR \"{0}\" IS NULL", propertyName);
            }
            return filter;
        }

        /// <summary>
        /// Walks up table1's base chain until a table equals table2 or is its ancestor, which gives
        /// the nearest common base. Example: with C derived from B derived from A, and D derived
        /// from A, the pair C and D yields A.
        /// </summary>
        private static PnPTable GetRootTable(PnPTable table1, PnPTable table2)
        {
            if (table1.Name == table2.Name)
                return table1;

            PnPTable baseTable = table1;
            while (true)
            {
                if (IsChildTable(baseTable, table2))
                    break;
                baseTable = baseTable.BaseTable;
            }
            return baseTable;
        }

        /// <summary>
        /// Returns true when both tables are the same, or when baseTable appears somewhere in
        /// childTable's chain of base tables; tables are compared by name.
        /// </summary>
        private static bool IsChildTable(PnPTable baseTable, PnPTable childTable)
        {
            if (baseTable.Name == childTable.Name)
                return true;
            // A table with no derived tables can only match itself, so the chain walk is skipped.
            if (!baseTable.HasDerivedTables)
                return false;
            PnPTable curTable = childTable;
            while (true)
            {
                if (curTable.BaseTable == null)
                    return false;
                if (curTable.BaseTable.Name == baseTable.Name)
                    return true;
                curTable = curTable.BaseTable;
            }
        }

        #endregion Static Methods

        #region Private Methods

        /// <summary>
        /// Collects the root's objects: candidates by scope, then those passing the base-class id
        /// filter, then those whose class carries every level's property inherited from that
        /// level's table. With no levels, every class with a name matches.
        /// </summary>
        private List<PlantObjectId> GetRootIds()
        {
            PnPDatabase pnpDb = Database.PnPDatabase;
            List<PlantObjectId> rootIds = new List<PlantObjectId>();
            if (!IncludePOs)
                return rootIds;

            IdCollection objectIds;
            // Project scope takes every object; document scope takes only objects on the given
            // drawings.
            if (_viewDefinition.ViewScope == DataViewScope.Project)
                objectIds = Database.RelationsManager.GetAllObjectsIds();
            else
                objectIds = Database.RelationsManager.GetObjectIds(_dwgGuids);

            //caches per class name whether its objects match all levels
            Dictionary<string, bool> classMatches = new Dictionary<string, bool>();
            foreach (int objectId in objectIds)
            {
                if (!IsObjectIdFiltered(objectId))
                    continue;
                string className = Database.RelationsManager.GetObjectClassName(objectId);
                if (className == null)
                    continue;

                bool matches = true;
                // Objects of one class share the result, so each class is checked once, however
                // many of its objects there are.
                if (classMatches.ContainsKey(className))
                {
                    matches = classMatches[className];
                }
                else
                {
                    foreach (CustomViewInfo.Level level in _viewDefinition.Levels)
                    {
                        // A class with no table of its own cannot match any level.
                        if (!pnpDb.Tables.Contains(className))
                        {
                            matches = false;
                            break;
                        }
                        PnPTable levelTable = pnpDb.Tables[level.Object];
                        PnPTable classTable = pnpDb.Tables[className];
                        // Both the level's table and the object's class table must expose the
                        // property.
                        if (!levelTable.AllColumns.Contains(level.Property) || !classTable.AllColumns.Contains(level.Property))
                        {
                            matches = false;
                            break;
                        }
                        PnPColumn levelColumn = levelTable.AllColumns[level.Property];
                        // For 2009 projects, the level table becomes the base table that owns the
                        // column, matching GetChildNodes.
                        if (_is2009 && levelColumn.Table.Name != levelTable.Name)
                            levelTable = levelColumn.Table;
                        // The object's class must be the level table or derive from it.
                        if (!classTable.IsKindOf(levelTable.Name))
                        {
                            matches = false;
                            break;
                        }
                        // Both lookups must return the same column object, not merely columns
                        // sharing a name.
                        if (!ReferenceEquals(levelTable.AllColumns[level.Property], classTable.AllColumns[level.Property]))
                        {
                            matches = false;
                            break;
                        }
                    }
                    classMatches.Add(className, matches);
                }

                if (matches)
                    rootIds.Add(new PlantObjectId(objectId, PlantObjectType.PlantItem));
            }
            return rootIds;
        }

        /// <summary>
        /// Returns the class table directly when all rows share one class; otherwise it folds the
        /// classes pairwise into their nearest common base table.
        /// </summary>
        private PnPTable GetRootTable(PnPRow[] rows)
        {
            if (rows == null || rows.Length == 0)
                return null;
            PnPDatabase pnpDb = Database.PnPDatabase;

            // Used only as a set of distinct class names; the values stay null.
            Hashtable classNames = new Hashtable();
            foreach (PnPRow row in rows)
            {
                if (!classNames.ContainsKey(row.ClassName))
                    classNames.Add(row.ClassName, null);
            }
            if (classNames.Count == 1)
                return pnpDb.Tables[rows[0].ClassName];

            PnPTable rootTable = null;
            foreach (DictionaryEntry entry in classNames)
            {
                PnPTable table = pnpDb.Tables[entry.Key.ToString()];
                if (rootTable == null)
                    rootTable = table;
                else
                    rootTable = GetRootTable(rootTable, table);
            }
            return rootTable;
        }

        private PnPQuery PrepareQuery(PnPTable table)
        {
            if (table == null)
                throw new ArgumentNullException("table");
            // Queries the table by name; PrepareDataTable narrows the results to the node's ids
            // through the PnPDataView.
            PnPQuerySpecification specification = new PnPTableQuerySpecification(table.Name);
            PnPQueryDefinition definition = new PnPQueryDefinition { QuerySpecification = specification };
            return new PnPQuery(Database.PnPDatabase, definition);
        }

        #endregion Private Methods

        #region Nested Classes

        

        /// <summary>
        /// Store the data view metadata.
        /// </summary>
        public class CustomViewInfo
        {
            /// <summary>
            /// One tree level: Object is a table name and Property is a column name that is looked
            /// up through the table's AllColumns.
            /// </summary>
            internal class Level
            {
                internal Level(string obj, string prop)
                {
                    Object = obj;
                    Property = prop;
                }

                public string Object { get; private set; }
                public string Property { get; private set; }
            }

            private readonly DataViewScope _viewScope;

            //Text displayed in the TreeView pane
            private readonly string _name;

            /// <summary>
            /// Order matters: the level added first groups the root's children, the next groups
            /// their children, and so on.
            /// </summary>
            private readonly Collection<Level> _levelCollection = new Collection<Level>();

            /// <summary>
            /// Constructs the Custom DataView metadata.
            /// </summary>
            public CustomViewInfo(DataViewScope viewScope, string name)
            {
                _viewScope = viewScope;
                _name = name;
            }

            /// <summary>
            /// Gets the drawing scope of the data view.
            /// </summary>
            public DataViewScope ViewScope
            {
                get
                {
                    return _viewScope;
                }
            }

            /// <summary>
            /// Gets the custom data view name.
            /// </summary>
            public string Name
            {
                get
                {
                    return _name;
                }
            }

            /// <summary>
            /// Gets whether displaying drawing data.
            /// </summary>
            public bool IsDrawingScope
            {
                get
                {
                    // Same test as comparing ViewScope with Document, which the data view does
                    // directly.
                    return _viewScope == DataViewScope.Document;
                }
            }

            internal Collection<Level> Levels
            {
                get
                {
                    return _levelCollection;
                }
            }

            /// <summary>
            /// Adds the next CustomDataView level
            /// </summary>
            public void AddLevel(string obj, string prop)
            {
                // Appends a new, deeper level. Levels added after the root node is cached are used
                // for children but never revalidated.
                _levelCollection.Add(new Level(obj, prop));
            }
        }

        #endregion Nested Classes
    }
}
