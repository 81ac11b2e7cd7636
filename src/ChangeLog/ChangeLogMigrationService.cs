/*
 * Fills in PnPGuid for pending PET change-log rows of one project part. Each Migrate overload
 * builds a SELECT for such rows that still lack a PnPGuid, and one overload narrows it to a single
 * drawing. MigrateInternal reads their GUIDs, GetRows finds plant-database rows whose PET_GUID
 * matches, and the matched PET GUID and row GUID pairs go to ChangeLog.MigrateToPnPGuids. GUIDs
 * with no matching row are left out and stay unmigrated.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using FenroNor.AcPlant.Database;
using FenroNor.AcPlantCommon;
using FenroNor.PlantToolsCommon;
using Autodesk.ProcessPower.DataObjects;
// ReSharper disable StringLiteralTypo

namespace FenroNor.AcPlant.ChangeLog
{
    public sealed class ChangeLogMigrationService
    {
        /// <summary>
        /// Lists the tables searched for each part type, in this order; a part type not listed
        /// makes GetRows throw KeyNotFoundException.
        /// </summary>
        static readonly Dictionary<ProjectPartType, string[]> _parentTables = new Dictionary<ProjectPartType, string[]>()
        {
            {ProjectPartType.PnId, new []{"EngineeringItems", "NonEngineeringItems", "PipeLineGroup","SignalLineGroup"} },
            {ProjectPartType.Plant3D, new []{"EngineeringItems", "P3dLineGroup", "SteelStructure"} }
        };
        
        readonly IProjectPart _projectPart;
        readonly IDatabase _database;
        readonly ChangeLog _changeLog;

        public ChangeLogMigrationService(IProjectPart projectPart, ChangeLog changeLog)
        {
            _projectPart = projectPart;
            _database = projectPart.Database;
            _changeLog = changeLog;
        }

        public void Migrate(string dwgGuid)
        {
            // Single quotes in the part name and in the drawing GUID are doubled so they fit
            // inside SQL string literals.
            var query =
                $"SELECT {TableColumns.GUID} FROM {ChangeLog.DB_TABLE_NAME}" +
                $" WHERE {TableColumns.ProjectPart} = '{_projectPart.Name?.Replace("'", "''")}'" +
                $" AND {TableColumns.PlantToolsName} = '{PlantToolsName.PET}'" +
                $" AND {TableColumns.Status} = '{ChangeLoggingStatus.Pending}'" +
                $" AND {TableColumns.Drawing} = '{dwgGuid?.Replace("'", "''")}'" +
                $" AND {TableColumns.PnPGuid} is NULL";
            
            MigrateInternal(query);            
        }

        public void Migrate()
        {
            var query =
                $"SELECT {TableColumns.GUID} FROM {ChangeLog.DB_TABLE_NAME}" +
                $" WHERE {TableColumns.ProjectPart} = '{_projectPart.Name?.Replace("'", "''")}'" +
                $" AND {TableColumns.PlantToolsName} = '{PlantToolsName.PET}'" +
                $" AND {TableColumns.Status} = '{ChangeLoggingStatus.Pending}'" +
                $" AND {TableColumns.PnPGuid} is NULL";
            
            MigrateInternal(query);
        }

        void MigrateInternal(string query)
        {
            var pnPGuids = new List<string>();
            var petGuids = new List<string>();

            // Column 0 is the GUID column; each value is read as a Guid and stored in its ToString
            // form, which GetRows compares as text.
            using (var reader = _changeLog.GetReader(query))
            {
                while (reader.Read())
                {
                    var petGuid = reader.GetGuid(0);
                    petGuids.Add(petGuid.ToString());
                }
            }

            var rows = GetRows(petGuids);
            
            // The list is rebuilt in row order so each PET GUID sits at the same index as the PnP
            // GUID from the same row, which is the pairing MigrateToPnPGuids requires.
            petGuids = new List<string>();

            foreach (var row in rows)
            {
                var petGuid = row["PET_GUID"]?.ToString();
                var pnpGuid = row.RowGuid.ToString();
                petGuids.Add(petGuid);
                pnPGuids.Add(pnpGuid);
            }

            // Migrate the whole changelog
            if (petGuids.Count > 0 && pnPGuids.Count > 0)
            {
                // Skipped when nothing matched, so no update or delete runs against the change
                // log.
                _changeLog.MigrateToPnPGuids(petGuids, pnPGuids, _projectPart.Name);    
            }
        }

        List<PnPRow> GetRows(List<string> petGuids)
        {
            // The cast throws InvalidCastException if the part's database is not a PlantDatabase.
            var db = ((PlantDatabase) _database).PnPDatabase;
            // Duplicate GUIDs from the change log collapse here, so each GUID is matched at most
            // once.
            var remainingPetGuids = new HashSet<string>(petGuids);
            
            var parentTables = _parentTables[_projectPart.PartType];
            
            var rows = new List<PnPRow>();
            var columnsToRetrieve = new StringCollection()
            {
                "PnPID",
                "PET_GUID"
            };
            
            foreach (var parentTable in parentTables)
            {
                // Once every GUID has been found, the remaining tables are not read at all.
                if (remainingPetGuids.Count == 0)
                    continue;
                
                var pntRows = db.Tables[parentTable].Select(null, columnsToRetrieve);

                foreach (var row in pntRows )
                {
                    if (remainingPetGuids.Count == 0)
                        break;
                    
                    var petGuid = row["PET_GUID"]?.ToString();

                    // Matching is an exact string comparison, so a PET_GUID stored in another text
                    // format never matches; the first row found for a GUID wins.
                    if (!remainingPetGuids.Contains(petGuid))
                    {
                        continue;
                    }
                    
                    rows.Add(row);
                    remainingPetGuids.Remove(petGuid);
                }
            }

            return rows;
        }
    }
}
