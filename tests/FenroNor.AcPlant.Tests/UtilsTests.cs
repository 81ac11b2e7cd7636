/*
 * Checks the Utils helpers against temporary project folders, sample projects opened through
 * PlantApplication, and drawings added to Application.DocumentManager. Each test builds its input
 * on disk or in a drawing database, calls the helper and asserts on the result. A test that opens
 * a project closes it in a finally block, and one that changes TRUSTEDPATHS or the thread culture
 * restores it the same way, so state held by Application and PlantApplication does not carry into
 * later tests. WriteSpec supplies the spec sheet that the dimension test's pipes are looked up in.
 */
using System.IO;
using System.Globalization;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.PnP3dObjects;
using FenroNor.PlantToolsCommon;
using ProjectCollaborationType = FenroNor.BelvoVia.ProjectCollaborationType;

namespace FenroNor.AcPlant.Tests
{
    // J34: Utils: project collaboration type, support paths, dimension strings, drawing state, layers, project items.
    public class UtilsTests
    {
        /// <summary>
        /// The type follows the link file, not Project.xml: in the last case Project.xml still
        /// names CloudDocs, but with no DocumentServer.slnk the expected type is Regular, and a
        /// bare DocumentServer element in the link also gives Regular.
        /// </summary>
        [Theory]
        [InlineData("<CloudDocumentService Url=\"x\" />", "CloudDocs", ProjectCollaborationType.Cloud)]
        [InlineData("<VaultDocumentServer Server=\"x\" />", "Vault", ProjectCollaborationType.Vault)]
        [InlineData("<DocumentServer />", "CloudDocs", ProjectCollaborationType.Regular)]
        [InlineData(null, "CloudDocs", ProjectCollaborationType.Regular)]
        public void CollaborationTypeComesFromDocumentServerLinkAndProjectXml(string link, string server, ProjectCollaborationType expected)
        {
            using (var folder = new TempFolder())
            {
                // Project.xml is written in every case, so only the presence and content of the
                // link file vary between the rows.
                new System.Xml.Linq.XDocument(new System.Xml.Linq.XElement("Project", new System.Xml.Linq.XElement("DocumentServer", new System.Xml.Linq.XAttribute("Name", server))))
                    .Save(Path.Combine(folder.Path, "Project.xml"));
                // A null link means no link file is written at all.
                if (link != null)
                    File.WriteAllText(Path.Combine(folder.Path, "DocumentServer.slnk"), "<Link>\n  " + link + "\n</Link>");

                Assert.Equal(expected, Utils.GetProjectCollaborationType(folder.Path));
                // The three boolean helpers must agree with GetProjectCollaborationType:
                // collaboration means anything but Regular, and cloud and vault each match one
                // type.
                Assert.Equal(expected != ProjectCollaborationType.Regular, Utils.IsCollaborationProject(folder.Path));
                Assert.Equal(expected == ProjectCollaborationType.Cloud, Utils.IsCloudProject(folder.Path));
                Assert.Equal(expected == ProjectCollaborationType.Vault, Utils.IsVaultProject(folder.Path));
            }
        }

        [Fact]
        public void SupportPathsAreTheTrustedPathsThatExist()
        {
            using (var folder = new TempFolder())
            {
                var missing = Path.Combine(folder.Path, "missing");
                // Three entries: the existing folder, a folder that does not exist, and the same
                // folder upper-cased.
                Application.SetSystemVariable("TRUSTEDPATHS", string.Join(Path.PathSeparator.ToString(), folder.Path, missing, folder.Path.ToUpperInvariant()));
                try
                {
                    // Only one entry comes back: the missing folder is dropped, and so is the
                    // upper-cased repeat of the folder already returned.
                    Assert.Equal(new[] { folder.Path }, Utils.GetAutocadSuportPathCollection(AutoCADVersion.AutoCAD2027, PlantType.Piping));
                    // a trailing "\..." also trusts the subfolders: the folder itself is kept
                    Application.SetSystemVariable("TRUSTEDPATHS", Path.Combine(folder.Path, "..."));
                    // The expected path ends with the directory separator, so the "..." is cut off
                    // but the separator before it is kept.
                    Assert.Equal(new[] { folder.Path + Path.DirectorySeparatorChar }, Utils.GetAutocadSuportPathCollection(AutoCADVersion.AutoCAD2027, PlantType.Piping));
                }
                finally
                {
                    // Resetting to null keeps the temporary folder out of the trusted paths for
                    // later tests.
                    Application.SetSystemVariable("TRUSTEDPATHS", null);
                }
            }
        }

        [Fact]
        public void DimensionStringsComeFromTheSymbolsXDataOrTheSpecRow()
        {
            // Saved so the finally block can restore it after the switch to de-DE.
            var culture = Thread.CurrentThread.CurrentCulture;
            using (var folder = new TempFolder())
            {
                int supportRow = 0;
                // The Support row is added while the piping part is built; its row id is captured
                // for the row-based lookup and for linking the support.
                var project = PlantApplication.OpenProject(SampleProject.AddPipingPart(SampleProject.Create(folder.Path),
                    db => supportRow = SampleProject.AddRow(db, "Support", ("Tag", "S-1"))));
                try
                {
                    // The spec file name matches the Spec value set on the pipes below.
                    WriteSpec(Path.Combine(folder.Path, "Spec Sheets", "CS300.pspx"));
                    var doc = Application.DocumentManager.Add("PIPE001.dwg");
                    var db = doc.Database;
                    ObjectId support, inline, pipe, halfInch, bare;
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        // XData in DXF group codes: 1001 registers the application name, 1013 is a
                        // 3D point, 1070 a 16-bit integer, 1000 strings and 1040 reals, so L, D
                        // and H each precede their real value.
                        var data = new ResultBuffer(new TypedValue(1001, "PLANTPARTDATA"), new TypedValue(1013, new Point3d(2, 0, 0)), new TypedValue(1070, (short)8961),
                            new TypedValue(1000, "L"), new TypedValue(1040, 150.25), new TypedValue(1000, "D"), new TypedValue(1040, 50.0),
                            new TypedValue(1000, "__selector__"), new TypedValue(1000, "H"), new TypedValue(1040, 1.0));
                        var symbol = SampleDrawing.AddBlock(db, tr, "SUPPORT");
                        tr.GetObject(symbol, OpenMode.ForWrite).XData = data;
                        // VALVE holds no XData of its own; it only contains a reference to
                        // SUPPORT, so the inline asset's dimensions can only be found through that
                        // nested block.
                        var dynamicSymbol = SampleDrawing.AddBlock(db, tr, "VALVE");
                        ((BlockTableRecord)tr.GetObject(dynamicSymbol, OpenMode.ForWrite)).AppendEntity(new BlockReference(Point3d.Origin, symbol));
                        var modelSpace = SampleDrawing.ModelSpace(db, tr);
                        support = modelSpace.AppendEntity(new Support { SymbolId = symbol });
                        inline = modelSpace.AppendEntity(new InlineAsset { SymbolId = dynamicSymbol });
                        pipe = modelSpace.AppendEntity(new Pipe());
                        halfInch = modelSpace.AppendEntity(new Pipe());
                        // The bare pipe gets no spec or size, to cover the case with nothing to
                        // look up.
                        bare = modelSpace.AppendEntity(new Pipe());
                        // The 100 mm and 0.5 in sizes each match one spec row by diameter and
                        // unit; the 50 mm spec row matches neither pipe.
                        foreach (var (id, diameter) in new[] { (pipe, new NominalDiameter("mm", 100)), (halfInch, new NominalDiameter("in", 0.5)) })
                        {
                            var size = ((Pipe)tr.GetObject(id, OpenMode.ForWrite)).PartSizeProperties;
                            size.Spec = "CS300";
                            size.NominalDiameter = diameter;
                            size.SetPropValue("PartCategory", "Pipe");
                            size.SetPropValue("ShortDescription", "PIPE, SEAMLESS");
                        }
                        tr.Commit();
                    }
                    var dlm = project.ProjectParts["Piping"].DataLinksManager;
                    // Linking ties the support entity to its row, which is what lets
                    // GetDimensionsString(int) reach the support's symbol from the row id alone.
                    dlm.LinkObject(support, supportRow, dlm.GetDrawingId(SampleProject.PipingDrawingGuid));

                    // under a culture with decimal commas too, numbers are written and looked up in the invariant form
                    Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                    // Under de-DE the string still uses a period, and drops the trailing zero:
                    // 100, not 100.0 or 100,0. The expected L and D are twice the stored 150.25
                    // and 50.0.
                    Assert.Equal("L=300.5,D=100", Utils.GetDimensionsString(supportRow));
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        // Same string as the support, read through the SUPPORT reference nested in
                        // VALVE.
                        Assert.Equal("L=300.5,D=100", Utils.GetDimensionsString((Part)tr.GetObject(inline, OpenMode.ForRead)));
                        // Comes from the spec row's ContentGeometryParamDefinition for 100 mm, not
                        // from the 50 mm row listed first in the sheet.
                        Assert.Equal("OD=114.3,T=6.02", Utils.GetDimensionsString((Part)tr.GetObject(pipe, OpenMode.ForRead)));
                        Assert.Equal("OD=21.3,T=2.77", Utils.GetDimensionsString((Part)tr.GetObject(halfInch, OpenMode.ForRead)));
                        // A pipe with no spec row and no symbol XData yields null rather than an
                        // empty string.
                        Assert.Null(Utils.GetDimensionsString((Part)tr.GetObject(bare, OpenMode.ForRead)));
                    }
                }
                finally
                {
                    Thread.CurrentThread.CurrentCulture = culture;
                    PlantApplication.CloseProject();
                }
            }
        }

        [Fact]
        public void DrawingIsMarkedModifiedAndKnownByItsProjectDrawing()
        {
            using (var folder = new TempFolder())
            {
                var project = PlantApplication.OpenProject(SampleProject.Create(folder.Path));
                try
                {
                    var doc = Application.DocumentManager.Add("PID001.dwg");
                    var other = Application.DocumentManager.Add("Other.dwg");
                    // A freshly added drawing starts unmodified.
                    Assert.False(Utils.IsDrawingModified(doc));
                    Utils.ForceTouchedDrawingChanged(doc, true);
                    Assert.True(Utils.IsDrawingModified(doc));
                    // Reads the database modification flags directly to check the exact value
                    // ForceTouchedDrawingChanged sets.
                    Assert.Equal(4 | 16, Autodesk.ProcessPower.PnPInternalUtils.Utils.GetDbMod(doc.Database));

                    var dlm = project.ProjectParts["PnId"].DataLinksManager;
                    var drawingId = dlm.GetDrawingId(SampleProject.DrawingGuid);
                    var p103 = dlm.GetPnPDatabase().Tables["Pump"].Select("Tag = 'P-103'")[0].RowId;
                    // An entity in doc is linked to pump P-103 on the project drawing, before the
                    // drawing is identified.
                    dlm.LinkObject(SampleDrawing.AddLine(doc.Database), p103, drawingId);

                    Assert.True(Utils.IsPPDrawing(doc, out var guid));
                    Assert.Equal(SampleProject.DrawingGuid, guid);
                    // FindDocGuid returns the same guid as IsPPDrawing and also hands out the
                    // drawing id used for the link above.
                    Assert.Equal(SampleProject.DrawingGuid, Utils.FindDocGuid(doc, out var id));
                    Assert.Equal(drawingId, id);
                    // A drawing outside the project is not recognized, and its guid comes back
                    // null.
                    Assert.False(Utils.IsPPDrawing(other, out guid));
                    Assert.Null(guid);
                    // A P&ID drawing is not an ortho drawing.
                    Assert.False(Utils.IsOrthoDrawing(doc));
                }
                finally
                {
                    PlantApplication.CloseProject();
                }
            }
        }

        [Fact]
        public void LayerIsLockedUnlessItIsTheCurrentOrLayerZero()
        {
            var doc = Application.DocumentManager.Add("Layers.dwg");
            var db = doc.Database;
            ObjectId pumps;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The final true argument creates the Pumps layer, since the new drawing does not
                // have it yet.
                pumps = Database.DatabaseUtils.GetLayerId(db, tr, "Pumps", true);
                tr.Commit();
            }

            // Only this call passes updateNowView, so the two recorded screen updates can only
            // come from it.
            Utils.LockOrUnlockLayer(doc, true, pumps, updateNowView: true);
            // Layer zero stays unlocked by default, and this call adds no screen update of its
            // own.
            Utils.LockOrUnlockLayer(doc, true, db.LayerZero);
            Assert.True(Layer(db, pumps).IsLocked);
            Assert.False(Layer(db, db.LayerZero).IsLocked);
            Assert.Equal(new[] { "ApplyCurDwgLayerTableChanges", "Regen" }, doc.Editor.ScreenUpdates);

            db.Clayer = pumps;
            // With the default ignoreCurrent, the current layer is skipped and stays locked.
            Utils.LockOrUnlockLayer(doc, false, pumps);
            Assert.True(Layer(db, pumps).IsLocked);
            // With ignoreCurrent false, the current layer is unlocked as well.
            Utils.LockOrUnlockLayer(doc, false, pumps, ignoreCurrent: false);
            Assert.False(Layer(db, pumps).IsLocked);
            // lockZero is the only way tested here to lock layer zero.
            Utils.LockOrUnlockLayer(doc, true, db.LayerZero, lockZero: true);
            Assert.True(Layer(db, db.LayerZero).IsLocked);
        }

        [Fact]
        public void AllItemsAreCollectedFromNestedFolders()
        {
            using (var folder = new TempFolder())
            {
                int root = 0;
                var project = PlantApplication.OpenProject(SampleProject.Create(folder.Path, db =>
                {
                    // Three nested levels: folder F1 holds folder F2, which holds drawing D2; only
                    // F1's row id is kept.
                    root = SampleProject.AddRow(db, "PnPDrawings", ("PnPDrawingGuid", "F1"), ("Dwg Name", "Area 1"), ("PnPType", "FOLDER"));
                    SampleProject.AddRow(db, "PnPDrawings", ("PnPDrawingGuid", "F2"), ("Dwg Name", "Area 2"), ("PnPType", "FOLDER"), ("PnPParentGuid", "F1"));
                    SampleProject.AddRow(db, "PnPDrawings", ("PnPDrawingGuid", "D2"), ("Dwg Name", "PID002.dwg"), ("Path", "PID002.dwg"), ("PnPType", "DWG"), ("PnPParentGuid", "F2"));
                }));
                try
                {
                    // The input list holds only the root folder, so both other items must be found
                    // by descending into children.
                    var items = Utils.CollectAllItems(new[] { project.ProjectParts["PnId"].FindProjectItem(root) }.ToList());
                    // The order is deepest first: the drawing, then its folder, then the root,
                    // which is itself included last.
                    Assert.Equal(new[] { "PID002.dwg", "Area 2", "Area 1" }, items.Select(i => i.Name));
                }
                finally
                {
                    PlantApplication.CloseProject();
                }
            }
        }

        /// <summary>
        /// Each call opens its own transaction, so every assertion reads the layer's current lock
        /// state.
        /// </summary>
        private static LayerTableRecord Layer(Autodesk.AutoCAD.DatabaseServices.Database db, ObjectId id)
        {
            using (var tr = db.TransactionManager.StartTransaction())
                return (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
        }

        // A pipe spec sheet: its EngineeringItems rows with the geometry of each size.
        private static void WriteSpec(string file)
        {
            // PnPDatabase.Create is given a file inside the Spec Sheets folder, which has to exist
            // first.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (var spec = PnPDatabase.Create(file))
            {
                // The class columns hold the unit, category, description and geometry string that
                // a pipe's size is matched on and read from.
                var items = SampleProject.AddClass(spec, "EngineeringItems", "PnPBase", "Engineering Items", false, "NominalUnit", "PartCategory", "ShortDescription", "ContentGeometryParamDefinition");
                // NominalDiameter is added separately, typed as double, so the rows can hold 50.0,
                // 0.5 and 100.0.
                items.Columns.Add(new PnPColumn("NominalDiameter", typeof(double), -1));
                SampleProject.AddRow(spec, "EngineeringItems", ("NominalDiameter", 50.0), ("NominalUnit", "mm"), ("PartCategory", "Pipe"), ("ShortDescription", "PIPE, SEAMLESS"), ("ContentGeometryParamDefinition", "OD=60.3,T=3.91"));
                // Its 0.5 diameter is found only when paired with the unit in, which the half-inch
                // pipe uses.
                SampleProject.AddRow(spec, "EngineeringItems", ("NominalDiameter", 0.5), ("NominalUnit", "in"), ("PartCategory", "Pipe"), ("ShortDescription", "PIPE, SEAMLESS"), ("ContentGeometryParamDefinition", "OD=21.3,T=2.77"));
                SampleProject.AddRow(spec, "EngineeringItems", ("NominalDiameter", 100.0), ("NominalUnit", "mm"), ("PartCategory", "Pipe"), ("ShortDescription", "PIPE, SEAMLESS"), ("ContentGeometryParamDefinition", "OD=114.3,T=6.02"));
            }
        }
    }
}
