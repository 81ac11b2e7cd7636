using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.PnIDObjects;
using Autodesk.ProcessPower.Styles;
using Autodesk.ProcessPower.TagFormats;

namespace FenroNor.AcPlant.Tests
{
    using Database = Autodesk.AutoCAD.DatabaseServices.Database;

    /// <summary>
    /// Builds a P&amp;ID drawing in the host's drawing database, playing the host's part:
    /// <code>
    /// layers 0, Equipment; line types ByBlock, ByLayer, Continuous, DASHED
    /// block PUMP        a line from (-1,-1) to (1,1); dynamic properties AttachmentPoint1 X/Y = -1/0, AttachmentPoint2 X/Y = 1/0
    /// Autodesk_PNP      PNP_STYLES: "Pump Style" (Pump, block PUMP, layer Equipment, DASHED, colour 3, scale 2),
    ///                               "Tank Style" (Equipment, block TANK: a line, no dynamic properties); PNP_ANNOTATIONSTYLES: "Pump Tag" (Pump);
    ///                   PNP_TAGFORMAT: "PumpTagFormat" (Pump, "P-[Number]")
    /// </code>
    /// <see cref="Create"/> with <c>withStyles</c> false gives a drawing whose Autodesk_PNP dictionaries are empty.
    /// </summary>
    internal static class SampleDrawing
    {
        public const string PumpStyle = "Pump Style";
        public const string TankStyle = "Tank Style";
        public const string PumpTag = "Pump Tag";
        public const string TagFormatName = "PumpTagFormat";
        public const string Block = "PUMP";

        /// <summary>
        /// The database is created with its default contents and without a document, so no drawing
        /// is opened in the host.
        /// </summary>
        public static Database Create(bool withStyles = true) => Fill(new Database(true, false), withStyles);

        /// <summary>Adds the sample's Autodesk_PNP dictionaries (with or without their styles) to a drawing.</summary>
        public static Database Fill(Database db, bool withStyles = true)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
                // The Autodesk_PNP dictionaries are created even when withStyles is false, so they
                // exist but stay empty.
                var pnp = Dictionary(nod, "Autodesk_PNP");
                var styles = Dictionary(pnp, "PNP_STYLES");
                var annotations = Dictionary(pnp, "PNP_ANNOTATIONSTYLES");
                var tags = Dictionary(pnp, "PNP_TAGFORMAT");
                if (withStyles)
                {
                    var layer = ((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite)).Add(new LayerTableRecord { Name = "Equipment" });
                    var dashed = ((LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForWrite)).Add(new LinetypeTableRecord { Name = "DASHED" });
                    // These four properties are what the symbol lookup returns as OffsetAp1 (-1,0)
                    // and OffsetAp2 (1,0).
                    var block = AddBlock(db, tr, Block, new Dictionary<string, object>
                    {
                        ["AttachmentPoint1 X"] = -1.0, ["AttachmentPoint1 Y"] = 0.0, ["AttachmentPoint2 X"] = 1.0, ["AttachmentPoint2 Y"] = 0.0,
                    });
                    styles.SetAt(PumpStyle, new AssetStyle
                    {
                        Name = PumpStyle, ClassName = "Pump", SymbolName = Block, BlockTableRecord = block, LayerId = layer, LinetypeId = dashed,
                        Color = Color.FromColorIndex(ColorMethod.ByAci, 3), LineWeight = LineWeight.LineWeight035, LinetypeScale = 0.5,
                        ScaleFactor = 2, ScaleOnInsert = true,
                    });
                    // TANK gets no dynamic properties, so symbol-info lookups for the tank style
                    // find no attachment points.
                    styles.SetAt(TankStyle, new AssetStyle { Name = TankStyle, ClassName = "Equipment", SymbolName = "TANK", BlockTableRecord = AddBlock(db, tr, "TANK") });
                    annotations.SetAt(PumpTag, new AnnotationStyle { Name = PumpTag, ClassName = "Pump", ScaleFactor = 1.5, Linked = true });
                    tags.SetAt(TagFormatName, new TagFormat { Name = TagFormatName, ClassName = "Pump", FormatString = "P-[Number]" });
                }

                // Everything is committed in one transaction at the end.
                tr.Commit();
            }

            return db;
        }

        /// <summary>Adds a block holding one line from (-1,-1) to (1,1), with the given dynamic properties.</summary>
        public static ObjectId AddBlock(Database db, Transaction tr, string name, IDictionary<string, object> dynamicProperties = null)
        {
            var block = new BlockTableRecord { Name = name };
            ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite)).Add(block);
            block.AppendEntity(new Line(new Point3d(-1, -1, 0), new Point3d(1, 1, 0)));
            // A null dictionary gives a block holding only the line.
            foreach (var property in dynamicProperties ?? new Dictionary<string, object>())
                block.DynamicBlockProperties.Add(property);
            return block.ObjectId;
        }

        /// <summary>Places an asset of the style at (10,5) in model space; returns its id.</summary>
        public static ObjectId AddAsset(Database db, string styleName = PumpStyle)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                var pnp = (DBDictionary)tr.GetObject(nod.GetAt("Autodesk_PNP"), OpenMode.ForRead);
                var style = (Style)tr.GetObject(((DBDictionary)tr.GetObject(pnp.GetAt("PNP_STYLES"), OpenMode.ForRead)).GetAt(styleName), OpenMode.ForRead);
                // The Equipment layer exists only when Fill ran with its styles.
                var asset = new Asset(new Point3d(10, 5, 0), style.BlockTableRecord) { StyleId = style.ObjectId, Layer = "Equipment" };
                return ModelSpace(db, tr).AppendEntity(asset);
            }
        }

        /// <summary>Draws a line in model space, by default from (0,0) to (1,0); returns its id.</summary>
        public static ObjectId AddLine(Database db, double x1 = 0, double y1 = 0, double x2 = 1, double y2 = 0)
        {
            using (var tr = db.TransactionManager.StartTransaction())
                return ModelSpace(db, tr).AppendEntity(new Line(new Point3d(x1, y1, 0), new Point3d(x2, y2, 0)));
        }

        public static BlockTableRecord ModelSpace(Database db, Transaction tr) =>
            (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

        private static DBDictionary Dictionary(DBDictionary owner, string name)
        {
            var dictionary = new DBDictionary();
            // SetAt replaces any entry already stored under the name, so filling a drawing again
            // starts its dictionaries afresh.
            owner.SetAt(name, dictionary);
            return dictionary;
        }
    }
}
