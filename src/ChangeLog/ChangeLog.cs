/*
 * Keeps a per-project change log in a database file under the project's ACPlantTools folder and
 * gives read, write and migration access to it. The constructor fixes the file path and gets a
 * processor for it. Every public read or write then calls InitializeDb first, which creates the
 * database, the ChangeLog table or its missing columns, and three indices as needed, so callers
 * need no setup step. Writes go through ChangeLogObject's dictionary conversion. MigrateToPnPGuids
 * moves PET rows from their GUID to a PnPGuid in chunked SQL updates, then clears or deletes the
 * rows left behind.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using FenroNor.AcPlant.Database;
using FenroNor.AcPlantCommon;
using DialogResult = System.Windows.Forms.DialogResult;

namespace FenroNor.AcPlant.ChangeLog
{
    public sealed class ChangeLog
    {
        const string DB_NAME = "ACPChangeLog.dcf";
        public const string DB_TABLE_NAME = "ChangeLog";
        /// <summary>
        /// Project root that DbPath is built from; for example, projectPath C:\P gives
        /// C:\P\ACPlantTools\ACPChangeLog.dcf.
        /// </summary>
        readonly string _projectPath;
        readonly IADBProcessor _dbProcessor;
        public string DbPath => Path.Combine(Path.Combine(_projectPath, "ACPlantTools"), DB_NAME);

        public IADBProcessor DbProcessor
        {
            // To always ensure that the ChangeLog exists it is checked whenever the resource is accessed.
            // Hopefully, certain use cases where the ChangeLog Database is not accessed will not break.
            get
            {
                InitializeDb();
                return _dbProcessor;
            }
        }
        
        public event EventHandler<string> CreatingIndex;
        public event EventHandler<string> IndexCreated;

        public ChangeLog(string projectPath, string user, string password)
        {
            _projectPath = projectPath;
            // DbPath reads _projectPath, so the field must be set before this line; the copy step
            // runs before the processor is obtained for the same path.
            ADBProcessor.CreateDbFileCopy(projectPath, DbPath);
            _dbProcessor = ADBProcessor.GetProcessor(DbPath, user, password);
        }

        public void InitializeDb()
        {
            // Runs on every read or write, so each call repeats these existence checks; a missing
            // file is created before any table check.
            if (!_dbProcessor.IsDBExists())
            {
                _dbProcessor.CreateDataBase();
            }

            // Maps column names to SQL types for both CreateTable and the per-column AddColumn
            // pass below; its keys match the dictionary keys that ChangeLogObject produces.
            var tableCreationCommand = new Dictionary<string, string>()
            {                
                {"PnPID","INT"},
                {"ProjectPart","VARCHAR(255)"},
                {"PlantToolsName","VARCHAR(255)"},
                {"Function","VARCHAR(255)"},
                {"PropertyName","VARCHAR(255)"},
                {"NewValue","VARCHAR(255)"},
                {"OldValue","VARCHAR(255)"},
                {"AcquisitionModeOldValue","VARCHAR(255)"},
                {"AcquisitionModeNewValue","VARCHAR(255)"},
                {"Tag","VARCHAR(255)"},
                {"TimeStamp","VARCHAR(255)"},                
                {"User","VARCHAR(255)"},
                {"ChangeUser","VARCHAR(255)"},
                {"Status","VARCHAR(255)"},
                {"ObjectType", "VARCHAR(255)"},
                {"ClassName", "VARCHAR(255)"},
                {"PCName", "VARCHAR(255)"}
           };

            // The two ID columns get a provider-specific type: GUID for the SQLite processor and
            // uniqueidentifier for any other processor.
            if (_dbProcessor is SQLiteDBProcessor)
            {
                tableCreationCommand.Add("Drawing", "GUID");            
                tableCreationCommand.Add("GUID", "GUID");
            }
            else
            {
                tableCreationCommand.Add("Drawing", "uniqueidentifier");            
                tableCreationCommand.Add("GUID", "uniqueidentifier");
            }
            
            tableCreationCommand.Add("PnPGuid", "VARCHAR(255)");

            if (!_dbProcessor.IsTableExists(DB_TABLE_NAME))
            {
                _dbProcessor.CreateTable(DB_TABLE_NAME, tableCreationCommand);
            }
            else
            {
                // For older databases, add the missing columns.
                foreach (var column in tableCreationCommand)
                {
                    // Relies on AddColumn skipping columns that already exist (the SQLite
                    // processor checks ContainsColumn first), so only absent columns are added.
                    _dbProcessor.AddColumn(DB_TABLE_NAME, column.Key, column.Value);
                }                
            }
            CreateIndices();
        }
        void CreateIndices()
        {
            // CreatingIndex and IndexCreated are raised only around an actual build, so listeners
            // hear nothing when the index already exists.
            void CreateIndexIfRequired(string column, string indexName)
            {
                if (!_dbProcessor.IsIndexed(DB_TABLE_NAME, column, indexName))
                {
                    OnCreatingIndex(column);
                    _dbProcessor.CreateIndex(DB_TABLE_NAME, column, indexName);
                    OnIndexCreated(column);
                }
            }

            CreateIndexIfRequired(TableColumns.PnPID, "PnPIDIndex");
            CreateIndexIfRequired(TableColumns.GUID, "GUIDIndex");
            CreateIndexIfRequired(TableColumns.Status, "StatusIndex");
        }

        /// <summary>
        /// The single object reaches the processor as its column-to-value dictionary through
        /// ChangeLogObject's implicit conversion.
        /// </summary>
        public void Log(ChangeLogObject data)
        {
            InitializeDb();
            _dbProcessor.Insert(DB_TABLE_NAME, data);
        }

        public void Log(List<ChangeLogObject> changes)
        {
            // Returning before InitializeDb means an empty batch neither creates nor touches the
            // database file.
            if (changes.Count == 0)
            {
                return;
            }

            InitializeDb();
            
            // The conversion gives every record the same 20 keys, which the batch insert needs
            // because it takes its column list from the first record.
            List<Dictionary<string, object>> records = changes.ConvertAll((change) => (Dictionary<string, object>) change);

            _dbProcessor.Insert(DB_TABLE_NAME, records);
        }

        /// <summary>
        /// Get the data from the database as DataTable
        /// </summary>
        /// <returns></returns>
        public DataTable GetAsDataTable()
        {
            InitializeDb();            
            // Null columns and null conditions select every column of every row.
            return _dbProcessor.Select(DB_TABLE_NAME, null, null);
        }

        public void MigrateToPnPGuids(List<string> petGuids, List<string> rowGuids, string projectPart)
        {
            // The two lists are paired by index, PET GUID to PnP GUID, so unequal lengths would
            // misalign them.
            if (petGuids.Count != rowGuids.Count)
            {
                throw new InvalidOperationException();
            }

            // Both lists are cut at the same 500-item boundaries, so sublist j of one still lines
            // up with sublist j of the other; for example, 1200 pairs give chunks of 500, 500 and
            // 200.
            var petGuidList = SplitList(petGuids);
            var pnpGuidList = SplitList(rowGuids);

            var nSize = petGuidList.Count;

            for (int j = 0; j < nSize; j++)
            {
                var petGuidSublist = petGuidList[j];
                var pnpGuidSublist = pnpGuidList[j];

                {
                    var query = new System.Text.StringBuilder();

                    query.Append("UPDATE ChangeLog ");
                    // Builds one CASE expression per chunk. The WHERE clause limits rows to GUIDs
                    // named in the CASE, so no matched row falls through to the CASE's NULL
                    // result.
                    query.Append("SET PnPGuid = CASE GUID ");
                    
                    var nSize2 = petGuidSublist.Count;
                    for (var k = 0; k < nSize2; k++)
                    {
                        var petGuid = petGuidSublist[k];
                        var pnpGuid = pnpGuidSublist[k];

                        query.Append($"WHEN '{petGuid}' THEN '{pnpGuid}' ");
                    }
                    query.Append("END ");
                    

                    // Quotes each GUID for the IN list; for example, a and b become 'a','b'.
                    petGuidSublist = petGuidSublist.ConvertAll((o) => $"'{o}'");

                    var petGuidsString = string.Join(",", petGuidSublist);

                    // It would have been nice to update by ObjectType as well, however, depending on the object type, the PetGuid is stored differently.
                    // Some are even not unique at all.
                    query.Append($"WHERE {TableColumns.PlantToolsName} = '{PlantToolsName.PET}' AND {TableColumns.GUID} IN ({petGuidsString})");

                    _dbProcessor.ExecuteNonQuery(query.ToString());                    
                }
            }
            
            // Doubling single quotes lets the name sit inside a SQL string literal; a null name
            // interpolates as empty text and so matches ProjectPart = ''.
            var escapedProjectPart = projectPart?.Replace("'", "''");

            // Additionally, drop the PET GUIDs of migrated entries and delete entries were both GUID and PnPGuid are not present.
            var updateQuery = $"UPDATE {DB_TABLE_NAME} SET {TableColumns.GUID} = NULL" +
                              $" WHERE {TableColumns.ProjectPart} = '{escapedProjectPart}'" +
                              $" AND {TableColumns.PlantToolsName} = '{PlantToolsName.PET}'" +
                              $" AND {TableColumns.PnPGuid} is not NULL";
            // Runs after all chunk updates, so every PET row of this project part that now has a
            // PnPGuid has its GUID cleared, whether the PnPGuid was set here or earlier.
            _dbProcessor.ExecuteNonQuery(updateQuery);

            var deleteQuery = $"DELETE FROM {DB_TABLE_NAME}" +
                              $" WHERE {TableColumns.ProjectPart} = '{escapedProjectPart}'" +
                              $" AND {TableColumns.PlantToolsName} = '{PlantToolsName.PET}'" +
                              $" AND {TableColumns.GUID} is NULL" +
                              $" AND {TableColumns.PnPGuid} is NULL";

            // Removes this part's PET rows that are left with neither identifier, including rows
            // whose GUID was already null.
            _dbProcessor.ExecuteNonQuery(deleteQuery);
        }

        /// <summary>
        /// Get the data from the database as IDataReader
        /// </summary>
        /// <param name="query">SQL query</param>
        /// <returns>IDataReader</returns>
        public IDataReader GetReader(string query)
        {
            InitializeDb();
            // The returned reader is tied to the processor's connection, and the caller must
            // dispose it, as ChangeLogMigrationService does with using.
            return _dbProcessor.ExecuteReader(query);
        }

        /// <summary>
        /// Cuts items into consecutive ranges of at most nSize; for example, 1050 items give 500,
        /// 500 and 50, and an empty list gives no sublists.
        /// </summary>
        public static List<List<T>> SplitList<T>(List<T> items, int nSize = 500)
        {
            var list = new List<List<T>>();

            for (int i = 0; i < items.Count; i += nSize)
            {
                list.Add(items.GetRange(i, Math.Min(nSize, items.Count - i)));
            }               

            return list;
        }

        /// <summary>
        /// Get the entire ChangeLog as a DataTable
        /// </summary>
        /// <param name="query">Query passed to the database</param>
        /// <returns></returns>
        public DataTable GetAsDataTable(string query)
        {
            InitializeDb();
            // Runs the caller's SQL text unchanged after the usual initialization.
            return _dbProcessor.ExecuteQuery(query);
        }

        void OnCreatingIndex(string column)
        {
            // The null-conditional invoke means raising the event with no subscribers does
            // nothing.
            CreatingIndex?.Invoke(this, column);
        }

        void OnIndexCreated(string e)
        {
            IndexCreated?.Invoke(this, e);
        }
    }
}
