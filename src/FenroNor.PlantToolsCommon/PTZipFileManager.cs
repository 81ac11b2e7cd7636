using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using FenroNor.PlantToolLogger;
using log4net;

namespace FenroNor.PlantToolsCommon
{
    /// <summary>
    /// Keeps the PlantTools settings files of a project (the XML files of its ACPlantTools folder) in PlantTools.zip in the
    /// project folder. A settings file counts as present when it is on disk or in the zip; zip entries are named by their
    /// path relative to the project folder.
    /// </summary>
    public class PTZipFileManager
    {
        private const string ZipFileName = "PlantTools.zip";
        private const string ToolsFolderName = "ACPlantTools";
        /// <summary>
        /// Matches at the end, in any case: "a.xml.bak" and "a.xml.BAK_2" match, "a.bak.xml" does
        /// not.
        /// </summary>
        private static readonly Regex BackupFileRegex = new Regex(@"\.bak(_\d+)?$", RegexOptions.IgnoreCase);

        private static ILog Log => LogHelper.Log();

        private readonly string _projectPath;

        public PTZipFileManager(string projectPath)
        {
            // Kept full so EntryName can strip it as a prefix.
            _projectPath = Path.GetFullPath(projectPath);
        }

        private string ToolsFolder => Path.Combine(_projectPath, ToolsFolderName);

        public string GetZipFilePath() => Path.Combine(_projectPath, ZipFileName);

        /// <summary>The file is on disk or in the zip.</summary>
        public bool FileExists(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                return false;
            if (File.Exists(filePath))
                return true;
            // Entry names are compared ignoring case.
            return ReadEntryNames().Contains(EntryName(filePath));
        }

        /// <summary>
        /// Opens the file for reading: from disk when it is there, else from the zip.
        /// </summary>
        public Stream OpenFile(string filePath)
        {
            if (File.Exists(filePath))
                return File.OpenRead(filePath);
            // ZipFile.OpenRead throws when the zip is missing as well.
            using (var zip = ZipFile.OpenRead(GetZipFilePath()))
            {
                var entry = zip.GetEntry(EntryName(filePath)) ?? throw new FileNotFoundException(filePath, filePath);
                // Copied into memory because the entry stream cannot outlive the archive, which is
                // closed at the end of this block.
                var copy = new MemoryStream();
                using (var stream = entry.Open())
                    stream.CopyTo(copy);
                // Rewound so the caller reads from the start.
                copy.Position = 0;
                return copy;
            }
        }

        /// <summary>The settings files on disk: the XML files in the project's ACPlantTools folder and below, backups left out.</summary>
        public string[] CollectPTFiles()
        {
            if (!Directory.Exists(ToolsFolder))
                return new string[0];
            return Directory.EnumerateFiles(ToolsFolder, "*.xml", SearchOption.AllDirectories)
                .Where(f => !IsBackupFile(f))
                .ToArray();
        }

        /// <summary>Writes every settings file on disk into the zip (made if missing; entries of the same name replaced).</summary>
        public void CreateZipFile()
        {
            WriteToZip(CollectPTFiles());
        }

        /// <summary>The settings files on disk that the zip does not hold.</summary>
        public string[] GetFilesMissingInZip()
        {
            var names = ReadEntryNames();
            return CollectPTFiles().Where(f => !names.Contains(EntryName(f))).ToArray();
        }

        public void AddMissingFilesToZip(string[] files)
        {
            WriteToZip(files);
        }

        /// <summary>
        /// Removes the file's entry from the zip, and the file on disk too when <paramref name="deleteFromDisk"/> is set.
        /// </summary>
        public void RemoveFileFromZip(string filePath, bool deleteFromDisk)
        {
            if (File.Exists(GetZipFilePath()))
            {
                // Only an existing zip is opened, since Update mode would create an empty one.
                using (var zip = ZipFile.Open(GetZipFilePath(), ZipArchiveMode.Update))
                    zip.GetEntry(EntryName(filePath))?.Delete();
            }
            if (deleteFromDisk && File.Exists(filePath))
                TryDeleteFileClearingReadOnly(filePath, "removed file");
        }

        /// <summary>
        /// Deletes the backup files and then the empty folders left in the ACPlantTools folder (the folder itself included),
        /// telling each deleted path to <paramref name="removeFile"/> or <paramref name="removeFolder"/> first.
        /// </summary>
        public void SweepLeftoverBackupsAndEmptyFolders(Action<string> removeFile, Action<string> removeFolder)
        {
            if (!Directory.Exists(ToolsFolder))
                return;

            // Listed in full before any delete, so the enumeration does not walk a changing
            // folder.
            foreach (var file in Directory.EnumerateFiles(ToolsFolder, "*", SearchOption.AllDirectories).Where(IsBackupFile).ToList())
            {
                removeFile?.Invoke(file);
                TryDeleteFileClearingReadOnly(file, "backup file");
            }

            // Longest paths first, so a child is removed before its parent is tested for being
            // empty; the ACPlantTools folder comes last.
            var folders = Directory.EnumerateDirectories(ToolsFolder, "*", SearchOption.AllDirectories)
                .OrderByDescending(d => d.Length)
                .Concat(new[] { ToolsFolder });
            foreach (var folder in folders)
            {
                // A folder still holding anything is kept, and so are its parents.
                if (Directory.EnumerateFileSystemEntries(folder).Any())
                    continue;
                removeFolder?.Invoke(folder);
                try
                {
                    Directory.Delete(folder);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    Log.Warn($"Could not delete empty folder {folder}: {e.Message}");
                }
            }
        }

        /// <summary>
        /// Deletes the file, clearing its read-only flag first; a failure is logged (naming the file by <paramref name="label"/>)
        /// and returns false.
        /// </summary>
        public static bool TryDeleteFileClearingReadOnly(string path, string label)
        {
            try
            {
                // A missing file counts as deleted.
                if (!File.Exists(path))
                    return true;
                var attributes = File.GetAttributes(path);
                // File.Delete refuses read-only files.
                if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
                File.Delete(path);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Log.Warn($"Could not delete {label} {path}: {e.Message}");
                return false;
            }
        }

        /// <summary>A backup file: *.bak or *.bak_N.</summary>
        public static bool IsBackupFile(string fileName)
        {
            return !string.IsNullOrEmpty(fileName) && BackupFileRegex.IsMatch(fileName);
        }

        private void WriteToZip(IEnumerable<string> files)
        {
            // Update mode creates the zip when it is missing.
            using (var zip = ZipFile.Open(GetZipFilePath(), ZipArchiveMode.Update))
            {
                foreach (var file in files)
                {
                    var name = EntryName(file);
                    // An archive can hold two entries of one name, so the old one is removed
                    // first.
                    zip.GetEntry(name)?.Delete();
                    zip.CreateEntryFromFile(file, name);
                }
            }
        }

        private HashSet<string> ReadEntryNames()
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // No zip means no entries.
            if (!File.Exists(GetZipFilePath()))
                return names;
            using (var zip = ZipFile.OpenRead(GetZipFilePath()))
            {
                foreach (var entry in zip.Entries)
                    names.Add(entry.FullName);
            }
            return names;
        }

        private string EntryName(string filePath)
        {
            var full = Path.GetFullPath(filePath);
            var root = _projectPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // A file outside the project folder keeps only its name, so two such files of one name
            // share an entry. E.g. project "C:\P" and file "C:\P\ACPlantTools\a.xml" give
            // "ACPlantTools/a.xml".
            var relative = full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full.Substring(root.Length) : Path.GetFileName(full);
            // Zip entry names use '/'.
            return relative.Replace('\\', '/');
        }
    }
}
