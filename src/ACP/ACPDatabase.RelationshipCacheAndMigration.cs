using FenroNor.AcPlant.Database;
using FenroNor.AcPlant.Extensions;
using FenroNor.AcPlantCommon;
using FenroNor.AcPlantCommon.ACP;
using FenroNor.DevExpressUtils;
using FenroNor.PlantToolResources.Resources;
using FenroNor.PlantToolsCommon;
using FenroNor.PlantToolsCommon.Extensions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PnPDataObjects;
using DevExpress.XtraEditors;
using DevExpress.XtraSplashScreen;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Forms;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Environment = System.Environment;
using Exception = System.Exception;

using System.Runtime.InteropServices;

namespace FenroNor.AcPlant.ACP
{
	/// <summary>
	/// Interface to Autodesk.ProcessPower.DataObjects.PnPDatabase and PnPDBServer.
	/// This is a wrapper around the DataObjects in ProcessPower and adds additional methods
	/// to make working with ACP easier.
	/// </summary>
	public partial class ACPDatabase : IACPDatabase, IDisposable, IObjectDataAccessor
	{
		#region Relationship Cache Implementation
		/// <summary>
		/// Collects the relationships of objId1 from two sources, the data-link tables and
		/// NPOxUtils, and appends them to relations without clearing it first. A pair found in both
		/// sources is added twice.
		/// </summary>
		private void GetRelationshipsInternal(PlantObjectId objId1, RelationshipRole objRole, List<Relationship> relations, bool getAll = false, bool isAny = false)
		{
			try
			{
				// Convert.ToInt32 throws OverflowException for a RowId outside the int range. The
				// outer handlers log that failure and rethrow it.
				int objId1RowId = Convert.ToInt32(objId1.RowId);
				try
				{
					foreach (string relTypeName in this.InternalRelationshipTypeNames)
					{
						GetRelationshipRoles(relTypeName, out string roleOne, out string roleTwo, out string classOne, out string classTwo);

						string byRoleName = roleOne;
						string otherRoleName = roleTwo;
						// For Owned the object sits in role two, so role names and expected
						// classes are swapped. After that classOne always describes objId1 and
						// classTwo the other side.
						if (objRole == RelationshipRole.Owned)
						{
							byRoleName = roleTwo;
							otherRoleName = roleOne;
							(classOne, classTwo) = (classTwo, classOne);
						}
						// This list holds a single name, so the inner loop runs once per
						// relationship type.
						var relTypeNames = new List<string>();
						relTypeNames.Add(relTypeName);
						try
						{
							foreach (string relationshipTypeName in relTypeNames)
							{
								try
								{
									// A null or empty result just means this source adds nothing
									// for this type.
									var otherIdLink = ACPDataLinksManager.GetRelatedRowIds(relationshipTypeName, byRoleName, objId1RowId, otherRoleName);

									try
									{
										if (otherIdLink != null && otherIdLink.Count > 0)
										{

											foreach (int otherRowId in otherIdLink)
											{
												var otherIdLinkNew = RowIdToPlantObjectId(otherRowId);

												// Pairs with a pending remove task are left out.
												// With no NPOxUtils, "?? false" keeps every pair.
												if (!(NPOxUtils?.HasRelationshipsRemoveTask(objId1, otherIdLinkNew) ?? false))
												{
													var relationship = new Relationship(objId1, otherIdLinkNew, relationshipTypeName, byRoleName, otherRoleName);
													relations.Add(relationship);
												}
											}
										}
									}
									catch (System.Exception ex)
									{
										// Each nesting level logs with its own numbered tag and
										// rethrows. One failure is therefore logged at every
										// enclosing level, up to six times, and the original
										// exception still reaches the caller.
										Log.Error("... 1 ... " + ex.Message, ex);
										throw;
									}

									// Looked up by RowGuid, not RowId. One and Owned map to
									// themselves and every other role maps to Any. A null
									// NPOxUtils yields null, so this source is skipped.
									Dictionary<PlantObjectId, string> otherObjectIds = NPOxUtils?.GetRelationships(objId1.RowGuid,
										   objRole == RelationshipRole.One ? RelationshipGetRole.One :
										   objRole == RelationshipRole.Owned ? RelationshipGetRole.Owned :
										   RelationshipGetRole.Any);

									try
									{
										if (otherObjectIds != null && otherObjectIds.Count > 0)
										{
											foreach (KeyValuePair<PlantObjectId, string> item in otherObjectIds)
											{
												PlantObjectId otherObjId2 = item.Key;

												PlantObjectId thisObjId = objId1;
												// An id outside the XML cache with RowId -1 but a
												// guid, or with no class name, is rebuilt from its
												// guid. AssignFrom writes the result back into the
												// caller's objId1 instance.
												if ((!thisObjId.IsInXmlDataCache && thisObjId.RowId == -1 && !String.IsNullOrWhiteSpace(thisObjId.RowGuid))
												|| String.IsNullOrWhiteSpace(thisObjId.ClassName))
												{
													thisObjId = this.GenerateId(thisObjId.RowGuid);
													objId1.AssignFrom(thisObjId);
												}
												PlantObjectId otherObjId = otherObjId2;
												if ((!otherObjId.IsInXmlDataCache && otherObjId.RowId == -1 && !String.IsNullOrWhiteSpace(otherObjId.RowGuid))
												|| String.IsNullOrWhiteSpace(otherObjId.ClassName))
												{
													otherObjId = this.GenerateId(otherObjId.RowGuid);
													// Updates the key instance held in the NPOxUtils
													// dictionary in place.
													otherObjId2.AssignFrom(otherObjId);
												}

												// Only this source is filtered by validity and by
												// the role classes. Entries from the data-link
												// source are added without a class check.
												if (thisObjId.IsValid && otherObjId.IsValid && IsKindOf(thisObjId.ClassName, classOne) && IsKindOf(otherObjId.ClassName, classTwo))
												{
													var relationship = new Relationship(thisObjId, otherObjId, relationshipTypeName, byRoleName, otherRoleName);
													relations.Add(relationship);
												}
											}
										}
									}
									catch (System.Exception ex)
									{
										Log.Error("... 2 ... " + ex.Message, ex);
										throw;
									}
								}
								catch (System.Exception ex)
								{
									Log.Error("... 3 ... " + ex.Message, ex);
									throw;
								}
							}
						}
						catch (System.Exception ex)
						{
							Log.Error("... 4 ... " + ex.Message, ex);
							throw;
						}
					}
				}
				catch (System.Exception ex)
				{
					Log.Error("... 5 ... " + ex.Message, ex);
					throw;
				}
			}
			catch (System.Exception ex)
			{
				Log.Error("... 6 ... " + ex.Message, ex);
				throw;
			}
		}

		/// <summary>
		/// Rebuilds _relationshipsCache from scratch. Each stored relationship yields two entries,
		/// one under each end. The cache is replaced before the loop, so an exception leaves it
		/// partly filled while _allRelationshipsLoaded keeps its previous value.
		/// </summary>
		private void LoadAllRelationships()
		{
			// Preload all objects into a dictionary for fast lookup by RowId
			var allObjectsDict = new Dictionary<long, PlantObjectId>();
			// Rows missing from this preload are resolved once below and stored. Later
			// relationships on the same row then reuse the same PlantObjectId instance.
			foreach (var obj in GetObjectsOfClassType("PnPBase", null))
			{
				allObjectsDict[obj.RowId] = obj;
			}

            _relationshipsCache = new();

            var relTypes = _pnpDatabase.RelationshipTypes;

			// Loop through relationship type names
			foreach (var relTypeName in InternalRelationshipTypeNames)
			{
				var relTypeNames = new List<string>
				{
					relTypeName
				};
				foreach (var relationshipTypeName in relTypeNames)
				{
					// Types with no table or no registration in the database are skipped silently.
					if (relTypes.Database.DBEngine.TableExists(relationshipTypeName) && relTypes.Contains(relationshipTypeName))
					{
						var relType = relTypes[relationshipTypeName];
						if (relType.HasRelationships)
						{
							var relationships = relType.Select();

							// Determining Role names given RelationshipType Name
							GetRelationshipRoles(relType.Name, out string roleOne, out string roleTwo, out string classOne, out string classTwo);

							foreach (var r in relationships)
							{
								// The unboxing cast throws InvalidCastException if the column does
								// not hold a boxed int.
								int rowId1 = (int)r[roleOne];
								int rowId2 = (int)r[roleTwo];

								// Try to get source PlantObjectId from dictionary, fallback to RowIdToPlantObjectId if missing
								PlantObjectId objId1;
								if (!allObjectsDict.TryGetValue(rowId1, out objId1))
								{
									objId1 = RowIdToPlantObjectId(rowId1);
									allObjectsDict[rowId1] = objId1;
								}
								// Try to get target PlantObjectId from dictionary, fallback to RowIdToPlantObjectId if missing
								PlantObjectId objId2;
								if (!allObjectsDict.TryGetValue(rowId2, out objId2))
								{
									objId2 = RowIdToPlantObjectId(rowId2);
									allObjectsDict[rowId2] = objId2;
								}

								// Add _relationshipsCache entry for source
								if (!_relationshipsCache.ContainsKey(objId1) || _relationshipsCache[objId1] == null)
								{
									_relationshipsCache[objId1] = new List<Relationship>();
								}
								// Add forward relationship: objId1 -> objId2
								var rel1 = new Relationship(objId1, objId2, relationshipTypeName, roleOne, roleTwo);
								_relationshipsCache[objId1].Add(rel1);

								// Add _relationshipsCache entry for target
								if (!_relationshipsCache.ContainsKey(objId2) || _relationshipsCache[objId2] == null)
								{
									_relationshipsCache[objId2] = new List<Relationship>();
								}
								// Add reverse relationship: objId2 -> objId1
								var rel2 = new Relationship(objId2, objId1, relationshipTypeName, roleTwo, roleOne);
								_relationshipsCache[objId2].Add(rel2);
							}
						}
					}
				}
			}
			// Set only after every type has been read.
			_allRelationshipsLoaded = true;
		}
		#endregion Relationship Cache Implementation


		/// <summary>
		/// Gets the RowId of the PnP object from the PlantObjectId.
		/// If the Id is a PnP object, the RowId is returned.
		/// </summary>
		/// <param name="plantObjectId"></param>
		/// <param name="guid">Returns the Guid in any </param>
		/// <param name="isNpo"></param>
		/// <returns>the PnP RowId, or -1 invalid RowId</returns>
		public int GetPnIdRowIdFromPlantObjectId(PlantObjectId plantObjectId, out string guid, out bool isNpo)
		{
			isNpo = false;
			guid = null;
			int rowId = -1;

			if (plantObjectId.IsPlaced)
			{
				rowId = (int)plantObjectId.RowId;
			}
			else
			{
				rowId = (int)plantObjectId.RowId;
			}

			return rowId;
		}

		/// <summary>
		/// Gets the RowId from the guid used in PetGuid or Npo_Guid.
		/// </summary>
		/// <param name="petGuid">The guid created by the guids in PnId for drawings or the guid in the Npo for npo.</param>
		/// <param name="guid">the guid used to locate the object.</param>
		/// <param name="isNpo">true if npo object related to the guid, false if pnp object</param>
		/// <returns>teh RowId in PnP.</returns>

		public int GetPnIdRowIdFromPetGuid(string petGuid, out string guid, out bool isNpo)
		{
			int rowId = -1;
			// Lookup object
			isNpo = true;
			guid = petGuid;
			if (this._pnpDatabase != null)
			{
				// If _pnpDatabase is null, rowId stays -1 and -1 is what GetObjectType receives.
				rowId = (int)_pnpDatabase.GetRowId(petGuid);
			}

			var otype = RelationsManager.GetObjectType(rowId);
			isNpo = otype == PlantObjectType.Npo;

			return rowId;
		}



		/// <summary>
		/// Gets the guid from the PnId rowId
		/// </summary>
		/// <param name="rowId"></param>
		/// <returns>Returns null if row guid doesn't exist</returns>
		public string GetPetGuidFromPnId(long rowId, PlantObjectType plantObjectType)
		{
			// Convert.ToInt32 throws OverflowException for a rowId outside the int range.
			return GetPetGuidFromPnId(Convert.ToInt32(rowId), plantObjectType);
		}


		/// <summary>
		/// Gets the guid from the PnId rowId
		/// </summary>
		/// <param name="rowId"></param>
		/// <returns>Returns null if row guid doesn't exist</returns>
		public string GetPetGuidFromPnId(int rowId, PlantObjectType plantObjectType)
		{
			// Every type other than PnP is looked up in _pnpDatabase. Only PnP uses the main
			// database.
			var db = (plantObjectType != PlantObjectType.PnP) ? _pnpDatabase : _mainDb.PnPDatabase;
			return GetPetGuidFromPnId(db, rowId);
		}


		/// <summary>
		/// Gets the guid from the PnId rowId
		/// </summary>
		/// <param name="rowId"></param>
		/// <returns>Returns null if row guid doesn't exist</returns>
		public string GetPetGuidFromPnId(long rowId)
		{
			return GetPetGuidFromPnId(Convert.ToInt32(rowId));
		}

		/// <summary>
		/// Gets the guid from the PnId rowId
		/// </summary>
		/// <param name="rowId"></param>
		/// <returns>Returns null if row guid doesn't exist</returns>
		public string GetPetGuidFromPnId(int rowId)
		{
			// The sign selects the database: positive goes to _pnpDatabase, zero or negative to
			// the main database. The static overload then uses the magnitude.
			var db = (rowId > 0) ? _pnpDatabase : _mainDb.PnPDatabase;
			return GetPetGuidFromPnId(db, rowId);
		}

		/// <summary>
		/// Gets the guid from the PnId rowId
		/// </summary>
		/// <param name="rowId"></param>
		/// <returns>Returns null if row guid doesn't exist</returns>
		public static string GetPetGuidFromPnId(PnPDatabase pnpDatabase, int rowId)
		{
			string guid = null;
			if (pnpDatabase != null)
			{
				// Example: -42 reads row 42. Math.Abs throws OverflowException for int.MinValue.
				var unsignedRowId = Math.Abs(rowId);
				var pnpRow = pnpDatabase.GetRow(unsignedRowId);
				if (pnpRow != null)
				{
					guid = pnpRow.RowGuid.ToString();
				}
			}
			return guid;
		}



		/// <summary>
		/// The external PnPDatabase is cleared out in PCToolsMain.DocumentSetToCurrentAtDoc, so any open docs will
		/// reference deleted relationship. This needs to be called to recreate the relationship types before attempting
		/// to open a relationship viewer.
		/// </summary>
		/// <param name="relTypes"></param>
		public void UpdatePnpRelationShips(IACPRelationshipTypes relTypes)
		{
			// A null holder or a null list does nothing.
			if (relTypes != null && relTypes.RelationshipTypes != null)
			{
				foreach (ACPRelationshipType relType in relTypes.RelationshipTypes)
				{
					CreatePnpRelationShip(_pnpDatabase, relType.Owner, relType.Owned);
				}
			}
		}

		/// <summary>
		/// When there is no acp relationship in pnp database corresponding to the given class pair this method will create one.
		/// <para>An acp relationship of type <c>ACPlant2020Relat1To1To1</c> (for example for owner <c>ACPlantObjNotImplemented</c> and owned <c>ACPlantObjNotImplemented</c>)
		/// will also be created whereby "Owner" and "Owned" are representing two different roles. </para>
		/// </summary>
		/// <param name="ownerClass"></param>
		/// <param name="ownedClass"></param>
		/// <returns></returns>
		public PnPRelationshipType CreatePnpRelationShip(
			PnPDatabase acpPnPDatabase,
			string ownerClass,
			string ownedClass,
			bool dontUpdate = false
		)
		{
			string relTypeName = null;
			string roleOne = null;
			string roleTwo = null;
			string descrOne = null;
			string descrTwo = null;

			PnPRelationshipType relType = null;

			// Returns null for a missing database or class name, and also when no definition
			// matches the class pair.
			if (acpPnPDatabase == null || String.IsNullOrEmpty(ownerClass) || String.IsNullOrEmpty(ownedClass))
			{
				return relType;
			}

			var found = GetRelationshipTypeDefinition(
				ownerClass,
				ownedClass,
				out relTypeName,
				out roleOne,
				out roleTwo,
				out descrOne,
				out descrTwo
			);

			var relTypes = acpPnPDatabase.RelationshipTypes;

			if (found)
			{
				// check if it already exists in the database - if not create it
				if (!relTypes.Contains(relTypeName))
				{
					relType = new PnPRelationshipType(relTypeName);

					// roles
					var roleTypes = relType.RoleTypes;
					var rt1 = new PnPRoleType(roleOne, descrOne, RoleCardinality.One);
					roleTypes.Add(rt1);

					var rt2 = new PnPRoleType(roleTwo, descrTwo, RoleCardinality.One);
					roleTypes.Add(rt2);

					relTypes.Add(relType);

				}
				else
				{
					relType = relTypes[relTypeName];
				}
			}

			return relType;
		}

		public static PnPDatabase MigrateIntoDbPnPDatabase
		{
			get
			{
				return _migrateIntoDbPnPDatabase;
			}
			set
			{
				_migrateIntoDbPnPDatabase = value;
			}
		}

		/// <summary>
		/// Built lazily from whatever _migrateIntoDbPnPDatabase holds at first access. It is
		/// rebuilt only after the setter assigns null.
		/// </summary>
		public static Dictionary<int, int> MigratedPnpIds
		{
			get
			{
				// Init first time
				if (_migratedPnpIds == null)
				{
					// Seeded with the marker pair, so the map is never empty even without the
					// table. Later rows with the same old id overwrite earlier ones.
					_migratedPnpIds = new() { { MigratedMarker, MigratedMarker } };

					// Read tables
					if (_migrateIntoDbPnPDatabase != null && _migrateIntoDbPnPDatabase.Tables.Contains(ACPObjectTableNames.ACPMigratedPnpIds))
					{
						PnPRow[] migratedPnpRows = _migrateIntoDbPnPDatabase.Tables[ACPObjectTableNames.ACPMigratedPnpIds].Select();
						foreach (var row in migratedPnpRows)
						{
							int petRoId = Convert.ToInt32(row[MigratedPnpIdsTableOldCol]);
							int pnpRoId = Convert.ToInt32(row[MigratedPnpIdsTableNewCol]);
							_migratedPnpIds[petRoId] = pnpRoId;
						}
					}
				}
				// All Ok
				return _migratedPnpIds;
			}
			set
			{
				_migratedPnpIds = value;
			}
		}

		/// <summary>
		/// Migrated rows in an earlier run of this ACP exe are removed and the pnprowIdArray2d is updated
		/// </summary>
		/// <param name="migratedPnpIdsUsed"></param>
		/// <param name="pnpDatabase"></param>
		/// <param name="pnpRowIdArray"></param>
		public static void CleanMigratedPnpIds(PnPRowIdArray migratedPnpIdsUsed, PnPDatabase pnpDatabase, PnPRowIdArray pnpRowIdArray)
		{
			try
			{
				if (migratedPnpIdsUsed == null || pnpDatabase == null || pnpRowIdArray == null)
				{
					return;
				}
				// Process
				if (migratedPnpIdsUsed.Count > 0)
				{
					var delRIds = new PnPRowIdArray();
					if (pnpDatabase.Tables.Contains(ACPObjectTableNames.ACPMigratedPnpIds))
					{
						var table_ = pnpDatabase.Tables[ACPObjectTableNames.ACPMigratedPnpIds];

						foreach (var oldPnpId in migratedPnpIdsUsed)
						{
							string criteria_ = string.Format("{0}={1}", MigratedPnpIdsTableOldCol, oldPnpId);

							PnPRow[] rows = table_.Select(criteria_);
							if (rows != null && rows.Length > 0)
							{
								foreach (var row in rows)
								{
									delRIds.AddLast(row.RowId);
									pnpRowIdArray.AddLast(row.RowId);
								}
							}

						}
						pnpDatabase.DeleteRows(delRIds);
					}
				}
			}
			catch (Exception e)
			{
				Log.Error(e.Message, e);
				throw;
			}
		}

		/// <summary>
		/// True unless the migration table holds a row whose old id is MigratedMarker. A missing
		/// database or table counts as not yet migrated.
		/// </summary>
		public bool NeedToMigrate
		{
			get
			{
				bool needToMigrate = true;

				if (_migrateIntoDbPnPDatabase != null && _migrateIntoDbPnPDatabase.Tables.Contains(ACPObjectTableNames.ACPMigratedPnpIds))
				{

					PnPTable table_ = _migrateIntoDbPnPDatabase.Tables[ACPObjectTableNames.ACPMigratedPnpIds];

					string criteria_ = string.Format("{0}={1}", MigratedPnpIdsTableOldCol, MigratedMarker);

					PnPRow[] row_ = table_.Select(criteria_);
					if (row_ != null && row_.Length > 0)
					{
						needToMigrate = false;
					}
				}
				// All Ok

				return needToMigrate;
			}
		}

		/// <summary>
		/// Check if exe has migrated into the Pnp database using the migration scheme with PnPGuids.
		/// </summary>
		/// <param name="migrateIntoDbPnPDatabase"></param>
		/// <returns></returns>
		public static bool IsMigrateToPnPGuid(PnPDatabase migrateIntoDbPnPDatabase)
		{
			bool result = false;
#pragma warning disable IDE0046 // Convert to conditional expression
			if (migrateIntoDbPnPDatabase != null && migrateIntoDbPnPDatabase.Tables.Contains(ACPObjectTableNames.ACPMigratedPnpIds))
			{
				PnPTable table_ = migrateIntoDbPnPDatabase.Tables[ACPObjectTableNames.ACPMigratedPnpIds];
				string criteria_ = string.Format("{0}={1}", MigratedPnpIdsTableOldCol, MigratedToPnPGuidMarker);
				PnPRow[] row_ = table_.Select(criteria_);
				if (row_ != null && row_.Length > 0)
				{
					result = true;
				}
			}
#pragma warning restore IDE0046 // Convert to conditional expression

			return result;
		}


		/// <summary>
		/// Writes the marker row only once. Its RowId is added to pnpRowIdArray2d for the caller's
		/// accept. If the table is missing, only a warning is logged.
		/// </summary>
		public static void SetIsMigrateToPnPGuid(PnPDatabase migrateIntoDbPnPDatabase, PnPRowIdArray pnpRowIdArray2d)
		{
			if (migrateIntoDbPnPDatabase != null && !(IsMigrateToPnPGuid(migrateIntoDbPnPDatabase)))
			{
				if (!migrateIntoDbPnPDatabase.Tables.Contains(ACPObjectTableNames.ACPMigratedPnpIds))
				{
					Log.Warn($"SetIsMigrateToPnPGuid: table <{ACPObjectTableNames.ACPMigratedPnpIds}> is missing in <{migrateIntoDbPnPDatabase.Name}> - the migrated-to-PnPGuid marker is not stored");
				}
				if (migrateIntoDbPnPDatabase.Tables.Contains(ACPObjectTableNames.ACPMigratedPnpIds))
				{
					var acpMigratedPnpIdsTable_ = migrateIntoDbPnPDatabase.Tables[ACPObjectTableNames.ACPMigratedPnpIds];
					PnPRow row = acpMigratedPnpIdsTable_.NewRow();
					row[MigratedPnpIdsTableOldCol] = MigratedToPnPGuidMarker;
					row[MigratedPnpIdsTableNewCol] = MigratedToPnPGuidMarker;
					acpMigratedPnpIdsTable_.Rows.Add(row);
					int rowId = row.RowId;
					pnpRowIdArray2d.AddLast(rowId);

				}
			}
		}


		/// <summary>
		/// Marker values share the old-id column with real migrated ids, so they are found by the
		/// same kind of query.
		/// </summary>
		public bool AreACPRelationShipsRemoved
		{
			get
			{
				bool removed = false;
				if (PnPDatabase != null && PnPDatabase.Tables.Contains(ACPObjectTableNames.ACPMigratedPnpIds))
				{
					PnPTable table_ = PnPDatabase.Tables[ACPObjectTableNames.ACPMigratedPnpIds];
					string criteria_ = $"{MigratedPnpIdsTableOldCol}={MigratedRemoveACPRelationShipMarker}";
					PnPRow[] row_ = table_.Select(criteria_);
					if (row_ != null && row_.Length > 0)
					{
						removed = true;
					}
				}
				return removed;
			}
		}



		public void SetACPRelationShipsRemoved(PnPRowIdArray pnpRowIdArray2d)
		{
			if (PnPDatabase != null && !AreACPRelationShipsRemoved && PnPDatabase.Tables.Contains(ACPObjectTableNames.ACPMigratedPnpIds))
			{
				var acpMigratedPnpIdsTable_ = PnPDatabase.Tables[ACPObjectTableNames.ACPMigratedPnpIds];
				PnPRow row = acpMigratedPnpIdsTable_.NewRow();
				row[MigratedPnpIdsTableOldCol] = MigratedRemoveACPRelationShipMarker;
				row[MigratedPnpIdsTableNewCol] = MigratedRemoveACPRelationShipMarker;
				acpMigratedPnpIdsTable_.Rows.Add(row);
				int rowId = row.RowId;
				pnpRowIdArray2d.AddLast(rowId);
			}
		}

		/// <summary>
		/// Runs at most once per database, guarded by the marker. Phase one unrelates every
		/// relationship of a type whose name starts with "ACP", ignoring case. Phase two removes
		/// the types that are left empty.
		/// </summary>
		public void MigrateRemoveACPRelationShips()
		{
			if (!AreACPRelationShipsRemoved)
			{
				// get all ACP relationships
				var removeRelTypes = new List<PnPRelationshipType>();

				foreach (PnPRelationshipType relType in PnPDatabase.RelationshipTypes)
				{
					if (relType.Name.StartsWith("ACP", StringComparison.InvariantCultureIgnoreCase))
					{
						removeRelTypes.Add(relType);
					}
				}
				// With no ACP types the marker is not written, so this scan repeats on every call.
				if (removeRelTypes.Count == 0)
				{
					return;
				}

				// Append column in Pnp table to store the removed status
				this.EnsureMigratedPnpIdsTable();
				SplashScreenManager splashScreen = new SplashScreenManager((Form)null, typeof(FenroNor.DevExpressUtils.WaitFormDlg), true, true, false);
				try
				{
					splashScreen.ShowWaitForm();
					splashScreen.SetWaitFormLocation();
					splashScreen.SetWaitFormCaption(PlantToolsResources.MigratingRemoveACPRelationships);
					var progress = PlantToolsResources.MigratingRemoveACPRelationships_Collecting;
					var descr1 = PlantToolsResources.ProgressBar_Comment + Environment.NewLine + Environment.NewLine + progress;
					splashScreen.SetWaitFormDescription(descr1);

					PnPRowIdArray relIdArray = DatabaseUtils.PnPDatabaseMultiEditStart(this.PnPDatabase);

					try
					{
						var cnt1 = 0;
						var cnt2 = removeRelTypes.Count;

						foreach (PnPRelationshipType relType in removeRelTypes)
						{

							cnt1++;
							progress = string.Format(PlantToolsResources.MigratingRemoveACPRelationships_Updating, cnt1, cnt2);
							descr1 = PlantToolsResources.ProgressBar_Comment + Environment.NewLine + Environment.NewLine + progress;
							splashScreen.SetWaitFormDescription(descr1);

							string relTypeName = relType.Name;
							// Example: "ACP Equip" becomes "Equip" and "ACPEquip" becomes "Equip".
							string relNewTypeName = relTypeName.Substring("ACP".Length).Trim(); // for migration scheme for Version1To3 PP:"PnP";

							if (relType.HasRelationships)
							{
								PnPRoleTypes relTypeRoles = relType.RoleTypes;
								string rel1RoleName = relTypeRoles[0].Name;
								string rel2RoleName = relTypeRoles[1].Name;

								PnPRelationshipType relNewType = this.PnPDatabase.RelationshipTypes[relNewTypeName];

								PnPRelationship[] rels = relType.Select();

								// remove relationship
								if (rels != null)
								{
									foreach (PnPRelationship r in rels)
									{
										var relId = r.RelationshipId;

										var rel1RowId = (int)r[rel1RoleName];
										var rel2RowId = (int)r[rel2RoleName];

										if (relNewType != null)
										{
											var ids_ = new PnPRowIdArray();
											ids_.AddLast(rel1RowId);
											var idsAsR_ = relNewType.FindRelatedRows(rel1RoleName, ids_, rel2RoleName);
											bool related_ = idsAsR_.Contains(rel2RowId);
										}

										ACPDataLinksManager.Unrelate(relTypeName, rel1RoleName, rel1RowId, rel2RoleName, rel2RowId);

										relIdArray.AddLast(relId);
									}
								}
							}
						}
					}
					finally
					{
						// Accept changes in the database
						DatabaseUtils.PnPDatabaseMultiEditEnd(this.PnPDatabase, relIdArray);
						// Accepted only when at least one relationship was collected.
						if (relIdArray.Count > 0)
						{
							this.PnPDatabase.AcceptChanges();
						}
					}
					// phase2

					int cnt1_ = 0;
					int cnt2_ = removeRelTypes.Count;
					PnPRowIdArray relTypeIdArray = DatabaseUtils.PnPDatabaseMultiEditStart(this.PnPDatabase);

					try
					{
						foreach (PnPRelationshipType relType in removeRelTypes)
						{
							progress = string.Format(PlantToolsResources.MigratingRemoveACPRelationships_Remove, relType.Name);
							var descr1_ = PlantToolsResources.ProgressBar_Comment + Environment.NewLine + Environment.NewLine + progress;
							splashScreen.SetWaitFormDescription(descr1_);

							string relTypeName = relType.Name;

							// Only types emptied by phase one are removed. A type that still has
							// relationships stays in place.
							if (!relType.HasRelationships)
							{
								cnt1_++;

								if ((this.PnPDatabase.RelationshipTypes.Remove(relType)))
								{
									Log.Info($"Relationship <{relTypeName}> removed");
								}


							}
						}

					}
					finally
					{
						// The marker is written and accepted only if at least one type was
						// removed. A run that removes none is retried next time.
						if (cnt1_ > 0 || removeRelTypes.Count == 0)
						{
							this.SetACPRelationShipsRemoved(relTypeIdArray);

							// Accept changes in the database
							DatabaseUtils.PnPDatabaseMultiEditEnd(this.PnPDatabase, relTypeIdArray);
							this.PnPDatabase.AcceptChanges();
						}
					}
				}
				finally
				{
					// Farewell splash
					if (splashScreen != null && splashScreen.IsSplashFormVisible)
					{
						// The wait form is closed even when a phase throws.
						splashScreen.CloseWaitForm();
					}
					splashScreen = null;
				}
			}
		}


		public FenroNor.AcPlant.Database.PlantDatabase MainDb
		{
			get
			{
				return _mainDb;
			}
		}

		/// <summary>
		/// Assignment goal:
		/// 
		/// _migrateIntoDbPnPDatabase.Tables["ACPObjEquip"] <= externalACPDb.PnPDatabase.Tables["ACPObjEquip"]
		/// _migrateIntoDbPnPDatabase.Tables["ACPObjHull" ] <= externalACPDb.PnPDatabase.Tables["ACPObjHull" ]
		/// _migrateIntoDbPnPDatabase.Tables["ACPObjLoop" ] <= externalACPDb.PnPDatabase.Tables["ACPObjLoop" ]
		/// _migrateIntoDbPnPDatabase.Tables["ACPObjLine" ] <= externalACPDb.PnPDatabase.Tables["ACPObjLine" ]
		/// _migrateIntoDbPnPDatabase.Tables["ACPObjSite" ] <= externalACPDb.PnPDatabase.Tables["ACPObjSite" ]
		/// _migrateIntoDbPnPDatabase.Tables["ACPObjTag"  ] <= externalACPDb.PnPDatabase.Tables["ACPObjTag"  ]
		/// _migrateIntoDbPnPDatabase.Tables["ACPObjLoop" ] <= externalACPDb.PnPDatabase.Tables["ACPObjLoop" ]
		/// 
		/// _migrateIntoDbPnPDatabase.Tables["ACPMigratedPnpIds"] <= externalACPDb.PnPDatabase.Tables["PetObjOrigPetRowIdMigrPnpRowId"]
		/// </summary>
		public void MigrateACPDatabase(ACPDatabase externalAcpDb)
		{
			try
			{
				bool isRefMismatchRepairDone = false;
				if (externalAcpDb != null)
				{
					var splashScreen = new DevExpress.XtraSplashScreen.SplashScreenManager((Form)null, typeof(FenroNor.DevExpressUtils.WaitFormDlg), true, true, false);
					try
					{
						splashScreen.ShowWaitForm();
						splashScreen.SetWaitFormLocation();
						splashScreen.SetWaitFormCaption(FenroNor.PlantToolResources.Resources.PlantToolsResources.MigratingACPProcessPower);
						// External
						PnPDatabase externalDb = externalAcpDb.PnPDatabase;

						// Migrating
						PnPDatabase internalDb = _migrateIntoDbPnPDatabase;
						// The target must already be set through MigrateIntoDbPnPDatabase, or this
						// call throws NullReferenceException.
						internalDb.StartTransaction();
						internalDb.BeginEdits();

						PnPRowIdArray pnpRowIdArray2d = new PnPRowIdArray();
						// The flag is passed by ref so the finally block can report a repair even
						// if a later step throws.
						bool areACPRelationShipsRemoved = MigrateACPDatabase(externalDb, internalDb, pnpRowIdArray2d, splashScreen, ref isRefMismatchRepairDone);
						if (areACPRelationShipsRemoved)
						{
							// Dirty trick: unlimited accept changes (for a be removed relationship a single accept is insufficient)
							var fi = internalDb.GetType().GetField("m_opStack", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
							// If the field is not found, fi is null and the operation stack is
							// kept as it is.
							fi?.SetValue(internalDb, null);
						}
						internalDb.EndEdits();
						internalDb.CommitTransaction();
						if (areACPRelationShipsRemoved)
						{
							// Dirty trick: unlimited accept changes (for a be removed relationship a single accept is insufficient)
							internalDb.AcceptChanges(pnpRowIdArray2d);
							// The collected RowIds are accepted first, then everything else.
							internalDb.AcceptChanges();
						}

						// Reached only on success. After an exception the external database is not
						// closed here.
						externalDb.Close();
					}
					finally
					{
						// Farewell splash
						if (splashScreen != null && splashScreen.IsSplashFormVisible)
						{
							splashScreen.CloseWaitForm();
						}
						splashScreen = null;

						// Show info on migration scheme used for Version1To3
						if (isRefMismatchRepairDone)
						{
							string strHeader = PlantToolsResources.Relationship_Migration_Info_Header;
							string strMessage = PlantToolsResources.Relationship_Migration_Info_Message;
							var lines = new List<string> { strMessage };
							var message = String.Join("|", lines);

							FenroNor.PlantToolsCommon.GenericDialog.ShowInfo(FenroNor.PlantToolsCommon.GenericDialogAnswer.PlantToolsCommonMsg175, null, strHeader, message);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error("MigrateACPDatabase (1): " + ex.Message, ex);
				string strHeader = PlantToolsResources.Migration_Error_Info_Header;
				string strMessage = PlantToolsResources.Migration_Error_Info_Message;

				var lines = new List<string> { strMessage };
				var message = String.Join("|", lines);
				FenroNor.PlantToolsCommon.GenericDialog.ShowError(FenroNor.PlantToolsCommon.GenericDialogAnswer.PlantToolsCommonMsg176, null, strHeader, message);
				// The error dialog is shown before rethrowing, so the user sees it even if the
				// caller handles the exception.
				throw;
			}
		}
	}
}
