/*
 * Represents one level of a multi-level grouping that has an explicit name, display name, level
 * index, table name and filter, and that always starts from precomputed row ids. When the database
 * has changed or a refresh is forced, Refresh first discards the cached row ids and data table of
 * every ancestor, then runs the base refresh on this node. As a result, parent levels rebuild
 * their rows the next time they are read.
 */
using System.Collections.Generic;
using FenroNor.AcPlantCommon;

namespace FenroNor.AcPlant.DataViews
{
    class LevelNodeView : NodeView
    {
        private readonly string _name;
        private readonly string _displayName;

        private readonly int _levelIndex;
        private readonly string _tableName;
        private readonly string _filter;

        internal LevelNodeView(HierarchicalDataView parentDataView, LevelNodeView baseView, int levelIndex,
            string name, string displayName, List<PlantObjectId> rowIds, string tableName, string filter)
            : base(parentDataView, baseView, rowIds)
        {
            _levelIndex = levelIndex;
            _name = name;
            _displayName = displayName;
            _tableName = tableName;
            _filter = filter;
        }

        public override string Name
        {
            get { return _name; }
        }
        public override string DisplayName
        {
            get { return _displayName; }
        }

        public string TableName
        {
            get { return _tableName; }
        }

        public override void Refresh(bool forceRefresh)
        {
            // Only the database write time is checked here. base.Refresh then applies its own
            // check, which can also use the internal change time.
            if (forceRefresh || _parentDataView.Database.GetLastWriteTime() > _dataTableSyncTime) 
            {
                // The cast assumes every ancestor is a LevelNodeView; any other parent type throws
                // InvalidCastException.
                if (ParentNode != null)
                {
                    ((LevelNodeView)ParentNode).RefreshRowsAndData();
                }
                base.Refresh(forceRefresh);
            }
        }

        internal int LevelIndex
        {
            get { return _levelIndex; }
        }

        internal string Filter
        {
            get { return _filter; }
        }

        /// <summary>
        /// Sets the row ids.
        /// </summary>
        /// <param name="rowIds">The row ids.</param>
        internal void SetRowIds(List<PlantObjectId> rowIds)
        {
            // Replaces the cached ids and leaves the data table and sync time unchanged.
            _rowIds = rowIds;
        }

        /// <summary>
        /// Clears the references to this node's cached rows and table, then does the same for each
        /// ancestor in turn. The recursion stops at the root, where ParentNode is null.
        /// </summary>
        private void RefreshRowsAndData()
        {
            _rowIds = null;
            _dataTable = null;
            
            if (ParentNode != null)
            {
                ((LevelNodeView)ParentNode).RefreshRowsAndData();
            }
        }
    }
}
