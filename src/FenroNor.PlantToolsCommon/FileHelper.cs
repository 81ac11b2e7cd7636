using System;
using System.IO;
using System.Linq;

namespace FenroNor.PlantToolsCommon
{
    /// <summary>
    /// The three forms a project keeps of a file or folder path (as PnPDrawings' Path, PnPRelativePath and PnPUnc),
    /// and their resolution back to a path that exists.
    /// </summary>
    public class FileHelper
    {
        /// <summary>
        /// Throws for a null or malformed path, as Path.GetFullPath does; all three forms derive
        /// from the full path.
        /// </summary>
        public FileHelper(string projectFolder, string path)
        {
            FileName = Path.GetFullPath(path);
            // Relative only under the project folder, e.g. "C:\P" and "C:\P\PID\a.dwg" give
            // "PID\a.dwg".
            RelativeFileName = MakeRelative(projectFolder, FileName);
            UNCFileName = IsUncPath(FileName) ? FileName : string.Empty;
        }

        /// <summary>The full path.</summary>
        public string FileName { get; }

        /// <summary>The path relative to the project folder; the full path for a file outside it.</summary>
        public string RelativeFileName { get; }

        /// <summary>The path as a network (\\server\share) path; empty for a local path.</summary>
        public string UNCFileName { get; }

        /// <summary>
        /// The folder a project row names: its relative path inside the project folder, else its full path, else its network
        /// path, whichever exists first; the first one given when none exists.
        /// </summary>
        public static string ResolveDirectoryName(string projectFolder, string relativeName, string path, string uncName)
        {
            // Null or empty candidates are skipped. When none exists, the first given one is still
            // returned; when all are empty, null is returned.
            var candidates = new[] { Combine(projectFolder, relativeName), path, uncName };
            return Normalize(candidates.FirstOrDefault(c => !string.IsNullOrEmpty(c) && Directory.Exists(c))
                             ?? candidates.FirstOrDefault(c => !string.IsNullOrEmpty(c)));
        }

        /// <summary>
        /// The file a project row names: its relative path inside the project folder, else its full path, else (when
        /// <paramref name="useUncPath"/> is set) its network path, whichever exists first; the first one given when none exists.
        /// <paramref name="useUncPath"/> tells on return whether the network path was the one taken.
        /// </summary>
        public static string ResolveFileName(string projectFolder, string path, string relativeName, string uncName, ref bool useUncPath)
        {
            // The network path is a candidate only when the caller sets useUncPath.
            var candidates = new[] { Combine(projectFolder, relativeName), path, useUncPath ? uncName : null };
            var found = candidates.FirstOrDefault(c => !string.IsNullOrEmpty(c) && File.Exists(c));
            // False whenever nothing exists, since the fallback below does not count. The test
            // compares text, so a full path equal to the network path also gives true.
            useUncPath = found != null && found == candidates[2];
            return Normalize(found ?? candidates.FirstOrDefault(c => !string.IsNullOrEmpty(c)));
        }

        private static string MakeRelative(string projectFolder, string fullPath)
        {
            if (string.IsNullOrEmpty(projectFolder))
                return fullPath;
            // The added separator keeps "C:\P" from matching "C:\P2\a.dwg".
            var folder = Path.GetFullPath(projectFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                         + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(folder, StringComparison.OrdinalIgnoreCase) ? fullPath.Substring(folder.Length) : fullPath;
        }

        private static string Combine(string projectFolder, string relativeName)
        {
            // Null marks no candidate.
            if (string.IsNullOrEmpty(relativeName) || string.IsNullOrEmpty(projectFolder))
                return null;
            try
            {
                // A rooted name is taken as it is; malformed text gives null rather than an
                // exception.
                return Path.IsPathRooted(relativeName) ? relativeName : Path.Combine(projectFolder, relativeName);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        private static string Normalize(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;
            try
            {
                return Path.GetFullPath(path);
            }
            catch (ArgumentException)
            {
                // Text that is no valid path is returned unchanged.
                return path;
            }
        }

        private static bool IsUncPath(string path)
        {
            // Both the \\ prefix and Uri's own UNC test must hold.
            return path.StartsWith(@"\\", StringComparison.Ordinal) && Uri.TryCreate(path, UriKind.Absolute, out var uri) && uri.IsUnc;
        }
    }
}
