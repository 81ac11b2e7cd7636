/*
 * Keeps extension links from plant classes to external data sources in step with the Autodesk
 * Process Power XDb reference manager of the project's databases. Adding a link reuses or creates
 * a datasource, creates or updates a reference whose key fields and column map follow the
 * ExtensionLinkInfo, and validates it. A reference that fails validation is removed again; one
 * that passes is registered as a runtime extension of the class table. Every public operation runs
 * on the plant database and again on the ACP database when that one wraps a different PnPDatabase.
 * Removal, refresh and value writes use the project-part reference collections and the plain
 * References collection, chosen by IsProjectReferenceVersion, which also sets a static flag that
 * the add path reads afterwards. Links added through an instance are kept in a list that name
 * lookups, removal, refresh and the read-only check search.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using static FenroNor.AcPlant.Utils;
using FenroNor.AcPlantCommon;
using FenroNor.AcPlantCommon.Enums;
using FenroNor.AcPlant.ACP;
using FenroNor.PlantToolsCommon;
using FenroNor.PlantToolsCommon.Extensions;
using FenroNor.PlantToolLogger;
using FenroNor.PlantToolResources.Resources;
using FenroNor.PlantToolsCommon.DataObjects;
using FenroNor.PlantToolsCommon.ExternalData;

namespace FenroNor.AcPlant.Database
{
    public class ExternalLinksManager : IExternalLinksManager
    {
        #region constructors

        /// <summary>
        /// The project name and path go into static fields that all instances share, so each new
        /// manager replaces them for every instance. Clearing the cached path variables makes the
        /// PathVariables getter rebuild them from the new values the next time it is used.
        /// XdbConfigFilePath points at XDB.edf in the project folder. Path.Combine throws on a null
        /// path, and that exception is logged and rethrown like any other.
        /// </summary>
        internal ExternalLinksManager(PlantDatabase plantDb, string projectName, string projectPath)
        {
            try
            {
                this._plantDb = plantDb;
                ExternalLinksManager._projectName = projectName;
                ExternalLinksManager._projectPath = projectPath;
                ExternalLinksManager._pathVariables = null;
                this.XdbConfigFilePath = Path.Combine(projectPath, "XDB.edf");
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
        }

        #endregion

        #region public methods (implementation of IExternalLinksManager interface)

        /// <summary>
        /// The plant database is handled first. The ACP database follows only when it exists and
        /// wraps a different PnPDatabase, so a shared database is not extended twice. If either
        /// call throws, the link is not recorded, and work already done on the first database is
        /// not undone here.
        /// </summary>
        public void AddExternalExtensionLink(ExtensionLinkInfo linkInfo)
        {
            try
            {
                AddExternalExtensionLink(this._plantDb.PnPDatabase, linkInfo, this._plantDb.PartType);
                var acpDatabase = this._plantDb.ACPDatabaseInternal;
                if (acpDatabase != null && this._plantDb.PnPDatabase != acpDatabase.PnPDatabase)
                {
                    AddExternalExtensionLink(acpDatabase.PnPDatabase, linkInfo, acpDatabase.PartType);
                }
                // Recording the link last lets IsExternalExtensionLinkDefined,
                // RemoveExternalExtensionLink, RefreshExternalExtensionLink and
                // IsExtensionColumnReadOnly find it by Name. The list does not reject a second
                // link with the same name.
                this._linksInfo.Add(linkInfo);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Handles one PnPDatabase. The class table must exist, then CheckAndCreateDataSource
        /// builds or updates the datasource, the reference and its column map, and the reference is
        /// validated. When validation does not succeed, the reference is removed and a
        /// ValidationException describing the result is thrown. Only a successful reference reaches
        /// AddRuntimeExtension.
        /// </summary>
        private void AddExternalExtensionLink(Autodesk.ProcessPower.DataObjects.PnPDatabase pnPDatabase, ExtensionLinkInfo linkInfo, ProjectPartType partType)
        {
            try
            {
                var manager = pnPDatabase.XDbReferenceManager;
                Autodesk.ProcessPower.DataObjects.PnPXDbReference reference = null;
                Autodesk.ProcessPower.DataObjects.PnPXDbDatasource pnpDs = null;
                // Refreshes the static flag for this manager just before it is used.
                // CheckXDbReference reads the flag to choose between the project-part and the
                // plain reference collections.
                ExternalLinksManager._isProjectPartVersion = ExternalLinksManager.IsProjectReferenceVersion(manager);
                // The check runs once per database, so the ACP pass can throw
                // ClassDefinitionNotFound even after the plant pass has succeeded.
                if (!pnPDatabase.Tables.Contains(linkInfo.ClassName))
                {
                    // Controlled exception
                    string excMsg = string.Format(PlantToolsResources.ClassDefinitionNotFound, linkInfo.ClassName);
                    throw new AcPlantException(ErrorType.ClassDefinitionNotFound, excMsg);
                }
                var pnpTable = pnPDatabase.Tables[linkInfo.ClassName];
                // Read before CheckAndCreateDataSource may add the datasource. This lets the
                // cleanup below remove only a datasource that this call introduced, and leave
                // alone one that already existed.
                bool isNewDatasource = !manager.Datasources.Contains(linkInfo.LinkHandlerName);
                // The part type passed in is used only on project-part versions. Otherwise the
                // reference goes to ProjectPartType.ProjectDatabase.
                reference = this.CheckAndCreateDataSource(linkInfo, pnPDatabase, pnpTable, manager, ExternalLinksManager._isProjectPartVersion ? partType : ProjectPartType.ProjectDatabase, this._references, out pnpDs);

                // A null reference means that no extension field passed the column-name check. In
                // that case nothing is validated or registered and the method returns without
                // error.
                if (reference != null)
                {
                    // Check if reference is valid
                    Autodesk.ProcessPower.DataObjects.PnPXDbValidationResult result = reference.Validate();
                    if (result != Autodesk.ProcessPower.DataObjects.PnPXDbValidationResult.VALIDATESUCCESS)
                    {
                        // Remove invalid reference
                        (ExternalLinksManager._isProjectPartVersion ? manager.ProjectReference.References : manager.References).Remove(reference);
                        if (pnpDs != null && isNewDatasource)
                        {
                            manager.Datasources.Remove(pnpDs);
                        }
                    }
                    // Each listed failure result becomes a ValidationException. Most of them reuse
                    // the FailedToApplyLink message with the enum value formatted in, so the user
                    // sees which check failed.
                    switch (result)
                    {
                        case Autodesk.ProcessPower.DataObjects.PnPXDbValidationResult.NeedsColumnMap:
                            throw new ValidationException(PlantToolsResources.NoExtensionColumnsDefined);
                        case Autodesk.ProcessPower.DataObjects.PnPXDbValidationResult.TableNotFound:
                            // External table not found in data source
                            throw new ValidationException(string.Format(PlantToolsResources.ExternalTableMissing, reference.Referenced.TableName));
                        case Autodesk.ProcessPower.DataObjects.PnPXDbValidationResult.COLUMNMAP_ENCODING:
                            throw new ValidationException(string.Format(PlantToolsResources.FailedToApplyLink, result));
                        case Autodesk.ProcessPower.DataObjects.PnPXDbValidationResult.COLUMNMAP_REFERENCING_MISMATCH:
                            // The local column list does not match the number of referencing columns
                            throw new ValidationException(string.Format(PlantToolsResources.FailedToApplyLink, result));
                        case Autodesk.ProcessPower.DataObjects.PnPXDbValidationResult.COLUMNMAP_REFERENCED_MISMATCH:
                            // The foreign column list does not match the number of referenced columns
                            throw new ValidationException(string.Format(PlantToolsResources.FailedToApplyLink, result));
                        case Autodesk.ProcessPower.DataObjects.PnPXDbValidationResult.CantConnectToDataSource:
                            // Unable to connect to the data source
                            throw new ValidationException(PlantToolsResources.FailedToConnectToExternalDatabase);
                        case Autodesk.ProcessPower.DataObjects.PnPXDbValidationResult.UnmappedForeignKey:
                            // A foreign key column is not mapped
                            throw new ValidationException(string.Format(PlantToolsResources.FailedToApplyLink, result));
                        case Autodesk.ProcessPower.DataObjects.PnPXDbValidationResult.ReferencingKeyMismatch:
                            // The referencing key(s) are out of sync with the class primary key
                            // Or the referencing table contains columns contained in a foreign key && PrimaryKey mapping edited manually
                            throw new ValidationException(string.Format(PlantToolsResources.FailedToApplyLink, result));
                        case Autodesk.ProcessPower.DataObjects.PnPXDbValidationResult.ReferencingTableMissing:
                            // The local table being extended is not defined in the database
                            throw new ValidationException(string.Format(PlantToolsResources.ClassDefinitionNotFound, reference.Referencing.TableName));
                        case Autodesk.ProcessPower.DataObjects.PnPXDbValidationResult.ReferenceAlreadyExists:
                            // Another reference of the same name exists
                            throw new ValidationException(string.Format(PlantToolsResources.FailedToApplyLink, result));
                        case Autodesk.ProcessPower.DataObjects.PnPXDbValidationResult.EditColumnMapCells:
                            // The local column list contains invalid or duplicate column names
                            throw new ValidationException(string.Format(PlantToolsResources.FailedToApplyLink, result));
                        case Autodesk.ProcessPower.DataObjects.PnPXDbValidationResult.DuplicateColumnMapItems:
                            // The foreign column list contains duplicate or "undefined" items
                            throw new ValidationException(string.Format(PlantToolsResources.FailedToApplyLink, result));
                        case Autodesk.ProcessPower.DataObjects.PnPXDbValidationResult.VALIDATESUCCESS:
                            break;
                    }
                    // Registering the reference name as a runtime extension of the class table is
                    // the final step.
                    pnpTable.AddRuntimeExtension(reference.Name);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
        }

        public string XdbConfigFilePath { get; private set; }

        /// <summary>
        /// Rejects null, empty or whitespace names, and any name that equals one of
        /// ProjectConstants.BasicSqlKeywords or starts with a keyword followed by a space, ignoring
        /// case. For example, if the keywords include SELECT, both "select" and "Select x" fail,
        /// while "Selection" passes because no space follows the keyword. A rejection is logged at
        /// Info level together with the link name and is reported through the return value, not as
        /// an exception.
        /// </summary>
        public static bool ValidateExtensionLinkExternalColumnName(string columnName, string linkName)
        {
            bool isValid = true;

            try
            {
                isValid = !string.IsNullOrWhiteSpace(columnName);
                if (isValid)
                {
                    isValid = !ProjectConstants.BasicSqlKeywords.Any((string s) =>
                    {
                        return columnName.Equals(s, StringComparison.OrdinalIgnoreCase) || columnName.StartsWith(s + " ", StringComparison.OrdinalIgnoreCase);
                    });
                }

                if (!isValid)
                {
                    ExternalLinksManager.Log.Info($"Invalid external column name \"{columnName}\" for use with external link definition \"{linkName}\".");
                }

                return isValid;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
        }

        #endregion

        #region public methods (implementation of IExternalLinksManager interface)

        /// <summary>
        /// Builds what the add path validates: a datasource named after LinkHandlerName, one
        /// reference for the link, and one column-map entry for each accepted extension field. It
        /// returns that reference, or null when an argument is null or no field is accepted. Each
        /// helper reports whether it changed the schema, and AcceptSchemaChanges runs once at the
        /// end, only if any helper did.
        /// </summary>
        private Autodesk.ProcessPower.DataObjects.PnPXDbReference CheckAndCreateDataSource(ExtensionLinkInfo linkConfig, Autodesk.ProcessPower.DataObjects.PnPDatabase pnPDatabase, Autodesk.ProcessPower.DataObjects.PnPTable pnpTable, Autodesk.ProcessPower.DataObjects.PnPXDbReferenceManager pnpXDbReferenceManager, ProjectPartType partType, List<XDbReferenceInfo> references, out Autodesk.ProcessPower.DataObjects.PnPXDbDatasource pnpXDbDatasource)
        {
            pnpXDbDatasource = null;
            Autodesk.ProcessPower.DataObjects.PnPXDbReference reference = null;

            try
            {
                if (linkConfig == null || pnPDatabase == null || pnpXDbReferenceManager == null || references == null)
                {
                    return reference;
                }

                bool changes = false;
                // The link's InternalFileName is the key under which rejected column names are
                // remembered in _notValidColumnNames.
                string columnConfigFilename = linkConfig.InternalFileName;

                //  DATA SOURCE
                //
                if (!pnpXDbReferenceManager.Datasources.Contains(linkConfig.LinkHandlerName))
                {
                    // When a file name is set, the connection string comes from that UDL file,
                    // which UdlHelper.ParseFile reads with the static PathVariables. The
                    // configured connection string and parameters are then ignored. Without a
                    // file, the configured connection string is used directly, and any name/value
                    // parameters are added to the datasource.
                    if (!string.IsNullOrWhiteSpace(linkConfig.DataSourceFileName))
                    {
                        var connectionString = UdlHelper.ParseFile(linkConfig.DataSourceFileName, ExternalLinksManager.PathVariables);
                        pnpXDbDatasource = new Autodesk.ProcessPower.DataObjects.PnPXDbDatasource(linkConfig.LinkHandlerName)
                        {
                            ConnectionString = connectionString
                        };
                    }
                    else
                    {
                        pnpXDbDatasource = new Autodesk.ProcessPower.DataObjects.PnPXDbDatasource(linkConfig.LinkHandlerName)
                        {
                            ConnectionString = linkConfig.DataSourceConnectionString
                        };
                        if (linkConfig.DataSourceParameters != null && linkConfig.DataSourceParameters.Count > 0)
                        {
                            foreach (var parameter in linkConfig.DataSourceParameters)
                            {
                                pnpXDbDatasource.Parameters.Add(new Autodesk.ProcessPower.DataObjects.PnPXDbConnectionParameter(parameter.Key, parameter.Value));
                            }
                        }
                    }
                    pnpXDbReferenceManager.Datasources.Add(pnpXDbDatasource);

                    changes = true;
                }
                else
                {
                    // An existing datasource with that name is reused as it is. Its connection
                    // settings are not compared with the link configuration.
                    pnpXDbDatasource = pnpXDbReferenceManager.Datasources[linkConfig.LinkHandlerName];
                }

                // Applies to new and reused datasources alike. The connection uses empty user and
                // password strings, and a datasource that is already connected is left alone.
                if (!pnpXDbDatasource.IsConnected)
                {
                    pnpXDbDatasource.Connect(string.Empty, string.Empty);
                }
                XDbReferenceInfo xDbReferenceInfo = null;
                // Each extension field maps a class property (Key) to an external column (Value).
                // The first accepted field creates or updates the reference, clears stale
                // column-map entries and decides the sync mode. Every accepted field then adds its
                // own column-map entry.
                foreach (var extColInfo in linkConfig.ExtensionFields)
                {
                    // A column already rejected for this InternalFileName is skipped without being
                    // validated or logged again.
                    if (_notValidColumnNames != null && _notValidColumnNames.ContainsKey(columnConfigFilename) && _notValidColumnNames[columnConfigFilename].Contains(extColInfo.Value))
                    {
                        continue;
                    }
                    if (!ExternalLinksManager.ValidateExtensionLinkExternalColumnName(extColInfo.Value, linkConfig.Name))
                    {
                        if (_notValidColumnNames == null)
                        {
                            _notValidColumnNames = new Dictionary<string, List<string>>();
                        }

                        List<string> columns = null;
                        if (!_notValidColumnNames.ContainsKey(columnConfigFilename))
                        {
                            // The chained assignment stores the new list in the dictionary and
                            // keeps it in columns for the add below.
                            columns = _notValidColumnNames[columnConfigFilename] = new List<string>();
                        }
                        else
                        {
                            columns = _notValidColumnNames[columnConfigFilename];
                        }
                        if (!columns.Contains(extColInfo.Value))
                        {
                            columns.Add(extColInfo.Value);
                        }

                        continue;
                    }

                    // An empty Key falls back to the external column name as the class property.
                    string classProperty = string.IsNullOrEmpty(extColInfo.Key) ? extColInfo.Value : extColInfo.Key;
                    if (xDbReferenceInfo == null)
                    {
                        // Each call comes before `|| changes`, so it runs even when changes is
                        // already true. Written as `changes || Call()`, short-circuit evaluation
                        // would skip the call.
                        changes = this.CheckXDbReference(linkConfig, pnpXDbReferenceManager, extColInfo, references, out xDbReferenceInfo) || changes;
                        changes = this.CheckXDbReferenceCleanColumnMap(linkConfig, xDbReferenceInfo) || changes;
                        reference = xDbReferenceInfo.Reference;
                    }
                    changes = CheckXDbReferenceColumnMap(xDbReferenceInfo, extColInfo, classProperty, linkConfig) || changes;
                }

                if (changes)
                {
                    // A single commit covers the new datasource, reference, key fields and
                    // column-map entries together.
                    pnPDatabase.AcceptSchemaChanges();
                }

                return reference;
            }
            catch (Exception ex)
            {
                Log.Error("<" + linkConfig.Name + ">: " + ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Finds or creates the reference named after the link in the collection that the static
        /// flag selects. It then brings the referencing table (ClassName), the datasource
        /// (LinkHandlerName), the external table and the key pairs in line with the configuration,
        /// returning true on any difference. A new XDbReferenceInfo that wraps the reference,
        /// carrying the field's sync mode and the link's WriteBack, is added to the shared list and
        /// returned through the out parameter. With an empty link name, only the collection
        /// lookup's change flag is returned.
        /// </summary>
        private bool CheckXDbReference(ExtensionLinkInfo linkConfig, Autodesk.ProcessPower.DataObjects.PnPXDbReferenceManager pnpXDbReferenceManager, KeyValuePair<string, string> extColInfo, List<XDbReferenceInfo> xdbReferenceInfosList, out XDbReferenceInfo xDbReferenceInfo)
        {
            xDbReferenceInfo = null;
            bool changes = false;

            try
            {
                if (linkConfig == null || pnpXDbReferenceManager == null || xdbReferenceInfosList == null)
                {
                    return changes;
                }
                string linkName = linkConfig.Name ?? "";

                Autodesk.ProcessPower.DataObjects.PnPXDbReferenceCollection references = null;
                if (_isProjectPartVersion)
                {
                    changes = this.CheckXDbReferenceReferenceCollection_ProjectReference(linkConfig, pnpXDbReferenceManager, out references);
                }
                else
                {
                    changes = this.CheckXDbReferenceReferenceCollection_References(linkConfig, pnpXDbReferenceManager, out references);
                }

                if (!string.IsNullOrEmpty(linkName))
                {
                    // The sync mode is looked up by the field's class-property key. A field
                    // without an entry defaults to SyncMode.Auto.
                    if (!linkConfig.SyncModes.TryGetValue(extColInfo.Key, out SyncMode syncMode))
                    {
                        syncMode = SyncMode.Auto;
                    }

                    if (!linkConfig.WriteBack)
                    {
                        foreach (var xdbReferenceInfo in xdbReferenceInfosList)
                        {
                            if (xdbReferenceInfo.SyncMode == syncMode && xdbReferenceInfo.WriteBackOption == linkConfig.WriteBack)
                            {
                                xDbReferenceInfo = xdbReferenceInfo;
                                break;
                            }
                        }
                    }
                    // reference
                    Autodesk.ProcessPower.DataObjects.PnPXDbReference reference;
                    // A reference with the same name is reused, and IsExtension is forced on.
                    // Otherwise a new extension reference is added. Either path counts as a change
                    // only when something actually changed.
                    if (references.Contains(linkName))
                    {
                        reference = references[linkName];
                        if (!reference.IsExtension)
                        {
                            reference.IsExtension = true;
                            changes = true;
                        }
                    }
                    else
                    {
                        reference = new Autodesk.ProcessPower.DataObjects.PnPXDbReference(linkName)
                        {
                            IsExtension = true
                        };
                        references.Add(reference);
                        changes = true;
                    }

                    // String inequality is ordinal and case-sensitive, so a name differing only in
                    // case is rewritten and counts as a change.
                    if (linkConfig.ClassName != reference.Referencing.TableName)
                    {
                        reference.Referencing.TableName = linkConfig.ClassName;
                        changes = true;
                    }
                    if (linkConfig.LinkHandlerName != reference.Referenced.DatasourceName)
                    {
                        reference.Referenced.DatasourceName = linkConfig.LinkHandlerName;
                        changes = true;
                    }
                    var referencedTableName = linkConfig.ExternalTableName;
                    if (referencedTableName != reference.Referenced.TableName)
                    {
                        reference.Referenced.TableName = referencedTableName;
                        changes = true;
                    }

                    // Keeps the existing foreign-key/primary-key pairs that still match
                    // LinkedFields at the same position, so the rebuild below can tell whether
                    // anything changed. Pairs are read only when both key lists are non-empty and
                    // of equal length. A pair that no longer matches sets changes.
                    Dictionary<string, string> linkedFields = new Dictionary<string, string>();
                    if (reference.Referencing.ForeignKey != null && reference.Referencing.ForeignKey.Count > 0 && reference.Referenced.PrimaryKey != null && reference.Referenced.PrimaryKey.Count > 0 && reference.Referencing.ForeignKey.Count == reference.Referenced.PrimaryKey.Count)
                    {
                        for (int i = 0; i < reference.Referencing.ForeignKey.Count; i++)
                        {
                            var localCol = reference.Referencing.ForeignKey[i];
                            var externalCol = reference.Referenced.PrimaryKey[i];
                            if (linkConfig.LinkedFields.ContainsKey(localCol) && externalCol.Equals(linkConfig.LinkedFields[localCol]))
                            {
                                linkedFields[localCol] = externalCol;
                            }
                            else
                            {
                                changes = true;
                            }
                        }
                    }

                    // Both key lists are rebuilt from LinkedFields in its enumeration order. For
                    // example, existing pairs [TAG->ID] with LinkedFields {TAG: ID} rebuild the
                    // same list and report no change. LinkedFields {TAG: CODE} produces
                    // [TAG->CODE] and reports a change.
                    reference.Referencing.ForeignKey.Clear();
                    reference.Referenced.PrimaryKey.Clear();
                    foreach (var linkedField in linkConfig.LinkedFields)
                    {
                        reference.Referencing.ForeignKey.Add(linkedField.Key);
                        reference.Referenced.PrimaryKey.Add(linkedField.Value);

                        if (!(linkedFields.ContainsKey(linkedField.Key) && linkedField.Value.Equals(linkedFields[linkedField.Key])))
                        {
                            changes = true;
                        }
                    }

                    // A new info is added on every call, even for a reference that already
                    // existed, so _references can hold several entries for the same reference.
                    xDbReferenceInfo = new XDbReferenceInfo(reference, syncMode, linkConfig.WriteBack);
                    xdbReferenceInfosList.Add(xDbReferenceInfo);

                    // When validation reports the external table missing, the square brackets on
                    // its name are toggled: Pipes becomes [Pipes], and [Pipes] becomes Pipes. This
                    // rename does not set changes and is not revalidated here. The later
                    // validation in the add path decides whether the new name works.
                    if (reference.Validate() == Autodesk.ProcessPower.DataObjects.PnPXDbValidationResult.TableNotFound)
                    {
                        if (!reference.Referenced.TableName.StartsWith("["))
                        {
                            reference.Referenced.TableName = "[" + reference.Referenced.TableName + "]";
                        }
                        else
                        {
                            reference.Referenced.TableName = reference.Referenced.TableName.Trim(new char[] { '[', ']' });
                        }
                    }
                }

                return changes;
            }
            catch (Exception ex)
            {
                Log.Error("<" + linkConfig.Name + ">: " + ex.Message, ex);
                throw;
            }
        }
        /// <summary>
        /// Removes column-map entries with a blank local or external column, a local column that is
        /// not a key of ExtensionFields, or an external column other than the configured one
        /// (compared case-sensitively). For example, with ExtensionFields {SIZE: EXT_SIZE}, an
        /// entry SIZE-&gt;OLD_SIZE is removed, and CheckXDbReferenceColumnMap later adds
        /// SIZE-&gt;EXT_SIZE. Entries are collected first and removed after the loop, so ColumnMap
        /// is not changed while it is being enumerated.
        /// </summary>
        private bool CheckXDbReferenceCleanColumnMap(ExtensionLinkInfo linkConfig, XDbReferenceInfo xDbReferenceInfo)
        {
            bool changes = false;
            try
            {
                if (xDbReferenceInfo == null || xDbReferenceInfo.Reference == null)
                {
                    return changes;
                }

                var extensionFields = linkConfig.ExtensionFields;

                var removeColumnMap = new List<Autodesk.ProcessPower.DataObjects.PnPXDbColumnMapEntry>();
                foreach (var columnMap in xDbReferenceInfo.Reference.ColumnMap)
                {
                    var classProperty = columnMap.LocalColumn;
                    var externalCol = columnMap.ExternalColumn;

                    if (string.IsNullOrWhiteSpace(classProperty) || string.IsNullOrWhiteSpace(externalCol) ||
                       (!linkConfig.ExtensionFields.ContainsKey(columnMap.LocalColumn) || !columnMap.ExternalColumn.Equals(linkConfig.ExtensionFields[columnMap.LocalColumn])))
                    {
                        removeColumnMap.Add(columnMap);
                    }
                }
                foreach (var columnMap in removeColumnMap)
                {
                    xDbReferenceInfo.Reference.ColumnMap.Remove(columnMap);
                    changes = true;
                }

                return changes;
            }
            catch (Exception ex)
            {
                Log.Error("<" + linkConfig.Name + ">: " + ex.Message, ex);
                throw;
            }
        }
        /// <summary>
        /// Returns false for a missing info, a blank class property or a missing link. Otherwise it
        /// delegates to the overload that takes the reference directly. The error log names the
        /// link, the info, the property and the field key.
        /// </summary>
        private bool CheckXDbReferenceColumnMap(XDbReferenceInfo xDbReferenceInfo, KeyValuePair<string, string> extColInfo, string classProperty, ExtensionLinkInfo linkConfig)
        {
            bool changes = false;
            try
            {
                if (xDbReferenceInfo == null || string.IsNullOrEmpty(classProperty) || linkConfig == null)
                {
                    return changes;
                }

                changes = this.CheckXDbReferenceColumnMap(xDbReferenceInfo.Reference, extColInfo, classProperty, linkConfig);

                return changes;
            }
            catch (Exception ex)
            {
                Log.Error($"<{linkConfig?.Name}>, <{xDbReferenceInfo}> ... check/add: ClassProperty: <{classProperty}>, ExternalColumn <{extColInfo.Key}>: {ex.Message}", ex);
                throw;
            }

        }
        /// <summary>
        /// Adds an entry mapping classProperty to the field's external column, unless an entry with
        /// exactly those two names already exists (compared case-sensitively). The field's Key must
        /// be non-whitespace for an entry to be added. Returns true only when an entry was added,
        /// which feeds the single AcceptSchemaChanges call.
        /// </summary>
        private bool CheckXDbReferenceColumnMap(Autodesk.ProcessPower.DataObjects.PnPXDbReference reference, KeyValuePair<string, string> extColInfo, string classProperty, ExtensionLinkInfo linkConfig)
        {
            bool changes = false;
            try
            {
                if (reference == null || string.IsNullOrEmpty(classProperty) || linkConfig == null)
                {
                    return changes;
                }

                if (reference != null && reference.ColumnMap != null && !string.IsNullOrWhiteSpace(classProperty) && !string.IsNullOrWhiteSpace(extColInfo.Key) &&
                    !reference.ColumnMap.Any(o => classProperty.Equals(o.LocalColumn) && extColInfo.Value.Equals(o.ExternalColumn)))
                {
                    Autodesk.ProcessPower.DataObjects.PnPXDbColumnMapEntry column = new Autodesk.ProcessPower.DataObjects.PnPXDbColumnMapEntry(classProperty, extColInfo.Value);
                    if (!reference.ColumnMap.Contains(column))
                    {
                        reference.ColumnMap.Add(column);
                        changes = true;
                    }
                }

                return changes;
            }
            catch (Exception ex)
            {
                Log.Error($"<{linkConfig?.Name}>, <{reference}> ... check/add: ClassProperty: <{classProperty}>, ExternalColumn <{extColInfo.Key}>: {ex.Message}", ex);
                throw;
            }
        }

        /// <summary>
        /// Used on project-part versions. P3dName of the link's class type names the project
        /// reference, which is found or created; creating it counts as a change. Its References
        /// collection is returned to receive the link's reference, and the manager's ProjectPart is
        /// set to the same name without counting as a change.
        /// </summary>
        private bool CheckXDbReferenceReferenceCollection_ProjectReference(ExtensionLinkInfo linkConfig, Autodesk.ProcessPower.DataObjects.PnPXDbReferenceManager pnpXDbReferenceManager, out Autodesk.ProcessPower.DataObjects.PnPXDbReferenceCollection pnpXDbReferenceCollection)
        {
            pnpXDbReferenceCollection = null;
            bool changes = false;

            string pp = AcPlantCommon.Enums.ClassTypeExtension.P3dName(linkConfig.ClassType);
            Autodesk.ProcessPower.DataObjects.PnPXDbProjectReferenceCollection projReferences = pnpXDbReferenceManager.ProjectReferences;

            // ProjectReferences - Reference PlantProject, Supplemental, Isometrics
            // ProjectParts:
            //  <Database>PlantProject</Database>
            //  <Database>Supplemental</Database>
            //  <Database>Isometrics</Database>
            Autodesk.ProcessPower.DataObjects.PnPXDbProjectReference projReference = null;
            if (projReferences.Contains(pp))
            {
                projReference = projReferences[pp];
            }
            else
            {
                projReference = new Autodesk.ProcessPower.DataObjects.PnPXDbProjectReference(pp);
                projReferences.Add(projReference);
                changes = true;
            }

            pnpXDbReferenceCollection = projReference.References;
            pnpXDbReferenceManager.ProjectPart = pp;

            return changes;
        }
        /// <summary>
        /// Used when the manager has no project references. The plain References collection is
        /// returned, and no change is ever reported.
        /// </summary>
        private bool CheckXDbReferenceReferenceCollection_References(ExtensionLinkInfo linkConfig, Autodesk.ProcessPower.DataObjects.PnPXDbReferenceManager pnpXDbReferenceManager, out Autodesk.ProcessPower.DataObjects.PnPXDbReferenceCollection pnpXDbReferenceCollection)
        {
            pnpXDbReferenceCollection = null;
            bool changes = false;

            pnpXDbReferenceCollection = pnpXDbReferenceManager.References;

            return changes;
        }

        /// <summary>
        /// A name that is not in _linksInfo is ignored without error. Otherwise the link is removed
        /// from the plant database, then from the ACP database when that is separate, and dropped
        /// from _linksInfo last. If a removal throws, the link stays listed.
        /// </summary>
        public void RemoveExternalExtensionLink(string name)
        {
            try
            {
                var linkInfo = this.GetExtensionLinkInfoByName(name);
                if (linkInfo == null)
                {
                    return;
                }
                ExternalLinksManager.RemoveExternalExtensionLink(this._plantDb.PnPDatabase, name, linkInfo.ClassName, this._plantDb.PartType);
                var acpDatabase = this._plantDb.ACPDatabaseInternal;
                if (acpDatabase != null && this._plantDb.PnPDatabase != acpDatabase.PnPDatabase)
                {
                    ExternalLinksManager.RemoveExternalExtensionLink(acpDatabase.PnPDatabase, name, linkInfo.ClassName, acpDatabase.PartType);
                }
                this._linksInfo.Remove(linkInfo);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// On project-part versions, the link is removed from the project reference collections
        /// first. It is always removed from the plain References collection afterwards, and then
        /// the datasources are checked for removal.
        /// </summary>
        private static void RemoveExternalExtensionLink(Autodesk.ProcessPower.DataObjects.PnPDatabase pnPDatabase, string name, string className, ProjectPartType partType)
        {
            try
            {
                var manager = pnPDatabase.XDbReferenceManager;
                if (ExternalLinksManager.IsProjectReferenceVersion(manager))
                {
                    ExternalLinksManager.RemoveExternalExtensionLink_ProjectReference(pnPDatabase, manager, name, className, partType);
                }
                ExternalLinksManager.RemoveExternalExtensionLink_References(pnPDatabase, manager, name, className);
                ExternalLinksManager.RemoveExternalExtensionLinkDataSources(manager);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
        }
        private static void RemoveExternalExtensionLink_ProjectReference(Autodesk.ProcessPower.DataObjects.PnPDatabase pnPDatabase, Autodesk.ProcessPower.DataObjects.PnPXDbReferenceManager pnpXDbReferenceManager, string name, string className, ProjectPartType partType)
        {
            try
            {
                // Here the project-part key is the part type's enum name, and it selects the entry
                // in ProjectReferences. The current ProjectReference collection is cleared of the
                // link as well.
                string pp = partType.ToString();

                // ProjectReferences - Referenced PlantProject, Supplemental, Isometrics
                if (pnpXDbReferenceManager.ProjectReferences.Contains(pp))
                {
                    ExternalLinksManager.RemoveExternalExtensionLink(pnPDatabase, pnpXDbReferenceManager.ProjectReferences[pp].References, name, className);
                }

                // Referenced to ACP
                ExternalLinksManager.RemoveExternalExtensionLink(pnPDatabase, pnpXDbReferenceManager.ProjectReference.References, name, className);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
        }
        private static void RemoveExternalExtensionLink_References(Autodesk.ProcessPower.DataObjects.PnPDatabase pnPDatabase, Autodesk.ProcessPower.DataObjects.PnPXDbReferenceManager pnpXDbReferenceManager, string name, string className)
        {
            try
            {
                // Referenced
                ExternalLinksManager.RemoveExternalExtensionLink(pnPDatabase, pnpXDbReferenceManager.References, name, className);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
        }
        /// <summary>
        /// Does nothing unless all arguments are usable and the collection holds the name. The
        /// runtime extension is detached from the class table first, when both the table and the
        /// extension exist. The reference is then removed from the collection.
        /// </summary>
        private static void RemoveExternalExtensionLink(Autodesk.ProcessPower.DataObjects.PnPDatabase pnPDatabase, Autodesk.ProcessPower.DataObjects.PnPXDbReferenceCollection pnpXDbReferenceCollection, string name, string className)
        {
            try
            {
                if (pnPDatabase != null && pnpXDbReferenceCollection != null && !string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(className) && pnpXDbReferenceCollection.Contains(name))
                {
                    if (pnPDatabase.Tables.Contains(className))
                    {
                        Autodesk.ProcessPower.DataObjects.PnPTable pnPTable = pnPDatabase.Tables[className];
                        if (pnPTable.RuntimeExtensions.Contains(name))
                        {
                            pnPTable.RemoveRuntimeExtension(name);
                        }
                    }
                    pnpXDbReferenceCollection.Remove(name);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Checks each datasource against the reference collections through the helpers below. They
        /// queue the datasource whenever a collection they check has no reference naming it. Queued
        /// datasources are removed and disposed only after the scan, so Datasources is not modified
        /// while it is being enumerated. An exception inside the removal loop ends that loop and is
        /// not passed on.
        /// </summary>
        private static void RemoveExternalExtensionLinkDataSources(Autodesk.ProcessPower.DataObjects.PnPXDbReferenceManager pnpXDbReferenceManager)
        {
            try
            {
                if (pnpXDbReferenceManager != null)
                {
                    var pnpXDbDatasourceForRemove = new List<Autodesk.ProcessPower.DataObjects.PnPXDbDatasource>();

                    foreach (var pnpXDbDatasource in pnpXDbReferenceManager.Datasources)
                    {
                        bool inProjRef = false;

                        // check project reference version
                        if (ExternalLinksManager.IsProjectReferenceVersion(pnpXDbReferenceManager))
                        {
                            inProjRef = ExternalLinksManager.RemoveExternalExtensionLinkDataSources_ProjectReference(pnpXDbReferenceManager, pnpXDbDatasource, pnpXDbDatasourceForRemove);
                        }
                        // check standard reference 
                        if (!inProjRef)
                        {
                            ExternalLinksManager.RemoveExternalExtensionLinkDataSources_References(pnpXDbReferenceManager, pnpXDbDatasource, pnpXDbDatasourceForRemove);
                        }
                    }
                    if (pnpXDbDatasourceForRemove != null && pnpXDbDatasourceForRemove.Count > 0)
                    {
                        try
                        {
                            foreach (var pnpXDbDatasource in pnpXDbDatasourceForRemove)
                            {
                                pnpXDbReferenceManager.Datasources.Remove(pnpXDbDatasource);
                                pnpXDbDatasource.Dispose();
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
        }
        /// <summary>
        /// Checks each project reference's collection in turn and stops at the first one that uses
        /// the datasource. If none does, the current ProjectReference collection is checked. Each
        /// collection checked without a match queues the datasource through the helper below.
        /// </summary>
        private static bool RemoveExternalExtensionLinkDataSources_ProjectReference(Autodesk.ProcessPower.DataObjects.PnPXDbReferenceManager pnpXDbReferenceManager, Autodesk.ProcessPower.DataObjects.PnPXDbDatasource pnpXDbDatasource, List<Autodesk.ProcessPower.DataObjects.PnPXDbDatasource> pnpXDbDatasourceForRemove)
        {
            bool inUse = false;

            try
            {
                if (pnpXDbReferenceManager != null && pnpXDbDatasource != null && pnpXDbDatasourceForRemove != null)
                {
                    if (ExternalLinksManager.IsProjectReferenceVersion(pnpXDbReferenceManager))
                    {
                        foreach (var projectReference in pnpXDbReferenceManager.ProjectReferences)
                        {
                            inUse = ExternalLinksManager.RemoveExternalExtensionLinkDataSources(projectReference.References, pnpXDbDatasource, pnpXDbDatasourceForRemove);
                            if (inUse)
                            {
                                break;
                            }
                        }

                        if (!inUse)
                        {
                            inUse = ExternalLinksManager.RemoveExternalExtensionLinkDataSources(pnpXDbReferenceManager.ProjectReference.References, pnpXDbDatasource, pnpXDbDatasourceForRemove);
                        }
                    }
                }
                return inUse;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
        }
        /// <summary>
        /// Checks only the manager's plain References collection and returns whether a reference
        /// there uses the datasource.
        /// </summary>
        private static bool RemoveExternalExtensionLinkDataSources_References(Autodesk.ProcessPower.DataObjects.PnPXDbReferenceManager pnpXDbReferenceManager, Autodesk.ProcessPower.DataObjects.PnPXDbDatasource pnpXDbDatasource, List<Autodesk.ProcessPower.DataObjects.PnPXDbDatasource> pnpXDbDatasourceForRemove)
        {
            bool inUse = false;

            try
            {
                if (pnpXDbReferenceManager != null && pnpXDbDatasource != null && pnpXDbDatasourceForRemove != null)
                {
                    inUse = ExternalLinksManager.RemoveExternalExtensionLinkDataSources(pnpXDbReferenceManager.References, pnpXDbDatasource, pnpXDbDatasourceForRemove);
                }
                return inUse;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
        }
        /// <summary>
        /// Returns true as soon as a reference in the collection names the datasource. Otherwise
        /// the datasource is queued once and the method returns false. For example, if the
        /// collection's references use datasources A and B, then A and B are reported in use, while
        /// C is queued.
        /// </summary>
        private static bool RemoveExternalExtensionLinkDataSources(Autodesk.ProcessPower.DataObjects.PnPXDbReferenceCollection pnpXDbReferenceCollection, Autodesk.ProcessPower.DataObjects.PnPXDbDatasource pnpXDbDatasource, List<Autodesk.ProcessPower.DataObjects.PnPXDbDatasource> pnpXDbDatasourceForRemove)
        {
            bool inUse = false;

            try
            {
                if (pnpXDbReferenceCollection != null && pnpXDbDatasource != null && pnpXDbDatasourceForRemove != null)
                {
                    foreach (var reference in pnpXDbReferenceCollection)
                    {
                        if (reference.Referenced.DatasourceName == pnpXDbDatasource.Name)
                        {
                            inUse = true;
                            break;
                        }
                    }
                    if (!inUse && !pnpXDbDatasourceForRemove.Contains(pnpXDbDatasource))
                    {
                        pnpXDbDatasourceForRemove.Add(pnpXDbDatasource);
                    }
                }
                return inUse;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Unlike removal, an unknown name throws ArgumentException. The refresh runs on the plant
        /// database, then on the ACP database when that one wraps a different PnPDatabase.
        /// </summary>
        public void RefreshExternalExtensionLink(string name)
        {
            try
            {
                var linkInfo = this.GetExtensionLinkInfoByName(name);
                if (linkInfo == null)
                {
                    throw new ArgumentException("Link not found", nameof(name));
                }
                ExternalLinksManager.RefreshExternalExtensionLink(this._plantDb.PnPDatabase, name);
                var acpDatabase = this._plantDb.ACPDatabaseInternal;
                if (acpDatabase != null && acpDatabase.PnPDatabase != this._plantDb.PnPDatabase)
                {
                    ExternalLinksManager.RefreshExternalExtensionLink(acpDatabase.PnPDatabase, name);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Refreshes every reference in the database. Names are gathered without duplicates from
        /// the current project reference (on project-part versions) and from the plain References,
        /// then each name goes through the by-name overload.
        /// </summary>
        private static void RefreshExternalExtensionLink(Autodesk.ProcessPower.DataObjects.PnPDatabase pnPDatabase)
        {
            try
            {
                if (pnPDatabase != null)
                {
                    List<string> referenceNames = new List<string>();
                    var manager = pnPDatabase.XDbReferenceManager;
                    if (ExternalLinksManager.IsProjectReferenceVersion(manager))
                    {
                        ExternalLinksManager.RefreshExternalExtensionLink_ProjectReference(pnPDatabase, manager, referenceNames);
                    }
                    ExternalLinksManager.RefreshExternalExtensionLink_References(pnPDatabase, manager, referenceNames);
                    foreach (var name in referenceNames)
                    {
                        ExternalLinksManager.RefreshExternalExtensionLink(pnPDatabase, name);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Tries the named reference in the current ProjectReference collection on project-part
        /// versions, then in the plain References. A collection without that name is passed over by
        /// the overload below.
        /// </summary>
        private static void RefreshExternalExtensionLink(Autodesk.ProcessPower.DataObjects.PnPDatabase pnPDatabase, string name)
        {
            try
            {
                if (pnPDatabase != null && !string.IsNullOrWhiteSpace(name))
                {
                    Autodesk.ProcessPower.DataObjects.PnPXDbReferenceManager pnpXDbReferenceManager = pnPDatabase.XDbReferenceManager;
                    if (ExternalLinksManager.IsProjectReferenceVersion(pnpXDbReferenceManager))
                    {
                        ExternalLinksManager.RefreshExternalExtensionLink(pnPDatabase, name, pnpXDbReferenceManager.ProjectReference.References);
                    }

                    ExternalLinksManager.RefreshExternalExtensionLink(pnPDatabase, name, pnpXDbReferenceManager.References);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Calls Fill on the named reference. If Fill throws, the square brackets on the external
        /// table name are toggled (Pipes becomes [Pipes] and back), and Fill is tried once more. A
        /// second failure is logged and rethrown. The toggled name stays on the reference in both
        /// cases.
        /// </summary>
        private static void RefreshExternalExtensionLink(Autodesk.ProcessPower.DataObjects.PnPDatabase pnPDatabase, string name, Autodesk.ProcessPower.DataObjects.PnPXDbReferenceCollection pnpXDbReferenceCollection)
        {
            try
            {
                if (pnPDatabase != null && !string.IsNullOrWhiteSpace(name) && pnpXDbReferenceCollection != null && pnpXDbReferenceCollection.Contains(name))
                {
                    var reference = pnpXDbReferenceCollection[name];
                    try
                    {
                        reference.Fill();
                    }
                    catch (Exception)
                    {
                        if (!reference.Referenced.TableName.StartsWith("["))
                        {
                            reference.Referenced.TableName = "[" + reference.Referenced.TableName + "]";
                        }
                        else
                        {
                            reference.Referenced.TableName = reference.Referenced.TableName.Trim(new char[] { '[', ']' });
                        }
                        reference.Fill();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Adds each name from the current project reference collection to the list, skipping names
        /// it already holds.
        /// </summary>
        private static void RefreshExternalExtensionLink_ProjectReference(Autodesk.ProcessPower.DataObjects.PnPDatabase pnPDatabase, Autodesk.ProcessPower.DataObjects.PnPXDbReferenceManager pnpXDbReferenceManager, List<string> referenceNames)
        {
            try
            {
                if (pnPDatabase != null && pnpXDbReferenceManager != null && referenceNames != null && pnpXDbReferenceManager.ProjectReference != null && pnpXDbReferenceManager.ProjectReference.References != null)
                {
                    foreach (var reference in pnpXDbReferenceManager.ProjectReference.References)
                    {
                        if (!referenceNames.Contains(reference.Name))
                        {
                            referenceNames.Add(reference.Name);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
        }
        /// <summary>
        /// Adds each name from the plain References collection, skipping names already gathered
        /// from the project reference.
        /// </summary>
        private static void RefreshExternalExtensionLink_References(Autodesk.ProcessPower.DataObjects.PnPDatabase pnPDatabase, Autodesk.ProcessPower.DataObjects.PnPXDbReferenceManager pnpXDbReferenceManager, List<string> referenceNames)
        {
            try
            {
                if (pnPDatabase != null && pnpXDbReferenceManager != null && referenceNames != null && pnpXDbReferenceManager.References != null)
                {
                    foreach (var reference in pnpXDbReferenceManager.References)
                    {
                        if (!referenceNames.Contains(reference.Name))
                        {
                            referenceNames.Add(reference.Name);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Writes a value through an external link for an object that is not placed; a placed
        /// object raises NotImplementedException. A blank property name, a null value or an invalid
        /// id makes the call do nothing. The class table, row and reference manager all come from
        /// the ACP database. The write happens only when the class table has a column with that
        /// property name.
        /// </summary>
        public void SetNewValue(PlantObjectId objId, string propertyName, object value)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(propertyName) && value != null && objId.IsValid)
                {
                    if (objId.IsNotPlaced)
                    {
                        string className = _plantDb.GetObjectClassName(objId);

                        var acpDatabase = this._plantDb.ACPDatabaseInternal;
                        var table = acpDatabase.PnPDatabase.Tables[className];
                        var pnpXDbReferenceManager = acpDatabase.PnPDatabase.XDbReferenceManager;

                        // RowId is cast to int for the lookup. The result is used only when it is
                        // a PnPTableRow; otherwise the method returns quietly.
                        var row = DatabaseUtils.GetObjectRow(acpDatabase.PnPDatabase, (int)objId.RowId) as Autodesk.ProcessPower.DataObjects.PnPTableRow;
                        if (row == null)
                        {
                            return;
                        }
                        if (table.AllColumns.Contains(propertyName))
                        {
                            this.SetNewValue(propertyName, value, className, row, pnpXDbReferenceManager);
                        }
                    }
                    else
                    {
                        throw new NotImplementedException("ExternalLinksManager.SetNewValue not implemented for placed objects");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// On project-part versions, the current project reference collection is tried first, then
        /// the plain References. Each collection stops at its first matching column, so the value
        /// can be written once per collection.
        /// </summary>
        private void SetNewValue(string propertyName, object value, string className, Autodesk.ProcessPower.DataObjects.PnPTableRow row, Autodesk.ProcessPower.DataObjects.PnPXDbReferenceManager pnpXDbReferenceManager)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(propertyName) && value != null && !string.IsNullOrWhiteSpace(className) && row != null && pnpXDbReferenceManager != null)
                {
                    if (ExternalLinksManager.IsProjectReferenceVersion(pnpXDbReferenceManager))
                    {
                        this.SetNewValue_ProjectReference(propertyName, value, className, row, pnpXDbReferenceManager);
                    }
                    this.SetNewValue_References(propertyName, value, className, row, pnpXDbReferenceManager);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
        }
        private void SetNewValue_ProjectReference(string propertyName, object value, string className, Autodesk.ProcessPower.DataObjects.PnPTableRow row, Autodesk.ProcessPower.DataObjects.PnPXDbReferenceManager pnpXDbReferenceManager)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(propertyName) && value != null && !string.IsNullOrWhiteSpace(className) && row != null && pnpXDbReferenceManager != null)
                {
                    this.SetNewValue(propertyName, value, className, row, pnpXDbReferenceManager.ProjectReference.References);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
        }
        private void SetNewValue_References(string propertyName, object value, string className, Autodesk.ProcessPower.DataObjects.PnPTableRow row, Autodesk.ProcessPower.DataObjects.PnPXDbReferenceManager pnpXDbReferenceManager)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(propertyName) && value != null && !string.IsNullOrWhiteSpace(className) && row != null && pnpXDbReferenceManager != null)
                {
                    this.SetNewValue(propertyName, value, className, row, pnpXDbReferenceManager.References);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Writes through the first reference whose referencing table AreClassesRelated reports as
        /// related to the object's class and whose column map has the property as a local column.
        /// The method returns right after that write. For example, if two related references both
        /// map LENGTH, only the first in collection order receives the value.
        /// </summary>
        private void SetNewValue(string propertyName, object value, string className, Autodesk.ProcessPower.DataObjects.PnPTableRow row, Autodesk.ProcessPower.DataObjects.PnPXDbReferenceCollection references)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(propertyName) && value != null && !string.IsNullOrWhiteSpace(className) && row != null && references != null)
                {

                    foreach (var reference in references)
                    {
                        if (this._plantDb.AreClassesRelated(reference.Referencing.TableName, className))
                        {
                            foreach (var columnMap in reference.ColumnMap)
                            {
                                if (columnMap.LocalColumn == propertyName)
                                {
                                    reference.SetColumnValue(columnMap, row, value);
                                    return;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Only links added through this instance count. A reference that already exists in the
        /// database but was not added here gives false.
        /// </summary>
        public bool IsExternalExtensionLinkDefined(string name)
        {
            try
            {
                return this.GetExtensionLinkInfoByName(name) != null;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Returns !WriteBack of the first tracked link that has columnName as an extension-field
        /// key, when the class IsKindOf the link's class or the link's class IsKindOf the class.
        /// Null means no tracked link covers the column, and an unknown className throws
        /// ArgumentException. For example, a link on Pipe with WriteBack false gives true for a
        /// class whose table IsKindOf Pipe.
        /// </summary>
        public bool? IsExtensionColumnReadOnly(string className, string columnName)
        {
            try
            {
                if (!this._plantDb.PnPDatabase.Tables.Contains(className))
                {
                    // Controlled exception
                    string excMsg = string.Format(PlantToolsResources.ClassDefinitionNotFound, className);
                    throw new ArgumentException(excMsg, nameof(className));
                }
                var table = this._plantDb.PnPDatabase.Tables[className];

                foreach (var linkInfo in this._linksInfo)
                {
                    foreach (var extensionField in linkInfo.ExtensionFields)
                    {
                        if (extensionField.Key == columnName)
                        {
                            if (!table.IsKindOf(linkInfo.ClassName))
                            {
                                if (!this._plantDb.PnPDatabase.Tables[linkInfo.ClassName].IsKindOf(className))
                                {
                                    continue;
                                }
                                return !linkInfo.WriteBack;
                            }
                            return !linkInfo.WriteBack;
                        }
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
        }

        #endregion

        #region private fields

        #region Properties - private

        /// <summary>
        /// Provides the plant database and, through ACPDatabaseInternal, the ACP database that each
        /// operation also updates.
        /// </summary>
        private readonly PlantDatabase _plantDb;
        /// <summary>
        /// Holds the links added through this instance in insertion order. Name lookups return the
        /// first match, so an earlier link shadows a later one with the same name.
        /// </summary>
        private readonly List<ExtensionLinkInfo> _linksInfo = new List<ExtensionLinkInfo>();
        /// <summary>
        /// CheckXDbReference appends a reference info here on every add. The list is shared by all
        /// links of this instance.
        /// </summary>
        private readonly List<XDbReferenceInfo> _references = new List<XDbReferenceInfo>();

        /// <summary>
        /// Static, so every instance sees the path and name given to the most recently constructed
        /// manager. PathVariables is built from these values.
        /// </summary>
        private static string _projectPath;
        private static string _projectName;

        /// <summary>
        /// Created on the first rejected column name. It maps a link's InternalFileName to the
        /// external column names rejected for it.
        /// </summary>
        private Dictionary<string, List<string>> _notValidColumnNames;
        /// <summary>
        /// Cache behind the PathVariables property, cleared by the constructor and filled on first
        /// read.
        /// </summary>
        private static PathVariables _pathVariables;

        /// <summary>
        /// Written by every IsProjectReferenceVersion call and read by CheckXDbReference and the
        /// add path's cleanup. It therefore reflects the manager checked last, across all
        /// instances.
        /// </summary>
        private static bool _isProjectPartVersion = false;

        #endregion

        #endregion

        #region private methods

        /// <summary>
        /// Asks HasMethod whether the manager has get_ProjectReferences, the getter name of a
        /// ProjectReferences property. The answer is returned and also stored in the static flag as
        /// a side effect. Each branch on project references in this class calls this first.
        /// </summary>
        public static bool IsProjectReferenceVersion(Autodesk.ProcessPower.DataObjects.PnPXDbReferenceManager pnpXDbReferenceManager)
        {
            _isProjectPartVersion = pnpXDbReferenceManager.HasMethod("get_ProjectReferences");
            return _isProjectPartVersion;
        }

        /// <summary>
        /// Built on first read once both the static project path and the project name are
        /// non-empty. PP is defined as a path variable holding the project path, and PN as a plain
        /// variable holding the project name. The value stays null while either is missing, and the
        /// setter can replace or clear the cache.
        /// </summary>
        public static PathVariables PathVariables
        {
            get
            {
                if (ExternalLinksManager._pathVariables == null && !string.IsNullOrEmpty(ExternalLinksManager._projectPath) && !string.IsNullOrEmpty(ExternalLinksManager._projectName))
                {
                    ExternalLinksManager._pathVariables = new PathVariables();
                    ExternalLinksManager._pathVariables.DefinePathVariable("PP");
                    ExternalLinksManager._pathVariables.SetVariableValue("PP", ExternalLinksManager._projectPath);
                    ExternalLinksManager._pathVariables.DefineVariable("PN");
                    ExternalLinksManager._pathVariables.SetVariableValue("PN", ExternalLinksManager._projectName);
                }
                return ExternalLinksManager._pathVariables;
            }
            set
            {
                ExternalLinksManager._pathVariables = value;
            }
        }

        /// <summary>
        /// Linear, case-sensitive search that returns the first link with an equal Name. A null
        /// name matches a link whose Name is null.
        /// </summary>
        private ExtensionLinkInfo GetExtensionLinkInfoByName(string name)
        {
            try
            {
                foreach (var linkInfo in this._linksInfo)
                {
                    if (linkInfo.Name == name)
                    {
                        return linkInfo;
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                throw;
            }
        }

        #endregion

        #region private static fields

        /// <summary>
        /// Fetched from LogHelper on every access rather than held in a field.
        /// </summary>
        private static log4net.ILog Log
        {
            get
            {
                return PlantToolLogger.LogHelper.Log();
            }
        }

        #endregion
    }
}
