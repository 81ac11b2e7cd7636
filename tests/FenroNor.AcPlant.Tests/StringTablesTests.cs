/*
 * Checks StringTablesManager, which looks up display names in XML string tables: a MsgList root
 * whose category elements hold data items keyed by prefixed ids. Each test writes its tables into
 * a fresh temp folder that the constructor creates and Dispose deletes. Dispose also clears
 * PlantToolsResources.Culture, a shared static that some tests set. The Culture collection keeps
 * these tests from running in parallel with other tests in that collection.
 */
using System.Globalization;
using System.IO;
using FenroNor.AcPlantCommon;
using FenroNor.PlantToolResources.Resources;

namespace FenroNor.AcPlant.Tests
{
    // J31: display names read from the string tables.
    [Collection("Culture")]
    public class StringTablesTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own GUID-named folder
        /// and files written with the same name never collide.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "st-" + Guid.NewGuid().ToString("N"));

        public StringTablesTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            PlantToolsResources.Culture = null;
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Wraps the body in the MsgList root, writes it to the test folder and returns the path
        /// for the manager's constructor.
        /// </summary>
        private string Write(string name, string body)
        {
            var path = Path.Combine(_folder, name);
            File.WriteAllText(path, "<MsgList>" + body + "</MsgList>");
            return path;
        }

        [Fact]
        public void DisplayNamesComeFromTheirCategories()
        {
            // The id prefix and the category together pick each entry. Class names use $$dn- in
            // Tables (Tables3d for 3D), properties use $$dn-Class-Property, and reports, drawing
            // properties, project properties and project categories each have their own element
            // and prefix.
            var en = Write("en.xml",
                "<Tables><data id=\"$$dn-Pump\">Pump</data><data id=\"$$dn-Pump-Flow\">Flow rate</data></Tables>" +
                "<Tables3d><data id=\"$$dn-Pipe\">Pipe 3D</data></Tables3d>" +
                "<PnPProjectReports><data id=\"$$preports-Lines\">Line list</data></PnPProjectReports>" +
                "<PnPDrawings><data id=\"$$dwg-General-Title\">Title</data></PnPDrawings>" +
                "<PnPProjectProperties><data id=\"$$pprops-Client\">Client</data></PnPProjectProperties>" +
                "<PnPProjectDetails><data id=\"$$pdetails-General\">General</data></PnPProjectDetails>");
            // Only the English main table is given. The null arguments leave the German and custom
            // tables out.
            var manager = new StringTablesManager(StandardType.None, en, null, null, null);

            Assert.Equal("Pump", manager.GetClassDisplayName("Pump", false));
            // With the 3D flag only Tables3d is searched, so Pump, which is present only in
            // Tables, gives null rather than a fallback.
            Assert.Null(manager.GetClassDisplayName("Pump", true));
            Assert.Equal("Pipe 3D", manager.GetClassDisplayName("Pipe", true));
            Assert.Equal("Flow rate", manager.GetClassPropertyDisplayName("Pump", "Flow", false));
            Assert.Equal("Line list", manager.GetReportDisplayName("Lines"));
            Assert.Equal("Title", manager.GetDrawingPropertyDisplayName("General", "Title"));
            Assert.Equal("Client", manager.GetProjectPropertyDisplayName("Client"));
            Assert.Equal("General", manager.GetProjectCategoryDisplayName("General"));
        }

        [Fact]
        public void GermanThenEnglishAndCustomThenMain()
        {
            // There are main and custom tables, each in English and German.
            var mainEn = Write("mainEn.xml", "<Tables><data id=\"$$dn-A\">A main en</data><data id=\"$$dn-B\">B main en</data><data id=\"$$dn-C\">C main en</data></Tables>");
            var mainDe = Write("mainDe.xml", "<Tables><data id=\"$$dn-A\">A main de</data></Tables>");
            var custEn = Write("custEn.xml", "<Tables><data id=\"$$dn-B\">B custom en</data></Tables>");
            var custDe = Write("custDe.xml", "<Tables><data id=\"$$dn-A\">A custom de</data></Tables>");
            var manager = new StringTablesManager(StandardType.None, mainEn, mainDe, custEn, custDe);

            // The culture is read at lookup time, not when the manager is built, since the same
            // manager answers differently after it changes. Under de-DE, A resolves to custom
            // German over main German and main English, B to custom English over main English, and
            // C exists only in main English.
            PlantToolsResources.Culture = new CultureInfo("de-DE");
            Assert.Equal("A custom de", manager.GetClassDisplayName("A", false));
            Assert.Equal("B custom en", manager.GetClassDisplayName("B", false));
            Assert.Equal("C main en", manager.GetClassDisplayName("C", false));

            // Under en-US the German tables are skipped, so A gives its main English name. An id
            // found in no table gives null.
            PlantToolsResources.Culture = new CultureInfo("en-US");
            Assert.Equal("A main en", manager.GetClassDisplayName("A", false));
            Assert.Null(manager.GetClassDisplayName("D", false));
        }

        [Fact]
        public void OverridesApplyOnlyToTheirStandard()
        {
            // The Overrides block holds replacement tables per standard. Only the manager built
            // for IEC_534_6 uses it; another standard or None gets the plain Tables entry.
            var en = Write("en.xml",
                "<Tables><data id=\"$$dn-Valve\">Valve</data></Tables>" +
                "<Overrides><Override standard=\"IEC_534_6\"><Tables><data id=\"$$dn-Valve\">IEC valve</data></Tables></Override></Overrides>");

            Assert.Equal("IEC valve", new StringTablesManager(StandardType.IEC_534_6, en, null, null, null).GetClassDisplayName("Valve", false));
            Assert.Equal("Valve", new StringTablesManager(StandardType.ISA_S5A_1984, en, null, null, null).GetClassDisplayName("Valve", false));
            Assert.Equal("Valve", new StringTablesManager(StandardType.None, en, null, null, null).GetClassDisplayName("Valve", false));
        }

        [Fact]
        public void MissingMainTablesFallBackToTheShippedOnes()
        {
            // Create gets a folder that doesn't exist plus the empty temp folder, yet Equipment
            // still resolves. The name therefore comes from tables that ship with the code.
            var manager = StringTablesManager.Create(Path.Combine(_folder, "none"), _folder, StandardType.None);

            Assert.Equal("Equipment", manager.GetClassDisplayName("Equipment", false));
        }
    }
}
