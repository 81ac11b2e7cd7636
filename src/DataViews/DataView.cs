/*
 * Provides the shared base for data views that read rows from a plant database into
 * PelberaDataTable grids. The constructor fixes the database, the read-only mode, an optional
 * filter of object row ids and a flag of which object kinds to include; later helpers read all of
 * these. The helpers build PnP query specifications that join object tables to drawings, generate
 * grid columns with captions, read-only rules and picklists, add a drawing-number column, and copy
 * rows in from the ACP database. Methods that fill a table wrap their work in BeginPopulatingTable
 * and EndPopulatingTable, with the end call in a finally block. The static DwgNumberColumnName is
 * shared by every view and is overwritten by both AddDrawingNumberColumn and
 * GenerateDataTableColumns.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using FenroNor.AcPlant.ACP;
using FenroNor.AcPlant.Database;
using FenroNor.AcPlantCommon;
using FenroNor.AcPlantCommon.ACP;
using FenroNor.AcPlantCommon.Enums;
using FenroNor.PlantToolLogger;
using Autodesk.ProcessPower.DataObjects;
using log4net;
using FormatUtils = FenroNor.AcPlantCommon.FormatUtils;
using StringUtils = FenroNor.PlantToolsCommon.StringUtils;

namespace FenroNor.AcPlant.DataViews
{
  /// <summary>
  /// Base Class for OPC, GROUP NODE, NODE DATA Tables
  /// </summary>
  public abstract partial class DataView : IDisposable
  {
    #region Fields

    public const DataViewObjectType DefaultDataViewObjectType = DataViewObjectType.AnyPlantObjectType;
    /// <summary>
    /// The caller's list exactly as passed; it is set only when that list is non-empty, and is null
    /// otherwise.
    /// </summary>
    public readonly List<PlantObjectId> _filteredObjectIds;
    /// <summary>
    /// Maps row id to object type for the optional filter; null means no filter was given, so every
    /// row passes IsObjectIdFiltered.
    /// </summary>
    private readonly Dictionary<int, PlantObjectType> _filteredObjectIdsDictionary;

    #endregion

    #region Properties

    private static ILog Log => LogHelper.Log();

    public bool ReadOnlyMode { get; protected set; } = true;

    #endregion

    #region Constructors

    /// <summary>
    /// Chains to the main constructor with no filter list, so the view sees every object allowed by
    /// the type flag.
    /// </summary>
    protected DataView(IDatabase database, bool readOnlyMode,
      DataViewObjectType dataViewObjectTypeFlag, INPOUtils npoxUtils): this(database, readOnlyMode, null, dataViewObjectTypeFlag, npoxUtils)
    {

    }

    protected DataView(IDatabase database, bool readOnlyMode, List<PlantObjectId> filteredObjectIds,
      DataViewObjectType dataViewObjectTypeFlag, INPOUtils npoxUtils)
    {
      NPOxUtils = npoxUtils;
      // The pattern match throws ArgumentNullException for any database that is not a
      // PlantDatabase, including null.
      Database = database is PlantDatabase db ? db : throw new ArgumentNullException(nameof(database));
      if (Database == null)
      {
        throw new ArgumentNullException(nameof(database));
      }

      ReadOnlyMode = readOnlyMode;

      // A null or empty list leaves the dictionary null, which the rest of the class treats as "no
      // filter".
      if (filteredObjectIds != null && filteredObjectIds.Count > 0)
      {
        _filteredObjectIds = filteredObjectIds;
        _filteredObjectIdsDictionary = new Dictionary<int, PlantObjectType>();
        foreach (PlantObjectId plantObjectId in filteredObjectIds)
        {
          // Row ids are cast to int and duplicates are skipped, so the first type seen wins: ids
          // (5, IPlantObject) then (5, NonGraphicalPlantObject) keep only 5 -> IPlantObject.
          if (!_filteredObjectIdsDictionary.ContainsKey((int)plantObjectId.RowId))
          {
            _filteredObjectIdsDictionary.Add((int)plantObjectId.RowId, plantObjectId.ObjectType);
          }
        }
      }

      DataViewObjectTypeFlag = dataViewObjectTypeFlag;
    }

    #endregion

    #region Protected Properties

    /// <summary>
    /// When set, GenerateDataTableColumns uses the area-view visibility check instead of the normal
    /// one.
    /// </summary>
    internal bool IsAreaView { get; set; }

    internal PlantDatabase Database { get; }

    protected DataViewObjectType DataViewObjectTypeFlag { get; } = DataViewObjectType.IPlantObjectType;

    #endregion

    #region Public Methods
    public abstract void Dispose();

    #endregion

    /// <summary>
    /// Returns true when no filter exists, so an absent filter lets every row through, not none.
    /// </summary>
    internal bool IsObjectIdFiltered(int rowId)
    {
      return _filteredObjectIdsDictionary == null || _filteredObjectIdsDictionary.ContainsKey(rowId);
    }

    /// <summary>
    /// Null or empty input returns early, without a call on the PnP database.
    /// </summary>
    internal void AcceptChanges(PnPRowIdArray rows)
    {
      if (rows == null || rows.Count == 0)
      {
        return;
      }
      Database.PnPDatabase.AcceptChanges(rows);
    }

    /// <summary>
    /// True only when the constructor received a non-empty filter list.
    /// </summary>
    protected bool FilteredObjectsSpecified => _filteredObjectIdsDictionary != null;

    protected List<PlantObjectId> FilteredObjectIds { get; }

    /// <summary>
    /// True when either the non-graphical or the graphical NPO bit is set; each test checks that
    /// all bits of the mask are present in the flag.
    /// </summary>
    protected bool IncludeNPOs =>
      (DataViewObjectTypeFlag & DataViewObjectType.NonGraphicalPlantObjectType) == DataViewObjectType.NonGraphicalPlantObjectType ||
      (DataViewObjectTypeFlag & DataViewObjectType.GraphicalNonPlantObjectType) == DataViewObjectType.GraphicalNonPlantObjectType;

    protected bool IncludePOs => (DataViewObjectTypeFlag & DataViewObjectType.IPlantObjectType) == DataViewObjectType.IPlantObjectType;
    protected bool IncludeNGNPOs => (DataViewObjectTypeFlag & DataViewObjectType.NonGraphicalPlantObjectType) == DataViewObjectType.NonGraphicalPlantObjectType;
    protected bool IncludeGNPOs => (DataViewObjectTypeFlag & DataViewObjectType.GraphicalNonPlantObjectType) == DataViewObjectType.GraphicalNonPlantObjectType;

    public INPOUtils NPOxUtils { get; private set; }

    /// <summary>
    /// Returns null when there is no filter, so callers can tell "no filter" apart from "filter
    /// with no match", which yields an empty array. Only ids whose stored type is in objTypes are
    /// kept.
    /// </summary>
    protected PnPRowIdArray GetFilteredObjectIds(params PlantObjectType[] objTypes)
    {
      if (_filteredObjectIdsDictionary == null || _filteredObjectIdsDictionary.Count <= 0)
      {
        return null;
      }

      var result = new PnPRowIdArray();
      foreach (
        var kvp in
          _filteredObjectIdsDictionary.Where(kvp => objTypes.Contains(kvp.Value)))
      {
        result.AddLast(kvp.Key);
      }
      return result;
    }

    /// <summary>
    /// Disposes each node before clearing the collection; a null collection is ignored.
    /// </summary>
    protected static void ClearAndDisposeNodes(NodeViewCollection nodes)
    {
      if (nodes == null)
      {
        return;
      }
      foreach (var nodeView in nodes)
      {
        nodeView.Dispose();
      }
      nodes.Clear();
    }

    /// <summary>
    /// Built fresh on each call, in the fixed order IPlantObject, NonGraphical, GraphicalNonPlant,
    /// from the same flag bits as the Include properties.
    /// </summary>
    protected List<PlantObjectType> DataTableValidPlantObjectTypes
    {
      get
      {
        var result = new List<PlantObjectType>();
        if (IncludePOs)
        {
          result.Add(PlantObjectType.IPlantObject);
        }
        if (IncludeNGNPOs)
        {
          result.Add(PlantObjectType.NonGraphicalPlantObject);
        }
        if (IncludeGNPOs)
        {
          result.Add(PlantObjectType.GraphicalNonPlantObject);
        }
        return result;
      }
    }

    /// <summary>
    /// Each overload forwards to GetDataTableInternal. This one passes the caller's type list; the
    /// others use DataTableValidPlantObjectTypes, and the shorter ones turn off row merging and the
    /// delimiter.
    /// </summary>
    protected PelberaDataTable GetDataTable(PnPDataView pnpDataView, string primaryTableName,
      bool includeAllColumns, StringCollection selectedColumns, List<PlantObjectType> validPlantObjectTypes,
      bool mergeRowsWithSameObjectId = false, string drawingNumberDelimiter = null,
      StringCollection dwgGuids = null)
    {
      return GetDataTableInternal(pnpDataView, primaryTableName,
        includeAllColumns, selectedColumns, validPlantObjectTypes, mergeRowsWithSameObjectId, drawingNumberDelimiter, dwgGuids);
    }

    protected PelberaDataTable GetDataTable(PnPDataView pnpDataView, string primaryTableName,
      bool includeAllColumns, bool mergeRowsWithSameObjectId, string drawingNumberDelimiter, StringCollection dwgGuids = null)
    {
      return GetDataTableInternal(pnpDataView, primaryTableName,
        includeAllColumns, null, DataTableValidPlantObjectTypes, mergeRowsWithSameObjectId, drawingNumberDelimiter, dwgGuids);
    }

    /// <summary>
    /// Passes includeAllColumns as false, so the selected columns decide the result; if that
    /// collection is null or empty, the default visible columns are used.
    /// </summary>
    protected PelberaDataTable GetDataTable(PnPDataView pnpDataView, string primaryTableName,
      StringCollection selectedColumns, StringCollection dwgGuids = null)
    {
      return GetDataTableInternal(pnpDataView, primaryTableName,
        false, selectedColumns, DataTableValidPlantObjectTypes, false, null, dwgGuids);
    }

    protected PelberaDataTable GetDataTable(PnPDataView pnpDataView, string primaryTableName,
      bool includeAllColumns, StringCollection dwgGuids = null)
    {
      return GetDataTableInternal(pnpDataView, primaryTableName,
        includeAllColumns, null, DataTableValidPlantObjectTypes, false, null, dwgGuids);
    }

    /// <summary>
    /// Builds two inner joins. PnPDataLinks.DwgId is joined to PnPDrawings.PnPID, then the left
    /// spec's PnPID is joined to the data link's RowId. Only objects linked to a drawing that
    /// passes drawingFilter survive, with one result row per matching link.
    /// </summary>
    protected static PnPQuerySpecification JoinWithDrawings(PnPQuerySpecification leftQuerySpec, string drawingFilter)
    {
      var joinSpec = new PnPEqualJoinQuerySpecification();
      var drwSpec = new PnPTableQuerySpecification("PnPDrawings");
      // A null or empty filter leaves the drawings table unfiltered, so every drawing takes part
      // in the join.
      if (!string.IsNullOrEmpty(drawingFilter))
      {
        drwSpec.Filter = drawingFilter;
      }
      joinSpec.RightQuerySpecification = drwSpec;
      joinSpec.LeftQuerySpecification = new PnPTableQuerySpecification("PnPDataLinks");
      joinSpec.RightJoinColumns = new StringCollection { PnPDatabase.PnPID };
      joinSpec.LeftJoinColumns = new StringCollection { "DwgId" };
      joinSpec.JoinOperation = JoinType.InnerJoin;

      var joinSpec2 = new PnPEqualJoinQuerySpecification
      {
        RightJoinColumns = new StringCollection()
      };
      joinSpec2.RightJoinColumns.Add("RowId");

      joinSpec2.LeftJoinColumns = new StringCollection { "PnPID" };
      joinSpec2.JoinOperation = JoinType.InnerJoin;
      joinSpec2.LeftQuerySpecification = leftQuerySpec;
      joinSpec2.RightQuerySpecification = joinSpec;

      return joinSpec2;
    }

    /// <summary>
    /// Joins PipeLines to drawings the same way as JoinWithDrawings, then follows
    /// PipeLineGroupRelationship from the PipeLine role to the PipeLineGroup role. The result is
    /// inner joined back to PipeLineGroup on its qualified PnPID, so only groups holding a pipe
    /// line on a matching drawing appear.
    /// </summary>
    protected static PnPQuerySpecification PipeLineGroupJoinWithDrawings(string drawingFilter)
    {
      var drwSpec = new PnPTableQuerySpecification("PnPDrawings");
      if (!string.IsNullOrEmpty(drawingFilter))
      {
        drwSpec.Filter = drawingFilter;
      }
      var tmpspec = new PnPTableQuerySpecification("PipeLines");

      var joinSpec = new PnPEqualJoinQuerySpecification();
      joinSpec.RightQuerySpecification = drwSpec;
      joinSpec.LeftQuerySpecification = new PnPTableQuerySpecification("PnPDataLinks");

      joinSpec.RightJoinColumns = new StringCollection();
      joinSpec.RightJoinColumns.Add(Autodesk.ProcessPower.DataObjects.PnPDatabase.PnPID);
      joinSpec.LeftJoinColumns = new StringCollection { "DwgId" };
      joinSpec.JoinOperation = JoinType.InnerJoin;

      var joinSpec2 = new PnPEqualJoinQuerySpecification
      {
        RightJoinColumns = new StringCollection()
      };
      joinSpec2.RightJoinColumns.Add("RowId");
      joinSpec2.LeftJoinColumns = new StringCollection { Autodesk.ProcessPower.DataObjects.PnPDatabase.PnPID };
      joinSpec2.LeftQuerySpecification = tmpspec;
      joinSpec2.RightQuerySpecification = joinSpec;
      joinSpec2.JoinOperation = JoinType.InnerJoin;

      var groupSpec = new PnPTableQuerySpecification("PipeLineGroup");
      var relSpec = new PnPRelationshipQuerySpecification()
      {
        RightQuerySpecification = groupSpec,
        LeftQuerySpecification = joinSpec2,
        LeftRole = "PipeLine",
        RightRole = "PipeLineGroup",
        RelationshipTypes = new StringCollection { "PipeLineGroupRelationship" }
      };

      var joinSpec3 = new PnPEqualJoinQuerySpecification
      {
        RightQuerySpecification = relSpec,
        LeftQuerySpecification = groupSpec,
        RightJoinColumns = new StringCollection
        {
          "PipeLineGroup." + PnPDatabase.PnPID
        },
        LeftJoinColumns = new StringCollection { "PipeLineGroup." + PnPDatabase.PnPID },
        JoinOperation = JoinType.InnerJoin
      };
      return joinSpec3;
    }

    /// <summary>
    /// Mirrors PipeLineGroupJoinWithDrawings for signal lines, using the SignalLines and
    /// SignalLineGroup tables and SignalLineGroupRelationship.
    /// </summary>
    protected static PnPQuerySpecification SignalLineGroupJoinWithDrawings(string drawingFilter)
    {
      var drwSpec = new PnPTableQuerySpecification("PnPDrawings");
      if (!string.IsNullOrEmpty(drawingFilter))
      {
        drwSpec.Filter = drawingFilter;
      }
      var tmpspec = new PnPTableQuerySpecification("SignalLines");

      var joinSpec = new PnPEqualJoinQuerySpecification();
      joinSpec.RightQuerySpecification = drwSpec;
      joinSpec.LeftQuerySpecification = new PnPTableQuerySpecification("PnPDataLinks");

      joinSpec.RightJoinColumns = new StringCollection();
      joinSpec.RightJoinColumns.Add(Autodesk.ProcessPower.DataObjects.PnPDatabase.PnPID);
      joinSpec.LeftJoinColumns = new StringCollection { "DwgId" };
      joinSpec.JoinOperation = JoinType.InnerJoin;

      var joinSpec2 = new PnPEqualJoinQuerySpecification
      {
        RightJoinColumns = new StringCollection()
      };
      joinSpec2.RightJoinColumns.Add("RowId");
      joinSpec2.LeftJoinColumns = new StringCollection { Autodesk.ProcessPower.DataObjects.PnPDatabase.PnPID };
      joinSpec2.LeftQuerySpecification = tmpspec;
      joinSpec2.RightQuerySpecification = joinSpec;
      joinSpec2.JoinOperation = JoinType.InnerJoin;

      var groupSpec = new PnPTableQuerySpecification("SignalLineGroup");
      var relSpec = new PnPRelationshipQuerySpecification()
      {
        RightQuerySpecification = groupSpec,
        LeftQuerySpecification = joinSpec2,
        LeftRole = "SignalLine",
        RightRole = "SignalLineGroup",
        RelationshipTypes = new StringCollection { "SignalLineGroupRelationship" }
      };

      var joinSpec3 = new PnPEqualJoinQuerySpecification
      {
        RightQuerySpecification = relSpec,
        LeftQuerySpecification = groupSpec,
        RightJoinColumns = new StringCollection
        {
          "SignalLineGroup." + PnPDatabase.PnPID
        },
        LeftJoinColumns = new StringCollection { "SignalLineGroup." + PnPDatabase.PnPID },
        JoinOperation = JoinType.InnerJoin
      };
      return joinSpec3;
    }

    /// <summary>
    /// Unlike the pipe and signal variants, line groups link straight to drawings through
    /// P3dDrawingLineGroupRelationship, so a single relationship spec with roles LineGroup and
    /// Drawing is enough.
    /// </summary>
    protected static PnPQuerySpecification P3dLineGroupJoinWithDrawings(string drawingFilter)
    {
      var rels = new StringCollection { "P3dDrawingLineGroupRelationship" };
      var lhsPnPTable = new PnPTableQuerySpecification("P3dLineGroup");
      var rhsPnPTable = new PnPTableQuerySpecification("PnPDrawings", null);
      if (!string.IsNullOrEmpty(drawingFilter))
      {
        rhsPnPTable.Filter = drawingFilter;
      }
      var joinSpec = new PnPRelationshipQuerySpecification(rels,
        "LineGroup", "Drawing", lhsPnPTable, rhsPnPTable);
      return joinSpec;
    }

    /// <summary>
    /// Returns an empty array rather than null for a null list, unlike GetFilteredObjectIds. Only
    /// entries whose type equals objectType are kept, in list order.
    /// </summary>
    protected static PnPRowIdArray ConvertToPnPRowIdArray(List<PlantObjectId> list, PlantObjectType objectType)
    {
      var result = new PnPRowIdArray(  );
      if (list == null)
      {
        return result;
      }
      foreach (var plantObjectId in list)
      {
        if (plantObjectId.ObjectType == objectType)
        {
          result.AddLast((int)plantObjectId.RowId);
        }
      }
      return result;
    }

    #region DrawingNumber

    /// <summary>
    /// Static, so the name last set by any view is seen by all of them.
    /// </summary>
    public static string DwgNumberColumnName { get; set; }

    /// <summary>
    /// Adds one column holding each row's drawing number. Numbers come from NPOxUtils for rows in
    /// the XML data cache, and from a relations manager otherwise. With several drawings, the first
    /// sorted number stays in the row and the rest either become cloned rows or are concatenated.
    /// </summary>
    protected void AddDrawingNumberColumn(PelberaDataTable pelberaDt, StringCollection dwgGuids,
      bool createNewRowsForObjectsInMultipleDwgs = true, string drawingNumberDelimiter = null)
    {
      if (pelberaDt == null)
      {
        return;
      }

      var pnpDb = Database.PnPDatabase;
      // Each missing piece (drawings table, table object or PnID column) returns without changing
      // the grid.
      if (!pnpDb.Tables.Contains("PnPDrawings"))
      {
        return;
      }

      var dt = pnpDb.Tables["PnPDrawings"];


      if (dt == null)
      {
        return;
      }

      if (!dt.AllColumns.Contains("PnID"))
      {
        return;
      }

      var colPnID = dt.AllColumns["PnID"];
      // Tries the bare column name first, then the name qualified with PnPDrawings; if both
      // already exist the grid is assumed to have the column and the method returns.
      DwgNumberColumnName = colPnID.Name;
      if (pelberaDt.Columns.Contains(DwgNumberColumnName))
      {
        DwgNumberColumnName = $"PnPDrawings.{colPnID.Name}";
      }

      if (pelberaDt.Columns.Contains(DwgNumberColumnName))
      {
        return;
      }

      try
      {
        pelberaDt.BeginPopulatingTable();
        var colPnIDDw = new PelberaDataColumn(DwgNumberColumnName, colPnID.ColumnType, true);
        var caption = Database.GetLocalizedPropertyDisplayName(dt.Name, colPnID.Name, false);
        // If the plain localized caption is already taken, the variant requested with the true
        // flag is used instead.
        if (IsColumnCaptionAlreadyUsed(pelberaDt, caption))
        {
          caption = Database.GetLocalizedPropertyDisplayName(dt.Name, colPnID.Name, true);
        }

        colPnIDDw.Caption = caption;
        pelberaDt.Columns.Add(colPnIDDw);

        var newRows = new List<PelberaDataRow>();
        // Drawing ids for the requested guids are looked up once, before the row loop, and checked
        // per drawing later.
        var drawingIds = Database.RelationsManager.GetDrawingIds(dwgGuids);
        foreach (PelberaDataRow pelberaDr in pelberaDt.Rows)
        {
          var drawingNumbers = new List<string>();
          // Reset to DBNull first, so rows that are skipped by a continue below end up with an
          // empty drawing number.
          pelberaDr[colPnIDDw] = DBNull.Value;
          IdCollection idColl = null;
          // Cached objects resolve through their TaskGuid. If NPOxUtils is null, every lookup
          // yields null, the guid check fails and the row is skipped.
          if (pelberaDr.PlantObjectId.IsInXmlDataCache)
          {
            var drawingNumber = NPOxUtils?.GetDrawingNumber(pelberaDr.PlantObjectId.TaskGuid);
            var drawingName = NPOxUtils?.GetDrawingName(pelberaDr.PlantObjectId.TaskGuid, false);
            if (string.IsNullOrWhiteSpace(drawingNumber))
            {
              // With no number cached, the drawing guid is used to read name and number from the
              // ACP database, and both are handed back to NPOxUtils along with the project part,
              // which defaults to Design.
              var pelberaDwgGuid = NPOxUtils?.GetDrawingGuid(pelberaDr.PlantObjectId.TaskGuid);
              if (string.IsNullOrWhiteSpace(pelberaDwgGuid))
              {
                continue;
              }

              drawingName = Database.ACPDatabase.GetDrawingName(pelberaDwgGuid, out _);
              drawingNumber = Database.ACPDatabase.GetDrawingNumber(pelberaDwgGuid);

              var prjPart = NPOxUtils?.GetDrawingProjectPart(pelberaDwgGuid) ?? ProjectPart.Design;
              NPOxUtils?.SetDrawingName(pelberaDwgGuid, prjPart, drawingName, drawingNumber);
            }

            // A blank number falls back to a temporary number formatted from the drawing name.
            if (string.IsNullOrWhiteSpace(drawingNumber))
            {
              drawingNumber = FormatUtils.FormatTempDrawingNumber(drawingName);
            }

            if (!string.IsNullOrEmpty(drawingNumber) && !drawingNumbers.Contains(drawingNumber))
            {
              drawingNumbers.Add(drawingNumber);
            }
          }
          else
          {
            // Placed objects are resolved through the main relations manager and not-placed ones
            // through the internal ACP database. A row that is neither, or that has no drawing
            // ids, is skipped.
            if (pelberaDr.PlantObjectId.IsPlaced)
            {
              idColl = Database.RelationsManager.GetObjectDrawingIds(pelberaDr.RowId);
            }
            else if (pelberaDr.PlantObjectId.IsNotPlaced)
            {
              idColl = Database.ACPDatabaseInternal.RelationsManager.GetObjectDrawingIds(pelberaDr.RowId);
            }

            if (idColl == null || idColl.Count <= 0)
            {
              continue;
            }
          }

          if (!pelberaDr.PlantObjectId.IsInXmlDataCache)
          {
            foreach (var rowId in idColl)
            {
              string drawingNumber = null;
              string drawingName = null;
              if (pelberaDr.PlantObjectId.IsPlaced)
              {
                drawingNumber = Database.RelationsManager.GetDrawingNumber(rowId);
                drawingName = Database.RelationsManager.GetDrawingName(rowId);
              }
              else if (pelberaDr.PlantObjectId.IsNotPlaced)
              {
                drawingNumber = Database.ACPDatabaseInternal.RelationsManager.GetDrawingNumber(rowId);
                drawingName = Database.ACPDatabaseInternal.RelationsManager.GetDrawingName(rowId);
              }

              // The guid filter applies only when dwgGuids is non-empty and drawingIds was found.
              // Drawings outside it are dropped after their number and name have been read.
              if (dwgGuids != null && dwgGuids.Count > 0 && drawingIds != null && !drawingIds.Contains(rowId))
              {
                continue;
              }

              if (string.IsNullOrEmpty(drawingNumber))
              {
                drawingNumber = FormatUtils.FormatTempDrawingNumber(drawingName);
              }

              // The Contains check removes duplicates, so two drawings with the same number give
              // one entry.
              if (!string.IsNullOrEmpty(drawingNumber) && !drawingNumbers.Contains(drawingNumber))
              {
                drawingNumbers.Add(drawingNumber);
              }
            }
          }

          // Sorting makes the outcome stable. For numbers B-2 and A-1: the row gets A-1, and B-2
          // goes to a cloned row, or, when cloning is off and the delimiter is null, the row ends
          // as "A-1|B-2".
          bool isFirstDrawingNumber = true;
          drawingNumbers.Sort();
          foreach (var drawingNumber in drawingNumbers)
          {
            if (isFirstDrawingNumber)
            {
              isFirstDrawingNumber = false;
              if (drawingNumber != null)
              {
                pelberaDr[colPnIDDw] = drawingNumber;
              }
            }
            else
            {
              if (createNewRowsForObjectsInMultipleDwgs)
              {
                // The clone copies every value and gets a new PlantObjectId with the same row id,
                // guid and type, so both rows refer to the same object.
                var newRw = (PelberaDataRow)pelberaDt.NewRow();
                newRw.ItemArray = (object[])pelberaDr.ItemArray.Clone();
                newRw.PlantObjectId = new PlantObjectId(pelberaDr.RowId, pelberaDr.PlantObjectId.RowGuid, pelberaDr.PlantObjectType);
                if (drawingNumber != null)
                {
                  newRw[colPnIDDw] = drawingNumber;
                }
                newRows.Add(newRw);
              }
              else
              {
                if (!string.IsNullOrEmpty(drawingNumber))
                {
                  pelberaDr[colPnIDDw] = ConcatDrawingNumbers(pelberaDr[colPnIDDw], drawingNumber, drawingNumberDelimiter);
                }
              }
            }
          }
        }

        // Rows are added after the loop, because adding to a DataRowCollection while enumerating
        // it throws InvalidOperationException.
        foreach (var r in newRows)
        {
          pelberaDt.Rows.Add(r);
        }

        // Made read-only only after filling, because the loop above writes into this column.
        colPnIDDw.ReadOnly = true;
      }
      finally
      {
        pelberaDt.EndPopulatingTable();
      }
    }
    #endregion

    /// <summary>
    /// Copies each row of the ACP view into mainDt by column name. The object type is looked up
    /// only when at least one NPO kind is excluded, and rows of an excluded kind are skipped.
    /// </summary>
    protected void AppendACPRows(PelberaDataTable mainDt, ACPDatabase acpDb, PnPDataView acpPnpDataView,
      bool includeNGNPOs, bool includeGNPOs)
    {
      try
      {
        mainDt.BeginPopulatingTable();
        // Append dt rows from acpDt...
        for (int i = 0; i < acpPnpDataView.Count; i++)
        {
          var acpPnpRowView = (PnPRowView)acpPnpDataView[i];
          if (includeNGNPOs == false || includeGNPOs == false)
          {
            var objType = Database.ACPDatabase.GetObjectType(acpPnpRowView.RowId);
            if ((!includeNGNPOs && objType == PlantObjectType.NonGraphicalPlantObject) ||
              (!includeGNPOs && objType == PlantObjectType.GraphicalNonPlantObject))
            {
              // skip these, they are not wanted
              continue;
            }
          }

          var mainDr = (PelberaDataRow)mainDt.NewRow();
          // The type stored on the new row comes from the acpDb parameter, while the exclusion
          // check above asks Database.ACPDatabase.
          mainDr.PlantObjectId = new PlantObjectId(acpPnpRowView.RowId, acpDb.GetObjectType(acpPnpRowView.RowId));
          foreach (PelberaDataColumn col in mainDt.Columns)
          {
            var colName = col.ColumnName;
            try
            {
              // Any error on a single cell is logged and swallowed, so a column missing from the
              // ACP view leaves that cell unset while the row is still added.
              mainDr[col.ColumnName] = acpPnpRowView.IsNull(colName) ? DBNull.Value : acpPnpRowView[colName];
            }
            catch (Exception ex)
            {
              Log.Error(@"[AppendACPRows] - caught away ex", ex);
            }
          }
          mainDt.Rows.Add(mainDr);
        }
      }
      finally
      {
        mainDt.EndPopulatingTable();
      }
    }

    /// <summary>
    /// Copies rows of an already built ACP table into mainDt. Each row's type is read from the
    /// internal ACP database and also written back onto the source row when it differs, so acpDt
    /// itself is changed.
    /// </summary>
    protected void MergeWithAcpDt(PelberaDataTable mainDt, PelberaDataTable acpDt)
    {
      try
      {
        mainDt.BeginPopulatingTable();
        foreach (PelberaDataRow acpDr in acpDt.Rows)
        {
          var mainDr = (PelberaDataRow)mainDt.NewRow();
          var objType = Database.ACPDatabaseInternal.GetObjectType(acpDr.RowId);
          mainDr.PlantObjectId = new PlantObjectId(acpDr.RowId, objType);
          if (objType != acpDr.PlantObjectType)
          {
            acpDr.PlantObjectType = objType;
          }
          foreach (PelberaDataColumn col in mainDt.Columns)
          {
            // Only columns present in both tables by name are copied; others keep their default in
            // the new row.
            if (!acpDt.Columns.Contains(col.ColumnName))
            {
              continue;
            }
            mainDr[col] = acpDr[col.ColumnName];
          }
          mainDt.Rows.Add(mainDr);
        }
        return;
      }
      finally
      {
        mainDt.EndPopulatingTable();
      }
    }

    #region Private methods:

    /// <summary>
    /// Chooses columns in one of three modes. includeAllColumns takes every result column. A
    /// non-empty selectedColumns takes only those names. Otherwise only default visible columns are
    /// taken: none from PnPDataLinks, only PnID from PnPDrawings, and from other tables those the
    /// database marks user-visible.
    /// </summary>
    private void GenerateDataTableColumns(PelberaDataTable dataTable, PnPDataView pnpDataView, string primaryTableName,
      bool includeAllColumns, StringCollection selectedColumns, out string drawingNumberColumn)
    {
      var wantDefaultVisibleColumns =
        !includeAllColumns && (selectedColumns == null || selectedColumns.Count == 0);

      drawingNumberColumn = string.Empty;
      var colTableDict = new Dictionary<DataColumn, KeyValuePair<PnPTable, PnPColumn>>();

      foreach (var pair in pnpDataView.DescribeResults())
      {
        var dvCol = pair.Value;
        var dvTab = pair.Key;

        var colNameWoTabName = StringUtils.GetUndecoratedColumnName(dvCol.Name);

        if (!includeAllColumns)
        {
          if (wantDefaultVisibleColumns)
          {
            switch (dvTab.Name)
            {
              case "PnPDataLinks":
                continue; // do not add this column, as we don't typically want DataLinks.ID
              case "PnPDrawings":
                if (!colNameWoTabName.Equals("PnID"))
                {
                  continue;
                }

                // Records the drawing number column both in the out parameter and in the static
                // name shared with AddDrawingNumberColumn.
                DwgNumberColumnName = drawingNumberColumn = dvCol.Name;
                break;
              default:
                if (IsAreaView)
                {
                  if (!Database.IsColumnUserVisibleInAreaView(dvTab.Name, dvCol.Name))
                  {
                    continue; // do no add this column
                  }
                }
                else
                {
                  if (!Database.IsColumnUserVisible(dvTab.Name, dvCol.Name))
                  {
                    continue; // do no add this column
                  }
                }

                break;
            }
          }
          else
          {
            if (!selectedColumns.Contains(dvCol.Name))
            {
              continue;
            }
          }
        }
        // Expression columns are always typed as string, whatever their declared type.
        var type = dvCol.ColumnType;
        var isExpression = dvCol.IsExpression;
        if (isExpression)
        {
          type = typeof(string);
        }
        // Columns from any table other than the primary one cannot be edited.
        var columnReadOnly = primaryTableName != dvTab.Name;
        var isDrawingTable = primaryTableName == "PnPDrawings";
        var isTagColumn = false;

        // Tag detection runs only in edit mode; in read-only mode no column is marked as a tag
        // column.
        if (!ReadOnlyMode)
        {
          isTagColumn = Database.IsTagColumn(dvCol);
        }
        var isAcqCol = Database.IsAcquisitionProperty(dvTab.Name, colNameWoTabName);
        var isExtensionCol = dvCol.IsExtensionColumn;
        // A column is read-only if any one of these holds: the view is read-only, the primary
        // table is PnPDrawings, the column is an expression, it belongs to another table, or the
        // database marks it read-only.
        var dtCol = new PelberaDataColumn(dvCol.Name, type, columnReadOnly, isTagColumn, isAcqCol, isExtensionCol,
          colNameWoTabName)
        {
          Caption = Database.GetLocalizedPropertyDisplayName(dvTab.Name, dvCol.Name, false),
          ReadOnly = ReadOnlyMode ||
            isDrawingTable ||
              isExpression ||
              columnReadOnly ||
              Database.IsColumnReadOnly(dvTab.Name, dvCol.Name)
        };

        // An otherwise editable tag column stays editable only while the tag editing status allows
        // changing the tag sequence.
        if (!dtCol.ReadOnly && isTagColumn)
        {
          if (Database.TagEditingStatus.EditingStatus != AcPlantCommon.Tag.TagEditingStatus.Status.CanModifyTagSequence)
          {
            dtCol.ReadOnly = true;
          }
        }

        // Picklists are attached only to editable columns, and only when at least one value
        // exists.
        if (!dtCol.ReadOnly)
        {
          var pickList = Database.GetPickListValues(dvTab.Name, colNameWoTabName);
          if (pickList != null && pickList.Count > 0)
          {
            dtCol.Picklist = pickList;
          }
        }
        dataTable.Columns.Add(dtCol);
        // Keeps each grid column's source table and column, so ResolveDuplicateCaptions can ask
        // for a qualified caption later.
        colTableDict.Add(dtCol, new KeyValuePair<PnPTable, PnPColumn>(dvTab, dvCol));
      }
      ResolveDuplicateCaptions(dataTable, colTableDict, Database);
    }

    /// <summary>
    /// Uses the string equality operator, so the comparison is case-sensitive and exact.
    /// </summary>
    private static bool IsColumnCaptionAlreadyUsed(PelberaDataTable table, string captionName)
    {
      foreach (PelberaDataColumn col in table.Columns)
      {
        if (col.Caption == captionName)
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Compares every caption with all later ones. When captions match, the later columns and then
    /// the earlier one get the caption requested with the true flag. With three columns captioned
    /// Size, pass i=0 renames columns 1 and 2, then column 0. Every column involved must have an
    /// entry in dict, or the indexer throws KeyNotFoundException.
    /// </summary>
    private static void ResolveDuplicateCaptions(PelberaDataTable dataTable,
      Dictionary<DataColumn, KeyValuePair<PnPTable, PnPColumn>> dict,
      PlantDatabase database)
    {
      for (var i = 0; i < dataTable.Columns.Count; i++)
      {
        var caption = dataTable.Columns[i].Caption;
        var duplicateCaption = false;
        for (var j = i + 1; j < dataTable.Columns.Count; j++)
        {
          if (caption != dataTable.Columns[j].Caption)
          {
            continue;
          }
          duplicateCaption = true;
          var columnPair = dict[dataTable.Columns[j]];
          var pnpTableToDuplicate = columnPair.Key;
          var pnpColumnToDuplicate = columnPair.Value;
          dataTable.Columns[j].Caption =
            database.GetLocalizedPropertyDisplayName(pnpTableToDuplicate.Name, pnpColumnToDuplicate.Name, true);
        }
        if (!duplicateCaption)
        {
          continue;
        }
        var columnPair2 = dict[dataTable.Columns[i]];
        var pnpTableToDuplicate2 = columnPair2.Key;
        var pnpColumnToDuplicate2 = columnPair2.Value;
        dataTable.Columns[i].Caption =
          database.GetLocalizedPropertyDisplayName(pnpTableToDuplicate2.Name, pnpColumnToDuplicate2.Name, true);
      }
    }

    /// <summary>
    /// A blank drawing number falls back to a temporary number formatted from the drawing name;
    /// otherwise the number is returned unchanged.
    /// </summary>
    public static string GetDrawingNumberForGrid(NPOTransferClass npoTransferClass)
    {
      string dwgNum = null;
      if (string.IsNullOrWhiteSpace(npoTransferClass.DrawingNumber))
      {
        dwgNum = FormatUtils.FormatTempDrawingNumber(npoTransferClass.DrawingName);
      }
      else
      {
        dwgNum = npoTransferClass.DrawingNumber;
      }
      return dwgNum;
    }

    public static string
      DrawingNumberDelimiter { get; set; }

    public static string SymbolDrawingNumberDelimiter { get; set; }

    /// <summary>
    /// If either value is null or empty, the other one is returned; otherwise the two are joined
    /// with the delimiter, or with "|" when none is given. Nothing is deduplicated: "A-1" plus
    /// "A-1" gives "A-1|A-1".
    /// </summary>
    private static string ConcatDrawingNumbers(object val1, object val2, string drawingNumberDelimiter)
    {
      var v1 = val1?.ToString();
      var v2 = val2?.ToString();
      if (string.IsNullOrEmpty(v1))
      {
        return v2; // Null or empty is okay, return null or empty value
      }

      if (string.IsNullOrEmpty(v2))
      {
        return v1; // set value is null or empty handled above
      }
      if (string.IsNullOrEmpty(drawingNumberDelimiter))
      {
        return $"{val1}|{val2}";
      }
      return $"{val1}{drawingNumberDelimiter}{val2}";
    }

    /// <summary>
    /// Returns the first PnPDrawings result column that is present in the grid and whose
    /// undecorated name is PnID. Null inputs, or no match, give null.
    /// </summary>
    private static string FindDrawingNumberColumnName(PnPDataView pnpDataView, PelberaDataTable dataTable)
    {
      if (pnpDataView == null || dataTable == null)
      {
        return null;
      }

      foreach (var pair in pnpDataView.DescribeResults())
      {
        if (pair.Key?.Name != "PnPDrawings")
        {
          continue;
        }

        var colName = pair.Value?.Name;
        if (string.IsNullOrEmpty(colName) || !dataTable.Columns.Contains(colName))
        {
          continue;
        }

        if (StringUtils.GetUndecoratedColumnName(colName).Equals("PnID"))
        {
          return colName;
        }
      }
      return null;
    }

    /// <summary>
    /// Adds newValue only if it is not already one of the delimited parts, using an ordinal match.
    /// Current "A-1|B-2" with "B-2" stays unchanged, and with "C-3" becomes "A-1|B-2|C-3". An empty
    /// new value returns the current text, which may be null.
    /// </summary>
    private static string AppendDrawingNumber(object currentValue, object newValue, string drawingNumberDelimiter)
    {
      var newText = newValue?.ToString();
      if (string.IsNullOrEmpty(newText))
      {
        return currentValue?.ToString();
      }

      var currentText = currentValue?.ToString();
      if (string.IsNullOrEmpty(currentText))
      {
        return newText;
      }

      var delimiter = !string.IsNullOrEmpty(drawingNumberDelimiter) ? drawingNumberDelimiter : "|";
      foreach (var existingDrawing in currentText.Split(new[] { delimiter }, StringSplitOptions.None))
      {
        if (string.Equals(existingDrawing, newText, StringComparison.Ordinal))
        {
          return currentText;
        }
      }

      return currentText + delimiter + newText;
    }
    #endregion
  }

}
