/*
 * Tests how PlantDatabase finds tag formats. For a P&ID part they come from PIDTagFormats.xml in
 * the project folder, or from the symbol drawing of the open project; for a piping part they come
 * from rows of a PnPTagFormat table. AddTagData gives the sample Pump class TagFormatName and
 * GraphicalStyleName attributes, and adds a PnPTagRegistry table whose row links tag P-101 to a
 * pump. WriteTagFiles writes the format and style definition files. The tests check the resulting
 * TagEditingStatus, the format lookups, tag uniqueness and the registry tags.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PlantInstance;
using FenroNor.AcPlant.Database;
using FenroNor.AcPlant.Project;
using FenroNor.AcPlantCommon;
using FenroNor.AcPlantCommon.Tag;

namespace FenroNor.AcPlant.Tests
{
    // J08: tags and tag formats, from PIDTagFormats.xml for a P&ID part and from the PnPTagFormat table for a 3D part.
    public class TagFormatTests
    {
        /// <summary>Pump's tag format and symbol style, and the tag registry holding P-101.</summary>
        private static void AddTagData(PnPDatabase db)
        {
            // These attribute names are what tie Pump to the format and style named in the XML
            // files written by WriteTagFiles.
            var pump = db.Tables["Pump"];
            pump.SetTableAttribute("TagFormatName", "PumpTag", "String");
            pump.SetTableAttribute("GraphicalStyleName", "PumpStyle", "String");
            // The registry derives from PnPBase and is marked as a system table. The schema
            // changes are accepted before its row is added.
            var registry = new PnPTable("PnPTagRegistry", db.Tables["PnPBase"], false);
            registry.Columns.Add(new PnPColumn("Tag", typeof(string), 255));
            registry.Columns.Add(new PnPColumn("RowId", typeof(int), -1));
            registry.SetTableAttribute("ISSYSTEM", bool.TrueString, "String");
            db.Tables.Add(registry);
            db.AcceptSchemaChanges();
            // RowId stores the row id of the pump tagged P-101, which the uniqueness and registry
            // tests compare against.
            SampleProject.AddRow(db, "PnPTagRegistry", ("Tag", "P-101"), ("RowId", SampleProject.Find(db, "Pump", "Tag", "P-101")));
        }

        /// <summary>The project's P&amp;ID tag formats and symbol styles, as Plant Tools keep them in ACPlantTools.</summary>
        private static void WriteTagFiles(string folder, string formatName, string formatsFolder = "ACPlantTools")
        {
            // The format file goes into formatsFolder, ACPlantTools by default, while the style
            // definitions always go into ACPlantTools. An empty formatsFolder puts the format file
            // at the project root.
            SampleProject.WriteFile(folder, Path.Combine(formatsFolder, "PIDTagFormats.xml"), new XElement("PIDTagFormats",
                new XElement("TagFormat", new XAttribute("Name", formatName), new XAttribute("ClassName", "Pump"), new XAttribute("FormatString", "P-[SEQ]"))));
            SampleProject.WriteFile(folder, Path.Combine("ACPlantTools", "PIDStyleDefinitions.xml"), new XElement("PIDStyleDefinitions",
                new XElement("PIDStyleDefinition", new XAttribute("ClassName", "Pump"), new XAttribute("StyleName", "PumpStyle"), new XAttribute("SymbolName", "CentrifugalPump"))));
        }

        [Fact]
        public void PidTagFormatsAreReadFromTheOpenProjectsSymbolDrawing()
        {
            using (var folder = new TempFolder())
            {
                var project = PlantApplication.OpenProject(SampleProject.Create(folder.Path));
                try
                {
                    project.ProjectParts["PnId"].SymbolAndStyleDwg = SampleDrawing.Create();
                    // No XML files are written here, so the format must come from the symbol
                    // drawing assigned to the PnId part of the open project.
                    using (var db = new PlantDatabase(Path.Combine(folder.Path, SampleProject.DatabaseFile), null, SampleProject.Name, "PnId", folder.Path, null, null))
                    {
                        Assert.Equal("P-[Number]", db.GetTagFormatByName(SampleDrawing.TagFormatName).FormatString);
                        Assert.Equal(new[] { SampleDrawing.TagFormatName }, db.GetTagFormatNamesForClassHierarchy(db.GetClassDefinition("Pump")));
                    }
                }
                finally
                {
                    PlantApplication.CloseProject();
                }
            }
        }

        [Fact]
        public void PidTagFormatsComeFromTheProjectFile()
        {
            using (var folder = new TempFolder())
            {
                // Create runs AddTagData on the project database, and its result is what
                // PlantProject_ opens below.
                string xml = SampleProject.Create(folder.Path, AddTagData);
                WriteTagFiles(folder.Path, "PumpTag");
                using (var project = new PlantProject_(xml, null, null))
                {
                    var db = (PlantDatabase)project.PnIdProjectPart.Database;
                    var pumps = db.GetObjectsOfClassType("Pump");
                    var pumpClass = db.GetClassDefinition("Pump");
                    // Ready means the format file exists and holds the format that Pump's
                    // attribute names.
                    Assert.Equal(TagEditingStatus.Status.Ready, db.TagEditingStatus.EditingStatus);
                    Assert.Equal("P-[SEQ]", db.GetObjectTagFormat(pumps[0]).FormatString);
                    Assert.Equal("PumpTag", db.GetClassTagFormat(pumpClass).Name);
                    Assert.Equal(new[] { "PumpTag" }, db.GetTagFormatNamesForClassHierarchy(pumpClass));
                    Assert.Equal(new[] { "PumpTag" }, db.GetAllTagFormatsInUse().Select(f => f.Name));
                    Assert.True(db.IsTagInUse("PumpTag") && db.IsSymbolLineInUse("PumpStyle") && db.IsGraphicalClass(pumpClass));

                    // P-101 belongs to pumps[0], so it isn't unique for pumps[1] and the owner
                    // comes back as pumps[0]'s row id. For pumps[0] itself the tag counts as
                    // unique. P-1?? is also unique, so the question marks don't match P-101 as
                    // wildcards.
                    Assert.False(db.IsTagUnique(pumps[1], "P-101", out int owner));
                    Assert.Equal(pumps[0].RowId, owner);
                    Assert.True(db.IsTagUnique(pumps[0], "P-101", out _));
                    Assert.True(db.IsTagUnique(pumps[1], "P-1??", out _));
                }
            }
        }

        [Fact]
        public void PidRegistryTagsNeedTheAcpDatabase()
        {
            using (var folder = new TempFolder())
            using (var project = new PlantProject_(SampleProject.Create(folder.Path, AddTagData), null, null, true, false))
            {
                var db = (PlantDatabase)project.PnIdProjectPart.Database;
                Assert.Equal(SampleProject.Find(db.PnPDatabase, "Pump", "Tag", "P-101"), db.GetPlacedObjectsRegistryTags()["P-101"].RowId);
            }
        }

        [Fact]
        public void PipingTagFormatsComeFromThePnPTagFormatTable()
        {
            using (var folder = new TempFolder())
            using (var pnp = PnPDatabase.Create(Path.Combine(folder.Path, "Piping.dcf")))
            {
                // Pipe names LineTag as its format, and PnPTagFormat keeps the format string in
                // Value with its class in ClassName. No XML files are involved for this part.
                SampleProject.AddClass(pnp, "Pipe", "PnPBase", "Pipe", false, "Tag").SetTableAttribute("TagFormatName", "LineTag", "String");
                SampleProject.AddClass(pnp, "PnPTagFormat", "PnPBase", "Tag formats", false, "Name", "Value", "ClassName");
                pnp.AcceptSchemaChanges();
                SampleProject.AddRow(pnp, "PnPTagFormat", ("Name", "LineTag"), ("Value", "[Size]-[Spec]"), ("ClassName", "Pipe"));
                // The database is built straight from the open PnPDatabase under the part name
                // Piping.
                using (var db = new PlantDatabase(pnp, null, "Piping"))
                {
                    Assert.Equal(TagEditingStatus.Status.Ready, db.TagEditingStatus.EditingStatus);
                    Assert.Equal("[Size]-[Spec]", db.GetTagFormatByName("LineTag").FormatString);
                    Assert.Equal("[Size]-[Spec]", db.GetClassTagFormat(db.GetClassDefinition("Pipe")).FormatString);
                }
            }
        }

        /// <summary>
        /// Without files the status is TagFormatFileMissing. With a file whose only format isn't
        /// the PumpTag that Pump names, it is TagFormatsAreMissing. With the format file at the
        /// project root instead of ACPlantTools, it is still Ready.
        /// </summary>
        [Theory]
        [InlineData(false, "PumpTag", "ACPlantTools", TagEditingStatus.Status.TagFormatFileMissing)]
        [InlineData(true, "OtherTag", "ACPlantTools", TagEditingStatus.Status.TagFormatsAreMissing)]
        [InlineData(true, "PumpTag", "", TagEditingStatus.Status.Ready)]
        public void PidTagEditingStatusTellsWhatIsMissing(bool writeFiles, string formatName, string formatsFolder, TagEditingStatus.Status expected)
        {
            using (var folder = new TempFolder())
            {
                string xml = SampleProject.Create(folder.Path, AddTagData);
                if (writeFiles)
                    WriteTagFiles(folder.Path, formatName, formatsFolder);
                using (var project = new PlantProject_(xml, null, null))
                {
                    var db = (PlantDatabase)project.PnIdProjectPart.Database;
                    Assert.Equal(expected, db.TagEditingStatus.EditingStatus);
                    // An object's tag format is available exactly when the status is Ready.
                    Assert.Equal(expected == TagEditingStatus.Status.Ready, db.GetObjectTagFormat(db.GetObjectsOfClassType("Pump")[0]) != null);
                }
            }
        }
    }
}
