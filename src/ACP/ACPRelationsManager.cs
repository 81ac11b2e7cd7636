/*
 * Works out the plant object type of a database row and keeps the answers in a dictionary keyed by
 * row id. The dictionary is built on first access by scanning the tables derived from
 * EngineeringItems for rows with a non-empty PT_ObjectType. Refresh drops the dictionary, so the
 * next access rebuilds it. The int and long lookups read the dictionary when caching is on.
 * Otherwise they fetch only the id and type columns and pass the row to the row overload, which
 * parses the column and stores its answer back in the dictionary.
 */
using Autodesk.ProcessPower.PnPDataLinks;
using Autodesk.ProcessPower.DataObjects;

using FenroNor.BelvoViaCommon;
using FenroNor.BelvoViaCommon.ACP;
using FenroNor.AcPlantCommon;

using System;
using System.Collections.Generic;
using System.Collections.Specialized;

using FenroNor.PlantToolLogger;
using log4net;

namespace FenroNor.AcPlant.ACP
{
    internal class ACPRelationsManager : RelationsManager
    {
        private static ILog Log => LogHelper.Log();
        /// <summary>
        /// Maps row id to object type; null means not built yet, and the ObjectTypeDict getter
        /// fills it on demand.
        /// </summary>
        private Dictionary<int, PlantObjectType> _objectTypeDict;

        public Dictionary<int, PlantObjectType> ObjectTypeDict
        {
            get
            {
                if (_objectTypeDict == null)
                {
                    PopulateObjectTypeDict();
                }

                return _objectTypeDict;
            }
        }

        /// <summary>
        /// Column list passed to GetRow so a lookup reads only the id and type columns.
        /// </summary>
        private readonly StringCollection _objTypeSelCollection;

        internal ACPRelationsManager(ACPDatabase acpDatabase, bool useCache) : base(acpDatabase, useCache)
        {
            _objTypeSelCollection = new StringCollection { "PnPID", "PT_ObjectType" };
        }

        public override void Refresh()
        {
            base.Refresh();
            // Cleared after the base refresh so old types are not served; the next ObjectTypeDict
            // access rescans the tables.
            _objectTypeDict = null;
        }

        public override PlantObjectType GetObjectType(long rowId)
        {
            // Convert.ToInt32 throws OverflowException for ids outside the int range.
            return GetObjectType(Convert.ToInt32(rowId));
        }

        public override PlantObjectType GetObjectType(int rowId)
        {
            var retValue = PlantObjectType.INVALID;
            var retValSet = false;

            // Reading ObjectTypeDict here builds the whole dictionary on the first call.
            if (_useCache && ObjectTypeDict != null && ObjectTypeDict.ContainsKey(rowId))
            {
                retValue = ObjectTypeDict[rowId];
                retValSet = true;
            }

            if (!retValSet)
            {
                PnPRow row = null;

                // Any failure to read the row leaves row null, which the row overload turns into
                // INVALID, and that INVALID is still cached for the id.
                try
                {
                    row = _pnpDb.GetRow(rowId, _objTypeSelCollection);
                }
                catch (Exception)
                {
                }

                retValue = GetObjectType(row);

                // Stores the result even when _useCache is false.
                if (ObjectTypeDict != null) ObjectTypeDict[rowId] = retValue;
            }

            return retValue;
        }

        public override PlantObjectType GetObjectType(PnPRow row)
        {
            var retValue = PlantObjectType.INVALID;
            var retValSet = false;

            if (row == null) return PlantObjectType.INVALID;

            if (_useCache && ObjectTypeDict != null && ObjectTypeDict.ContainsKey(row.RowId))
            {
                retValue = ObjectTypeDict[row.RowId];
                retValSet = true;
            }

            if (!retValSet)
            {
                // Column absent gives INVALID; a null, DBNull or empty value gives PO; a string
                // that parses to NONE gives INVALID; anything else gives its parsed type.
                if (row.Table.AllColumns.Contains("PT_ObjectType"))
                {
                    var value = row["PT_ObjectType"];

                    if (value != null && value != DBNull.Value && value.ToString() != "")
                    {
                        var type = PlantObjectTypeExtension.ToTypeFromString(value.ToString());
                        if (type != PlantObjectType.NONE) retValue = type;
                        else retValue = PlantObjectType.INVALID;
                    }
                    else retValue = PlantObjectType.PO;
                }
                else retValue = PlantObjectType.INVALID;

                if (ObjectTypeDict != null) ObjectTypeDict[row.RowId] = retValue;
            }

            return retValue;
        }

        private void PopulateObjectTypeDict()
        {
            _objectTypeDict = new Dictionary<int, PlantObjectType>();

            // Relationship bookkeeping tables are skipped, along with names starting with PnP,
            // tables the database engine lacks and disposed table objects.
            var tablesToIgnore = new List<string> { "ACPRelationships", "ACPRelationshipTypes", "ACPMigratedPnpIds" };

            // The dictionary already exists at this point, so without EngineeringItems it stays
            // empty rather than null and every lookup falls through to a row read.
            if (!_pnpDb.Tables.Contains("EngineeringItems")) return;

            var pnpEngineeringDerivedTables = _pnpDb.Tables["EngineeringItems"].BaseTable.DerivedTables;

            foreach (var tableName in pnpEngineeringDerivedTables)
            {
                if (tableName.StartsWith("PnP", StringComparison.OrdinalIgnoreCase) || tablesToIgnore.Contains(tableName) || _pnpDb.DBEngine.TableExists(tableName) == false) continue;
                
                var derivedTable = _pnpDb.Tables[tableName];
                if (derivedTable.IsDisposed) continue;

                if (derivedTable.AllColumns.Contains("PT_ObjectType"))
                {

                    // Expands to PT_ObjectType IS NOT NULL AND NOT PT_ObjectType = '' so only
                    // typed rows are loaded.
                    var searchCondition = string.Format("{0} IS NOT NULL AND NOT {0} = ''", "PT_ObjectType");
                    foreach (var row in derivedTable.Select(searchCondition))
                    {
                        var value = row["PT_ObjectType"];
                        var type = PlantObjectTypeExtension.ToTypeFromString(value == DBNull.Value || value == null ? "" : value.ToString());
                        if (type == PlantObjectType.NONE) continue; // Skip objects which equal an empty string.
                        var rowId = row.RowId;
                        if (_objectTypeDict.ContainsKey(rowId))
                        {
                            _objectTypeDict[rowId] = type; // Overwrite in the case of duplicates
                        }
                        else
                        {
                            _objectTypeDict.Add(rowId, type);
                        }
                    }
                }
            }
        }
    }
}
