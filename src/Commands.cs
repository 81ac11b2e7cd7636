/*
 * Sends command strings to AutoCAD and adds the underscore-dot prefix to names that do not already
 * start with a prefix character. ExecuteCommand queues the text on a document's command line. The
 * silent variants split the prefixed text into tokens and pass them to the array overload of
 * CallSilentCommand; only ExecuteSilentCommandInActiveDrawing passes true.
 */
using System;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace FenroNor.AcPlant
{
    /// <summary>
    /// Work with commands.
    /// </summary>
    public partial class Commands
    {
        /// <summary>
        /// Command prefix symbols.
        /// </summary>
        public const string CommandPrefix = "_.";

        /// <summary>
        /// Command prefix regular expression.
        /// </summary>
        public static Regex CommandPrefixRegex =
            new Regex(@"\A^[_.(].*\z", RegexOptions.IgnoreCase);

        public static void ExecuteSilentCommand(string commandName)
        {
            CallSilentCommand(commandName, false);
        }

        /// <summary>
        /// Execute command.
        /// </summary>
        /// <param name="commandName"></param>
        public static void ExecuteCommand(string commandName)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            // With no active document, a new one is created so the command has a target; if the
            // editor is busy, two Ctrl+C characters are queued first to cancel the running
            // command.
            if (doc == null)
                doc = Application.DocumentManager.Add(string.Empty);
            else if (!doc.Editor.IsQuiescent)
                doc.SendStringToExecute("\x3\x3", true, false, false);

            // A name starting with _, . or ( is sent unchanged; e.g. LINE becomes _.LINE plus a
            // newline, while (command) gets no prefix.
            var commandPrefix = CommandPrefixRegex.IsMatch(commandName)
                ? string.Empty
                : CommandPrefix;
            doc.SendStringToExecute(
                string.Format("{0}{1}\n", commandPrefix, commandName),
                true, false, true);
        }

        public static void ExecuteSilentCommandInActiveDrawing(string commandName)
        {
            CallSilentCommand(commandName, true);
        }

        #region Private methods

        private static void CallSilentCommand(string command, bool isSendCommand)
        {
            var commandPrefix = CommandPrefixRegex.IsMatch(command)
                                    ? string.Empty
                                    : CommandPrefix;

            // Splitting on spaces, tabs and line breaks turns, e.g., _.ZOOM E into the tokens
            // _.ZOOM and E; empty pieces from repeated separators are dropped.
            CallSilentCommand((commandPrefix + command).Split(new[] { ' ', '\n', '\r', '\t' },
                                         StringSplitOptions.RemoveEmptyEntries), isSendCommand);
        }

        #endregion
    }
}
