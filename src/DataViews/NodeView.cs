/*
 * Base for every node in a HierarchicalDataView tree. Each node keeps its owning view and parent
 * node, and asks that view for its child nodes, data table and row ids only when first needed,
 * then caches them. Refresh compares the database's write and change times with
 * _dataTableSyncTime, drops the cached table and rows, and rebuilds explored children in place.
 * Dispose releases the table and recurses into children, and NodeViewCollection adds lookup by
 * Name.
 */
using FenroNor.AcPlantCommon;
using FenroNor.PlantToolsCommon;
using FenroNor.AutoCadMgd.AcUtils;
using System.ComponentModel;
using FenroNor.PlantToolLogger;
using System;
using FenroNor.PlantToolResources.Resources;
using System.Collections.Generic;

namespace FenroNor.AcPlant.DataViews
{
    public abstract class NodeView : IDisposable
    {
        private static log4net.ILog Log { get { return LogHelper.Log(); } }

        protected HierarchicalDataView _parentDataView;
        protected NodeView _parentNode;

        protected NodeViewCollection _childNodes;

        protected PelberaDataTable _dataTable;
        /// <summary>
        /// Set when the node is created, so a database write made after construction lets the first
        /// non-forced Refresh proceed.
        /// </summary>
        protected DateTime _dataTableSyncTime = DateTime.UtcNow;
        protected List<PlantObjectId> _rowIds;

        protected NodeView(HierarchicalDataView parentDataView, NodeView parentNode, PelberaDataTable dataTable)
        {
            // The owning view is required, but the parent node may be null; a null parent marks
            // the root through IsRoot.
            _parentDataView = parentDataView ?? throw new ArgumentNullException ("parentDataView");
            _parentNode = parentNode;
            _dataTable = dataTable;
        }

        protected NodeView (HierarchicalDataView parentDataView, NodeView parentNode, List<PlantObjectId> rowIds)
        {
            _parentDataView = parentDataView ?? throw new ArgumentNullException ("parentDataView");
            _parentNode = parentNode;
            // Nodes built this way have no table until GetDataTable prepares one.
            _rowIds = rowIds;
        }

        public abstract string Name { get; }
        public abstract string DisplayName { get; }
    
        public NodeView ParentNode
        {
            get { return _parentNode; }
        }

        public bool IsRoot
        {
            get { return _parentNode == null; }
        }

        public bool IsExplored
        {
            // True once GetChildNodes or SetChildNodes has stored a collection, even an empty one.
            get { return _childNodes != null; }
        }
    
        public virtual bool HasHierarchicalData { get { return true; } }

        /// <summary>
        /// Disposes the cached table and then each child recursively; the child collection itself
        /// stays assigned.
        /// </summary>
        public void Dispose()
        {
            if (_dataTable != null)
            {
                _dataTable.Dispose();
                _dataTable = null;
            }
            if (_childNodes != null)
            {
                foreach (var item in _childNodes)
                {
                    item.Dispose();
                }
            }
        }

        /// <summary>
        /// Unless forced, returns early when NeedsRefresh finds no newer database change. Otherwise
        /// it drops the cached table and row ids, and only for an explored node asks the view to
        /// rebuild the children.
        /// </summary>
        public virtual void Refresh(bool forceRefresh)
        {
            if (!forceRefresh)
            {
                if (!NeedsRefresh())
                {
                    return;
                }
            }

            // we must refresh even if this is null because refreshing
            // child notes will create the data table
            if (_dataTable != null)
            {
                _dataTable.Dispose();
                _dataTable = null;
            }
            // new for Filter &  Data Table cache & incremental update
            _rowIds = null;

            if (_childNodes != null)
            {
                // The view refills this same collection object, so callers already holding it see
                // the new children.
                _parentDataView.RefreshChildNodes(this, _childNodes);
            }
            _dataTableSyncTime = DateTime.UtcNow;
        }

        public NodeViewCollection GetChildNodes()
        {
            // The first call asks the owning view; later calls return the same collection until
            // SetChildNodes or a refresh changes it.
            return _childNodes ?? (_childNodes = _parentDataView.GetChildNodes(this));
        }

        /// <summary>
        /// Gets the data table.
        /// </summary>
        /// <returns></returns>
        public PelberaDataTable GetDataTable()
    {
            try
            {
                // A null result from the view is not cached, so the next call asks again.
                return _dataTable ?? (_dataTable = _parentDataView. PrepareDataTable(this));
       }
            catch (AcPlantException ex)
            {
                // AcPlantException is logged and rethrown unchanged. Any other exception is logged
                // and wrapped in an AcPlantException carrying the original message.
                Log.Error("[GetDataTable]", ex);
                throw;
            }
            catch (Exception ex)
            {
                Log.Error("[GetDataTable]", ex);
                throw new AcPlantException(ErrorType.PlantToolCommandError, String.Format(PlantToolsResources.Msg_FailedToGenerateViewData, ex.Message), ex);
            }
        }

        /// <summary>
        /// Order of lookup: cached ids first. If there is no table, the view's direct id query is
        /// tried. If that still yields null, the ids are read from the table, which may be built
        /// for this. For example, a node constructed with a table skips the direct query and reads
        /// ids from that table.
        /// </summary>
        public virtual List<PlantObjectId> GetRowIds()
        {
            try
            {
                if (_rowIds != null)
                {
                    return _rowIds;
                }
                if (_dataTable == null)
                {
                    _rowIds = _parentDataView.GetNodeRowIds(this);
       }
                if (_rowIds == null)
                {
                    PelberaDataTable dt = GetDataTable();
                    if (dt != null)
                    {
                        _rowIds = dt.GetRowObjectIds();
                    }
                }
                return _rowIds;
            }
            catch (AcPlantException ex)
            {
                // Any AcPlantException, including those wrapped by GetDataTable, ends up as a null
                // result; other exception types propagate.
                Log.Warn("[GetRowIds] - caught away ex", ex);
            }
            return null;
        }

        /// <summary>
        /// Sets the child nodes.
        /// </summary>
        /// <param name="nodes">The node collection.</param>
        internal void SetChildNodes(NodeViewCollection nodes)
        {
            _childNodes = nodes;
        }

        /// <summary>
        /// Clears the same caches as Refresh, but does not touch the children or the sync time.
        /// </summary>
        protected void CleanData()
        {
            // clean cached vars
            if (_dataTable != null)
            {
                _dataTable.Dispose(); 
                _dataTable = null;
            }
            _rowIds = null;
        }

        private bool NeedsRefresh()
        {
            // Uses a strict comparison, so a change stamped exactly at the sync time does not
            // count.
            bool hasData = _parentDataView.Database.GetLastWriteTime() > _dataTableSyncTime;
            if (hasData)
            {
                return true;
            }

            // The internal database's change time is consulted only when no newer write time was
            // found and the internal database is present.
            if (_parentDataView.Database.ACPDatabaseInternal != null)
            {
                hasData = _parentDataView.Database.ACPDatabaseInternal.GetLastChangeTime() > _dataTableSyncTime;
            }
            return hasData;
        }
    }

    /// <summary>
    /// Name lookups are linear, case-sensitive and return the first match.
    /// </summary>
    public class NodeViewCollection : System.Collections.ObjectModel.Collection<NodeView>
	{
        public bool Contains(string name)
        {
            foreach (NodeView nv in this)
            {
                if (nv.Name == name)
                {
                    return true;
                }
            }
            return false;
        }

        public NodeView this[string name]
        {
            get
            {
                foreach (NodeView nv in this)
                {
                    if (nv.Name == name)
                    {
                        return nv;
                    }
                }
                // A missing name yields null instead of an exception.
                return null;
            }
        }
	}
}
