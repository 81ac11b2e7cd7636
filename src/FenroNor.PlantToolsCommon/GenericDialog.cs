using System.Windows.Forms;

namespace FenroNor.PlantToolsCommon
{
    /// <summary>
    /// Shows the tools' messages to the user in a message box. A message's lines are separated by '|'.
    /// </summary>
    public static class GenericDialog
    {
        public static void ShowInfo(GenericDialogAnswer answer, IWin32Window owner, string header, string message)
        {
            Show(owner, header, message, MessageBoxIcon.Information);
        }

        public static void ShowError(GenericDialogAnswer answer, IWin32Window owner, string header, string message)
        {
            Show(owner, header, message, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Every message has just an OK button; the icon tells information from error.
        /// </summary>
        private static void Show(IWin32Window owner, string header, string message, MessageBoxIcon icon)
        {
            // A null message shows an empty box. Each '|' starts a new line, e.g.
            // "Saved.|Restart." shows two lines.
            var text = (message ?? string.Empty).Replace("|", System.Environment.NewLine);
            MessageBox.Show(owner, text, header, MessageBoxButtons.OK, icon);
        }
    }
}
