using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace FenroNor.AcPlant
{
    public partial class Commands
    {
        /// <summary>
        /// Runs the command's tokens without echo: queued in the active drawing when <paramref name="isSendCommand"/> is set,
        /// else run at once through the editor.
        /// </summary>
        private static void CallSilentCommand(string[] tokens, bool isSendCommand)
        {
            // With no active drawing a new empty document is opened, so the command always has a
            // document to run in.
            var doc = Application.DocumentManager.MdiActiveDocument ?? Application.DocumentManager.Add(string.Empty);
            if (isSendCommand)
                doc.SendStringToExecute(string.Join(" ", tokens) + "\n", true, false, false);
            else
                doc.Editor.Command(tokens);
        }
    }
}
