using System;
using System.IO;

namespace FenroNor.PlantToolsCommon
{
    /// <summary>
    /// File path helpers.
    /// </summary>
    public static class PathHelper
    {
        /// <summary>
        /// The two paths name the same file: compared as full paths, ignoring case and trailing separators.
        /// </summary>
        public static bool AreFilePathsEqual(string path1, string path2)
        {
            // Two empty paths are equal; an empty one never equals a non-empty one.
            if (string.IsNullOrEmpty(path1) || string.IsNullOrEmpty(path2))
                return string.IsNullOrEmpty(path1) && string.IsNullOrEmpty(path2);
            return string.Equals(Normalize(path1), Normalize(path2), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Creates the folder (and its parents) if it does not exist.
        /// </summary>
        public static void AssurePathExist(string path)
        {
            if (!string.IsNullOrEmpty(path) && !Directory.Exists(path))
                Directory.CreateDirectory(path);
        }

        private static string Normalize(string path)
        {
            try
            {
                // Relative paths resolve against the current folder, and "C:\A\..\B" becomes
                // "C:\B".
                path = Path.GetFullPath(path);
            }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException)
            {
                // not a file path (e.g. a server database's name): compared as it is
            }
            // Trimmed so that "C:\B\" equals "C:\B".
            return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }
}
