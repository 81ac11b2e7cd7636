/*
 * Represents one node of an area-based tree of plant data, where NodeType decides how Name and
 * DisplayName are worked out: from the area name, the table name, the pipeline id or tag, or the
 * enum name itself. Each node carries a non-empty collection of drawing GUIDs, which both
 * constructors and the DwgGuids setter enforce. Replacing that collection calls CleanData, so the
 * next GetDataTable or GetRowIds call rebuilds the cached table and row ids. Pipeline id and tag
 * are set after construction, while the other values are fixed when the node is created.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using FenroNor.AcPlantCommon;
using FenroNor.PlantToolResources.Resources;

namespace FenroNor.AcPlant.DataViews
{
    internal class AreaNodeView : NodeView
    {
        /// <summary>
        /// Never null or empty after construction, which lets Name index element 0 for an Area node
        /// without a name.
        /// </summary>
        private StringCollection _dwgsGuids;

        /// <summary>
        /// The kind of node, which selects a branch in both Name and DisplayName.
        /// </summary>
        internal enum AreaNodeViewType
        {
            Root,
            Area,
            Equipment,
            Structure,
            Pipelines,
            Pipeline
        }

        /// <summary>
        /// Takes a ready data table, which the base stores so the first GetDataTable call returns
        /// it without asking the parent view.
        /// </summary>
        public AreaNodeView(AreaNodeViewType nodeType, string areaName, StringCollection dwgsGuids, 
            string tableName, HierarchicalDataView parentDataView, AreaNodeView baseClass, 
            PelberaDataTable dataTable)
            : base(parentDataView, baseClass, dataTable)
        {
            // Both null and an empty collection are rejected with ArgumentNullException.
            if (dwgsGuids == null || dwgsGuids.Count == 0) {
                throw new ArgumentNullException("dwgsGuids");
            }
            NodeType = nodeType;
            AreaName = areaName;
            _dwgsGuids = dwgsGuids;
            TableName = tableName;
        }

        /// <summary>
        /// Takes precomputed row ids; the data table stays null until GetDataTable first builds it.
        /// </summary>
        public AreaNodeView(AreaNodeViewType nodeType, string areaName, StringCollection dwgsGuids, 
            string tableName, HierarchicalDataView parentDataView, AreaNodeView baseClass,
            List<PlantObjectId> rowIds)
            : base(parentDataView, baseClass, rowIds)
        {
            if (dwgsGuids == null || dwgsGuids.Count == 0) {
                throw new ArgumentNullException("dwgsGuids");
            }
            NodeType = nodeType;
            AreaName = areaName;
            _dwgsGuids = dwgsGuids;
            TableName = tableName;
        }

        /// <summary>
        /// NodeViewCollection looks nodes up by this value. For example, an Area node with an empty
        /// AreaName and GUIDs {"A","B"} is named "A", and a Pipeline node with PipelinePnPID 42 is
        /// named "42".
        /// </summary>
        public override string Name
        {
            get 
            {
                switch (NodeType)
                {
                    case AreaNodeViewType.Structure:
                        return TableName;
                    case AreaNodeViewType.Pipeline:
                        return PipelinePnPID.ToString();
                    case AreaNodeViewType.Area:
                        if (String.IsNullOrEmpty(AreaName))
                            return _dwgsGuids[0];
                        return AreaName;
                    case AreaNodeViewType.Pipelines:
                        return NodeType.ToString();
                    case AreaNodeViewType.Equipment:
                        return TableName;
                    case AreaNodeViewType.Root:
                        return NodeType.ToString();
                    default:
                        // Reached only for values outside the six declared members, for example an
                        // integer cast to the enum.
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        public override string DisplayName
        {
            get
            {
                switch (NodeType)
                {
                    case AreaNodeViewType.Root:
                        return NodeType.ToString();
                    case AreaNodeViewType.Area:
                        if (String.IsNullOrEmpty(AreaName))
                            return  PlantToolsResources.NotSpecifiedArea;
                        return AreaName;
                    case AreaNodeViewType.Equipment:
                        return PlantToolsResources.Equipment; 
                    case AreaNodeViewType.Pipelines:
                        return PlantToolsResources.Pipelines; 
                    case AreaNodeViewType.Pipeline:
                        // A null, empty or "?" tag all show the unassigned-tag label.
                        if(String.IsNullOrEmpty(PipelineTag) || PipelineTag == "?")
                            return PlantToolsResources.UnassignedPipelineTag;
                        return PipelineTag;
                    case AreaNodeViewType.Structure:
                        // The cast needs a non-null AreaNodeView parent. Under an Area parent the
                        // node shows the generic structural label; under any other parent it shows
                        // the database's localized class name for TableName.
                        if (((AreaNodeView)_parentNode).NodeType != AreaNodeViewType.Area)
                            return _parentDataView.Database.GetLocalizedClassDisplayName(TableName);
                        return PlantToolsResources.Structural;
                    default:
                        // Unlike Name, an unknown kind falls back to the enum text instead of
                        // throwing.
                        return NodeType.ToString();
                }
            }
        }
        public override bool HasHierarchicalData
        {
            // Overrides the base default of true.
            get { return false; }
        }
        internal string TableName {get;}
        /// <summary>
        /// Defaults to 0 until set, so an unset Pipeline node is named "0".
        /// </summary>
        internal int PipelinePnPID {get; set;}

        internal string PipelineTag {get; set;}

        internal StringCollection DwgGuids {
            get { return _dwgsGuids; }
            // Rejects null or empty values. After the swap, CleanData disposes the cached table
            // and clears the row ids, so data built for the previous GUID set is not served again.
            set {
                if (value == null || value.Count == 0) {
                    throw new ArgumentNullException ();
                }
                _dwgsGuids = value;
                CleanData();
            }
        }
        internal AreaNodeViewType NodeType {get;}

        internal string AreaName { get;}
    }
}
