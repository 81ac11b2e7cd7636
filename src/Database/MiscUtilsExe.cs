using System.Linq;
using System;
using System.IO;
using System.Collections.Generic;
using Autodesk.ProcessPower.DataObjects;
using FenroNor.AcPlantCommon;
using FenroNor.PlantToolsCommon;
using Autodesk.ProcessPower.ProjectManager;

namespace FenroNor.AcPlant.Database
{
	/// <summary>
	/// Keeps PnPDrawings rows for loose project files and folders. Every member that touches the
	/// database does nothing when the project database is not a PlantDatabase.
	/// </summary>
	public sealed class MiscUtilsExe : IMiscUtils
	{
		private readonly PnPDatabase _db;
		private readonly string _projectFolderPath;
		private PnPTable _pnpDrawingsTable;
		private bool _isSettingsPropertyColumnCreated;

		private static log4net.ILog Log => FenroNor.PlantToolLogger.LogHelper.Log();

		/// <summary>
		/// This is cached after the first lookup and stays null when _db is null.
		/// </summary>
		private PnPTable PnPDrawingsTable =>
			_pnpDrawingsTable ??= _db?.Tables["PnPDrawings"];

		public MiscUtilsExe(IPlantProject pProject)
		{
			_projectFolderPath = pProject.ProjectFolder;
			if (pProject.MiscProjectPart.Database is PlantDatabase db)
				_db = db.PnPDatabase;
		}

		/// <summary>
		/// Missing files and files that already have a row are ignored.
		/// </summary>
		public void AddFile(string filePath)
		{
			if (_db == null)
				return;

			if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
				return;

			// does element already exist in DB?
			var existingRow = FindFileRowByPath(filePath);
			if (existingRow != null)
				return;

			// For project P and file P\A\B\f.txt this yields [P\A, P\A\B], outermost first. Each
			// folder row is created with the guid of the one before it as parent.
			var parentFolders = GetParentFolders(_projectFolderPath, filePath);
			var parentGuid = "";
			foreach (var folder in parentFolders)
			{
				// When a folder gets no row (missing on disk, or the Related Files folder),
				// parentGuid keeps its previous value. Deeper rows then hang under the nearest
				// registered ancestor, or under "" at the top.
				var folderRow = GetOrCreateProjectFolder(folder, parentGuid);
				// ReSharper disable once MergeIntoPattern
				if (folderRow != null)
					parentGuid = DatabaseUtils.GetPropertyValueAsString(folderRow, "PnPDrawingGuid");
			}

			CreateProjectFile(filePath, parentGuid);
		}
		public void RemoveFile(string filePath)
		{
			if (_db == null)
				return;

			var row = FindFileRowByPath(filePath);
			if (row != null)
			{
				_db.BeginEdits();
				PnPDrawingsTable.Rows.Remove(row);
				_db.EndEdits();
				_db.AcceptChanges();
			}
		}
		// Moves the collected PlantTools files into PlantTools.zip and deletes them from disk
		public void MigrateToZip()
		{
			var manager = new PTZipFileManager(_projectFolderPath);
			string[] filesToMove = manager.CollectPTFiles();
			var zipFilePath = manager.GetZipFilePath();

			//If PlantTools.zip is already in the DB, the migration already ran: only add the
			//files that are still missing from the zip and leave the zip itself alone.
			bool migrationSafeToRemoveLooseFiles;
			if (ExistsInMisc(zipFilePath))
			{
				migrationSafeToRemoveLooseFiles = AddMissingFilePathsToZip(manager);
			}
			else
			{
				manager.CreateZipFile();

				// add the zip file itself to the miscellaneous document part
				AddFile(zipFilePath);
				migrationSafeToRemoveLooseFiles = true;
			}

			// PlantTools.zip has the priority: the loose copies only go once the whole file list is
			// confirmed inside the zip.
			if (!migrationSafeToRemoveLooseFiles)
			{
				Log.Error("MigrateToZip: aborted before removing the loose files, because they are not in PlantTools.zip. " +
					"The project stays un-migrated.");
				return;
			}

			int undeletableCount = 0;
			foreach (var file in filesToMove)
			{
				string parentFolder = Path.GetDirectoryName(file);

				// drop the loose project reference first
				RemoveFile(file);

				//Undeletable files are tolerated: content already lives in the archive.
				if (!PTZipFileManager.TryDeleteFileClearingReadOnly(file, "migrated file"))
					undeletableCount++;

				//delete empty parent folders
				RemoveEmptyFolderIfExists(parentFolder);
			}

			if (undeletableCount > 0)
			{
				Log.Warn($"MigrateToZip: {undeletableCount} of {filesToMove.Length} migrated file(s) could not be deleted from disk; " +
					"their content is inside PlantTools.zip, the loose copies stay behind.");
			}

			//Migration maintenance after the file move: sweep leftover backups and empty folders,
			//dropping their project references.
			manager.SweepLeftoverBackupsAndEmptyFolders(RemoveFile, RemoveRegisteredFolder);

			// The legacy setup file is removed from the zip only when it is present.
			var legacySetupXmlPath = Path.Combine(_projectFolderPath, "ACPlantTools", "PlantToolsSetup.xml");
			if (manager.FileExists(legacySetupXmlPath))
			{
				manager.RemoveFileFromZip(legacySetupXmlPath, false);
			}
		}

		//Verifies a DB-current PlantTools.zip really contains every project file and writes any
		//file that is missing, so the migration can safely remove the loose copies. Returns false
		//when the write aborts or anything is still missing (the loose files then stay on disk).
		private static bool AddMissingFilePathsToZip(PTZipFileManager manager)
		{
			var missing = manager.GetFilesMissingInZip();
			if (missing.Length == 0)
				return true;

			try
			{
				manager.AddMissingFilesToZip(missing);
			}
			catch (Exception e)
			{
				Log.Error($"MigrateToZip: writing {missing.Length} file(s) into PlantTools.zip failed; they are kept on disk. {e.Message}", e);
				return false;
			}

			// The zip is checked again instead of trusting that the write threw nothing, and any
			// gap keeps the loose files.
			var stillMissing = manager.GetFilesMissingInZip();
			if (stillMissing.Length > 0)
			{
				Log.Error($"MigrateToZip: {stillMissing.Length} of {missing.Length} file(s) are still missing from PlantTools.zip after the write; " +
					"they are kept on disk.");
				return false;
			}

			return true;
		}

		//Drops the PnPDrawings row of a folder that was deleted from disk.
		private void RemoveRegisteredFolder(string folderPath)
		{
			if (_db == null || string.IsNullOrEmpty(folderPath))
				return;

			var relativeFolderPath = new FileHelper(_projectFolderPath, folderPath).RelativeFileName;
			var row = FindFolderRowByPath(relativeFolderPath);
			if (row == null)
				return;

			_db.BeginEdits();
			PnPDrawingsTable.Rows.Remove(row);
			_db.EndEdits();
			_db.AcceptChanges();
		}

		private void RemoveEmptyFolderIfExists(string folderPath)
		{
			// Recursion stops at an empty path or at the project folder itself, by exact string
			// comparison.
			if (_db == null || string.IsNullOrEmpty(folderPath) || folderPath == _projectFolderPath)
				return;

			// get folders relative path to match database
			var relativeFolderPath = new FileHelper(_projectFolderPath, folderPath).RelativeFileName;

			var row = FindFolderRowByPath(relativeFolderPath);
			if (row == null)
				return; // folder not found in database, do nothing

			//A folder counts as empty for removal when it has no real (child) association.
			//Backup files (*.bak / *.bak_[0-9]) are not real associations: they are removed
			//from the database first, and a folder holding nothing else gets deleted
			//together with its backup files still on disk.
			if (!TryGetRemovableFolderBakRows(row, out var bakRows))
				return;

			// The backup rows and the folder row are removed in one edit block, so no backup row
			// is left pointing at a removed folder.
			_db.BeginEdits();
			foreach (var bakRow in bakRows)
				PnPDrawingsTable.Rows.Remove(bakRow);
			PnPDrawingsTable.Rows.Remove(row);
			_db.EndEdits();
			_db.AcceptChanges();

			DeleteBakFilesOnDisk(folderPath);

			// The directory itself goes only when nothing is left on disk. Other files or
			// subfolders keep it, although its row is already gone.
			if (Directory.Exists(folderPath) && IsDirectoryEmpty(folderPath))
			{
				try
				{
					Directory.Delete(folderPath);
				}
				catch (Exception e)
				{
					Log.Warn("Could not delete empty directory " + folderPath + ": " + e.Message);
				}
			}

			// recursive call to check parent folder
			var parentFolder = Path.GetDirectoryName(folderPath);
			// This continues with the parent even when the directory stayed on disk.
			RemoveEmptyFolderIfExists(parentFolder);
		}

		//A folder row qualifies for removal when no real (child) row references it:
		//rows directly below the folder are allowed only if they are MISC backup rows.
		//Collects those backup rows in bakRows so the caller can remove them too.
		private bool TryGetRemovableFolderBakRows(PnPRow folderRow, out System.Collections.Generic.List<PnPRow> bakRows)
		{
			bakRows = new System.Collections.Generic.List<PnPRow>();
			if (_db == null || folderRow == null)
				return false;

			var folderGuid = DatabaseUtils.GetPropertyValueAsString(folderRow, "PnPDrawingGuid");
			if (string.IsNullOrEmpty(folderGuid))
				return false;

			try
			{
				var selectExpression = PnPDatabase.ToSQLIdentifier("PnPParentGuid")
					+ "=" + PnPDatabase.ToSQLLiteral(folderGuid);
				var childRows = PnPDrawingsTable.Select(selectExpression);

				// With no children the folder is removable, and bakRows stays empty.
				if (childRows == null || childRows.Length == 0)
					return true;

				foreach (var childRow in childRows)
				{
					var childType = DatabaseUtils.GetPropertyValueAsString(childRow, "PnPType");
					var bakFileName = DatabaseUtils.GetPropertyValueAsString(childRow, "Dwg Name");
					if (!string.Equals(childType, "MISC", StringComparison.OrdinalIgnoreCase) ||
						!PTZipFileManager.IsBackupFile(bakFileName))
					{
						// The list is cleared so the caller never removes a partial set of backup
						// rows.
						bakRows.Clear();
						return false; // a real (child) association still references the folder
					}

					bakRows.Add(childRow);
				}

				return true; // only backup files reference the folder
			}
			catch (Exception e)
			{
				Log.Error("Error checking if folder is empty in database: " + e.Message, e);
				bakRows.Clear();
				return false;
			}
		}

		//True when the folder has no content (no files and no subfolders).
		private static bool IsDirectoryEmpty(string path)
		{
			try
			{
				return !Directory.EnumerateFileSystemEntries(path).Any();
			}
			catch
			{
				return false;
			}
		}

		// backup files (*.bak / *.bak_[0-9]) directly inside the folder are removed as well,
		// so a folder left over from a migration does not linger around.
		private static void DeleteBakFilesOnDisk(string folderPath)
		{
			if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath))
				return;

			// Only the top level is scanned; backups in subfolders are left alone.
			var bakFiles = Directory.EnumerateFiles(folderPath, "*", SearchOption.TopDirectoryOnly)
				.Where(PTZipFileManager.IsBackupFile)
				.ToList();

			foreach (var bakFile in bakFiles)
			{
				try
				{
					// The read-only flag is cleared because File.Delete refuses read-only files.
					var attributes = File.GetAttributes(bakFile);
					if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
						File.SetAttributes(bakFile, attributes & ~FileAttributes.ReadOnly);
					File.Delete(bakFile);
				}
				catch (Exception e)
				{
					Log.Warn("Could not delete backup file " + bakFile + ": " + e.Message);
				}
			}
		}

		public bool ExistsInMisc(string filePath)
		{
			if (_db == null)
				return false;

			if (string.IsNullOrEmpty(filePath))
				return false;

			//does element already exist in DB?
			var existingRow = FindFileRowByPath(filePath);
			return existingRow != null;
		}

		private static List<string> GetParentFolders(string projectFolderPath, string filePath)
		{
			var parentPath = filePath;
			var folders = new List<string>();

			while (true)
			{
				var parent = Path.GetDirectoryName(parentPath);
				if (string.IsNullOrEmpty(parent))
					break;

				// Stops at the project folder, which is never included, or at a path that no
				// longer contains it. This is a substring check, not a prefix check.
				if (parent == projectFolderPath || !parent.Contains(projectFolderPath))
					break;

				folders.Add(parent);
				parentPath = parent;
			}

			folders.Reverse();

			return folders;
		}

		private PnPRow GetOrCreateProjectFolder(string folderPath, string parentGuid)
		{
			// does folder already exist in DB?
			return FindFolderRowByPath(folderPath) ?? CreateProjectFolder(folderPath, parentGuid);
		}

		/// <summary>
		/// The row is added to the table before its values are set, and only this row id is
		/// accepted. Returns the new row guid.
		/// </summary>
		private string CreateProjectFile(string filePath, string parentGuid)
		{
			var fileHelper = new FileHelper(_projectFolderPath, filePath);

			var name = Path.GetFileName(filePath);
			var pnpDrawingGuid = NewGuid();

			var pnpDrawing = PnPDrawingsTable.NewRow();
			PnPDrawingsTable.Rows.Add(pnpDrawing);

			pnpDrawing.BeginEdit();
			pnpDrawing["PnPDrawingGuid"] = pnpDrawingGuid;
			pnpDrawing["PnPType"] = "MISC";
			pnpDrawing["Dwg Name"] = name;
			pnpDrawing["Title"] = name;
			pnpDrawing["Path"] = filePath;
			pnpDrawing["PnPRelativePath"] = fileHelper.RelativeFileName;
			pnpDrawing["PnPUnc"] = fileHelper.UNCFileName;
			// Only null is skipped. The "" that AddFile passes for top-level files is written as
			// is.
			if (parentGuid != null)
				pnpDrawing["PnPParentGuid"] = parentGuid;

			SetIsSettingsProperty(pnpDrawing);

			pnpDrawing.EndEdit();

			var relatedRows = new PnPRowIdArray();
			relatedRows.AddLast(pnpDrawing.RowId);

			_db.AcceptChanges(relatedRows);
			return pnpDrawingGuid;
		}

		private PnPRow CreateProjectFolder(string folderPath, string parentGuid)
		{
			// PnPDrawings
			if (!Directory.Exists(folderPath))
				return null; // folder does not exist

			if (_db == null)
				return null;

			var relatedFilesPath = Path.Combine(_projectFolderPath, "Related Files");
			if (string.Equals(folderPath, relatedFilesPath, StringComparison.OrdinalIgnoreCase))
				return null; // invalid folders, since the collector put it into the dbviewer sideTree

			var fileHelper = new FileHelper(_projectFolderPath, folderPath);

			var pnpDrawing = PnPDrawingsTable.NewRow();
			PnPDrawingsTable.Rows.Add(pnpDrawing);

			pnpDrawing.BeginEdit();
			pnpDrawing["PnPDrawingGuid"] = NewGuid();
			pnpDrawing["PnPType"] = "FOLDER";
			pnpDrawing["Dwg Name"] = Path.GetFileName(folderPath);
			pnpDrawing["PnPRelativePath"] = fileHelper.RelativeFileName;
			pnpDrawing["PnPUnc"] = fileHelper.UNCFileName;
			pnpDrawing["Path"] = fileHelper.FileName;
			pnpDrawing["PnPPromptForTemplate"] = false;
			if (parentGuid != null)
				pnpDrawing["PnPParentGuid"] = parentGuid;


			SetIsSettingsProperty(pnpDrawing);

			pnpDrawing.EndEdit();

			var relatedRows = new PnPRowIdArray();
			relatedRows.AddLast(pnpDrawing.RowId);

			_db.AcceptChanges(relatedRows);

			return pnpDrawing;
		}

		private static string NewGuid()
		{
			return Guid.NewGuid().ToString();
		}

		/// <summary>
		/// Callers pass either a relative path or a full one. Relative matches win over paths
		/// resolved from the row, and comparison ignores case.
		/// </summary>
		private PnPRow FindFolderRowByPath(string folderPath)
		{
			var rows = GetRowsByType("FOLDER");

			// match with relative path
			foreach (var row in rows)
			{
				if (string.Compare(DatabaseUtils.GetPropertyValueAsString(row, "PnPRelativePath"), folderPath, StringComparison.OrdinalIgnoreCase) == 0)
					return row;
			}

			// match with full path
			foreach (var row in rows)
			{
				var relative = DatabaseUtils.GetPropertyValueAsString(row, "PnPRelativePath");
				var path = DatabaseUtils.GetPropertyValueAsString(row, "Path");
				var unc = DatabaseUtils.GetPropertyValueAsString(row, "PnPUnc");

				var fileName = FileHelper.ResolveDirectoryName(_projectFolderPath, relative, path, unc);
				if (string.Compare(fileName, folderPath, StringComparison.OrdinalIgnoreCase) == 0)
					return row;
			}

			return null;
		}

		/// <summary>
		/// Same two-pass lookup as for folders, over MISC rows.
		/// </summary>
		private PnPRow FindFileRowByPath(string filePath)
		{
			var rows = GetRowsByType("MISC");

			// match with relative path
			foreach (var row in rows)
			{
				if (string.Compare(DatabaseUtils.GetPropertyValueAsString(row, "PnPRelativePath"), filePath, StringComparison.OrdinalIgnoreCase) == 0)
					return row;
			}

			// match with full path
			foreach (var row in rows)
			{
				var relative = DatabaseUtils.GetPropertyValueAsString(row, "PnPRelativePath");
				var path = DatabaseUtils.GetPropertyValueAsString(row, "Path");
				var unc = DatabaseUtils.GetPropertyValueAsString(row, "PnPUnc");

				var useUncPath = true;
				var fileName = FileHelper.ResolveFileName(_projectFolderPath, path, relative, unc, ref useUncPath);
				if (string.Compare(fileName, filePath, StringComparison.OrdinalIgnoreCase) == 0)
					return row;
			}

			return null;
		}

		PnPRow[] GetRowsByType(string type)
		{
			// select all cells where type = type
			// ReSharper disable once InvertIf
			try
			{
				var dt = PnPDrawingsTable;
				string selectExprssion = null;
				if (!string.IsNullOrEmpty(type))
					selectExprssion = PnPDatabase.ToSQLIdentifier("PnPType") + "=" + PnPDatabase.ToSQLLiteral(type);
				// A null filter returns every row of the table.
				return dt.Select(selectExprssion);
			}
			catch (Exception e)
			{
				Log.Error(e.Message, e);
			}

			return null;
		}

		/// <summary>
		/// Every row created here is marked as a setting. The column is added on first use.
		/// </summary>
		void SetIsSettingsProperty(PnPRow row)
		{
			const string isSettingsProperty = "PlantTools_IsSetting";

			//creates column called PlantTools_IsSetting if it does not exist
			CreateIsSettingsColumn(isSettingsProperty);

			row[isSettingsProperty] = true;
		}
		/// <summary>
		/// The flag is set in finally, so a failed column add is not retried during this instance's
		/// lifetime.
		/// </summary>
		void CreateIsSettingsColumn(string isSettingsProperty)
		{
			// is setting property: only create it once during this lifecycle
			if (_isSettingsPropertyColumnCreated)
				return;

			try
			{
				//does column already exist
				if (PnPDrawingsTable.Columns.Contains(isSettingsProperty))
					return;

				// add a PlantTools_IsSetting
				var column = new PnPColumn(isSettingsProperty, typeof(bool), 256);
				PnPDrawingsTable.Columns.Add(column);

				PnPDrawingsTable.SetColumnAttribute(isSettingsProperty, "TYPE", "PnPBooleanType");
			}
			finally
			{
				_isSettingsPropertyColumnCreated = true;
			}
		}
	}
}
