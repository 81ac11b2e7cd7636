/*
 * Builds each kind of data view over the views sample that Open prepares, walks its node tree, and
 * checks node names and tables against fixed expectations. Rows flattens tables into strings of
 * tag, drawing number and object type so that whole tables compare in one assertion. Each test
 * makes its own TempFolder and disposes the project and the views through using blocks. The
 * expected strings follow from the sample's pumps: P-101 has rows for PID-001 and PID-002, P-102
 * for PID-001, and P-103 has an empty drawing number, plus the two pumps Open adds.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using FenroNor.AcPlant.Database;
using FenroNor.AcPlant.DataViews;
using FenroNor.AcPlant.Project;
using FenroNor.AcPlantCommon;
using FenroNor.AcPlantCommon.Enums;
using FenroNor.PlantToolsCommon;
using FenroNor.PlantToolsCommon.Sort;

namespace FenroNor.AcPlant.Tests
{
    // J21-J26: the data views' trees and tables on the views sample (SampleProject.Views.cs) with two not-placed pumps.
    public class DataViewTests
    {
        // Opens the sample as the views' callers do (ACP database and acquisition rules loaded) and adds through the ACP
        // database a non-graphical NPO pump on PID001 and a graphical one on no drawing.
        private static PlantProject_ Open(TempFolder folder, out PlantDatabase db)
        {
            var project = new PlantProject_(SampleProject.CreateForViews(folder.Path), null, null, true, true);
            db = (PlantDatabase)project.PnIdProjectPart.Database;
            var pump = db.GetClassDefinition("Pump");
            // The two pumps added here have no tag, so they appear in the tables as
            // "|PID-001|NGNPO" and "||GNPO".
            db.ACPDatabaseInternal.AddNPO(pump, null, null, SampleProject.DrawingGuid, false, new User());
            db.ACPDatabaseInternal.AddNPO(pump, null, null, null, true, new User());
            return project;
        }

        // A table's rows as "tag|drawing number|object type", in row order.
        private static string[] Rows(DataTable table, string tag = "Tag", string number = "PnID") =>
            table.Rows.Cast<PelberaDataRow>().Select(r => $"{r[tag]}|{r[number]}|{r.PlantObjectType.ToStringFromType()}").ToArray();

        /// <summary>
        /// Walks three levels of child nodes by name, from the root down to the Pump class node,
        /// which every view that keeps the class tree shares.
        /// </summary>
        private static NodeView Pumps(HierarchicalDataView view) =>
            view.GetRootNode().GetChildNodes()["EngineeringItems"].GetChildNodes()["Equipment"].GetChildNodes()["Pump"];

        [Fact]
        public void ProjectDataViewShowsTheClassTreeWithEachObjectOncePerDrawing()
        {
            using (var folder = new TempFolder())
            using (Open(folder, out var db))
            using (var view = new ProjectDataView(db, true, DataViewObjectType.AnyPlantObjectType, null))
            {
                var root = view.GetRootNode();
                // The root node is the base class, and its children keep the order
                // EngineeringItems, then PipeLineGroup.
                Assert.Equal("PnPBase", root.Name);
                Assert.Equal(new[] { "EngineeringItems", "PipeLineGroup" }, root.GetChildNodes().Select(n => n.Name));
                // Name is the class name and DisplayName its caption, so the two differ here.
                Assert.Equal("Engineering Items", root.GetChildNodes()[0].DisplayName);
                var pumps = Pumps(view);
                var table = pumps.GetDataTable();
                // The table has one row per object and drawing, so P-101 appears twice; its
                // PID-002 row comes last, after the pumps that have no drawing.
                Assert.Equal(new[] { "P-101|PID-001|PO", "P-102|PID-001|PO", "P-103||PO", "|PID-001|NGNPO", "||GNPO", "P-101|PID-002|PO" }, Rows(table));
                // The node's ids are the table's ids with duplicates removed, so the second P-101
                // row adds no id.
                Assert.Equal(table.GetRowObjectIds().Distinct(), pumps.GetRowIds());
                // There are five ids for six rows, and each id keeps its object type, so PO, NGNPO
                // and GNPO stay apart.
                Assert.Equal(new[] { "PO", "PO", "PO", "NGNPO", "GNPO" }, pumps.GetRowIds().Select(id => id.ObjectType.ToStringFromType()));
            }
        }

        /// <summary>
        /// Each flag keeps only the rows of its own type, and in the Po case P-101 is still listed
        /// once per drawing.
        /// </summary>
        [Theory]
        [InlineData(DataViewObjectType.Po, "P-101|PID-001|PO,P-102|PID-001|PO,P-103||PO,P-101|PID-002|PO")]
        [InlineData(DataViewObjectType.NgnPo, "|PID-001|NGNPO")]
        [InlineData(DataViewObjectType.GnPo, "||GNPO")]
        public void ObjectTypesOfTheViewChooseTheRowsAndIds(DataViewObjectType types, string expected)
        {
            using (var folder = new TempFolder())
            using (Open(folder, out var db))
            using (var view = new ProjectDataView(db, true, types, null))
            {
                var pumps = Pumps(view);
                Assert.Equal(expected, string.Join(",", Rows(pumps.GetDataTable())));
                Assert.Equal(pumps.GetDataTable().GetRowObjectIds().Distinct(), pumps.GetRowIds());
            }
        }

        [Fact]
        public void FilteredObjectIdsLimitTreeAndTables()
        {
            using (var folder = new TempFolder())
            using (Open(folder, out var db))
            {
                // Builds P-102's id from its Pump row with the SmartObject type, and the view then
                // shows that object as a PO row.
                var p102 = new PlantObjectId(db.PnPDatabase.Tables["Pump"].Select("Tag = 'P-102'")[0].RowId, PlantObjectType.SmartObject);
                using (var view = new ProjectDataView(db, true, new List<PlantObjectId> { p102 }, DataViewObjectType.AnyPlantObjectType, null))
                {
                    // With only P-102 allowed, branches that hold none of the listed objects drop
                    // out, so PipeLineGroup is missing from the root.
                    Assert.Equal(new[] { "EngineeringItems" }, view.GetRootNode().GetChildNodes().Select(n => n.Name));
                    Assert.Equal(new[] { "P-102|PID-001|PO" }, Rows(Pumps(view).GetDataTable()));
                }
            }
        }

        [Fact]
        public void MergedRowsJoinTheDrawingNumbersWithTheLineGroupOrSymbolDelimiter()
        {
            using (var folder = new TempFolder())
            using (Open(folder, out var db))
            {
                var both = new StringCollection { SampleProject.DrawingGuid, SampleProject.Drawing2Guid };
                // Both views get the same merge settings, and the expected rows show ';' joining a
                // line group's drawings and '/' joining a symbol's.
                var views = new HierarchicalDataView[]
                {
                    new ProjectDataView(db, true, DataViewObjectType.Po, true, ";", true, "/", null),
                    new DrawingDataView(db, true, both, DataViewObjectType.Po, true, ";", true, "/", null)
                };
                foreach (var view in views)
                    using (view)
                    {
                        // P-101's two rows merge into one that carries both numbers, and Take(2)
                        // compares only that row and P-102's.
                        Assert.Equal(new[] { "P-101|PID-001/PID-002|PO", "P-102|PID-001|PO" }, Rows(Pumps(view).GetDataTable()).Take(2));
                        // Line group 100 is on both drawings, so its one row carries
                        // "PID-001;PID-002".
                        Assert.Equal(new[] { "100|PID-001;PID-002|PO" }, Rows(view.GetRootNode().GetChildNodes()["PipeLineGroup"].GetDataTable()));
                    }
            }
        }

        [Fact]
        public void DrawingDataViewShowsTheObjectsOfItsDrawingsWithTheirNumbers()
        {
            using (var folder = new TempFolder())
            using (Open(folder, out var db))
            using (var view = new DrawingDataView(db, true, new StringCollection { SampleProject.DrawingGuid }, DataViewObjectType.AnyPlantObjectType, null))
            {
                var root = view.GetRootNode();
                Assert.Equal(new[] { "EngineeringItems", "PipeLineGroup" }, root.GetChildNodes().Select(n => n.Name));
                Assert.Equal(new[] { "Equipment", "PipeLines" }, root.GetChildNodes()[0].GetChildNodes().Select(n => n.Name));
                var pumps = Pumps(view);
                // Only objects on PID-001 are listed, the NGNPO pump among them; P-103, the GNPO
                // pump and the PID-002 rows are absent.
                Assert.Equal(new[] { "P-101|PID-001|PO", "P-102|PID-001|PO", "|PID-001|NGNPO" }, Rows(pumps.GetDataTable()));
                // No Distinct is needed here because with one drawing each object has a single
                // row.
                Assert.Equal(pumps.GetDataTable().GetRowObjectIds(), pumps.GetRowIds());
                Assert.Equal(new[] { "L-1|PID-001|PO" }, Rows(root.GetChildNodes()[0].GetChildNodes()["PipeLines"].GetDataTable()));
            }
        }

        [Fact]
        public void DrawingDataViewListsTheTasksOfAClassThatTheAcpDatabaseLacks()
        {
            // Passes false where Open passes true, and then creates the ACP database itself, after
            // the ACPlantTools folder exists.
            using (var folder = new TempFolder())
            using (var project = new PlantProject_(SampleProject.CreateForViews(folder.Path), null, null, false, true))
            {
                var db = (PlantDatabase)project.PnIdProjectPart.Database;
                Directory.CreateDirectory(Path.Combine(folder.Path, "ACPlantTools"));
                db.CreateACPDatabase();
                // Compressor is added to the PnP database only after the ACP database was made, so
                // the ACP copy has no such table, as the next assertion checks.
                SampleProject.AddClass(db.PnPDatabase, "Compressor", "Equipment", "Compressor", false);
                db.PnPDatabase.AcceptSchemaChanges();
                Assert.False(db.ACPDatabaseInternal.PnPDatabase.Tables.Contains("Compressor"));
                var cache = new NpoTaskCache();
                // Registers one Compressor task on PID001 for the P&ID part, which is the only
                // source of rows for that class.
                cache.AddTask("Compressor", SampleProject.DrawingGuid, ProjectPart.PnId);
                using (var view = new DrawingDataView(db, true, new StringCollection { SampleProject.DrawingGuid }, DataViewObjectType.AnyPlantObjectType, cache))
                {
                    var equipment = view.GetRootNode().GetChildNodes()["EngineeringItems"].GetChildNodes()["Equipment"].GetChildNodes();
                    // The Compressor node's row ids carry the cache's task GUIDs, in the same
                    // order as its keys.
                    Assert.Equal(cache.Tasks.Keys, equipment["Compressor"].GetRowIds().Select(id => id.TaskGuid));
                }
            }
        }

        /// <summary>
        /// Rebuilds a CustomDataView from the P&amp;ID part's first stored custom view: drawing
        /// scope maps to Document and any other scope to Project, and each level is copied as its
        /// object name and property.
        /// </summary>
        private static CustomDataView CustomView(PlantProject_ project, PlantDatabase db)
        {
            var item = ((ProjectPart_)project.PnIdProjectPart).GetCustomViews()[0];
            var info = new CustomDataView.CustomViewInfo(item.IsDrawingScope ? DataViewScope.Document : DataViewScope.Project, item.Name);
            foreach (var level in item.Levels)
                info.AddLevel(level.ObjectName, level.Property);
            return new CustomDataView(db, true, info, false, DataViewObjectType.AnyPlantObjectType, null);
        }

        [Fact]
        public void CustomViewGroupsThePlacedObjectsByItsLevels()
        {
            using (var folder = new TempFolder())
            using (var project = Open(folder, out var db))
            using (var view = CustomView(project, db))
            {
                var root = view.GetRootNode();
                Assert.Equal("By description", root.DisplayName);
                var groups = root.GetChildNodes();
                // Groups are named "property - value", and objects with no value fall into "???",
                // where both tagless pumps end up.
                Assert.Equal(new[] { "Description - Feed pump", "Description - Spare pump", "Description - ???" }, groups.Select(n => n.Name));
                var flows = groups[0].GetChildNodes();
                // The second level splits the Feed pump group by Flow, and only P-101's 12.5
                // occurs there.
                Assert.Equal(new[] { "Flow - 12.5" }, flows.Select(n => n.Name));
                // Passes Description as the second column, so the middle field is the grouped
                // value and not a drawing number.
                Assert.Equal(new[] { "P-101|Feed pump|PO" }, Rows(flows[0].GetDataTable(), "Tag", "Description"));
                Assert.Equal(new[] { "|NGNPO", "|GNPO" }, groups[2].GetDataTable().Rows.Cast<PelberaDataRow>().Select(r => $"{r["Tag"]}|{r.PlantObjectType.ToStringFromType()}"));
            }
        }

        [Fact]
        public void RefreshedCustomViewRegroupsChangedObjects()
        {
            using (var folder = new TempFolder())
            using (var project = Open(folder, out var db))
            using (var view = CustomView(project, db))
            {
                var root = view.GetRootNode();
                // Builds the child nodes before the edit, so the assertions after Refresh show
                // regrouping and not a first build.
                root.GetChildNodes();
                // Giving P-102 the Feed pump description moves it next to P-101 and empties the
                // Spare pump group, which then disappears.
                db.PnPDatabase.Tables["Pump"].Select("Tag = 'P-102'")[0]["Description"] = "Feed pump";
                root.Refresh(true);
                Assert.Equal(new[] { "Description - Feed pump", "Description - ???" }, root.GetChildNodes().Select(n => n.Name));
                // The merged group holds two ids, P-101 and P-102.
                Assert.Equal(2, root.GetChildNodes()[0].GetRowIds().Count);
            }
        }

        /// <summary>
        /// Collects every report of the P&amp;ID part by name and resolved file, and limits the
        /// view to Po objects.
        /// </summary>
        private static ProjectReportsDataView ReportsView(PlantProject_ project, PlantDatabase db)
        {
            var reports = new Collection<ProjectReportsDataView.ReportInfo>();
            foreach (var report in ((ProjectPart_)project.PnIdProjectPart).GetReports())
                reports.Add(new ProjectReportsDataView.ReportInfo(report.Name, report.ResolvedFileName));
            return new ProjectReportsDataView(db, true, reports, DataViewObjectType.Po, null);
        }

        [Fact]
        public void ReportsViewRunsEachReportQueryFile()
        {
            using (var folder = new TempFolder())
            using (var project = Open(folder, out var db))
            using (var view = ReportsView(project, db))
            {
                var root = view.GetRootNode();
                Assert.Equal("Project Reports", root.Name);
                Assert.Equal(new[] { "Pumps", "Lost" }, root.GetChildNodes().Select(n => n.Name));
                // Report columns are named class.property, and P-103's missing Flow prints as an
                // empty field.
                Assert.Equal(new[] { "P-103|", "P-102|8", "P-101|12.5" }, root.GetChildNodes()["Pumps"].GetDataTable().Rows.Cast<DataRow>().Select(r => $"{r["Pump.Tag"]}|{r["Pump.Flow"]}"));
                // The Lost node is still listed; the missing file raises an error only when its
                // table is requested.
                var ex = Assert.Throws<AcPlantException>(() => root.GetChildNodes()["Lost"].GetDataTable());
                Assert.Equal(ErrorType.ReportFileNotFound, ex.ErrorType);
            }
        }

        [Fact]
        public void MultiClassTableJoinsTheClassesFilteredSortedAndPerDrawing()
        {
            using (var folder = new TempFolder())
            using (Open(folder, out var db))
            {
                var view = new MultiClassDataView(db, null, true, DataViewObjectType.AnyPlantObjectType, true, null);
                view.AddClassDefinition("Pump");
                view.AddClassDefinition("PipeLineGroup");
                // The "> 5" filter drops P-103 and the pumps without a Flow, and the ascending
                // sort puts P-102 (8) before P-101 (12.5), which keeps one row per drawing.
                view.AddColumnInfo("Pump", new ColumnInfo { ColumnName = "Flow", Filter = "> 5", SortOrder = SortOrderType.Ascending });
                var table = view.GetDataTable();
                // A row has only one of the two tag columns, so joining them shows whichever is
                // set; ACP_ClassOrder is 1 for Pump and 2 for PipeLineGroup, following the order
                // the classes were added.
                Assert.Equal(new[] { "P-102|PID-001|PO|1", "P-101|PID-001|PO|1", "P-101|PID-002|PO|1", "100|PID-001|PO|2", "100|PID-002|PO|2" },
                    table.Rows.Cast<DataRow>().Select(r => $"{r["EngineeringItems_Tag"]}{r["PipeLineGroup_Tag"]}|{r["PnPDrawings_PnID"]}|{r["ACP_ObjectType"]}|{r["ACP_ClassOrder"]}"));
                // The column is named after its table but captioned Drawings_PnID.
                Assert.Equal("Drawings_PnID", table.Columns["PnPDrawings_PnID"].Caption);

                // Limited to PID002, so only P-101's row on that drawing remains.
                view = new MultiClassDataView(db, new StringCollection { SampleProject.Drawing2Guid }, true, DataViewObjectType.AnyPlantObjectType, false, null)
                    { MergeSymbolRows = true, SymbolRowsDrawingNumberDelimiter = "/", MergePipeAndSignalLineGroupRows = true, LineGroupDrawingNumberDelimiter = ";" };
                view.AddClassDefinition("Pump");
                Assert.Equal(new[] { "P-101|PID-002|PO" }, Rows(view.GetDataTable(), "EngineeringItems_Tag", "PnPDrawings_PnID"));
                view = new MultiClassDataView(db, null, true, DataViewObjectType.AnyPlantObjectType, false, null)
                    { MergeSymbolRows = true, SymbolRowsDrawingNumberDelimiter = "/", MergePipeAndSignalLineGroupRows = true, LineGroupDrawingNumberDelimiter = ";" };
                view.AddClassDefinition("Pump");
                view.AddClassDefinition("PipeLineGroup");
                // Merging joins P-101's numbers with '/' and the line group's with ';'; the
                // group's tag sits in PipeLineGroup_Tag, which leaves the first field empty.
                Assert.Equal(new[] { "P-101|PID-001/PID-002|PO", "P-102|PID-001|PO", "P-103||PO", "|PID-001|NGNPO", "||GNPO", "|PID-001;PID-002|PO" },
                    Rows(view.GetDataTable(), "EngineeringItems_Tag", "PnPDrawings_PnID"));
            }
        }

        [Fact]
        public void MultiClassTableTakesAQueryFileWithItsRelatedClasses()
        {
            using (var folder = new TempFolder())
            using (Open(folder, out var db))
            {
                var view = new MultiClassDataView(db, null, true, DataViewObjectType.AnyPlantObjectType, false, null);
                // The query file joins each pipe line to its related PipeLineGroup, so both lines
                // carry group 100's tag.
                view.AddClassDefinition("PipeLines", Path.Combine(folder.Path, "LinesWithGroups.xml"), new List<IClassDefinition> { db.GetClassDefinition("PipeLineGroup") });
                Assert.Equal(new[] { "L-1|PID-001|100", "L-2|PID-002|100" },
                    view.GetDataTable().Rows.Cast<DataRow>().Select(r => $"{r["EngineeringItems_Tag"]}|{r["PnPDrawings_PnID"]}|{r["PipeLineGroup_Tag"]}"));
            }
        }

        [Fact]
        public void DrawingsTableListsTheChosenDrawingsSorted()
        {
            using (var folder = new TempFolder())
            using (Open(folder, out var db))
            {
                var view = new DrawingsDataView(db, null);
                // The descending sort on PnID lists PID-002 before PID-001.
                view.AddColumnsInfo(new List<ColumnInfo> { new ColumnInfo { ColumnName = "PnID", SortOrder = SortOrderType.Descending } });
                var table = view.GetDataTable();
                Assert.Equal(new[] { "PID-002|PID002.dwg", "PID-001|PID001.dwg" }, table.Rows.Cast<DataRow>().Select(r => $"{r["PnID"]}|{r["Dwg Name"]}"));
                Assert.Equal("Drawings_PnID", table.Columns["PnID"].Caption);

                // Once a drawing is added, only the added drawings are listed.
                view.AddDrawing(SampleProject.DrawingGuid);
                Assert.Equal(new[] { "PID-001" }, view.GetDataTable().Rows.Cast<DataRow>().Select(r => r["PnID"]));
                // An unknown column name is rejected as soon as it is added, with the
                // ClassDefinition error type.
                var ex = Assert.Throws<AcPlantException>(() => view.AddColumnsInfo(new List<ColumnInfo> { new ColumnInfo { ColumnName = "Nope" } }));
                Assert.Equal(ErrorType.ClassDefinition, ex.ErrorType);
            }
        }
    }
}
