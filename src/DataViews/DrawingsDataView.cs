/*
 * Produces a flat table of rows from the PnPDrawings table, shaped by column filters, sort orders
 * and a list of drawing GUIDs that callers register beforehand. AddColumnsInfo and AddDrawing only
 * store these settings. GetDataTable reads them to build one query whose filter joins every column
 * condition and then the drawing GUID group with and. It then captions each column with the
 * drawings label and the property's display name. Settings accumulate for the view's lifetime, so
 * each GetDataTable call applies everything added so far.
 */
using FenroNor.AcPlantCommon;
using FenroNor.AcPlantCommon.ACP;
using FenroNor.AcPlantCommon.Enums;
using FenroNor.PlantToolLogger;
using FenroNor.PlantToolResources.Resources;
using FenroNor.PlantToolsCommon.Sort;
using Autodesk.ProcessPower.DataObjects;
using log4net;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;

namespace FenroNor.AcPlant.DataViews
{
    public class DrawingsDataView : SimpleDataView
    {
        #region Private Member Variables
        /// <summary>
        /// Drawings class definition fetched once at construction; it checks column names in
        /// AddColumnsInfo and supplies the property names to select.
        /// </summary>
        readonly Database.ClassDefinition _dwgsTable;
        /// <summary>
        /// Column settings keyed by property definition; entries with a filter or a sort order
        /// shape the query.
        /// </summary>
        readonly ColumnFilters _columnFilters = new ColumnFilters();
        /// <summary>
        /// Drawing GUIDs added through AddDrawing, kept free of duplicates.
        /// </summary>
        readonly StringCollection _selectedDrawings = new StringCollection();
        #endregion Private Member Variables
        #region Private Properties
        static ILog Log { get { return LogHelper.Log(); } }
        #endregion Private Properties
        #region Constructor
        public DrawingsDataView(IDatabase database, INPOUtils npoxUtils)
            : base(database, true, DataViewObjectType.Po, npoxUtils)
        {
            _dwgsTable = Database.GetDrawingsClassDefinitionInternal();
        }
        #endregion Constructor

        /// <summary>
        /// Returns null when no table was produced. A column whose property display name is Number
        /// gets the drawings label, an underscore and Number; a column with no property definition
        /// uses its own column name instead.
        /// </summary>
        public override PelberaDataTable GetDataTable()
        {
            PelberaDataTable dataTable = PrepareDataTable();

            if (dataTable == null)
                return dataTable;

            IClassDefinition dwgClassDef = Database.GetDrawingsClassDefinition();

            foreach (DataColumn col in dataTable.Columns)
            {
                IClassPropertyDefinition propDef = dwgClassDef.GetProperty(col.ColumnName);
                string colName = (propDef != null) ? propDef.DisplayName : col.ColumnName;
                col.Caption = string.Format("{0}_{1}", PlantToolsResources.Drawings, colName);
            }
            return dataTable;
        }

        #region Public AcPlant Methods
        /// <summary>
        /// Each name must be a property of the drawings class, otherwise an AcPlantException is
        /// raised; entries processed before the failing one stay added.
        /// </summary>
        public void AddColumnsInfo(List<ColumnInfo> columnInfos)
        {
            if (columnInfos == null)
                throw new ArgumentNullException(nameof(columnInfos));

            foreach (ColumnInfo info in columnInfos)
            {
                IClassPropertyDefinition propDef = _dwgsTable.GetProperty(info.ColumnName);
                if (propDef == null)
                {
                    string message = string.Format(PlantToolsResources.ClassDefinitionColumnNotFound, info.ColumnName);
                    throw new AcPlantException(PlantToolsCommon.ErrorType.ClassDefinition, message);
                }
                _columnFilters.Add(propDef, info);
            }
        }

        public void AddDrawing(string drawingId)
        {
            if (string.IsNullOrEmpty(drawingId))
                throw new ArgumentException(PlantToolsResources.NullOrEmptyParameter, nameof(drawingId));

            // A GUID already present is not added again; the repeat is only logged as a warning.
            if (_selectedDrawings.IndexOf(drawingId) == -1)
                _selectedDrawings.Add(drawingId);
            else
                Log.Warn("[AddDrawing] - Drawing already added: " + drawingId);
        }
        #endregion Public AcPlant Methods
        public override void Dispose()
        {
        }

        #region Private Helper Methods
        /// <summary>
        /// Example: a filter "like 'P%'" on Name plus GUIDs A and B gives (Name like 'P%') and
        /// (PnPDrawingGuid='A' or PnPDrawingGuid='B'). Column filter text is appended unchanged
        /// after the column name.
        /// </summary>
        private PelberaDataTable PrepareDataTable()
        {
            PnPTableQuerySpecification tableQs = new PnPTableQuerySpecification("PnPDrawings");
            List<PnPSortItem> sortItems = new List<PnPSortItem>();
            string filter = "";

            if (_columnFilters != null && _columnFilters.Count > 0)
            {
                bool first = true;
                foreach (KeyValuePair<IClassPropertyDefinition, ColumnInfo> columnFilter in _columnFilters)
                {
                    if (!string.IsNullOrEmpty(columnFilter.Value.Filter))
                    {
                        if (first)
                            first = false;
                        else
                            filter += " and ";
                        filter += "(" + columnFilter.Key.Name + " " + columnFilter.Value.Filter + ")";
                    }
                    // Each column whose sort order is not None adds one sort item, in the order
                    // the settings are enumerated.
                    if (columnFilter.Value.SortOrder != SortOrderType.None)
                    {
                        PnPSortItem sortItem = new PnPSortItem() { SortColumn = columnFilter.Key.Name };
                        if (columnFilter.Value.SortOrder == SortOrderType.Ascending)
                            sortItem.SortDirection = System.ComponentModel.ListSortDirection.Ascending;
                        else if (columnFilter.Value.SortOrder == SortOrderType.Descending)
                            sortItem.SortDirection = System.ComponentModel.ListSortDirection.Descending;
                        sortItems.Add(sortItem);
                    }
                }
            }

            if (_selectedDrawings != null && _selectedDrawings.Count > 0)
            {
                string drawingFilter = "";
                bool first = true;
                foreach (string drawing in _selectedDrawings)
                {
                    if (first == false)
                        drawingFilter += " or ";
                    else
                        first = false;
                    drawingFilter += "PnPDrawingGuid='" + drawing?.Replace("'", "''") + "'";
                }

                // The drawing group is wrapped in parentheses before it is joined with and, so its
                // or terms cannot bind to the last column condition.
                if (!string.IsNullOrEmpty(filter))
                    filter = filter + " and (" + drawingFilter + ")";
                else
                    filter = drawingFilter;
            }

            PnPQueryDefinition queryDef = new PnPQueryDefinition() { QuerySpecification = tableQs };
            if (sortItems.Count > 0)
                queryDef.OrderBy = sortItems;
            if (!string.IsNullOrEmpty(filter))
                queryDef.Filter = filter;

            StringCollection colsToSelect = _dwgsTable.PropertiesNames;
            try
            {
                PnPQuery query = new PnPQuery(Database.PnPDatabase, queryDef);
                PnPDataView dataView = new PnPDataView(query);

                // The selected drawing GUIDs and the property names are passed on to the base
                // GetDataTable; any error is logged and rethrown as an AcPlantException.
                return GetDataTable(dataView, query.PrimaryTable.Name, colsToSelect, _selectedDrawings);
            }
            catch (Exception error)
            {
                Log.Error("[GetPnPDataView]", error);
                throw new AcPlantException(PlantToolsCommon.ErrorType.DataView,
                    string.Format(PlantToolsResources.Msg_FailedToGenerateViewData,
                        error.Message), error);
            }
        }
        #endregion Private Helper Methods
    }
}
