/*
 * Exercises SqlServerHelper's backup and restore against a SQL Server catalog. WithCatalog creates
 * a catalog with one Items row tagged "old" and hands the test an IADBProcessor plus a
 * connection-string builder for it. Afterwards it disposes the processor, drops the catalog and
 * deletes the catalog's default backup file. The tests back up, change and restore data, check
 * that a failed restore leaves the catalog usable, and check how a backup set inside a file is
 * found by name.
 */
using FenroNor.AcPlant.ExternalData;
using FenroNor.AcPlantCommon;
using Microsoft.Data.SqlClient;
using static FenroNor.AcPlant.Tests.DatabaseTestData;

namespace FenroNor.AcPlant.Tests
{
    // J30: back up and restore a SQL Server catalog (through the SqlClient stand-in).
    public class SqlServerBackupTests
    {
        /// <summary>
        /// Cleanup sits in finally so a failing test still drops its catalog and backup file. The
        /// processor is disposed first, which closes its connection before the catalog is dropped.
        /// </summary>
        private static void WithCatalog(Action<IADBProcessor, SqlConnectionStringBuilder> test)
        {
            using (var folder = new TempFolder())
            {
                var db = NewDatabase(folder, true, out var catalog);
                try
                {
                    db.CreateTable("Items", new Dictionary<string, string> { { "Tag", "VARCHAR(255)" } });
                    db.Insert("Items", new Dictionary<string, object> { { "Tag", "old" } });
                    // The data source is the local machine name, so the tests expect a SQL Server
                    // instance on the machine running them.
                    test(db, new SqlConnectionStringBuilder($"Data Source={System.Environment.MachineName};Initial Catalog={catalog}"));
                }
                finally
                {
                    ((IDisposable)db).Dispose();
                    DropCatalog(catalog);
                    File.Delete(SqlServerHelper.GetDefaultBackupFilePath(Path.Combine(ServerFolder, "Backup"), catalog));
                }
            }
        }

        [Fact]
        public void RestoredCatalogHasTheBackedUpValue() => WithCatalog((db, builder) =>
        {
            // The set is named "before" so the restore can pick it by name. The update then
            // changes the only row in Items to "new".
            SqlServerHelper.BackupDatabase(builder, "before");
            db.Update("Items", new Dictionary<string, object> { { "Tag", "new" } }, null);

            // Reading through the same processor after the restore must give "old", so that
            // processor has to see the restored catalog.
            SqlServerHelper.RestoreDatabase(builder, "before", false);

            Assert.Equal("old", db.Select("Items", null, null).Rows[0]["Tag"]);
        });

        [Fact]
        public void FailedRestoreSetsTheCatalogBackToMultiUser() => WithCatalog((db, builder) =>
        {
            // A second, empty catalog is backed up under set name "other" into the file named
            // after the tested catalog. Restoring that set over the tested catalog must throw
            // InvalidOperationException. Opening a connection afterwards shows the catalog is back
            // in multi-user mode.
            var other = NewCatalog();
            // Clearing InitialCatalog connects to the server's default database, so CREATE
            // DATABASE and the backup don't run inside the tested catalog.
            var master = new SqlConnectionStringBuilder(builder.ConnectionString) { InitialCatalog = "" };
            try
            {
                using (var connection = SqlServerHelper.OpenConnection(master))
                {
                    new SqlCommand($"CREATE DATABASE [{other}]", connection).ExecuteNonQuery();
                    var file = SqlServerHelper.GetDefaultBackupFilePath(SqlServerHelper.GetDatabaseDefaultLocation(connection, FenroNor.BelvoVia.ExternalData.DatabaseLocationTypes.Backup), builder.InitialCatalog);
                    SqlServerHelper.BackupDatabase(connection, other, file, "other", FenroNor.BelvoVia.ExternalData.BackupCompressionTypes.DefaultSettings);
                }

                Assert.Throws<InvalidOperationException>(() => SqlServerHelper.RestoreDatabase(builder, "other", false));
                SqlServerHelper.OpenConnection(builder).Close();
            }
            finally
            {
                DropCatalog(other);
            }
        });

        [Fact]
        public void BackupSetIsFoundByItsNameOrTheLastOne() => WithCatalog((db, builder) =>
        {
            // Both sets go into the same default backup file, so "first" is at position 1 and
            // "second" at position 2.
            SqlServerHelper.BackupDatabase(builder, "first");
            SqlServerHelper.BackupDatabase(builder, "second");
            var master = new SqlConnectionStringBuilder(builder.ConnectionString) { InitialCatalog = "" };
            using (var connection = SqlServerHelper.OpenConnection(master))
            {
                var file = SqlServerHelper.GetDefaultBackupFilePath(SqlServerHelper.GetDatabaseDefaultLocation(connection, FenroNor.BelvoVia.ExternalData.DatabaseLocationTypes.Backup), builder.InitialCatalog);

                // The last argument decides what an unknown name gives: false finds "first" at 1,
                // true makes the unknown "other" fall back to the last set's position of 2, and
                // false makes it -1.
                Assert.Equal(1, SqlServerHelper.GetBackupSetPosition(connection, file, "first", false));
                Assert.Equal(2, SqlServerHelper.GetBackupSetPosition(connection, file, "other", true));
                Assert.Equal(-1, SqlServerHelper.GetBackupSetPosition(connection, file, "other", false));
                // Assert.Throws<Exception> matches the exact type only. Restoring by an unknown
                // set name throws, and so does naming a backup file that isn't there, even from a
                // connection opened on the tested catalog itself.
                Assert.Throws<Exception>(() => SqlServerHelper.RestoreDatabase(connection, builder.InitialCatalog, file, "other", false));
            }
            using (var connection = SqlServerHelper.OpenConnection(builder))
                Assert.Throws<Exception>(() => SqlServerHelper.RestoreDatabase(connection, builder.InitialCatalog, "any.bak", "first", true));
        });
    }
}
