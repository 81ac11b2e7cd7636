/*
 * Copies the objects of an external ACP project database into a target PnP database one drawing at
 * a time, and records which external row id became which new row id. MigrateACPDatabase first
 * creates any missing tables and reloads the relationship types. It then pairs external drawings
 * with target drawings by GUID. For each object linked to a drawing, it copies the row, adds a
 * data link, the object type, the tag and the relationships. The static _migratedPnpIds map
 * carries old-to-new ids across these steps, and the relationship step uses it to resolve both
 * ends. Every touched row id is appended to the caller's PnPRowIdArray. StatusFromDbGet and
 * StatusFromDbSet reuse the ACPMigratedPnpIds table to store one-off flags under the negative
 * marker keys declared at the end.
 */
namespace FenroNor.AcPlant.ACP
{
	using Autodesk.ProcessPower.DataObjects;
	using Autodesk.ProcessPower.PlantInstance;
	using Autodesk.ProcessPower.ProjectManager;
	using Autodesk.ProcessPower.ProjectPartsRepository;
	using Autodesk.ProcessPower.ProjectSchematicsManager;
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Linq;
	using System.Windows.Forms;
	using System.Xml.Serialization;
	using FenroNor.AcPlantCommon;
	using FenroNor.AcPlantCommon.ACP;
	using FenroNor.AcPlant.Database;
	using DevExpress.XtraSplashScreen;
	using Autodesk.ProcessPower.PnPProjectManager.Structures;
	using PlantToolResources.Resources;

	public partial class ACPDatabase : IACPDatabase, IDisposable, IObjectDataAccessor
	{
		public static ACPDatabase Instance { get; private set; } = null;

		private static PnPDatabase _migrateIntoDbPnPDatabase = null;

		/// <summary>
		/// Maps external row id to new target row id. It is created from MigratedPnpIds when the
		/// first object is copied, and because it is static it keeps its entries across calls. The
		/// relationship step reads it without a null check, so it must be assigned before
		/// MigrateACPDatabase_CopyACPRelationship runs; the loop below does this in the same
		/// iteration.
		/// </summary>
		private static Dictionary<int, int> _migratedPnpIds = null;

		#region MigrateACPDatabase

		/// <summary>
		/// Returns true only when both databases are given and the row id array holds at least one
		/// id afterwards. If either database is null, nothing happens and it returns false.
		/// hasRelationshipProblems is only ever set to true here, never reset, so the caller must
		/// initialise it. Any exception is logged and rethrown.
		/// </summary>
		public bool MigrateACPDatabase(PnPDatabase externalAcpPnPDatabase, PnPDatabase migrateIntoDbPnPDatabase, PnPRowIdArray migrateIntoPnpRowIdArray,
					SplashScreenManager migratingACPProcessPowerWaitFormManager, ref bool hasRelationshipProblems)
		{
			var result = false;
			var hasMigratedObjects = false;
			try
			{
				var waitMessage = PlantToolsResources.UpdatingDatabaseProperties;
				var comment = PlantToolsResources.ProgressBar_Comment + Environment.NewLine + Environment.NewLine + waitMessage;
				// These two tables are not created as classes in the target. Their content arrives
				// another way: object types go into PT_ObjectType, and relationships are added
				// through AddRelationshipInternal.
				var ignoreTableList = new List<string>
				{
					"ACPObjectInfo",
					"ACPRelationships",
				};
				if (externalAcpPnPDatabase != null && migrateIntoDbPnPDatabase != null)
				{
					CheckTableBaseColumns(migrateIntoDbPnPDatabase);
					foreach (PnPTable externalPnpTable in externalAcpPnPDatabase.Tables)
					{
						// Tables already present by name are kept as they are, and their columns
						// are not compared. MigrateACPDatabase_CopyObject still creates a table if
						// one turns up missing later.
						if (!migrateIntoDbPnPDatabase.Tables.Contains(externalPnpTable.Name) && !ignoreTableList.Contains(externalPnpTable.Name))
						{
							waitMessage = string.Format(PlantToolsResources.CreatingClass, externalPnpTable.Name);
							comment = PlantToolsResources.ProgressBar_Comment + Environment.NewLine + Environment.NewLine + waitMessage;
							migratingACPProcessPowerWaitFormManager.SetWaitFormDescription(comment);
							CreateNewTable(externalPnpTable);
						}
					}

					// Relationship types are loaded before the object loop, so they are in place
					// before any relationship is added below.
					MigrateACPDatabase_CopyACPRelationshipTypes(externalAcpPnPDatabase, migrateIntoDbPnPDatabase, migrateIntoPnpRowIdArray);

					waitMessage = PlantToolsResources.GettingDrawingData;
					comment = PlantToolsResources.ProgressBar_Comment + Environment.NewLine + Environment.NewLine + waitMessage;
					migratingACPProcessPowerWaitFormManager.SetWaitFormDescription(comment);
					// The result includes the pseudo-drawing -1 mapped to -1, which stands for
					// objects that have no data link.
					var dwgIdDictionary = MigrateACPDatabase_GetDwgIds(externalAcpPnPDatabase, migrateIntoDbPnPDatabase);
					Dictionary<int, PnPRow> dwgObjectRows = null;
					var notCopiedRowIds = new List<int>();
					var dwgCounter = 0;
					if (dwgIdDictionary != null && dwgIdDictionary.Count > 0)
					{
						var acpObjectInfoRows = MigrateACPDatabase_GetACPObjectInfos(externalAcpPnPDatabase);
						foreach (var pair in dwgIdDictionary)
						{
							dwgCounter++;
							waitMessage = string.Format(PlantToolsResources.MigratingDrawingData, dwgCounter, dwgIdDictionary.Count);
							comment = PlantToolsResources.ProgressBar_Comment + Environment.NewLine + Environment.NewLine + waitMessage;
							migratingACPProcessPowerWaitFormManager.SetWaitFormDescription(comment);

							var externalDwgRowId = pair.Key;
							var newDwgRowId = pair.Value;
							// For key -1 this returns the unlinked ACPObjectInfo rows instead of
							// the rows linked to a drawing.
							dwgObjectRows = MigrateACPDatabase_GetDwgObjects(externalAcpPnPDatabase, externalDwgRowId);
							if (dwgObjectRows != null && dwgObjectRows.Count > 0)
							{
								foreach (var pair2 in dwgObjectRows)
								{
									var externalPnpRowId = pair2.Key;
									var newPnpRowId = MigrateACPDatabase_CopyObject(externalAcpPnPDatabase, migrateIntoDbPnPDatabase, pair2, migrateIntoPnpRowIdArray);
									
									if (_migratedPnpIds == null)
									{
										_migratedPnpIds = MigratedPnpIds;
									}
									// The current object must be in the map before the
									// relationship step below runs. If the same external id
									// appears again, its mapping is overwritten with the newer
									// copy.
									_migratedPnpIds[externalPnpRowId] = newPnpRowId;
									hasMigratedObjects = true;

									if (!notCopiedRowIds.Contains(externalPnpRowId))
										notCopiedRowIds.Add(externalPnpRowId);
						
									// The new row is linked to the matching target drawing. For
									// the pseudo-drawing, -1 is passed as the drawing id.
									var newRowId = AddDataLinkRecord(newPnpRowId, newDwgRowId, pair2.Value.Table.Name);
									migrateIntoPnpRowIdArray.AddLast(newRowId);
									if (!notCopiedRowIds.Contains(externalPnpRowId))
										notCopiedRowIds.Add(externalPnpRowId);
									

									MigrateACPDatabase_CopyACPObjectInfos(externalAcpPnPDatabase, migrateIntoDbPnPDatabase, acpObjectInfoRows, externalPnpRowId, newPnpRowId, migrateIntoPnpRowIdArray);
									MigrateACPDatabase_CopyTag(externalAcpPnPDatabase, migrateIntoDbPnPDatabase, dwgObjectRows, externalPnpRowId, newPnpRowId, migrateIntoPnpRowIdArray);
									// This query matches relationships on either end. A
									// relationship whose other end has not been copied yet is
									// skipped now and added when that other object is copied.
									MigrateACPDatabase_CopyACPRelationship(externalAcpPnPDatabase, migrateIntoDbPnPDatabase, dwgObjectRows, externalPnpRowId, newPnpRowId, migrateIntoPnpRowIdArray, ref hasRelationshipProblems);
								}
							}
						}
					}

					// The mapping table is rewritten only if at least one object was copied.
					if (hasMigratedObjects)
					{
						MigrateACPDatabase_WriteMigratedPnIds(migrateIntoDbPnPDatabase, _migratedPnpIds, migrateIntoPnpRowIdArray);
					}

					result = migrateIntoPnpRowIdArray != null && migrateIntoPnpRowIdArray.Count > 0;
				}
				return result;
			}
			catch (Exception e)
			{
				Log.Error("MigrateACPDatabase (2): " + e.Message, e);
				throw;
			}
		}
		/// <summary>
		/// Pairs each external PnPDrawings row with a target drawing row that has the same
		/// PnPDrawingGuid; for example, external row 12 and target row 40 sharing a GUID give
		/// result[12] = 40. If several target rows match, the first one wins. External drawings
		/// with no match are left out. It returns null when either database is null, and only {-1:
		/// -1} when either side lacks a PnPDrawings table.
		/// </summary>
		private Dictionary<int, int> MigrateACPDatabase_GetDwgIds(PnPDatabase externalAcpPnPDatabase, PnPDatabase migrateIntoDbPnPDatabase)
		{
			Dictionary<int, int> result = null;
			try
			{
				if (externalAcpPnPDatabase != null && migrateIntoDbPnPDatabase != null)
				{
					if (result == null)
					{
						result = new Dictionary<int, int>();
					}

					if (externalAcpPnPDatabase.Tables.Contains("PnPDrawings") &&
						   migrateIntoDbPnPDatabase.Tables.Contains("PnPDrawings"))
					{
						var externalPnpDrawingsTable = externalAcpPnPDatabase.Tables["PnPDrawings"];
						var pnpDrawingsTable = migrateIntoDbPnPDatabase.Tables["PnPDrawings"];
						foreach (PnPRow externalAcpPnPDrawingsRow in externalPnpDrawingsTable.Select())
						{
							var externalPnPDrawingGuid = externalAcpPnPDrawingsRow["PnPDrawingGuid"];
							if (externalPnPDrawingGuid != null)
							{
								var pnpDrawingGuidStr = externalPnPDrawingGuid.ToString();
								// Single quotes are doubled so the GUID text stays one literal
								// inside the filter expression.
								var whereClause = $"PnPDrawingGuid='{pnpDrawingGuidStr.Replace("'", "''")}'";
								var dwgRows = pnpDrawingsTable.Select(whereClause);
								if (dwgRows != null && dwgRows.Length > 0)
								{
									result[((PnPRow)externalAcpPnPDrawingsRow).RowId] = ((PnPRow)dwgRows[0]).RowId;
								}
							}
						}
					}

					// This sentinel entry is added even when no drawings matched, so unlinked
					// objects are still processed.
					result[-1] = -1;
				}
				return result;
			}
			catch (Exception e)
			{
				Log.Error("MigrateACPDatabase (GetDwgIds): " + e.Message, e);
				throw;
			}
		}

		/// <summary>
		/// Indexes the external ACPObjectInfo rows by their RowId column. A later row with the same
		/// id replaces an earlier one. It returns null when the table is missing or yields no id.
		/// </summary>
		private Dictionary<int, PnPRow> MigrateACPDatabase_GetACPObjectInfos(PnPDatabase externalAcpPnPDatabase)
		{
			Dictionary<int, PnPRow> result = null;
			try
			{
				if (externalAcpPnPDatabase != null && externalAcpPnPDatabase.Tables.Contains("ACPObjectInfo"))
				{
					var externalPnpTable = externalAcpPnPDatabase.Tables["ACPObjectInfo"];
					foreach (PnPRow externalPnPRowsRow in externalPnpTable.Select())
					{
						var pnpRowRowId = externalPnPRowsRow["RowId"];
						if (pnpRowRowId != null)
						{
							if (result == null)
							{
								result = new Dictionary<int, PnPRow>();
							}
							var externalPnPRowId = Convert.ToInt32(pnpRowRowId);
							result[externalPnPRowId] = externalPnPRowsRow;
						}
					}
				}
				return result;
			}
			catch (Exception e)
			{
				Log.Error("MigrateACPDatabase (GetACPObjectInfos): " + e.Message, e);
				throw;
			}
		}

		/// <summary>
		/// Collects the external rows to copy for one drawing, keyed by row id. For drawing -1, the
		/// rows are the ACPObjectInfo ids that have no PnPDataLinks entry. For any other drawing,
		/// the rows are those linked to it through PnPDataLinks. Ids for which GetRow returns null
		/// are dropped, and the method returns null when nothing is found.
		/// </summary>
		private Dictionary<int, PnPRow> MigrateACPDatabase_GetDwgObjects(PnPDatabase externalAcpPnPDatabase, int externalDwgRowId)
		{
			Dictionary<int, PnPRow> result = null;
			try
			{
				if (externalAcpPnPDatabase != null)
				{
					if (externalDwgRowId == -1)
					{
						if (externalAcpPnPDatabase.Tables.Contains("ACPObjectInfo") &&
							externalAcpPnPDatabase.Tables.Contains("PnPDataLinks"))
						{
							var externalAcpObjectInfoTable = externalAcpPnPDatabase.Tables["ACPObjectInfo"];
							// Negative RowId values are excluded from the unlinked set.
							var whereClause = "RowId>=0";
							foreach (PnPRow tableRow in externalAcpObjectInfoTable.Select(whereClause))
							{
								var pnpRowId = Convert.ToInt32(tableRow["RowId"]);
								var dataLinkWhereClause = $"RowId={pnpRowId}";
								var externalDataLinksTable = externalAcpPnPDatabase.Tables["PnPDataLinks"];
								var dataLinkRows = externalDataLinksTable.Select(dataLinkWhereClause);
								if (dataLinkRows == null || dataLinkRows.Length == 0)
								{
									var row = externalAcpPnPDatabase.GetRow(pnpRowId);
									if (row != null)
									{
										if (result == null)
										{
											result = new Dictionary<int, PnPRow>();
										}
										result[pnpRowId] = row;
									}
								}
							}
						}
					}
					else
					{
						if (externalAcpPnPDatabase.Tables.Contains("PnPDataLinks"))
						{
							var whereClause = $"DwgId={externalDwgRowId}";
							var externalDataLinksTable = externalAcpPnPDatabase.Tables["PnPDataLinks"];
							foreach (PnPRow dataLinksRow in externalDataLinksTable.Select(whereClause))
							{
								var pnpRowId = Convert.ToInt32(dataLinksRow["RowId"]);
								var row = externalAcpPnPDatabase.GetRow(pnpRowId);
								if (row != null)
								{
									if (result == null)
									{
										result = new Dictionary<int, PnPRow>();
									}
									result[pnpRowId] = row;
								}
							}
						}
					}
				}
				return result;
			}
			catch (Exception e)
			{
				Log.Error($"MigrateACPDatabase (GetDwgObjects: {externalDwgRowId}): {e.Message}", e);
				throw;
			}
		}

		/// <summary>
		/// Creates a new row in the target table with the same name as the source row's table,
		/// creating that table if it is missing. It returns the new row id, or -1 when either
		/// database is null.
		/// </summary>
		private int MigrateACPDatabase_CopyObject(PnPDatabase externalAcpPnPDatabase, PnPDatabase migrateIntoDbPnPDatabase,
			KeyValuePair<int, PnPRow> pair, PnPRowIdArray migrateIntoPnpRowIdArray)
		{
			var result = -1;
			try
			{
				if (externalAcpPnPDatabase != null && migrateIntoDbPnPDatabase != null)
				{
					var externalPnpRow = pair.Value;
					var tableName = externalPnpRow.Table.Name;
					PnPTable newTable = null;
					if (migrateIntoDbPnPDatabase.Tables.Contains(tableName))
					{
						newTable = migrateIntoDbPnPDatabase.Tables[tableName];
					}
					else
					{
						newTable = CreateNewTable(externalPnpRow.Table);
					}
					var newPnpRow = newTable.NewRow();
					// The row is added before RowId is read and before any values are set. Its id
					// goes into the array first, then the values are filled in.
					newTable.Rows.Add(newPnpRow);
					result = newPnpRow.RowId;
					migrateIntoPnpRowIdArray.AddLast(result);

					// System columns are skipped so the new row keeps its own system values. All
					// other columns are copied by name.
					foreach (PnPColumn column in externalPnpRow.Table.AllColumns)
					{
						if (!column.IsSystem)
						{
							var columnName = column.Name;
							var newValue = externalPnpRow[columnName];
							newPnpRow.SetPropertyValue(columnName, newValue);
						}
					}
				}
				return result;
			}
			catch (Exception e)
			{
				Log.Error($"MigrateACPDatabase (CopyObject: {pair.Key}): {e.Message}", e);
				throw;
			}
		}

		/// <summary>
		/// Copies the ObjectType value of the external ACPObjectInfo row into PT_ObjectType of the
		/// new row. This happens only when the target class has that column. It returns newPnpId on
		/// success and -1 otherwise, for example when the old id has no ACPObjectInfo row.
		/// </summary>
		private int MigrateACPDatabase_CopyACPObjectInfos(PnPDatabase externalAcpPnPDatabase, PnPDatabase migrateIntoDbPnPDatabase,
			Dictionary<int, PnPRow> acpObjectInfoRows, // These are the original, un-migrated from which we get object types
			int oldPnpId, int newPnpId, 
			PnPRowIdArray migrateIntoPnpRowIdArray)
		{
			var result = -1;
			try
			{
				if (externalAcpPnPDatabase != null && migrateIntoDbPnPDatabase != null &&
					acpObjectInfoRows != null && acpObjectInfoRows.ContainsKey(oldPnpId))
				{
					var unmigratedRow = acpObjectInfoRows[oldPnpId];
					if (unmigratedRow != null)
					{
						var unmigratedClassification = unmigratedRow["ObjectType"];
						var migratedRow = migrateIntoDbPnPDatabase.GetRow(newPnpId);
						if (migratedRow != null && migratedRow.Table.AllColumns.Contains("PT_ObjectType"))
						{
							migratedRow.SetPropertyValue("PT_ObjectType", unmigratedClassification);
							result = newPnpId;
						}

						// MigrateACPDatabase_CopyObject has normally added this id already, and
						// the check keeps it from being listed twice.
						if (result != -1 && !migrateIntoPnpRowIdArray.Contains(result))
						{
							migrateIntoPnpRowIdArray.AddLast(result);
						}
					}
				}
				return result;
			}
			catch (Exception e)
			{
				Log.Error($"MigrateACPDatabase (CopyACPObjectInfos: {oldPnpId}): {e.Message}", e);
				throw;
			}
		}

		/// <summary>
		/// Every PnPTagRegistry row of the old id passes its Tag value to SetTagRegistryEntry for
		/// the new id, so several registry rows mean several calls.
		/// </summary>
		private void MigrateACPDatabase_CopyTag(PnPDatabase externalAcpPnPDatabase, PnPDatabase migrateIntoDbPnPDatabase, Dictionary<int, PnPRow> dwgObjectRows,
			int oldPnpId, int newPnpId, PnPRowIdArray migrateIntoPnpRowIdArray)
		{
			try
			{
				if (externalAcpPnPDatabase != null && migrateIntoDbPnPDatabase != null)
				{
					var externalAcpPnPTagRegistryTable = externalAcpPnPDatabase.Tables["PnPTagRegistry"];
					var rowWhereClause = $"RowId={oldPnpId}";
					foreach (PnPRow externalAcpPnpTagRegistryRow in externalAcpPnPTagRegistryTable.Select(rowWhereClause))
					{
						var newTag = externalAcpPnpTagRegistryRow["Tag"];
						SetTagRegistryEntry(newPnpId, newTag, migrateIntoPnpRowIdArray);
					}
				}
			}
			catch (Exception e)
			{
				Log.Error($"MigrateACPDatabase (CopyTag: {oldPnpId}): {e.Message}", e);
				throw;
			}
		}

		/// <summary>
		/// Re-creates each relationship in which the old id takes part. The result is that of the
		/// last AddRelationshipInternal call, or false when none is made. When an end cannot be
		/// found, the relationship is logged and hasRelationshipProblems is set instead of
		/// throwing.
		/// </summary>
		private bool MigrateACPDatabase_CopyACPRelationship(PnPDatabase externalAcpPnPDatabase, PnPDatabase migrateIntoDbPnPDatabase,
			Dictionary<int, PnPRow> dwgObjectRows, int oldPnpId, int newPnpId, PnPRowIdArray migrateIntoPnpRowIdArray, ref bool hasRelationshipProblems)
		{
			var rowId1 = -1;
			var rowId2 = -1;
			var result = false;
			try
			{
				if (externalAcpPnPDatabase != null && migrateIntoDbPnPDatabase != null && dwgObjectRows != null)
				{
					var externalAcpRelationshipsTable = externalAcpPnPDatabase.Tables["ACPRelationships"];
					string rowWhereClause = null;
					rowWhereClause = $"RowId1={oldPnpId} or RowId2={oldPnpId}";
					foreach (PnPRow externalAcpRelationshipsRow in externalAcpRelationshipsTable.Select(rowWhereClause))
					{
						var relationshipType = externalAcpRelationshipsRow["RelationshipName"].ToString();
						var fromRole = externalAcpRelationshipsRow["Role1"].ToString();
						var toRole = externalAcpRelationshipsRow["Role2"].ToString();
						var plantObjectId1 = PlantObjectId.Null;
						var pnpRowId1 = externalAcpRelationshipsRow["RowId1"];
						rowId1 = pnpRowId1 != null && pnpRowId1 != DBNull.Value ? Convert.ToInt32(pnpRowId1) : -1;
						var pnpIndex1 = Math.Abs(rowId1);
						// The sign of a stored id picks the database. For example, -57 means row
						// 57 of the target database as UiPnPDB, while 130 means external row 130
						// as ACWindowsPnPDB, later translated through _migratedPnpIds.
						var plantObjectType1 = rowId1 < 0 ? PlantObjectType.UiPnPDB : PlantObjectType.ACWindowsPnPDB;
						var checkRowFromPnpRow1 = rowId1 < 0 ? migrateIntoDbPnPDatabase.GetRow(pnpIndex1) : externalAcpPnPDatabase.GetRow(pnpIndex1);
						var checkRowFromPnpDatabase1 = checkRowFromPnpRow1 != null;
						var plantObjectId2 = PlantObjectId.Null;
						var pnpRowId2 = externalAcpRelationshipsRow["RowId2"];
						rowId2 = pnpRowId2 != null && pnpRowId2 != DBNull.Value ? Convert.ToInt32(pnpRowId2) : -1;
						var pnpIndex2 = Math.Abs(rowId2);
						var plantObjectType2 = rowId2 < 0 ? PlantObjectType.UiPnPDB : PlantObjectType.ACWindowsPnPDB;
						var checkRowFromPnpRow2 = rowId2 < 0 ? migrateIntoDbPnPDatabase.GetRow(pnpIndex2) : externalAcpPnPDatabase.GetRow(pnpIndex2);
						var checkRowFromPnpDatabase2 = checkRowFromPnpRow2 != null;
						if (checkRowFromPnpDatabase1 && checkRowFromPnpDatabase2)
						{
							if ((rowId1 > 0 && !_migratedPnpIds.ContainsKey(rowId1)) || (rowId2 > 0 && !_migratedPnpIds.ContainsKey(rowId2))) continue; // the other end is not copied yet: written when it is
							// A mapped end takes its new target id, and any other end keeps the
							// absolute value found above.
							pnpIndex1 = _migratedPnpIds.ContainsKey(rowId1) ? _migratedPnpIds[rowId1] : pnpIndex1;
							// The GUID and class name come from the row looked up above, which for
							// a positive id is the external row.
							plantObjectId1 = new PlantObjectId(pnpIndex1, checkRowFromPnpRow1.RowGuid.ToString(), plantObjectType1, checkRowFromPnpRow1.ClassName);
							pnpIndex2 = _migratedPnpIds.ContainsKey(rowId2) ? _migratedPnpIds[rowId2] : pnpIndex2;
							plantObjectId2 = new PlantObjectId(pnpIndex2, checkRowFromPnpRow2.RowGuid.ToString(), plantObjectType2, checkRowFromPnpRow2.ClassName);
							result = AddRelationshipInternal(relationshipType, plantObjectId1, fromRole, plantObjectId2, toRole, false);
						}
						else
						{
							string errorText = null;
							if (!checkRowFromPnpDatabase1)
							{
								// The error text names the database by the sign of the stored id,
								// so a negative id reports ProcessPower.
								errorText = $"<{pnpIndex1}> does not exist inside database <{(rowId1 < 0 ? "ProcessPower" : "ACPProcessPower")}>";
							}

							if (!checkRowFromPnpDatabase2)
							{
								errorText = $"{errorText}{(!string.IsNullOrEmpty(errorText) ? " and " : string.Empty)}<{pnpIndex2}> does not exist inside database <{(rowId2 < 0 ? "ProcessPower" : "ACPProcessPower")}>";
							}
							Log.Info($"Relationship {rowId1}/{rowId2} could not be migrated because {errorText}.");
							hasRelationshipProblems = true;
						}
					}
				}
				return result;
			}
			catch (Exception e)
			{
				Log.Error($"MigrateACPDatabase (CopyACPRelationship: {rowId1}/{rowId2}): {e.Message}", e);
				throw;
			}
		}

		/// <summary>
		/// Listeners are first told with a null type set, then the types are loaded from the
		/// external database into _relTypes. The listeners are told again with the loaded set, and
		/// finally the PnP relationships are updated from it.
		/// </summary>
		private void MigrateACPDatabase_CopyACPRelationshipTypes(PnPDatabase externalAcpPnPDatabase, PnPDatabase migrateIntoDbPnPDatabase, PnPRowIdArray migrateIntoPnpRowIdArray)
		{
			var legacyRelationshipTypeMap = new Dictionary<string, string>();
			legacyRelationshipTypeMap.Add("InLineAsstes", "InLineAssets");
			try
			{
				if (externalAcpPnPDatabase != null && migrateIntoDbPnPDatabase != null)
				{
					RaiseACPRelationshipTypesChanged(null, ACPRelationshipTypesChangedArgs.CollaborationMode.Update, _mainDb.PartType);
					_relTypes = ACPRelationshipTypes.Instance.Load(_mainDb.PartType, externalAcpPnPDatabase);
					RaiseACPRelationshipTypesChanged(_relTypes, ACPRelationshipTypesChangedArgs.CollaborationMode.Update, _mainDb.PartType);
					UpdatePnpRelationShips(_relTypes);

				}
			}
			catch (Exception e)
			{
				Log.Error("MigrateACPDatabase (CopyACPRelationshipTypes): " + e.Message, e);
				throw;
			}
		}

		/// <summary>
		/// Reports whether a row with the marker key exists in ACPMigratedPnpIds. Once
		/// isStatusChecked is true, the cached answer is returned without querying. When the
		/// project part is found, the flag is reset to false before the query. The matching rows
		/// are returned through statusCheckedRows for StatusFromDbSet to delete.
		/// </summary>
		public static bool StatusFromDbGet(string projectPart, int markerKey, ref bool? isStatusChecked, ref PnPRow[] statusCheckedRows)
		{
			if (!isStatusChecked.HasValue || !isStatusChecked.Value)
			{
				if (PlantApplication.CurrentProject != null)
				{
					var project = PlantApplication.CurrentProject.ProjectParts[projectPart];
					if (project != null)
					{
						isStatusChecked = false;
						var pnpDatabase = project.DataLinksManager.GetPnPDatabase();
						if (pnpDatabase != null && pnpDatabase.Tables.Contains("ACPMigratedPnpIds"))
						{
							var table = pnpDatabase.Tables["ACPMigratedPnpIds"];
							var whereClause = $"{MigratedPnpIdsTableOldCol}={markerKey}";
							statusCheckedRows = table.Select(whereClause);
							if (statusCheckedRows != null && statusCheckedRows.Length > 0)
							{
								isStatusChecked = true;
							}
						}
					}
				}
			}
			return isStatusChecked.HasValue && isStatusChecked.Value;
		}

		/// <summary>
		/// Makes sure ACPMigratedPnpIds and its two long columns exist, accepting schema changes
		/// only when something was added. It then sets the flag: a true value with no row inserts
		/// one with both columns set to markerKey, and a false value with rows deletes them. Only
		/// the touched rows are accepted, and statusCheckedRows is cleared at the end.
		/// </summary>
		public static void StatusFromDbSet(string projectPart, int markerKey, bool value, ref bool? isStatusChecked, ref PnPRow[] statusCheckedRows)
		{
			var changedRowIds = new PnPRowIdArray();
			PnPTable table = null;
			PnPDatabase pnpDatabase = null;
			var project = PlantApplication.CurrentProject.ProjectParts[projectPart];
			if (project != null)
			{
				pnpDatabase = project.DataLinksManager.GetPnPDatabase();
				if (pnpDatabase != null)
				{
					var pnpDatabaseChanged = false;
					if (pnpDatabase.Tables.Contains("ACPMigratedPnpIds"))
					{
						table = pnpDatabase.Tables["ACPMigratedPnpIds"];
					}
					else
					{
						// A new table is derived from the PnPBase table and flagged ISSYSTEM.
						table = new PnPTable("ACPMigratedPnpIds", pnpDatabase.Tables[PnPDatabase.PnPBase], true);
						pnpDatabase.Tables.Add(table);
						table.SetTableAttribute("ISSYSTEM", "TRUE", "String");
						pnpDatabaseChanged = true;
					}
					var columns = table.AllColumns;
					PnPColumn pnpColumn;
					if (!columns.Contains(MigratedPnpIdsTableOldCol))
					{
						pnpColumn = new PnPColumn(MigratedPnpIdsTableOldCol, typeof(long), -1);
						table.Columns.Add(pnpColumn);
						pnpDatabaseChanged = true;
					}
					if (!columns.Contains(MigratedPnpIdsTableNewCol))
					{
						pnpColumn = new PnPColumn(MigratedPnpIdsTableNewCol, typeof(long), -1);
						table.Columns.Add(pnpColumn);
						pnpDatabaseChanged = true;
					}
					if (pnpDatabaseChanged)
					{
						pnpDatabase.AcceptSchemaChanges();
					}
				}
			}

			// This call fills statusCheckedRows with the rows to delete when the flag is being
			// cleared.
			var isCheckedInDb = StatusFromDbGet(projectPart, markerKey, ref isStatusChecked, ref statusCheckedRows);
			if (value && !isCheckedInDb)
			{
				if (table != null)
				{
					var newRow = table.NewRow();
					newRow[MigratedPnpIdsTableOldCol] = markerKey;
					newRow[MigratedPnpIdsTableNewCol] = markerKey;
					table.Rows.Add(newRow);
					var rowId = newRow.RowId;
					changedRowIds.AddLast(rowId);
				}
			}
			else if (!value & isCheckedInDb)
			{
				if (statusCheckedRows != null && statusCheckedRows.Length > 0)
				{
					foreach (var statusCheckedRow in statusCheckedRows)
					{
						changedRowIds.AddLast(statusCheckedRow.RowId);
						statusCheckedRow.Delete();
					}
				}
				isStatusChecked = false;
			}

			if (changedRowIds.Count > 0)
			{
				pnpDatabase.AcceptChanges(changedRowIds);
			}
			statusCheckedRows = null;
		}
		/// <summary>
		/// Writes the id map into ACPMigratedPnpIds, but only when that table already exists. Every
		/// existing row is deleted first, including marker rows written by StatusFromDbSet, and
		/// only the entries in the map are written back, one row each. Both the deleted and the new
		/// row ids go into the array.
		/// </summary>
		private void MigrateACPDatabase_WriteMigratedPnIds(PnPDatabase migrateIntoDbPnPDatabase, Dictionary<int, int> migratedPnpIds, PnPRowIdArray migrateIntoPnpRowIdArray)
		{
			try
			{
				if (migrateIntoDbPnPDatabase != null &&
					migratedPnpIds != null && migratedPnpIds.Count > 0)
				{
					PnPTable migratedPnpIdsTable = null;
					if (migrateIntoDbPnPDatabase.Tables.Contains("ACPMigratedPnpIds"))
					{
						migratedPnpIdsTable = migrateIntoDbPnPDatabase.Tables["ACPMigratedPnpIds"];
						foreach (PnPRow oldRow in migratedPnpIdsTable.Select())
						{
							migrateIntoPnpRowIdArray.AddLast(oldRow.RowId);
							oldRow.Delete();
						}
						foreach (var pair in _migratedPnpIds)
						{
							PnPRow newRow = migratedPnpIdsTable.NewRow();
							newRow.SetPropertyValue(MigratedPnpIdsTableOldCol, pair.Key);
							newRow.SetPropertyValue(MigratedPnpIdsTableNewCol, pair.Value);
							migratedPnpIdsTable.Rows.Add(newRow);
							migrateIntoPnpRowIdArray.AddLast(newRow.RowId);
						}
					}
				}
			}
			catch (Exception e)
			{
				Log.Error("MigrateACPDatabase (WriteMigratedPnIds): " + e.Message, e);
				throw;
			}
		}
		/// <summary>
		/// Flag keys for StatusFromDbGet/Set, stored in the old-id column: int.MinValue and the
		/// next five values. For example, MigrateNpoDataLinksMarker is int.MinValue + 5, which is
		/// -2147483643.
		/// </summary>
		public static readonly int MigratedMarker = int.MinValue;
		public static readonly int MigratedRemoveACPRelationShipMarker = MigratedMarker + 1;
		public static readonly int MigratedToPnPGuidMarker = MigratedRemoveACPRelationShipMarker + 1;
		public static readonly int BoltDataSyncedMarker = MigratedToPnPGuidMarker + 1;
		public static readonly int SymbolsPaletteMigratedMarker = BoltDataSyncedMarker + 1;
		public static readonly int MigrateNpoDataLinksMarker = SymbolsPaletteMigratedMarker + 1;

		#endregion
		/// <summary>
		/// Holds PT_ObjectType, the column MigrateACPDatabase_CopyACPObjectInfos fills from the
		/// external object type.
		/// </summary>
		private static readonly List<string> _specialColumns = new List<string>
		{
			"PT_ObjectType",
		};
	}
}
