/*
 * Represents either the root of the project-reports tree or a single report described by a
 * ReportInfo. Name comes from the ReportInfo when present. Otherwise a root node gets a fixed
 * label and any other node gets an empty name. DisplayName asks the project localization manager
 * for a report display name and falls back to Name when that lookup is skipped or returns nothing.
 */
using System;
using FenroNor.AcPlantCommon;

namespace FenroNor.AcPlant.DataViews
{
    internal class ReportNodeView : NodeView
    {
        private readonly ProjectReportsDataView.ReportInfo _reportInfo;

        internal ReportNodeView(HierarchicalDataView parentDataView, ReportNodeView baseView, PelberaDataTable dataTable,
            ProjectReportsDataView.ReportInfo reportProjectItem)
            : base(parentDataView, baseView, dataTable)
        {
            _reportInfo = reportProjectItem;
        }

        public override string Name
        {
            get
            {
                // A node holding report data uses its name even when it is the root.
                if (_reportInfo != null)
                {
                    return _reportInfo.Name;
                }
                if (ParentNode == null)
                {
                    return "Project Reports";
                }
                return string.Empty;
            }
        }

        public override string DisplayName
        {
            get
            {
                string displayName = null;
                // The lookup is skipped when there is no localization manager or the name is
                // empty. A null or empty localized result also falls back to Name.
                if (_parentDataView.Database.ProjectLocalizationManager != null && !String.IsNullOrEmpty(Name))
                {
                    displayName = _parentDataView.Database.ProjectLocalizationManager.GetReportDisplayName(Name);
                }
                if (!String.IsNullOrEmpty(displayName))
                {
                    return displayName;
                }
                return Name;
            }
        }

        public override bool HasHierarchicalData
        {
            // Overrides the base default of true.
            get { return false; }
        }

        internal ProjectReportsDataView.ReportInfo ReportInfo
        {
            get { return _reportInfo; }
        }
    }
}
