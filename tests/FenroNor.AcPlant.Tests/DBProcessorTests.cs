/*
 * Runs the same checks against an IADBProcessor over a SQLite file and over a SQL Server catalog.
 * These cover table and column creation, insert, update and delete, transactions,
 * update-or-insert, a REPLACE conflict rule, indexes, and how GetProcessor picks a processor from
 * a file. Run creates the database in a temporary folder, passes it to the test body, and in
 * finally disposes it and drops the catalog when one was created. Rows flattens each row to a
 * sorted, pipe-joined string, so the checks do not depend on row order.
 */
using System.Data;
using FenroNor.AcPlant.Database;
using FenroNor.AcPlantCommon;
using static FenroNor.AcPlant.Tests.DatabaseTestData;

namespace FenroNor.AcPlant.Tests
{
    // J28: the generic DB processor, on a SQLite file and on a SQL Server catalog (through the SqlClient stand-in).
    public class DBProcessorTests
    {
        /// <summary>
        /// A new dictionary is built on each access, so a test that changes it does not affect
        /// another.
        /// </summary>
        private static Dictionary<string, string> ItemColumns => new Dictionary<string, string> { { "Tag", "VARCHAR(255)" }, { "Size", "INT" } };

        /// <summary>
        /// Null columns and null conditions select all columns and rows. A null cell joins as empty
        /// text, so Tag P-1, Size 2 and no Note give "P-1|2|".
        /// </summary>
        private static string[] Rows(IADBProcessor db) =>
            db.Select("Items", null, null).Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)).OrderBy(r => r).ToArray();

        private static void Run(bool onServer, Action<IADBProcessor> test)
        {
            using (var folder = new TempFolder())
            {
                // The catalog is set only in the server variant; for SQLite it is null and nothing
                // is dropped.
                var db = NewDatabase(folder, onServer, out var catalog);
                try
                {
                    test(db);
                }
                finally
                {
                    ((IDisposable)db).Dispose();
                    // The processor is disposed before its catalog is dropped.
                    if (catalog != null)
                        DropCatalog(catalog);
                }
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ProcessorKeepsTablesAndRows(bool onServer) => Run(onServer, db =>
        {
            db.CreateTable("Items", ItemColumns);
            db.AddColumn("Items", "Note", "VARCHAR(255)");
            db.Insert("Items", new Dictionary<string, object> { { "Tag", "P-1" }, { "Size", 2 }, { "Note", null } });
            db.Insert("Items", new List<Dictionary<string, object>>
            {
                new Dictionary<string, object> { { "Tag", "P-2" }, { "Size", 3 }, { "Note", null } },
                new Dictionary<string, object> { { "Tag", "P-3" }, { "Size", 4 }, { "Note", null } }
            });
            db.Update("Items", new Dictionary<string, object> { { "Note", "checked" } }, new[] { "Tag = 'P-2'" });
            db.Delete("Items", new[] { "Tag = 'P-3'" });
            // The transaction is disposed without Commit, so P-9 is expected to be missing from
            // the rows checked below.
            using (db.BeginTransaction())
                db.Insert("Items", new Dictionary<string, object> { { "Tag", "P-9" }, { "Size", 9 }, { "Note", null } });

            Assert.True(db.IsTableExists("Items") && db.ContainsColumn("Items", "Note"));
            Assert.Equal(new[] { "P-1|2|", "P-2|3|checked" }, Rows(db));
            // The conditions are passed as separate strings; P-2 is the row that satisfies both.
            Assert.Equal("P-2", db.Select("Items", new[] { "Tag" }, new[] { "Note = 'checked'", "Size = 3" }).Rows[0]["Tag"]);
        });

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UpdateOrInsertUpdatesAKnownKeyAndAddsANewOne(bool onServer) => Run(onServer, db =>
        {
            // Tag is the key column for UpdateOrInsert. P-1 is updated from Size 1 to 5 and P-2 is
            // added, and the commit keeps both changes.
            db.CreateTable("Items", ItemColumns, new List<string> { "Tag" });
            db.Insert("Items", new Dictionary<string, object> { { "Tag", "P-1" }, { "Size", 1 } });
            using (var transaction = db.BeginTransaction())
            {
                db.UpdateOrInsert("Items", new List<Dictionary<string, object>>
                {
                    new Dictionary<string, object> { { "Tag", "P-1" }, { "Size", 5 } },
                    new Dictionary<string, object> { { "Tag", "P-2" }, { "Size", 6 } }
                });
                transaction.Commit();
            }

            Assert.Equal(new[] { "P-1|5", "P-2|6" }, Rows(db));
        });

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void InsertOfAKnownUniqueKeyReplacesTheRow(bool onServer) => Run(onServer, db =>
        {
            // With Tag as a unique key and the REPLACE rule, a second insert of P-1 overwrites
            // Size 1 with 7 instead of failing, leaving one row.
            db.CreateTable("Items", ItemColumns, new List<string> { "Tag" }, "REPLACE");
            db.Insert("Items", new Dictionary<string, object> { { "Tag", "P-1" }, { "Size", 1 } });
            db.Insert("Items", new Dictionary<string, object> { { "Tag", "P-1" }, { "Size", 7 } });

            Assert.Equal(new[] { "P-1|7" }, Rows(db));
        });

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void IndexIsFoundOnceCreated(bool onServer) => Run(onServer, db =>
        {
            db.CreateTable("Items", ItemColumns);
            // IsIndexed matches on the index name as well as the column: once SizeIndex exists,
            // asking for TagIndex on the same column is still false.
            Assert.False(db.IsIndexed("Items", "Size", "SizeIndex"));

            db.CreateIndex("Items", "Size", "SizeIndex");

            Assert.True(db.IsIndexed("Items", "Size", "SizeIndex"));
            Assert.False(db.IsIndexed("Items", "Size", "TagIndex"));
        });

        [Fact]
        public void LinkFileGivesTheServerProcessorAndAPlainFileTheSQLiteOne()
        {
            using (var folder = new TempFolder())
            {
                var linkFile = Path.Combine(folder.Path, "Link.dcf");
                // A file holding a server link gives the MSSql processor, whose DbName is the
                // catalog named in the link. A path with no file gives the SQLite processor, whose
                // DbName is that path, and the database does not exist until it is created.
                WriteServerLink(linkFile, "Plant_PnId");
                var plainFile = Path.Combine(folder.Path, "Plain.dcf");

                var server = ADBProcessor.GetProcessor(linkFile, "user", "secret");
                var sqlite = ADBProcessor.GetProcessor(plainFile, null, null);

                Assert.IsType<MSSqlDBProcessor>(server);
                Assert.Equal("Plant_PnId", server.DbName);
                Assert.IsType<SQLiteDBProcessor>(sqlite);
                Assert.Equal(plainFile, sqlite.DbName);
                Assert.False(sqlite.IsDBExists());
            }
        }
    }
}
