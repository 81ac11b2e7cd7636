/*
 * Tests StyleTagUtils and StyleDefinitionUtils, which read, copy, sync and remove P&ID symbol
 * styles, annotation styles and tag formats in drawing databases built by SampleDrawing. The copy
 * test moves a symbol style, an annotation style and a tag format into a drawing made without them
 * and checks what arrived. It then edits the source in a transaction, syncs the target and finally
 * removes everything from the target. Other tests read style, tag and symbol names per class
 * against a sample project database, and capture the log lines of Analyze.SymbolStyleDb with a
 * log4net memory appender. The last test expects null results or ArgumentException for missing
 * names.
 */
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.PnIDObjects;
using Autodesk.ProcessPower.Styles;
using Autodesk.ProcessPower.TagFormats;
using FenroNor.AcPlant.Database;
using StyleType = FenroNor.BelvoVia.StyleType;

namespace FenroNor.AcPlant.Tests
{
    // J32 and J33: P&ID styles and tag formats in a drawing's Autodesk_PNP dictionaries.
    public class StyleTagTests
    {
        [Fact]
        public void StylesAndTagFormatsAreCopiedSyncedAndRemovedBetweenDrawings()
        {
            var src = SampleDrawing.Create();
            // Create(false) makes a drawing without the sample styles, so everything found in it
            // later came from the copies.
            var tgt = SampleDrawing.Create(false);
            // The filename is set so the copied style's SymbolPath can be checked against the
            // target's name.
            tgt.Filename = "target.dwg";

            StyleTagUtils.CopyStyle(SampleDrawing.PumpStyle, StyleType.Symbol, src, tgt);
            StyleTagUtils.CopyStyle(SampleDrawing.PumpTag, StyleType.Annotation, src, tgt);
            StyleTagUtils.CopyTag(SampleDrawing.TagFormatName, src, tgt);

            using var tgtTr = tgt.TransactionManager.StartTransaction(); // what the getters return stays open until it ends, as in the host
            var copied = (AssetStyle)StyleTagUtils.GetStyleDBObject(tgt, StyleType.Symbol, SampleDrawing.PumpStyle);
            Assert.Same(tgt, copied.Database);
            // The copy keeps class, symbol name and a scale factor of 2 but takes the target's
            // file name as SymbolPath. Its block table record resolves to the same block name
            // inside the target.
            Assert.Equal(("Pump", SampleDrawing.Block, "target.dwg", 2.0), (copied.ClassName, copied.SymbolName, copied.SymbolPath, copied.ScaleFactor));
            Assert.Equal(SampleDrawing.Block, ((BlockTableRecord)StyleTagUtils.GetDBObject(tgt, copied.BlockTableRecord)).Name);
            // Layer, line type and color index come across with the style.
            Assert.Equal("Equipment", StyleTagUtils.GetSymbolLayerName(tgt, SampleDrawing.PumpStyle));
            Assert.Equal("DASHED", StyleTagUtils.GetSymbolLineType(tgt, SampleDrawing.PumpStyle));
            Assert.Equal((short)3, StyleTagUtils.GetSymbolColorIndex(tgt, SampleDrawing.PumpStyle));
            Assert.True(((AnnotationStyle)StyleTagUtils.GetStyleDBObject(tgt, StyleType.Annotation, SampleDrawing.PumpTag)).Linked);
            Assert.Equal("P-[Number]", StyleTagUtils.GetTagFormat(tgt, SampleDrawing.TagFormatName).FormatString);

            using (var tr = src.TransactionManager.StartTransaction())
            {
                // The style is reopened for write through its ObjectId in this transaction. Scale
                // and layer change in the source and are committed before syncing, so SyncStyle
                // has to carry both, including the Pumps layer, into the target.
                var style = (AssetStyle)tr.GetObject(StyleTagUtils.GetStyleDBObject(src, StyleType.Symbol, SampleDrawing.PumpStyle).ObjectId, OpenMode.ForWrite);
                style.ScaleFactor = 3;
                style.LayerId = DatabaseUtils.GetLayerId(src, tr, "Pumps", true);
                ((TagFormat)tr.GetObject(StyleTagUtils.GetTagFormat(src, SampleDrawing.TagFormatName).ObjectId, OpenMode.ForWrite)).FormatString = "PU-[Number]";
                tr.Commit();
            }
            StyleTagUtils.SyncStyle(SampleDrawing.PumpStyle, StyleType.Symbol, src, tgt, true, false);
            // The tag format's new string "PU-[Number]" reaches the target only through SyncTag.
            StyleTagUtils.SyncTag(SampleDrawing.TagFormatName, src, tgt);

            Assert.Equal(3.0, StyleTagUtils.GetSymbolScaleFactor(tgt, SampleDrawing.PumpStyle));
            Assert.Equal("Pumps", StyleTagUtils.GetSymbolLayerName(tgt, SampleDrawing.PumpStyle));
            Assert.Equal("PU-[Number]", StyleTagUtils.GetTagFormat(tgt, SampleDrawing.TagFormatName).FormatString);

            // Each remove returns true when something was deleted. Afterwards the target has
            // neither style nor tag formats, while the source keeps its style, so removal touches
            // only the drawing passed in.
            Assert.True(StyleTagUtils.RemoveStyle(tgt, SampleDrawing.PumpStyle, StyleType.Symbol));
            Assert.True(StyleTagUtils.RemoveStyle(tgt, SampleDrawing.PumpTag, StyleType.Annotation));
            Assert.True(StyleTagUtils.RemoveTag(tgt, SampleDrawing.TagFormatName));
            Assert.Null(StyleTagUtils.GetStyleDBObject(tgt, StyleType.Symbol, SampleDrawing.PumpStyle));
            Assert.Null(StyleTagUtils.GetStyleDBObject(tgt, StyleType.Annotation, SampleDrawing.PumpTag));
            Assert.Empty(StyleTagUtils.GetTagFormats(tgt));
            Assert.NotNull(StyleTagUtils.GetStyleDBObject(src, StyleType.Symbol, SampleDrawing.PumpStyle));
        }

        [Fact]
        public void StylesTagsAndSymbolsAreReadFromTheDrawing()
        {
            using (var folder = new TempFolder())
            {
                SampleProject.Create(folder.Path);
                using (var pnp = PnPDatabase.Open(Path.Combine(folder.Path, SampleProject.DatabaseFile)))
                {
                    var db = SampleDrawing.Create();
                    // TankStyle belongs to Equipment in the style definitions read below. With the
                    // last flag true, the list for Pump therefore reaches beyond its own style;
                    // with false, only PumpStyle is listed.
                    Assert.Equal(new[] { SampleDrawing.PumpStyle, SampleDrawing.TankStyle }, StyleTagUtils.GetClassSymbolNames(pnp, db, "Pump", true).Cast<string>());
                    Assert.Equal(new[] { SampleDrawing.PumpStyle }, StyleTagUtils.GetClassSymbolNames(pnp, db, "Pump", false).Cast<string>());
                    Assert.Equal(new[] { SampleDrawing.PumpTag }, StyleTagUtils.GetClassAnnotationNames(pnp, db, "Pump", true).Cast<string>());
                    Assert.Equal(new[] { SampleDrawing.TagFormatName }, StyleTagUtils.GetClassTagNames(pnp, db, "Pump", true).Cast<string>());
                    // Equipment has a style but no tag format, so its tag name list is empty.
                    Assert.Empty(StyleTagUtils.GetClassTagNames(pnp, db, "Equipment", true));

                    Assert.Equal(SampleDrawing.Block, StyleTagUtils.GetStyleSymbolName(db, SampleDrawing.PumpStyle, StyleType.Symbol));
                    Assert.Equal(SampleDrawing.PumpTag, StyleTagUtils.GetStyleName(db, SampleDrawing.PumpTag, StyleType.Annotation));
                    // AddAsset places an entity using PumpStyle. The object-level getters resolve
                    // style and symbol names from that entity's style.
                    var asset = SampleDrawing.AddAsset(db);
                    Assert.True(StyleTagUtils.IsAsset(asset));
                    Assert.Equal(SampleDrawing.PumpStyle, StyleTagUtils.GetObjectStyleName(asset));
                    Assert.Equal(SampleDrawing.Block, StyleTagUtils.GetObjectStyleSymbolName(asset));
                    Assert.Equal(SampleDrawing.PumpTag, StyleTagUtils.GetObjectStyleName(AddAnnotation(db)));
                    Assert.Equal(LineWeight.LineWeight035, StyleTagUtils.GetSymbolLineWeight(db, SampleDrawing.PumpStyle));
                    Assert.Equal(0.5, StyleTagUtils.GetSymbolLineTypeScale(db, SampleDrawing.PumpStyle));

                    var definitions = StyleDefinitionUtils.GetStyleDefinitions(db);
                    // Definitions come back in the order the drawing holds them: Pump's style
                    // first, then Equipment's TANK style.
                    Assert.Equal(new[] { ("Pump", SampleDrawing.PumpStyle, SampleDrawing.Block), ("Equipment", SampleDrawing.TankStyle, "TANK") },
                        definitions.Select(d => (d.ClassName, d.StyleName, d.SymbolName)));
                }
            }
        }

        [Fact]
        public void SymbolStyleAnalysisLogsTheStylesOfTheProjectSymbolDrawing()
        {
            // The memory appender is attached to the repository of the assembly holding Analyze,
            // so its log lines are captured. ResetConfiguration in finally detaches it again.
            var repository = log4net.LogManager.GetRepository(typeof(Analyze).Assembly);
            var appender = new log4net.Appender.MemoryAppender();
            log4net.Config.BasicConfigurator.Configure(repository, appender);
            using (var folder = new TempFolder())
            {
                var project = PlantApplication.OpenProject(SampleProject.AddPipingPart(SampleProject.Create(folder.Path)));
                try
                {
                    // The analysis reads the symbol drawing from the open project's PnId part, so
                    // the sample drawing is assigned there first. CloseProject in finally leaves
                    // no project open for other tests.
                    project.ProjectParts["PnId"].SymbolAndStyleDwg = SampleDrawing.Create();
                    Analyze.SymbolStyleDb();
                    var lines = appender.GetEvents().Select(e => e.RenderedMessage).ToList();
                    // Each style's name and its scale factor of 2 appear as rendered lines in the
                    // expected format.
                    Assert.Contains("--- ... Name: <Pump Style>", lines);
                    Assert.Contains("--- ... Name: <Tank Style>", lines);
                    Assert.Contains("--- ... ScaleFactor: <2>", lines);
                }
                finally
                {
                    PlantApplication.CloseProject();
                    repository.ResetConfiguration();
                }
            }
        }

        [Fact]
        public void MissingStylesAndTagsAreNullOrAnArgumentError()
        {
            var src = SampleDrawing.Create();
            var empty = SampleDrawing.Create(false);
            // A drawing without the sample styles gives null definitions, not an empty list.
            // Lookups of missing names give null and RemoveTag gives false. Copying a missing name
            // throws ArgumentException, as does syncing from a source drawing that lacks the
            // style.
            Assert.Null(StyleDefinitionUtils.GetStyleDefinitions(empty));
            Assert.Null(StyleTagUtils.GetStyleDBObject(src, StyleType.Symbol, "Missing"));
            Assert.Null(StyleTagUtils.GetTagFormat(src, "Missing"));
            Assert.Null(StyleTagUtils.GetSymbolScaleFactor(src, "Missing"));
            Assert.False(StyleTagUtils.RemoveTag(empty, "Missing"));
            Assert.Throws<System.ArgumentException>(() => StyleTagUtils.CopyStyle("Missing", StyleType.Symbol, src, empty));
            Assert.Throws<System.ArgumentException>(() => StyleTagUtils.CopyTag("Missing", src, empty));
            Assert.Throws<System.ArgumentException>(() => StyleTagUtils.SyncStyle(SampleDrawing.PumpStyle, StyleType.Symbol, empty, src, true, true));
        }

        /// <summary>
        /// Appends an annotation entity in model space with the PumpTag style and returns its id,
        /// so GetObjectStyleName can be checked on an annotation as well as an asset.
        /// </summary>
        private static ObjectId AddAnnotation(Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var style = StyleTagUtils.GetStyleDBObject(db, StyleType.Annotation, SampleDrawing.PumpTag);
                return SampleDrawing.ModelSpace(db, tr).AppendEntity(new AnnotationEntity(Point3d.Origin, ObjectId.Null) { StyleId = style.ObjectId });
            }
        }
    }
}
