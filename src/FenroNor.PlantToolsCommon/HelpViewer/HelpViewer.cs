using System.Diagnostics;
using FenroNor.PlantToolLogger;
using log4net;

namespace FenroNor.PlantToolsCommon.HelpViewer
{
    /// <summary>
    /// Shows the PlantTools' help pages.
    /// </summary>
    public static class HelpViewer
    {
        private static ILog Log => LogHelper.Log();

        /// <summary>
        /// Opens a help page (an http or https address) in the user's web browser.
        /// </summary>
        /// <param name="url"></param>
        public static void ShowHelp(string url)
        {
            Log.Info($"HelpViewer.ShowHelp <{url}>");
            // Shell execution hands the address to the default browser; without it the address
            // would be started as a program and fail.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }
}
