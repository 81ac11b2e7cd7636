/*
 * Builds a sample PnId project with extra classes and rows, opens it through PlantProject_, and
 * checks lookups on the resulting PlantDatabase. The areas covered are guid and row-id round
 * trips, property reads, relationships, nozzle and line-group owners, drawing links, acquisition
 * modes and scans of non-empty column values. AddObjects runs during project creation to add
 * schema and rows. Open then adds acquisition rules for Pump.Description and EngineeringItems.Tag
 * to the part, and Id turns a tag into a Dynamic object id. One test puts a RealProxy in place as
 * the caller's not-placed-object cache and sets a static setting, which it resets in finally.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Autodesk.ProcessPower.DataObjects;
using FenroNor.AcPlant.Database;
using FenroNor.AcPlant.Extensions;
using FenroNor.AcPlant.Project;
using FenroNor.AcPlantCommon;
using FenroNor.AcPlantCommon.ACP;
using FenroNor.PlantToolsAllModule;
using FenroNor.PlantToolsCommon;

namespace FenroNor.AcPlant.Tests
{
    // J06 ids and property reads, J07 relationships and drawings, J09 acquisition, J10 column value scans.
    public class ObjectTests
    {
        /// <summary>A nozzle owned by P-101, a pipe line in line group 100, two control valves, AcquisitionProperties and a drawing number.</summary>
        private static void AddObjects(PnPDatabase db)
        {
            // Classes and columns are added, and the schema accepted, before any row uses them.
            // The rows below then look up P-101 and line group 100, which the sample project
            // already holds.
            SampleProject.AddClass(db, "Nozzle", "EngineeringItems", "Nozzle", false);
            SampleProject.AddClass(db, "PipeLines", "PnPBase", "Pipe Lines", false, "Tag");
            SampleProject.AddClass(db, "ControlValve", "EngineeringItems", "Control Valve", false, "BodyType");
            db.Tables["EngineeringItems"].Columns.Add(new PnPColumn("AcquisitionProperties", typeof(string), 255));
            db.Tables["PnPDrawings"].Columns.Add(new PnPColumn("PnID", typeof(string), 64));
            db.AcceptSchemaChanges();
            int pump = SampleProject.Find(db, "Pump", "Tag", "P-101");
            // The pump is the Owner end and the new nozzle N1 the Owned end. This is why
            // GetNozzleOwner(N1) later gives P-101.
            SampleProject.Relate(db, "AssetOwnership", "Owner", pump, "Owned", SampleProject.AddRow(db, "Nozzle", ("Tag", "N1")));
            SampleProject.Relate(db, "PipeLineGroupRelationship", "PipeLineGroup", SampleProject.Find(db, "PipeLineGroup", "Tag", "100"),
                "PipeLine", SampleProject.AddRow(db, "PipeLines", ("Tag", "L1")));
            // CV-1 has BodyType Globe and CV-2 has none, so the body-type list is just Globe.
            SampleProject.AddRow(db, "ControlValve", ("Tag", "CV-1"), ("BodyType", "Globe"));
            SampleProject.AddRow(db, "ControlValve", ("Tag", "CV-2"));
            // Gives the sample drawing a PnID number, so GetObjectDrawingNumbers can return
            // PID-001.
            db.GetRow(SampleProject.Find(db, "PnPDrawings", "PnPDrawingGuid", SampleProject.DrawingGuid))["PnID"] = "PID-001";
        }

        /// <summary>
        /// The rules are added to the part after creation and before the project is opened. loadACP
        /// is passed through, so only the tests that need the ACP database load it.
        /// </summary>
        private static PlantProject_ Open(TempFolder folder, bool loadACP = false)
        {
            string xml = SampleProject.Create(folder.Path, AddObjects);
            SampleProject.AddToPart(folder.Path, SampleProject.Rules(("Pump", "Description"), ("EngineeringItems", "Tag")));
            return new PlantProject_(xml, null, null, loadACP, true);
        }

        /// <summary>
        /// The id is always Dynamic, whatever the class, and the row is found by its Tag value.
        /// </summary>
        private static PlantObjectId Id(PlantDatabase db, string className, string tag) =>
            new PlantObjectId(SampleProject.Find(db.PnPDatabase, className, "Tag", tag), PlantObjectType.Dynamic);

        [Fact]
        public void ObjectIdsGuidsAndPropertiesMatch()
        {
            using (var folder = new TempFolder())
            using (var project = Open(folder))
            {
                var db = (PlantDatabase)project.PnIdProjectPart.Database;
                // Pumps are listed as P-101, P-102, P-103, so index 0 is P-101.
                var pump = db.GetObjectsOfClassType("Pump")[0];
                Assert.Equal(new[] { "P-101", "P-102", "P-103" }, db.GetObjectsOfClassType("Pump").Select(id => db.GetObjectPropertyAsString(id, "Tag")));
                string guid = db.GetObjectGuid((int)pump.RowId);
                // The guids are compared ignoring letter case.
                Assert.Equal(pump.RowGuid, guid, StringComparer.OrdinalIgnoreCase);
                Assert.Equal(pump.RowId, db.GetObjectId(guid));
                Assert.Equal(pump.RowId, db.PnPDatabase.GetRowId(guid));
                Assert.Equal(guid, db.PnPDatabase.GetRowGuid((int)pump.RowId));

                // Looking up by guid gives a placed id, and the out parameter gives the sample
                // drawing's guid. The row-id overload also gives a placed id.
                var found = db.GetPlantObjectId(guid, out string dwgGuid);
                Assert.True(found.IsPlaced);
                Assert.Equal((pump.RowId, "Pump", SampleProject.DrawingGuid), (found.RowId, db.GetObjectClassName(found), dwgGuid));
                Assert.True(db.GetPlantObjectId((int)pump.RowId, out dwgGuid).IsPlaced);
                // Values come back in the order the names were asked for: Tag, then Flow as the
                // double 12.5.
                Assert.Equal(new object[] { "P-101", 12.5 }, db.GetObjectProperties(pump, new StringCollection { "Tag", "Flow" }));
                // PropertyAccessor reads straight from the raw row, without the part database, and
                // agrees on Description.
                Assert.Equal("Feed pump", new PropertyAccessor(db.PnPDatabase.GetRow((int)pump.RowId))["Description"]);
                Assert.Equal(pump.RowId, project.GetObjectId(guid));
            }
        }

        [Fact]
        public void RelationshipsOwnersAndDrawingsOfObjects()
        {
            using (var folder = new TempFolder())
            using (var project = Open(folder))
            {
                var db = (PlantDatabase)project.PnIdProjectPart.Database;
                var pump = Id(db, "Pump", "P-101");
                var nozzle = Id(db, "Nozzle", "N1");
                var line = Id(db, "PipeLines", "L1");

                // With Both and true, P-101 has exactly one relationship, AssetOwnership to N1.
                // Under RelatedRole with false it has none, while N1 under RelatedRole finds P-101
                // in the ACP test.
                var rel = db.GetRelationships(pump, RelationshipRole.Both, true).Single();
                Assert.Equal(("AssetOwnership", nozzle.RowId), (rel.RelationshipName, rel.RelatedPlantObjectId.RowId));
                Assert.Empty(db.GetRelationships(pump, RelationshipRole.RelatedRole, false));
                Assert.True(db.IsNozzle(nozzle));
                Assert.Equal(pump.RowId, db.GetNozzleOwner(nozzle).RowId);
                Assert.True(db.IsLineSegment(line));
                Assert.Equal(Id(db, "PipeLineGroup", "100").RowId, db.GetLineGroupOwner(line).RowId);

                // P-101 sits on the sample drawing and P-103 on none. GetObjectDrawingIds gives
                // the same row id as looking that drawing guid up directly.
                Assert.Equal(new[] { SampleProject.DrawingGuid }, db.GetObjectDrawingGuids(pump).Cast<string>());
                Assert.Equal(new[] { "PID-001" }, db.GetObjectDrawingNumbers(pump));
                Assert.Empty(db.GetObjectDrawingGuids(Id(db, "Pump", "P-103")).Cast<string>());
                Assert.Equal(db.GetDrawingRowId(SampleProject.DrawingGuid), db.GetObjectDrawingIds(pump).Single());
            }
        }

        [Fact]
        public void RolesAndTheCallersTaskCacheReachTheAcpDatabase()
        {
            AllModuleSettings.IsInsideExe = true;   // a caller outside AutoCAD: the ACP database reads relationships itself
            // The proxy records the name of each method called on it, so the test can check that
            // the ACP database asked the cache.
            var tasks = new TaskCache();
            try
            {
                using (var folder = new TempFolder())
                using (var project = Open(folder, loadACP: true))
                {
                    // The proxy returns null for reference results such as the relationship
                    // dictionary. The single owner found therefore comes from the database.
                    project.NPOxUtils = (INPOUtils)tasks.GetTransparentProxy();
                    var db = (PlantDatabase)project.PnIdProjectPart.Database;
                    var owners = db.ACPDatabaseInternal.GetRelationships(Id(db, "Nozzle", "N1"), RelationshipRole.RelatedRole, false);
                    Assert.Equal(Id(db, "Pump", "P-101").RowId, owners.Single().RelatedPlantObjectId.RowId);
                    Assert.Contains("GetRelationships", tasks.Calls);
                }
            }
            finally
            {
                // Reset whatever the outcome, so later tests see the default setting.
                AllModuleSettings.IsInsideExe = false;
            }
        }

        /// <summary>The caller's cache of not-placed-object edits, empty: records what it is asked.</summary>
        private sealed class TaskCache : RealProxy
        {
            public readonly List<string> Calls = new List<string>();

            /// <summary>
            /// Proxies the INPOUtils interface, which is what allows GetTransparentProxy to be cast
            /// to it.
            /// </summary>
            public TaskCache() : base(typeof(INPOUtils)) { }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                // Every interface call arrives here; only the method name is kept, and the
                // arguments are ignored.
                Calls.Add(call.MethodName);
                var type = ((MethodInfo)call.MethodBase).ReturnType;
                // Value-type results get their default, such as false or 0, while reference types
                // and void give null. No out arguments are supplied.
                return new ReturnMessage(type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null, null, 0, call.LogicalCallContext, call);
            }
        }

        [Fact]
        public void AcquisitionModeFollowsTheRulesAndTheRow()
        {
            using (var folder = new TempFolder())
            using (var project = Open(folder))
            {
                var db = (PlantDatabase)project.PnIdProjectPart.Database;
                var pump = Id(db, "Pump", "P-102");
                // Description matches directly. Tag matches through the rule set on
                // EngineeringItems, as the out rule shows. Flow has no rule, so its mode is
                // NotApplicable.
                Assert.True(db.IsAcquisitionProperty("Pump", "Description"));
                Assert.True(db.IsAcquisitionProperty("Pump", "Tag", out var rule));
                Assert.Equal("EngineeringItems", rule.ClassName);
                Assert.False(db.IsAcquisitionProperty("Pump", "Flow"));
                Assert.Equal(AcquisitionMode.NotApplicable, db.GetAcquisitionMode(pump, "Flow"));

                Assert.Equal(AcquisitionMode.Standard, db.GetAcquisitionMode(pump, "Description"));
                // Modes are stored per row and property: Description is later set back to Standard
                // while Tag stays Imported.
                DatabaseUtils.SetAcquisitionMode(db.PnPDatabase, (int)pump.RowId, "Description", AcquisitionMode.Imported);
                DatabaseUtils.SetAcquisitionMode(db.PnPDatabase, (int)pump.RowId, "Tag", AcquisitionMode.Imported);
                Assert.Equal(AcquisitionMode.Imported, db.GetAcquisitionMode(pump, "Description"));
                DatabaseUtils.SetAcquisitionMode(db.PnPDatabase, (int)pump.RowId, "Description", AcquisitionMode.Standard);
                // The static helper reads the same stored mode as the database method.
                Assert.Equal(AcquisitionMode.Standard, DatabaseUtils.GetAcquisitionMode(db.PnPDatabase, (int)pump.RowId, "Description"));
                Assert.Equal(AcquisitionMode.Imported, db.GetAcquisitionMode(pump, "Tag"));
            }
        }

        [Fact]
        public void ColumnScansFindTheNonEmptyValues()
        {
            using (var folder = new TempFolder())
            using (var project = Open(folder, loadACP: true))
            {
                var db = (PlantDatabase)project.PnIdProjectPart.Database;
                // P-104 exists only as a not-placed Pump added through the ACP database. It is
                // reported with the NGNPO type string beside the three PO pumps.
                var npo = db.ACPDatabaseInternal.AddNPO(db.GetClassDefinition("Pump"), null, null, null, false, null);
                db.ACPDatabaseInternal.SetObjectProperty(npo, "Tag", "P-104");
                // Scanning Equipment returns Pump objects, so the scan reaches classes below the
                // one named. The results are sorted as strings because scan order is not asserted.
                var tags = db.GetAllNonEmptyValuesInClassColumn("Equipment", "Tag", true);
                Assert.Equal(new[] { "Pump:P-101:PO", "Pump:P-102:PO", "Pump:P-103:PO", "Pump:P-104:NGNPO" },
                    tags.Select(t => $"{t.ObjectId.ClassName}:{t.Value}:{t.ObjectId.ObjectType.ToStringFromType()}").OrderBy(t => t));
                // Only P-101 (12.5) and P-102 (8) have a Flow, and 8 is rendered as '8'. The keys
                // are row ids, with P-101 first.
                var flows = db.GetNonEmptyColumnValuesByRowId("Pump", "Flow");
                Assert.Equal(new[] { "12.5", "8" }, flows.Values);
                Assert.Equal(Id(db, "Pump", "P-101").RowId, flows.Keys.First());
                Assert.Equal(new[] { "Globe" }, db.GetControlValveBodyTypes().Cast<string>());
            }
        }

        [Fact]
        public void LookupsOfWhatIsNotThereAndMissingRules()
        {
            using (var folder = new TempFolder())
            {
                // A bare sample project without AddObjects or added rules, so asking about
                // acquisition throws AcPlantException instead of returning false.
                SampleProject.Create(folder.Path);
                using (var db = new PlantDatabase(Path.Combine(folder.Path, SampleProject.DatabaseFile), null, SampleProject.Name, "PnId", folder.Path, null, null))
                {
                    string unknown = Guid.NewGuid().ToString();
                    // An unknown guid gives row id -1 and an invalid id rather than throwing. An
                    // unknown class gives null, false and an empty list, but an empty class name
                    // throws ArgumentException. A missing column scans to empty.
                    Assert.Equal(-1, db.GetObjectId(unknown));
                    Assert.False(db.GetPlantObjectId(unknown, out _).IsValid);
                    Assert.Null(db.GetClassDefinition("Compressor"));
                    Assert.False(db.HasClassDefinition("Compressor"));
                    Assert.Throws<ArgumentException>(() => db.GetClassDefinition(""));
                    Assert.Empty(db.GetObjectsOfClassType("Compressor"));
                    Assert.Empty(db.GetAllNonEmptyValuesInClassColumn("Pump", "Missing", false));
                    Assert.Throws<AcPlantException>(() => db.IsAcquisitionProperty("Pump", "Tag"));
                }
            }
        }
    }
}
