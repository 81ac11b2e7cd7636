/*
 * Opens the sample project through PlantProject_ and checks the header values read from
 * Project.xml: name, version, AutoCAD version, description and standard. It also checks its single
 * P&ID part, whose database file resolves inside the project folder and needs no credentials. When
 * Project.xml is missing, the constructor must throw FileNotFoundException carrying the full path
 * and the formatted FileNotFound resource message. The assembly-level attribute applies to every
 * test class in this assembly, not only this one.
 */
using System.IO;
using FenroNor.AcPlant.Project;
using FenroNor.AcPlantCommon;
using FenroNor.PlantToolResources.Resources;
using FenroNor.PlantToolsCommon;

// The project model keeps the open project in statics (PlantProject_'s Project.xml, PlantDatabase.Instance,
// PlantApplication.CurrentProject): the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenroNor.AcPlant.Tests
{
    // J01: a Plant project opened from its Project.xml.
    public class PlantProjectTests
    {
        [Fact]
        public void ProjectOpensFromProjectXmlWithItsParts()
        {
            using (var folder = new TempFolder())
            using (var project = new PlantProject_(SampleProject.Create(folder.Path), null, null))
            {
                Assert.Equal(SampleProject.Name, project.Name);
                Assert.Equal("26", project.Version);
                Assert.Equal(AutoCADVersion.AutoCAD2027, project.AutoCADVersion);
                Assert.Equal("Sample P&ID project", project.Description);
                Assert.Equal(StandardType.ISA_S5A_1984, project.ProjectStandard);
                Assert.Equal(1, project.ProjectPartsCount);
                // The lookup uses lowercase "pnid" while the part type is written "PnId"
                // elsewhere, so GetProjectPart is expected to ignore case and return the same
                // object as the property.
                Assert.Same(project.GetProjectPart("pnid"), project.PnIdProjectPart);
                Assert.Null(project.PipingProjectPart);
                string dcf = project.PnIdProjectPart.GetDatabaseFile();
                Assert.Equal(Path.Combine(folder.Path, SampleProject.DatabaseFile), dcf);
                // The sample database is a plain file needing no login, so both out values are
                // discarded.
                Assert.False(PlantProject_.DatabaseNeedsCredentials(dcf, out _, out _));
            }
        }

        [Fact]
        public void MissingProjectXmlIsReportedAsFileNotFound()
        {
            using (var folder = new TempFolder())
            {
                string file = Path.Combine(folder.Path, "Project.xml");
                var ex = Assert.Throws<FileNotFoundException>(() => new PlantProject_(file, null, null));
                Assert.Equal(file, ex.FileName);
                Assert.Equal(string.Format(PlantToolsResources.FileNotFound, file), ex.Message);
            }
        }
    }
}
