/*
 * Runs the command helpers and the colour-scheme utility against the host's active document. The
 * tests check the exact strings queued to that document or the commands run through its editor.
 * The document is reused across tests, so each test clears the recorded strings or commands first.
 * The Host collection keeps these tests from running in parallel with one another.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using FenroNor.AcPlantCommon;

namespace FenroNor.AcPlant.Tests
{
    // J38 and J39: the colour scheme and the commands sent to the active drawing.
    [Collection("Host")]
    public class HostCommandTests
    {
        private static Autodesk.AutoCAD.ApplicationServices.Document ActiveDocument()
        {
            // Reuses the active document and adds a new one only when none is active.
            return Application.DocumentManager.MdiActiveDocument ?? Application.DocumentManager.Add(string.Empty);
        }

        [Fact]
        public void ExecuteCommandQueuesPrefixedCommandInActiveDocument()
        {
            var doc = ActiveDocument();
            // A quiescent editor has no command running, so nothing is cancelled before the
            // command is queued.
            doc.Editor.IsQuiescent = true;
            doc.SentStrings.Clear();

            Commands.ExecuteCommand("LINE");
            Commands.ExecuteCommand("_REGEN");

            // A bare name gets the '_.' prefix and a trailing newline. A name that already starts
            // with '_' is sent as it is, with only the newline added.
            Assert.Equal(new[] { "_.LINE\n", "_REGEN\n" }, doc.SentStrings);
        }

        [Fact]
        public void ExecuteCommandCancelsRunningCommandFirst()
        {
            var doc = ActiveDocument();
            doc.Editor.IsQuiescent = false;
            doc.SentStrings.Clear();

            Commands.ExecuteCommand("LINE");
            // Quiescence is restored so that later tests in the collection start with an idle
            // editor.
            doc.Editor.IsQuiescent = true;

            // While the editor is busy, the cancel string is queued ahead of the prefixed command.
            Assert.Equal(new[] { "\x3\x3", "_.LINE\n" }, doc.SentStrings);
        }

        [Fact]
        public void SilentCommandsRunInEditorOrAreSentToActiveDrawing()
        {
            var doc = ActiveDocument();
            doc.SentStrings.Clear();
            doc.Editor.ExecutedCommands.Clear();

            Commands.ExecuteSilentCommand("ZOOM  E");
            Commands.ExecuteSilentCommandInActiveDrawing("(setq a 1)");

            // 'ZOOM  E', with two spaces, becomes exactly '_.ZOOM' and 'E', so empty pieces are
            // dropped when the text is split. The in-drawing variant sends its text unchanged,
            // adding only a newline.
            Assert.Equal(new object[] { "_.ZOOM", "E" }, Assert.Single(doc.Editor.ExecutedCommands));
            Assert.Equal(new[] { "(setq a 1)\n" }, doc.SentStrings);
        }

        [Fact]
        public void ColorSchemeFollowsColorThemeAndRaisesEventOnlyForIt()
        {
            var raised = 0;
            EventHandler<AcadColorSchemeChangedEventArgs> handler = (s, e) => raised++;
            AcadColorSchemeUtils.AcadColorSchemeChanged += handler;
            try
            {
                // COLORTHEME 1 reads as Light and 0 as Dark. The OSMODE change leaves the count at
                // 2, so only COLORTHEME changes raise the event.
                Application.SetSystemVariable("COLORTHEME", (short)1);
                Assert.Equal(ColorScheme.Light, AcadColorSchemeUtils.GetAutocadColorScheme());
                Application.SetSystemVariable("COLORTHEME", (short)0);
                Assert.Equal(ColorScheme.Dark, AcadColorSchemeUtils.GetAutocadColorScheme());
                Application.SetSystemVariable("OSMODE", (short)0);
                Assert.Equal(2, raised);
            }
            finally
            {
                // The event is static, so the handler is removed here, or it would keep counting
                // during later tests.
                AcadColorSchemeUtils.AcadColorSchemeChanged -= handler;
            }
        }
    }
}
