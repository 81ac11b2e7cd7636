using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml;
using Autodesk.ProcessPower.DataObjects;

using FenroNor.AcPlantCommon;
using FenroNor.AcPlantCommon.ACP;

using FenroNor.PlantToolsCommon;

using FenroNor.AcPlant.Database;
using FenroNor.BelvoVia.Project;
using log4net;
using Autodesk.ProcessPower.ProjectManager;
using System.Xml.Serialization;
using System.Xml.XPath;
using FenroNor.PlantToolLogger;
using FenroNor.PlantToolResources.Resources;
namespace FenroNor.AcPlant.Project
{
    #region public classes

    /// <summary>
    /// Implementation of the IPlantProjectPart_ interface, based on a XMLDocument.
    /// </summary>
    public class ProjectPart_ : IProjectPart, IDisposable
    {
        #region private fields

        private readonly XmlDocument _xmlDoc = null;
        private readonly string _name;
        private readonly ProjectPartType _partType;
        private PlantDatabase _database = null;
        private readonly PlantProject_ _plantProject = null;
        /// <summary>
        /// These flags are fixed at construction and read by LoadDatabase, so loading different
        /// data needs a new part.
        /// </summary>
        private readonly bool _loadACPDatabase;                 /* Indicates if the ACP database should be loaded */
        private readonly bool _loadAcquisitionRules;
        /// <summary>
        /// Drawing properties per drawing GUID, created on first request and kept for the part's
        /// lifetime.
        /// </summary>
        private Dictionary<string /*guid*/,  DrawingProperties> _dwgProps = null;
        private readonly string _filePath;      /* file path of the plant project part, ie .pplx*/
        #endregion

        #region project part .pplx xpath

        // File path of the data cache file.
        // If a IProjectPart includes ACP database then value is empty
        private const string DatabaseFileXPath = "./ProjectFiles/DataCacheFile";
        // Description of plant project part
        private const string ProjectDescriptionXPath = "./ProjectDescription";
        // Project standard type, valid values in *UnitProjectStandardType.cs, e.g. "ISO-10628".
        private const string ProjectStandardTypeXPath = "./ProjectStandardType";
        // Drawings information in xml Element: PnPDrawingFiles
        private const string DrawingsXPath = "./PnPDrawingFiles";
        // Report files information
        private const string ReportFileXPath = "./ReportQueryFiles/ReportFile";
        // Views information
        private const string CustomViewXPath = "./ProjectDataViews/ProjectDataView";
        // Project rules
        private const string ProjectRulesXPath = "./ProjectRules/ArrayOfPnPRule/PnPRule";
        // Triggers
        private const string TriggersXPath = "./ProjectTriggers/PnPTrigger";
        #endregion

        #region logging

        /// <summary>
        /// Resolved through LogHelper on every access rather than cached in a field.
        /// </summary>
        private static ILog Log
        {
            get { return LogHelper.Log(); }
        }
        #endregion

        #region constructors/destructors

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="plantProject">The plant project owning this project part.</param>
        /// <param name="partType">The type of this project part.</param>
        /// <param name="name">The name of this project part.</param>
        /// <param name="xmlFilePath">The path to the pplx-file defining this project part.</param>
        /// <param name="loadACPDatabase">Should ACP data be loaded.</param>
        /// <param name="loadAcquisitionRules">Load acquisition rules from database.</param>
        internal ProjectPart_(PlantProject_ plantProject, ProjectPartType partType, string name, string xmlFilePath, bool loadACPDatabase, bool loadAcquisitionRules)
        {
            _plantProject = plantProject;
            _partType = partType;
            _name = name;
            _filePath = xmlFilePath;
            _loadACPDatabase = loadACPDatabase;
            _loadAcquisitionRules = loadAcquisitionRules;
            try
            {
                _xmlDoc = new XmlDocument();
                // Both the document and the reader have their resolver cleared, so loading the
                // .pplx never fetches external DTDs or entities referenced by the file.
                _xmlDoc.XmlResolver = null;
                using (var xmlReader = new XmlTextReader(_filePath))
                {
                    xmlReader.XmlResolver = null;
                    _xmlDoc.Load(xmlReader);
                }
            }
            catch (System.IO.IOException ex)
            {
                // FileNotFoundException derives from IOException, so a missing file, a missing
                // folder or a locked file all surface as FileNotFoundException, with the original
                // kept as inner exception. Exceptions outside these two catches, such as
                // UnauthorizedAccessException, propagate unchanged.
                Log.Error("[Constructor] - exception", ex);
                throw new System.IO.FileNotFoundException(string.Format(PlantToolsResources.FileNotFound, _filePath), _filePath, ex);
            }
            catch (System.Xml.XmlException ex)
            {
                Log.Error("[Constructor] - exception", ex);
                // Malformed XML is rethrown as AcPlantException, so callers see one exception type
                // for an unreadable part file.
                var msg = string.Format(PlantToolsResources.InvalidXmlFile, _filePath);
                throw new AcPlantException(ErrorType.UnexpectedError, msg, ex);
            }
        }

        /// <summary>
        /// Internal constructor. Constructs a project part_ object from an .pplx file.
        /// </summary>
        /// <param name="plantProject"></param>
        /// <param name="partType"></param>
        /// <param name="name"></param>
        /// <param name="xmlFilePath"></param>
        internal ProjectPart_(PlantProject_ plantProject, ProjectPartType partType, string name, string xmlFilePath)
            : this(plantProject, partType, name, xmlFilePath, false, false) { }

        #endregion

        #region data access functions

        #region IProjectPart public members

        /// <summary>
        ///  Implementation of IProjectPart.Name
        /// </summary>
        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// Implementation of IProjectPart.PartType
        /// </summary>
        public ProjectPartType PartType
        {
            get { return _partType; }
        }

        /// <summary>
        /// Implementation of IProjectPart.Description
        /// </summary>
        public string Description
        {
            get { return GetXmlNodeInnerText(ProjectDescriptionXPath, 0); }
        }

        /// <summary>
        /// Implementation of IProjectPart.ProjectStandard
        /// </summary>
        public StandardType ProjectStandard
        {
            // A missing ProjectStandardType node hands an empty string to
            // GetStandardTypeFromString; the resulting StandardType is decided there.
            get { return PlantUtils.GetStandardTypeFromString(GetXmlNodeInnerText(ProjectStandardTypeXPath, 0)); }
        }

        /// <summary>
        /// Implementation of IProjectPart.DataCacheFile
        /// </summary>
        public string DataCacheFile
        {
            get { return GetXmlNodeAttribute(DatabaseFileXPath, "fileName", 0); }
        }

        /// <summary>
        /// Implementation of IPlantProjectPart_.Database
        /// </summary>
        public IDatabase Database
        {
            get { return DatabaseInternal; }
        }

        /// <summary>
        /// Implementation of IPlantProjectPart_.PlantProject
        /// </summary>
        public IPlantProject PlantProject
        {
            get { return _plantProject; }
        }
        #endregion

        #region IPlantProjectPart_ public members

        /// <summary>
        /// Implementation of IProjectPart.GetDrawingProperties
        /// </summary>
        /// <param name="dwgGuid">GUID of the drawing</param>
        /// <returns>CategorizedProperties containing drawing properties.</returns>
        public CategorizedProperties GetDrawingProperties(string dwgGuid)
        {
            if (_dwgProps == null)
                _dwgProps = new Dictionary<string, DrawingProperties>();
            
            // Keys compare ordinally, so the same GUID in different letter case gets a second
            // entry, and a null GUID throws from the dictionary. Entries are never removed while
            // the part lives.
            if (_dwgProps.ContainsKey(dwgGuid))
                return _dwgProps[dwgGuid];

            // Building the first DrawingProperties forces the database load through
            // DatabaseInternal.
            DrawingProperties dwgProps = new DrawingProperties(DatabaseInternal, dwgGuid);
            _dwgProps.Add(dwgGuid, dwgProps);
            return dwgProps;
        }

        /// <summary>
        /// Implementation of IProjectPart.GetDrawingProperty
        /// </summary>
        /// <param name="category">The category of the drawing property</param>
        /// <param name="property">The name of the drawing property</param>
        /// <param name="guid">GUID of the drawing containing the object.</param>
        /// <returns>Value of the drawing property for the specified object.</returns>
        public string GetDrawingProperty(string guid, string category, string property)
        {
            CategorizedProperties cat = GetDrawingProperties(guid);
            if (cat != null)
                return cat.GetPropertyValue(category, property);

            return null;
        }

        /// <summary>
        /// Implementation of IProjectPart.GetProjectProperty
        /// </summary>
        /// <param name="category">The category of the project properties</param>
        /// <param name="property">The name of the project property</param>
        /// <returns>Value of the project property.</returns>
        public string GetProjectProperty(string category, string property)
        {
            return null;
        }

        /// <summary>
        /// Implementation of IProjectPart.GetDatabaseFile
        /// </summary>
        /// <returns></returns>
        public string GetDatabaseFile()
        {
            FileProjectItem dbFile = null;
            try
            {
                // Returns null when the document has no root or no DataCacheFile node, and
                // LoadDatabase passes that null straight into PlantDatabase. XPath errors are
                // rethrown as AcPlantException rather than swallowed as in the property getters.
                if (_xmlDoc.DocumentElement == null)
                    return null;

                XmlNode node = _xmlDoc.DocumentElement.SelectSingleNode(DatabaseFileXPath);
                if (node == null)
                    return null;

                dbFile = FileProjectItemBuilder.BuildItem(node, _filePath, this);
            }
            catch (XPathException ex)
            {
                string message = string.Format(PlantToolsResources.InvalidXmlFile, _filePath);
                Log.Error("[GetDatabaseFile] - Exception caught:", ex);
                throw new AcPlantException(ErrorType.ApplicationError, message, ex);
            }
            return dbFile.ResolvedFileName;
        }

        /// <summary>
        /// Implementation of IProjectPart.GetDrawingsAndFolders
        /// </summary>
        /// <returns></returns>
        public DrawingsAndFoldersProjectItem GetDrawingsAndFolders()
        {
            DrawingsAndFoldersProjectItem projDwgs = null;
            // The drawing tree comes from the database drawings table, not from the .pplx, so this
            // call loads the database on first use. A missing table yields null.
            PnPTable dt = DatabaseInternal.GetDrawingsTable();

            if (dt != null)
                projDwgs = DrawingsAndFoldersProjectItemBuilder.BuildItem(dt, _filePath, this);

            return projDwgs;
        }

        /// <summary>
        /// Implementation of IProjectPart.GetDrawings
        /// </summary>
        /// <returns>Drawings</returns>
        public Collection<DrawingFileProjectItem> GetDrawings()
        {
            Collection<DrawingFileProjectItem> drawings = new Collection<DrawingFileProjectItem>();

            // Always returns a collection, empty when there is no tree. Folders themselves are not
            // included, and child items that are neither drawings nor folders are ignored.
            DrawingsAndFoldersProjectItem projDwgs = GetDrawingsAndFolders();
            
            if (projDwgs != null)
            {
                foreach (ProjectItem projItem in projDwgs.ChildItems)
                {
                    DrawingFileProjectItem dfpi = projItem as DrawingFileProjectItem;
                    if (dfpi != null)
                    {
                        drawings.Add(dfpi);
                        continue;
                    }
                    // The children of a folder item may be other folder items.
                    // To get all drawings in all folders and subfolders we must recursively search for drawings.
                    FolderProjectItem fpi = projItem as FolderProjectItem;
                    if (fpi != null)
                        CollectFolderChildren(fpi, ref drawings);
                }
            }
            return drawings;
        }

        /// <summary>
        /// Implementation of IProjectPart.GetReports
        /// </summary>
        /// <returns>Report collection</returns>
        public Collection<ReportFileProjectItem> GetReports()
        {
            Collection<ReportFileProjectItem> reports = new Collection<ReportFileProjectItem>();
            // Get report files
            if (_xmlDoc.DocumentElement != null)
            {
                // Reports are read from the .pplx only, so this does not load the database. No
                // root element or no matching nodes gives an empty collection.
                XmlNodeList dt = _xmlDoc.DocumentElement.SelectNodes(ReportFileXPath);
                if (dt != null && dt.Count > 0)
                {
                    foreach (XmlNode node in dt)
                    {
                        ReportFileProjectItem rfi = ReportFileProjectItemBuilder.BuildItem(node, _filePath, this);
                        reports.Add(rfi);
                    }
                }
                else
                    Log.Info("[GetProjectReports] - No drawing found in file: " + _filePath);
            }
            return reports;
        }

        /// <summary>
        /// Implementation of IProjectPart.GetCustomViews
        /// </summary>
        /// <returns>CustomView collection</returns>
        public Collection<CustomViewItem> GetCustomViews()
        {
            Collection<CustomViewItem> views = new Collection<CustomViewItem>();
            if (_xmlDoc.DocumentElement != null)
            {
                // Custom views are likewise read from the .pplx only; the builder gets the node
                // and this part but no file path.
                XmlNodeList dt = _xmlDoc.DocumentElement.SelectNodes(CustomViewXPath);
                if (dt != null && dt.Count > 0)
                {
                    foreach (XmlNode node in dt)
                    {
                        CustomViewItem cvi = CustomViewItemBuilder.BuildItem(node, this);
                        views.Add(cvi);
                    }
                }
                else
                    Log.Info("[GetCustomViews] - No custom view found in the file: " + _filePath);
            }
            return views;
        }
        #endregion

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Disposes the loaded database.
        /// </summary>
        public void Dispose()
        {
            // Disposing only clears the cached database, and calling it twice does nothing more.
            // Any later access through DatabaseInternal builds a new PlantDatabase, so the part
            // stays usable and reloads on demand.
            if (_database != null)
            {
                _database.Dispose();
                _database = null;
            }
        }
        #endregion

        #region Private properties

        /// <summary>
        /// Internal component object. As this is an xml file that has been parsed at creating time,
        /// there is no database in the datasource. 
        /// This is created on first use, because it will be very expensive to create all projects the project is connected to.
        /// </summary>
        internal PlantDatabase DatabaseInternal
        {
            get
            {
                // The first access, and the first access after Dispose, constructs the database
                // through LoadDatabase, so the getter returns a loaded instance unless loading
                // throws.
                if (_database == null)
                    LoadDatabase();
                return _database;
            }
        }

        /// <summary>
        /// Returns the plant project internal.
        /// </summary>
        internal PlantProject_ PlantProjectInternal
        {
            get { return _plantProject; }
        }
        #endregion

        #region INPOUtils Members

        /// <summary>
        /// Both accessors forward to the owning project, so setting this on one part affects every
        /// part of that project.
        /// </summary>
        public INPOUtils NPOxUtils
        {
            get { return PlantProject.NPOxUtils; }
            set { PlantProject.NPOxUtils = value; }
        }
        #endregion

        #region Internal methods
        /// <summary>
        /// Loads the database about the project from the database specified in the xml file. If no database is
        /// specified the ACP database in NPO will be used. To load ACP data load the object relations and last used number check boxes must have been checked. If not 
        /// this call will not load the data cache.
        /// </summary>
        internal void LoadDatabase()
        {
            if (_database == null)
            {
                ProjectPartRules rules = null;

                // Rules and triggers are parsed from the .pplx only when acquisition rules were
                // requested; otherwise PlantDatabase receives null rules.
                if (_loadAcquisitionRules)
                {
                    rules = new ProjectPartRules(GetAcquisitionRules(), GetTriggers());
                }

                // This may return null, or throw AcPlantException before any database is created,
                // in which case _database stays null and the next access tries again.
                string databaseFileName = GetDatabaseFile();
                string username;
                string password;
                // Sign-in data is fetched from the owning project on every load, so a reload after
                // Dispose uses the project's current credentials.
                _plantProject.GetSignInData(out username, out password);

                _database = new PlantDatabase(databaseFileName,
                                              _plantProject.ProjectLocalizationManager,
                                              _plantProject.Name,
                                              _name,
                                              _plantProject.ProjectFolder,
                                              _loadACPDatabase,
                                              rules, username, password);


                // The project's NPOxUtils is handed over once, at load time. Setting NPOxUtils
                // afterwards changes the owning project, not a database already loaded here.
                _database.NPOxUtils = NPOxUtils;
            }
        }
        #endregion

        #region Private methods

        /// <summary>
        /// This method recursively finds all children of a folder item that is drawings and adds them to
        /// the passed collection.
        /// </summary>
        /// <param name="folderItem">Folder item containing children.</param>
        /// <param name="children">Collection to add drawings found among children of this folder.</param>
        private static void CollectFolderChildren(FolderProjectItem folderItem, ref Collection<DrawingFileProjectItem> children)
        {
            if (folderItem != null)
            {
                // Recursion depth equals folder nesting depth. Drawings are added depth-first,
                // with a folder's own drawings and its subfolders' drawings interleaved in
                // ChildItems order.
                foreach (ProjectItem projItem in folderItem.ChildItems)
                {
                    DrawingFileProjectItem dwgFile = projItem as DrawingFileProjectItem;
                    if (dwgFile != null)
                    {
                        children.Add(dwgFile);
                        continue;
                    }
                    FolderProjectItem childFolder = projItem as FolderProjectItem;
                    if (childFolder != null)
                        CollectFolderChildren(childFolder, ref children);
                }
            }
        }

        /// <summary>
        /// Implementation for getting properties from Xml document.
        /// </summary>
        /// <param name="xPath">XPath searching for nodes</param>
        /// <param name="nodeIndex">node index of node</param>
        /// <returns></returns>
        private string GetXmlNodeInnerText(string xPath, int nodeIndex)
        {
            // Any XPath or node failure is logged and swallowed. Callers such as Description and
            // ProjectStandard get an empty string instead of an exception, which is also what an
            // out-of-range nodeIndex returns.
            try
            {
                if (_xmlDoc.DocumentElement != null)
                {
                    XmlNodeList dt = _xmlDoc.DocumentElement.SelectNodes(xPath);
                    if (dt != null && nodeIndex >= 0 && nodeIndex < dt.Count)
                        return dt[nodeIndex].InnerText;
                }
            }
            catch (Exception ex)
            {
                Log.Error("[GetXmlNodeInnerText] - caught away exception", ex);
            }

            return string.Empty;
        }

        /// <summary>
        /// Implementation for getting properties from Xml document. Gets node attribute instead of innertext.
        /// </summary>
        /// <param name="xPath">XPath searching for nodes</param>
        /// <param name="attribute">Name of the attribute</param>
        /// <param name="nodeIndex">node index of node attribute</param>
        /// <returns></returns>
        private string GetXmlNodeAttribute(string xPath, string attribute, int nodeIndex)
        {
            try
            {
                if (_xmlDoc.DocumentElement != null)
                {
                    XmlNodeList dt = _xmlDoc.DocumentElement.SelectNodes(xPath);
                    if (dt != null && nodeIndex >= 0 && nodeIndex < dt.Count)
                        return dt[nodeIndex].Attributes[attribute].InnerText;
                }
            }
            catch (Exception ex)
            {
                Log.Error("[GetXmlAttribute] - caught away exception", ex);
            }

            return string.Empty;
        }

        private List<IAcquisitionRule> GetAcquisitionRules()
        {
            List<IAcquisitionRule> rules = new List<IAcquisitionRule>();
            
            if (_xmlDoc.DocumentElement != null)
            {
                XmlNodeList dt = _xmlDoc.DocumentElement.SelectNodes(ProjectRulesXPath);
                if (dt != null && dt.Count > 0)
                {
                    foreach (XmlNode node in dt)
                    {
                        try
                        {
                            // Only nodes whose attribute named literally "xsi:type" equals
                            // "PnPPropertyAcquisitionRule" (case-sensitive) become rules; other
                            // rule kinds are skipped without logging. A node that fails inside
                            // AcquisitionRule is logged and skipped, so one bad rule does not stop
                            // the rest.
                            if ((node.Attributes != null) && (node.Attributes["xsi:type"] != null))
                                if (node.Attributes["xsi:type"].InnerText == "PnPPropertyAcquisitionRule")
                                {   
                                    IAcquisitionRule rule = new AcquisitionRule(node);
                                    rules.Add(rule);
                                }
                        }
                        catch (Exception ex)
                        {
                            Log.Error("[GetAcquisitionRules] - caught away exception", ex);
                        }
                    }
                }
                else
                    Log.Info("[GetAcquisitionRules] - No project rules found in the file: " + _filePath);
            }
            return rules;
        }

        private List<ITrigger> GetTriggers()
        {
            List<ITrigger> triggers = new List<ITrigger>();
            
            if (_xmlDoc.DocumentElement != null)
            {
                XmlNodeList dt = _xmlDoc.DocumentElement.SelectNodes(TriggersXPath);
                if (dt != null && dt.Count > 0)
                {
                    foreach (XmlNode node in dt)
                    {
                        try
                        {
                            // A trigger the constructor rejects is logged and dropped; the
                            // remaining triggers are still loaded.
                            ITrigger trigger = new Trigger(node);
                            triggers.Add(trigger);
                        }
                        catch (Exception ex)
                        {
                            Log.Error("[GetTriggers] - caught away exception", ex);
                        }
                    }
                }
                else
                    Log.Info("[GetTriggers] - No triggers found in the file: " + _filePath);
            }
            return triggers;
        }
        #endregion

        /// <summary>
        /// These lookups go through Database, so the first call on a fresh or disposed part loads
        /// the database.
        /// </summary>
        public long GetObjectId(string guid)
        {
            return this.Database.GetObjectId(guid);
        }

        public string GetObjectGuid(PlantObjectId plantObjId)
        {
            return this.Database.GetObjectGuid(plantObjId);
        }

        public string GetObjectGuid(int rowId)
        {
            return this.Database.GetObjectGuid(rowId);
        }

        public Type GetDataType(int rowId, string propertyName)
        {
            if (this.Database == null)
                return null;

            var id = this.Database.ACPDatabase.GenerateId(rowId);
            return this.Database.GetObjectPropertyDataType(id, propertyName);
        }

        public PlantObjectId GetPlantObjectId(string objGuid, out string dwgGuid, string objTypeString)
        {
            return this.Database.GetPlantObjectId(objGuid, out dwgGuid, objTypeString);
        }

        public PlantObjectId GetPlantObjectId(long pnpId, out string dwgGuid, string objTypeString)
        {
            return Database.GetPlantObjectId(pnpId, out dwgGuid, objTypeString);
        }

        public PlantObjectId GetPlantObjectId(int pnpId, out string dwgGuid, string objTypeString)
        {
            return Database.GetPlantObjectId(pnpId, out dwgGuid, objTypeString);
        }
    }

    #endregion

    public class Trigger : ITrigger
    {
        private readonly string m_name;
        private readonly string m_ruleName;
        private readonly string m_tableName;
        private readonly TriggerAction m_action;
        private readonly TriggerTarget m_target;

        private const string NameXPath = "./Name";
        private const string RuleNameXPath = "./RuleName";
        private const string TableNameXPath = "./TableName";
        private const string ActionXPath = "./Action";
        private const string TargetXPath = "./Target";

        private const string Action_New = "New";
        private const string Action_Delete = "Delete";
        private const string Action_Update = "Update";

        private const string Target_Related = "Related";
        private const string Target_Self = "Self";
        private const string Target_Rule = "Rule";

        /// <summary>
        /// Every one of Name, RuleName, TableName, Action and Target must be present, or
        /// ArgumentException is thrown. Present but empty elements give empty strings, so TableName
        /// is never null here even when Target is Rule.
        /// </summary>
        internal Trigger(XmlNode node)
        {
            XmlNode nameNode = node.SelectSingleNode(NameXPath);
            if (nameNode == null)
                throw new ArgumentException();
            m_name = nameNode.InnerText;

            XmlNode ruleNode = node.SelectSingleNode(RuleNameXPath);
            if (ruleNode == null)
                throw new ArgumentException();
            m_ruleName = ruleNode.InnerText;

            XmlNode tableNode = node.SelectSingleNode(TableNameXPath);
            if (tableNode == null)
                throw new ArgumentException();
            m_tableName = tableNode.InnerText;

            XmlNode actionNode = node.SelectSingleNode(ActionXPath);
            if (actionNode == null)
                throw new ArgumentException();
            // Action and Target are matched case-insensitively against fixed words, e.g. "update"
            // or "UPDATE" both give TriggerAction.Update; any other text throws.
            if (Action_New.Equals(actionNode.InnerText, StringComparison.InvariantCultureIgnoreCase))
                m_action = TriggerAction.New;
            else if (Action_Delete.Equals(actionNode.InnerText, StringComparison.InvariantCultureIgnoreCase))
                m_action = TriggerAction.Delete;
            else if (Action_Update.Equals(actionNode.InnerText, StringComparison.InvariantCultureIgnoreCase))
                m_action = TriggerAction.Update;
            else throw new ArgumentException();
                
            XmlNode targetNode = node.SelectSingleNode(TargetXPath);
            if (targetNode == null)
                throw new ArgumentException();

            if (Target_Related.Equals(targetNode.InnerText, StringComparison.InvariantCultureIgnoreCase))
                m_target = TriggerTarget.Related;
            else if (Target_Self.Equals(targetNode.InnerText, StringComparison.InvariantCultureIgnoreCase))
                m_target = TriggerTarget.Self;
            else if (Target_Rule.Equals(targetNode.InnerText, StringComparison.InvariantCultureIgnoreCase))
                m_target = TriggerTarget.Rule;
            else throw new ArgumentException();
        }

        /// <summary>
        /// This constructor validates nothing; null names and table names are stored as given.
        /// </summary>
        public Trigger(
            string name, string ruleName, string tableName, TriggerAction action, TriggerTarget target)
        {
            m_name = name;
            m_ruleName = ruleName;
            m_tableName = tableName;
            m_action = action;
            m_target = target;
        }

        public string Name { get { return m_name; } }
        /// <summary>
        /// Name of the rule to compute property for.
        /// </summary>
        public string RuleName { get { return m_ruleName; } }
        /// <summary>
        /// Name of the table of the rule to compute property for. Can be left null if Target is Rule.
        /// </summary>
        public string TableName { get { return m_tableName; } }
        /// <summary>
        /// The database action upon which this trigger is activated.
        /// </summary>
        public TriggerAction Action { get { return m_action; } }
        /// <summary>
        /// The object on which the rule must be activated after this trigger has been executed.
        /// </summary>
        public TriggerTarget Target { get { return m_target; } }
    }
}
