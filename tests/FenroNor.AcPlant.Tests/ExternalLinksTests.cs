/*
 * Tests the project database's external link manager against SQLite vendor tables made in
 * temporary folders. A link joins Pump's VendorCode column to a Vendors table's Code, so
 * VendorName shows as an extension column of Pump. The tests walk a link through add, read,
 * refresh, write and remove for two project parts. They also check that links whose class or table
 * cannot be found are refused, that two links can name one data source, and that a .udl file is
 * read per project. OpenWithVendor, VendorLink and VendorOfP101 supply the shared project, link
 * definition and lookup for the last two tests.
 */
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Autodesk.ProcessPower.DataObjects;
using FenroNor.AcPlant.Database;
using FenroNor.AcPlantCommon;
using FenroNor.AcPlantCommon.Enums;
using FenroNor.PlantToolsCommon;
using FenroNor.PlantToolsCommon.DataObjects;

namespace FenroNor.AcPlant.Tests
{
    // J11: an external extension link added, read, refreshed, written to and removed.
    public class ExternalLinksTests
    {
        /// <summary>
        /// Runs once for the PnId part and once for Piping, with the link's ClassType set to match
        /// the part that is opened.
        /// </summary>
        [Theory]
        [InlineData("PnId", ClassType.PnId)]
        [InlineData("Piping", ClassType.Piping)]
        public void ExtensionLinkShowsAndWritesExternalValuesUntilRemoved(string partName, ClassType classType)
        {
            using (var folder = new TempFolder())
            {
                string vendors = Path.Combine(folder.Path, "Vendors.sqlite");
                // The Vendors file is written and its connection disposed before the project is
                // created. V1 maps to Acme and V3 to Bolt.
                using (var connection = new SQLiteConnection("Data Source=" + vendors))
                {
                    connection.Open();
                    new SQLiteCommand("CREATE TABLE Vendors (Code TEXT, VendorName TEXT); INSERT INTO Vendors VALUES ('V1', 'Acme'), ('V3', 'Bolt');", connection).ExecuteNonQuery();
                }
                // The new VendorCode column is accepted into the schema before any row is given a
                // value. P-101 gets V1 and P-103 gets V3, and P-102 keeps no code.
                SampleProject.Create(folder.Path, db =>
                {
                    db.Tables["Pump"].Columns.Add(new PnPColumn("VendorCode", typeof(string), 16));
                    db.AcceptSchemaChanges();
                    db.GetRow(SampleProject.Find(db, "Pump", "Tag", "P-101"))["VendorCode"] = "V1";
                    db.GetRow(SampleProject.Find(db, "Pump", "Tag", "P-103"))["VendorCode"] = "V3";
                });
                using (var db = new PlantDatabase(Path.Combine(folder.Path, SampleProject.DatabaseFile), null, SampleProject.Name, partName, folder.Path, true, null, null, null))
                {
                    var links = db.ExternalLinksManager;
                    // LinkedFields joins the plant column VendorCode to the external Code.
                    // ExtensionFields shows external VendorName as the Pump property VendorName.
                    // WriteBack is true here, and the test expects VendorName to be writable.
                    links.AddExternalExtensionLink(new ExtensionLinkInfo
                    {
                        Name = "VendorLink", ClassName = "Pump", ClassType = classType, LinkHandlerName = "Vendors", DataSourceName = "Vendors",
                        DataSourceConnectionString = "Data Source=" + vendors, ExternalTableName = "Vendors", WriteBack = true,
                        ExtensionFields = { ["VendorName"] = "VendorName" }, LinkedFields = { ["VendorCode"] = "Code" }
                    });
                    int p101 = SampleProject.Find(db.PnPDatabase, "Pump", "Tag", "P-101");
                    int p103 = SampleProject.Find(db.PnPDatabase, "Pump", "Tag", "P-103");
                    Assert.True(links.IsExternalExtensionLinkDefined("VendorLink") && db.IsExtensionColumn("Pump", "VendorName"));
                    // P-101's VendorCode V1 joins to the Vendors row V1, so the extension value
                    // read is Acme.
                    Assert.Equal("Acme", db.GetObjectProperty(new PlantObjectId(p101, PlantObjectType.Dynamic), "VendorName"));
                    Assert.False(db.IsPropertyReadOnly("Pump", "VendorName"));

                    // The refresh runs on a defined link before the write, and the link stays
                    // usable afterwards.
                    links.RefreshExternalExtensionLink("VendorLink");
                    // The write uses a NotPlacedObject id for P-103, and the read-back uses a
                    // Dynamic id for the same row. 'Bolt & Nut' replaces Bolt.
                    links.SetNewValue(new PlantObjectId(p103, PlantObjectType.NotPlacedObject), "VendorName", "Bolt & Nut");
                    Assert.Equal("Bolt & Nut", db.GetObjectProperty(new PlantObjectId(p103, PlantObjectType.Dynamic), "VendorName"));

                    // Removal must take away four things: the link definition, the extension
                    // column, every project reference naming the link, and the data source.
                    // Datasources is empty because this link was the only one using the source.
                    links.RemoveExternalExtensionLink("VendorLink");
                    Assert.False(links.IsExternalExtensionLinkDefined("VendorLink") || db.IsExtensionColumn("Pump", "VendorName"));
                    var manager = db.PnPDatabase.XDbReferenceManager;
                    Assert.DoesNotContain(manager.ProjectReferences, p => p.References.Contains("VendorLink"));
                    Assert.Empty(manager.Datasources);
                }
            }
        }
    
        /// <summary>
        /// Each link points at a Missing.sqlite that is never created. Compressor still fails with
        /// ClassDefinitionNotFound rather than a validation error, so the class is checked before
        /// the source. Pump exists, so its attempt reaches validation of the missing source and
        /// throws ValidationException.
        /// </summary>
        [Fact]
        public void LinksThatCannotBeMadeAreRefused()
        {
            using (var folder = new TempFolder())
            {
                SampleProject.Create(folder.Path);
                using (var db = new PlantDatabase(Path.Combine(folder.Path, SampleProject.DatabaseFile), null, SampleProject.Name, "PnId", folder.Path, null, null))
                {
                    var links = db.ExternalLinksManager;
                    // A local builder that differs only in class name, so the two refusals can be
                    // told apart by the class alone.
                    ExtensionLinkInfo Link(string className) => new ExtensionLinkInfo
                    {
                        Name = "VendorLink", ClassName = className, LinkHandlerName = "Vendors", DataSourceName = "Vendors",
                        DataSourceConnectionString = "Data Source=" + Path.Combine(folder.Path, "Missing.sqlite"), ExternalTableName = "Vendors",
                        ExtensionFields = { ["VendorName"] = "VendorName" }, LinkedFields = { ["Tag"] = "Code" }
                    };
                    Assert.Equal(ErrorType.ClassDefinitionNotFound, Assert.Throws<AcPlantException>(() => links.AddExternalExtensionLink(Link("Compressor"))).ErrorType);
                    Assert.Throws<ValidationException>(() => links.AddExternalExtensionLink(Link("Pump")));
                    // Neither refused attempt leaves a definition behind. Refreshing a name that
                    // has no definition throws ArgumentException rather than doing nothing.
                    Assert.False(links.IsExternalExtensionLinkDefined("VendorLink"));
                    Assert.Throws<ArgumentException>(() => links.RefreshExternalExtensionLink("VendorLink"));
                }
            }
        }

        /// <summary>A sample project whose pump P-101 has vendor code V1, named <paramref name="vendor"/> in Vendors.sqlite beside it.</summary>
        private static PlantDatabase OpenWithVendor(string folder, string vendor)
        {
            // Writes Vendors.sqlite into the given folder, so separate folders hold separate
            // tables. The vendor text is placed directly in the SQL.
            using (var connection = new SQLiteConnection("Data Source=" + Path.Combine(folder, "Vendors.sqlite")))
            {
                connection.Open();
                new SQLiteCommand($"CREATE TABLE Vendors (Code TEXT, VendorName TEXT); INSERT INTO Vendors VALUES ('V1', '{vendor}');", connection).ExecuteNonQuery();
            }
            SampleProject.Create(folder, db =>
            {
                db.Tables["Pump"].Columns.Add(new PnPColumn("VendorCode", typeof(string), 16));
                db.AcceptSchemaChanges();
                db.GetRow(SampleProject.Find(db, "Pump", "Tag", "P-101"))["VendorCode"] = "V1";
            });
            // Opened after the sample project is written. The caller owns the returned database
            // and disposes it.
            return new PlantDatabase(Path.Combine(folder, SampleProject.DatabaseFile), null, SampleProject.Name, "PnId", folder, null, null);
        }

        /// <summary>
        /// No connection string or file name is set here; each test supplies one of the two. Every
        /// link built here names the same DataSourceName, 'Vendor database'.
        /// </summary>
        private static ExtensionLinkInfo VendorLink(string name, string table) => new ExtensionLinkInfo
        {
            Name = name, ClassName = "Pump", ClassType = ClassType.PnId, LinkHandlerName = "Vendors", DataSourceName = "Vendor database", ExternalTableName = table,
            ExtensionFields = { ["VendorName"] = "VendorName" }, LinkedFields = { ["VendorCode"] = "Code" }
        };

        /// <summary>
        /// Reads P-101's VendorName through a Dynamic id. The tests expect the vendor given to
        /// OpenWithVendor once a link resolves.
        /// </summary>
        private static object VendorOfP101(PlantDatabase db) =>
            db.GetObjectProperty(new PlantObjectId(SampleProject.Find(db.PnPDatabase, "Pump", "Tag", "P-101"), PlantObjectType.Dynamic), "VendorName");

        /// <summary>
        /// The refused link uses the same connection string but names a table that does not exist.
        /// The test checks that the first link still gives Acme, that only one data source is
        /// registered, and that no project reference mentions OtherLink.
        /// </summary>
        [Fact]
        public void LinksShareTheirDataSourceAndARefusedLinkLeavesItAndNoReference()
        {
            using (var folder = new TempFolder())
            using (var db = OpenWithVendor(folder.Path, "Acme"))
            {
                var link = VendorLink("VendorLink", "Vendors");
                link.DataSourceConnectionString = "Data Source=" + Path.Combine(folder.Path, "Vendors.sqlite");
                db.ExternalLinksManager.AddExternalExtensionLink(link);
                var refused = VendorLink("OtherLink", "Missing");
                refused.DataSourceConnectionString = link.DataSourceConnectionString;
                Assert.Throws<ValidationException>(() => db.ExternalLinksManager.AddExternalExtensionLink(refused));
                Assert.Equal("Acme", VendorOfP101(db));
                var manager = db.PnPDatabase.XDbReferenceManager;
                Assert.Single(manager.Datasources);
                Assert.DoesNotContain(manager.ProjectReferences, p => p.References.Contains("OtherLink"));
            }
        }

        [Fact]
        public void UdlFileOfASecondProjectReadsThatProjectsPath()
        {
            // Each pass makes a new project in its own folder with identical .udl text, and each
            // expects its own vendor. If the first project's path were carried over, the second
            // pass would read Acme instead of Bolt.
            foreach (var vendor in new[] { "Acme", "Bolt" })
            {
                using (var folder = new TempFolder())
                using (var db = OpenWithVendor(folder.Path, vendor))
                {
                    File.WriteAllText(Path.Combine(folder.Path, "Vendors.udl"), "[oledb]\r\nData Source=$(PP)/Vendors.sqlite\r\n");
                    var link = VendorLink("VendorLink", "Vendors");
                    link.DataSourceFileName = Path.Combine(folder.Path, "Vendors.udl");
                    db.ExternalLinksManager.AddExternalExtensionLink(link);
                    Assert.Equal(vendor, VendorOfP101(db));
                }
            }
        }
    }
}
