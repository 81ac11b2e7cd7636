/*
 * Checks the DataLinksManager extension methods on a sample project opened through
 * PlantApplication. These cover reading and writing properties by drawing object, row id and plant
 * ids, converting among ObjectId, row id, PlantObjectId and PpObjectId, class checks, and walking
 * relationships between off-page connectors, lines and assets. Each test opens the project, takes
 * the PnId part's DataLinksManager, and closes the project in finally so the next test can open
 * its own. Drawing objects are created in memory and, where needed, linked to existing sample rows
 * before the lookups.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PlantInstance;
using FenroNor.AcPlant.Extensions;
using FenroNor.AcPlantCommon;

namespace FenroNor.AcPlant.Tests
{
    // J35: the DataLinksManager extensions: properties, id conversions, related rows.
    public class DataLinksExtensionTests
    {
        [Fact]
        public void PropertySetThroughTheDrawingObjectIsReadBackByRowIdAndIdsConvert()
        {
            using (var folder = new TempFolder())
            {
                var dlm = PlantApplication.OpenProject(SampleProject.Create(folder.Path, pnp =>
                {
                    // Size and Size2 are added so that the size getters have columns to read.
                    pnp.Tables["Pump"].Columns.Add(new PnPColumn("Size", typeof(string), 32));
                    pnp.Tables["Pump"].Columns.Add(new PnPColumn("Size2", typeof(string), 32));
                })).ProjectParts["PnId"].DataLinksManager;
                try
                {
                    // A line entity in a new in-memory drawing database is linked to the row of
                    // pump P-103 in the sample drawing.
                    var pump = SampleDrawing.AddLine(new Autodesk.AutoCAD.DatabaseServices.Database(true, false));
                    var rowId = dlm.GetPnPDatabase().Tables["Pump"].Select("Tag = 'P-103'")[0].RowId;
                    var drawingId = dlm.GetDrawingId(SampleProject.DrawingGuid);
                    dlm.LinkObject(pump, rowId, drawingId);

                    dlm.SetObjectProperty(pump, "Description", "Dosing pump");
                    // The out row is the one whose value was read, so its RowId equals the linked
                    // row id.
                    Assert.Equal("Dosing pump", dlm.GetObjectProperty(rowId, "Description", out var row));
                    Assert.Equal(rowId, row.RowId);
                    // Values come back in the order of the names asked for, with null for a name
                    // that is not a property.
                    Assert.Equal(new[] { "P-103", "Dosing pump", null }, dlm.GetObjectProperties((long)rowId, "Tag", "Description", "NoSuchProperty"));

                    var plantId = dlm.ObjectIdToPlantObjectId(pump);
                    Assert.Equal((rowId, "Pump", row.RowGuid.ToString()), ((int)plantId.RowId, plantId.ClassName, plantId.RowGuid));
                    dlm.SetObjectProperty(plantId, "Flow", "4.5");
                    // Flow is parsed with the current culture, the same culture used when the
                    // "4.5" text was written.
                    Assert.Equal(4.5, double.Parse(dlm.GetObjectProperty(plantId, "Flow", out _), System.Globalization.CultureInfo.CurrentCulture));
                    Assert.Equal(rowId, dlm.ObjectIdToRowId(pump));
                    Assert.Equal(pump, dlm.RowIdToObjectId(rowId));
                    Assert.Equal(pump, dlm.PlantObjectIdToObjectId(plantId));
                    var ppId = dlm.RowIdToPpObjectId((long)rowId);
                    Assert.Equal(drawingId, ppId.DwgId);
                    Assert.Equal(rowId, dlm.PpObjectIdToRowId(ppId));
                    Assert.Equal(rowId, (int)dlm.PpObjectIdToPlantObjectId(ppId).RowId);
                    Assert.Equal(drawingId, dlm.GetObjectDrawing(rowId));
                    // With an object linked into it, the sample drawing counts as opened; the next
                    // test, which links nothing, expects false.
                    Assert.True(dlm.IsDrawingOpened(drawingId));
                    // IsObjectOfType also accepts a base class such as Equipment. The overload
                    // with an out parameter reports the actual class, Pump.
                    Assert.True(dlm.IsObjectOfType(pump, "Equipment"));
                    Assert.True(dlm.IsObjectOfType(plantId, "EngineeringItems", out var className));
                    Assert.Equal("Pump", className);
                    Assert.Equal("Pump", dlm.TypeOfObject(pump));
                    Assert.True(dlm.HasProperty(rowId, "Flow"));
                    // A size of 4 inches is read back as 101.6, which is 4 × 25.4, compared to six
                    // decimal places.
                    dlm.SetObjectProperty((long)rowId, "Size", "4\"");
                    Assert.Equal(101.6, dlm.GetSizeProperty(rowId).Value, 6);
                    // Size2 was never set, so its getter gives null.
                    Assert.Null(dlm.GetSize2Property(rowId));
                }
                finally
                {
                    PlantApplication.CloseProject();
                }
            }
        }

        [Fact]
        public void UnknownRowsAndObjectsGiveNullIdsAndNoClass()
        {
            using (var folder = new TempFolder())
            {
                var dlm = PlantApplication.OpenProject(SampleProject.Create(folder.Path)).ProjectParts["PnId"].DataLinksManager;
                try
                {
                    var unlinked = SampleDrawing.AddAsset(SampleDrawing.Create());
                    var p103 = dlm.GetPnPDatabase().Tables["Pump"].Select("Tag = 'P-103'")[0].RowId;
                    // An object that was never linked has row id -1, a null PlantObjectId, no
                    // class name, and is of no type.
                    Assert.Equal(-1, dlm.ObjectIdToRowId(unlinked));
                    Assert.True(dlm.ObjectIdToPlantObjectId(unlinked).IsNull);
                    Assert.Null(dlm.TryGetObjectClassname(unlinked));
                    Assert.False(dlm.IsObjectOfType(unlinked, "Pump"));
                    // P-103 exists but has nothing linked in this test, so it has no PpObjectId,
                    // no ObjectId and drawing -1, and it is not deleted. An unknown row id such as
                    // 99999 counts as deleted.
                    Assert.True(dlm.RowIdToPpObjectId(p103).IsNull);
                    Assert.Equal(ObjectId.Null, dlm.RowIdToObjectId(p103));
                    Assert.Equal(-1, dlm.GetObjectDrawing(p103));
                    Assert.False(dlm.IsDeleted(p103));
                    Assert.True(dlm.IsDeleted(99999));
                    Assert.False(dlm.IsObjectOfType(99999, "Pump"));
                    Assert.False(dlm.IsDrawingOpened(dlm.GetDrawingId(SampleProject.DrawingGuid)));
                    // The base class comes first and the derived class second; swapping them gives
                    // false.
                    Assert.True(dlm.IsClassDerivedFromBase("Equipment", "Pump"));
                    Assert.False(dlm.IsClassDerivedFromBase("Pump", "Equipment"));
                }
                finally
                {
                    PlantApplication.CloseProject();
                }
            }
        }

        [Fact]
        public void RelatedOffPageConnectorsAndLinesAreFoundInEitherRole()
        {
            using (var folder = new TempFolder())
            {
                // These ids are assigned inside the callback while the project is created, before
                // OpenProject returns and the assertions read them.
                int opc1 = 0, opc2 = 0, opc3 = 0, line = 0, pump = 0;
                var dlm = PlantApplication.OpenProject(SampleProject.Create(folder.Path, db =>
                {
                    SampleProject.AddClass(db, "OffPageConnector", "PnPBase", "Off-Page Connector", false);
                    SampleProject.AddClass(db, "SLine", "PnPBase", "Line", false);
                    opc1 = SampleProject.AddRow(db, "OffPageConnector");
                    opc2 = SampleProject.AddRow(db, "OffPageConnector");
                    opc3 = SampleProject.AddRow(db, "OffPageConnector");
                    line = SampleProject.AddRow(db, "SLine");
                    pump = db.Tables["Pump"].Select("Tag = 'P-101'")[0].RowId;
                    SampleProject.AddRelationshipType(db, "ConnectorsRelationship", "Connector1", "Connector2");
                    SampleProject.AddRelationshipType(db, "LineOffPageConnector", "Line", "OffPageConnector");
                    foreach (var name in new[] { "LineInlineAsset", "LineStartAsset", "LineEndAsset" })
                        SampleProject.AddRelationshipType(db, name, "Line", "Asset");
                    SampleProject.Relate(db, "ConnectorsRelationship", opc1, opc2);
                    // opc1–opc2 and opc3–opc2 are connector pairs, with opc2 in the second role
                    // both times. The line is related to opc1, and related to the pump as both its
                    // start and its end asset.
                    SampleProject.Relate(db, "ConnectorsRelationship", opc3, opc2);
                    SampleProject.Relate(db, "LineOffPageConnector", line, opc1);
                    SampleProject.Relate(db, "LineStartAsset", line, pump);
                    SampleProject.Relate(db, "LineEndAsset", line, pump);
                })).ProjectParts["PnId"].DataLinksManager;
                try
                {
                    // GetPairOPC finds the partner whether the connector is in the first or the
                    // second role, and gives -1 for an object that is not a connector.
                    Assert.Equal(opc2, dlm.GetPairOPC(opc1));
                    Assert.Equal(opc1, dlm.GetPairOPC(opc2));
                    Assert.Equal(-1, dlm.GetPairOPC(line));
                    // The related connectors reached from opc1 include opc1 itself and opc3, which
                    // is linked only through opc2.
                    Assert.Equal(new[] { opc1, opc2, opc3 }, dlm.GetRelatedOPCs(opc1).OrderBy(i => i));
                    // Only opc1 is directly related to the line, so opc2 gives -1.
                    Assert.Equal(line, dlm.GetConnectedLine(opc1));
                    Assert.Equal(-1, dlm.GetConnectedLine(opc2));
                    // The line is related to the pump twice but is listed once.
                    Assert.Equal(new[] { line }, dlm.GetRelatedLineSegments(pump));
                }
                finally
                {
                    PlantApplication.CloseProject();
                }
            }
        }
    }
}
