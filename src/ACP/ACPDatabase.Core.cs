/*
 * Opens, creates and maintains a secondary PnP database that is paired with a main plant database,
 * and answers schema and change-tracking queries against it. Both constructors end in Initialize,
 * which publishes the static Instance, runs the schema checks (which first load relationship
 * types) and only then builds the relations manager. CreateACPDatabase seeds a new database from
 * an XML snapshot of the main database's schema and system tables. Changed row ids are grouped per
 * drawing so that AcceptChanges and RejectChanges can work on one drawing at a time. SyncDrawing
 * and ImportDrawing copy drawing rows from the main database, and GetLastChangeTime drops cached
 * data when the database file is newer than the last refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.ProcessPower.PnPProjectManager;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataEngine;
using System.IO;
using FenroNor.PlantToolsCommon;
using FenroNor.AcPlant.Database;
using FenroNor.AcPlant.ACP;
using FenroNor.AcPlantCommon.ACP;
using FenroNor.AcPlantCommon;
using FenroNor.PlantToolLogger;
using log4net;
using System.Reflection;

namespace FenroNor.AcPlant.ACP
{
  public partial class ACPDatabase : IACPDatabase, IDisposable, IObjectDataAccessor
  {
    /// <summary>
    /// Fetches the logger from LogHelper on every access instead of keeping it in a field.
    /// </summary>
    private static log4net.ILog Log
    {
      get { return LogHelper.Log(); }
    }

    /// <summary>
    /// Lists track of last data change.
    /// </summary>
    DateTime _lastChangeDateTime = DateTime.UtcNow;

    /// <summary>
    /// The open secondary database. Dispose sets it to null.
    /// </summary>
    private PnPDatabase _pnpDatabase = null;
    /// <summary>
    /// Created on first use by the ACPDataLinksManager getter.
    /// </summary>
    private ACPDatalinksManager _acpDataLinksManager;
    /// <summary>
    /// The main plant database. It supplies the part type, the credentials link, NPOxUtils and the
    /// drawing rows that SyncDrawing and ImportDrawing copy.
    /// </summary>
    private readonly PlantDatabase _mainDb;
    /// <summary>
    /// Created in Initialize, after CheckACPDatabase has updated the schema.
    /// </summary>
    private ACPRelationsManager _relationsMng = null;
    /// <summary>
    /// Filled on first access to RelationshipTypes. ResetRelationshipTypes sets it back to null so
    /// the next access reloads the types and raises both events again.
    /// </summary>
    private ACPRelationshipTypes _relTypes = null;
    /// <summary>
    /// Maps a drawing guid, or "Project" when the guid is empty, to the row ids changed for it.
    /// StoreChangedRowIds fills it, the per-drawing Accept/RejectChanges consume one entry, and the
    /// parameterless versions clear all entries.
    /// </summary>
    private Dictionary<string, List<int>> _dwgChangesObjects = new Dictionary<string, List<int>>();

    #region Relationship Cache
    /// <summary>
    /// Relationship cache keyed by object id. It is cleared by the UseCacheForRelationships setter
    /// and by RefreshCachedData.
    /// </summary>
    Dictionary<PlantObjectId, List<Relationship>> _relationshipsCache = null;
    /// <summary>
    /// Set back to false whenever the relationship cache is cleared.
    /// </summary>
    bool _allRelationshipsLoaded = false;
    #endregion Relationship Cache

    /// <summary>
    /// RefreshCachedData sets this to null.
    /// </summary>
    private Dictionary<string, PlantObjectId> _objectsTagRegistry = null;
    private bool _useCacheForRelationships;

    /// <summary>
    /// Column names of the ACPMigratedPnpIds table. CheckACPDatabase_MigratePnpIds creates both as
    /// long columns.
    /// </summary>
    public const string MigratedPnpIdsTableOldCol = "PreviousPnpId";
    public const string MigratedPnpIdsTableNewCol = "MigratedPnpId";

    private List<string> _internalRelationshipTypeNames;

    /// <summary>
    /// Invoked when relationship types change.
    /// </summary>   
    public static event EventHandler<ACPRelationshipTypesChangedArgs> ACPRelationshipTypesChanged;

    /// <summary>
    /// Opens an existing database by file name. The working directory is switched for the duration
    /// and restored in finally, even if opening throws.
    /// </summary>
    internal ACPDatabase(string fileName, PlantDatabase mainDb, bool isDbToMigrate = true)
    {
      _mainDb = mainDb;

      _fileName = fileName;
      // If GetCurrentDirectory throws, curDir stays null and the finally block skips the restore.
      string curDir = null;
      try
      {
        // Change current directory - It is required for data link to find data provider.
        curDir = Directory.GetCurrentDirectory();
        string path = Path.GetDirectoryName(Assembly.GetAssembly(typeof(PnPDatabase)).Location);
        Directory.SetCurrentDirectory(path);

        _user = null;
        _password = null;
        PnPDatabaseLink linksql = mainDb.PnPDatabase.GetDatabaseLink();
        // Copies the main link's credentials into the static fields so DbLink can add them. Any
        // exception is swallowed: a User ID read before the failure stays set, Password stays
        // null, and DbLink adds only the values that are non-empty.
        try
        {
          _user = linksql.GetParameter("User ID").ToString();
          _password = linksql.GetParameter("Password").ToString();
        }
        catch
        {
        }

        // _pnpDatabase must be assigned before Initialize, because CheckACPDatabase and the
        // relations manager both read it.
        _pnpDatabase = PnPDatabase.Open(DbLink(fileName));
        Initialize(isDbToMigrate);
      }
      finally
      {
        if (!string.IsNullOrEmpty(curDir))
        {
          try
          {
            Directory.SetCurrentDirectory(curDir);
          }
          catch
          {
            // Ignore exceptions
          }
        }
      }
    }

    /// <summary>
    /// Wraps a database that is already open. No directory switch happens here, and NPOxUtils is
    /// taken from the main database.
    /// </summary>
    public ACPDatabase(PnPDatabase pnpDatabase, PlantDatabase mainDb, bool isDbToMigrate = true)
    {
      _pnpDatabase = pnpDatabase;
      _mainDb = mainDb;

      NPOxUtils = mainDb.NPOxUtils;

      Initialize(isDbToMigrate);
    }

    /// <summary>
    /// These fields are static and shared by all instances: whatever the last file-name constructor
    /// read is added to every link DbLink builds afterwards.
    /// </summary>
    static string _user;
    static string _password;

    /// <summary>
    /// Closes the database if Dispose was not called, then clears the static Instance.
    /// </summary>
    ~ACPDatabase()
    {
      Dispose();
      Instance = null;
    }

    /// <summary>
    /// Order matters: Instance is set first, the database is recorded as the migration target when
    /// requested, the schema is checked, and the relations manager is built last so it sees the
    /// updated schema.
    /// </summary>
    void Initialize(bool isDbToMigrate = true)
    {
      Instance = this;
      if (isDbToMigrate)
      {
        _migrateIntoDbPnPDatabase = _pnpDatabase;
      }

      CheckACPDatabase();
      _relationsMng = new ACPRelationsManager(this, true);
    }

    public event EventHandler<ACPOperationEventArgs> ACPOperation;

    //-------------------------------------------------------------------------------
    /// <summary>
    /// Gets relationship types of the ACP database.
    /// </summary>
    public IACPRelationshipTypes RelationshipTypes
    {
      // On first access, or after ResetRelationshipTypes, raises a Download event with null types,
      // loads the types for the main part type, then raises an Update event with the result. Later
      // accesses return the cached object and raise no events.
      get
      {
        if (_relTypes == null)
        {
          RaiseACPRelationshipTypesChanged(null, ACPRelationshipTypesChangedArgs.CollaborationMode.Download, _mainDb.PartType);

          _relTypes = ACPRelationshipTypes.Instance.Load(_mainDb.PartType, _pnpDatabase);

          RaiseACPRelationshipTypesChanged(_relTypes, ACPRelationshipTypesChangedArgs.CollaborationMode.Update, _mainDb.PartType);
        }
        return _relTypes;
      }
    }

    public void ResetRelationshipTypes()
    {
      _relTypes = null;
    }

    /// <summary>
    /// Raised with a null sender on a static event. Handlers for every instance receive it and can
    /// tell instances apart only by the part type in the arguments.
    /// </summary>
    public static void RaiseACPRelationshipTypesChanged(ACPRelationshipTypes acpRelationshipTypes, ACPRelationshipTypesChangedArgs.CollaborationMode mode, ProjectPartType partType)
    {
      ACPRelationshipTypesChangedArgs args = new ACPRelationshipTypesChangedArgs(acpRelationshipTypes, mode, partType);
      ACPRelationshipTypesChanged?.Invoke(null, args);
    }

    /// <summary>
    /// Reading this loads the relationship types if they are not loaded yet.
    /// </summary>
    public bool HasRelationshipTypesDefined => RelationshipTypes.HasRelationshipTypes;

    public bool HasChanges => _pnpDatabase.HasChanges();

    //-------------------------------------------------------------------------------
    public bool UseCacheForRelationships
    {
      get { return _useCacheForRelationships; }
      // Turning caching off drops the cache and the loaded flag. Turning it on does not allocate
      // the cache here.
      set
      {
        _useCacheForRelationships = value;
        if (!_useCacheForRelationships)
        {
          _allRelationshipsLoaded = false;
          if (_relationshipsCache != null)
          {
            _relationshipsCache.Clear();
            _relationshipsCache = null;
          }
        }
      }
    }

    /// <summary>
    /// Gets database information
    /// </summary>
    public PnPDatabase PnPDatabase
    {
      get { return _pnpDatabase; }
      // Replaces only the reference. The data links manager and the caches keep what they built
      // from the previous database.
      set { _pnpDatabase = value; }
    }

    #region IAcPlantDatabase Members

    public ProjectPartType PartType
    {
      get { return _mainDb.PartType; }
    }

    public bool IsPiping
    {
      get { return _mainDb.IsPiping; }
    }

    /// <summary>
    /// Gets relations manager object.
    /// </summary>
    public RelationsManager RelationsManager
    {
      get { return _relationsMng; }
    }

    /// <summary>
    /// Gets ACP data link manager object (used to specify provider, database, regions, ...).
    /// </summary>
    public ACPDatalinksManager ACPDataLinksManager
    {
      // Built once from the current database and _fileName. _fileName is null for instances made
      // by the public constructor.
      get
      {
        if (_acpDataLinksManager == null)
        {
          _acpDataLinksManager = new ACPDatalinksManager(_pnpDatabase, _fileName);
        }

        return _acpDataLinksManager;
      }
    }

    private readonly string _fileName;

    #endregion IAcPlantDatabase Members

    /// <summary>
    /// Public entry point to DbLink, so the result also carries the shared static credentials.
    /// </summary>
    public static PnPDatabaseLink GetDbLink(string fileName)
    {    
        return DbLink(fileName);      
    }

    /// <summary>
    /// First tries to read fileName as an XML database link file. If that throws for any reason, it
    /// builds a SQLite engine link whose Data Source and name are fileName. Non-empty static
    /// credentials are then added; for example, after a User ID "u" and no password were read, only
    /// User ID is added.
    /// </summary>
    internal static PnPDatabaseLink DbLink(string fileName)
    {
      PnPDatabaseLink dbLink = null;
      try
      {
        dbLink = PnPDatabaseLink.FromXmlFile(fileName);
      }
      catch (Exception)
      {
        dbLink = new PnPDatabaseLink();
        dbLink.Add("DatabaseEngine", "Autodesk.ProcessPower.DataObjects.DbEngine.PnPSQLiteEngine");
        dbLink.Add("Data Source", fileName);
        dbLink.Name = fileName;
      }

      if (!string.IsNullOrEmpty(_user))
      {
        dbLink.Add("User ID", _user);
      }

      if (!string.IsNullOrEmpty(_password))
      {
        dbLink.Add("Password", _password);
      }
      return dbLink;
    }

    /// <summary>
    /// Creates a new secondary database at fileName. It copies the main link file there, takes an
    /// XML snapshot of the schema and system tables from the main database, opens or creates the
    /// target, and returns a checked wrapper around a copy made through the link.
    /// </summary>
    internal static ACPDatabase CreateACPDatabase(PlantDatabase mainDb, string fileName, string relationshipTypesTemplate)
    {
      string curDir = null;
      PnPDatabase pnpDatabase = null;
      try
      {
        // Writes a copy of the main database's link to fileName so that DbLink(fileName) below can
        // read it.
        ADBProcessor.CreateDbLinkFileCopy(mainDb.PnPDatabase.GetDatabaseLink(), fileName);

        // Change current directory - It is required for data link to find data provider.
        curDir = Directory.GetCurrentDirectory();
        string path = Path.GetDirectoryName(Assembly.GetAssembly(typeof(PnPDatabase)).Location);
        Directory.SetCurrentDirectory(path);

        // Schema metadata plus the project, category, picklist and tag registry tables. Tables
        // that are missing from the main database add no rows.
        var tabNames = new[]
        {
          PnPInformationSchema.TABLES,
          PnPInformationSchema.PROPERTIES,
          PnPInformationSchema.TABLEATTRIBUTES,
          PnPInformationSchema.COLUMNATTRIBUTES,
          PnPInformationSchema.RELATIONSHIPTYPES,
          PnPInformationSchema.ROLETYPES,
          PnPInformationSchema.RELATIONSHIPPROPERTIES,
          PnPInformationSchema.INDEXES,
          PnPInformationSchema.INDEXCOLUMNS,
          "PnPProject",
          "PnPProjectCategories",
          "PnPDrawingCategories",
          "PnPPicklists",
          "PnPPicklistValues",
          "PnPTagRegistries",
          "PnPTagEnlistedColumns"
        };

        // Get Ids of all rows with specific tables
        var rids = new PnPRowIdArray();
        // Collects row ids from every listed table into one array so that only those rows go into
        // the XML snapshot.
        foreach (var tabName in tabNames)
        {
          AppendTableRowIds(tabName, mainDb.PnPDatabase, rids);
        }

        // Create a memory stream
        using (var stream = new MemoryStream())
        {

          mainDb.PnPDatabase.WriteXml(rids, stream);

          // Rewinds the stream so the fallback Open reads the snapshot from the start.
          stream.Position = 0L;

          PnPDatabase db = null;
          // If opening through the link fails, a database is created at fileName from the XML
          // snapshot instead.
          try
          {
            db = PnPDatabase.Open(DbLink(fileName));
          }
          catch
          {
            db = PnPDatabase.Open(fileName, stream);
          }

          // Commits data and schema so that the copy starts with no pending changes.
          db.AcceptChanges();
          db.AcceptSchemaChanges();

          // The constructor's Initialize already runs CheckACPDatabase; the returned object gets
          // the call once more.
          pnpDatabase = PnPDatabase.CreateCopy(DbLink(fileName), db);

          var result = new ACPDatabase(pnpDatabase, mainDb, true) { NPOxUtils = mainDb.NPOxUtils };
          result.CheckACPDatabase();
          return result;
        }
      }
      catch (Exception ex)
      {
        Log.Error(ex);
        // On failure the error is logged, a copy that was already created is closed with close
        // errors suppressed, and the exception is rethrown. The file is left on disk.
        if (File.Exists(fileName))
        {
          try
          {
            if (pnpDatabase != null)
            {
              try
              {
                pnpDatabase.Close();
              }
              catch (Exception)
              {
                // Ignore exception
              }
            }
          }
          catch (Exception)
          {
            // Ignore exception
          }
        }
        throw;
      }
      finally
      {
        if (!string.IsNullOrEmpty(curDir))
        {
          try
          {
            Directory.SetCurrentDirectory(curDir);
          }
          catch
          {
            // Ignore exceptions
          }
        }
      }
    }

    /// <summary>
    /// Updates the relationship tables from the relationship types, adds the ControlValve column,
    /// adds missing special columns, then commits schema and data. The outer catch logs and
    /// swallows any error, so a failure in an earlier step also skips both commits and the caller
    /// sees no exception.
    /// </summary>
    public void CheckACPDatabase()
    {
      PnPDatabase db = null;
      try
      {
        db = _pnpDatabase;

        try
        {
          UpdatePnpRelationShips(RelationshipTypes);
        }
        catch (Exception ex)
        {
          Log.Error(ex.Message, ex);
          throw;
        }
        CheckAddBodyClassColumnForControlValves(db);

        CheckTableBaseColumns(db);
        db.AcceptSchemaChanges();
        db.AcceptChanges();
      }
      catch (Exception ex)
      {
        Log.Error(ex);
      }
    }

    /// <summary>
    /// Creates ACPMigratedPnpIds, derived from PnPBase and flagged ISSYSTEM, when it is missing,
    /// and adds either id column that is missing. Nothing is committed here; callers must accept
    /// the schema changes themselves, as EnsureMigratedPnpIdsTable does. Errors are logged and
    /// rethrown.
    /// </summary>
    public void CheckACPDatabase_MigratePnpIds(PnPDatabase acpPnPDatabase)
    {
      try
      {
        PnPTable acpMigratedPnpIdsTable = null;
        if (acpPnPDatabase.Tables.Contains("ACPMigratedPnpIds"))
        {
          acpMigratedPnpIdsTable = acpPnPDatabase.Tables["ACPMigratedPnpIds"];
        }
        else
        {
          Log.Info($@"Creating table <ACPMigratedPnpIds> in database <{acpPnPDatabase.Name}> for a legacy migration");

          acpMigratedPnpIdsTable = new PnPTable("ACPMigratedPnpIds", acpPnPDatabase.Tables[PnPDatabase.PnPBase], true);
          acpPnPDatabase.Tables.Add(acpMigratedPnpIdsTable);

          acpMigratedPnpIdsTable.SetTableAttribute("ISSYSTEM", "TRUE", "String");
        }

        // Add missing columns if not exist
        PnPColumns columns = acpMigratedPnpIdsTable.AllColumns;
        PnPColumn column;

        if (!columns.Contains(MigratedPnpIdsTableOldCol))
        {
          column = new PnPColumn(MigratedPnpIdsTableOldCol, typeof(long), -1);
          acpMigratedPnpIdsTable.Columns.Add(column);
        }

        if (!columns.Contains(MigratedPnpIdsTableNewCol))
        {
          column = new PnPColumn(MigratedPnpIdsTableNewCol, typeof(long), -1);
          acpMigratedPnpIdsTable.Columns.Add(column);
        }
      }
      catch (Exception ex)
      {
        Log.Error($"{ex.Message}", ex);
        throw;
      }
    }

    /// <summary>
    /// Ensures ACPMigratedPnpIds exists in the ACP database.
    /// Idempotent; no-op if the table already exists.
    /// </summary>
    public void EnsureMigratedPnpIdsTable()
    {
      // Returns early whenever the table exists, so an existing table that lacks a column is not
      // repaired through this path.
      if (_pnpDatabase == null || _pnpDatabase.Tables.Contains("ACPMigratedPnpIds"))
      {
        return;
      }

      CheckACPDatabase_MigratePnpIds(_pnpDatabase);
      _pnpDatabase.AcceptSchemaChanges();
      _pnpDatabase.AcceptChanges();
    }

    /// <summary>
    /// Adds a hidden 255-character string column with an empty default, only when ControlValve
    /// exists and neither it nor a base table already has the column. Changes are left for the
    /// caller to commit.
    /// </summary>
    private static void CheckAddBodyClassColumnForControlValves(PnPDatabase db)
    {
      // Check if ControlValve class has property 'ACPBodyTypeClassName'.
      // If not then that property has to be added.
      if (db.Tables.Contains("ControlValve"))
      {
        PnPTable tblControlValve = db.Tables["ControlValve"];
        if (!tblControlValve.AllColumns.Contains("ACPBodyTypeClassName"))
        {
          PnPColumn column = new PnPColumn("ACPBodyTypeClassName", typeof(string), 255);
          tblControlValve.Columns.Add(column);
          tblControlValve.SetColumnAttribute("ACPBodyTypeClassName", "value", "");
          tblControlValve.SetColumnAttribute("ACPBodyTypeClassName", "type", "PnPStringType");
          tblControlValve.SetColumnAttribute("ACPBodyTypeClassName", "ISHIDDEN", "TRUE");
        }
      }
    }

    /// <summary>
    /// Creates new table.
    /// </summary>
    private PnPTable CreateNewTable(PnPTable sourceTbl)
    {
      // The base table must already exist here under sourceTbl.BaseTableName. The method copies
      // the source's local table attributes and clones each local column with its attributes.
      // ISNEWCREATION is set before the source attributes are copied, so a source attribute with
      // the same name overwrites it.
      PnPTable newTable = null;
      PnPTable baseTable = _pnpDatabase.Tables[sourceTbl.BaseTableName];
      newTable = new PnPTable(sourceTbl.Name, baseTable, sourceTbl.IsAbstract);
      _pnpDatabase.Tables.Add(newTable);

      // Set table attributes
      foreach (string attrname in sourceTbl.GetTableAttributeNamesLocal())
      {
        if (!string.IsNullOrEmpty(attrname))
        {
          newTable.SetTableAttribute(attrname, sourceTbl.GetTableAttributeValue(attrname), sourceTbl.GetTableAttributeType(attrname));
        }
      }

      // .. set columns
      foreach (PnPColumn srcColumn in sourceTbl.Columns)
      {
        PnPColumn cln = (PnPColumn)srcColumn.Clone();
        newTable.Columns.Add(cln);
        newTable.SetColumnAttribute(cln.Name, "ISNEWCREATION", bool.TrueString);
        foreach (string attrname in sourceTbl.GetColumnAttributeNamesLocal(srcColumn.Name))
        {
          if (!string.IsNullOrEmpty(attrname))
          {
            newTable.SetColumnAttribute(cln.Name, attrname, sourceTbl.GetColumnAttribute(srcColumn.Name, attrname));
          }
        }
      }

      // Only user tables derived from PnPBase get the special columns; names starting with "PnP",
      // in any case, are left alone.
      if (newTable.IsKindOf("PnPBase") && !newTable.Name.StartsWith("PnP", StringComparison.InvariantCultureIgnoreCase))
      {
        UpdateTableBaseColumns(_pnpDatabase, newTable);
      }
      return newTable;
    }

    /// <summary>
    /// Walks the derived tables of PnPBase and adds missing special columns to each. A name check
    /// such as "pnpDrawings" also counts as a system table and is skipped. Errors are logged and
    /// rethrown.
    /// </summary>
    public static void CheckTableBaseColumns(PnPDatabase pnpDatabase)
    {
      try
      {
        // Update columns of PnPBase derived tables
        PnPTable baseTable = pnpDatabase.Tables["PnPBase"];
        foreach (string tablename in baseTable.DerivedTables)
        {
          if (tablename.StartsWith("PnP", StringComparison.InvariantCultureIgnoreCase))
          {
            // Skip all PnP system tables
            continue;
          }

          PnPTable tbl = pnpDatabase.Tables[tablename];

          UpdateTableBaseColumns(pnpDatabase, tbl);
        }
      }
      catch (Exception ex)
      {
        Log.Error("CheckTableBaseColumns (UpdateExistingTables): " + ex.Message, ex);
        throw;
      }
    }

    /// <summary>
    /// Adds missing special columns to the table.
    /// If adding a column fails, the derived tables are updated as well.
    /// </summary>
    /// <returns>True if update is done.</returns>
    private static bool UpdateTableBaseColumns(PnPDatabase pnpDatabase, PnPTable sourceTbl)
    {
      bool hasChanges = false;
      bool hasFailed = false;

      PnPColumns allColumns = sourceTbl.AllColumns;

      foreach (string colName in _specialColumns)
      {
        if (!allColumns.Contains(colName))
        {
          try
          {
            AcPlant.CreateSpecialColumn(sourceTbl, colName);
            hasChanges = true;
          }
          catch (Exception)
          {
            hasFailed = true;
          }
        }
      }

      if (hasFailed)
      {
        // Recursively update derived tables
        foreach (string tablename in sourceTbl.DerivedTables)
        {
          PnPTable derivedTable = pnpDatabase.Tables[tablename];
          UpdateTableBaseColumns(pnpDatabase, derivedTable);
        }
      }
      return hasChanges;
    }

    /// <summary>
    /// Clones a main-project column onto a table in this database, marks it ISNEWCREATION, then
    /// copies the column's local attributes, which may overwrite that mark.
    /// </summary>
    private static void AddNewAcpColumn(PnPTable acpTbl, PnPTable prjTbl, PnPColumn prjColumn)
    {
      PnPColumn cln = (PnPColumn)prjColumn.Clone();
      acpTbl.Columns.Add(cln);
      acpTbl.SetColumnAttribute(cln.Name, "ISNEWCREATION", bool.TrueString);
      foreach (string attrname in prjTbl.GetColumnAttributeNamesLocal(prjColumn.Name))
      {
        if (!string.IsNullOrEmpty(attrname))
        {
          acpTbl.SetColumnAttribute(cln.Name, attrname, prjTbl.GetColumnAttribute(prjColumn.Name, attrname));
        }
      }
    }

    /// <summary>
    /// Determines if acp database has objects of specified type.
    /// </summary>
    internal bool HasObjectsOfType(string className)
    {
      // All three must hold: the schema knows the class, the engine has the physical table, and it
      // has rows. The short-circuit order avoids the table indexer for unknown classes.
      bool hasObject = _pnpDatabase.Tables.Contains(className) &&
                       _pnpDatabase.DBEngine.TableExists(className) &&
                       _pnpDatabase.Tables[className].HasRows;
      return hasObject;
    }

    /// <summary>
    /// Gets last change of ACP database.
    /// </summary>
    /// <returns>Last database file change.</returns>
    internal DateTime GetLastChangeTime()
    {
      // Returns the file write time of the database, or MinValue if it cannot be read. When the
      // file is newer than the last refresh, RefreshCachedData runs and stamps the current time,
      // so later calls do not refresh again until the file is written again. Both sides of the
      // comparison are UTC.
      DateTime lastChange = DateTime.MinValue;

      try
      {
        FileInfo finfo = new FileInfo(_pnpDatabase.Name);
        lastChange = finfo.LastWriteTimeUtc;
      }
      catch (Exception)
      {
        // Ignore exceptions
      }

      if (lastChange > _lastChangeDateTime)
      {
        RefreshCachedData();
      }

      return lastChange;
    }

    /// <summary>
    /// Close database if object was not disposed directly.
    /// </summary>
    public void Dispose()
    {
      // After the first successful run the field is null, so repeated calls do nothing. Exceptions
      // are logged and swallowed.
      try
      {
        if (_pnpDatabase != null)
        {
          bool hasChanges = HasChanges;
          _pnpDatabase.Close();
          _pnpDatabase.Dispose();
          _pnpDatabase = null;
        }
      }
      catch (Exception ex)
      {
        Log.Error($"[Dispose] - caught away exception", ex);
      }
    }

    #region Implementation of IAcPlantDatabase

    /// <summary>
    /// The whole database is committed, so per-drawing tracking is dropped entirely.
    /// </summary>
    public void AcceptChanges()
    {
      _pnpDatabase.AcceptChanges();
      _dwgChangesObjects.Clear();
    }

    public void RejectChanges()
    {
      _pnpDatabase.RejectChanges();
      _dwgChangesObjects.Clear();
    }

    /// <summary>
    /// Commits only the rows recorded for this drawing and forgets them. An unknown guid does
    /// nothing. Rows stored with an empty guid are kept under "Project".
    /// </summary>
    public void AcceptChanges(string dwgGuid)
    {
      if (_dwgChangesObjects.TryGetValue(dwgGuid, out List<int> changedRowIds))
      {
        PnPRowIdArray rowIds = new PnPRowIdArray();
        foreach (int rid in changedRowIds)
        {
          rowIds.AddLast(rid);
        }
        _pnpDatabase.AcceptChanges(rowIds);
        _dwgChangesObjects.Remove(dwgGuid);
      }
    }

    /// <summary>
    /// Undoes only the rows recorded for this drawing and forgets them. Other drawings' pending
    /// rows are untouched.
    /// </summary>
    public void RejectChanges(string dwgGuid)
    {
      if (_dwgChangesObjects.TryGetValue(dwgGuid, out List<int> changedRowIds))
      {
        PnPRowIdArray rowIds = new PnPRowIdArray();
        foreach (int rid in changedRowIds)
        {
          rowIds.AddLast(rid);
        }
        _pnpDatabase.RejectChanges(rowIds);
        _dwgChangesObjects.Remove(dwgGuid);
      }
    }

    /// <summary>
    /// Merges row ids into a drawing's entry without duplicates; for example, [5,7] plus [7,9]
    /// gives [5,7,9]. The first list for a key is stored as given, not copied, so later merges
    /// append to that list object.
    /// </summary>
    private void StoreChangedRowIds(string dwgGuid, List<int> changedRowIds)
    {
      string dwgGuidKey = dwgGuid;
      if (string.IsNullOrEmpty(dwgGuidKey))
      {
        dwgGuidKey = "Project";
      }

      if (_dwgChangesObjects.TryGetValue(dwgGuidKey, out List<int> changedRowIdsDwg))
      {
        foreach (int rid in changedRowIds)
        {
          if (!changedRowIdsDwg.Contains(rid))
          {
            changedRowIdsDwg.Add(rid);
          }
        }
      }
      else
      {
        _dwgChangesObjects.Add(dwgGuidKey, changedRowIds);
      }
    }

    /// <summary>
    /// Returns null when the class is unknown or the column does not list the attribute name.
    /// </summary>
    private static string GetClassPropertyAttributeValue(PnPDatabase db, string className, string propertyName, string attributeName)
    {
      if (!db.Tables.Contains(className))
      {
        return null;
      }

      PnPTable tbl = db.Tables[className];
      if (tbl.GetColumnAttributeNames(propertyName).Contains(attributeName))
      {
        return tbl.GetColumnAttribute(propertyName, attributeName);
      }
      return null;
    }

    /// <summary>
    /// Adds the row id of every row in the table when the table exists; a missing table adds
    /// nothing.
    /// </summary>
    private static void AppendTableRowIds(string tabname, PnPDatabase db, PnPRowIdArray rids)
    {
      if (db.Tables.Contains(tabname))
      {
        foreach (PnPRow row in db.Tables[tabname].Select())
        {
          rids.AddLast(row.RowId);
        }
      }
    }

    /// <summary>
    /// Determines if NPO has specific property.
    /// </summary>
    /// <param name="plantObjId">NPO object id.</param>
    /// <returns>True if NPO has the property.</returns>
    internal bool HasProperty(PlantObjectId plantObjId, string propertyName)
    {
      // Accepts only objects that are not placed. It maps the row id to its table and returns
      // false when there is no table name or the class is unknown.
      if (!plantObjId.IsNotPlaced)
      {
        throw new ArgumentException("Argument not valid - expecting a NPO object");
      }

      string tableName = _pnpDatabase.GetRowTableName((int)plantObjId.RowId);
      return !string.IsNullOrEmpty(tableName) &&
             _pnpDatabase.Tables.Contains(tableName) &&
             _pnpDatabase.Tables[tableName].AllColumns.Contains(propertyName);
    }

    /// <summary>
    /// Cleanup drawing ids of acp database.
    /// </summary>
    public void SyncDrawing(string dwgGuid)
    {
      // Compares the drawing's row in both databases. Missing in both: nothing happens. Only in
      // main: the drawing is imported. Only here: the row is deleted. In both: the writable,
      // non-system columns that main also has are copied, and the row is recorded under dwgGuid
      // for a later per-drawing accept or reject.
      PnPTable tblDwg = _pnpDatabase.Tables["PnPDrawings"];
      PnPTable tblDwgMain = _mainDb.PnPDatabase.Tables["PnPDrawings"];
      PnPRow acpTblDrawing = DatabaseUtils.GetDrawingRow(tblDwg, dwgGuid);
      PnPRow mainDrawingRow = DatabaseUtils.GetDrawingRow(tblDwgMain, dwgGuid);
      if (mainDrawingRow == null && acpTblDrawing == null)
      {
        return;
      }

      if (mainDrawingRow != null && acpTblDrawing == null)
      {
        this.ImportDrawing(dwgGuid);
        return;
      }

      if (mainDrawingRow == null && acpTblDrawing != null)
      {
        DeleteRow(acpTblDrawing, true);
        return;
      }

      foreach (PnPColumn column in acpTblDrawing.Table.Columns)
      {
        if (!column.IsReadOnly && !column.IsAutogenerated && !column.IsSystem &&
            tblDwgMain.AllColumns.Contains(column.Name))
        {
          acpTblDrawing[column] = mainDrawingRow[column.Name];
        }
      }
      List<int> changedRowIds = new List<int> { acpTblDrawing.RowId };
      StoreChangedRowIds(dwgGuid, changedRowIds);
    }

    /// <summary>
    /// Refreshes the relations manager, drops the tag registry, clears the relationship cache only
    /// while caching is on, and stamps the time. If the refresh throws, the error is logged and
    /// rethrown, and the timestamp is not updated.
    /// </summary>
    public void RefreshCachedData()
    {
      try
      {
        _relationsMng.Refresh();
        _objectsTagRegistry = null;
        if (_useCacheForRelationships)
        {
          if (_relationshipsCache != null)
          {
            _relationshipsCache.Clear();
            _allRelationshipsLoaded = false;
          }
        }
        _lastChangeDateTime = DateTime.UtcNow;
      }
      catch (Exception ex)
      {
        Log.Error(ex.Message, ex);
        throw;
      }
    }

    /// <summary>
    /// A drawing id of -1 means the relations manager has no row for the guid.
    /// </summary>
    public bool IsDrawingImported(string dwgGuid)
    {
      return _relationsMng.GetDrawingId(dwgGuid) != -1;
    }

    /// <summary>
    /// Sets drawing extension status to imported in database.
    /// </summary>
    /// <returns>Drawing id.</returns>
    private int ImportDrawing(string dwgGuid)
    {
      // Runs in transaction mode and always restores normal mode in finally. The relations manager
      // is refreshed first so a drawing added elsewhere is found and its id returned. Otherwise a
      // new row is filled from the main row's writable, non-system columns, and only that row is
      // committed.
      try
      {
        Log.Debug($"[ImportDrawing] - import drawing: {dwgGuid}");

        _pnpDatabase.Mode = PnPDatabaseMode.PnPTransaction;

        int mainRowId = _mainDb.RelationsManager.GetDrawingId(dwgGuid);
        PnPRow mainRow = _mainDb.PnPDatabase.GetRow(mainRowId);

        _relationsMng.Refresh();

        int acpRowId = _relationsMng.GetDrawingId(dwgGuid);

        if (acpRowId != -1)
        {
          return acpRowId;
        }

        PnPTable acpDrawings = _pnpDatabase.Tables["PnPDrawings"];
        PnPRow acpRow = acpDrawings.NewRow();

        foreach (PnPColumn column in mainRow.Table.Columns)
        {
          if (!column.IsReadOnly && !column.IsAutogenerated && !column.IsSystem)
          {
            acpRow[column.Name] = mainRow[column];
          }
        }

        acpDrawings.Rows.Add(acpRow);

        PnPRowIdArray changedRowId = new PnPRowIdArray();
        changedRowId.AddLast(acpRow.RowId);
        _pnpDatabase.AcceptChanges(changedRowId);
        return acpRow.RowId;
      }
      finally
      {
        _pnpDatabase.Mode = PnPDatabaseMode.PnPNormal;
      }
    }

    /// <summary>
    /// Checked once per instance from the project folder path; the result is then cached.
    /// </summary>
    public bool IsCloudProject
    {
      get
      {
        if (!_isCloudProjectChecked)
        {
          _isCloudProject = Utils.IsCollaborationProject(Project.PlantProject_.ProjectFolderPath);
          _isCloudProjectChecked = true;
        }
        return _isCloudProject;
      }
    }
    private bool _isCloudProjectChecked = false;
    public bool _isCloudProject = false;

    /// <summary>
    /// <inheritdoc/>
    /// </summary>
    public bool HasClassDefined(string className)
    {
      return _pnpDatabase.Tables.Contains(className);
    }

    public bool HasClassPropertyDefined(string className, string propertyName)
    {
      return _pnpDatabase.Tables.Contains(className) && _pnpDatabase.Tables[className].AllColumns.Contains(propertyName);
    }

    /// <summary>
    /// Only a PlantDatabase is accepted; any other type throws. Its NPOxUtils is adopted before its
    /// PnP database is attached under partName.
    /// </summary>
    public void AttachDatabase(string partName, IDatabase db)
    {
      PlantDatabase plantDatabase = db as PlantDatabase;
      if (plantDatabase == null)
      {
        throw new ArgumentException();
      }
      NPOxUtils = db.NPOxUtils;
      _pnpDatabase.AttachDatabase(partName, plantDatabase.PnPDatabase);
    }

    public INPOUtils NPOxUtils { get; set; }

    /// <summary>
    /// Single-object overload. It forwards to AddNPOInternal with the final flag set to true.
    /// </summary>
    public PlantObjectId AddNPO(IClassDefinition clsDef, IClassDefinition bodyClsDef, IClassDefinition actClsDef, string dwgGuid, bool addGraphicalObject, User user)
    {
      return AddNPOInternal(clsDef, bodyClsDef, actClsDef, dwgGuid, addGraphicalObject, user, true);
    }

    public List<PlantObjectId> AddNPO(IClassDefinition clsDef, IClassDefinition bodyClsDef, IClassDefinition actClsDef, string dwgGuid, bool addGraphicalObject, User user, decimal count)
    {
      List<PlantObjectId> npoList = new List<PlantObjectId>();

      // The count is a decimal compared with an int counter, so a fractional count rounds up: 2.5
      // runs for i = 0, 1 and 2 and creates three objects. Zero or a negative count returns an
      // empty list.
      for (int i = 0; i < count; i++)
      {
        PlantObjectId npo = AddNPOInternal(clsDef, bodyClsDef, actClsDef, dwgGuid, addGraphicalObject, user, true);

        npoList.Add(npo);
      }
      return npoList;
    }

    #endregion Implementation of IAcPlantDatabase
  }
}
