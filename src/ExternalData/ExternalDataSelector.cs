/*
 * Loads one table from an ExternalDataSourceImp on first use and caches it. It then matches that
 * table's rows to a plant object's properties through the IDataFilter and the mapped-column
 * comparisons, writes values back into the matched rows, and records every edited cell so that
 * SaveExternalDataChanges can commit them. The columns fetched are computed when the table loads,
 * from the linked, mapped and AutoCAD-property lists, so the Add methods should run before the
 * first query. ReloadData fetches a fresh table and reapplies pending edits to new rows whose
 * linked external column values equal those of the edited rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Data;
using System.Text.RegularExpressions;
using FenroNor.AcPlantCommon;
using FenroNor.AcPlantCommon.ExternalData;
using FenroNor.PlantToolLogger;
using FenroNor.PlantToolsCommon;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PnP3dObjects;
using Microsoft.Win32;

namespace FenroNor.AcPlant.ExternalData
{
    public class ExternalDataSelector : IDisposable
    { 
		/// <summary>
		/// Fetches the logger through LogHelper on every access instead of keeping it in a field.
		/// </summary>
		private static log4net.ILog Log
		{
			get { return LogHelper.Log(); }
		}
	
        #region Inner types

        /// <summary>
        /// Supplies parameter values from a PnPRow when built with one, otherwise from the object
        /// data accessor for the given object id.
        /// </summary>
        class ParameterValueProvider : IParameterValueProvider
        {
            readonly PnPRow _row;
            readonly IObjectDataAccessor _objectDataAccessor;
            readonly PlantObjectId _objId;
            public ParameterValueProvider(IObjectDataAccessor objectDataAccessor, PlantObjectId objId)
            {
                _objectDataAccessor = objectDataAccessor;
                _objId = objId;
            }
            public ParameterValueProvider(PnPRow row)
            {
                _row = row;
            }
            #region IParameterValueProvider Members

            /// <summary>
            /// A non-null row takes precedence over the accessor. Any exception from either lookup
            /// is swallowed and reported as null, so callers cannot tell a failed read from an
            /// empty value.
            /// </summary>
            public object GetParameterValue(string parameterName)
            {
                try
                {
                    return (_row != null) ? _row[parameterName] : _objectDataAccessor.GetObjectProperty(_objId, parameterName);
                }
                catch (Exception)
                {
                    return null;
                }
            }
            #endregion
        }

        /// <summary>
        /// One mapping between an external column and a class property, with the settings used for
        /// write-back and for clearing values.
        /// </summary>
        class MappedColumn
        {
            /// <summary>
            /// Column name in external data source
            /// </summary>
            public string ExternalColumn { get; set; }

            /// <summary>
            /// Mapped class column name
            /// </summary>
            public string ClassColumn { get; set; }

            /// <summary>
            /// Indicates whether this external column is write back enabled or not
            /// </summary>
            public bool WriteBack { get; set; }

            /// <summary>
            /// Value that should be assigned to external column field for this mapped column when clear value is executed.
            /// </summary>
            public string ClearValue { get; set; }

            /// <summary>
            /// Expression for the value that should be assigned to external column field for this mapped column when clear value is executed.
            /// </summary>
            public string ClearValueExpression { get; set; }
            /// <summary>
            /// Set only by AddMappedColumns, and only when ClearValueExpression is non-empty; it
            /// then holds each distinct bracketed name found in the expression, otherwise it stays
            /// null.
            /// </summary>
            public List<string> ColumnNamesInClearValueExpression { get; set; }

        }
        /// <summary>
        /// An external column mapped to a drawing object property; here it only adds its column to
        /// the set that is fetched.
        /// </summary>
        class MappedAcadPropertyColumn
        {
            /// <summary>
            /// Column name in external data source
            /// </summary>
            public string ExternalColumn { get; set; }
        }

        /// <summary>
        /// Positional value list handed to SelectRows; entry i pairs with field name i.
        /// </summary>
        class ObjectCollection : Collection<object>
        {
        }

        #endregion

        private readonly ExternalDataSourceImp _extDataSource;
        private readonly string _externalTableName;
        /// <summary>
        /// Cached table: null until AssureExternalDataTableLoaded first runs, replaced on reload,
        /// disposed and nulled by Dispose.
        /// </summary>
        private DataTable _externalDataTable;
        private readonly IDataFilter _dataFilter;

        /// <summary>
        /// Besides being fetched, these columns are, in their order, the key used to find matching
        /// new rows when pending edits are replayed after a reload.
        /// </summary>
        readonly StringCollection _linkedExternalColumns = new StringCollection(); //linked external columns
        /// <summary>
        /// AddMappedColumns also appends names taken from clear-value expressions; every entry must
        /// hold a value for AreAllLinkedValuesPresent to pass.
        /// </summary>
        readonly StringCollection _linkedClassProperties = new StringCollection(); //linked class properites
        readonly List<MappedColumn> _mappedColumns = new List<MappedColumn>(); // external-class mapped columns
        readonly List<MappedAcadPropertyColumn> _mappedAcadPropertyColumns = new List<MappedAcadPropertyColumn>(); // external column -> mapped to AcPlant Db Object Properties

        // Changed cells from last save action
        private Dictionary<DataRow, StringCollection> _changedRows = new Dictionary<DataRow, StringCollection>();
        
        #region Construction & Disposal

        /// <summary>
        /// Only stores its arguments; nothing is loaded until a query, reload or write-back needs
        /// the table.
        /// </summary>
        public ExternalDataSelector(ExternalDataSourceImp extDataSource, IDataFilter dataFilter, string externalTableName)
        {
            _extDataSource = extDataSource;
            _dataFilter = dataFilter;
            _externalTableName = externalTableName;
        }

        /// <summary>
        /// Releases only the cached table, not the data source. A later call that loads data
        /// fetches a fresh table, and because there is then no previous table, the pending change
        /// list is replaced by an empty one.
        /// </summary>
        public void Dispose()
        {
            if (_externalDataTable != null)
            {
                _externalDataTable.Dispose();
                _externalDataTable = null;
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets all columns in external table that are linked and mapped.
        /// Note, columns are added multiple times in this collection.
        /// </summary>
        public StringCollection LinkedAndMappedExternalColumns
        {
            // Builds a new collection on each call, in the order linked, mapped, AutoCAD-property,
            // and keeps duplicates: linked "Tag" plus a mapping from external "Tag" gives "Tag"
            // twice. This list is what the source is asked to fetch.
            get
            {
                StringCollection columnCollection = new StringCollection();
                foreach (string col in _linkedExternalColumns)
                    columnCollection.Add(col);

                foreach (MappedColumn mcolumn in _mappedColumns)
                    columnCollection.Add(mcolumn.ExternalColumn);

                foreach (MappedAcadPropertyColumn mcolumn in _mappedAcadPropertyColumns)
                    columnCollection.Add(mcolumn.ExternalColumn);

                return columnCollection;
            }
        }

        /// <summary>
        /// Gets the linked class columns collection
        /// </summary>
        public StringCollection LinkedClassColumns
        {
            get
            {
                // Returns the live collection, so adding to it changes which properties are
                // required and checked.
                return _linkedClassProperties;
            }
        }

        /// <summary>
        /// Gets the linked external columns collection
        /// </summary>
        public StringCollection LinkedExternalColumns
        {
            get
            {
                return _linkedExternalColumns;
            }
        }

        /// <summary>
        /// Gets the data filter object
        /// </summary>
        public IDataFilter DataFilter
        {
            get
            {
                return _dataFilter;
            }
        }
        #endregion



        /// <summary>
        /// The view wraps the cached table instance itself; after ReloadData the cache holds a
        /// different table, while this view stays on the one cached when it was created.
        /// </summary>
        public DataView GetExternalDataView()
        {
            AssureExternalDataTableLoaded(false);
            DataView externalDataView = new DataView
            {
                Table = _externalDataTable,
                AllowEdit = false,
                AllowNew = false,
                AllowDelete = false
            };
            return externalDataView;
        }

        /// <summary>
        /// Copies the matching rows into a separate table so the caller cannot affect the cache.
        /// Returns null when nothing matches, when the filter returns null, or when any exception
        /// occurs (logged).
        /// </summary>
        public DataView GetExternalDataView(IPropertyAccessor obj, bool allLinkedValuesMustBePresent)
        {
            try
            {
                AssureExternalDataTableLoaded(false);
                DataRow[] mappedRows = GetMatchingExternalRows(obj, allLinkedValuesMustBePresent);

                if (mappedRows != null && mappedRows.Length > 0)
                {
                    // Clone copies only the schema; adding each ItemArray creates detached copies
                    // of the row values.
                    DataTable filteredTable = _externalDataTable.Clone();
                    foreach (DataRow mappedRow in mappedRows)
                        filteredTable.Rows.Add(mappedRow.ItemArray);

                    DataView externalDataView = new DataView
                    {
                        Table = filteredTable,
                        AllowEdit = false,
                        AllowNew = false,
                        AllowDelete = false
                    };
                    return externalDataView;
                }
            }
            catch (Exception ex)
            {
            	Log.Error("[GetExternalDataView] - ex", ex);
            }

            return null;
        }

        #region Add/Remove Columns

        /// <summary>
        /// Appends specified column to the linked class columns list.
        /// </summary>
        /// <param name="classProperty">The column to link.</param>
        public void AddLinkedClassProperty(string classProperty)
        {
            // No duplicate check; the same property may be listed more than once.
            _linkedClassProperties.Add(classProperty);
        }

        /// <summary>
        /// Appends specified column to the linked external columns list.
        /// </summary>
        /// <param name="column">Column to link.</param>
        public void AddLinkedExternalColumn(string column)
        {
            // No duplicate check, and the collection order is the key order used during reload
            // replay.
            _linkedExternalColumns.Add(column);
        }

        /// <summary>
        /// Appends specified columns to the mapped columns list.
        /// </summary>
        /// <param name="extCol">External column name.</param>
        /// <param name="classCol">Class column name.</param>
        /// <param name="writeBack">Indicates whether column is write back enabled or not.</param>
        public void AddMappedColumns(string extCol, string classCol, bool writeBack, string clearValue, string clearValueExpression)
        {
            // Besides storing the mapping, this scans the clear-value expression for bracketed
            // names that must also be read from the object.
            MappedColumn mappedColumn = new MappedColumn
            {
                ExternalColumn = extCol,
                ClassColumn = classCol,
                WriteBack = writeBack,
                ClearValue = clearValue,
                ClearValueExpression = clearValueExpression
            };
            _mappedColumns.Add(mappedColumn);

            if (!string.IsNullOrEmpty(mappedColumn.ClearValueExpression))
            {
                mappedColumn.ColumnNamesInClearValueExpression = new List<string>();
                try
                {
                    // The group captures the text between square brackets: for "[Size]-[Spec]" the
                    // names are "Size" and "Spec". Each new name joins the linked class
                    // properties, so it becomes required for AreAllLinkedValuesPresent and
                    // reported by IsClassColumnLinked.
                    Regex regex = new Regex(@"\[(/?\w*[^]\[]*)\]", RegexOptions.IgnoreCase);
                    for (Match match = regex.Match(mappedColumn.ClearValueExpression); match.Success; match = match.NextMatch())
                    {
                        string columnName = match.Groups[1].Value;
                        if (!_linkedClassProperties.Contains(columnName))
                        {
                            _linkedClassProperties.Add(columnName);
                        }
                        // Kept distinct here, so "[Size] [Size]" stores "Size" only once.
                        if (!mappedColumn.ColumnNamesInClearValueExpression.Contains(columnName))
                        {
                            mappedColumn.ColumnNamesInClearValueExpression.Add(columnName);
                        }
                    }
                }
                catch (ArgumentException)
                {
                }
            }
        }
        /// <summary>
        /// Appends speciified column to the mapped Acad Object property list
        /// </summary>
        /// <param name="extCol">External column name.</param>
        public void AddMappedAcadPropColumn(string extCol)
        {
            // This mapping only adds its column to the set fetched at load time.
            MappedAcadPropertyColumn mappedColumn = new MappedAcadPropertyColumn
            {
                ExternalColumn = extCol
            };
            _mappedAcadPropertyColumns.Add(mappedColumn);
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Determines whether current column is linked or not.
        /// </summary>
        /// <param name="classColumn">Checked column name.</param>
        /// <returns>True if required column is linked, false othersise.</returns>
        public bool IsClassColumnLinked(string classColumn)
        {
            // StringCollection.Contains compares strings exactly, so the match is case-sensitive.
            return _linkedClassProperties.Contains(classColumn);
        }

        /// <summary>
        /// Determines whether current column is mapped or not.
        /// </summary>
        /// <param name="classColumn">Checked column name.</param>
        /// <returns>True if required column is mapped, false othersise.</returns>
        public bool IsClassColumnMapped(string classColumn)
        {
            // A property counts as mapped either as a mapping's class column or as a name used
            // inside a clear-value expression; the null check covers mappings added without an
            // expression.
            foreach (MappedColumn mappedColumn in _mappedColumns)
            {
                if (mappedColumn.ClassColumn == classColumn)
                {
                    return true;
                }

                if (!string.IsNullOrEmpty(mappedColumn.ClearValueExpression) &&
                    mappedColumn.ColumnNamesInClearValueExpression != null &&
                    mappedColumn.ColumnNamesInClearValueExpression.Contains(classColumn))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Gets the rows matching the specified property accessor
        /// </summary>
        /// <param name="row">Property acessor.</param>
        /// <returns>Found external rows.</returns>
        public DataRow[] GetMatchingExternalRows(IPropertyAccessor row, bool allLinkedValuesMustBePresent)
        {
            // Pre-checks linked values only when both the caller and the filter ask for it, and
            // then returns null rather than an empty array; in every other case the filter decides
            // and may itself return null.
            AssureExternalDataTableLoaded(false);

            if (allLinkedValuesMustBePresent && _dataFilter.RequiresAllLinkedValues)
            {
                if (!AreAllLinkedValuesPresent(row))
                {
                    return null;
                }
            }
            
            return _dataFilter.SelectRows(_externalDataTable, row, allLinkedValuesMustBePresent);
        }

        /// <summary>
        /// Determines whether all linked class columns in the given 
        /// PnPRow have value (non-null and non empty)
        /// </summary>
        /// <param name="obj">PnPRow to be check.</param>
        /// <returns>True if all class columns have value, false if atleast one doesn't have value.</returns>
        public bool AreAllLinkedValuesPresent(IPropertyAccessor obj)
        {
            // Stops at the first property that is null or whose string form is empty; with no
            // linked properties the result is true.
            foreach (string linkedClassProperty in _linkedClassProperties)
            {
                object value = obj[linkedClassProperty];
                if (value == null || string.IsNullOrEmpty(value.ToString()))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Checks the linked class values in the given AcDbObject
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="emptyLinkedClassProperties">Collection of all empty linked class properties</param>
        /// <returns></returns>
        public bool AreAllLinkedValuesPresent(IPropertyAccessor obj, out List<string> emptyLinkedClassProperties)
        {
            // Unlike the overload above, this checks every property and collects all the empty
            // ones, so the caller can report them together.
            emptyLinkedClassProperties = new List<string>();
            foreach (string linkedClassProperty in _linkedClassProperties)
            {
                object value = obj[linkedClassProperty];
                if (value == null || string.IsNullOrEmpty(value.ToString()))
                {
                    emptyLinkedClassProperties.Add(linkedClassProperty);
                }
            }
            return emptyLinkedClassProperties.Count == 0;
        }

        /// <summary>
        /// With no linked properties this returns true, as AreAllLinkedValuesPresent does, so both
        /// can be true at once.
        /// </summary>
        public bool AreAllLinkedValuesEmpty(IPropertyAccessor obj)
        {
            foreach (string linkedClassProperty in _linkedClassProperties)
            {
                object value = obj[linkedClassProperty];
                if (value != null && !string.IsNullOrEmpty(value.ToString()))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Gets mapped external data table row for the given PnPRow.
        /// </summary>
        /// <param name="obj">PnPRow</param>
        /// <returns>Mapped DataRow or null if row is not found.</returns>
        public DataRow GetMappedDataRow(IPropertyAccessor obj)
        {
            // Narrows the rows first by the filter, then keeps the first one whose mapped columns
            // all agree with the object; null when either step finds nothing.
            DataRow[] matchingRows = GetMatchingExternalRows(obj, true);    //this call assures external table is loaded
            if (matchingRows == null || matchingRows.Length == 0)
            {
                return null;
            }

            DataRow returnRow;
            // Passing null for the property set compares every mapped column.
            if (!MatchClassRow(obj, matchingRows, null, out returnRow))
            {
                return null;
            }

            return returnRow;
        }

        public bool MatchClassRow(IPropertyAccessor obj, DataRow[] extRows, StringCollection classPropertiesToCheck)
        {
            DataRow matchingRow;
            return MatchClassRow(obj, extRows, classPropertiesToCheck, out matchingRow);
        }

        /// <summary>
        /// Tries rows in order and returns the first one on which every mapping in scope compares
        /// equal. When a non-empty property set is given, only mappings whose class column is in it
        /// are in scope. If no mapping is in scope, the first row matches; an empty row array gives
        /// false.
        /// </summary>
        public bool MatchClassRow(IPropertyAccessor obj, DataRow[] extRows, StringCollection classPropertiesToCheck, out DataRow mappedRow)
        {
            try
            {
                mappedRow = null;
                bool filterOnlyPassedColumns = classPropertiesToCheck != null && classPropertiesToCheck.Count > 0;
                foreach (DataRow dataRow in extRows)
                {
                    bool isRowMatching = true;
                    foreach (MappedColumn mappedColumn in _mappedColumns)
                    {
                        if (!filterOnlyPassedColumns || classPropertiesToCheck.Contains(mappedColumn.ClassColumn))
                        {
                            //Get external column value
                            object val = null;
                            bool extColPresent = false;
                            if (dataRow != null)
                            {
                                val = dataRow[mappedColumn.ExternalColumn];
                                extColPresent = true;
                            }

                            if (extColPresent)
                            {
                                string classVal = null;
                                Type classType = null;

                                //Get class property value
                                object objectValue = obj[mappedColumn.ClassColumn];
                                if (objectValue != null)
                                {
                                    classVal = objectValue.ToString();
                                    classType = objectValue.GetType();
                                }

                                //Compare them
                                string strcolval = Utils.ExternalValueToString(val, classType);
                                // The runtime type of the class value controls how the external
                                // value is turned into a string and compared; a null class value
                                // passes a null type.
                                if (!Utils.AreEqual(classVal, strcolval, classType))
                                {
                                    isRowMatching = false;
                                    break;
                                }
                            }
                        }
                    }

                    //found mapped row
                    if (isRowMatching)
                    {
                        mappedRow = dataRow;
                        return isRowMatching;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return false;
        }

        /// <summary>
        /// Writes through only the first write-back mapping for the property and returns false if
        /// there is none. Returns true only when a cell value actually changed and was recorded.
        /// currentvalue is the property's value before the change and is used to tell apart rows
        /// that share the same linked values.
        /// </summary>
        public bool SetExternalColumnValue(IPropertyAccessor propAccessor, string classProperty, object value, object currentvalue)
        {
            //Find first write back mapping for this class property
            string externalColumn = null;
            foreach (MappedColumn mappedColumn in _mappedColumns)
            {
                if (mappedColumn.ClassColumn == classProperty)
                {
                    if (mappedColumn.WriteBack)
					{
						externalColumn = mappedColumn.ExternalColumn;
						break;
					}
                }
            }

            if (string.IsNullOrEmpty(externalColumn))
            {
                return false;
            }

            AssureExternalDataTableLoaded(false);

            DataRow matchingRow = null;

            //1. Get Matching External Row
            DataRow[] matchingRows = GetMatchingExternalRows(propAccessor, true);
            if (matchingRows != null)
            {
                // A single row is used directly. With several rows, the mapped columns are
                // compared with currentvalue standing in for the property being set. For example,
                // two rows share Tag "P-1" with Size 50 and 80; a current Size of 50 selects the
                // first. If nothing matches, the first row is used.
                if (matchingRows.Length == 1)
                {
                    matchingRow = matchingRows[0];
                }
                else if (matchingRows.Length > 1)
                {
                    matchingRow = MatchClassRow(propAccessor, matchingRows, classProperty, currentvalue);
                    if (matchingRow == null)
                    {
                        matchingRow = matchingRows[0];
                    }
                }
            }
            
            //2. Set external column value
            if (matchingRow != null && !Utils.AreEqual(matchingRow[externalColumn], value))
            {
                //open edit mode
                try
                {
                    // The edit is bracketed so that a failure can be rolled back with CancelEdit;
                    // the exception is rethrown and the change list is left untouched.
                    matchingRow.BeginEdit();
                    matchingRow[externalColumn] = value;
                    matchingRow.EndEdit();

                    //a cell is being changed for the first time
                    if (_changedRows.ContainsKey(matchingRow))
                    {
                        // Each column is recorded once per row; these entries decide what
                        // SaveExternalDataChanges commits and what a reload replays.
                        if (!_changedRows[matchingRow].Contains(externalColumn))
                        {
                            _changedRows[matchingRow].Add(externalColumn);
                        }
                    }
                    else //a new row is being changed
                    {
                        StringCollection stringColl = new StringCollection();
                        stringColl.Add(externalColumn);

                        _changedRows.Add(matchingRow, stringColl);
                    }
                    return true;
                }
                catch (Exception)
                {
                    // Do not change anything 
                    matchingRow.CancelEdit();
                    throw;
                }
            }
            return false;
        }

        /// <summary>
        /// Does nothing when the table has never loaded or nothing changed. AcceptChanges runs only
        /// after the commit returns, which resets row states and makes the current values the new
        /// originals. If the commit throws, the edits stay pending.
        /// </summary>
        public void SaveExternalDataChanges()
        {
            if (_externalDataTable == null)
            {
                return;
            }
            
            //nothing to update
            if (_changedRows.Count == 0)
            {
                return;
            }

            _extDataSource.CommitDataTableChanges(_externalDataTable, _changedRows, LinkedExternalColumns);
            _externalDataTable.AcceptChanges();
            _changedRows.Clear();
        }

        /// <summary>
        /// Does not load the table; before the first load _externalDataTable is null and this call
        /// throws. Clone returns the columns without rows.
        /// </summary>
        public DataTable GetExternalDataTableStructure()
        {
            return _externalDataTable.Clone();
        }

        /// <summary>
        /// Reloads the data source
        /// </summary>
        public void ReloadData()
        {
            // Forces a fresh fetch; pending edits are carried over by
            // AssureExternalDataTableLoaded.
            AssureExternalDataTableLoaded(true);
        }

        public bool HasChanges()
        {
            return _changedRows.Count > 0;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Variant used during write-back: it checks every mapped column and substitutes
        /// currentValue for columnName. Any exception is swallowed and returns null, and the caller
        /// then falls back to the first row.
        /// </summary>
        private DataRow MatchClassRow(IPropertyAccessor propAccessor, DataRow[] extRows, string columnName, object currentValue)
        {
            try
            {
                foreach (DataRow dataRow in extRows)
                {
                    bool isRowMatching = true;
                    foreach (MappedColumn mappedColumn in _mappedColumns)
                    {
                        //Get external column value
                        object val = null;
                        bool extColPresent = false;
                        if (dataRow != null)
                        {
                            val = dataRow[mappedColumn.ExternalColumn];
                            extColPresent = true;
                        }

                        if (extColPresent)
                        {
                            string classVal = null;
                            Type classType = null;
                            string strcolval = null;

                            if (mappedColumn.ClassColumn == columnName)
                            {
                                // A null currentValue gives a null value and type, compared the
                                // same way as a null object property.
                                classVal = currentValue?.ToString();
                                classType = currentValue?.GetType();
                            }
                            else
                            {
                                //Get class property value
                                object val2 = propAccessor[mappedColumn.ClassColumn];
                                if (val2 != null)
                                {
                                    classVal = val2.ToString();
                                    classType = val2.GetType();
                                }
                            }

                            //Compare them
                            strcolval = Utils.ExternalValueToString(val, classType);

                            if (!Utils.AreEqual(classVal, strcolval, classType))
                            {
                                isRowMatching = false;
                                break;
                            }
                        }
                    }

                    //found matching row
                    if (isRowMatching)
                    {
                        return dataRow;
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Linear scan that keeps rows whose fields equal fieldValues position by position; with no
        /// field names every row matches.
        /// </summary>
        private DataRow[] SelectRows(DataTable table, StringCollection fieldNames, ObjectCollection fieldValues)
        {
            List<DataRow> selectedRows = new List<DataRow>();
            foreach (DataRow dataRow in table.Rows)
            {
                bool rowMatched = true;
                for (int i = 0; i < fieldNames.Count; i++)
                {
                    string fieldName = fieldNames[i];
                    if (!Utils.AreEqual(fieldValues[i], dataRow[fieldName]))
                    {
                        rowMatched = false;
                        break;
                    }
                }
                if (rowMatched)
                {
                    selectedRows.Add(dataRow);
                }
            }

            return selectedRows.ToArray();
        }

        /// <summary>
        /// Passing false loads the table only if it is missing, leaving existing data and pending
        /// changes alone. Passing true drops the cached table, fetches again and carries over
        /// pending edits.
        /// </summary>
        private void AssureExternalDataTableLoaded(bool reloadExternalData)
        {
            //Keep original table to restore changes after reload
            DataTable originalTable = _externalDataTable;

            // The old table is disposed here, but its rows are still read below through
            // originalTable to copy the edits.
            if (reloadExternalData && _externalDataTable != null)
            {
                _externalDataTable.Dispose();
                _externalDataTable = null;
            }

            if (_externalDataTable == null)
            {
                // The column list is computed now, so mappings added after a load appear only
                // after a reload.
                _externalDataTable = _extDataSource.GetDataTable(_externalTableName, LinkedAndMappedExternalColumns);

                //refresh changes after reload
                Dictionary<DataRow, StringCollection> newChangedRows = new Dictionary<DataRow, StringCollection>();
                
                // Each old row that is still Modified and has recorded columns is matched to new
                // rows by its linked external column values, and its changed cells are copied onto
                // every match. For example, an old row with Tag "P-1" and an edited Status gives
                // that Status to each new row with Tag "P-1". Edits on rows with no match are
                // dropped.
                if (originalTable != null)
                {
                    ObjectCollection fieldValues = new ObjectCollection();
                    StringCollection linkedFieldNames = LinkedExternalColumns;
                    foreach (DataRow originalRow in originalTable.Rows)
                    {
                        // Rows already committed were reset by AcceptChanges in
                        // SaveExternalDataChanges, so they are not replayed.
                        if (originalRow.RowState == DataRowState.Modified
                            && _changedRows.ContainsKey(originalRow)
                            && _changedRows[originalRow].Count > 0)
                        {
                            fieldValues.Clear();
                            // Values are read in the same order as linkedFieldNames because
                            // SelectRows compares by position.
                            foreach (string linkedField in linkedFieldNames)
                                fieldValues.Add(originalRow[linkedField]);

                            //Find all rows in external data table that match the current original row

                            DataRow[] extRows = SelectRows(_externalDataTable, LinkedExternalColumns, fieldValues);

                            foreach (DataRow extRow in extRows)
                            {
                                try
                                {
                                    extRow.BeginEdit();
                                    foreach (string changeColumn in _changedRows[originalRow])
                                        extRow[changeColumn] = originalRow[changeColumn];

                                    extRow.EndEdit();

                                    // Several old rows can map to the same new row; their changed
                                    // columns are merged without duplicates.
                                    if (!newChangedRows.TryGetValue(extRow, out StringCollection changedColumns))
                                        newChangedRows.Add(extRow, changedColumns = new StringCollection());
                                    foreach (string changeColumn in _changedRows[originalRow])
                                        if (!changedColumns.Contains(changeColumn))
                                            changedColumns.Add(changeColumn);
                                }
                                catch (Exception)
                                {
                                    // Do not change anything 
                                    extRow.CancelEdit();
                                    // Rethrowing skips the swap below, so _changedRows still
                                    // refers to rows of the old table while the cache already
                                    // holds the new one.
                                    throw;
                                }

                            }
                        }
                    }
                }
                // The dictionary is replaced so its keys refer only to rows of the current table.
                _changedRows = newChangedRows;
            }
        }

        #endregion
    }					
					
					
}
