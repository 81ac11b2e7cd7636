using FenroNor.AcPlantCommon;
using FenroNor.AcPlantCommon.ACP;
using FenroNor.AcPlantCommon.Enums;
using FenroNor.AcPlantCommon.Exceptions;
using log4net;
using System;
using System.Collections.Generic;
using System.Data;

namespace FenroNor.AcPlant.DataViews
{
    /// <summary>
    /// Represents a tree-structured data view in a Plant CAD system where 
    /// each node in the hierarchy has its own data table.
    /// <para>This DataView allows a tree control, on the left side of the 
    /// form, to navigate to a DataGridView, or DataGridControl on the right 
    /// hand side, just like Windows file browser.</para>
    /// </summary>
    public abstract class HierarchicalDataView : DataView
    {
        private static ILog Log { get { return PlantToolLogger.LogHelper.Log(); } }
        /// <summary>
        /// Only set in constructors; stays false when an overload without the merge flag is used.
        /// </summary>
        public bool MergePipeAndSignalLineGroupRows { get; private set; }
        public bool MergeSymbolRows { get; private set; }

        public abstract NodeView GetRootNode();
        public abstract NodeViewCollection GetChildNodes(NodeView nodeView);
        public abstract PelberaDataTable PrepareDataTable(NodeView nodeView);
        public abstract List<PlantObjectId> GetNodeRowIds(NodeView nodeView);
        public abstract void RefreshChildNodes(NodeView nodeView, NodeViewCollection childNodes);

        /// <summary>
        /// Chains to the overload that takes no object-id filter and turns off line merging, which
        /// also sets the shared DrawingNumberDelimiter to null.
        /// </summary>
        protected HierarchicalDataView(IDatabase database, bool readOnlyMode, DataViewObjectType dataViewObjectType, INPOUtils npoxUtils)
            : this(database, readOnlyMode, null, dataViewObjectType, false, null, npoxUtils)
        {

        }

        /// <summary>
        /// Same as the filtered overload, with no object-id filter; it still overwrites the shared
        /// DrawingNumberDelimiter.
        /// </summary>
        protected HierarchicalDataView(IDatabase database, bool readOnlyMode, DataViewObjectType dataViewObjectType, bool mergePipeAndSignalLineGroupRows, string drawingNumberDelimiter, INPOUtils npoxUtils)
            : this(database, readOnlyMode, null, dataViewObjectType, mergePipeAndSignalLineGroupRows, drawingNumberDelimiter, npoxUtils)
        {

        }

        /// <summary>
        /// MergeSymbolRows and the shared SymbolDrawingNumberDelimiter are only set by this
        /// overload and the one it chains to; other overloads leave MergeSymbolRows false.
        /// </summary>
        protected HierarchicalDataView(IDatabase database, bool readOnlyMode, DataViewObjectType dataViewObjectType, bool mergePipeAndSignalLineGroupRows, string drawingNumberDelimiter, bool mergeSymbolRows, string symbolDrawingNumberDelimiter, INPOUtils npoxUtils)
            : this(database, readOnlyMode, null, dataViewObjectType, mergePipeAndSignalLineGroupRows, drawingNumberDelimiter, mergeSymbolRows, symbolDrawingNumberDelimiter, npoxUtils)
        {

        }

        /// <summary>
        /// Supports filtering of loaded data via a Select command, based on
        /// a filtered list of supplied Plant Object Ids.
        /// </summary>
        protected HierarchicalDataView(IDatabase database, bool readOnlyMode, List<PlantObjectId> filteredObjectIds, DataViewObjectType dataViewObjectType, INPOUtils npoxUtils)
            : base(database, readOnlyMode, filteredObjectIds, dataViewObjectType, npoxUtils)
        { }

        /// <summary>
        /// if mergePipeAndSignalLineGroupRows = true -> PipeRuns and SignalLineGroups are merged together and only one node exists in the Line Tree
        /// if mergePipeAndSignalLineGroupRows = false -> PipeRuns and SignalLineGroups are displayed separately and 2 nodes  exists in the Line Tree
        /// </summary>
        protected HierarchicalDataView(IDatabase database, bool readOnlyMode, List<PlantObjectId> filteredObjectIds, DataViewObjectType dataViewObjectType, bool mergePipeAndSignalLineGroupRows, string drawingNumberDelimiter, INPOUtils npoxUtils)
            : base(database, readOnlyMode, filteredObjectIds, dataViewObjectType, npoxUtils)
        {
            this.MergePipeAndSignalLineGroupRows = mergePipeAndSignalLineGroupRows;
            // DrawingNumberDelimiter is static, so every DataView shares one value and the most
            // recently constructed view's delimiter replaces the previous one.
            DataView.DrawingNumberDelimiter = drawingNumberDelimiter;
        }

        /// <summary>
        /// if mergeSymbolRows = true -> 2D and 3D Symbols are merged together and only one node exists in the Symbol Tree
        /// if mergeSymbolRows = false -> 2D an 3D Symbols are displayed separately and 2 nodes  exists in the Symbol Tree
        /// </summary>
        protected HierarchicalDataView(IDatabase database, bool readOnlyMode, List<PlantObjectId> filteredObjectIds, DataViewObjectType dataViewObjectType, bool mergePipeAndSignalLineGroupRows, string drawingNumberDelimiter, bool mergeSymbolRows, string symbolDrawingNumberDelimiter, INPOUtils npoxUtils)
            : base(database, readOnlyMode, filteredObjectIds, dataViewObjectType, npoxUtils)
        {
            this.MergePipeAndSignalLineGroupRows = mergePipeAndSignalLineGroupRows;
            DataView.DrawingNumberDelimiter = drawingNumberDelimiter;
            this.MergeSymbolRows = mergeSymbolRows;
            // Static like DrawingNumberDelimiter, so it affects every DataView, not only this one.
            DataView.SymbolDrawingNumberDelimiter = symbolDrawingNumberDelimiter;
        }
    }

    /// <summary>
    /// Holds one ColumnInfo per property definition; Add with a property already present throws,
    /// while the indexer replaces the entry.
    /// </summary>
    internal class ColumnFilters : Dictionary<IClassPropertyDefinition, ColumnInfo>
    {
    }
}
