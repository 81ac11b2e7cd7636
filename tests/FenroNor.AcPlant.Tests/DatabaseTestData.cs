using System.IO;
using Autodesk.ProcessPower.DataObjects;
using FenroNor.AcPlant.Database;
using FenroNor.AcPlantCommon;

namespace FenroNor.AcPlant.Tests
{
    /// <summary>
    /// A folder under the temp path, deleted with its files.
    /// </summary>
    internal sealed class TempFolder : IDisposable
    {
        /// <summary>
        /// Each instance gets its own GUID-named folder, so tests running side by side never share
        /// files.
        /// </summary>
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "FenroNor.Tests", Guid.NewGuid().ToString("N"));

        public TempFolder() => Directory.CreateDirectory(Path);

        /// <summary>
        /// The recursive delete removes the folder with everything written into it, and it throws
        /// if a file inside is still open.
        /// </summary>
        public void Dispose() => Directory.Delete(Path, true);
    }

    /// <summary>
    /// Databases for the DB processors: a SQLite file, or a catalog of the SQL Server stand-in reached through a link file.
    /// </summary>
    internal static class DatabaseTestData
    {
        // The SqlClient stand-in keeps each catalog as a SQLite file in the folder this setting names.
        public static readonly string ServerFolder = Path.Combine(Path.GetTempPath(), "FenroNor.Tests.SqlServer");

        /// <summary>
        /// Setting the variable in the static constructor puts it in place before any member of
        /// this class is first used.
        /// </summary>
        static DatabaseTestData() => System.Environment.SetEnvironmentVariable("FENRONOR_SQLSERVER_DATA", ServerFolder);

        /// <summary>
        /// The suffix goes after the 32 hex digits, e.g. NewCatalog("_b") gives "T", 32 hex digits,
        /// then "_b", so the name always starts with a letter.
        /// </summary>
        public static string NewCatalog(string suffix = "") => "T" + Guid.NewGuid().ToString("N") + suffix;

        public static void DropCatalog(string catalog) => File.Delete(Path.Combine(ServerFolder, catalog + ".sqlite"));

        /// <summary>
        /// Writes a link file (.dcf) to a catalog of the SQL Server on this machine.
        /// </summary>
        public static void WriteServerLink(string file, string catalog)
        {
            var link = new PnPDatabaseLink();
            link.Add("DatabaseEngine", "Autodesk.ProcessPower.DataObjects.DbEngine.PnPMsSQLDbEngine");
            link.Add("Data Source", System.Environment.MachineName);
            link.Add("Initial Catalog", catalog);
            link.ToXmlFile(file);
        }

        /// <summary>
        /// A processor on a new SQLite file or a new server catalog, with its database created.
        /// </summary>
        public static IADBProcessor NewDatabase(TempFolder folder, bool onServer, out string catalog)
        {
            var file = Path.Combine(folder.Path, "Data.dcf");
            // For the SQLite case the catalog stays null and no link file is written.
            catalog = onServer ? NewCatalog() : null;
            if (onServer)
                WriteServerLink(file, catalog);
            IADBProcessor db = ADBProcessor.GetProcessor(file, "user", "secret");
            // The database is created before the processor is returned.
            db.CreateDataBase();
            return db;
        }
    }
}
