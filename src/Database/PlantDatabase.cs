/*
 * Wraps a Plant PnPDatabase and answers questions about class schema, properties, tags, picklists,
 * relationships and drawings for plant objects. The database is either opened from a dcf or
 * database link file by Initialize, or handed in by the caller. Ids that are placed are read from
 * that project database. Ids that are not placed go to an optional ACPDatabase, which sits on the
 * same PnPDatabase and takes in an older standalone ACP file once through MigrateACPDatabase.
 * Class definitions, acquisition rules, tag-enlisted columns, picklists, relationships and the tag
 * format manager are cached lazily in instance fields. RefreshClassHierarchy and RefreshCachedData
 * clear them, and they are called from the schema-change event and from GetLastWriteTime when the
 * file is newer than the last sync. Every constructor sets the static Instance and subscribes to
 * schema changes; Dispose unsubscribes and disposes the PnPDatabase only when this object opened
 * it.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.Linq;
using System.Collections.Specialized;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

using log4net;

using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.DbEngine;
using Autodesk.ProcessPower.PartsRepository;
using Autodesk.ProcessPower.ProjectManager;

using FenroNor.AcPlant.ACP;
using FenroNor.AcPlant.Extensions;

using FenroNor.AcPlant.Project;
using FenroNor.AcPlantCommon;
using FenroNor.AcPlantCommon.ACP;
using FenroNor.AcPlantCommon.StyleDefinition;
using FenroNor.AcPlantCommon.SymbolImage;
using FenroNor.AcPlantCommon.Tag;
using FenroNor.AcPlantDwg.Plant;
using FenroNor.PlantToolsAllModule;
using FenroNor.PlantToolsCommon;
using FenroNor.PlantToolLogger;
using FenroNor.UI;

namespace FenroNor.AcPlant.Database
{
    public class PlantDatabase
        : IDatabase, IDisposable, IObjectDataAccessor
    {
        /// <summary>
        /// Prepared PnPID-by-PET_GUID select commands keyed by table name, so
        /// GetObjectIdByLegacyGuid builds each parent table's query once and then only re-prepares
        /// it and rebinds the parameter.
        /// </summary>
        private readonly Dictionary<string, PnPDbSelectCommand> _rowIdSelectCommands = new Dictionary<string, PnPDbSelectCommand>();
        /// <summary>
        /// Single select command on PnPBase that returns PnPID for a PnPGuid; created on the first
        /// GetObjectId call and reused for every later lookup.
        /// </summary>
        private PnPDbSelectCommand _rowIdSelectCommand;
        private PnPDatabase _pnpDatabase;
        /// <summary>
        /// UTC time of the last cache refresh; GetLastWriteTime compares the file's UTC write time
        /// against it to decide whether RefreshCachedData must run.
        /// </summary>
        private DateTime _lastDbSyncTime = DateTime.UtcNow;
        /// <summary>
        /// Wrappers attached under part names by AttachDatabase; attaching the same part name again
        /// replaces the earlier entry.
        /// </summary>
        private readonly Dictionary<string, PlantDatabase> _attachedDb = new Dictionary<string, PlantDatabase>();
        /// <summary>
        /// True when the PnPDatabase came from the caller. Initialize sets it to false once it has
        /// opened its own database, and Dispose disposes the PnPDatabase only in that case.
        /// </summary>
        bool _isPnPDatabaseInstanceShared = true;
        IClassDefinition _baseClassDefinition;
        /// <summary>
        /// Passed to the relations manager when RelationsManager builds it; only the constructor
        /// that takes useCache can set it to false.
        /// </summary>
        readonly bool _useCache = true;
        /// <summary>
        /// Memo for IsAcquisitionProperty keyed "class#property". A null value records that no rule
        /// matched, so a repeated query skips the scan over all rules.
        /// </summary>
        readonly Dictionary<string, IAcquisitionRule> _propertyToAcqRuleDict = new Dictionary<string, IAcquisitionRule>();
        /// <summary>
        /// Class definitions by name as found under the root class. A stored null is not treated as
        /// a hit, so GetClassDefinition searches again for such names.
        /// </summary>
        readonly Dictionary<string, IClassDefinition> _classesDictionary = new Dictionary<string, IClassDefinition>();
        DrawingsClassDefinition _drawingsDefinition;
        /// <summary>
        /// Table name to enlisted column name, read from PnPTagEnlistedColumns on first use;
        /// IsClassTagColumnEnlisted also adds queried class names that resolved through a base
        /// table.
        /// </summary>
        Dictionary<string, string> _tagEnlistedColumnsDict;
        /// <summary>
        /// Picklist items by picklist name, created on the first picklist lookup; an entry may be
        /// null when the picklist has no values.
        /// </summary>
        Dictionary<string, PicklistItemCollection> _pickListDict;
        RelationsManager _relationsManager;
        ACPDatabase _acpDb;
        private readonly bool _loadACPDatabase = true;
        /// <summary>
        /// Set by Initialize when the opened database has no name or its name differs from the file
        /// path that was opened.
        /// </summary>
        bool _isServerDb;
        private PIDStyleDefinitions _pidStyleDefinitions;
        private PIDSymbolImages _pidSymbolImages;
        private static ILog Log => PlantToolLogger.LogHelper.Log();
        private TagFormatsManager _tagFormatsMng;
        private readonly string _projectName;
        private readonly string _projectPath;
        /// <summary>
        /// Tag to object id map, built once by GetPlacedObjectsRegistryTags and rebuilt after
        /// RefreshCachedData sets it back to null.
        /// </summary>
        private Dictionary<string, PlantObjectId> _placedObjectsTagRegistry;
        /// <summary>
        /// Result of the one-time tag format initialization; nothing in this class resets it, so
        /// tag formats are not reloaded by RefreshCachedData.
        /// </summary>
        private TagEditingStatus _tagEditingStatus;
        /// <summary>
        /// The next three dictionaries are used only as sets of class names; every value is null.
        /// Each is filled once and is never cleared by the refresh methods.
        /// </summary>
        private Dictionary<string, string> _nozzleClasses;
        private Dictionary<string, string> _lineSegmentClasses;
        private Dictionary<string, string> _lineGroupClasses;
        private ExternalLinksManager _externalLinksMng;
        /// <summary>
        /// When true, GetRelationshipsInternal keeps each row's raw relationships in
        /// _relationshipsCache until the cache is cleared by a refresh or by turning this option
        /// off.
        /// </summary>
        private bool _useCacheForRelationships;
        private Dictionary<int, PnPRelationship[]> _relationshipsCache;
        private PartsRepository _partsRep;
        private readonly string _databaseFileName;
        private readonly string _user;
        private readonly string _password;
        /// <summary>
        /// Shared by all instances in the process. Null means the live tag format source has not
        /// been tried yet. True means a live read succeeded. False means the live API failed to
        /// load, which turns the live path off for every instance.
        /// </summary>
        private static bool? _liveSourceAvailable;
        /// <summary>
        /// Path of the lock file while a migration is running; Dispose deletes the file if it is
        /// still there, for example after a migration threw.
        /// </summary>
        private string _migrationLock;
        /// <summary>
        /// Tables searched in order for a legacy PET_GUID, per part type. A part type missing here
        /// makes the dictionary indexer in GetObjectIdByLegacyGuid throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<ProjectPartType, string[]> _parentTables = new Dictionary<ProjectPartType, string[]>
        {
            {
                ProjectPartType.PnId,
                new[] { "EngineeringItems", "NonEngineeringItems", "PipeLineGroup", "SignalLineGroup" }
            },
            { ProjectPartType.P3d, new[] { "EngineeringItems", "P3dLineGroup", "SteelStructure" } }
        };
        /// <summary>
        /// Process-wide reference to the PnPDatabase that holds the PnId ACP data. LoadACPDatabase
        /// sets it, and the ACPProcessPower getter rebuilds it when it is null or disposed.
        /// </summary>
        private static PnPDatabase _acpProcessPowerDb = null;

        /// <summary>
        /// Opens the database from a file without loading an ACP database and with no project
        /// rules. IsAcquisitionProperty, and so GetAcquisitionMode, will throw on an instance built
        /// this way.
        /// </summary>
        public PlantDatabase(string databaseFileName, IProjectLocalizationManager strTableMng, string projectName, string projectPartName, 
            string projectPath, string user, string password)
            : this(databaseFileName, strTableMng, projectName, 
                   projectPartName, projectPath, false, null, user, password)
        {
        }

        /// <summary>
        /// Main file-based constructor. It stores the arguments and then calls Initialize, which
        /// opens the database and optionally the ACP database. If opening fails, the
        /// AcPlantException propagates before the schema-change subscription is made.
        /// </summary>
        public PlantDatabase(string databaseFileName, IProjectLocalizationManager strTableMng, string projectName, string projectPartName, 
            string projectPath, bool loadACPDatabase, ProjectPartRules rules, string user, string password)
        {
            // Instance is assigned before Initialize runs, so it refers to this object even if
            // Initialize then throws.
            Instance = this;

            // The table/columns names are defined in English. We pass an ProjectLocalizationManager 
            // parameter to the PlantDatabase instance in order to get localized property/class names
            // (or to get their raw name if those values are missing in the multiple string tables) 
            ProjectLocalizationManager = strTableMng;
            // The part type decides the ACP file names, where tag formats are read from, the
            // legacy GUID parent tables and IsPiping.
            PartType = PlantUtils.GetPartTypeFromName(projectPartName);
            _projectName = projectName;
            _projectPath = projectPath;
            ProjectRules = rules;
            _databaseFileName = databaseFileName;
            _user = user;
            _password = password;
            _loadACPDatabase = loadACPDatabase;
            // Initialize reads _databaseFileName, _user, _password, _loadACPDatabase and
            // _projectPath, so all of them must be assigned before this call.
            Initialize();
            AllModuleSettings.DatabaseSchemaChanged += OnDatabaseSchemaChanged;
        }

        /// <summary>
        /// Wraps a caller-owned PnPDatabase and builds its own string tables manager from the
        /// standard type. The project path is the directory of the database file. No ACP database
        /// and no rules are set up.
        /// </summary>
        public PlantDatabase(PnPDatabase pnpDatabase, StandardType stdType, string mainStringTablesPath, string projectPartName)
        {
            Instance = this;
            // The database stays shared, so Dispose leaves it open for its owner.
            _isPnPDatabaseInstanceShared = true;
            _pnpDatabase = pnpDatabase;
            PartType = PlantUtils.GetPartTypeFromName(projectPartName);
            InitializeStringTablesManager(stdType, mainStringTablesPath);
            _projectPath = Path.GetDirectoryName(pnpDatabase.Name);
            AllModuleSettings.DatabaseSchemaChanged += OnDatabaseSchemaChanged;
        }

        /// <summary>
        /// Like the previous wrapper, but with an explicit project path and optional ACP loading.
        /// An ACP load failure is logged, and construction still succeeds.
        /// </summary>
        public PlantDatabase(PnPDatabase pnpDatabase, StandardType stdType, string mainStringTablesPath, 
            string projectPartName, string projectPath, bool loadACPDatabase = false)
        {
            Instance = this;
            _isPnPDatabaseInstanceShared = true;
            _pnpDatabase = pnpDatabase;
            PartType = PlantUtils.GetPartTypeFromName(projectPartName);
            InitializeStringTablesManager(stdType, mainStringTablesPath);
            _projectPath = projectPath;

            if (loadACPDatabase)
            {
                try
                {
                    LoadACPDatabase(projectPath);
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message, ex);
                }
            }
            AllModuleSettings.DatabaseSchemaChanged += OnDatabaseSchemaChanged;
        }

        /// <summary>
        /// Wraps a caller-owned PnPDatabase and uses the caller's localization manager; the project
        /// path is the database file's directory, and no ACP database is loaded.
        /// </summary>
        public PlantDatabase(PnPDatabase pnpDatabase, IProjectLocalizationManager strTableMng, string projectPartName)
        {
            Instance = this;
            _isPnPDatabaseInstanceShared = true;
            _pnpDatabase = pnpDatabase;
            PartType = PlantUtils.GetPartTypeFromName(projectPartName);
            
            // The table/columns names are defined in English. We pass an ProjectLocalizationManager 
            // parameter to the PlantDatabase instance in order to get localized property/class names
            // (or to get their raw name if those values are missing in the multiple string tables) 
            ProjectLocalizationManager = strTableMng;
            _projectPath = Path.GetDirectoryName(pnpDatabase.Name);
            AllModuleSettings.DatabaseSchemaChanged += OnDatabaseSchemaChanged;
        }

        /// <summary>
        /// Same as the previous wrapper with an explicit project path and optional ACP loading.
        /// Here an ACP load failure is discarded without being logged.
        /// </summary>
        public PlantDatabase(PnPDatabase pnpDatabase, IProjectLocalizationManager strTableMng, string projectPartName, 
            string projectPath, bool loadACPDatabase)
        {
            Instance = this;
            _isPnPDatabaseInstanceShared = true;
            _pnpDatabase = pnpDatabase;
            PartType = PlantUtils.GetPartTypeFromName(projectPartName);

            // The table/columns names are defined in English. We pass an ProjectLocalizationManager 
            // parameter to the PlantDatabase instance in order to get localized property/class names
            // (or to get their raw name if those values are missing in the multiple string tables) 
            ProjectLocalizationManager = strTableMng;
            _projectPath = projectPath;

            if (loadACPDatabase)
            {
                try
                {
                    LoadACPDatabase(projectPath);
                }
                catch (Exception)
                {
                }
            }
            AllModuleSettings.DatabaseSchemaChanged += OnDatabaseSchemaChanged;
        }

        /// <summary>
        /// Wrapper that also takes project rules, which IsAcquisitionProperty needs, and the cache
        /// flag handed to the relations manager.
        /// </summary>
        public PlantDatabase(PnPDatabase pnpDatabase, IProjectLocalizationManager strTableMng, string projectPartName, 
            string projectPath, bool loadACPDatabase, ProjectPartRules rules, bool useCache)
        {
            Instance = this;
            _isPnPDatabaseInstanceShared = true;
            _pnpDatabase = pnpDatabase;
            PartType = PlantUtils.GetPartTypeFromName(projectPartName);

            // The table/columns names are defined in English. We pass an ProjectLocalizationManager 
            // parameter to the PlantDatabase instance in order to get localized property/class names
            // (or to get their raw name if those values are missing in the multiple string tables) 
            ProjectLocalizationManager = strTableMng;
            _projectPath = projectPath;
            ProjectRules = rules;
            // This is the only PnPDatabase-wrapping constructor that sets _useCache; the others
            // keep the field initializer's true.
            _useCache = useCache;

            if (loadACPDatabase)
            {
                try
                {
                    LoadACPDatabase(projectPath);
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message, ex);
                }
            }
            AllModuleSettings.DatabaseSchemaChanged += OnDatabaseSchemaChanged;
        }

        /// <summary>
        /// Every constructor overwrites this with the newest object. The ACPProcessPower getter
        /// saves and restores it around the temporary instance it builds.
        /// </summary>
        public static PlantDatabase Instance { get; set; }

        /// <summary>
        /// Fired through AllModuleSettings when the schema changes. It drops the class hierarchy
        /// caches, so the next GetClassDefinition rebuilds definitions from the current tables.
        /// </summary>
        public void OnDatabaseSchemaChanged(object sender, SchemaChangedEventArgs e)
        {
            RefreshClassHierarchy();
        }

        /// <summary>
        /// Opens _databaseFileName, first as a database link file and, if that fails, as a dcf
        /// file, copying the configured user and password into the link. Every failure comes out as
        /// an AcPlantException: errors this method raises itself pass through unchanged, PnP error
        /// codes are mapped to ErrorType values, and anything else becomes DatabaseOpenFailed. The
        /// working directory is restored in finally. ACP loading runs only after a successful open,
        /// and its errors are discarded.
        /// </summary>
        public void Initialize()
        {
            string dir = null;

            try
            {
                // AcPlantCommon.dll has a dependency on PPTransactions.dll that is located in the ProcessPower installation
                // HACK! Temporarily switch to ProcessPower dir so the dependency can be resolved without additional PATH entries
                dir = Directory.GetCurrentDirectory();
                // The current directory is switched to the folder of the assembly that defines
                // PnPDatabase for the whole open; the finally block switches it back.
                Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetAssembly(typeof(PnPDatabase)).Location));

                // A missing file throws FileNotFoundException here, which the general catch below
                // turns into a DatabaseOpenFailed AcPlantException with the exception message
                // appended.
                if (!File.Exists(_databaseFileName))
                {
                    throw new FileNotFoundException(string.Format(
                            FenroNor.PlantToolResources.Resources.PlantToolsResources.FileNotFound, _databaseFileName), _databaseFileName);
                }

                // File extension of dbl and dcf is actually no criterion for a dbl or dcf file.
                // It might be possible that users might rename it so that we should first unsuccessfully
                // try to open the file as a dlc file and if that doesn't work as a dcf file.
                PnPDatabaseLink databaseLinkDefinition = null;
                // The same file is first tried as link XML. A parse failure is only debug-logged
                // and leaves databaseLinkDefinition null, which selects the dcf path.
                try
                {
                    databaseLinkDefinition = PnPDatabaseLink.FromXmlFile(_databaseFileName);
                }
                catch (Exception ex)
                {
                    Log.Debug($"[Initialize] - <{_databaseFileName}> is no database link file: {ex.Message}");
                }

                if (databaseLinkDefinition is not null)
                {
                    // This is a dbl file => set the user id/pwd from the configuration.

                    if (!(string.IsNullOrEmpty(_user)))
                    {
                        if (databaseLinkDefinition.Contains("User ID"))
                        {
                            databaseLinkDefinition["User ID"].Value = _user;
                        }
                        else
                        {
                            databaseLinkDefinition.Add("User ID", _user);
                        }
                    }

                    // The password follows the same rule with the "Password" key; an empty
                    // configured password keeps the link's own value.
                    if (!(string.IsNullOrEmpty(_password)))
                    {
                        if (databaseLinkDefinition.Contains("Password"))
                        {
                            databaseLinkDefinition["Password"].Value = _password;
                        }
                        else 
                        {
                            databaseLinkDefinition.Add("Password", _password);
                        }
                    }

                    _pnpDatabase = PnPDatabase.Open(databaseLinkDefinition);
                }
                else
                {
                    // This is a dcf file.
                    _pnpDatabase = PnPDatabase.Open(_databaseFileName);
                }

                // A null result becomes an AcPlantException, which the first catch rethrows
                // unchanged instead of wrapping it again.
                if (_pnpDatabase is null)
                {
                    string message = string.Format(FenroNor.PlantToolResources.Resources.PlantToolsResources.FailedToOpenDatabase,
                                                   _databaseFileName);
                    throw new AcPlantException(ErrorType.DatabaseOpenFailed, message);
                }

                // Set the PnPDatabase mode to normal so if the database is open 
                // in exclusive mode by Process Power App we don;t get any warnings.

                _pnpDatabase.Mode = PnPDatabaseMode.Normal;
                // Only from this point on does Dispose treat the PnPDatabase as owned by this
                // object.
                _isPnPDatabaseInstanceShared = false;

                // A database without a name is treated as a server database. Otherwise, a name
                // that is not the path that was opened counts as server as well.
                if (string.IsNullOrEmpty(_pnpDatabase.Name))
                {
                    _isServerDb = true;
                }
                else
                {
                    _isServerDb = !PathHelper.AreFilePathsEqual(_pnpDatabase.Name, _databaseFileName);
                }
            }
            catch (AcPlantException)
            {
                // Rethrown as is, so AcPlantExceptions raised inside the try are not rewrapped by
                // the general Exception handler below.
                throw;
            }
            catch (PnPException ex)
            {
                // The PnP completion status chooses the ErrorType and message: exclusive use, open
                // failure, missing database, or a general error that shows the code.
                Log.Error("[Constructor] - PnPException caught", ex);

                string message;
                switch (ex.ErrorCode)
                {
                    case PnPCompletionStatus.DatabaseOpenExclusive:
                    {
                        message = string.Format(FenroNor.PlantToolResources.Resources.PlantToolsResources.DatabaseAlreadyOpenedInExclusiveMode, 
                                                _databaseFileName);
                        throw new AcPlantException(ErrorType.DatabaseExclusiveAlreadyInUse, message, ex);
                    }
                    case PnPCompletionStatus.DatabaseOpenFailure:
                    {
                        message = string.Format(FenroNor.PlantToolResources.Resources.PlantToolsResources.FailedToOpenDatabase, 
                                                _databaseFileName);
                        // For an open failure, the inner exception's message is appended on a new
                        // line when there is one.
                        if ((ex.InnerException is not null) && (!string.IsNullOrEmpty(ex.InnerException.Message)))
                        {
                            message += $"\n{ex.InnerException.Message}";
                        }

                        throw new AcPlantException(ErrorType.DatabaseOpenFailed, message, ex);
                    }
                    case PnPCompletionStatus.DatabaseDoesNotExist:
                    {
                        message = string.Format(FenroNor.PlantToolResources.Resources.PlantToolsResources.DatabaseDoesNotExist, _databaseFileName);
                        throw new AcPlantException(ErrorType.DatabaseDoesNotExist, message, ex);
                    }
                    default:
                    {
                        message = string.Format(FenroNor.PlantToolResources.Resources.PlantToolsResources.AcadException, ex.ErrorCode);
                        throw new AcPlantException(ErrorType.GeneralError, message, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other exception gives a DatabaseOpenFailed message built as the formatted
                // text, then the exception's message, then the inner message, each on its own line
                // when not empty.
                Log.Error("[Constructor] - Exception caught", ex);

                var message = string.Format(FenroNor.PlantToolResources.Resources.PlantToolsResources.FailedToOpenDatabase, _databaseFileName);
                if (string.IsNullOrEmpty(ex.Message) == false)
                {
                    message += $"\n{ex.Message}";
                }

                if ((ex.InnerException is not null) && (!string.IsNullOrEmpty(ex.InnerException.Message)))
                {
                    message += $"\n{ex.InnerException.Message}";
                }

                throw new AcPlantException(ErrorType.DatabaseOpenFailed, message, ex);
            }
            finally
            {
                // dir is empty only when reading the current directory itself failed, and then
                // there is nothing to restore.
                if (!string.IsNullOrEmpty(dir))
                {
                    // Try to restore the working directory (but don't worry if this fails)
                    try
                    {

                        Directory.SetCurrentDirectory(dir);
                    }
                    catch { }
                }
            }

            // ACP loading runs after the open succeeds and outside the try above; an exception
            // from it is discarded, and _acpDb may or may not be set afterwards depending on where
            // it failed.
            if (_loadACPDatabase)
            {
                try
                {
                    LoadACPDatabase(_projectPath);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Writes a heading, the full name of every assembly loaded in the current AppDomain, and a
        /// blank line to the console.
        /// </summary>
        private static void PrintLoadedAssemblies()
        {
            AppDomain domain = AppDomain.CurrentDomain;
            Console.WriteLine("LOADED ASSEMBLIES:");
            foreach (Assembly assembly in domain.GetAssemblies())
                Console.WriteLine(assembly.FullName);
            Console.WriteLine();
        }

        public ProjectPartType PartType { get; }

        public IProjectLocalizationManager ProjectLocalizationManager { get; private set; }

        /// <summary>
        /// True only for the P3d part. Localization lookups and GetTagTableName choose their rules
        /// based on it.
        /// </summary>
        public bool IsPiping => PartType == ProjectPartType.P3d;

        public IACPDatabase ACPDatabase => _acpDb;

        /// <summary>
        /// Reading this triggers the one-time tag format initialization. The result then stays
        /// fixed for the life of the object, whatever that first attempt found.
        /// </summary>
        public TagEditingStatus TagEditingStatus
        {
            get
            {
                if (_tagEditingStatus is null)
                {
                    InitializeTagFormatManager();
                }
                return _tagEditingStatus;
            }
        }

        public ProjectPartRules ProjectRules { get; }

        /// <summary>
        /// Created on first access. IsColumnReadOnly reads the field directly, so before this
        /// property is first read every extension column counts as read-only.
        /// </summary>
        public IExternalLinksManager ExternalLinksManager =>
            _externalLinksMng ?? (_externalLinksMng = new ExternalLinksManager(this, _projectName, _projectPath));

        /// <summary>
        /// Setting false discards the cache at once. Setting true creates nothing here;
        /// GetRelationshipsInternal creates the dictionary on the next lookup.
        /// </summary>
        public bool UseCacheForRelationships
        {
            get => _useCacheForRelationships;
            set
            {
                _useCacheForRelationships = value;
                if (!_useCacheForRelationships && _relationshipsCache is not null)
                {
                    _relationshipsCache.Clear();
                    _relationshipsCache = null;
                }
            }
        }

        /// <summary>
        /// Releases resources in a fixed order. First it removes the migration lock file left by an
        /// interrupted migration. Then it disposes the PnPDatabase only if Initialize opened it,
        /// logging any error. Then it disposes the ACP database without a catch. Last it disposes
        /// the parts repository, debug-logging any error. Instance and the static ACP reference are
        /// left unchanged.
        /// </summary>
        public void Dispose()
        {
            AllModuleSettings.DatabaseSchemaChanged -= OnDatabaseSchemaChanged;

            if (!string.IsNullOrEmpty(_migrationLock) && (File.Exists(_migrationLock)))
            {
                File.Delete(_migrationLock);
                _migrationLock = null;
            }

            if (_isPnPDatabaseInstanceShared == false)
            {
                if (_pnpDatabase is not null)
                {
                    try
                    {
                        _pnpDatabase.Dispose();
                        _pnpDatabase = null;
                    }
                    catch (Exception ex)
                    {
                        Log.Error("[Dispose] - caught away exception", ex);
                    }
                }
            }

            if (_acpDb is not null)
            {
                _acpDb.Dispose();
                _acpDb = null;
            }

            try
            {
                if (_partsRep is not null)
                {
                    _partsRep.Dispose();
                    _partsRep = null;
                }
            }
            catch (Exception exception)
            {
                Log.Debug("[Dispose] - parts rep", exception);
            }
        }

        /// <summary>
        /// Convenience overload that discards the matched rule.
        /// </summary>
        public bool IsAcquisitionProperty(string className, string propertyName) => IsAcquisitionProperty(className, propertyName, out _);

        /// <summary>
        /// Finds the first acquisition rule, in ProjectRules order, whose column equals
        /// propertyName and whose class either equals className or is a base class of it. The
        /// answer, hit or miss, is memoized by "class#property". Example: a rule on class Base for
        /// column Size, queried as ("Derived", "Size") where table Derived is a kind of Base, is
        /// found through AreClassesRelated(Base, Derived) and stored under "Derived#Size".
        /// </summary>
        public bool IsAcquisitionProperty(string className, string propertyName, out IAcquisitionRule acqRule)
        {
            acqRule = null;

            // Instances built without rules have ProjectRules null, so every call throws here
            // before the memo is consulted.
            if (ProjectRules is null)
            {
                throw new AcPlantException("Project part rules are not initialized");
            }

            string key = className + "#" + propertyName; 
            // A memoized null returns false with acqRule null; a memoized rule returns true
            // without scanning again.
            if (_propertyToAcqRuleDict.TryGetValue(key, out var value))
            {
                acqRule = value;
                return (acqRule is not null);
            }

            foreach (IAcquisitionRule rule in ProjectRules.AcquisitionRules)
            {
                // Column names are compared ordinally and case-sensitively.
                if (rule.ColumnName != propertyName)
                {
                    // definitely another column
                    continue;
                }
                // first check the class rules for complete identity 
                // that are performance-wise cheaper
                if (rule.ClassName == className)
                {
                    // found it
                    acqRule = rule;

                    if (!_propertyToAcqRuleDict.ContainsKey(key))
                    {
                        _propertyToAcqRuleDict.Add(key, acqRule);
                    }
                    return true;
                }
                else if (AreClassesRelated(rule.ClassName, className))
                {
                    // the acquisition is applicable to the searched class
                    // or to a child of the searched class
                    acqRule = rule;
                    if (!_propertyToAcqRuleDict.ContainsKey(key))
                    {
                        _propertyToAcqRuleDict.Add(key, acqRule);
                    }
                    return true;
                }
            }

            // Storing null records the miss, so the next call for the same key returns false from
            // the TryGetValue branch.
            if (!_propertyToAcqRuleDict.ContainsKey(key))
            {
                _propertyToAcqRuleDict.Add(key, null);
            }
            return false;
        }

        ///<inheritdoc/>
        public bool IsTagInUse(string tagName) => IsStyleInUse(tagName, "TagFormatName");

        /// <summary>
        /// False when the table or the column is unknown; otherwise the column's own extension flag
        /// decides.
        /// </summary>
        public bool IsExtensionColumn(string className, string propertyName)
        {
            if (_pnpDatabase.Tables.Contains(className) == false)
            {
                return false;
            }

            PnPTable table = _pnpDatabase.Tables[className];

            return (table.AllColumns.Contains(propertyName)) && (table.AllColumns[propertyName].IsExtensionColumn);
        }

        /// <summary>
        /// Walks from the class's table up through its base tables until one is listed in
        /// PnPTagEnlistedColumns with column "Tag". An unknown class returns false. On success the
        /// queried class is also stored with "Tag", so the next call succeeds on the first step.
        /// </summary>
        public bool IsClassTagColumnEnlisted(string className)
        {
            LoadTagEnlistedColumnsInfo();

            PnPTable table = null;
            if (_pnpDatabase.Tables.Contains(className))
            {
                table = _pnpDatabase.Tables[className];
            }

            while (table is not null)
            {
                if (_tagEnlistedColumnsDict.ContainsKey(table.Name) && _tagEnlistedColumnsDict[table.Name] == "Tag")
                {
                    if (!_tagEnlistedColumnsDict.ContainsKey(className))
                    {
                        _tagEnlistedColumnsDict.Add(className, "Tag");
                    }
                    return true;
                }
                table = table.BaseTable;
            }

            return false;
        }

        /// <summary>
        /// Pure name check delegated to DatabaseUtils; it does not look at any table.
        /// </summary>
        public bool IsTagProperty(string propertyName)
        {
            return DatabaseUtils.IsTagProperty(propertyName);
        }

        ///<inheritdoc/>
        public TagFormat GetObjectTagFormat(PlantObjectId plantObjectId)
        {
            TagFormat tagFormat = null;
            string className = null;

            // When tag editing is not Ready, the result is null even if a manager exists.
            if ((TagEditingStatus.EditingStatus != TagEditingStatus.Status.Ready) || (TagFormatsManager is null))
            {
                return null;
            }

            className = GetObjectClassName(plantObjectId);
            IClassDefinition classDef = GetClassDefinition(className);
            if (classDef is null)
            {
                return tagFormat;
            }

            string formatName = classDef.TagFormatName;

            if (!string.IsNullOrEmpty(formatName))
            {
                tagFormat = TagFormatsManager.GetTagFormat(formatName);
            }
            return tagFormat;
        }

        ///<inheritdoc/>
        public TagFormat GetClassTagFormat(IClassDefinition clsDef)
        {
            if (clsDef is null)
            {
                return null;
            }
            string formatName = clsDef.TagFormatName;

            if (string.IsNullOrEmpty(formatName))
            {
                return null;
            }

            TagFormat result = GetTagFormatByName(formatName);
            if (result is not null)
            {
                return result;
            }

            if (TagEditingStatus.EditingStatus != TagEditingStatus.Status.Ready)
            {
                return null;
            }

            if (TagFormatsManager is null)
            {
                return null;
            }

            return TagFormatsManager.GetTagFormat(formatName);
        }

        /// <summary>
        /// Built once from the registry tags in the project database, each entry's RowId turned
        /// into an id through GenerateId. Later calls return the same dictionary object until
        /// RefreshCachedData clears the field.
        /// </summary>
        public Dictionary<string, PlantObjectId> GetPlacedObjectsRegistryTags()
        {
            if (_placedObjectsTagRegistry is not null)
            {
                return _placedObjectsTagRegistry;
            }

            _placedObjectsTagRegistry = [];
            Dictionary<string, PnPRow> dic = DatabaseUtils.GetObjectsRegistryTags(_pnpDatabase);
            foreach (KeyValuePair<string, PnPRow> pair in dic)
            {
                int rowId = (int)pair.Value["RowId"];
                // some of these objects could be not placed in one of the two databases
                PlantObjectId plantObjectId = ACPDatabase.GenerateId(rowId);
                _placedObjectsTagRegistry.Add(pair.Key, plantObjectId);
            }
            return _placedObjectsTagRegistry;
        }

        /// <summary>
        /// Does nothing when an ACP database is already loaded; otherwise creates one with the
        /// template that TemplateRelationshipTypesFileName picks for this part.
        /// </summary>
        public void CreateACPDatabase()
        {
            if (_acpDb is not null)
            {
                return;
            }

            CreateACPDatabase(_projectPath, TemplateRelationshipTypesFileName);
        }

        /// <summary>
        /// Creates the ACP database file under the project's ACPlantTools folder for PnId or P3d;
        /// other part types give a null path. The current NPOxUtils is handed on, so the new ACP
        /// database uses the same loader helper.
        /// </summary>
        public void CreateACPDatabase(string projectPath, string relationshipTypesTemplate)
        {
            if (_acpDb is not null)
            {
                return;
            }

            string acpDatabaseFileName = AssembleACPDatabaseFilePath(projectPath, PartType);
            _acpDb = ACP.ACPDatabase.CreateACPDatabase(this, acpDatabaseFileName, relationshipTypesTemplate);
            _acpDb.NPOxUtils = NPOxUtils;
        }

        /// <summary>
        /// The project's own relationship-types template for the part when it is set and not blank,
        /// otherwise the default template for that part; null for part types other than PnId and
        /// P3d.
        /// </summary>
        internal string TemplateRelationshipTypesFileName
        {
            get
            {
                return PartType switch
                {
                    ProjectPartType.PnId => DefaultIfEmpty(ACPRelationshipTypes.Instance.ProjectRelationshipTypesTemplateFile(ProjectPartType.PnId),
                                                ACPRelationshipTypes.Instance.TemplatePidRelationshipTypesFileName),
                    ProjectPartType.P3d => DefaultIfEmpty(ACPRelationshipTypes.Instance.ProjectRelationshipTypesTemplateFile(ProjectPartType.P3d),
                                                ACPRelationshipTypes.Instance.TemplateP3dRelationshipTypesFileName),
                    _ => null,
                };
            }
        }

        /// <summary>
        /// Whitespace counts as empty, so "   " yields defaultValue.
        /// </summary>
        private static string DefaultIfEmpty(string value, string defaultValue)
        {
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
        }

        /// <inheritdoc/>
        public void AttachDatabase(string partName, IDatabase db)
        {
            PlantDatabase pdb = db as PlantDatabase;
            if (pdb is null)
            {
                throw new ArgumentException();
            }

            _pnpDatabase.AttachDatabase(partName, pdb.PnPDatabase);
            _attachedDb[partName] = pdb;
        }

        /// <inheritdoc/>
        public IClassDefinition GetRootClassDefinition()
        {
            // We actually cache the root class definition itself because in the current
            // Process Power version (2008 R2 RC 1), the PnPBase class is not even part
            // of Tables collection. So if the user defined string tables with a translation
            // for '<class name="PnPBase"><help>....' it would get lost otherwise.

            if (_baseClassDefinition is not null)
            {
                return _baseClassDefinition;
            }

            try
            {
                PnPTable table = _pnpDatabase.Tables[PnPDatabase.PnPBase];
                _baseClassDefinition = new ClassDefinition(this, table, null);
            }
            catch (PnPException pnpException)
            {
                string message;

                if (pnpException.ErrorCode == PnPCompletionStatus.InvalidObject)
                {
                    message = FenroNor.PlantToolResources.Resources.PlantToolsResources.BaseTableNotFound;
                    throw new AcPlantException(ErrorType.MissingDbClass, message, pnpException);
                }
                else 
                {
                    message = string.Format(FenroNor.PlantToolResources.Resources.PlantToolsResources.AcadException, pnpException.ErrorCode);
                    throw new AcPlantException(ErrorType.GeneralError, message, pnpException);
                }
            }

            return _baseClassDefinition;
        }

        /// <summary>
        /// Resets the same three caches as RefreshClassHierarchy before rebuilding the root
        /// definition.
        /// </summary>
        public IClassDefinition GetRootClassDefiniton(bool reloadClasses)
        {
            if (reloadClasses)
            {
                _baseClassDefinition = null;
                _classesDictionary.Clear();
                _propertyToAcqRuleDict.Clear();
            }
            return GetRootClassDefinition();
        }

        public IClassDefinition GetDrawingsClassDefinition()
        {
            return GetDrawingsClassDefinitionInternal();
        }

        /// <inheritdoc/>
        public bool HasClassDefinition(string className)
        {
            if (_classesDictionary.TryGetValue(className, out IClassDefinition known) && known is not null)
            {
                return true;
            }

            if (_pnpDatabase is not null)
            {
                return _pnpDatabase.Tables.Contains(className);
            }

            return false;
        }

        /// <inheritdoc/>
        public IClassDefinition GetClassDefinition(string className)
        {
            IClassDefinition classDef = null;
            if (string.IsNullOrEmpty(className))
            {
                throw new ArgumentException(FenroNor.PlantToolResources.Resources.PlantToolsResources.NullOrEmptyParameter, nameof(className));
            }

            try
            {
                _classesDictionary.TryGetValue(className, out classDef);
             
                if (classDef is null)
                {
                    // The drawings definition is used only when its name really is "PnPDrawings".
                    // It is not stored in _classesDictionary, because
                    // GetDrawingsClassDefinitionInternal caches it itself.
                    if (className == "PnPDrawings")
                    {
                        classDef = GetDrawingsClassDefinition();
                        if (classDef.Name != className)
                        {
                            classDef = null;
                        }
                    }
                    if (classDef is null)
                    {
                        classDef = GetRootClassDefinition().GetDerivedClassDefinition(className);
                        _classesDictionary[className] = classDef;
                    }
                }

                return classDef;
            }
            catch (AcPlantException aex)
            {
                Log.Error("[GetClassDefinition] - Exception caught when obtaining PnPBase class def", aex);
                throw;
            }
        }

        /// <inheritdoc/>
        public bool IsValidFilter(string className, string filter)
        {
            try
            {
                // Note: We have no means to know if the filter string contains every-day-use
                // SQL and false is returned anyway. So we should actually get rid of this function

                PnPQueryDefinition queryDef = new PnPQueryDefinition();
                queryDef.QuerySpecification = new PnPTableQuerySpecification(className);
                queryDef.Filter = filter;
                PnPQuery query = new PnPQuery(_pnpDatabase, queryDef);
                query.Prepare();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// When true, GetProperties passes each value through
        /// DatabaseUtils.ConvertNullToObjectPropertyValue before adding it.
        /// </summary>
        public bool NullConvert { get; set; }

        /// <inheritdoc/>
        public Collection<object> GetProperties(int rowId, StringCollection pnames)
        {
            PnPRow row = null;
            try
            {
                row = _pnpDatabase.GetRow(rowId, pnames);
            }
            catch (Exception ex)
            {
                Log.Error("[GetProperties] - get row", ex);
            }

            if (row is null)
            {
                return null;
            }

            Collection<object> result = [];
            foreach (string pn in pnames)
            {
                object value = null;
                try
                {
                    value = row[pn] ?? DBNull.Value;
                }
                catch (Exception ex)
                {
                    Log.Warn("[GetProperties] - ex", ex);
                }

                if (NullConvert)
                {
                    value = DatabaseUtils.ConvertNullToObjectPropertyValue(value, row, pn, out bool _);
                }
                result.Add(value);
            }
            return result;
        }

        /// <summary>
        /// Placed ids read from the project database by row id. Not-placed ids go to the ACP
        /// database when one exists. Anything else, including a null id, returns null.
        /// </summary>
        public object GetObjectProperty(PlantObjectId objId, string propName)
        {
            if (objId.IsPlaced)
            {
                return DatabaseUtils.GetObjectProperty(_pnpDatabase, (int)objId.RowId, propName, false);
            }
            else if (objId.IsNotPlaced && ACPDatabase is not null)
            {
                return ACPDatabaseInternal.GetObjectProperty(objId, propName);
            }
            return null;
        }

        /// <summary>
        /// Same routing as GetObjectProperty; the fallback is an array of nulls as long as
        /// propertyNames.
        /// </summary>
        public object[] GetObjectProperties(PlantObjectId objId, StringCollection propertyNames)
        {
            if (objId.IsPlaced)
            {
                return DatabaseUtils.GetObjectProperties(_pnpDatabase, (int)objId.RowId, propertyNames, false);
            }
            else if (objId.IsNotPlaced && ACPDatabase is not null)
            {
                return ACPDatabaseInternal.GetObjectProperties(objId, propertyNames);
            }
            return new object[propertyNames.Count];
        }

        public string GetObjectPropertyAsString(PlantObjectId objId, string propName)
        {
            return GetObjectProperty(objId, propName)?.ToString();
        }

        /// <summary>
        /// Looks up the acquisition rule before checking the id, so instances without ProjectRules
        /// throw here. The result is NotApplicable when the property has no rule, or when an id
        /// that is not placed has no ACP database.
        /// </summary>
        public AcquisitionMode GetAcquisitionMode(PlantObjectId objId, string propertyName)
        {
            // Keep this outside the query instance to speed up the get acquisitions
            // Ticket [ITC-2939] Speed up symbols' tag display in PnId plugins
            string objClassName = GetObjectClassName(objId);
            if (!IsAcquisitionProperty(objClassName, propertyName))
            {
                return AcquisitionMode.NotApplicable;
            }

            if (objId.IsPlaced)
            {
                return DatabaseUtils.GetAcquisitionMode(_pnpDatabase, (int)objId.RowId, propertyName);
            }
            else if (_acpDb is not null)
            {
                return _acpDb.GetAcquisitionMode(objId, propertyName);
            }
            return AcquisitionMode.NotApplicable;
        }

        ///<inheritdoc/>
        public bool IsAnnotationInUse(string annotationName) => IsStyleInUse(annotationName, "AnnotationStyleName");

        ///<inheritdoc/>
        public bool IsSymbolLineInUse(string symbolName) => IsStyleInUse(symbolName, "GraphicalStyleName");

        /// <summary>
        /// Collects every non-empty string BodyType from the ControlValve rows, in row order and
        /// with duplicates kept. A missing table or column, no rows, or non-string values give
        /// nothing.
        /// </summary>
        public StringCollection GetControlValveBodyTypes()
        {
            StringCollection valves = [];

            if (_pnpDatabase.Tables.Contains("ControlValve") == false)
            {
                return valves;
            }

            PnPTable cvTable = _pnpDatabase.Tables["ControlValve"];
            if ((cvTable.HasRows == false) || (cvTable.Columns.Contains("BodyType") == false))
            {
                return valves;
            }

            foreach (PnPRow row in cvTable.Rows)
            {
                if (row["BodyType"] is string bodyType)
                {
                    if (!string.IsNullOrEmpty(bodyType))
                    {
                        valves.Add(bodyType);
                    }
                }
            }

            return valves;
        }

        /// <summary>
        /// Case-insensitive comparison of the name alone; classes derived from HandValves do not
        /// match.
        /// </summary>
        public bool IsHandValvesClass(string className)
        {
            return String.Compare(className, "HandValves", true) == 0;
        }

        public bool RemoveClassDefinition(IClassDefinition clsDef)
        {
            return RemoveClassDefinition(clsDef.Name);
        }

        /// <summary>
        /// Removes derived tables depth-first before the table itself. It stops at the first failed
        /// removal and returns false, and derived tables removed before that stay removed. A table
        /// that does not exist counts as success. The class caches are not cleared here.
        /// </summary>
        public bool RemoveClassDefinition(string tableName)
        {
            if (_pnpDatabase.Tables.Contains(tableName) == false)
            {
                return true;      // class isn't defined anyway!
            }

            PnPTable table = _pnpDatabase.Tables[tableName];
            if (table.HasDerivedTables)
            {
                foreach (string dt in table.DerivedTables)
                {
                    if (!RemoveClassDefinition(dt))
                    {
                        return false;
                    }
                }
            }
            return _pnpDatabase.Tables.Remove(tableName);
        }

        public bool IsClassDefined(string className)
        {
            return _pnpDatabase.Tables.Contains(className);
        }

        public bool IsClassPropertyDefined(string className, string propertyName)
        {
            if (_pnpDatabase.Tables.Contains(className) == false)
            {
                return false;
            }
            if (!_pnpDatabase.Tables[className].AllColumns.Contains(propertyName))
            {
                return false;
            }
            return true;
        }

        /// <inheritdoc/>        
        public DateTime GetLastWriteTime()
        {
            DateTime result = DateTime.MinValue;

            try
            {
                FileInfo info = new FileInfo(_pnpDatabase.Name);
                result = info.LastWriteTimeUtc;
            }
            catch (Exception)
            {
            }

            if (result > _lastDbSyncTime)
            {
                RefreshCachedData();
            }

            return result;
        }

        /// <summary>
        /// Clears only the root definition, the class definitions and the acquisition memo. The
        /// nozzle and line class sets and the drawings definition are kept.
        /// </summary>
        public void RefreshClassHierarchy()
        {
            _baseClassDefinition = null;
            _classesDictionary.Clear();
            _propertyToAcqRuleDict.Clear();
        }

        /// <summary>
        /// Drops the tag-enlisted columns, picklists and tag registry, resets the class hierarchy,
        /// refreshes the relations manager and the ACP caches, and empties the relationship cache.
        /// The tag format manager is not reloaded.
        /// </summary>
        public void RefreshCachedData()
        {
            _tagEnlistedColumnsDict = null;
            _pickListDict = null;
            _placedObjectsTagRegistry = null;
            RefreshClassHierarchy();
            if (_relationsManager is not null)
            {
                _relationsManager.Refresh();
            }
            if (_acpDb is not null)
            {
                _acpDb.RefreshCachedData();
            }

            // The cache object is emptied but kept, so caching goes on at once with fresh data.
            if (_useCacheForRelationships && _relationshipsCache is not null)
            {
                _relationshipsCache.Clear();
            }
            _lastDbSyncTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Returns the first object related in either role whose class is className or derives from
        /// it. Placed ids use project relationships, which skip PartPort and ACP-prefixed types;
        /// other ids use the ACP database. The result is null when nothing matches, the id is null,
        /// or there is no ACP database for an id that is not placed.
        /// </summary>
        public PlantObjectId GetRelatedObjectOfType(PlantObjectId objId, string className)
        {
            if (objId.IsNull)
            {
                return PlantObjectId.Null;
            }

            if (objId.IsPlaced)
            {
                foreach (var relationship in GetRelationshipsInternal((int)objId.RowId, RelationshipRole.Both))
                {
                    if (IsObjectOfClassType(relationship.RelatedPlantObjectId, className))
                    {
                        return relationship.RelatedPlantObjectId;
                    }
                }
            }
            else
            {
                if (_acpDb is null)
                {
                    return PlantObjectId.Null;
                }

                foreach (Relationship rel in _acpDb.GetRelationships(objId, RelationshipRole.Both, false))
                {
                    if (IsObjectOfClassType(rel.RelatedPlantObjectId, className))
                    {
                        return rel.RelatedPlantObjectId;
                    }
                }
            }

            return PlantObjectId.Null;
        }

        /// <summary>
        /// Resolves the object's class and walks up the BaseClass chain comparing names exactly. An
        /// unresolvable class is logged as a warning and gives false; any exception is logged and
        /// rethrown.
        /// </summary>
        public bool IsObjectOfClassType(PlantObjectId objId, string className)
        {
            try
            {
                string objClassName = GetObjectClassName(objId);
                if (string.IsNullOrEmpty(objClassName))
                {
                    Log.Warn($"[IsObjectOfClassType] Object with unresolvable class name skipped (searched for <{className}>): <{objId}>");
                    return false;
                }
                for (IClassDefinition classDef = GetClassDefinition(objClassName); classDef is not null; classDef = classDef.BaseClass)
                {
                    if (classDef.Name == className)
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Not-placed ids take their relationships only from the ACP database. Placed ids merge
        /// project and ACP relationships. A null id, or one with no source, gives an empty
        /// collection. With sort set, the list is ordered by the related objects' class position in
        /// the class tree.
        /// </summary>
        public ReadOnlyCollection<Relationship> GetRelationships(PlantObjectId objId, RelationshipRole objIdRole, bool sort)
        {
            List<Relationship> rels = null;
            if (objId.IsNull == false)
            {
                if (objId.IsNotPlaced)
                {
                    if (_acpDb is not null)
                    {
                        rels = new List<Relationship>(_acpDb.GetRelationships(objId, objIdRole, false));
                    }
                }
                else if (objId.IsPlaced)
                {
                    ReadOnlyCollection<Relationship> relationships = GetRelationshipsInternal((int)objId.RowId, objIdRole);
                    // Merge the ACP and PnP.
                    ReadOnlyCollection<Relationship> acpRelationships = null;
                    if (_acpDb is not null)
                    {
                        acpRelationships = _acpDb.GetRelationships(objId, objIdRole, false);
                    }

                    // When only one source has entries, that source is copied as is and no
                    // duplicate check is needed.
                    if ((acpRelationships is null) || (acpRelationships.Count == 0))
                    {
                        rels = new List<Relationship>(relationships);
                    }
                    else if ((relationships is null) || (relationships.Count == 0))
                    {
                        rels = new List<Relationship>(acpRelationships);
                    }
                    else
                    {
                        // Each ACP relationship is appended after removing any project
                        // relationship with the same name and related row id, so the replaced
                        // entries end up at the end of the list.
                        rels = new List<Relationship>(relationships);
                        foreach (Relationship r in acpRelationships)
                        {
                            rels.RemoveAll(x => x.RelationshipName == r.RelationshipName && x.RelatedPlantObjectId.RowId == r.RelatedPlantObjectId.RowId); // read twice when the ACP shares the database
                            rels.Add(r);
                        }
                    }
                }
            }

            if (rels is null)
            {
                rels = new List<Relationship>();
            }

            // Unsorted results keep collection order: project relationships first, then ACP ones.
            if (sort == false)
            {
                return rels.AsReadOnly();
            }

            List<Relationship> result = [];
            {
                // One class lookup per distinct related object. A related object whose class name
                // cannot be resolved makes GetClassDefinition throw ArgumentException for the
                // empty name.
                Dictionary<PlantObjectId, IClassDefinition> classDefsCache = [];
                
                // Cache all the class definitions as GetObjectClass for every relationship
                // is too slow with thousands of relationships.
                foreach (Relationship rel in rels)
                {
                    if (!classDefsCache.ContainsKey(rel.RelatedPlantObjectId))
                    {
                        string className = GetObjectClassName(rel.RelatedPlantObjectId);
                        IClassDefinition classDef = GetClassDefinition(className);
                        classDefsCache.Add(rel.RelatedPlantObjectId, classDef);
                    }
                }
                
                // We add the new relationship to the list fully sorted because the caller
                // might rely on relationship position information provided to the NPO server
                // and checking the integrity of all the existing relationships is slow.
                foreach (Relationship rel in rels)
                {
                    // Insertion sort: each relationship goes before the first sorted entry whose
                    // class it precedes in the tree, or at the end. Entries in equal positions
                    // keep their input order. Example: with sorted [B, C] and a new A that
                    // precedes C but not B, the index is 1, giving [B, A, C].
                    int index = result.Count;
                    IClassDefinition classDef1 = classDefsCache[rel.RelatedPlantObjectId];

                    for (int i = 0; i < result.Count; i++)
                    {
                        IClassDefinition classDef2 = classDefsCache[result[i].RelatedPlantObjectId];
                        if (ClassDefinition.CompareTreePosition(classDef1, classDef2, GetRootClassDefinition()) < 0)
                        {
                            index = i;
                            break;
                        }
                    }
                    result.Insert(index, rel);
                }

                return result.AsReadOnly();
            }
        }

        public IClassDefinition GetObjectClass(PlantObjectId objId)
        {
            string className = GetObjectClassName(objId);
            if (string.IsNullOrEmpty(className))
            {
                return null;
            }
            return GetClassDefinition(className);
        }

        /// <inheritdoc/>
        public long GetObjectId(string rowGuid)
        {
            long rowId = -1;
            PnPDbSelectCommand cmd = GetOrCreateSelectCommand(rowGuid);
            IDataReader dr = cmd.Execute();
            try
            {
                while (dr.Read())
                {
                    rowId = dr.GetInt64(0);
                    if (rowId != -1)
                    {
                        return rowId;
                    }
                }
                return -1;
            }
            finally
            {
                dr.Close();
            }
        }

        /// <summary>
        /// Searches this part's parent tables in order for a PET_GUID and returns the first row id
        /// other than -1, or -1. A part type without an entry in _parentTables throws from the
        /// dictionary indexer.
        /// </summary>
        public long GetObjectIdByLegacyGuid(string petGuid)
        {
            // we shouldn't have to search all the tables 
            foreach (string tableName in _parentTables[PartType])
            {
                var cmd = GetOrCreateSelectCommand(tableName, petGuid);
                cmd.SetParameterValue("PET_GUID", petGuid);
                IDataReader dr = cmd.Execute();

                // A null reader skips the table and the search continues with the next one.
                if (dr is not null)
                {
                    try
                    {
                        while (dr.Read())
                        {
                            long rowId = dr.GetInt64(0);  // -1 default = “null” because there’s no constraint/primary key on the other columns/tables
                            if (rowId != -1)
                            {
                                return (int)rowId;
                            }
                        }
                    }
                    finally
                    {
                        dr.Close();
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Tries three sources in order: the GUID carried by the id, the project database by row
        /// id, and the loader through NPOxUtils. Blank values count as missing, and a null result
        /// means none of them knew the object.
        /// </summary>
        public string GetObjectGuid(PlantObjectId plantObjId)
        {
            string result = null;

            // Try first from the PlantObjectId as this is the fastest
            result = plantObjId.RowGuid;
            if (string.IsNullOrWhiteSpace(result))
            {
                // Try the database
                result = _pnpDatabase.GetRowGuid((int)plantObjId.RowId);
            }

            if (string.IsNullOrWhiteSpace(result))
            {
                // Try the Loader database
                result = NPOxUtils?.GetObjectGuid(plantObjId);
            }
            return result;
        }

        /// <summary>
        /// Project database first, then the loader helper when one is set; null or blank means
        /// unknown.
        /// </summary>
        public string GetObjectGuid(int rowId)
        {
            // Try first the database
            string result = _pnpDatabase.GetRowGuid(rowId);
            if (string.IsNullOrWhiteSpace(result))
            {
                // Additional method to get the row GUID. Loader doesn't need the database to retrieve it.
                result = NPOxUtils?.GetObjectGuid(rowId);
            }
            return result;
        }

        /// <summary>
        /// Returns the row's PET_GUID as text, "" when the table has no such column, and null when
        /// the value itself is null.
        /// </summary>
        public string GetPetGuid(int rowId)
        {
            PnPRow row = _pnpDatabase.GetRow(rowId);
            if (row.Table.AllColumns.Contains("PET_GUID"))
            {
                return row["PET_GUID"]?.ToString();
            }
            return "";
        }

        /// <summary>
        /// Resolves a GUID to an id. When the project database knows the GUID, the id comes from
        /// ACP GenerateId if an ACP database exists, or is built with the class name read from the
        /// database. When the project database does not know it, the loader helper is asked. A
        /// blank GUID returns null. dwgGuid is the first drawing GUID of a valid result, otherwise
        /// null.
        /// </summary>
        public PlantObjectId GetPlantObjectId(string objGuid, out string dwgGuid, string objTypeString = null)
        {
            dwgGuid = null;
            PlantObjectId result = PlantObjectId.Null;

            if (string.IsNullOrWhiteSpace(objGuid))
            {
                return PlantObjectId.Null;
            }

            // First, try the Project Database
            long rowId = GetObjectId(objGuid);

            if (rowId is -1)
            {
                // Not found in the Project GDB. Try the Loader database
                result = NPOxUtils?.GetPlantObjectId(objGuid, out dwgGuid, objTypeString) ?? PlantObjectId.Null;
            }
            else
            {
                // A blank type string means Dynamic; the type is used only when the id is built
                // without an ACP database.
                PlantObjectType objType = string.IsNullOrWhiteSpace(objTypeString) ? PlantObjectType.Dynamic : PlantObjectTypeExtension.ToTypeFromString(objTypeString);

                // first try target db with imported object and its synchronized cached data
                // uses only available data in the db e.g. class id, row id type 
                // sufficient for many but not all PlantObjectId uses e.g. event, sort
                // then use acp db or from pnp db
                if (ACPDatabase is not null)  // [IO Conflict]
                {
                    result = ACPDatabase.GenerateId(rowId);
                }
                else  // [IO Conflict]
                {
                    string className = GetObjectClassName(new PlantObjectId(rowId, objGuid, objType));
                    result = new PlantObjectId(rowId, objGuid, objType, className);
                }
                // Only the first of the object's drawing GUIDs is reported; an object on no
                // drawing leaves dwgGuid null.
                if (result.IsValid)
                {
                    StringCollection drawingGuids = GetObjectDrawingGuids(result);
                    if (drawingGuids is not null && drawingGuids.Count > 0)
                    {
                        dwgGuid = drawingGuids[0];
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Same id building as the GUID overload, starting from a row id. The GUID must be found in
        /// the project database or through the loader; otherwise, or for -1, the result is null.
        /// </summary>
        public PlantObjectId GetPlantObjectId(int pnpId, out string dwgGuid, string objTypeString = null)
        {
            // it supports only PnP version 2 GUIDs at the moment !!!

            dwgGuid = null;
            PlantObjectId result = PlantObjectId.Null;
            if (pnpId is -1)
            {
                return PlantObjectId.Null;
            }
            string objGuid = GetObjectGuid(pnpId);
            if (string.IsNullOrWhiteSpace(objGuid))
            {
                return PlantObjectId.Null;
            }

            PlantObjectType objType = string.IsNullOrWhiteSpace(objTypeString) ? PlantObjectType.Dynamic : PlantObjectTypeExtension.ToTypeFromString(objTypeString);
            if (ACPDatabase is not null)  // [IO Conflict]
            {
                result = ACPDatabase.GenerateId(pnpId);
            }
            else  // [IO Conflict]
            {
                string className = GetObjectClassName(new PlantObjectId(pnpId, objGuid, objType));
                result = new PlantObjectId(pnpId, objGuid, objType, className);  
            }
            if (result.IsValid)
            {
                StringCollection drawingGuids = GetObjectDrawingGuids(result);
                if (drawingGuids is not null && drawingGuids.Count > 0)
                {
                    dwgGuid = drawingGuids[0];
                }
            }
            return result;
        }

        /// <summary>
        /// Narrows the id to int and delegates; dwgGuid is set by the int overload.
        /// </summary>
        public PlantObjectId GetPlantObjectId(long pnpId, out string dwgGuid, string objTypeString = null)
        {
            dwgGuid = null;
            return GetPlantObjectId((int)pnpId, out dwgGuid, objTypeString);
        }

        public bool RowExists(int rowId)
        {
            return _pnpDatabase.RowExists(rowId);
        }

        /// <summary>
        /// Runs raw SQL text on the database engine with no parameters and no result; the text is
        /// used exactly as given.
        /// </summary>
        public void ExecuteNonQuery(string cmdText)
        {
            var cmd = _pnpDatabase.DBEngine.CreateCommand(cmdText);
            cmd.Prepare();
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// True only when the engine's connection is a System.Data.SQLite connection.
        /// </summary>
        public bool IsSQLite()
        {
            return _pnpDatabase.DBEngine.Connection is SQLiteConnection;
        }

        /// <summary>
        /// The command is created once, on PnPBase, selecting PnPID and PnPGuid. Each call prepares
        /// it again, adds the GUID parameter and sets its value, so the command is shared by every
        /// GetObjectId call.
        /// </summary>
        private PnPDbSelectCommand GetOrCreateSelectCommand(string rowGuid)
        {
            if (_rowIdSelectCommand is null)
            {
                // check property 'name' for SQLite and Oracle or '"name"' for MSSQL
                string filter = "PnPGuid=:PnPGuid";
                StringCollection columnNames = ["PnPID", "PnPGuid"];
                _rowIdSelectCommand = _pnpDatabase.DBEngine.CreateSelectCommand("PnPBase", filter, columnNames, false, null);
            }

            _rowIdSelectCommand.Prepare();
            _rowIdSelectCommand.AddParameter("PnPGuid", typeof(Guid), -1);
            _rowIdSelectCommand.SetParameterValue("PnPGuid", Guid.Parse(rowGuid));
            return _rowIdSelectCommand;
        }

        /// <summary>
        /// One command per table, selecting only PnPID filtered by PET_GUID. Each call re-prepares
        /// it and binds the string value; GetObjectIdByLegacyGuid sets the same value again
        /// afterwards.
        /// </summary>
        private PnPDbSelectCommand GetOrCreateSelectCommand(string table, string petGuid)
        {
            if (!_rowIdSelectCommands.TryGetValue(table, out var rowIdSelectCommand))
            {
                // check property 'name' for SQLite and Oracle or '"name"' for MSSQL
                string filter = "PET_GUID=:PET_GUID";
                StringCollection columnNames = ["PnPID"];
                rowIdSelectCommand = _pnpDatabase.DBEngine.CreateSelectCommand(table, filter, columnNames, false, null);
                _rowIdSelectCommands[table] = rowIdSelectCommand;
            }

            rowIdSelectCommand.Prepare();
            rowIdSelectCommand.AddParameter("PET_GUID", typeof(string), -1);
            rowIdSelectCommand.SetParameterValue("PET_GUID", petGuid);
            return rowIdSelectCommand;
        }

        /// <summary>
        /// Narrows the row id to int and delegates.
        /// </summary>
        public string GetObjectClassName(long rowId)
        {
            return GetObjectClassName((int)rowId);
        }

        /// <summary>
        /// Returns null for -1. Otherwise it asks the relations manager, which the RelationsManager
        /// property creates on first use, or the project database when there is no manager. A blank
        /// answer is retried in the ACP database. Exceptions are logged and rethrown.
        /// </summary>
        public string GetObjectClassName(int rowId)
        {
            if (rowId == -1)  // this method is called vor every value of SelectRowRelationships
            {
                return null;
            }

            string result = null;
            try
            {
                if (RelationsManager is null)  // [IO Conflict]
                {
                    result = _pnpDatabase.GetRowTableName(rowId);
                }
                else  // [IO Conflict]
                {
                    result = RelationsManager.GetObjectClassName(rowId);
                }
                if (string.IsNullOrWhiteSpace(result))
                {
                    result = _acpDb?.GetObjectClassName(rowId);
                }
                return result;
            }
            catch (Exception exception)
            {
                Log.Error(exception.Message, exception);
                throw;
            }
        }

        /// <summary>
        /// A class name carried by the id wins without any database access. Placed ids are then
        /// resolved through the relations manager or the project database, and other ids only
        /// through the ACP database. There is no cross-fallback, unlike the int overload. Null ids
        /// give null.
        /// </summary>
        public string GetObjectClassName(PlantObjectId plantObjectId)
        {
            // we can only support Relationship and PlantObjectId API with PlantObjectId and not with imported id as laoder has no relaitonship dataase
            if (plantObjectId.IsNull)
            {
                return null;
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(plantObjectId.ClassName))
                {
                    return plantObjectId.ClassName;
                }

                if (plantObjectId.IsPlaced)
                {
                    if (RelationsManager is null)
                    {
                        return _pnpDatabase.GetRowTableName((int)plantObjectId.RowId);
                    }
                    return RelationsManager.GetObjectClassName((int)plantObjectId.RowId);
                }
                else
                {
                    return _acpDb?.GetObjectClassName(plantObjectId.RowId);
                }
            }
            catch (Exception exception)
            {
                Log.Error(exception.Message, exception);
                throw;
            }
        }

        ///<inheritdoc/>
        public string GetClassGraphicalSymbol(string className)
        {
            if (!_pnpDatabase.Tables.Contains(className))
            {
                return null;
            }
            return _pnpDatabase.Tables[className].GetTableAttributeValue("GraphicalStyleName");
        }

        /// <summary>
        /// An unknown class returns its own name unchanged.
        /// </summary>
        public string GetLocalizedClassDisplayName(string className)
        {
            if (_pnpDatabase.Tables.Contains(className) == false)
            {
                return className;
            }
            return GetLocalizedClassDisplayName(_pnpDatabase.Tables[className]);
        }

        /// <summary>
        /// Property display name without the class-name prefix.
        /// </summary>
        public string GetLocalizedClassPropertyDisplayName(string className, string propertyName)
        {
            return GetLocalizedPropertyDisplayName(className, propertyName, false);
        }

        /// <summary>
        /// Null for an unknown table or column; otherwise the column's picklist, which is null
        /// unless the column is a picklist column with a picklist name.
        /// </summary>
        public PicklistItemCollection GetPickListValues(string className, string propertyName)
        {
            if (_pnpDatabase.Tables.Contains(className) == false)
            {
                return null;
            }

            PnPTable table = _pnpDatabase.Tables[className];
            if (table.AllColumns.Contains(propertyName) == false)
            {
                return null;
            }

            PnPColumn pnpColumn = table.AllColumns[propertyName];
            return GetPickListValues(pnpColumn);
        }

        /// <summary>
        /// Placed ids go through the relations manager, other ids through the ACP database when one
        /// exists, and otherwise the result is null.
        /// </summary>
        public StringCollection GetObjectDrawingGuids(PlantObjectId objId)
        {
            if (objId.IsPlaced)
            {
                return GetObjectDrawingGuids((int)objId.RowId);
            }
            else if (ACPDatabase is not null)
            {
                return ACPDatabaseInternal.GetObjectDrawingGuids(objId);
            }

            return null;
        }

        public StringCollection GetObjectDrawingGuids(int rowId)
        {
            return RelationsManager.GetObjectDrawingGuids(rowId);
        }

        /// <inheritdoc/>
        public bool IsNozzle(PlantObjectId objectId)
        {
            if (_nozzleClasses is null)
            {
                _nozzleClasses = [];
                IClassDefinition nozzlesClass = GetRootClassDefinition().GetDerivedClassDefinition("Nozzles");
                if (nozzlesClass is not null)
                {
                    _nozzleClasses.Add(nozzlesClass.Name, null);
                    AddDerivedClassesToDict(_nozzleClasses, nozzlesClass);
                }

                IClassDefinition nozzleClass = GetRootClassDefinition().GetDerivedClassDefinition("Nozzle");
                if (nozzleClass is not null)
                {
                    _nozzleClasses.Add(nozzleClass.Name, null);
                    AddDerivedClassesToDict(_nozzleClasses, nozzleClass);
                }
            }
            string className = GetObjectClassName(objectId);

            return ((!string.IsNullOrEmpty(className)) && (_nozzleClasses.ContainsKey(className)));
        }

        /// <summary>
        /// Returns the first object linked to this nozzle by AssetOwnership in which the nozzle is
        /// on the related side, or null.
        /// </summary>
        public PlantObjectId GetNozzleOwner(PlantObjectId nozzleId)
        {
            foreach (Relationship rel in GetRelationships(nozzleId, RelationshipRole.RelatedRole, false))
            {
                if (rel.RelationshipName == "AssetOwnership")
                {
                    return rel.RelatedPlantObjectId;
                }
            }
            return PlantObjectId.Null;
        }

        /// <summary>
        /// Same one-time set built from the PipeLines and SignalLines class families.
        /// </summary>
        public bool IsLineSegment(PlantObjectId objectId)
        {
            if (_lineSegmentClasses is null)
            {
                _lineSegmentClasses = [];

                IClassDefinition pipingClass = GetRootClassDefinition();
                IClassDefinition lineClass = pipingClass?.GetDerivedClassDefinition("PipeLines");
                if (lineClass is not null)
                {
                    _lineSegmentClasses.Add(lineClass.Name, null);
                    AddDerivedClassesToDict(_lineSegmentClasses, lineClass);
                }
                IClassDefinition signalClass = pipingClass?.GetDerivedClassDefinition("SignalLines");
                if (signalClass is not null)
                {
                    _lineSegmentClasses.Add(signalClass.Name, null);
                    AddDerivedClassesToDict(_lineSegmentClasses, signalClass);
                }
            }

            string className = GetObjectClassName(objectId);

            return ((!string.IsNullOrEmpty(className)) && (_lineSegmentClasses.ContainsKey(className)));
        }

        /// <summary>
        /// Same one-time set built from the PipeLineGroup and SignalLineGroup class families.
        /// </summary>
        public bool IsLineGroup(PlantObjectId objectId)
        {
            if (_lineGroupClasses is null)
            {
                _lineGroupClasses = [];

                IClassDefinition pipingClass = GetRootClassDefinition();
                IClassDefinition lineClass = pipingClass?.GetDerivedClassDefinition("PipeLineGroup");
                if (lineClass is not null)
                {
                    _lineGroupClasses.Add(lineClass.Name, null);
                    AddDerivedClassesToDict(_lineGroupClasses, lineClass);
                }
                IClassDefinition signalClass = pipingClass?.GetDerivedClassDefinition("SignalLineGroup");
                if (signalClass is not null)
                {
                    _lineGroupClasses.Add(signalClass.Name, null);
                    AddDerivedClassesToDict(_lineGroupClasses, signalClass);
                }
            }

            string className = GetObjectClassName(objectId);

            return ((!string.IsNullOrEmpty(className)) && (_lineGroupClasses.ContainsKey(className)));
        }

        ///<inheritdoc/>
        public PlantObjectId GetLineGroupOwner(PlantObjectId segmentId)
        {
            foreach (Relationship rel in GetRelationships(segmentId, RelationshipRole.RelatedRole, false))
            {
                if (rel.RelationshipName == "PipeLineGroupRelationship" || rel.RelationshipName == "SignalLineGroupRelationship")
                {
                    return rel.RelatedPlantObjectId;
                }
            }
            return PlantObjectId.Null;
        }

        /// <inheritdoc/>
        public bool IsPicklistProperty(string className, string propertyName)
        {
            if (_pnpDatabase.Tables.Contains(className) == false)
            {
                return false;
            }

            PnPTable table = _pnpDatabase.Tables[className];
            if (table.AllColumns.Contains(propertyName) == false)
            {
                return false;
            }

            return String.Compare(table.GetColumnAttribute(propertyName, "TYPE"), "PnPPickListType", true) == 0;
        }

        /// <summary>
        /// Both tables must exist; then the derived table's IsKindOf on the base name decides.
        /// </summary>
        public bool AreClassesRelated(string baseClass, string derivedClass)
        {
            if ((_pnpDatabase.Tables.Contains(baseClass) == false) || (_pnpDatabase.Tables.Contains(derivedClass) == false))
            {
                return false;
            }

            PnPTable derivedTable = _pnpDatabase.Tables[derivedClass];
            return derivedTable.IsKindOf(baseClass);
        }

        /// <summary>
        /// Maps a drawing GUID to the GUID stored for it and then to the drawing's row id. A blank
        /// GUID, an unknown drawing, no relations manager, or any exception, which is logged, gives
        /// -1.
        /// </summary>
        public int GetDrawingRowId(string dwgGuid)
        {
            if (String.IsNullOrWhiteSpace(dwgGuid))
            {
                return -1;
            }

            try
            {
                string preferredDwgGuid = GetStoredDrawingGuid(dwgGuid);
                if (!string.IsNullOrEmpty(preferredDwgGuid))
                {
                    return RelationsManager?.GetDrawingId(preferredDwgGuid) ?? -1;  // [IO Conflict]
                }
                return -1;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                return -1;
            }
        }

        // [IO Conflict]
        internal string GetStoredDrawingGuid(string dwgGuid) => RelationsManager?.GetStoredDrawingGuid(dwgGuid);

        /// <summary>
        /// Builds one id per row returned by the table's Select, with the row's GUID and class
        /// name. Unknown classes and empty results give an empty list.
        /// </summary>
        public List<PlantObjectId> GetObjectsOfClassType(string className)
        {
            List<PlantObjectId> result = [];
            if (_pnpDatabase.Tables.Contains(className) == false)
            {
                return result;
            }

            PnPRow[] rows = _pnpDatabase.Tables[className].Select(null, null);
            if ((rows is null) || (rows.Length == 0))
            {
                return result;
            }

            foreach (PnPRow row in rows)
            {
                PlantObjectType objType = PlantObjectType.Dynamic;

                // Prior PT 5.2.2 there was a 'PT_ObjectType' column for Drawing Class only.
                // For all the classes except Drawing, we need to get the label (Static/Engineering)
                // that defines the object type.

                if (row.Table.AllColumns.Contains("PT_ObjectType"))
                {
                    try
                    {
                        var v = row["PT_ObjectType"];
                        objType = PlantObjectTypeExtension.ToTypeFromString(v == DBNull.Value || v == null ? string.Empty : v.ToString());
                    }
                    catch (Exception)
                    {
                        objType = PlantObjectType.Null;
                    }
                }

                result.Add(new PlantObjectId(row.RowId, row.RowGuid.ToString(), objType, row.ClassName));
            }

            return result;
        }

        /// <summary>
        /// For a placed object, gives one drawing number per drawing id, in the order of the ids;
        /// an object on no drawing gives an empty list. Ids that are not placed use the ACP
        /// database when one exists.
        /// </summary>
        public List<string> GetObjectDrawingNumbers(PlantObjectId objId)
        {
            List<string> result = [];
            if (objId.IsPlaced)
            {
                IdCollection drawingIds = RelationsManager.GetObjectDrawingIds((int)objId.RowId);
                if (drawingIds is null)
                {
                    return result;
                }
                foreach (int id in drawingIds)
                {
                    string str = RelationsManager.GetDrawingNumber(id);
                    result.Add(str);
                }
            }
            else if (objId.IsNotPlaced && ACPDatabase is not null)
            {
                result.AddRange(ACPDatabaseInternal.GetObjectDrawingNumbers(objId));
            }
            return result;
        }

        /// <summary>
        /// Same routing as GetObjectDrawingNumbers; the fallback is an empty list.
        /// </summary>
        public List<int> GetObjectDrawingIds(PlantObjectId objId)
        {
            if (objId.IsPlaced)
            {
                IdCollection drawingIds = RelationsManager.GetObjectDrawingIds((int)objId.RowId);
                if (drawingIds is not null)
                {
                    return drawingIds.ToList();
                }
            }
            else if (objId.IsNotPlaced && ACPDatabase is not null)
            {
                return ACPDatabaseInternal.GetObjectDrawingIds(objId);
            }
            return new List<int>();
        }

        /// <summary>
        /// Picks the table that holds a class's tag. An unknown class gives null, and a class
        /// without a base table gives itself. For P3d, with class C whose base is B: when B's own
        /// base is missing, PnPBase or EngineeringItems the result is C, otherwise B. For PnId the
        /// base B is returned when it has a Tag column, otherwise C.
        /// </summary>
        public string GetTagTableName(string className)
        {
            if (_pnpDatabase.Tables.Contains(className) == false)
            {
                return null;
            }

            PnPTable table = _pnpDatabase.Tables[className].BaseTable;
            if (table is null)
            {
                return className;
            }

            if (IsPiping)  // return table name for piping, but base table name for pid
            {
                if (table.BaseTable is null)
                {
                    return className;
                }

                if (String.Compare(table.BaseTable.Name, "PnPBase", true) == 0)
                {
                    return className;
                }

                if (String.Compare(table.BaseTable.Name, "EngineeringItems", true) == 0)
                {
                    return className;
                }
                return table.Name;
            }

            if (!table.AllColumns.Contains("Tag"))
            {
                return className;
            }

            return table.Name;
        }

        /// <summary>
        /// Null ids are invalid. Placed ids are checked in the project database. Other ids are
        /// valid only when an ACP database exists and its database holds the row.
        /// </summary>
        public bool IsObjectValid(PlantObjectId objectId)
        {
            if (objectId.IsNull)
            {
                return false;
            }

            if (objectId.IsPlaced)
            {
                return DatabaseUtils.IsObjectValid(_pnpDatabase, objectId.RowId);
            }

            return _acpDb != null && DatabaseUtils.IsObjectValid(_acpDb.PnPDatabase, objectId.RowId);
        }

        /// <summary>
        /// False without an ACP database with relationship types, and false when the two objects
        /// are already related by any relationship in either role. Otherwise the ACP database
        /// decides from the two class names.
        /// </summary>
        public bool CanRelateObjects(PlantObjectId ownerId, PlantObjectId ownedId)
        {
            if (ACPDatabase == null || !ACPDatabase.HasRelationshipTypesDefined)
            {
                return false;
            }

            foreach (Relationship rel in GetRelationships(ownerId, RelationshipRole.Both, false))
            {
                if (rel.RelatedPlantObjectId == ownedId)
                {
                    return false;
                }
            }

            string ownerClass = GetObjectClassName(ownerId);
            string ownedClass = GetObjectClassName(ownedId);

            return ACPDatabase.CanRelateObjects(ownerClass, ownedClass);
        }

        public Type GetObjectPropertyDataType(PlantObjectId plantObjectId, string propertyName)
        {
            string className = GetObjectClassName(plantObjectId);
            if (!string.IsNullOrEmpty(className))
            {
                return GetClassPropertyDataType(className, propertyName);
            }
            return null;
        }

        /// <summary>
        /// The column's declared type; null for an empty class name, or an unknown table or column.
        /// </summary>
        public Type GetClassPropertyDataType(string className, string propertyName)
        {
            if (string.IsNullOrEmpty(className))
            {
                return null;
            }

            if (_pnpDatabase.Tables.Contains(className))
            {
                PnPTable pnpTable = _pnpDatabase.Tables[className];
                if (pnpTable.AllColumns.Contains(propertyName))
                {
                    return pnpTable.AllColumns[propertyName].ColumnType;
                }
            }
            return null;
        }

        /// <summary>
        /// True when the tag is unused, incomplete, or used only by objId itself. A nozzle's tag is
        /// first combined with its owner through AssembleNozzleTag. The project database is checked
        /// before the ACP database, and a hit in the project database decides at once. rowId
        /// receives the row found using the tag, or -1.
        /// </summary>
        public bool IsTagUnique(PlantObjectId objId, string tagValue, out int rowId)
        {
            rowId = -1;

            if (string.IsNullOrEmpty(tagValue))
            {
                // Empty tags are never reported as duplicates.
                return true;
            }

            // Empty Tag Sequences can be duplicated
            if (!TagUtils.IsComplete(tagValue))
            {
                return true;
            }

            if (IsNozzle(objId))
            {
                PlantObjectId ownerId = GetNozzleOwner(objId);
                if (ownerId.IsValid)
                {
                    tagValue = TagUtils.AssembleNozzleTag(tagValue, ownerId);
                }
            }

            if (DatabaseUtils.IsTagValueUsed(_pnpDatabase, tagValue, out rowId))
            {
                return (rowId == objId.RowId);
            }

            if (_acpDb is null)
            {
                return true;
            }

            if (DatabaseUtils.IsTagValueUsed(_acpDb.PnPDatabase, tagValue, out rowId))
            {
                return (rowId == objId.RowId);
            }
            return true;
        }

        /// <summary>
        /// Placed ids check their class definition, with false passed as the second argument. Other
        /// ids are answered by the ACP database. An unresolvable class gives false.
        /// </summary>
        public bool HasProperty(PlantObjectId plantObjId, string propertyName)
        {
            if (plantObjId.IsPlaced)
            {
                IClassDefinition classDef = GetObjectClass(plantObjId);
                if (classDef is not null)
                {
                    return classDef.HasProperty(propertyName, false);
                }
            }
            else
            {
                return _acpDb.HasProperty(plantObjId, propertyName);
            }
            return false;
        }

        /// <summary>
        /// For PnId, unless an earlier attempt turned the live source off, the live
        /// symbol-and-style drawing is asked first. Its answer, even null, is final once the live
        /// list was read. Assembly or type load errors turn the live path off process-wide, other
        /// errors are logged, and both fall back to the manager.
        /// </summary>
        public TagFormat GetTagFormatByName(string tagFormatName)
        {
            if (string.IsNullOrEmpty(tagFormatName))
            {
                return null;
            }

            if (PartType == ProjectPartType.PnId && _liveSourceAvailable != false)
            {
                try
                {
                    TagFormat live = TryGetTagFormatByNameLive(tagFormatName, out bool sourceWorked);
                    if (sourceWorked)
                    {
                        return live;
                    }
                }
                catch (FileNotFoundException)
                {
                    _liveSourceAvailable = false;
                }
                catch (FileLoadException)
                {
                    _liveSourceAvailable = false;
                }
                catch (TypeLoadException)
                {
                    _liveSourceAvailable = false;
                }
                catch (Exception ex)
                {
                    Log.Error("[GetTagFormatByName]", ex);
                }
            }

            return TagFormatsManager?.GetTagFormatByName(tagFormatName);
        }

        ///<inheritdoc/>
        /// <param name="classDefinition">The base class (the most specific derived class of the class hierarchy)</param>
        public List<string> GetTagFormatNamesForClassHierarchy(IClassDefinition classDefinition)
        {
            List<string> result = [];
            if (classDefinition is null)
            {
                return result;
            }

            HashSet<string> names = new(StringComparer.Ordinal);

            if (PartType == ProjectPartType.PnId && _liveSourceAvailable != false)
            {
                try
                {
                    if (TryCollectTagFormatNamesForClassHierarchyLive(classDefinition, names))
                    {
                        return names.ToList();
                    }
                }
                catch (FileNotFoundException)
                {
                    _liveSourceAvailable = false;
                }
                catch (FileLoadException)
                {
                    _liveSourceAvailable = false;
                }
                catch (TypeLoadException)
                {
                    _liveSourceAvailable = false;
                }
                catch (Exception ex)
                {
                    Log.Error("[GetTagFormatNamesForClassHierarchy]", ex);
                }
            }

            for (IClassDefinition classDef = classDefinition; classDef is not null; classDef = classDef.BaseClass)
            {
                // Classes with no name are skipped; without a manager the loop runs but adds
                // nothing.
                if (string.IsNullOrEmpty(classDef.Name) || TagFormatsManager is null)
                {
                    continue;
                }
                foreach (string fmt in TagFormatsManager.GetTagFormatNamesForClass(classDef.Name))
                {
                    names.Add(fmt);
                }
            }

            return names.ToList();
        }

        /// <summary>
        /// Marked NoInlining, so the live-API types it references are resolved only when this
        /// method is JIT-compiled at call time. A missing assembly then surfaces as an exception
        /// inside the caller's try block.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private TagFormat TryGetTagFormatByNameLive(string tagFormatName, out bool sourceWorked)
        {
            sourceWorked = false;
            // Without a current PnId project part or its symbol-and-style drawing, the method
            // returns with sourceWorked false, and the caller falls back to the manager.
            Autodesk.ProcessPower.ProjectManager.Project project = ProjectUtils.GetCurrentProjectPnIdPart();
            if (project?.SymbolAndStyleDwg is null)
            {
                return null;
            }

            using var tr = project.SymbolAndStyleDwg.TransactionManager.StartTransaction(); // the tag formats read below stay open until it ends
            List<Autodesk.ProcessPower.TagFormats.TagFormat> live = StyleTagUtils.GetTagFormats(project.SymbolAndStyleDwg);
            // Reading the live list at all marks the live source as available for every instance,
            // even when no format matches.
            _liveSourceAvailable = true;
            sourceWorked = true;

            foreach (Autodesk.ProcessPower.TagFormats.TagFormat liveTag in live)
            {
                // Names are compared ordinally and case-sensitively, and the first match wins.
                // Only the name and format string are copied into the returned TagFormat.
                if (!string.Equals(liveTag.Name, tagFormatName, StringComparison.Ordinal))
                {
                    continue;
                }

                return new TagFormat(liveTag.Name, liveTag.FormatString);
            }

            return null;
        }

        /// <summary>
        /// NoInlining for the same reason as TryGetTagFormatByNameLive. It returns false only when
        /// there is no PnId project or symbol-and-style drawing; otherwise it adds the name of
        /// every live format whose ClassName matches a class in the chain and returns true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool TryCollectTagFormatNamesForClassHierarchyLive(IClassDefinition classDefinition, HashSet<string> names)
        {
            Autodesk.ProcessPower.ProjectManager.Project project = ProjectUtils.GetCurrentProjectPnIdPart();
            if (project?.SymbolAndStyleDwg is null)
            {
                return false;
            }

            using var tr = project.SymbolAndStyleDwg.TransactionManager.StartTransaction(); // the tag formats read below stay open until it ends
            List<Autodesk.ProcessPower.TagFormats.TagFormat> live = StyleTagUtils.GetTagFormats(project.SymbolAndStyleDwg);
            _liveSourceAvailable = true;

            for (IClassDefinition classDef = classDefinition; classDef is not null; classDef = classDef.BaseClass)
            {
                foreach (Autodesk.ProcessPower.TagFormats.TagFormat liveTag in live)
                {
                    if (!string.Equals(liveTag.ClassName, classDef.Name, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    names.Add(liveTag.Name);
                }
            }

            return true;
        }

        /// <summary>
        /// Gathers (object id, text value) pairs for every row of the class and its descendant
        /// classes whose property is not empty, from the project database and, when includeACP is
        /// set, the ACP database. Empty arguments give an empty list. Load errors end the scan
        /// silently, other errors are logged, and whatever was collected so far is returned.
        /// </summary>
        public List<(PlantObjectId ObjectId, string Value)> GetAllNonEmptyValuesInClassColumn(string className, string propertyName, bool includeACP)
        {
            List<(PlantObjectId ObjectId, string Value)> result = [];

            if (string.IsNullOrEmpty(className) || string.IsNullOrEmpty(propertyName))
            {
                return result;
            }

            List<string> namesToScan = [];
            try
            {
                IClassDefinition classDef = GetClassDefinition(className);
                if (classDef is not null)
                {
                    // Descendants are added in pre-order; a class that cannot be resolved, or
                    // whose lookup throws, is still scanned under its own name.
                    AddClassNameAndDescendants(classDef, namesToScan);
                }
                else
                {
                    namesToScan.Add(className);
                }
            }
            catch
            {
                namesToScan.Add(className);
            }

            try
            {
                TryCollectAllNonEmptyValuesFromClassesLive(namesToScan, propertyName, includeACP, result);
            }
            catch (FileNotFoundException)
            {
            }
            catch (FileLoadException)
            {
            }
            catch (TypeLoadException)
            {
            }
            catch (Exception ex)
            {
                Log.Error("[GetAllNonEmptyValuesInClassColumn]", ex);
            }

            return result;
        }

        /// <summary>
        /// Maps row id to the text of a non-empty property value for one table; a later row with
        /// the same id overwrites an earlier one. Errors are swallowed or logged, and the partial
        /// result is returned.
        /// </summary>
        public Dictionary<int, string> GetNonEmptyColumnValuesByRowId(string tableName, string propertyName)
        {
            Dictionary<int, string> result = new();
            if (string.IsNullOrEmpty(tableName) || string.IsNullOrEmpty(propertyName))
            {
                return result;
            }

            try
            {
                CollectNonEmptyColumnValuesByRowIdLive(tableName, propertyName, result);
            }
            catch (FileNotFoundException)
            {
            }
            catch (FileLoadException)
            {
            }
            catch (TypeLoadException)
            {
            }
            catch (Exception ex)
            {
                Log.Error("[GetNonEmptyColumnValuesByRowId]", ex);
            }

            return result;
        }

        /// <summary>
        /// Returns without results when the table or column is unknown. Otherwise it reads every
        /// row through a data view, skips null values and values whose text is empty, and skips any
        /// row that throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CollectNonEmptyColumnValuesByRowIdLive(string tableName, string propertyName, Dictionary<int, string> result)
        {
            if (!_pnpDatabase.Tables.Contains(tableName))
            {
                return;
            }

            if (!_pnpDatabase.Tables[tableName].AllColumns.Contains(propertyName))
            {
                return;
            }

            PnPTableQuerySpecification qs = new(tableName);
            PnPQueryDefinition qd = new()
            {
                QuerySpecification = qs
            };
            using PnPDataView view = new(new PnPQuery(_pnpDatabase, qd));
            for (int i = 0; i < view.Count; i++)
            {
                try
                {
                    PnPRowView rowView = (PnPRowView)view[i];
                    if (rowView.IsNull(propertyName))
                    {
                        continue;
                    }

                    string stringValue = rowView[propertyName]?.ToString();
                    if (!string.IsNullOrEmpty(stringValue))
                    {
                        result[rowView.RowId] = stringValue;
                    }
                }
                catch
                {
                    // Skip this row; continue.
                }
            }
        }

        /// <summary>
        /// Pre-order walk: a class comes before its children. Example: A with children B and C, and
        /// D under B, gives [A, B, D, C]. A definition without a name adds nothing below it.
        /// </summary>
        private static void AddClassNameAndDescendants(IClassDefinition def, List<string> names)
        {
            if (def is null || string.IsNullOrEmpty(def.Name))
            {
                return;
            }

            names.Add(def.Name);
            ReadOnlyCollection<IClassDefinition> derived = def.GetDerivedClasses();
            if (derived is null)
            {
                return;
            }

            foreach (IClassDefinition child in derived)
            {
                AddClassNameAndDescendants(child, names);
            }
        }

        /// <summary>
        /// Scans each class in turn. Row ids are de-duplicated separately for the project scan and
        /// the ACP scan, so an object found again under a later class in the list is reported only
        /// once per database.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TryCollectAllNonEmptyValuesFromClassesLive(
            List<string> classNames,
            string propertyName,
            bool includeACP,
            List<(PlantObjectId ObjectId, string Value)> result)
        {
            HashSet<int> seenMain = [];
            HashSet<int> seenAcp = [];

            foreach (string cn in classNames)
            {
                // With includeACP false the project database is always scanned. It is also scanned
                // when the ACP database is missing, because the null-conditional then yields null,
                // which differs from _pnpDatabase.
                if (!includeACP || _acpDb?.PnPDatabase != _pnpDatabase) // the ACP database is the part's own: one scan, typed by the ACP
                CollectAllNonEmptyValuesFromOneDbLive(
                    _pnpDatabase, cn, propertyName,
                    _ => PlantObjectType.Dynamic,
                    result,
                    seenMain);

                if (includeACP && _acpDb is not null)
                {
                    // The lambda captures this local, so the type lookup uses the ACP instance
                    // that was current when the scan started.
                    ACPDatabase localAcp = _acpDb;
                    CollectAllNonEmptyValuesFromOneDbLive(
                        localAcp.PnPDatabase, cn, propertyName,
                        rowId =>
                        {
                            try
                            {
                                // Rows whose type cannot be read from the ACP database are
                                // reported as Static.
                                return localAcp.GetObjectType(rowId);
                            }
                            catch
                            {
                                return PlantObjectType.Static;
                            }
                        },
                        result,
                        seenAcp);
                }
            }
        }

        /// <summary>
        /// The table must exist and have both the property column and PnPID, otherwise nothing is
        /// added. For each new, non-empty row it reads the row's class name and GUID, leaving them
        /// null when reading fails, and asks objTypeForRow for the object type. Failing rows are
        /// skipped, and a failing query is logged as a warning.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void CollectAllNonEmptyValuesFromOneDbLive(
            PnPDatabase db,
            string tableName,
            string propertyName,
            Func<int, PlantObjectType> objTypeForRow,
            List<(PlantObjectId ObjectId, string Value)> result,
            HashSet<int> seenRowIds)
        {
            if (db is null)
            {
                return;
            }

            if (!db.Tables.Contains(tableName))
            {
                return;
            }

            PnPTable table = db.Tables[tableName];
            if (!table.AllColumns.Contains(propertyName))
            {
                return;
            }

            if (!table.AllColumns.Contains("PnPID"))
            {
                return;
            }

            try
            {
                PnPTableQuerySpecification qs = new(tableName);
                PnPQueryDefinition qd = new()
                {
                    QuerySpecification = qs
                };

                using PnPDataView view = new(new PnPQuery(db, qd));
                for (int i = 0; i < view.Count; i++)
                {
                    try
                    {
                        PnPRowView rowView = (PnPRowView)view[i];
                        int rowId = rowView.RowId;
                        // HashSet.Add returns false for an id already seen, which skips rows
                        // reported by an earlier class in the same database.
                        if (!seenRowIds.Add(rowId))
                        {
                            continue;
                        }

                        if (rowView.IsNull(propertyName))
                        {
                            continue;
                        }

                        string stringValue = rowView[propertyName]?.ToString();
                        if (string.IsNullOrEmpty(stringValue))
                        {
                            continue;
                        }

                        string actualClass = null;
                        string rowGuid = null;
                        try
                        {
                            PnPRow row = db.GetRow(rowId);
                            if (row is not null)
                            {
                                actualClass = row.ClassName;
                                rowGuid = row.RowGuid.ToString();
                            }
                        }
                        catch
                        {
                        }

                        result.Add((
                            new PlantObjectId(rowId, rowGuid, objTypeForRow(rowId), actualClass),
                            stringValue));
                    }
                    catch
                    {
                        // Skip row.
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn($"[CollectAllNonEmptyValuesFromOneDbLive] {tableName}.{propertyName}: {ex.Message}");
            }
        }

        /// <inheritdoc/>
        public List<TagFormat> GetAllTagFormatsInUse()
        {
            List<TagFormat> result = [];
            IClassDefinition topClassDef = GetRootClassDefinition();

            CollectClassesTagFormat(topClassDef, result);
            return result;
        }
        /// <summary>
        /// Attaches the parts repository to the project database; failures are only logged, and
        /// _partsRep is not touched.
        /// </summary>
        public void AttachPartsRepository()
        {
            try
            {
                PartsRepository.AttachedRepository(_pnpDatabase, false);
            }
            catch (Exception ex)
            {
                Log.Error("[AttachPartsRepository]", ex);
            }
        }
        #region  IClassDefinitionOperations

        /// <summary>
        /// Thin public forwarders to the column checks further down, which throw
        /// ArgumentNullException for empty names.
        /// </summary>
        public bool IsPropertyReadOnly(string className, string propertyName)
        {
            return IsColumnReadOnly(className, propertyName);
        }

        public bool IsPropertyUserVisible(string className, string propertyName)
        {
            return IsColumnUserVisible(className, propertyName);
        }

        public bool IsSystemProperty(string className, string propertyName)
        {
            return IsSystemColumn(className, propertyName);
        }

        /// <summary>
        /// An object whose class cannot be resolved counts as read-only.
        /// </summary>
        public bool IsObjectPropertyReadOnly(PlantObjectId plantObjectId, string propertyName)
        {
            string className = GetObjectClassName(plantObjectId);
            if (string.IsNullOrEmpty(className))
            {
                return true;
            }

            if (IsColumnReadOnly(className, propertyName))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a new definition on every call, with the root as parent, and does not cache it;
        /// null when the P3dConnector table is absent.
        /// </summary>
        public IClassDefinition CreateP3DConnectorClassDefinition()
        {
            if (_pnpDatabase.Tables.Contains("P3dConnector"))
            {
                PnPTable pnpTable = _pnpDatabase.Tables["P3dConnector"];
                return new ClassDefinition(this, pnpTable, GetRootClassDefinition());
            }
            return null;
        }

        #endregion

        #region Internal methods

        public PnPDatabase PnPDatabase => _pnpDatabase;

        /// <summary>
        /// Created on first use and kept afterwards. It is built on the ACP database when that one
        /// sits on the project's own PnPDatabase, and otherwise on the PnPDatabase alone. Loading
        /// an ACP database later does not change which kind was built.
        /// </summary>
        internal RelationsManager RelationsManager
        {
            get
            {
                if (_relationsManager is not null)
                {
                    return _relationsManager;
                }

                _relationsManager = ACPDatabaseInternal is null || ACPDatabaseInternal.PnPDatabase != _pnpDatabase ?
                    new AcRelationsManager(_pnpDatabase, _useCache) :
                    new AcRelationsManager(ACPDatabaseInternal, _useCache);
                return _relationsManager;
            }
        }

        public ACPDatabase ACPDatabaseInternal => _acpDb;

        /// <summary>
        /// Built once from the PnPDrawings and PnPDrawingCategories tables, with the root as
        /// parent, and reused afterwards; RefreshClassHierarchy does not clear it.
        /// </summary>
        internal DrawingsClassDefinition GetDrawingsClassDefinitionInternal()
        {
            if (_drawingsDefinition is not null)
            {
                return _drawingsDefinition;
            }

            PnPTable table = _pnpDatabase.Tables["PnPDrawings"];
            PnPTable categoriesTable = _pnpDatabase.Tables["PnPDrawingCategories"];
            _drawingsDefinition = new DrawingsClassDefinition(this, categoriesTable, table, GetRootClassDefinition());

            return _drawingsDefinition;
        }

        /// <summary>
        /// Compares the undecorated column name with "Tag", ignoring case; a null column throws.
        /// </summary>
        internal bool IsTagColumn(PnPColumn column)
        {
            if (column is null)
            {
                throw new ArgumentNullException(nameof(column));
            }

            return StringUtils.GetUndecoratedColumnName(column.Name).Equals("Tag", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Looks up a display name in this order: the localization manager (PnPDrawings columns
        /// under "General"), the column's DisplayName attribute, then the raw columnName. An
        /// unknown table or column returns columnName unchanged. With decoration the class display
        /// name is prefixed: for table Pump and column Tag with no translations or attributes the
        /// result is "Pump.Tag". Empty arguments throw ArgumentNullException.
        /// </summary>
        internal string GetLocalizedPropertyDisplayName(string tableName, string columnName, bool decorateWithClassDisplayName)
        {
            if (string.IsNullOrEmpty(tableName))
            {
                throw new ArgumentNullException(nameof(tableName));
            }

            if (string.IsNullOrEmpty(columnName))
            {
                throw new ArgumentNullException(nameof(columnName));
            }

            if (_pnpDatabase.Tables.Contains(tableName) == false)
            {
                return columnName;
            }

            PnPTable table = _pnpDatabase.Tables[tableName];
            string undecoratedColName = StringUtils.GetUndecoratedColumnName(columnName);

            if (!table.AllColumns.Contains(undecoratedColName))
            {
                return columnName;
            }

            string propDisplayName = null;

            if (ProjectLocalizationManager is not null)
            {
                if (table.Name.Equals("PnPDrawings"))
                {
                    propDisplayName = ProjectLocalizationManager.GetDrawingPropertyDisplayName("General", undecoratedColName);
                }
                else
                {
                    propDisplayName = ProjectLocalizationManager.GetClassPropertyDisplayName(table.Name, undecoratedColName, IsPiping);
                }
            }

            if (string.IsNullOrEmpty(propDisplayName))
            {
                propDisplayName = table.GetColumnAttribute(undecoratedColName, Autodesk.ProcessPower.DataObjects.PnPDatabase.DisplayNameAttribute);
            }

            if (string.IsNullOrEmpty(propDisplayName))
            {
                // PnId displays the blue box with the instruction contained in the column 'Description'.
                // If it is empty (as it is the case for many PnP properties), the PnId tool uses the
                // property name. Here we mimic the same behavior if there is no locale name.
                propDisplayName = columnName;
            }

            if (decorateWithClassDisplayName && (!(string.IsNullOrEmpty(propDisplayName))))
            {
                string classDisplayName = GetLocalizedClassDisplayName(table);
                if (!string.IsNullOrEmpty(classDisplayName))
                {
                    propDisplayName = classDisplayName + '.' + propDisplayName;
                }
            }

            return propDisplayName;
        }

        internal PnPTable GetDrawingsTable()
        {
            if (_pnpDatabase.Tables.Contains("PnPDrawings"))
            {
                return _pnpDatabase.Tables["PnPDrawings"];
            }
            return null;
        }

        /// <summary>
        /// Unknown tables or columns count as editable. A regular column is read-only when its own
        /// flag or its ISREADONLY attribute says so, the attribute compared with "True" ignoring
        /// case. An extension column is editable only when the external links manager exists and
        /// answers false; no manager, or a null answer, means read-only.
        /// </summary>
        internal bool IsColumnReadOnly(string tableName, string columnName)
        {
            if (string.IsNullOrEmpty(tableName))
            {
                throw new ArgumentNullException(nameof(tableName));
            }

            if (string.IsNullOrEmpty(columnName))
            {
                throw new ArgumentNullException(nameof(columnName));
            }

            if (_pnpDatabase.Tables.Contains(tableName) == false)
            {
                return false;
            }

            PnPTable table = _pnpDatabase.Tables[tableName];
            string undecoratedColName = StringUtils.GetUndecoratedColumnName(columnName);

            // For the class A.B only the column B should be defined in the schema properties.
            // If the schema properties contain two table columns named "A" and "B" then
            // we have a malicious schema properties as updating the value of "B" would
            // also update the value of "A". Some columns of the grid wouldn't be editable
            // in this case but the XML wouldn't be a valid schema.
            //
            // In other words we need to strip everything away before the last dot.

            if (!table.AllColumns.Contains(undecoratedColName))
            {
                return false;
            }

            PnPColumn column = table.AllColumns[undecoratedColName];

            if (column.IsExtensionColumn == false)
            {
                return column.IsReadOnly || String.Compare(table.GetColumnAttribute(undecoratedColName, "ISREADONLY"), bool.TrueString, true) == 0;
            }
            else
            {
                if (_externalLinksMng is null)
                {
                    return true;
                }

                bool? readonlyValue = _externalLinksMng.IsExtensionColumnReadOnly(tableName, undecoratedColName);
                return !readonlyValue.HasValue || readonlyValue.Value;
            }
        }

        /// <summary>
        /// Unknown tables or columns are not system columns; otherwise the column's IsSystem flag
        /// decides.
        /// </summary>
        internal bool IsSystemColumn(string tableName, string columnName)
        {
            if (string.IsNullOrEmpty(tableName))
            {
                throw new ArgumentNullException(nameof(tableName));
            }

            if (string.IsNullOrEmpty(columnName))
            {
                throw new ArgumentNullException(nameof(columnName));
            }

            if (_pnpDatabase.Tables.Contains(tableName) == false)
            {
                return false;
            }

            PnPTable table = _pnpDatabase.Tables[tableName];
            string undecoratedColName = StringUtils.GetUndecoratedColumnName(columnName);

            if (!table.AllColumns.Contains(undecoratedColName))
            {
                return false;
            }

            return table.AllColumns[undecoratedColName].IsSystem;
        }

        /// <summary>
        /// A column is visible when its ISHIDDEN attribute is not "True" and it is PnPID, not a
        /// system column, or unique. A system column that is not unique is hidden, while a unique
        /// system column stays visible. AcquisitionProperties is always hidden, and unknown columns
        /// give false.
        /// </summary>
        internal bool IsColumnUserVisible(string tableName, string columnName)
        {
            if (string.IsNullOrEmpty(tableName))
            {
                throw new ArgumentNullException(nameof(tableName));
            }

            if (string.IsNullOrEmpty(columnName))
            {
                throw new ArgumentNullException(nameof(columnName));
            }

            if (_pnpDatabase.Tables.Contains(tableName) == false)
            {
                return false;
            }

            PnPTable table = _pnpDatabase.Tables[tableName];
            string undecoratedColName = StringUtils.GetUndecoratedColumnName(columnName);

            if (!table.AllColumns.Contains(undecoratedColName))
            {
                return false;
            }

            if ("AcquisitionProperties".Equals(undecoratedColName))
            {
                return false;        // hack for acp internal property name            
            }

            PnPColumn pnPColumn = table.AllColumns[undecoratedColName];

            return ((string.Compare(table.GetColumnAttribute(undecoratedColName, "ISHIDDEN"), bool.TrueString, true) != 0)
                                && ((undecoratedColName == PnPDatabase.PnPID)
                                    || (!pnPColumn.IsSystem) // return false if system - return true if not a system oclumn
                                    || pnPColumn.IsUnique)); //no system or unique as well
        }
        /// <summary>
        /// Same rule as IsColumnUserVisible, but using the ISHIDDENINAREAVIEW attribute.
        /// </summary>
        internal bool IsColumnUserVisibleInAreaView(string tableName, string columnName)
        {
            if (string.IsNullOrEmpty(tableName))
            {
                throw new ArgumentNullException(nameof(tableName));
            }

            if (string.IsNullOrEmpty(columnName))
            {
                throw new ArgumentNullException(nameof(columnName));
            }

            if (_pnpDatabase.Tables.Contains(tableName) == false)
            {
                return false;
            }

            PnPTable table = _pnpDatabase.Tables[tableName];
            string undecoratedColName = StringUtils.GetUndecoratedColumnName(columnName);

            if (!table.AllColumns.Contains(undecoratedColName))
            {
                return false;
            }

            if ("AcquisitionProperties".Equals(undecoratedColName))
            {
                return false;        // hack for acp internal property name            
            }

            PnPColumn pnPColumn = table.AllColumns[undecoratedColName];

            return ((string.Compare(table.GetColumnAttribute(undecoratedColName, "ISHIDDENINAREAVIEW"), bool.TrueString, true) != 0)
                  && ((undecoratedColName == PnPDatabase.PnPID)
                      || (!pnPColumn.IsSystem) // return false if system - return true if not a system oclumn
                      || pnPColumn.IsUnique)); //no system or unique as well
        }

        /// <summary>
        /// True when the table's ISSYSTEM attribute equals "True", ignoring case.
        /// </summary>
        internal static bool IsSystemTable(PnPTable table)
        {
            return String.Equals(table.GetTableAttributeValue("ISSYSTEM"), bool.TrueString, StringComparison.InvariantCultureIgnoreCase);
        }

        #endregion

        #region Pid Style Definitions

        /// <summary>
        /// Loaded by the one-time tag format initialization, and only for PnId with the file
        /// present. Once that initialization has run, a null value stays null, because later calls
        /// return early.
        /// </summary>
        public PIDStyleDefinitions PIDStyleDefinitions
        {
            get
            {
                if (_pidStyleDefinitions is null)
                {
                    InitializeTagFormatManager();
                }
                return _pidStyleDefinitions;
            }
        }

        /// <summary>
        /// Same one-time load as PIDStyleDefinitions, from PIDSymbolImages.xml; load errors only
        /// get logged.
        /// </summary>
        public PIDSymbolImages PIDSymbolImages
        {
            get
            {
                if (_pidSymbolImages is null)
                {
                    InitializeTagFormatManager();
                }
                return _pidSymbolImages;
            }
        }




        /// <summary>
        /// True as soon as any id in the list belongs to a graphical class; an empty list gives
        /// false.
        /// </summary>
        public bool IsGraphicalClass(List<PlantObjectId> plantObjectIdCollection)
        {
            foreach (PlantObjectId objId in plantObjectIdCollection)
            {
                if (IsGraphicalClass(objId))
                {
                    return true;
                }
            }
            return false;
        }



        /// <summary>
        /// Invalid ids, or ids whose class cannot be resolved, are not graphical.
        /// </summary>
        public bool IsGraphicalClass(PlantObjectId plantObjectId)
        {
            return plantObjectId.IsValid && IsGraphicalClass(GetObjectClass(plantObjectId));
        }

        /// <summary>
        /// Classes of the PipeLineGroup, SignalLineGroup, PipeLines and SignalLines families always
        /// count as graphical; all other classes are checked through their graphical style name.
        /// </summary>
        public bool IsGraphicalClass(IClassDefinition clsDef)
        {
            if (clsDef is null)
            {
                return false;
            }

            // Hack!
            // Some PnId line classes don't have symbols defined, and this will be considered as non graphical by the next calls below!
            if (clsDef.IsKindOf("PipeLineGroup") || clsDef.IsKindOf("SignalLineGroup") || clsDef.IsKindOf("PipeLines") || clsDef.IsKindOf("SignalLines"))
            {
                return true;
            }

            return IsGraphicalClass(clsDef.Name, clsDef.GraphicalStyleName);
        }
        #endregion

        /// <summary>
        /// False when either name is empty. When no style definitions are loaded the answer is
        /// true; otherwise it is true only if the definitions contain an entry for this class and
        /// style.
        /// </summary>
        public bool IsGraphicalClass(string className, string graphicalStyleName)
        {
            if (string.IsNullOrEmpty(className) || string.IsNullOrEmpty(graphicalStyleName))
            {
                return false;
            }

            bool result = true;
            if (PIDStyleDefinitions is not null && (PIDStyleDefinitions[className, graphicalStyleName] is null))
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Triggers the one-time initialization. The result is null when the PnId formats file is
        /// missing or fails to load, or when a P3d database has no PnPTagFormat table.
        /// </summary>
        private TagFormatsManager TagFormatsManager
        {
            get
            {
                if (_tagEditingStatus is null)
                {
                    InitializeTagFormatManager();
                }
                return _tagFormatsMng;
            }
        }

        /// <summary>
        /// Example: project folder P gives P\ACPlantTools\ACPProcessPower.dcf for PnId and
        /// P\ACPlantTools\ACPPiping.dcf for P3d; other part types give null.
        /// </summary>
        private static string AssembleACPDatabaseFilePath(string projectPath, ProjectPartType projectPartType)
        {
            string dirPath = Path.Combine(projectPath, "ACPlantTools");
            return projectPartType == ProjectPartType.PnId ? Path.Combine(dirPath, "ACPProcessPower.dcf") :
                projectPartType == ProjectPartType.P3d ? Path.Combine(dirPath, "ACPPiping.dcf") : null;
        }

        /// <summary>
        /// Same file names directly in the project folder, the place MigrateACPDatabase checks when
        /// the ACPlantTools file is absent.
        /// </summary>
        private static string AssembleACPDatabaseOldFilePath(string projectPath, ProjectPartType projectPartType)
        {
            return projectPartType == ProjectPartType.PnId ? Path.Combine(projectPath, "ACPProcessPower.dcf") :
                projectPartType == ProjectPartType.P3d ? Path.Combine(projectPath, "ACPPiping.dcf") : null;
        }

        /// <summary>
        /// Location of the PnId style definitions file inside the project's ACPlantTools folder.
        /// </summary>
        public static string AssemblePIDStyleDefinitionsFilePath(string projectPath)
        {
            return Path.Combine(Path.Combine(projectPath, "ACPlantTools"), "PIDStyleDefinitions.xml");
        }

        public static string AssemblePIDSymbolImagesFilePath(string projectPath)
        {
            return Path.Combine(Path.Combine(projectPath, "ACPlantTools"), "PIDSymbolImages.xml");
        }

        public static string AssemblePIDTagFormatsFilePath(string projectPath)
        {
            return Path.Combine(Path.Combine(projectPath, "ACPlantTools"), "PIDTagFormats.xml");
        }

        /// <summary>
        /// Location in the project folder itself, tried when ACPlantTools has no PIDTagFormats.xml.
        /// </summary>
        private static string AssemblePIDTagFormatsFilePath_Old(string projectPath)
        {
            return Path.Combine(projectPath, "PIDTagFormats.xml");
        }

        /// <summary>
        /// Adds every descendant class, recursing depth-first; a name that is already present makes
        /// Dictionary.Add throw ArgumentException.
        /// </summary>
        private static void AddDerivedClassesToDict(Dictionary<string, string> dict, IClassDefinition clsDef)
        {
            ReadOnlyCollection<IClassDefinition> derivedClasses = clsDef.GetDerivedClasses();
            foreach (IClassDefinition derivedClass in derivedClasses)
            {
                dict.Add(derivedClass.Name, null);
                AddDerivedClassesToDict(dict, derivedClass);
            }
        }

        /// <summary>
        /// Runs once per object. For PnId it loads tag formats from ACPlantTools or, failing that,
        /// the project folder, checks that every class format exists, and then loads style
        /// definitions and symbol images. For P3d it reads the PnPTagFormat table. Later steps
        /// overwrite the status, so Ready tag formats with a missing style file end as
        /// TagFormatFileMissing. Other part types stay EditingDisabled.
        /// </summary>
        private void InitializeTagFormatManager()
        {
            if (_tagEditingStatus is not null)
            {
                return;
            }

            TagEditingStatus.Status tagEditingStatus = TagEditingStatus.Status.EditingDisabled;
            string className = null;
            string missingTagFormat = null;
            if (PartType == ProjectPartType.PnId)
            {
                string filePath = AssemblePIDTagFormatsFilePath(_projectPath);

                // File existence is checked through PTZipFileManager on the project path rather
                // than directly on disk.
                PTZipFileManager zipMgr = new PTZipFileManager(_projectPath);
                bool fileExists = zipMgr.FileExists(filePath);

                if ((string.IsNullOrEmpty(filePath) == false) && (fileExists == false))
                {
                    filePath = AssemblePIDTagFormatsFilePath_Old(_projectPath);
                    fileExists = zipMgr.FileExists(filePath);
                }

                if (string.IsNullOrEmpty(filePath) == false && fileExists)
                {
                    try
                    {
                        _tagFormatsMng = new TagFormatsManager(filePath, _projectPath);
                        if (!CheckClassesTag(_tagFormatsMng, GetRootClassDefinition(), out className, out missingTagFormat))
                        {
                            tagEditingStatus = TagEditingStatus.Status.TagFormatsAreMissing;
                            if (!string.IsNullOrEmpty(className))
                            {
                                // The status reports the class by its localized display name,
                                // while missingTagFormat keeps the raw format name.
                                className = GetLocalizedClassDisplayName(className);
                            }
                        }
                        else
                        {
                            tagEditingStatus = TagEditingStatus.Status.Ready;
                        }
                    }
                    catch (Exception ex)
                    {
                        tagEditingStatus = TagEditingStatus.Status.TagFormatFileLoadFailed;
                        Log.Error("[TagFormatsManager] - PID", ex);
                    }
                }
                else
                {
                    tagEditingStatus = TagEditingStatus.Status.TagFormatFileMissing;
                }

                string pidStyleDefinitionFile = AssemblePIDStyleDefinitionsFilePath(_projectPath);
                bool pidStyleDefinitionsExist = zipMgr.FileExists(pidStyleDefinitionFile);

                if ((string.IsNullOrEmpty(pidStyleDefinitionFile) == false) && pidStyleDefinitionsExist)
                {
                    try
                    {
                        _pidStyleDefinitions = PIDStyleDefinitions.Instance.Load(pidStyleDefinitionFile, _projectPath);
                    }
                    catch (Exception ex)
                    {
                        tagEditingStatus = TagEditingStatus.Status.TagFormatFileLoadFailed;
                        Log.Error("[TagFormatsManager] - PID, StyleDefinitions", ex);
                    }
                }
                else
                {
                    tagEditingStatus = TagEditingStatus.Status.TagFormatFileMissing;
                }

                // Symbol images are optional: a missing file or a load error leaves the status as
                // it was.
                try
                {
                    string pidSymbolImagesFile = AssemblePIDSymbolImagesFilePath(_projectPath);
                    if ((string.IsNullOrEmpty(pidSymbolImagesFile) == false) && zipMgr.FileExists(pidSymbolImagesFile))
                    {
                        _pidSymbolImages = PIDSymbolImages.Instance.Load(pidSymbolImagesFile, _projectPath);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("[TagFormatsManager] - PID, SymbolImages", ex);
                }
            }
            else if (PartType == ProjectPartType.P3d)
            {
                try
                {
                    // A P3d database without the PnPTagFormat table leaves the status
                    // EditingDisabled and the manager null.
                    if (_pnpDatabase.Tables.Contains("PnPTagFormat"))
                    {
                        PnPTable table = _pnpDatabase.Tables["PnPTagFormat"];
                        _tagFormatsMng = new TagFormatsManager(table);
                        tagEditingStatus = TagEditingStatus.Status.Ready;
                    }
                }
                catch (Exception ex)
                {
                    tagEditingStatus = TagEditingStatus.Status.TagFormatTableDefinitionError;
                    Log.Error("[TagFormatsManager] - Piping", ex);
                }
            }
            // Creating the status object marks initialization as done, whatever the outcome.
            _tagEditingStatus = new TagEditingStatus(tagEditingStatus, className, missingTagFormat);
        }

        /// <summary>
        /// Depth-first check from clsDef. Each class whose format name is not blank after removing
        /// spaces must resolve in the manager; the first that does not is reported with its format
        /// name, and false is returned. Example: a format name of "  " becomes "" and is skipped.
        /// </summary>
        private static bool CheckClassesTag(TagFormatsManager tagsMng, IClassDefinition clsDef, out string className, out string missingTagFormat)
        {
            className = null;
            missingTagFormat = null;
            string formatName = clsDef.TagFormatName;

            if (!string.IsNullOrEmpty(formatName))
            {
                if (formatName.Replace(" ", "").Length > 0)
                {
                    if (tagsMng.GetTagFormat(formatName) is null)
                    {
                        // missing tag format
                        className = clsDef.Name;
                        missingTagFormat = formatName;
                        return false;
                    }
                }
            }

            foreach (ClassDefinition derivedClassDef in clsDef.GetDerivedClasses())
            {
                if (!CheckClassesTag(tagsMng, derivedClassDef, out className, out missingTagFormat))
                {
                    return false;
                }
            }

            return true;
        }

        // The ACP database can only be migrated into the Processpower.dcf once
        // This is checked by the existance of the migration sentinel file.
        private void MigrateACPDatabase(string projectPath, ACPDatabase migrateIntoDb)
        {
            if ((string.IsNullOrEmpty(projectPath)) || (migrateIntoDb is null))
            {
                return;
            }

            ACPDatabase migrateFromDb = null;
            string filePath = AssembleACPDatabaseFilePath(projectPath, PartType);

            // The ACPlantTools location is preferred; the old path in the project folder is used
            // when that file does not exist.
            if (string.IsNullOrEmpty(filePath) || (!File.Exists(filePath)))
            {
                filePath = AssembleACPDatabaseOldFilePath(projectPath, PartType);
            }

            // Probe for the migrated sentinel 
            string migrationSentinelStr = filePath + ".Migrated";
            // An existing sentinel also skips MigrateRemoveACPRelationShips at the end.
            if (File.Exists(migrationSentinelStr))
            {
                // Migration has already been performed so now just return
                return;
            }

            // With no old ACP file only the relationship cleanup at the end runs, and no sentinel
            // is created.
            if (!string.IsNullOrEmpty(filePath) && (File.Exists(filePath)))
            {
                // The field also lets Dispose delete the lock file if the migration below throws.
                _migrationLock = filePath + ".MigrationInProgress";

                // the Locking is to prevent multiple processes trying to migrate at the same time on project open
                while (File.Exists(_migrationLock))
                {
                    // Probe for the migrated sentinel - if we can exit with that true just delete the lock we did not need it, another
                    // process beat us.
                    if (File.Exists(migrationSentinelStr))
                    {
                        File.Delete(_migrationLock);
                        _migrationLock = null;
                    }
                }

                // only create classes and migrate data IF NEEDED
                if (migrateIntoDb.NeedToMigrate)
                {
                    migrateIntoDb.EnsureMigratedPnpIdsTable();  // ensure the migration infrastructure is in place in case we are using a new processpower.dcf

                    //Create the sentinel
                    using (FileStream fs = File.Create(_migrationLock))
                    {
                        // The lock file only holds a short text marker; nothing in this class
                        // reads its content.
                        byte[] info = new UTF8Encoding(true).
                            GetBytes("Migration In Progress.");
                        fs.Write(info, 0, info.Length);
                    }

                    // Open the database.
                    migrateFromDb = new ACPDatabase(filePath, this, false);
                    migrateFromDb.NPOxUtils = NPOxUtils;

                    //Do the migration
                    migrateIntoDb.MigrateACPDatabase(migrateFromDb);
                    migrateFromDb.Dispose();
                    migrateFromDb = null;

                    // Remove the no longer needed lock file
                    File.Delete(_migrationLock);
                    _migrationLock = null;
                }

                // rename/delete the old file
                if (!string.IsNullOrEmpty(filePath) && (File.Exists(filePath)))
                {
                    try
                    {
                        // Renaming turns the old file into the sentinel, so the next project open
                        // returns at the sentinel check.
                        File.Move(filePath, migrationSentinelStr);
                    }
                    catch (Exception)
                    {
                        // Done this way to ensure we don't loop and remigrate
                        using (StreamWriter sw = new StreamWriter(migrationSentinelStr))
                        {
                            DateTime now = DateTime.Now;
                            sw.WriteLine("Migrated into Processpower.dcf: " + now.ToString());
                        }
                    }
                }
            }
            // Runs after a migration, or when there was no old file at all.
            migrateIntoDb.MigrateRemoveACPRelationShips();
        }

        /// <summary>
        /// Creates the ACP database on the project's own PnPDatabase, hands it the loader helper,
        /// and migrates any old standalone file into it. If migration throws, _acpDb stays set but
        /// the static reference is not updated.
        /// </summary>
        private void LoadACPDatabase(string projectPath)
        {
            _acpDb = new ACPDatabase(_pnpDatabase, this, true);
            _acpDb.NPOxUtils = NPOxUtils;
            MigrateACPDatabase(projectPath, _acpDb);

            if (_acpDb is not null)
            {
                // Makes this ACP database's PnPDatabase the process-wide one returned by
                // ACPProcessPower.
                _acpProcessPowerDb = _acpDb.PnPDatabase;
            }
        }

        /// <summary>
        /// The main English and German string tables come from StringTablesManager; the project
        /// ones are en-US.xml and de-DE.xml in a StringTables folder next to the database file. If
        /// this fails, the error is logged and ProjectLocalizationManager stays null, so display
        /// names fall back to schema attributes and raw names.
        /// </summary>
        private void InitializeStringTablesManager(StandardType stdType, string mainStringTablesPath = null)
        {
            try
            {
                StringTablesManager.GetPnPLocFileNames(out string mainEnglishFile, out string mainGermanFile, mainStringTablesPath);
                string projectDir = Path.GetDirectoryName(_pnpDatabase.Name);
                string projectEnglishFile = Path.Combine(projectDir, "StringTables", "en-US.xml");
                string projectGermanFile = Path.Combine(projectDir, "StringTables", "de-DE.xml");
                ProjectLocalizationManager = new StringTablesManager(stdType, mainEnglishFile, mainGermanFile, projectEnglishFile, projectGermanFile);
            }
            catch (Exception ex)
            {
                Log.Error("[InitializeStringTablesManager] - caught away exception", ex);
            }
        }

        /// <summary>
        /// True when any table's attribute equals the name exactly, compared ordinally and
        /// case-sensitively.
        /// </summary>
        private bool IsStyleInUse(string name, string attribName)
        {
            foreach (PnPTable table in _pnpDatabase.Tables)
            {
                if (name == table.GetTableAttributeValue(attribName))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Loads once. A missing PnPTagEnlistedColumns table leaves an empty dictionary, so the
        /// table is not queried again until RefreshCachedData. A table name listed twice makes
        /// Dictionary.Add throw.
        /// </summary>
        private void LoadTagEnlistedColumnsInfo()
        {
            if (_tagEnlistedColumnsDict is not null)
            {
                return;
            }

            _tagEnlistedColumnsDict = [];
            if (!_pnpDatabase.Tables.Contains("PnPTagEnlistedColumns"))
            {
                return;
            }

            foreach (PnPRow row in _pnpDatabase.Tables["PnPTagEnlistedColumns"].Select())
            {
                string tableName = row["TableName"] as string;
                string columnName = row["ColumnName"] as string;
                if (!string.IsNullOrEmpty(tableName) && !string.IsNullOrEmpty(columnName))
                {
                    _tagEnlistedColumnsDict.Add(tableName, columnName);
                }
            }
        }

        /// <summary>
        /// Reads the row's raw relationships, from the cache when caching is on, and turns each
        /// into a Relationship seen from rowId. PartPort and ACP-prefixed types are skipped. The
        /// ids are built as Dynamic without class names, so later class lookups go through the row
        /// id.
        /// </summary>
        private ReadOnlyCollection<Relationship> GetRelationshipsInternal(int rowId, RelationshipRole role)
        {
            List<Relationship> result = [];
            PnPRelationship[] pnpRelationships = null;

            if (_useCacheForRelationships && _relationshipsCache is not null && _relationshipsCache.TryGetValue(rowId, out PnPRelationship[] cached))
            {
                pnpRelationships = cached;
            }

            // On a cache miss the array read from the database is stored as is, under the row id.
            if (pnpRelationships is null)
            {
                pnpRelationships = _pnpDatabase.SelectRowRelationships(rowId);
                if (_useCacheForRelationships)
                {
                    if (_relationshipsCache is null)
                    {
                        _relationshipsCache = new Dictionary<int, PnPRelationship[]>();
                    }
                    if (!_relationshipsCache.ContainsKey(rowId))
                    {
                        _relationshipsCache.Add(rowId, pnpRelationships);
                    }
                }
            }

            foreach (PnPRelationship pnpRel in pnpRelationships)
            {
                string typeName = pnpRel.RelationshipType.Name;
                // The prefix test is ordinal and case-sensitive, so only names that start with
                // exactly "ACP" are left out.
                if (typeName == "PartPort" || typeName.StartsWith("ACP"))
                {
                    continue;
                }

                string roleName = null;
                string relatedRoleName = null;
                int relatedRowId = -1;
                // An unknown relationship type makes GetRoleName throw
                // ArgumentOutOfRangeException, which ends the whole call.
                string ownerRole = GetRoleName(typeName, RelationshipRole.OwnerRole);
                string ownedRole = GetRoleName(typeName, RelationshipRole.RelatedRole);

                if (role == RelationshipRole.Both)
                {
                    if (rowId == pnpRel[ownerRole])
                    {
                        relatedRowId = pnpRel[ownedRole];
                        roleName = pnpRel.RelationshipType.RoleTypes[ownerRole].Name;
                        relatedRoleName = pnpRel.RelationshipType.RoleTypes[ownedRole].Name;
                    }
                    else
                    {
                        relatedRowId = pnpRel[ownerRole];
                        roleName = pnpRel.RelationshipType.RoleTypes[ownedRole].Name;
                        relatedRoleName = pnpRel.RelationshipType.RoleTypes[ownerRole].Name;
                    }
                }
                else if (role == RelationshipRole.OwnerRole)
                {
                    if (pnpRel[ownerRole] == rowId)
                    {
                        relatedRowId = pnpRel[ownedRole];
                        roleName = pnpRel.RelationshipType.RoleTypes[ownerRole].Name;
                        relatedRoleName = pnpRel.RelationshipType.RoleTypes[ownedRole].Name;
                    }
                }
                else if (role == RelationshipRole.RelatedRole && pnpRel[ownedRole] == rowId)
                {
                    relatedRowId = pnpRel[ownerRole];
                    roleName = pnpRel.RelationshipType.RoleTypes[ownedRole].Name;
                    relatedRoleName = pnpRel.RelationshipType.RoleTypes[ownerRole].Name;
                }

                if (relatedRowId != -1)
                {
                    Relationship rel = new Relationship(
                        new PlantObjectId(rowId, PlantObjectType.Dynamic),
                        new PlantObjectId(relatedRowId, PlantObjectType.Dynamic),
                        typeName, roleName, relatedRoleName, false);
                    result.Add(rel);
                }
            }

            return result.AsReadOnly();
        }

        /// <summary>
        /// Gives the PnP role key of a relationship type for the owner or the related side. Both,
        /// or an unlisted type, throws ArgumentOutOfRangeException.
        /// </summary>
        private static string GetRoleName(string relationshipType, RelationshipRole role)
        {
            if (role == RelationshipRole.Both)
            {
                throw new ArgumentOutOfRangeException();
            }

            bool isOwner = role == RelationshipRole.OwnerRole;
            switch (relationshipType)
            {
                case "ReferenceRelationship":
                    return isOwner ? "Referencing" : "Referenced";
                case "LineInlineAsset":
                case "LineStartAsset":
                case "LineEndAsset":
                    return isOwner ? "Line" : "Asset";
                case "LineFlowArrow":
                    return isOwner ? "Line" : "Arrow";
                case "LineFlag":
                    return isOwner ? "Line" : "Flag";
                case "AnnotationRelationship":
                    return isOwner ? "Annotated" : "Annotation";
                case "AssetOwnership":
                    return isOwner ? "Owner" : "Owned";
                case "SegmentBreak":
                    return isOwner ? "Line" : "Break";
                case "LineOffPageConnector":
                    return isOwner ? "Line" : "OffPageConnector";
                case "LineNozzle":
                    return isOwner ? "Line" : "Nozzle";
                case "PipeLineGroupRelationship":
                    return isOwner ? "PipeLineGroup" : "PipeLine";
                case "SignalLineGroupRelationship":
                    return isOwner ? "SignalLineGroup" : "SignalLine";
                case "ConnectorsRelationship":
                    return isOwner ? "Connector1" : "Connector2";
                case "AssetNonEngineeringRelationship":
                    return isOwner ? "Asset" : "NonEngineering";
                case "PipeLineGroupSignalLineGroup":
                    return isOwner ? "PipeLineGroup" : "SignalLineGroup";
                case "LineLineRelationship":
                case "LineStartLine":
                case "LineEndLine":
                    return isOwner ? "Line1" : "Line2";
                case "P3dDrawingLineGroupRelationship":
                    return isOwner ? "Drawing" : "LineGroup";
                case "P3dLineGroupPartRelationship":
                    return isOwner ? "LineGroup" : "Part";
                case "P3dPartConnection":
                    return isOwner ? "Part1" : "Part2";
                case "PartPort":
                    return isOwner ? "Part" : "Port";
                case "PipeBendGroupRelationship":
                    return isOwner ? "PipeBendGroup" : "Part";
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// For a column whose TYPE is "PnPPickListType" and whose PICKLISTNAME is set, it joins
        /// PnPPicklists.PnPID to PnPPicklistValues.PicklistId filtered by that name. The result is
        /// cached by picklist name. When no value matches, null is cached and returned. Any other
        /// column returns null.
        /// </summary>
        private PicklistItemCollection GetPickListValues(PnPColumn column)
        {
            if (column is null)
            {
                throw new ArgumentNullException(nameof(column));
            }

            PnPTable table = column.Table;
            string undecoratedColName = StringUtils.GetUndecoratedColumnName(column.Name);
            if (string.Compare(table.GetColumnAttribute(undecoratedColName, "TYPE"), "PnPPickListType", true) != 0)
            {
                return null;
            }

            string pickListName = table.GetColumnAttribute(undecoratedColName, "PICKLISTNAME");
            if (string.IsNullOrEmpty(pickListName))
            {
                return null;
            }

            if (_pickListDict is null)
            {
                _pickListDict = new Dictionary<string, PicklistItemCollection>();
            }

            // The cache is keyed by picklist name alone, so the AcceptNewValues setting comes from
            // the first column that loaded the list and is shared with every column using the same
            // picklist.
            if (_pickListDict.ContainsKey(pickListName))
            {
                return _pickListDict[pickListName];
            }

            PnPEqualJoinQuerySpecification joinSpec = new PnPEqualJoinQuerySpecification
            {
                RightJoinColumns = ["PicklistId"],
                LeftJoinColumns = ["PnPID"],
                JoinOperation = JoinType.Inner,
                LeftQuerySpecification = new PnPTableQuerySpecification("PnPPicklists"),
                RightQuerySpecification = new PnPTableQuerySpecification("PnPPicklistValues")
            };

            // Single quotes in the name are doubled for the SQL literal: a picklist named A'B
            // gives the filter PicklistName='A''B'.
            PnPQueryDefinition queryDef = new PnPQueryDefinition
            {
                Filter = "PicklistName='" + pickListName.Replace("'", "''") + "'",
                QuerySpecification = joinSpec
            };

            using (PnPQuery query = new PnPQuery(_pnpDatabase, queryDef))
            {
                PnPQueryResults results = query.Execute();
                PicklistItemCollection items = null;
                while (results.Next())
                {
                    if (items is null)
                    {
                        items = new PicklistItemCollection();
                        string pickListType = table.GetColumnAttribute(undecoratedColName, "PICKLISTTYPE");
                        // New values are accepted only when PICKLISTTYPE is "Regular", ignoring
                        // case; any other type, or none, gives false.
                        items.AcceptNewValues = string.Equals(pickListType, "Regular", StringComparison.InvariantCultureIgnoreCase);
                    }

                    PnPRow row = results.CurrentRow;
                    string value = row["PicklistValue"] as string;
                    string description = row["PicklistValueDescription"] as string;
                    items.Add(new PicklistItem(value, description));
                }
                _pickListDict.Add(pickListName, items);
            }

            return _pickListDict[pickListName];
        }

        /// <summary>
        /// Uses the localization manager first, then the table's DisplayName attribute, then the
        /// raw table name, so the result is never empty for a named table.
        /// </summary>
        private string GetLocalizedClassDisplayName(PnPTable table)
        {
            string displayName = null;
            if (ProjectLocalizationManager is not null)
            {
                displayName = ProjectLocalizationManager.GetClassDisplayName(table.Name, IsPiping);
            }

            if (string.IsNullOrEmpty(displayName))
            {
                displayName = table.GetTableAttributeValue(Autodesk.ProcessPower.DataObjects.PnPDatabase.DisplayNameAttribute);
            }

            if (string.IsNullOrEmpty(displayName))
            {
                displayName = table.Name;
            }
            return displayName;
        }

        /// <summary>
        /// Pre-order walk from clsDef. A format is added only when the manager resolves it and no
        /// format with the same name is already in the list.
        /// </summary>
        private void CollectClassesTagFormat(IClassDefinition clsDef, List<TagFormat> tagFormats)
        {
            TagFormatsManager tagsMng = TagFormatsManager;
            if (tagsMng is null)
            {
                return;
            }

            string formatName = clsDef.TagFormatName;
            if (!string.IsNullOrEmpty(formatName))
            {
                TagFormat tagFormat = tagsMng.GetTagFormat(formatName);
                if (tagFormat is not null && !tagFormats.Any(existing => existing.Name == tagFormat.Name))
                {
                    tagFormats.Add(tagFormat);
                }
            }

            foreach (IClassDefinition derivedClassDef in clsDef.GetDerivedClasses())
            {
                CollectClassesTagFormat(derivedClassDef, tagFormats);
            }
        }

        /// <summary>
        /// Gets or sets the processpower.dcf database ...
        /// </summary>
        public static PnPDatabase ACPProcessPower
        {
            // Reuses the static database while it exists and is not disposed. Otherwise it builds
            // it from the current plant project's PnId part through a temporary PlantDatabase with
            // ACP loading, creating the ACP database when loading produced none. A closed database
            // is reopened before it is returned, and the result is null when there is no project
            // or PnId part.
            get
            {
                if (_acpProcessPowerDb == null || _acpProcessPowerDb.IsDisposed == true)
                {
                    // Need to get the database again - so clear the reference     

                    Autodesk.ProcessPower.ProjectManager.PlantProject plantProj = Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject;
                    if (plantProj != null)
                    {
                        Autodesk.ProcessPower.ProjectManager.Project prjPnId = plantProj.ProjectParts["PnId"];
                        ACPDatabase acpDb = null;
                        if (prjPnId != null)
                        {
                            {
                                PnPDatabase pnpDatabase = prjPnId.DataLinksManager.GetPnPDatabase();
                                StandardType standardType = PlantUtils.GetStandardTypeFromString(ProjectUtils.GetProjectStandardType(prjPnId));
                                PlantDatabase currentInstance = Instance;
                                // Read before the constructor below replaces Instance.
                                INPOUtils currentNpoxUtils = Instance?.NPOxUtils;
                                // The object initializer runs after the constructor has loaded the
                                // ACP database, and the NPOxUtils setter then forwards the helper
                                // to that ACP database as well.
                                PlantDatabase pdb = new PlantDatabase(pnpDatabase, standardType, null, "PnId", plantProj.ProjectFolderPath, true)
                                {
                                    NPOxUtils = currentNpoxUtils
                                };
                                Instance = currentInstance; // the database read here is no project's current one
                                acpDb = pdb.ACPDatabaseInternal;
                                if (acpDb == null)
                                {
                                    pdb.CreateACPDatabase();
                                    acpDb = pdb.ACPDatabaseInternal;
                                }
                                if (acpDb != null)
                                {
                                    _acpProcessPowerDb = acpDb.PnPDatabase;
                                }
                            }
                        }
                    }
                }
                if (_acpProcessPowerDb != null)
                {
                    // A database that exists but is closed is opened again on every read.
                    if (_acpProcessPowerDb.IsOpen == false)
                    {
                        _acpProcessPowerDb.Open();
                    }
                }
                return _acpProcessPowerDb;
            }
            // Replaces the static reference directly; the getter still reopens it when it is
            // closed.
            set => _acpProcessPowerDb = value;
        }

        private INPOUtils _npoxUtils;
        /// <summary>
        /// Loader helper used by the GUID and id lookups when the project database does not know an
        /// object. Setting it also updates the current ACP database, and ACP databases created
        /// later receive it at creation.
        /// </summary>
        public INPOUtils NPOxUtils { get => _npoxUtils; set { _npoxUtils = value; if (_acpDb is not null) _acpDb.NPOxUtils = value; } }
    }
}
