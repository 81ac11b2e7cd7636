/*
 * Checks the two ways a PlantDatabase is made: opened from the sample project's database file, or
 * wrapped around a PnPDatabase that another PlantDatabase already holds. The first test pins down
 * ownership. Disposing the wrapper leaves the shared PnPDatabase open, while disposing the
 * database that opened the file disposes that PnPDatabase and clears its PnPDatabase property. The
 * theory expects a missing file and a name that is not a .dcf file to fail the same way, as an
 * AcPlantException with DatabaseOpenFailed.
 */
using System.IO;
using FenroNor.AcPlant.Database;
using FenroNor.AcPlantCommon;
using FenroNor.PlantToolsCommon;

namespace FenroNor.AcPlant.Tests
{
    // J03: a part database opened from its .dcf file, or around a PnPDatabase that is already open.
    public class PlantDatabaseTests
    {
        [Fact]
        public void PartDatabaseOpensFromItsFileOrAroundAnOpenDatabase()
        {
            using (var folder = new TempFolder())
            {
                SampleProject.Create(folder.Path);
                var db = new PlantDatabase(Path.Combine(folder.Path, SampleProject.DatabaseFile), null, SampleProject.Name, "PnId", folder.Path, null, null);
                Assert.Equal(ProjectPartType.PnId, db.PartType);
                var pnp = db.PnPDatabase;

                // The wrapper reads through the same PnPDatabase. Disposing it at the end of this
                // using must leave that database open, as the next assert checks.
                using (var shared = new PlantDatabase(pnp, null, "PnId"))
                    Assert.Equal("Pump", shared.GetObjectClassName(shared.GetObjectsOfClassType("Pump")[0]));
                Assert.False(pnp.IsDisposed);

                db.Dispose();
                Assert.True(pnp.IsDisposed);
                Assert.Null(db.PnPDatabase);
            }
        }

        [Theory]
        [InlineData("Missing.dcf")]
        [InlineData("Project.xml")]
        public void PartDatabaseThatCannotBeOpenedIsAnAcPlantException(string file)
        {
            using (var folder = new TempFolder())
            {
                SampleProject.Create(folder.Path);
                var ex = Assert.Throws<AcPlantException>(() => new PlantDatabase(Path.Combine(folder.Path, file), null, SampleProject.Name, "PnId", folder.Path, null, null));
                Assert.Equal(ErrorType.DatabaseOpenFailed, ex.ErrorType);
            }
        }
    }
}
