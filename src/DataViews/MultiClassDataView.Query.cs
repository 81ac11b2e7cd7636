/*
 * Builds the PnP query that lists one class's placed objects, each paired with the drawings its
 * data links point to. The column filters and sort items come from PrepareColumnsSortFilter, and
 * the drawing filter held in _drawingsFilter is ANDed onto them. Whether any drawings are selected
 * decides the join kind. The query specification comes from the class's query definition file when
 * there is one, from the group joins for PipeLineGroup and SignalLineGroup, or else from a
 * two-level join through PnPDataLinks.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using Autodesk.ProcessPower.DataObjects;
using FenroNor.AcPlantCommon;

namespace FenroNor.AcPlant.DataViews
{
    public partial class MultiClassDataView
    {
        /// <summary>
        /// The query of a class's placed objects in the project part's database, each joined to the drawings it is placed
        /// in (only to the selected drawings when some are), with the class's column filters and sort order. A class added
        /// with a query definition file takes its specification from that file, which joins the related classes whose
        /// columns are then selected too.
        /// </summary>
        private PnPQueryDefinition PreparePlacedObjectsClassQuery(IClassDefinition clsDef, ColumnFilters columnFilters)
        {
            string columnFilter;
            List<PnPSortItem> sortItems;
            PrepareColumnsSortFilter(columnFilters, out columnFilter, out sortItems);
            if (_drawingsFilter != null)
            {
                // The " and " is added only when a column filter exists, so "A = 1" becomes "A = 1
                // and (F)", while an empty filter becomes just "(F)".
                columnFilter = (string.IsNullOrEmpty(columnFilter) ? columnFilter : columnFilter + " and ") + "(" + _drawingsFilter + ")";
            }
            // An inner join drops objects with no link to a matching drawing, while a left outer
            // join keeps every row of the class table, its drawing columns null when unmatched.
            bool useInnerJoin = _selectedDrawings != null && _selectedDrawings.Count > 0;

            // TryGetValue leaves queryDefinitionFile null for a class with no entry, so fromFile
            // is then false.
            _queryDefinitionFiles.TryGetValue(clsDef.Name, out string queryDefinitionFile);
            bool fromFile = !string.IsNullOrEmpty(queryDefinitionFile);
            PnPQueryDefinition queryDef = new PnPQueryDefinition();
            if (fromFile)
            {
                queryDef.QuerySpecification = PnPQueryDefinition.FromXmlFile(queryDefinitionFile).QuerySpecification;
            }
            else if (clsDef.Name == "PipeLineGroup")
            {
                queryDef.QuerySpecification = PipeLineGroupJoinWithDrawings(null);
            }
            else if (clsDef.Name == "SignalLineGroup")
            {
                queryDef.QuerySpecification = SignalLineGroupJoinWithDrawings(null);
            }
            else
            {
                // Each data link row is matched to its drawing by comparing the link's DwgId with
                // the drawing's PnPID.
                PnPEqualJoinQuerySpecification dataLinkJoinWithDrawings = new PnPEqualJoinQuerySpecification()
                {
                    LeftQuerySpecification = new PnPTableQuerySpecification("PnPDataLinks"),
                    RightQuerySpecification = new PnPTableQuerySpecification("PnPDrawings"),
                    LeftJoinColumns = new StringCollection() { "DwgId" },
                    RightJoinColumns = new StringCollection() { PnPDatabase.PnPID },
                    JoinOperation = useInnerJoin ? JoinType.InnerJoin : JoinType.LeftOuterJoin
                };
                // The class table's PnPID is matched to the links' RowId, so an object linked into
                // three drawings yields three result rows.
                queryDef.QuerySpecification = new PnPEqualJoinQuerySpecification()
                {
                    LeftQuerySpecification = new PnPTableQuerySpecification(clsDef.Name),
                    RightQuerySpecification = dataLinkJoinWithDrawings,
                    LeftJoinColumns = new StringCollection() { PnPDatabase.PnPID },
                    RightJoinColumns = new StringCollection() { "RowId" },
                    JoinOperation = useInnerJoin ? JoinType.InnerJoin : JoinType.LeftOuterJoin
                };
            }

            // The order and the filter are set only when present; otherwise the definition's own
            // values are kept.
            if (sortItems.Count > 0)
            {
                queryDef.OrderBy = sortItems;
            }
            if (!string.IsNullOrEmpty(columnFilter))
            {
                queryDef.Filter = columnFilter;
            }
            queryDef.SelectList = PrepareSelectedColumns(clsDef, fromFile);
            if (clsDef.Name == "PipeLineGroup" || clsDef.Name == "SignalLineGroup")
            {
                // Grouping by every selected column returns rows with identical selected values
                // only once.
                queryDef.GroupBy = queryDef.SelectList;
            }
            return queryDef;
        }
    }
}
