/*
 * Checks that ribbon menu-macro items built with constructor texts take their displayed names,
 * descriptions, help links and images from a resource manager and culture set once on the tab. The
 * second test calls the static help lookup directly, stepping through each fallback level.
 */
using System.Globalization;
using System.Resources;
using FenroNor.BelvoVia.AcadRibbon;

namespace FenroNor.AcPlant.Tests
{
    // J40: the ribbon's menu-macro model takes its names, descriptions, help and images from the caller's resources.
    public class RibbonMenuMacroTests
    {
        private static readonly ResourceManager Texts = new ResourceManager("FenroNor.AcPlant.Tests.RibbonTexts", typeof(RibbonMenuMacroTests).Assembly);

        [Fact]
        public void MenuMacroTreeResolvesItsTextsHelpAndImagesFromResources()
        {
            var open = new MenuMacroRibbonButton("ID_OPEN", "open", "PTOPEN", "opens", "Open");
            var other = new MenuMacroRibbonToggleButton("ID_OTHER", "other", "PTOTHER", "does other", "Other");
            var panel = new MenuMacroRibbonPanel("ID_FILES", "files", "Files") { Items = [new MenuMacroRibbonRow("ID_ROW") { Items = [open, other] }] };
            var tab = new MenuMacroRibbonTab("ID_TAB", "Tab") { Items = [panel] };
            // Set only on the tab; the panel and button assertions expect the items beneath it to
            // resolve through the tab.
            tab.ResourceManager = Texts;
            tab.ResourceCulture = CultureInfo.GetCultureInfo("en-US");
            // The help lookup uses MainUid, so open's expected help source matches the ID_FILES
            // case in the second test.
            open.MainUid = other.MainUid = panel.UID;

            Assert.Equal(("Tab", "Files", "Open", "Opens a project."), (tab.Name, panel.Name, open.Name, open.Description));
            Assert.Equal(("https://help.example/files.html", "Open_Topic"), (open.HelpSource, open.HelpTopic));
            // No resource entries are expected for this button, so its constructor texts stand.
            Assert.Equal(("other", "does other"), (other.Name, other.Description));
            Assert.Equal(16, open.GetImage("Open16").Width);

            tab.ResourceCulture = CultureInfo.GetCultureInfo("de-DE");
            // Only the name changes with the culture; the description falls back to the English
            // text.
            Assert.Equal(("Öffnen", "Opens a project."), (open.Name, open.Description));
        }

        [Fact]
        public void HelpSourceFallsBackToMainUidThenGlobalThenDefaultLink()
        {
            var en = CultureInfo.GetCultureInfo("en-US");
            Assert.Equal("https://help.example/print.html", MenuMacro.GetHelpSource("Print", Texts, en, "ID_FILES"));
            Assert.Equal("https://help.example/files.html", MenuMacro.GetHelpSource("Open", Texts, en, "ID_FILES"));
            Assert.Equal("https://help.example/index.html", MenuMacro.GetHelpSource("Open", Texts, en, "ID_EDIT"));
            Assert.Equal("https://documentation.example/PlantTools/de/PlantTools.html",
                         MenuMacro.GetHelpSource("Open", null, CultureInfo.GetCultureInfo("de-DE"), "ID_FILES"));
            // Without a MainUid the lookup returns null even though resources are given.
            Assert.Null(MenuMacro.GetHelpSource("Open", Texts, en, null));
        }
    }
}
