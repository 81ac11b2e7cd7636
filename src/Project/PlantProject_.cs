/*
 * Loads a plant project from its project .xml file, builds one project part per valid ProjectPart
 * node, and answers lookups by delegating to those parts, usually taking the first part that
 * returns a result. The constructor loads the XML, builds the parts and checks the PnId part's
 * database link for SQL credentials, asking the SignIn callback when they are needed. It then
 * creates the string tables manager and only after that loads the database that needs credentials.
 * The project file path and parsed XmlDocument are static, so every instance and the static
 * accessors share them, and each new instance replaces them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using log4net;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PartsRepository;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;
using FenroNor.AcPlantCommon;
using FenroNor.AcPlantCommon.ACP;
using FenroNor.AcPlantCommon.Enums;
using FenroNor.AcPlantCommon.Exceptions;
using FenroNor.AcPlant.Database;
using FenroNor.PlantToolLogger;
using FenroNor.PlantToolResources.Resources;
using FenroNor.PlantToolsCommon;
namespace FenroNor.AcPlant.Project
{
    public sealed class PlantProject_ : IPlantProject, IDisposable
    {
        #region Members

        /// <summary>
        /// Gets or sets IProjectLocalizationManager for the PlantProject.
        /// </summary>
        private IProjectLocalizationManager _projectLocalizationMng;
        /// <summary>
        /// Static and shared across instances; the constructor, FilePath and the ProjectFolderPath
        /// setter all overwrite it.
        /// </summary>
        private static string _projectFilePath;
        /// <summary>
        /// Cached parsed project file, loaded lazily by XmlDoc when unset; the constructor replaces
        /// it.
        /// </summary>
        private static XmlDocument _xmlDoc;

        /// <summary>
        /// Filled once in the constructor in XML order, so lookups that stop at the first match
        /// prefer earlier ProjectPart nodes.
        /// </summary>
        private readonly List<ProjectPart_> _projectParts;

        /// <summary>
        /// SQL Server Credentials
        /// </summary>
        private readonly string _user;
        /// <summary>
        /// Starts as the value read from the PnId database link, and sign-in may replace it through
        /// a ref argument.
        /// </summary>
        private readonly string _password;
        /// <summary>
        /// True only when a PnId part exists and its database link does not use integrated
        /// security.
        /// </summary>
        private readonly bool _credentialsRequired;

        private const string ProjectNameXPath = "./ProjectName";
        private const string ProjectVersionXPath = "./ProjectVersion";
        private const string ProjectVersionMinorXPath = "./ProjectVersionMinor";
        private const string ProjectPartXPath = @"./ProjectParts/ProjectPart";
        #endregion

        /// <summary>
        /// Lazily created by GetProjectProperties and disposed in Dispose.
        /// </summary>
        ProjectProperties _prjProperties = null;

        private static ILog Log { get { return LogHelper.Log(); } }  

        public PlantProject_(string xmlProjectFile, string mainStringTablesPath, SignIn signIn)
            : this(xmlProjectFile, mainStringTablesPath, signIn, false, false)
        {}

        /// <summary>
        /// The two load flags are passed unchanged to every ProjectPart_ this constructor creates.
        /// </summary>
        public PlantProject_(string xmlProjectFile, string mainStringTablesPath, SignIn signIn, bool loadACPDatabase, bool loadAcquisitionRules)
        {
            try
            {
                // Fails before any static state is touched when the file is missing.
                if (!File.Exists(xmlProjectFile)) throw new FileNotFoundException(string.Format(PlantToolsResources.FileNotFound, xmlProjectFile), xmlProjectFile);

                // Set before the XML is parsed, so the path is replaced even if the load below
                // fails.
                _projectFilePath = xmlProjectFile;
                XmlDoc = new XmlDocument();
                using (XmlTextReader reader = new XmlTextReader(xmlProjectFile))
                {
                    // With the resolver cleared, the reader does not fetch external DTDs or
                    // entities referenced by the project file.
                    reader.XmlResolver = null;
                    XmlDoc.Load(reader);
                }
                if (XmlDoc.DocumentElement == null)
                {
                    string message = string.Format(PlantToolsResources.InvalidXmlFile, xmlProjectFile);
                    throw new AcPlantException(ErrorType.ErProject, message);
                }


                // Read parts
                XmlNodeList xmlNodes = XmlDoc.DocumentElement.SelectNodes(ProjectPartXPath);
                if (xmlNodes == null || xmlNodes.Count < 1)
                {
                    string message = string.Format(PlantToolsResources.InvalidXmlFile, xmlProjectFile);
                    Log.Warn(@"[Constructor] - No xml node found: ./ProjectParts/ProjectPart");
                    throw new AcPlantException(ErrorType.ErProjectPart, message);
                }

                _projectParts = new List<ProjectPart_>();

                // A node is skipped when its item is invalid or when it has no attribute
                // collection, so fewer parts than nodes can result.
                foreach (XmlNode xmlNode in xmlNodes)
                {
                    FileProjectItem prjItem =  FileProjectItemBuilder.BuildItem(xmlNode, _projectFilePath, null);
                    if (!prjItem.IsValid)
                    {
                        Log.Warn("[Constructor] - Invalid ProjectPart node");
                        continue;
                    }

                    if (xmlNode.Attributes != null)
                    {
                        XmlNode nameAttribute = xmlNode.Attributes.GetNamedItem("name");
                        // Without a name attribute the part is named after its file, and that name
                        // also decides the part type.
                        string partName = (nameAttribute != null) ? nameAttribute.InnerText : prjItem.FileName;
                        ProjectPartType partType = PlantUtils.GetPartTypeFromName(partName);
                        ProjectPart_ projectPart = new ProjectPart_(this, partType, partName, prjItem.ResolvedFileName, loadACPDatabase, loadAcquisitionRules);
                        _projectParts.Add(projectPart);
                    }
                }

                if (_projectParts.Count < 1)
                {
                    string message = string.Format(PlantToolsResources.InvalidXmlFile, xmlProjectFile);
                    Log.Error(@"[Constructor] - No valid xml node found: ./ProjectParts/ProjectPart");
                    throw new AcPlantException(ErrorType.ErProjectPart, message);
                }

                // Check if project needs credentials
                if (PnIdProjectPart != null)
                {
                    string dbFileName = PnIdProjectPart.GetDatabaseFile();
                    // Called before the sign-in prompt, so the stored user and password serve as
                    // the prompt's starting values.
                    _credentialsRequired = DatabaseNeedsCredentials(dbFileName, out _user, out _password);
                    if (_credentialsRequired && signIn != null)
                    {
                        // The callback can change the user and password through ref; returning
                        // false aborts construction with UserCancelException.
                        if (!signIn.Do(this.Name, ref _user, ref _password))
                            throw new UserCancelException();
                    }
                }

            }
            catch (FileNotFoundException ex)
            {
                Log.Error(@"[Constructor] - Exception caught", ex);
                throw new FileNotFoundException(string.Format(PlantToolsResources.FileNotFound, ex.FileName), ex.FileName, ex);
            }
            catch (IOException ex)
            {
                Log.Error(@"[Constructor] - Exception caught", ex);
                throw new FileNotFoundException(string.Format(PlantToolsResources.FileNotFound, xmlProjectFile), xmlProjectFile, ex);
            }
            catch (XmlException ex)
            {
                Log.Error(@"[Constructor] - Exception caught", ex);
                var message = string.Format(PlantToolsResources.InvalidXmlFile, xmlProjectFile);
                throw new AcPlantException(ErrorType.ErCantLoadXml, message, ex);
            }
            catch (XPathException ex)
            {
                Log.Error(@"[Constructor] - Exception caught", ex);
                var message = string.Format(PlantToolsResources.InvalidXmlFile, xmlProjectFile);
                throw new AcPlantException(ErrorType.ErBadXPathExpression, message, ex);
            }

            // Runs outside the try, so string table failures are handled separately and do not
            // block construction; ProjectStandard is taken from the PnId part built above.
            InitStringTablesManager(mainStringTablesPath);

            // Load the database **after** string tables manager was initialized
            // to prevent errors creating the string tables manager
            if (_credentialsRequired)
            {
                // The cast gives access to LoadDatabase on the concrete part type; parts of
                // another type are left unloaded here.
                var prj = PnIdProjectPart as ProjectPart_;
                if (prj != null)
                    prj.LoadDatabase();
            }
        }


        #region Implements IPlantProject

        /// <summary>
        /// The setter writes the static path, so it affects every instance and the static
        /// accessors.
        /// </summary>
        public string FilePath
        {
            get { return _projectFilePath; }set { _projectFilePath = value; }
        }

        public IProjectLocalizationManager ProjectLocalizationManager
        {
            get { return _projectLocalizationMng; }
        }

        public string ProjectFolder
        {
            get { return ProjectFolderPath;  }
            set { ProjectFolderPath = value; }
        }
        #endregion


        /// <summary>
        /// Gets the full path for the project .xml file.
        /// If a project is already loaded it returns it's file path, otherwise the path assigned (if assigned).
        /// </summary>
        public static string ProjectFilePath
        {
            // An open project in PlantApplication takes priority over the path stored by this
            // class.
            get
            {
                if (PlantApplication.CurrentProject != null)
                    return PlantApplication.CurrentProject.FileName;
                return _projectFilePath;
            }
        }

        /// <summary>
        /// Gets or sets Folder that contains the project .xml file.
        /// </summary>
        public static string ProjectFolderPath
        {
            // With an open project its folder is returned; otherwise the folder of the stored file
            // path, or null when neither is available.
            get
            {
                string projPath = null;
                if (PlantApplication.CurrentProject != null)
                    projPath = PlantApplication.CurrentProject.ProjectFolderPath;
                else if (!string.IsNullOrEmpty(_projectFilePath))
                    return Path.GetDirectoryName(_projectFilePath);
                return projPath;
            }
            // Stores a file path rather than a folder: for example "D:\Plant" becomes
            // "D:\Plant\Project.xml"; null or empty values are ignored.
            set
            {
                if (!string.IsNullOrEmpty(value))
                    _projectFilePath = Path.Combine(value, "Project.xml");
            }
        }



        /// <summary>
        /// Reads the shared static document, so it reflects whichever project file was loaded last.
        /// </summary>
        public string Name { get { return ProjectName; } }

        public static string ProjectName
        {
            // Gives an empty string when the node is missing or no document can be loaded.
            get { return GetXmlNodeInnerText(ProjectNameXPath, 0); }
        }

        /// <summary>
        /// Taken from the PnId part, with an empty string when the project has no PnId part.
        /// </summary>
        public string Description
        {
            get
            {
                if (PnIdProjectPart == null) return string.Empty;

                return PnIdProjectPart.Description;
            }
        }

        public string Version
        {
            get { return GetXmlNodeInnerText(ProjectVersionXPath, 0) ; }
        }

        public string VersionMinor
        {
            get { return GetXmlNodeInnerText(ProjectVersionMinorXPath, 0) ; }
        }


        public int ProjectPartsCount
        {
            get { return _projectParts.Count; }
        }



        /// <summary>
        /// The project standard comes only from the PnId part; without one it is None.
        /// </summary>
        public StandardType ProjectStandard
        {
            get
            {
                if (PnIdProjectPart != null)
                {
                    return PnIdProjectPart.ProjectStandard;
                }

                return StandardType.None;
            }
        }

        /// <summary>
        /// Derived from the major and minor version strings in the project XML.
        /// </summary>
        public AutoCADVersion AutoCADVersion
        {
            get { return AutoCADVersionHelper.GetProjectVersion(Version, VersionMinor); }
        }

        /// <summary>
        /// These accessors search the part list on every call instead of caching the result.
        /// </summary>
        public IProjectPart PnIdProjectPart
        {
            get { return GetProjectPart(ProjectPartType.PnId); }
        }

        public IProjectPart PipingProjectPart
        {
            get { return GetProjectPart(ProjectPartType.Piping); }
        }

        public IProjectPart IsoProjectPart
        {
            get { return GetProjectPart(ProjectPartType.Iso); }
        }

        public IProjectPart OrthoProjectPart
        {
            get { return GetProjectPart(ProjectPartType.Ortho); }
        }

        public IProjectPart MiscProjectPart
        {
            get { return GetProjectPart(ProjectPartType.Misc); }
        }


        public string User {get { return _user;}}
        public string Password { get { return _password; } }

        public static XmlDocument XmlDoc
        {
            // When no document is cached, loads it from the stored path, falling back to the open
            // project's file name; stays null when no path is available.
            get
            {
                if (_xmlDoc == null)
                {
                    if (String.IsNullOrEmpty(_projectFilePath) && PlantApplication.CurrentProject != null)
                        _projectFilePath = PlantApplication.CurrentProject.FileName;

                    if (!string.IsNullOrEmpty(_projectFilePath))
                    {
                        _xmlDoc = new XmlDocument();
                        using (var reader = new XmlTextReader(_projectFilePath))
                        {
                            reader.XmlResolver = null;
                            _xmlDoc.Load(reader);
                        }
                    }
                }

                return _xmlDoc;
            }

            set { _xmlDoc = value; }
        }

        public INPOUtils NPOxUtils { get; set; }


        #region Methods

        /// <summary>
        /// Gets the IProjectPart for a ProjectPartType.
        /// </summary>
        /// <param name="partType"></param>
        /// <returns></returns>
        public IProjectPart GetProjectPart(ProjectPartType partType)
        {
            foreach (var part in _projectParts)
            {
                if (part.PartType == partType) return part;
            }

            return null;
        }


        /// <summary>
        /// Gets the IProjectPart with the specified name.
        /// </summary>
        /// <param name="name">Name of the ProjectPart.</param>
        /// <returns></returns>
        public IProjectPart GetProjectPart(string name)
        {
            foreach (var part in _projectParts)
            {
                if (part.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase)) return part;
            }

            return null;
        }


        /// <summary>
        /// Built once from the PnId part's database and reused; while that part or its database is
        /// missing it returns null and tries again on the next call.
        /// </summary>
        public CategorizedProperties GetProjectProperties()
        {
            if (_prjProperties == null)
            {
                var db = PnIdProjectPart;
                if(db != null && db.Database != null)
                _prjProperties = new ProjectProperties(PnIdProjectPart.Database);
            }
            return _prjProperties;
        }

        /// <summary>
        /// Reads the project version from a project .xml file.
        /// </summary>
        public static string GetProjectVersion(string xmlProjectFile)
        {
            try
            {
                using (var reader = new XmlTextReader(xmlProjectFile))
                {
                    reader.XmlResolver = null;
                    var xmlDoc = new XmlDocument();
                    xmlDoc.Load(reader);
                    if (xmlDoc.DocumentElement != null)
                    {
                        XmlNodeList xmlNodes = xmlDoc.DocumentElement.SelectNodes(ProjectVersionXPath);
                        if (xmlNodes != null && xmlNodes.Count > 0) return xmlNodes[0].InnerText;
                    }

                    string message = string.Format(PlantToolsResources.InvalidXmlFile, xmlProjectFile);
                    throw new AcPlantException(ErrorType.ErProject, message);
                }
            }
            catch (Exception ex)
            {
                Log.Error("[GetProjectVersion] - caught ex", ex);
                throw;
            }
        }

        /// <summary>
        /// Reads the project minor version from a project .xml file; null if not available.
        /// </summary>
        public static string GetProjectVersionMinor(string xmlProjectFile)
        {
            try
            {
                using (var reader = new XmlTextReader(xmlProjectFile))
                {
                    reader.XmlResolver = null;
                    var xmlDoc = new XmlDocument();
                    xmlDoc.Load(reader);
                    if (xmlDoc.DocumentElement != null)
                    {
                        XmlNodeList xmlNodes = xmlDoc.DocumentElement.SelectNodes(ProjectVersionMinorXPath);
                        if (xmlNodes != null && xmlNodes.Count > 0) return xmlNodes[0].InnerText;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("[GetProjectVersionMinor] - caught ex", ex);
            }

            return null;
        }

        /// <summary>
        /// Reads version and minor version from a project .xml file.
        /// </summary>
        public static void GetProjectVersionInfo(string xmlProjectFile, out string version, out string versionMinor)
        {
            try
            {
                version = null;
                versionMinor = null;
                using (var reader = new XmlTextReader(xmlProjectFile))
                {
                    reader.XmlResolver = null;
                    var xmlDoc = new XmlDocument();
                    xmlDoc.Load(reader);
                    if (xmlDoc.DocumentElement != null)
                    {
                        XmlNodeList xmlNodes = xmlDoc.DocumentElement.SelectNodes(ProjectVersionXPath);
                        if (xmlNodes != null && xmlNodes.Count > 0) version = xmlNodes[0].InnerText;

                        try
                        {
                            xmlNodes = xmlDoc.DocumentElement.SelectNodes(ProjectVersionMinorXPath);
                            if (xmlNodes != null && xmlNodes.Count > 0) versionMinor = xmlNodes[0].InnerText;
                        }
                        catch (Exception) { }
                    }

                    if (string.IsNullOrEmpty(version))
                    {
                        string message = string.Format(PlantToolsResources.InvalidXmlFile, xmlProjectFile);
                        throw new AcPlantException(ErrorType.ErProject, message);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("[GetProjectVersionInfo] - caught ex", ex);
                throw;
            }
        }

        /// <summary>
        /// Returns true with the stored credentials only when the database needs them; otherwise
        /// both outputs are null and it returns false.
        /// </summary>
        public bool GetSignInData(out string user, out string password)
        {
            if (_credentialsRequired)
            {
                user = User;
                password = _password;
                return true;
            }

            user = null;
            password = null;
            return false;
        }

        /// <summary>
        /// Failures are logged and leave ProjectLocalizationManager null instead of stopping
        /// project loading.
        /// </summary>
        private void InitStringTablesManager(string mainStringTablesPath)
        {
            try
            {
                string projectFolder = Path.GetDirectoryName(_projectFilePath);
                _projectLocalizationMng = StringTablesManager.Create(mainStringTablesPath, projectFolder, ProjectStandard);
            }
            catch (Exception ex)
            {
                Log.Error("[InitStringTablesManager] - failed to create project localization mng", ex);
            }
        }


        #endregion

        #region Helper methods




        /// <summary>
        /// Reads and returns inner text of an xml node from PNID document.
        /// </summary>
        /// <param name="xPath">XPath Expression to node.</param>
        /// <param name="nodeIndex">Index of the node when xPath select a node collection.</param>
        /// <returns></returns>
        private static string GetXmlNodeInnerText(string xPath, int nodeIndex)
        {
            if (XmlDoc != null && XmlDoc.DocumentElement != null)
            {
                XmlNodeList xmlNodes = XmlDoc.DocumentElement.SelectNodes(xPath);
                if (xmlNodes != null && nodeIndex >= 0 && nodeIndex < xmlNodes.Count)
                {
                    return xmlNodes[nodeIndex].InnerText;
                }
            }

            return string.Empty;
        }

        #endregion

        /// <summary>
        /// Asks each part in turn, and -1 means not found both from a part and from this method.
        /// </summary>
        public long GetObjectId(string guid)
        {
            foreach (var part in _projectParts)
            {
                long result = part.GetObjectId(guid);
                if (result != -1L) return result;
            }

            return -1L;
        }

        /// <summary>
        /// Returns the first non-empty GUID any part reports, or null.
        /// </summary>
        public string GetObjectGuid(PlantObjectId plantObjId)
        {
            string guid = null, auxGuid;
            foreach (var part in _projectParts)
            {
                auxGuid = part.GetObjectGuid(plantObjId);
                if (!string.IsNullOrEmpty(auxGuid))
                {
                    guid = auxGuid;
                    break;
                }
            }

            return guid;
        }

        /// <summary>
        /// Same search as the PlantObjectId overload, keyed by row id.
        /// </summary>
        public string GetObjectGuid(int rowId)
        {
            string guid = null, auxGuid;
            foreach (var part in _projectParts)
            {
                auxGuid = part.GetObjectGuid(rowId);
                if (!string.IsNullOrEmpty(auxGuid))
                {
                    guid = auxGuid;
                    break;
                }
            }

            return guid;
        }

        /// <summary>
        /// The P3D flag sends the lookup to the Piping part, and otherwise to the PnId part only
        /// when its database is loaded; returns null when the chosen part is unavailable.
        /// </summary>
        public Type GetDataType(int rowId, string propertyName, bool isP3dPart)
        {
            if (isP3dPart)
            {
                if (PipingProjectPart != null) return PipingProjectPart.GetDataType(rowId, propertyName);
            }
            else if (PnIdProjectPart != null && PnIdProjectPart.Database != null)
                return PnIdProjectPart.GetDataType(rowId, propertyName);

            return null;
        }

        /// <summary>
        /// Reads the database link file. Integrated security means no credentials, and otherwise
        /// any User ID and Password entries are returned with true. An empty file name, or any
        /// exception while reading the link, gives false.
        /// </summary>
        public static bool DatabaseNeedsCredentials(string dbFileName, out string user, out string password)
        {
            user = null;
            password = null;

            if(string.IsNullOrEmpty(dbFileName)) return false;

            try
            {
                var dbLink = PnPDatabaseLink.FromXmlFile(dbFileName);

                if ((bool)dbLink.GetParameter("Integrated Security")) return false;
                if (dbLink.Contains("User ID")) user= dbLink["User ID"].Value as string;
                if (dbLink.Contains("Password")) password = dbLink["Password"].Value as string;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the first valid id; dwgGuid holds whatever the last part queried set, and
        /// PlantObjectId.Null is returned when no part matches.
        /// </summary>
        public PlantObjectId GetPlantObjectId(string objGuid, out string dwgGuid, string objTypeString)
        {
            dwgGuid = null;
            foreach (var part in _projectParts)
            {
                PlantObjectId result = part.GetPlantObjectId(objGuid, out dwgGuid, objTypeString);
                if (result.IsValid) return result;
            }

            return PlantObjectId.Null;
        }

        /// <summary>
        /// Gets the class definition of a class from the project part database matching the class type.
        /// </summary>
        public IClassDefinition GetConfigClassDefinition(ClassType classType, string className)
        {
            IClassDefinition definition = null;
            try
            {
                if (!string.IsNullOrEmpty(className))
                {
                    if (className.Equals("PnPDrawings"))
                    {
                        if (classType == ClassType.PnId && PnIdProjectPart != null && PnIdProjectPart.Database != null)
                            definition = PnIdProjectPart.Database.GetDrawingsClassDefinition();
                        else if (classType == ClassType.Piping && PipingProjectPart != null && PipingProjectPart.Database != null)
                            definition = PipingProjectPart.Database.GetDrawingsClassDefinition();
                        else if (classType == ClassType.Ortho && OrthoProjectPart != null && OrthoProjectPart.Database != null)
                            definition = OrthoProjectPart.Database.GetDrawingsClassDefinition();
                    }
                    else if (classType == ClassType.PnId && PnIdProjectPart != null && PnIdProjectPart.Database != null)
                        definition = PnIdProjectPart.Database.GetClassDefinition(className);
                    else if (classType == ClassType.Piping && PipingProjectPart != null && PipingProjectPart.Database != null)
                        definition = PipingProjectPart.Database.GetClassDefinition(className);
                }

                return definition;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
        }

        #region IDisposable

        /// <summary>
        /// Each part is disposed in its own try, so one failure does not stop the rest; errors
        /// while disposing the cached properties are ignored.
        /// </summary>
        public void Dispose()
        {
            foreach (ProjectPart_ part in _projectParts)
            {
                try { part.Dispose(); }
                catch (Exception ex) { Log.Warn("[Dispose] - caught away ex", ex); }
            }
            if(_prjProperties != null) { try { _prjProperties.Dispose(); } catch (Exception) { } }
        }
        #endregion

        /// <summary>
        /// Uses the resolved file name without its extension; for example "C:\Plant\PID001.dwg"
        /// gives "PID001".
        /// </summary>
        public string GetDrawingDisplayName(DrawingFileProjectItem dwgProjectItem)
        {
            string displayName = null;

            if (string.IsNullOrEmpty(displayName))
                displayName = Path.GetFileNameWithoutExtension(dwgProjectItem.ResolvedFileName);

            return displayName;
        }
    }
}
