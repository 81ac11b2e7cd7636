/*
 * Runs ProjectUtils against a sample project opened through PlantApplication, which makes it the
 * current project that the static helpers read. Each test that opens a project closes it in
 * finally, so the next test starts with none open. The tests cover finding parts, drawings and
 * documents, and zooming, highlighting and restoring views. They also cover symbol attachment
 * points read from a drawing's blocks or from the project's symbol drawing, and creating classes
 * while rejecting bad names. Finally, they cover rows restored after the project audit removes
 * them, and row, line group and connection queries on piping objects.
 */
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.PnP3dObjects;
using Autodesk.ProcessPower.ProjectManager;
using Autodesk.ProcessPower.SpecDbModel;
using FenroNor.AcPlant.Project;
using FenroNor.AcPlantCommon.Enums;
using FenroNor.AcPlantCommon.Interfaces;
using FenroNor.PlantToolResources.Resources;

namespace FenroNor.AcPlant.Tests
{
    // J37: ProjectUtils inside the host: the current project, drawings, view, symbols, classes, the NPO audit and piping.
    public class ProjectUtilsTests
    {
        [Fact]
        public void CurrentProjectPartsAndTheProjectDrawingOfADocumentAreFound()
        {
            using (var folder = new TempFolder())
            {
                // AddPipingPart adds a Piping part to the Project.xml that Create returns, so both
                // the PnId and Piping lookups below resolve.
                var project = PlantApplication.OpenProject(SampleProject.AddPipingPart(SampleProject.Create(folder.Path)));
                try
                {
                    var pnid = ProjectUtils.GetCurrentProjectPnIdPart();
                    Assert.Same(project, ProjectUtils.GetCurrentPlantProject());
                    Assert.Same(project.ProjectParts["PnId"], pnid);
                    Assert.Same(project.ProjectParts["Piping"], ProjectUtils.GetCurrentProjectPart(ProjectPart.Piping));
                    Assert.Same(project.ProjectParts["Piping"].DataLinksManager, ProjectUtils.GetPipingDataLinksManager());
                    // GetProjectStandardType returns the standard as text, here with hyphens.
                    Assert.Equal("ISA-S5A-1984", ProjectUtils.GetProjectStandardType(pnid));
                    Assert.Equal("CurrentProjectOpenedEvent", ProjectUtils.GetProjectOpenedEvent().Name);

                    // The drawing file is created empty so OpenDrawing has a file to open.
                    var file = Path.Combine(folder.Path, "PID DWG", "PID001.dwg");
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllText(file, string.Empty);
                    // On the first call the document was not yet open, so wasOpen comes back
                    // false.
                    var doc = ProjectUtils.OpenDrawing(pnid, SampleProject.DrawingGuid, file, true, out var wasOpen);
                    Assert.Equal((file, false), (doc.Name, wasOpen));
                    Assert.True(ProjectUtils.DoesDocumentBelongToCurrentProjectPnIdPart(doc));
                    Assert.False(ProjectUtils.DoesDocumentBelongToCurrentProjectPipingPart(doc));

                    var dlm = pnid.DataLinksManager;
                    // An entity is linked to the P-103 row and to this drawing's id in the P&ID
                    // data links.
                    dlm.LinkObject(SampleDrawing.AddLine(doc.Database), dlm.GetPnPDatabase().Tables["Pump"].Select("Tag = 'P-103'")[0].RowId, dlm.GetDrawingId(SampleProject.DrawingGuid));
                    // FindProjectDrawingByActiveDocument returns the project drawing of the active
                    // document and passes its file name out through name.
                    var drawing = (PnPProjectDrawing)ProjectUtils.FindProjectDrawingByActiveDocument(out var name);
                    Assert.Equal((file, SampleProject.DrawingGuid), (name, ProjectUtils.GetDrawingGuid(drawing)));
                    // The lookup by drawing database finds the same drawing row as the lookup by
                    // active document.
                    Assert.Equal(drawing.RowId, ProjectUtils.FindProjectDrawingByDatabase(doc.Database).RowId);
                    // Another document is made active first. This shows that a second OpenDrawing
                    // returns the already open document, reports wasOpen, and makes it active
                    // again.
                    Application.DocumentManager.Add("Other.dwg");
                    Assert.Same(doc, ProjectUtils.OpenDrawing(pnid, SampleProject.DrawingGuid, file, true, out wasOpen));
                    Assert.True(wasOpen);
                    Assert.Same(doc, Application.DocumentManager.MdiActiveDocument);
                    // A new document that is not a project drawing gives null rather than a match.
                    Assert.Null(ProjectUtils.FindProjectDrawingByDocument(Application.DocumentManager.Add("Other.dwg")));
                }
                finally
                {
                    PlantApplication.CloseProject();
                }
            }
        }

        [Fact]
        public void ObjectIsZoomedHighlightedAndSelectedAndTheViewRestored()
        {
            var doc = Application.DocumentManager.Add("Zoom.dwg");
            // The line spans (8,2) to (12,6), so its extents are 4 by 4 centred on (10,4).
            var line = SampleDrawing.AddLine(doc.Database, 8, 2, 12, 6);
            var first = doc.Editor.GetCurrentView();

            // After the zoom the line is both highlighted and the implied selection.
            ProjectUtils.ZoomToObject(doc, line, true, true);
            Assert.True(Entity(line).IsHighlighted);
            Assert.Equal(new[] { line }, doc.Editor.ImpliedSelection);
            var view = doc.Editor.GetCurrentView();
            // ZoomToObject centres on (10,4) with a 12 by 12 view, three times the line's extent.
            Assert.Equal((10.0, 4.0, 12.0, 12.0), (view.CenterPoint.X, view.CenterPoint.Y, view.Height, view.Width));

            // RestoreView returns to the view saved before the zoom; only the centre is compared.
            ProjectUtils.RestoreView(doc);
            Assert.Equal(first.CenterPoint, doc.Editor.GetCurrentView().CenterPoint);
            // ZoomToPoint centres on the point with the given width, here 2, checked through X and
            // width.
            ProjectUtils.ZoomToPoint(doc, new Point3d(5, 5, 0), 2);
            Assert.Equal((5.0, 2.0), (doc.Editor.GetCurrentView().CenterPoint.X, doc.Editor.GetCurrentView().Width));
            // Even after two zooms, RestoreFirstView goes back to the view from before the first
            // one.
            ProjectUtils.RestoreFirstView(doc);
            Assert.Equal(first.Height, doc.Editor.GetCurrentView().Height);

            // This clears the highlight that the zoom set.
            ProjectUtils.UnhighlightPreviousObjects(doc);
            Assert.False(Entity(line).IsHighlighted);

            // Clearing the implied selection lets the next assert show that ZoomObjects selects
            // the line itself.
            doc.Editor.SetImpliedSelection(new ObjectId[0]);
            ProjectUtils.ZoomObjects(doc, line, true, true);
            Assert.True(Entity(line).IsHighlighted);
            Assert.Equal(new[] { line }, doc.Editor.ImpliedSelection);
            view = doc.Editor.GetCurrentView();
            // ZoomObjects uses the same centre but a 5 by 5 view, not ZoomToObject's 12 by 12.
            Assert.Equal((10.0, 4.0, 5.0, 5.0), (view.CenterPoint.X, view.CenterPoint.Y, view.Height, view.Width));
        }

        [Fact]
        public void SymbolAttachmentPointsComeFromTheBlocksDynamicPropertiesInTheDrawingOrTheProjectSymbols()
        {
            using (var folder = new TempFolder())
            {
                var project = PlantApplication.OpenProject(SampleProject.Create(folder.Path));
                try
                {
                    // Symbol info is cached statically. Clearing it here, midway and in finally
                    // keeps results of other tests and of the first half from leaking into
                    // lookups.
                    ProjectUtils.SymbolInfoCacheClear();
                    var doc = Application.DocumentManager.Add("Symbols.dwg");
                    var asset = SampleDrawing.AddAsset(SampleDrawing.Fill(doc.Database));
                    Assert.True(ProjectUtils.GetSymbolInfo(doc, asset, out SymbolInfo info, out var symbolName));
                    // The attachment points lie at -1 and 1 on X around the insertion, with scale
                    // on insert and a factor of 2, all read from the block's dynamic properties.
                    Assert.Equal((SampleDrawing.PumpStyle, new Point3d(-1, 0, 0), new Point3d(1, 0, 0), true, 2.0),
                        (symbolName, info.OffsetAp1, info.OffsetAp2, info.ScaleOnInsert, info.ScaleFactor));
                    Assert.True(ProjectUtils.GetAssetInfo(doc, asset, out var position, out _));
                    Assert.Equal(new Point3d(10, 5, 0), position);
                    // The pump asset is not a segment breaker.
                    Assert.False(ProjectUtils.IsSegmentBreaker(doc, asset));
                    // TankStyle is not defined in this filled drawing, so the lookup fails.
                    Assert.False(ProjectUtils.GetSymbolInfo(doc, SampleDrawing.TankStyle, out info));

                    // Clearing the cache again makes the next lookups use the project's symbol
                    // drawing instead of the cached results from this drawing.
                    ProjectUtils.SymbolInfoCacheClear();
                    // Setting SymbolAndStyleDwg makes the project's symbol drawing the source for
                    // a plain document with no blocks.
                    project.ProjectParts["PnId"].SymbolAndStyleDwg = SampleDrawing.Create();
                    var plain = Application.DocumentManager.Add("Plain.dwg");
                    Assert.True(ProjectUtils.GetSymbolInfo(plain, SampleDrawing.PumpStyle, out var ap1, out var ap2, out var scaleOnInsert));
                    Assert.Equal((new Point3d(-1, 0, 0), new Point3d(1, 0, 0), true), (ap1, ap2, scaleOnInsert));
                    // This overload also returns the class of the symbol's style; TankStyle
                    // belongs to Equipment.
                    Assert.True(ProjectUtils.GetSymbolInfo(plain, SampleDrawing.TankStyle, out bool _, out string className));
                    Assert.Equal("Equipment", className);
                }
                finally
                {
                    ProjectUtils.SymbolInfoCacheClear();
                    PlantApplication.CloseProject();
                }
            }
        }

        [Fact]
        public void ClassIsCreatedWithDisplayNameAndTheBaseClassSymbols()
        {
            using (var folder = new TempFolder())
            {
                var project = PlantApplication.OpenProject(SampleProject.Create(folder.Path));
                try
                {
                    var pnid = project.ProjectParts["PnId"];
                    var symbols = pnid.SymbolAndStyleDwg = SampleDrawing.Create();
                    // A second call with the same base and name still returns true. The later
                    // StringTables.xml check shows it replaces the display name.
                    Assert.True(ProjectUtils.CreateClass(pnid, "Pump", "DosingPump", "Dosing Pump", false));
                    Assert.True(ProjectUtils.CreateClass(pnid, "Pump", "DosingPump", "Dosing pump", false));

                    var pnp = pnid.DataLinksManager.GetPnPDatabase();
                    // The new class derives from Pump in the PnP database.
                    Assert.Equal("Pump", pnp.Tables["DosingPump"].BaseTable.Name);
                    // The new class gets a symbol named with its own name as prefix plus the base
                    // class's pump style.
                    Assert.Equal(new[] { "DosingPump_" + SampleDrawing.PumpStyle }, StyleTagUtils.GetClassSymbolNames(pnp, symbols, "DosingPump", false).Cast<string>());
                    // The display name is written to StringTables.xml in the project folder.
                    Assert.Contains("Value=\"Dosing pump\"", File.ReadAllText(Path.Combine(folder.Path, "StringTables.xml")));
                }
                finally
                {
                    PlantApplication.CloseProject();
                }
            }
        }

        [Theory]
        [InlineData("Pump", "1Pump", nameof(PlantToolsResources.CreateClasses_NewClassNameStartsWithNumber))]
        [InlineData("Pump", "Dosing Pump", nameof(PlantToolsResources.CreateClasses_NewClassNameInvalidChars))]
        [InlineData("Pump", "PnPPump", nameof(PlantToolsResources.CreateClasses_NewClassNameStartsWithPnP))]
        [InlineData("Pump", "", nameof(PlantToolsResources.CreateClasses_NewClassNameEmpty))]
        [InlineData("Pump", "Equipment", nameof(PlantToolsResources.CreateClasses_NewClassAlreadyDefinedDifferentBase))]
        public void ClassIsNotCreatedForABadNameOrAnotherBase(string baseClass, string className, string message)
        {
            using (var folder = new TempFolder())
            {
                var project = PlantApplication.OpenProject(SampleProject.Create(folder.Path));
                try
                {
                    var ex = Assert.Throws<System.Exception>(() => ProjectUtils.CreateClass(project.ProjectParts["PnId"], baseClass, className, "New class", false));
                    // Each message is formatted with the offending text and "EngineeringItems".
                    // For PnPPump the text is the prefix "PnP", and for Equipment it is a class
                    // already defined under another base.
                    Assert.Equal(string.Format(PlantToolsResources.ResourceManager.GetString(message), className == "PnPPump" ? "PnP" : className, "EngineeringItems"), ex.Message);
                }
                finally
                {
                    PlantApplication.CloseProject();
                }
            }
        }

        [Fact]
        public void RowRemovedByTheProjectAuditIsRestoredWithItsLinkAndRelationships()
        {
            using (var folder = new TempFolder())
            {
                // Module events are attached so that a removal inside AUDITPROJECT is noticed and
                // reverted. They are detached in finally.
                ProjectUtils.AttachAllModuleEvents();
                var project = PlantApplication.OpenProject(SampleProject.AddPipingPart(SampleProject.Create(folder.Path, db =>
                {
                    SampleProject.AddRelationshipType(db, "LineGroupEquipment", "LineGroup", "Equipment");
                    // The setup relates the single line group row to P-101.
                    SampleProject.Relate(db, "LineGroupEquipment", db.Tables["PipeLineGroup"].Select()[0].RowId, db.Tables["Pump"].Select("Tag = 'P-101'")[0].RowId);
                })));
                try
                {
                    var dlm = project.ProjectParts["PnId"].DataLinksManager;
                    var pumps = dlm.GetPnPDatabase().Tables["Pump"];
                    int p101 = pumps.Select("Tag = 'P-101'")[0].RowId, p102 = pumps.Select("Tag = 'P-102'")[0].RowId;
                    var lineGroup = dlm.GetPnPDatabase().Tables["PipeLineGroup"].Select()[0].RowId;
                    var doc = Application.DocumentManager.Open(Path.Combine(folder.Path, "PID DWG", "PID001.dwg"), false);

                    // The same RemoveRow behaves differently by command: inside AUDITPROJECT the
                    // row comes back, and inside ERASE the removal stays, as the asserts show.
                    doc.RunCommand("AUDITPROJECT", () => dlm.RemoveRow(p101));
                    doc.RunCommand("ERASE", () => dlm.RemoveRow(p102));

                    var restored = pumps.Select("Tag = 'P-101'").Single();
                    // The restored row has a new RowId but keeps its tag, description and flow.
                    Assert.NotEqual(p101, restored.RowId);
                    Assert.Equal(("Feed pump", 12.5), ((string)restored["Description"], (double)restored["Flow"]));
                    // The restored row is linked to a drawing object again.
                    Assert.Equal(0x101, dlm.FindAcPpObjectIds(restored.RowId).Single().Handle);
                    // The line group relationship now points to the restored row instead of the
                    // removed one.
                    Assert.Equal(new[] { restored.RowId }, dlm.GetRelatedRowIds("LineGroupEquipment", "LineGroup", lineGroup, "Equipment"));
                    Assert.Empty(pumps.Select("Tag = 'P-102'"));
                }
                finally
                {
                    PlantApplication.CloseProject();
                    ProjectUtils.DetachAllModuleEvents();
                }
            }
        }

        [Fact]
        public void RowRemovedByTheProjectAuditIsRestoredInTheFirstRoleOfARelationship()
        {
            using (var folder = new TempFolder())
            {
                ProjectUtils.AttachAllModuleEvents();
                var project = PlantApplication.OpenProject(SampleProject.AddPipingPart(SampleProject.Create(folder.Path, db =>
                {
                    SampleProject.AddRelationshipType(db, "EquipmentNozzle", "Equipment", "Nozzle");
                    // P-101 takes the first role, Equipment, and P-103 the second, Nozzle.
                    SampleProject.Relate(db, "EquipmentNozzle", SampleProject.Find(db, "Pump", "Tag", "P-101"), SampleProject.Find(db, "Pump", "Tag", "P-103"));
                })));
                try
                {
                    var dlm = project.ProjectParts["PnId"].DataLinksManager;
                    var pumps = dlm.GetPnPDatabase().Tables["Pump"];
                    int p101 = pumps.Select("Tag = 'P-101'")[0].RowId, p103 = pumps.Select("Tag = 'P-103'")[0].RowId;
                    var doc = Application.DocumentManager.Open(Path.Combine(folder.Path, "PID DWG", "PID001.dwg"), false);

                    doc.RunCommand("AUDITPROJECT", () => dlm.RemoveRow(p101));

                    var restored = pumps.Select("Tag = 'P-101'").Single();
                    // Querying from the Nozzle side finds the restored P-101 row, so the row is
                    // restored in the role it held.
                    Assert.Equal(new[] { restored.RowId }, dlm.GetRelatedRowIds("EquipmentNozzle", "Nozzle", p103, "Equipment"));
                }
                finally
                {
                    PlantApplication.CloseProject();
                    ProjectUtils.DetachAllModuleEvents();
                }
            }
        }

        [Fact]
        public void PipingObjectsGiveTheirRowsLineGroupAndConnections()
        {
            using (var folder = new TempFolder())
            {
                // The lambda captures these locals and assigns the new row ids while building the
                // piping database.
                int pipe1 = 0, pipe2 = 0, connector = 0, lineGroup = 0;
                var project = PlantApplication.OpenProject(SampleProject.AddPipingPart(SampleProject.Create(folder.Path), db =>
                {
                    pipe1 = SampleProject.AddRow(db, "Pipe", ("Tag", "PIPE-1"));
                    pipe2 = SampleProject.AddRow(db, "Pipe", ("Tag", "PIPE-2"));
                    connector = SampleProject.AddRow(db, "Connector");
                    lineGroup = SampleProject.AddRow(db, "P3dLineGroup", ("Tag", "LG-1"));
                    // Only pipe1 belongs to the line group; pipe2 is reached only through the
                    // connector.
                    SampleProject.Relate(db, "P3dLineGroupPartRelationship", lineGroup, pipe1);
                    // The connections run from pipe1 to the connector and from the connector to
                    // pipe2.
                    SampleProject.Relate(db, "P3dPartConnection", pipe1, connector);
                    SampleProject.Relate(db, "P3dPartConnection", connector, pipe2);
                }));
                try
                {
                    // The entities go into a new drawing database, not into an open document.
                    var db = new Autodesk.AutoCAD.DatabaseServices.Database(true, false);
                    var dlm = ProjectUtils.GetPipingDataLinksManager();
                    var drawingId = dlm.GetDrawingId(SampleProject.PipingDrawingGuid);
                    // Place appends the entity to model space, which gives it an ObjectId, then
                    // links that id to its row in the piping drawing.
                    ObjectId Place(Entity entity, int rowId)
                    {
                        using (var tr = db.TransactionManager.StartTransaction())
                            SampleDrawing.ModelSpace(db, tr).AppendEntity(entity);
                        dlm.LinkObject(entity.ObjectId, rowId, drawingId);
                        return entity.ObjectId;
                    }
                    ObjectId pipe1Id = Place(new Pipe(), pipe1), pipe2Id = Place(new Pipe(), pipe2), connectorId = Place(new Connector(), connector);

                    Assert.Equal(lineGroup, ProjectUtils.GetLineGroupRowId(pipe1Id));
                    // pipe2 is in no line group, so the result is 0.
                    Assert.Equal(0, ProjectUtils.GetLineGroupRowId(pipe2Id));
                    Assert.Equal(pipe2, ProjectUtils.GetPipingObjectRowId(pipe2Id));
                    Assert.Equal("Connector", ProjectUtils.GetPipingObjectClassName(connectorId));
                    Assert.Equal("PIPE-1", ProjectUtils.GetPipingObjectTag(pipe1Id));
                    Assert.True(ProjectUtils.IsPnP3dConnector(connectorId));
                    Assert.False(ProjectUtils.IsPnP3dConnector(pipe1Id));
                    // The connection is checked in one direction: from pipe1 to pipe2 through the
                    // connector it is found, and the reverse order gives false.
                    Assert.True(ProjectUtils.ArePartsConnected(pipe1Id, pipe2Id, db));
                    Assert.False(ProjectUtils.ArePartsConnected(pipe2Id, pipe1Id, db));
                    // An entity with no link gives row id 0.
                    Assert.Equal(0, ProjectUtils.GetPipingObjectRowId(SampleDrawing.AddLine(db)));

                    var port = new SpecPort();
                    // A port without MatchingPipeOd gives 0.0, and once the value is set it is
                    // returned as is.
                    Assert.Equal(0.0, ProjectUtils.GetMatchingPipeOD(port));
                    port.SetPropValue("MatchingPipeOd", 60.3);
                    Assert.Equal(60.3, ProjectUtils.GetMatchingPipeOD(port));
                }
                finally
                {
                    PlantApplication.CloseProject();
                }
            }
        }

        /// <summary>
        /// Reads the entity for the tests' IsHighlighted checks by opening it read-only in a short
        /// transaction.
        /// </summary>
        private static Entity Entity(ObjectId id)
        {
            using (var tr = id.Database.TransactionManager.StartTransaction())
                return (Entity)tr.GetObject(id, OpenMode.ForRead);
        }
    }
}
