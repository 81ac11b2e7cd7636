/*
 * Drives DatabaseUtils' static helpers against a new drawing and against the sample project's part
 * database, checking each result by assertion. The line type test writes an acad.lin into a
 * temporary folder and points ACADPREFIX at it before loading. Materials, plot styles and a layer
 * are made and queried within one transaction. The row test adds a tag registry entry for P-101
 * while the sample is created and then reopens the database file. The style test puts one line
 * style into a symbol drawing, attaches it to the opened project, and closes the project in
 * finally.
 */
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.Styles;
using FenroNor.AcPlant.Database;

namespace FenroNor.AcPlant.Tests
{
    // J36: DatabaseUtils: the drawing's line types, layers, materials and plot styles; object rows, tag use and line styles.
    public class DatabaseUtilsTests
    {
        [Fact]
        public void LineTypesAreLoadedFromTheLinFileAndLayersMadeOnDemand()
        {
            using (var folder = new TempFolder())
            {
                // The file defines DASHED and HIDDEN only, so a request for DOTTED has nothing to
                // load.
                File.WriteAllText(Path.Combine(folder.Path, "acad.lin"), "*DASHED,Dashed __ __ __\nA,.5,-.25\n*HIDDEN,Hidden _ _ _\nA,.25,-.125\n");
                Application.SetSystemVariable("ACADPREFIX", folder.Path);
                var db = Application.DocumentManager.Add("LineTypes.dwg").Database;

                Assert.False(DatabaseUtils.HasLineTypeLoaded("DASHED"));
                // The lookup ignores case, and freshLoaded is true because this call loaded
                // DASHED.
                Assert.True(DatabaseUtils.CheckLineTypeLoaded("dashed", out var freshLoaded));
                Assert.True(freshLoaded);
                // DASHED is already in the drawing, so the call succeeds with freshLoaded false.
                Assert.True(DatabaseUtils.CheckLineTypeLoaded("DASHED", db, out freshLoaded));
                Assert.False(freshLoaded);
                Assert.False(DatabaseUtils.CheckLineTypeLoaded("DOTTED", out freshLoaded));
                var dashed = DatabaseUtils.GetLineTypeId("DASHED");
                Assert.Equal("DASHED", DatabaseUtils.GetLineTypeName(dashed));
                Assert.True(DatabaseUtils.HasLineTypeLoaded(dashed));
                // HIDDEN is absent because it was never requested; the three standard line types
                // are always listed.
                Assert.Equal(new[] { "ByBlock", "ByLayer", "Continuous", "DASHED" }, DatabaseUtils.GetLineTypeLoadedNames());
                Assert.True(DatabaseUtils.SelectLineType(dashed, out var selected, out var hasContentChanges));
                // Selecting a loaded line type returns the same id and reports no content changes.
                Assert.Equal((dashed, false), (selected, hasContentChanges));

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                    var steel = ((DBDictionary)tr.GetObject(nod.GetAt("ACAD_MATERIAL"), OpenMode.ForWrite)).SetAt("Steel", new DBDictionary());
                    var normal = ((DBDictionary)tr.GetObject(nod.GetAt("ACAD_PLOTSTYLENAME"), OpenMode.ForWrite)).SetAt("Normal", new DBDictionary());
                    Assert.Equal(steel, DatabaseUtils.GetMaterialId(db, tr, "Steel"));
                    // A name missing from the material dictionary gives ObjectId.Null.
                    Assert.Equal(ObjectId.Null, DatabaseUtils.GetMaterialId(db, tr, "Glass"));
                    Assert.Equal(normal, DatabaseUtils.GetPlotStyleId(db, tr, "Normal"));

                    // With false a missing layer is not created; with true it is, and later
                    // lookups ignore case.
                    Assert.Equal(ObjectId.Null, DatabaseUtils.GetLayerId(db, tr, "Pumps", false));
                    var pumps = DatabaseUtils.GetLayerId(db, tr, "Pumps", true);
                    Assert.Equal(pumps, DatabaseUtils.GetLayerId(db, tr, "PUMPS", false));
                    Assert.Equal("Pumps", DatabaseUtils.GetLayerName(db, tr, pumps));
                    Assert.Equal("Pumps", DatabaseUtils.GetLayerName(pumps));
                    var line = SampleDrawing.ModelSpace(db, tr).AppendEntity(new Line(Point3d.Origin, new Point3d(1, 0, 0)) { Layer = "Pumps" });
                    Assert.Equal("Pumps", DatabaseUtils.GetObjectLayerName(line));
                    tr.Commit();
                }
                // Layer "0" comes first once the transaction is committed.
                Assert.Equal("0", DatabaseUtils.GetFirstLayerName(db));
            }
        }

        [Fact]
        public void ObjectRowsAndTagUseAreReadFromThePartDatabase()
        {
            using (var folder = new TempFolder())
            {
                SampleProject.Create(folder.Path, db =>
                {
                    SampleProject.AddClass(db, "PnPTagRegistry", "PnPBase", "Tag Registry", false, "Tag").Columns.Add(new PnPColumn("RowId", typeof(int), -1));
                    // The registry row links tag P-101 to that pump's RowId, which IsTagValueUsed
                    // and GetObjectsRegistryTags return.
                    SampleProject.AddRow(db, "PnPTagRegistry", ("Tag", "P-101"), ("RowId", db.Tables["Pump"].Select("Tag = 'P-101'")[0].RowId));
                });
                using (var pnp = PnPDatabase.Open(Path.Combine(folder.Path, SampleProject.DatabaseFile)))
                {
                    var p101 = pnp.Tables["Pump"].Select("Tag = 'P-101'")[0].RowId;
                    Assert.True(DatabaseUtils.IsTagValueUsed(pnp, "P-101", out var rowWithTag));
                    Assert.Equal(p101, rowWithTag);
                    // A tag containing a quote returns false without throwing.
                    Assert.False(DatabaseUtils.IsTagValueUsed(pnp, "P-1'01", out _));
                    Assert.Equal(p101, DatabaseUtils.GetObjectsRegistryTags(pnp)["P-101"]["RowId"]);

                    Assert.True(DatabaseUtils.IsObjectValid(pnp, p101));
                    // An id that matches no row makes the object invalid.
                    Assert.False(DatabaseUtils.IsObjectValid(pnp, 99999));
                    Assert.Equal(12.5, DatabaseUtils.GetObjectProperty(pnp, p101, "Flow"));
                    Assert.Equal(new object[] { "P-101", "Feed pump" }, DatabaseUtils.GetObjectProperties(pnp, p101, new StringCollection { "Tag", "Description" }));
                    // An unknown property reads as null, and setting one does nothing and does not
                    // throw.
                    Assert.Null(DatabaseUtils.GetObjectProperty(pnp, p101, "NoSuchProperty"));
                    Assert.Equal("P-101", DatabaseUtils.GetPropertyValueAsString(DatabaseUtils.GetObjectRow(pnp, p101), "Tag"));

                    Assert.Equal(p101, DatabaseUtils.SetObjectProperty(pnp, p101, "Description", "Main feed pump").RowId);
                    DatabaseUtils.SetObjectProperty(pnp, p101, "NoSuchProperty", "x");
                    Assert.Equal("Main feed pump", DatabaseUtils.TryGetObjectPropertyAsString(pnp, p101, "Description"));
                    Assert.Equal("PID001.dwg", DatabaseUtils.GetDrawingRow(pnp.Tables["PnPDrawings"], SampleProject.DrawingGuid)["Dwg Name"]);
                    // An unknown drawing GUID gives a null row.
                    Assert.Null(DatabaseUtils.GetDrawingRow(pnp.Tables["PnPDrawings"], "no such guid"));
                }
            }
        }

        [Fact]
        public void LineStylesAreReadFromTheProjectSymbolDrawing()
        {
            using (var folder = new TempFolder())
            {
                var project = PlantApplication.OpenProject(SampleProject.Create(folder.Path));
                try
                {
                    var symbols = SampleDrawing.Create();
                    using (var tr = symbols.TransactionManager.StartTransaction())
                    {
                        var styles = StyleTagUtils.GetPIDStylesDictionary(symbols, tr);
                        // The styles dictionary is upgraded for write before the line style is
                        // stored.
                        styles.UpgradeOpen();
                        styles.SetAt("Primary Line", new LineStyle { Name = "Primary Line", ClassName = "PipeLine", SlineType = SlineType.Multiline });
                        tr.Commit();
                    }
                    project.ProjectParts["PnId"].SymbolAndStyleDwg = symbols;

                    // Line styles are read from the P&ID part's symbol drawing set just above.
                    var lines = DatabaseUtils.GetSLines();
                    Assert.Equal(new[] { "Primary Line" }, lines.Keys);
                    Assert.Equal(SlineType.Multiline, lines["Primary Line"].SlineType);
                }
                finally
                {
                    // Closes the project even when an assertion fails, so later tests can open
                    // their own.
                    PlantApplication.CloseProject();
                }
            }
        }
    }
}
