/*
 * Checks that a project's change log keeps and returns logged changes, whether it is stored in a
 * SQLite file in the project folder or, when the folder holds a server link, in a SQL Server
 * catalog, and how migration to PnP guids rewrites its rows. Each test creates a ProjectChangeLog
 * over a temporary project folder, logs records made by Change, then reads rows back through
 * GetAsDataTable or GetReader. The storage is chosen when the change log is constructed, so any
 * link file has to be written before that.
 */
using System.Data;
using Autodesk.ProcessPower.DataObjects;
using FenroNor.AcPlant.ChangeLog;
using FenroNor.AcPlant.Project;
using static FenroNor.AcPlant.Tests.DatabaseTestData;
using ProjectChangeLog = FenroNor.AcPlant.ChangeLog.ChangeLog;

namespace FenroNor.AcPlant.Tests
{
    // J27: the change log of a project, in a SQLite file or, for a SQL Server project, in its own catalog.
    public class ChangeLogTests
    {
        /// <summary>
        /// Builds a pending Edit of the Tag property in which only PnPID, tool name, GUID and
        /// NewValue vary; each call also gets a fresh random Drawing guid, so the tests tell rows
        /// apart by PnPID and NewValue.
        /// </summary>
        private static ChangeLogObject Change(int pnpId, string tool, string guid, string newValue) => new ChangeLogObject
        {
            PnPID = pnpId, ProjectPart = "PnId", PlantToolsName = tool, Function = "Edit", PropertyName = "Tag", OldValue = "old",
            NewValue = newValue, User = "user", Status = "Pending", GUID = guid, Drawing = Guid.NewGuid().ToString()
        };

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ChangeLogKeepsTheLoggedChanges(bool serverProject)
        {
            using (var project = new TempFolder())
            {
                var catalog = NewCatalog("_PnId");
                // The link must exist before the constructor below runs. With it, the processor is
                // not SQLite and its DbName is the catalog name with PnId replaced by
                // ACPChangeLog, so a name ending in _PnId becomes one ending in _ACPChangeLog.
                if (serverProject)
                    WriteServerLink(Path.Combine(project.Path, "ProcessPower.dcf"), catalog);
                try
                {
                    var changeLog = new ProjectChangeLog(project.Path, "user", "secret");
                    changeLog.Log(Change(7, "PET", Guid.NewGuid().ToString(), "P-7"));
                    // Both Log overloads are used, and the rows with a null GUID are still stored.
                    changeLog.Log(new List<ChangeLogObject> { Change(8, "PET", null, "P-8"), Change(9, "ACP", null, "P-9") });

                    // Rows are flattened to "PnPID:NewValue" and sorted as text, so the check does
                    // not depend on the order in which the table returns them.
                    var rows = changeLog.GetAsDataTable().Rows.Cast<DataRow>().Select(r => r["PnPID"] + ":" + r["NewValue"]).OrderBy(r => r);
                    Assert.Equal(new[] { "7:P-7", "8:P-8", "9:P-9" }, rows);
                    Assert.Equal(!serverProject, changeLog.DbProcessor.IsSQLite());
                    Assert.Equal(serverProject ? catalog.Replace("PnId", "ACPChangeLog") : changeLog.DbPath, changeLog.DbProcessor.DbName);
                }
                finally
                {
                    // This runs in both variants, so a failed assertion still drops the change log
                    // catalog named from the link.
                    DropCatalog(catalog.Replace("PnId", "ACPChangeLog"));
                }
            }
        }

        [Fact]
        public void MigrationSetsPnPGuidsAndKeepsThePetRowsOfOtherObjects()
        {
            using (var project = new TempFolder())
            {
                var changeLog = new ProjectChangeLog(project.Path, "user", "secret");
                string petGuid = Guid.NewGuid().ToString(), pnpGuid = Guid.NewGuid().ToString(), otherGuid = Guid.NewGuid().ToString();
                changeLog.Log(new List<ChangeLogObject>
                {
                    Change(1, "PET", petGuid, "matched"), Change(2, "PET", otherGuid, "unmatched"), Change(3, "ACP", null, "other tool"), Change(4, "PET", null, "no guid")
                });

                // The two lists are parallel, so petGuid at index 0 maps to pnpGuid at index 0.
                changeLog.MigrateToPnPGuids(new List<string> { petGuid }, new List<string> { pnpGuid }, "PnId");

                var rows = changeLog.GetAsDataTable("SELECT NewValue, PnPGuid, GUID FROM ChangeLog ORDER BY PnPID").Rows.Cast<DataRow>()
                    .Select(r => r["NewValue"] + "|" + r["PnPGuid"] + "|" + r["GUID"]);
                // The matched PET row gets the PnP guid and its GUID is emptied, the unmatched PET
                // row keeps its GUID with no PnP guid, and the ACP row is untouched. The PET row
                // with no GUID (PnPID 4) is absent afterwards.
                Assert.Equal(new[] { "matched|" + pnpGuid + "|", "unmatched||" + otherGuid, "other tool||" }, rows);
                // The ACP row is confirmed through the reader as well: exactly one row, with PnPID
                // 3.
                using (var reader = changeLog.GetReader("SELECT PnPID FROM ChangeLog WHERE PlantToolsName = 'ACP'"))
                    Assert.True(reader.Read() && Convert.ToInt32(reader[0]) == 3 && !reader.Read());
                // Lists of unequal length (one guid against none) are rejected with
                // InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => changeLog.MigrateToPnPGuids(new List<string> { petGuid }, new List<string>(), "PnId"));
            }
        }

        [Fact]
        public void MigrationOfADrawingGivesItsPendingRowsThePnPGuidsOfTheirObjects()
        {
            using (var folder = new TempFolder())
            {
                string petGuid = Guid.NewGuid().ToString();
                // The callback adds a PET_GUID column to EngineeringItems, accepts the schema, and
                // only then writes petGuid into pump P-101, so migration can match the change to
                // that pump.
                var xml = SampleProject.Create(folder.Path, db =>
                {
                    db.Tables["EngineeringItems"].Columns.Add(new PnPColumn("PET_GUID", typeof(string), 255));
                    db.AcceptSchemaChanges();
                    db.GetRow(SampleProject.Find(db, "Pump", "Tag", "P-101"))["PET_GUID"] = petGuid;
                });
                using (var project = new PlantProject_(xml, null, null, false, true))
                {
                    var changeLog = new ProjectChangeLog(folder.Path, "user", "secret");
                    var change = Change(1, "PET", petGuid, "P-1");
                    // The change is tied to the sample drawing so that Migrate for that drawing's
                    // guid picks it up.
                    change.Drawing = SampleProject.DrawingGuid;
                    changeLog.Log(change);

                    new ChangeLogMigrationService(project.PnIdProjectPart, changeLog).Migrate(SampleProject.DrawingGuid);

                    var pnp = ((ProjectPart_)project.PnIdProjectPart).DatabaseInternal.PnPDatabase;
                    var pump = pnp.GetRow(SampleProject.Find(pnp, "Pump", "Tag", "P-101"));
                    // The pump is found again by its tag; its RowGuid is the value the migrated
                    // row must carry as PnPGuid.
                    Assert.Equal(pump.RowGuid.ToString(), changeLog.GetAsDataTable().Rows[0]["PnPGuid"]);
                }
            }
        }
    }
}
