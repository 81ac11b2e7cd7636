/*
 * Presents the project's reports as a two-level tree: a root ReportNodeView without report data,
 * and one child node per report returned by the project's datalinks document. ReportInfo pairs a
 * project item with either a datalink or a report file path. Every call to GetChildNodes reads the
 * report list again, and RefreshChildNodes disposes the old children before refilling the same
 * collection. The view supplies neither a data table nor a connection, since both methods return
 * null.
 */
using System.Collections.Generic;
using FenroNor.AcPlant.Db.Datalinks;
using FenroNor.AcPlant.Db.DocProject;
using FenroNor.AcPlantCommon;
using FenroNor.AutoCadMgd.AcUtils;
using FenroNor.PlantToolLogger;
using FenroNor.PlantToolsCommon;
using FenroNor.PlantToolResources.Resources;

namespace FenroNor.AcPlant.DataViews
{
    internal class ProjectReportsDataView : HierarchicalDataView
    {
        /// <summary>
        /// Each constructor sets the project item plus exactly one of Datalink or ReportPath; the
        /// other stays null.
        /// </summary>
        internal class ReportInfo
        {
            public ReportInfo(XDocProject3dProjectItem xmlProjectItem, XRefDatalink datalink)
            {
                XProjectItem = xmlProjectItem;
                Datalink = datalink;
            }

            public ReportInfo(XDocProject3dProjectItem xmlProjectItem, string reportPath)
            {
                XProjectItem = xmlProjectItem;
                ReportPath = reportPath;
            }

            public XDocProject3dProjectItem XProjectItem { get; private set; }

            public XRefDatalink Datalink { get; private set; }

            public string ReportPath { get; }

            /// <summary>
            /// Prefers the datalink's data object name, then the project item's name, and otherwise
            /// returns an empty string.
            /// </summary>
            public string Name
            {
                get
                {
                    if (Datalink != null)
                    {
                        return Datalink.DataObject.Name;
                    }
                    return XProjectItem != null ? XProjectItem.Name : string.Empty;
                }
            }
        }

        public override string Name
        {
            get { return DbQuery.ProjectReportsView; }
        }

        protected override NodeView GetRoot()
        {
            // The root has no parent, table or report data; ReportNodeView.Name gives it a fixed
            // label.
            return new ReportNodeView(this, null, null, null);
        }

        internal override NodeViewCollection GetChildNodes(NodeView reportNode)
        {
            // Nodes of any other type get an empty collection and no error.
            if (!(reportNode is ReportNodeView))
            {
                return new NodeViewCollection();
            }


            NodeViewCollection reports = new NodeViewCollection();

            // Requires Database.ProjectDatalinks to be a ReportAndDataLinks; any other type makes
            // this cast throw.
            List<ReportInfo> projectReports = ((ReportAndDataLinks)Database.ProjectDatalinks).XProject3DPidDocument.GetProject3dAndPidXrefReports(Database.Database);
            foreach (ReportInfo report in projectReports)
            {
                // Each child gets the node being explored as its parent and no table.
                reports.Add(new ReportNodeView(this, reportNode as ReportNodeView, null, report));
            }
            return reports;
        }

        /// <summary>
        /// Refreshes the specified dbObjectView. If it has child views they will be refreshed too.
        /// </summary>
        /// <param name="dbObjectNode">The node view to be refreshed.</param>
        /// <param name="nodes">The child nodes.</param>
        internal override void RefreshChildNodes(NodeView dbObjectNode, NodeViewCollection nodes)
        {
            // The existing nodes are disposed first, and the caller's collection object is then
            // refilled so references to it stay valid.
            ClearAndDisposeNodes(nodes);
            foreach (NodeView node in GetChildNodes(dbObjectNode))
                nodes.Add(node);
        }

        internal override PelberaDataTable PrepareDataTable(NodeView nodeView)
        {
            var item = ((ReportNodeView)nodeView).ReportInfo;
            return null; 
        }

        internal override AqaDbConnection Connect()
        {
            return null;
        }
    }
}
