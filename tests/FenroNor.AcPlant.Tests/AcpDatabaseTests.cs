/*
 * Tests for the database of objects not yet placed on a drawing (NPOs). Each test builds a sample
 * project in a temporary folder, opens it for ACP (sometimes with an NpoTaskCache), and drives
 * p.Acp. It then checks the rows left in the project database p.Pnp: class tables, PnPDataLinks,
 * PnPTagRegistry and relationship types. The private helpers find and add rows so that assertions
 * can compare row ids and PlantObjectIds. The nested using blocks dispose the project before the
 * temporary folder. The one test that changes the static IsInsideExe setting resets it in a
 * finally block.
 */
using System.IO;
using Autodesk.ProcessPower.DataObjects;
using FenroNor.AcPlant.ACP;
using FenroNor.AcPlant.Database;
using FenroNor.AcPlantCommon;
using FenroNor.AcPlantCommon.ACP;
using FenroNor.PlantToolResources.Resources;
using FenroNor.PlantToolsAllModule;
using FenroNor.PlantToolsCommon;

namespace FenroNor.AcPlant.Tests
{
    // J14-J20: the database of not-placed objects (ACP) of the sample project's P&ID part, opened with the part as
    // loadACPDatabase does; the _Xml variants through the caller's XML cache (NpoTaskCache).
    public class AcpDatabaseTests
    {
        /// <summary>
        /// GUID of the sample drawing. It is passed as the drawing of new NPOs and of placements,
        /// and as the key of the per-drawing change queries.
        /// </summary>
        private const string Dwg = SampleProject.DrawingGuid;

        /// <summary>
        /// Takes the first row of PnPDrawings, so the sample must hold at least one drawing. Later
        /// assertions treat this row as the drawing named by Dwg.
        /// </summary>
        private static int DrawingRow(AcpProject p) => p.Pnp.Tables["PnPDrawings"].Select()[0].RowId;

        /// <summary>
        /// Projects the data-link rows of one object to their DwgId values. For example, row 42
        /// gives the filter "RowId=42". An empty array means the object has no link left, and a
        /// DwgId of -1 marks a link to no drawing.
        /// </summary>
        private static int[] DwgIdsOf(AcpProject p, PlantObjectId id) =>
            p.Pnp.Tables["PnPDataLinks"].Select("RowId=" + id.RowId).Select(r => (int)r["DwgId"]).ToArray();

        /// <summary>
        /// The tag is quoted into the filter expression, for example "Tag='P-101'". The first match
        /// is taken.
        /// </summary>
        private static int RowOf(AcpProject p, string tag) => p.Pnp.Tables["EngineeringItems"].Select($"Tag='{tag}'")[0].RowId;

        /// <summary>Plant places an object of the class on the sample's drawing: a new row linked to a drawing object.</summary>
        private static PlantObjectId Place(AcpProject p, string className, int handle)
        {
            // The new class row is linked to the drawing row under the given handle. Only then is
            // its id read back, so the returned id describes a placed object.
            int row = SampleProject.AddRow(p.Pnp, className);
            SampleProject.Place(p.Pnp, row, DrawingRow(p), handle);
            return p.Database.GetPlantObjectId(row, out _);
        }

        // J14
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AcpDatabaseIsOpenedWithThePartOrCreatedAndChecked(bool create)
        {
            // The project opens inside the folder's lifetime and is disposed first, so its files
            // are released before the folder goes.
            using (var folder = new TempFolder())
            using (var p = SampleProject.OpenForAcp(SampleProject.CreateForAcp(folder.Path), loadAcp: !create))
            {
                // With loadAcp false the ACP database is not opened with the part, so p.Acp stays
                // null until CreateACPDatabase builds the .dcf file under ACPlantTools. Otherwise
                // the ACP database is expected to be the part's own database object.
                if (create)
                {
                    Assert.Null(p.Acp);
                    p.Database.CreateACPDatabase();
                    Assert.Equal(Path.Combine(folder.Path, "ACPlantTools", "ACPProcessPower.dcf"), p.Acp.PnPDatabase.Name);
                }
                else
                    Assert.Same(p.Pnp, p.Acp.PnPDatabase);

                var acp = p.Acp.PnPDatabase;
                // Assert.Equal compares sequences, so the three relationship types and their role
                // names must come back in exactly this order on both paths.
                Assert.Equal(new[] { "AssetOwnership", "PipeLineGroupRelationship", "SignalLineGroupRelationship" }, acp.RelationshipTypes.Select(t => t.Name));
                Assert.Equal(new[] { "Owner", "Owned" }, acp.RelationshipTypes["AssetOwnership"].RoleTypes.Select(r => r.Name));
                Assert.Equal(new[] { "PipeLineGroup", "PipeLine" }, acp.RelationshipTypes["PipeLineGroupRelationship"].RoleTypes.Select(r => r.Name));
                // PT_ObjectType is expected on the base EngineeringItems table and on class
                // tables, but not on the tag registry.
                Assert.All(new[] { "EngineeringItems", "Pump", "PipeLineGroup", "DiaphragmActuator" }, c => Assert.True(acp.Tables[c].AllColumns.Contains("PT_ObjectType")));
                Assert.False(acp.Tables["PnPTagRegistry"].AllColumns.Contains("PT_ObjectType"));
                Assert.True(acp.Tables["ControlValve"].AllColumns.Contains("ACPBodyTypeClassName"));
                // AddNpo with true creates a graphical NPO, so its type reads back as GNPO.
                Assert.Equal(PlantObjectType.GNPO, p.Acp.GetObjectType((int)p.AddNpo("Pump", true).RowId));

                // The second call must find the table already there and neither fail nor duplicate
                // its columns.
                p.Acp.EnsureMigratedPnpIdsTable();
                p.Acp.EnsureMigratedPnpIdsTable();
                Assert.True(acp.Tables["ACPMigratedPnpIds"].AllColumns.Contains(ACPDatabase.MigratedPnpIdsTableOldCol));
                Assert.True(acp.Tables["ACPMigratedPnpIds"].AllColumns.Contains(ACPDatabase.MigratedPnpIdsTableNewCol));
            }
        }

        /// <summary>
        /// Setting ACPProcessPower to null forces the next read to open the database again. The
        /// name check shows the same file is reopened, and the identity check shows the current
        /// PlantDatabase instance stays in place.
        /// </summary>
        [Fact]
        public void AcpDatabaseIsReadAgainWithoutReplacingTheCurrentPlantDatabase()
        {
            using (var folder = new TempFolder())
            using (var p = SampleProject.OpenForAcp(SampleProject.CreateForAcp(folder.Path)))
            {
                var current = PlantDatabase.Instance;
                PlantDatabase.ACPProcessPower = null;
                Assert.Equal(p.Pnp.Name, PlantDatabase.ACPProcessPower.Name);
                Assert.Same(current, PlantDatabase.Instance);
            }
        }

        [Fact]
        public void ProjectWithoutRelationshipTypesTemplateRelatesNothing()
        {
            using (var folder = new TempFolder())
            using (var p = SampleProject.OpenForAcp(SampleProject.CreateForAcp(folder.Path, withTemplate: false)))
            {
                // Without the template the project has no relationship types, so every attempt to
                // relate objects is expected to fail.
                Assert.False(p.Acp.HasRelationshipTypesDefined);
                Assert.Equal(0, p.Pnp.RelationshipTypes.Count);
                Assert.False(p.Acp.CanRelateObjects("Pump", "Pump"));

                var a = p.AddNpo("Pump", false);
                var b = p.AddNpo("Pump", false);
                // Adding a relationship reports DB_RelationshipAddingError. Adding an owned NPO
                // fails earlier, with ObjectNotFound and a message naming the owner and owned
                // classes.
                Assert.Equal(ErrorType.DB_RelationshipAddingError, Assert.Throws<AcPlantException>(() => p.Acp.AddRelationship(a, b)).ErrorType);
                var ex = Assert.Throws<AcPlantException>(() => p.Acp.AddOwnedNPO(a, p.Class("Pump"), null, null, false, null));
                Assert.Equal(ErrorType.ObjectNotFound, ex.ErrorType);
                // The resource format gets both class names in owner, owned order; here both are
                // "Pump".
                Assert.Equal(string.Format(PlantToolsResources.Msg_NPO_FailedToCreateObjects_NoRelationshipTypeBetweenClasses, "Pump", "Pump"), ex.Message);
            }
        }

        // J15
        [Fact]
        public void NposAreAddedWithTheirLinksAndOwnersAndDeletedWithTheirTree()
        {
            using (var folder = new TempFolder())
            using (var p = SampleProject.OpenForAcp(SampleProject.CreateForAcp(folder.Path)))
            {
                // The owner gets a tag so that the tag registry holds a row, which the deletion
                // below must remove.
                var owner = p.AddNpo("Pump", true);
                p.Acp.SetObjectProperty(owner, "Tag", "P-300");
                // No drawing is passed, yet the owned NPO is expected to get the owner's drawing
                // link, as the DwgIds check below shows.
                var owned = p.Acp.AddOwnedNPO(owner, p.Class("Pump"), null, null, false, null);
                // The sample's placed pump P-101 is related to the owner so the test can show that
                // deleting the owner's tree leaves placed objects alone.
                var placed = p.Database.GetPlantObjectId(RowOf(p, "P-101"), out _);
                p.Acp.AddRelationship(owner, placed);
                // PT_ObjectType is stored as the string "GNPO", not as the enum value.
                Assert.Equal(("Pump", "GNPO"), (p.Acp.GetObjectClassName(owner.RowId), p.Pnp.GetRow((int)owner.RowId)["PT_ObjectType"]));
                Assert.Equal(PlantObjectType.NGNPO, p.Acp.GetObjectType((int)owned.RowId));
                Assert.Equal(new[] { DrawingRow(p) }, DwgIdsOf(p, owned));
                Assert.Equal(new[] { owner }, p.Acp.GetOwners(owned));

                // A control valve created with body and actuator classes gets the body display
                // name, the body class name and the actuator display name in its row. It also gets
                // a graphical actuator NPO owned under "Actuators".
                var valve = p.Acp.AddNPO(p.Class("ControlValve"), p.Class("GlobeValve"), p.Class("DiaphragmActuator"), Dwg, true, null);
                var row = p.Pnp.GetRow((int)valve.RowId);
                Assert.Equal(new object[] { "Globe Valve", "GlobeValve", "Diaphragm Actuator" }, new[] { row["BodyType"], row["ACPBodyTypeClassName"], row["ActuatorType"] });
                var actuator = Assert.Single(p.Acp.GetOwnedObjects(valve, "Actuators"));
                Assert.Equal(("DiaphragmActuator", PlantObjectType.GNPO), (actuator.ClassName, actuator.ObjectType));

                // Deleting with true removes the owner and its owned NPO but keeps the related
                // placed object. The data links and the tag registry entry of both NPOs must go as
                // well.
                p.Acp.DeleteNPO(owner, true);
                Assert.Null(p.Pnp.GetRow((int)owner.RowId));
                Assert.Null(p.Pnp.GetRow((int)owned.RowId));
                Assert.NotNull(p.Pnp.GetRow((int)placed.RowId));
                Assert.Empty(DwgIdsOf(p, owner).Concat(DwgIdsOf(p, owned)));
                Assert.Empty(p.Pnp.Tables["PnPTagRegistry"].Select());

                // Deleting the valve leaves its actuator without an owner. A placed actuator is
                // added, and the orphan sweep over "Actuators" is expected to count and remove
                // only the NPO actuator, 1 object.
                p.Acp.DeleteNPOs(new List<PlantObjectId> { valve }, true);
                var placedActuator = Place(p, "DiaphragmActuator", 0x100);
                Assert.Equal(1, p.Acp.DeleteOrphanNPOs(new List<string> { "Actuators" }, true));
                Assert.Null(p.Pnp.GetRow((int)actuator.RowId));
                Assert.NotNull(p.Pnp.GetRow((int)placedActuator.RowId));
            }
        }

        // J15, J16: the _Xml variants write tasks of the caller's XML cache
        [Fact]
        public void NpoTasksOfTheXmlCacheAreAddedEditedAndDeleted()
        {
            // The cache is handed to the project, so the _Xml calls record tasks keyed by TaskGuid
            // and relations in it.
            var cache = new NpoTaskCache();
            using (var folder = new TempFolder())
            using (var p = SampleProject.OpenForAcp(SampleProject.CreateForAcp(folder.Path), cache))
            {
                var owner = p.Acp.AddNPO_Xml(p.Class("Pump"), null, null, Dwg, true, null);
                var owned = p.Acp.AddOwnedNPO_Xml(owner, p.Class("Pump"), null, null, false, null);
                // The owner was created graphical and the owned object not, hence GNPO and NGNPO.
                // The owned task also carries the owner's drawing GUID.
                Assert.Equal(("Pump", Dwg, "GNPO"), Task(owner));
                Assert.Equal(("Pump", Dwg, "NGNPO"), Task(owned));
                // Relations are recorded as (type, owned, owner), with the owned object first.
                Assert.Equal(("AssetOwnership", owned, owner), Assert.Single(cache.Relations));
                Assert.Equal(new[] { owner }, p.Acp.GetOwners(owned));
                Assert.Equal(new[] { owned }, p.Acp.GetOwnedObjects(owner));
                Assert.Empty(p.Acp.GetOwners(owner));

                p.Acp.SetObjectProperty_Xml(owner, "Tag", "P-400");
                p.Acp.ToggleNPOGraphicalProperty_Xml(owner);
                p.Acp.SetAcquisitionMode_Xml(owner, "Tag", AcquisitionMode.Imported);
                p.Acp.DeleteNPO_Xml(owner, true);
                Assert.Empty(cache.Tasks);
                // Each _Xml edit appends one change in call order. Deleting the owner with its
                // tree removes two tasks, giving two "remove Pump" entries and an empty task
                // table.
                Assert.Equal(new[] { "Tag=P-400", "type=GraphicalFigurePlaceholder", "Tag:Imported", "remove Pump", "remove Pump" }, cache.Changes);
            }

            (string, string, object) Task(PlantObjectId id) =>
                (cache.Tasks[id.TaskGuid].ClassName, cache.Tasks[id.TaskGuid].DwgGuid, cache.Tasks[id.TaskGuid].Properties["PT_ObjectType"]);
        }

        // J16
        [Fact]
        public void NpoPropertiesTagsGraphicalStateAndAcquisitionModeAreEdited()
        {
            using (var folder = new TempFolder())
            using (var p = SampleProject.OpenForAcp(SampleProject.CreateForAcp(folder.Path)))
            {
                var npo = p.AddNpo("Pump", true);
                var operations = new List<ACPOperationType>();
                // Operation types are collected in the order the events are raised, for the final
                // string comparison.
                p.Acp.ACPOperation += (s, e) => operations.Add(e.OperationType);

                p.Acp.SetObjectProperty(npo, "Tag", "P-900");
                // The lists pair by index: Description gets "spare" and Flow gets 3.5. The
                // dictionary overload then overwrites only Description.
                p.Acp.SetObjectProperties(npo, new List<string> { "Description", "Flow" }, new List<object> { "spare", 3.5 });
                p.Acp.SetObjectProperties(npo, new Dictionary<string, object> { { "Description", "standby" } });
                Assert.Equal(new object[] { "P-900", "standby", 3.5 }, new[] { "Tag", "Description", "Flow" }.Select(c => p.Acp.GetObjectProperty(npo, c)));
                Assert.Equal(npo, p.Acp.GetObjectsRegistryTags()["P-900"]);
                // After a tag containing "?" is written, the object is expected to have no
                // registry entry left.
                p.Acp.SetObjectProperty(npo, "Tag", "P-?");
                Assert.Empty(p.Acp.GetObjectsRegistryTags());

                p.Acp.ToggleNPOGraphicalProperty(npo);
                Assert.Equal(PlantObjectType.NGNPO, p.Acp.GetObjectType((int)npo.RowId));
                p.Acp.SetAcquisitionMode(npo, "Tag", AcquisitionMode.Imported);
                Assert.Equal(AcquisitionMode.Imported, p.Acp.GetAcquisitionMode(npo, "Tag"));
                Assert.Equal(AcquisitionMode.Standard, p.Acp.GetAcquisitionMode(npo, "Description"));
                // The four SetProperty events come from the calls at the four property edits, one
                // per call: Tag, the list pair, the dictionary and the second Tag. The toggle adds
                // Modify and the mode change adds AcquisitionModeChange.
                Assert.Equal("SetProperty SetProperty SetProperty SetProperty Modify AcquisitionModeChange", string.Join(" ", operations));
            }
        }

        /// <summary>
        /// Edits to a placed object or to an unknown property are expected to be skipped silently:
        /// no event is raised and no value changes. Acquisition-mode calls on a placed object
        /// throw.
        /// </summary>
        [Fact]
        public void PlacedObjectsAndUnknownPropertiesAreNotEditedAsNpos()
        {
            using (var folder = new TempFolder())
            using (var p = SampleProject.OpenForAcp(SampleProject.CreateForAcp(folder.Path)))
            {
                int row = RowOf(p, "P-101");
                // The id is built by hand from the row and its RowGuid with type PO, so it names
                // the placed pump without going through the NPO paths.
                var placed = new PlantObjectId(row, p.Pnp.GetRow(row).RowGuid.ToString(), PlantObjectType.PO, "Pump");
                var npo = p.AddNpo("Pump", false);
                int events = 0;
                p.Acp.ACPOperation += (s, e) => events++;

                p.Acp.SetObjectProperty(placed, "Description", "changed");
                p.Acp.SetObjectProperty(npo, "NoSuchProperty", "x");
                Assert.Equal(0, events);
                // "Feed pump" is the sample's unchanged description of P-101.
                Assert.Equal("Feed pump", p.Pnp.GetRow(row)["Description"]);
                Assert.Throws<AcPlantException>(() => p.Acp.GetAcquisitionMode(placed, "Tag"));
                Assert.Throws<AcPlantException>(() => p.Acp.SetAcquisitionMode(placed, "Tag", AcquisitionMode.Imported));
            }
        }

        // J17
        [Fact]
        public void NposAreRelatedOwnerToOwnedAsTheRelationshipTypesAllow()
        {
            using (var folder = new TempFolder())
            using (var p = SampleProject.OpenForAcp(SampleProject.CreateForAcp(folder.Path)))
            {
                var acp = p.Acp;
                // The listed (Owner, Owned) class pairs must equal the sample's relationship
                // definitions, in order.
                Assert.Equal(SampleProject.AcpRelationshipTypes, acp.RelationshipTypes.RelationshipTypes.Select(t => (t.Owner, t.Owned)));
                Assert.True(acp.CanRelateObjects("Pump", "Pump"));
                Assert.True(acp.CanRelateObjects("ControlValve", "DiaphragmActuator"));
                Assert.True(acp.CanRelateObjects("PipeLineGroup", "PipeLines"));
                Assert.False(acp.CanRelateObjects("Pump", "ControlValve"));
                Assert.False(acp.CanRelateObjects("PipeLineGroup", "Pump"));
                // Only ControlValve is expected as an owner class of DiaphragmActuator.
                Assert.Equal(new[] { "ControlValve" }, acp.GetOwnerClassTypes("DiaphragmActuator").Cast<string>());

                var a = p.AddNpo("Pump", true);
                var b = p.AddNpo("Pump", true);
                var c = p.AddNpo("Pump", false);
                var placed = p.Database.GetPlantObjectId(RowOf(p, "P-101"), out _);
                Assert.True(acp.AddRelationship(a, b));
                Assert.True(acp.AddRelationship(a, placed));
                Assert.Equal(new[] { b, placed }, acp.GetOwnedObjects(a));
                // With true the owned list keeps only NPOs, so the placed object drops out and
                // only b remains.
                Assert.Equal(new[] { b }, acp.GetOwnedObjects(a, true));
                Assert.True(acp.AddRelationship(placed, c));
                // For the placed object both roles are listed: c, which it owns, then a, its
                // owner. GetOwners(c, true) is empty because c's only owner is placed.
                Assert.Equal(new[] { c, a }, p.Database.GetRelationships(placed, RelationshipRole.Both, false).Select(r => r.RelatedPlantObjectId));
                Assert.Empty(acp.GetOwners(c, true));

                // ChangeRelationship moves b from owner a to owner c. The relationship between a
                // and the placed object is untouched.
                Assert.True(acp.ChangeRelationship(b, a, c));
                Assert.Equal(new[] { c }, acp.GetOwners(b));
                Assert.Equal(new[] { placed }, acp.GetOwnedObjects(a));
                // The arguments are owner then owned.
                acp.DeleteRelationshipBetween(c, b);
                Assert.Empty(acp.GetOwners(b));
                Assert.Empty(acp.GetOwnedObjects(c));
            }
        }

        // Inside AutoCAD the relationships go through the host's data links, outside through the relationship types;
        // read with or without the relationship cache.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RelationshipRowsAreTheSameInOrOutsideAutoCadAndReadTheSameFromTheCache(bool insideExe)
        {
            // IsInsideExe is static and shared by every test, so the finally block restores false.
            AllModuleSettings.IsInsideExe = insideExe;
            try
            {
                using (var folder = new TempFolder())
                using (var p = SampleProject.OpenForAcp(SampleProject.CreateForAcp(folder.Path)))
                {
                    var ids = new[] { p.AddNpo("Pump", true), p.AddNpo("Pump", false), p.AddNpo("Pump", false) };
                    p.Acp.AddRelationship(ids[0], ids[1]);
                    p.Acp.AddRelationship(ids[1], ids[2]);
                    // Each AssetOwnership row is formatted as owner>owned. For example, rows 10,
                    // 11 and 12 chained give "10>11 11>12".
                    string Rows() => string.Join(" ", p.Pnp.RelationshipTypes["AssetOwnership"].Select().Select(r => $"{r["Owner"]}>{r["Owned"]}"));
                    Assert.Equal($"{ids[0].RowId}>{ids[1].RowId} {ids[1].RowId}>{ids[2].RowId}", Rows());
                    // Relating the same pair again must raise DB_RelationshipAlreadyExists instead
                    // of adding a second row.
                    Assert.Equal(ErrorType.DB_RelationshipAlreadyExists, Assert.Throws<AcPlantException>(() => p.Acp.AddRelationship(ids[0], ids[1])).ErrorType);

                    // Each id becomes "owners>owned", joined with " | ". For the chain 10→11→12
                    // this gives ">11 | 10>12 | 11>".
                    string OwnersAndOwned() => string.Join(" | ", ids.Select(id =>
                        string.Join(",", p.Acp.GetOwners(id).Select(o => o.RowId)) + ">" + string.Join(",", p.Acp.GetOwnedObjects(id).Select(o => o.RowId))));
                    Assert.Equal($">{ids[1].RowId} | {ids[0].RowId}>{ids[2].RowId} | {ids[1].RowId}>", OwnersAndOwned());
                    // Turning on the relationship cache must not change what is read back.
                    p.Acp.UseCacheForRelationships = true;
                    Assert.Equal($">{ids[1].RowId} | {ids[0].RowId}>{ids[2].RowId} | {ids[1].RowId}>", OwnersAndOwned());

                    p.Acp.DeleteRelationshipBetween(ids[0], ids[1]);
                    Assert.Equal($"{ids[1].RowId}>{ids[2].RowId}", Rows());
                }
            }
            finally
            {
                AllModuleSettings.IsInsideExe = false;
            }
        }

        [Fact]
        public void RelationshipsOfTheXmlCacheAreHandedToTheCallersUtils()
        {
            var cache = new NpoTaskCache();
            using (var folder = new TempFolder())
            using (var p = SampleProject.OpenForAcp(SampleProject.CreateForAcp(folder.Path), cache))
            {
                var a = p.AddNpo("Pump", true);
                var b = p.AddNpo("Pump", true);
                var c = p.AddNpo("Pump", false);
                // With the XML cache, the relationship is expected in cache.Relations and readable
                // through GetOwners and GetOwnedObjects, while the AssetOwnership table stays
                // empty, as checked below.
                p.Acp.AddRelationship_Xml(a, b);
                Assert.Equal(("AssetOwnership", b, a), Assert.Single(cache.Relations));
                Assert.Equal(new[] { b }, p.Acp.GetOwnedObjects(a));
                Assert.Equal(new[] { a }, p.Acp.GetOwners(b));
                Assert.Throws<AcPlantException>(() => p.Acp.AddRelationship_Xml(a, b));

                p.Acp.ChangeRelationship_Xml(b, a, c);
                // The changed relation replaces the old entry, so exactly one relation remains,
                // now with c as owner.
                Assert.Equal(("AssetOwnership", b, c), Assert.Single(cache.Relations));
                p.Acp.DeleteRelationshipBetween_Xml(c, b);
                Assert.Empty(cache.Relations);
                Assert.Empty(p.Pnp.RelationshipTypes["AssetOwnership"].Select());

                // the cache's line groups: the owner of a line, the line of a signal line group
                var group = p.Acp.AddNPO_Xml(p.Class("PipeLineGroup"), null, null, null, false, null);
                var line = p.Acp.AddOwnedNPO_Xml(group, p.Class("PipeLines"), null, null, false, null);
                var signals = p.Acp.AddNPO_Xml(p.Class("SignalLineGroup"), null, null, null, false, null);
                var signal = p.Acp.AddOwnedNPO_Xml(signals, p.Class("SignalLines"), null, null, false, null);
                // The line created as owned by the group reports the group in the Owned role. The
                // signal line group reports its signal line in the Owner role.
                Assert.Equal(new[] { group }, p.Acp.GetRelationships(line, RelationshipRole.Owned, false).Select(r => r.RelatedPlantObjectId));
                Assert.Equal(new[] { signal }, p.Acp.GetRelationships(signals, RelationshipRole.Owner, false).Select(r => r.RelatedPlantObjectId));
            }
        }

        // J18
        [Fact]
        public void GraphicalNpoHandsItsRelationshipsLinksAndTagOverToThePlacedObject()
        {
            using (var folder = new TempFolder())
            using (var p = SampleProject.OpenForAcp(SampleProject.CreateForAcp(folder.Path)))
            {
                var gnpo = p.AddNpo("Pump", true);
                p.Acp.SetObjectProperty(gnpo, "Tag", "P-500");
                var owner = p.AddNpo("Pump", false);
                var owned = p.AddNpo("Pump", false);
                var onOther = p.AddNpo("Pump", false);
                p.Acp.AddRelationship(owner, gnpo);
                p.Acp.AddRelationship(gnpo, owned);
                p.Acp.AddRelationship(gnpo, onOther);
                // The link of onOther is moved to a new drawing row with a fresh GUID. This lets
                // the hand-over show it is relinked to the sample drawing.
                p.Pnp.Tables["PnPDataLinks"].Select("RowId=" + onOther.RowId)[0]["DwgId"] = SampleProject.AddRow(p.Pnp, "PnPDrawings", ("PnPDrawingGuid", Guid.NewGuid().ToString()));
                var placed = Place(p, "Pump", 0x500);

                // Placing the graphical NPO is expected to delete it with its links and tag, to
                // turn the placed pump into a PO that takes over the owner and both owned objects,
                // and to flag GNPO changes for the drawing.
                p.Acp.HandleGNPOPlaced(Dwg, gnpo, placed);
                Assert.Null(p.Pnp.GetRow((int)gnpo.RowId));
                Assert.Empty(DwgIdsOf(p, gnpo));
                Assert.Empty(p.Pnp.Tables["PnPTagRegistry"].Select());
                Assert.Equal(PlantObjectType.PO, p.Acp.GetObjectType((int)placed.RowId));
                Assert.Equal(new[] { owner }, p.Acp.GetOwners(placed));
                Assert.Equal(new[] { owned, onOther }, p.Acp.GetOwnedObjects(placed));
                // After the hand-over both owned objects point only at the sample drawing,
                // including onOther, which was moved away above.
                Assert.Equal(new[] { DrawingRow(p) }, DwgIdsOf(p, owned).Concat(DwgIdsOf(p, onOther)).Distinct());
                Assert.True(p.Acp.HasGNPOChanges(Dwg));
            }
        }

        [Fact]
        public void ControlValveAndLineAreHandedOverWithActuatorAndGroupButNotANonGraphicalNpo()
        {
            using (var folder = new TempFolder())
            using (var p = SampleProject.OpenForAcp(SampleProject.CreateForAcp(folder.Path)))
            {
                var valve = p.Acp.AddNPO(p.Class("ControlValve"), p.Class("GlobeValve"), p.Class("DiaphragmActuator"), Dwg, true, null);
                var actuator = Assert.Single(p.Acp.GetOwnedObjects(valve));
                var placedValve = Place(p, "ControlValve", 0x600);
                // The valve and its actuator are placed together. Both NPOs must disappear, and
                // the placed valve is expected to own nothing afterwards.
                p.Acp.HandleGNPOControlValvePlaced(Dwg, valve, placedValve, actuator, Place(p, "DiaphragmActuator", 0x601));
                // The ?? operator yields null only if both rows are gone.
                Assert.Null(p.Pnp.GetRow((int)valve.RowId) ?? p.Pnp.GetRow((int)actuator.RowId));
                Assert.Empty(p.Acp.GetOwnedObjects(placedValve));

                var group = p.AddNpo("PipeLineGroup", true);
                var line = p.Acp.AddOwnedNPO(group, p.Class("PipeLines"), null, null, true, null);
                var placedGroup = Place(p, "PipeLineGroup", 0x701);
                // The line and its owning group are placed together. The group NPO is removed with
                // the line, and the placed group becomes a PO.
                p.Acp.HandleGNPOLinePlaced(Dwg, false, line, Place(p, "PipeLines", 0x700), group, placedGroup);
                Assert.Null(p.Pnp.GetRow((int)group.RowId) ?? p.Pnp.GetRow((int)line.RowId));
                Assert.Equal(PlantObjectType.PO, p.Acp.GetObjectType((int)placedGroup.RowId));

                // Handing over a non-graphical NPO is expected to throw ArgumentException.
                Assert.Throws<ArgumentException>(() => p.Acp.HandleGNPOPlaced(Dwg, p.AddNpo("Pump", false), placedValve));
            }
        }

        // J19
        [Fact]
        public void NpoChangesAreAcceptedOrRejectedPerDrawing()
        {
            using (var folder = new TempFolder())
            using (var p = SampleProject.OpenForAcp(SampleProject.CreateForAcp(folder.Path)))
            {
                var onDrawing = p.AddNpo("Pump", true);
                var onNone = p.AddNpo("Pump", false);
                // The graphical NPO counts as a change of the sample drawing. The non-graphical
                // one counts under the key "Project".
                Assert.True(p.Acp.HasGNPOChanges(Dwg));
                Assert.True(p.Acp.HasGNPOChanges("Project"));

                // Rejecting the drawing's changes deletes the NPO created for it, together with
                // its data link.
                p.Acp.RejectChanges(Dwg);
                Assert.Null(p.Pnp.GetRow((int)onDrawing.RowId));
                Assert.Empty(DwgIdsOf(p, onDrawing));
                Assert.False(p.Acp.HasGNPOChanges(Dwg));
                p.Acp.AcceptChanges("Project");
                Assert.False(p.Acp.HasChanges);
                p.Acp.SetObjectProperty(onNone, "Description", "changed");
                p.Acp.RejectChanges("Project");
                // Rejecting "Project" changes undoes the description edit, back to DBNull.
                Assert.Equal(DBNull.Value, p.Pnp.GetRow((int)onNone.RowId)["Description"]);

                // Syncing marks the drawing as imported and is expected to flag GNPO changes for
                // it again. The parameterless AcceptChanges then clears them.
                p.Acp.SyncDrawing(Dwg);
                Assert.True(p.Acp.IsDrawingImported(Dwg));
                Assert.True(p.Acp.HasGNPOChanges(Dwg));
                p.Acp.AcceptChanges();
                Assert.False(p.Acp.HasGNPOChanges(Dwg));

                // Plant links the object to the drawing: seen once the cached data is refreshed
                p.Pnp.Tables["PnPDataLinks"].Select("RowId=" + onNone.RowId)[0]["DwgId"] = DrawingRow(p);
                // The link edit is not seen through cached data until RefreshCachedData runs.
                Assert.Empty(p.Acp.GetObjectDrawingGuids(onNone));
                p.Acp.RefreshCachedData();
                Assert.Equal(new[] { Dwg }, p.Acp.GetObjectDrawingGuids(onNone).Cast<string>());
            }
        }

        // J20
        [Fact]
        public void LegacyAcpFileIsMigratedIntoTheProjectDatabase()
        {
            using (var folder = new TempFolder())
            {
                string projectXml = SampleProject.CreateForAcp(folder.Path);
                // The legacy .dcf is written before the project opens. Opening it is expected to
                // migrate the file and rename it with a .Migrated suffix.
                var legacy = SampleProject.WriteLegacyAcp(folder.Path);
                string legacyFile = Path.Combine(folder.Path, "ACPlantTools", "ACPProcessPower.dcf");
                using (var p = SampleProject.OpenForAcp(projectXml))
                {
                    Assert.False(File.Exists(legacyFile));
                    Assert.True(File.Exists(legacyFile + ".Migrated"));
                    Assert.False(p.Acp.NeedToMigrate);
                    var migrated = p.Pnp.Tables["ACPMigratedPnpIds"].Select().ToDictionary(r => Convert.ToInt32(r["PreviousPnpId"]), r => Convert.ToInt32(r["MigratedPnpId"]));
                    // The mapping table holds the migration marker row, then the legacy owner and
                    // owned ids, in that key order.
                    Assert.Equal(new[] { ACPDatabase.MigratedMarker, legacy.Owner, legacy.Owned }, migrated.Keys);

                    // Ids are rebuilt from the migrated row numbers, so class, type and tag are
                    // read from the project database.
                    var owner = p.Acp.GenerateId(migrated[legacy.Owner]);
                    var owned = p.Acp.GenerateId(migrated[legacy.Owned]);
                    Assert.Equal("Blower", p.Pnp.Tables["Blower"].GetTableAttributeValue(PnPDatabase.DisplayNameAttribute));
                    Assert.Equal(("Blower", PlantObjectType.GNPO, "B-201"), (owner.ClassName, owner.ObjectType, p.Acp.GetObjectProperty(owner, "Tag")));
                    Assert.Equal(("Blower", PlantObjectType.NGNPO, "B-202"), (owned.ClassName, owned.ObjectType, p.Acp.GetObjectProperty(owned, "Tag")));
                    Assert.Equal(new[] { DrawingRow(p) }, DwgIdsOf(p, owner));
                    // The non-graphical owned object keeps a link row with DwgId -1 instead of a
                    // drawing.
                    Assert.Equal(new[] { -1 }, DwgIdsOf(p, owned));
                    Assert.Equal(owner, p.Acp.GetObjectsRegistryTags()["B-201"]);
                    Assert.Equal(new[] { owned }, p.Acp.GetOwnedObjects(owner));
                    Assert.Equal(new[] { owner }, p.Acp.GetOwners(owned));
                }
            }
        }

        [Fact]
        public void MigrationMarkersAreKeptAndLegacyAcpRelationshipTypesRemoved()
        {
            using (var folder = new TempFolder())
            using (var p = SampleProject.OpenForAcp(SampleProject.CreateForAcp(folder.Path, extend: db =>
            {
                var type = new PnPRelationshipType("ACPAssetOwnership");
                type.RoleTypes.Add(new PnPRoleType("Owner", "EngineeringItems", RoleCardinality.One));
                type.RoleTypes.Add(new PnPRoleType("Owned", "EngineeringItems", RoleCardinality.One));
                db.RelationshipTypes.Add(type);
                var pumps = db.Tables["Pump"].Select();
                type.Relationships.Add(type.CreateRelationship(new[] { new KeyValuePair<string, int>("Owner", pumps[0].RowId), new KeyValuePair<string, int>("Owned", pumps[1].RowId) }));
            })))
            {
                Assert.False(p.Pnp.RelationshipTypes.Contains("ACPAssetOwnership"));
                Assert.True(p.Acp.AreACPRelationShipsRemoved);

                // Each value is written and read back through the marker, starting from fresh null
                // ref arguments each pass.
                foreach (bool value in new[] { true, false })
                {
                    bool? isChecked = null;
                    PnPRow[] rows = null;
                    ACPDatabase.StatusFromDbSet("PnId", ACPDatabase.BoltDataSyncedMarker, value, ref isChecked, ref rows);
                    Assert.Equal(value, ACPDatabase.StatusFromDbGet("PnId", ACPDatabase.BoltDataSyncedMarker, ref isChecked, ref rows));
                }
                // The flag reads false until SetIsMigrateToPnPGuid is called, here with an empty
                // id array.
                Assert.False(ACPDatabase.IsMigrateToPnPGuid(p.Pnp));
                ACPDatabase.SetIsMigrateToPnPGuid(p.Pnp, new PnPRowIdArray());
                Assert.True(ACPDatabase.IsMigrateToPnPGuid(p.Pnp));
            }
        }
    }
}
