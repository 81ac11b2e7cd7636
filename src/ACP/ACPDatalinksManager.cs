/*
 * Creates, removes and looks up relationships between rows of a Plant project database, for use
 * either inside the CAD host or in a standalone executable. ACPDatalinksManager picks one
 * implementation once, at construction, from AllModuleSettings.IsInsideExe, and forwards every
 * call to it. In both implementations each PlantObjectId or long overload converts its row ids to
 * int and calls the int overload, which does the work. The CAD version finds the project part that
 * owns the database and uses that part's DataLinksManager. The EXE version works directly on the
 * database's relationship types. Both skip Relate when the two rows are already related, and
 * ACPRelationshipTypesChangedArgs carries relationship-type change data for events.
 */
using System;
using System.Collections.Generic;

using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;
using FenroNor.BelvoVia.ACP;

using log4net;

namespace FenroNor.AcPlant.ACP
{
  using Project = Autodesk.ProcessPower.ProjectManager.Project;
  /// <summary>
  /// Event data holding relationship types, a collaboration mode and a project part type; Mode is
  /// None unless a constructor or caller sets it.
  /// </summary>
  public class ACPRelationshipTypesChangedArgs : EventArgs
  {
    public enum CollaborationMode { Download, Checkout, Checkin, Update, None }

    /// <summary>
    /// Leaves RelationshipTypes and PartType at their defaults and Mode at None, so values can be
    /// assigned through the properties afterwards.
    /// </summary>
    public ACPRelationshipTypesChangedArgs()
    {
    }

    public ACPRelationshipTypesChangedArgs(ACPRelationshipTypes acpRelationshipTypes, CollaborationMode mode, AcPlantCommon.ProjectPartType partType)
    {
      RelationshipTypes = acpRelationshipTypes;
      Mode = mode;
      PartType = partType;
    }

    public ACPRelationshipTypes RelationshipTypes { get; set; }
    public CollaborationMode Mode { get; set; } = CollaborationMode.None;
    public AcPlantCommon.ProjectPartType PartType { get; set; }

    /// <summary>
    /// Adds the three values in angle brackets after the base text (the type name), e.g.
    /// "&lt;types&gt;, &lt;Checkin&gt;, &lt;part&gt;".
    /// </summary>
    public override string ToString()
    {
      return $"{base.ToString()}, <{RelationshipTypes}>, <{Mode}>, <{PartType}>";
    }
  }

  /// <summary>
  /// Facade that keeps one implementation for its whole lifetime and passes every call through
  /// unchanged.
  /// </summary>
  public class ACPDatalinksManager
  {
    /// <summary>
    /// Assigned only in the constructor; if creating the implementation throws, the error is logged
    /// rather than rethrown and this field stays null.
    /// </summary>
    private readonly IACPDatalinksManager _iACPDatalinksManager;

    /// <summary>
    /// Fetches the logger from LogHelper on every access instead of storing it.
    /// </summary>
    private static ILog Log => PlantToolLogger.LogHelper.Log();

    public ACPDatalinksManager(PnPDatabase pnpDatabase, string fileName)
    {
      try
      {
        if (PlantToolsAllModule.AllModuleSettings.IsInsideExe)
        {
          _iACPDatalinksManager = new ACPDatalinksManagerEXE(pnpDatabase, fileName);
        }
        else
        {
          _iACPDatalinksManager = new ACPDatalinksManagerCAD(pnpDatabase, fileName);
        }
      }
      catch (Exception ex)
      {
        Log.Error(ex.Message, ex);
      }
    }

    /// <summary>
    /// This overload and the ones below add no logic and pass their arguments straight to the
    /// chosen implementation.
    /// </summary>
    public void Relate(string relationshipType, string role1, AcPlantCommon.PlantObjectId objId1, string role2, AcPlantCommon.PlantObjectId objId2)
    {
      _iACPDatalinksManager.Relate(relationshipType, role1, objId1, role2, objId2);
    }
    public void Relate(string relationshipType, string role1, long rowId1, string role2, long rowid2)
    {
      _iACPDatalinksManager.Relate(relationshipType, role1, rowId1, role2, rowid2);
    }
    public void Relate(string relationshipType, string role1, int rowId1, string role2, int rowid2)
    {
      _iACPDatalinksManager.Relate(relationshipType, role1, rowId1, role2, rowid2);
    }
    public void Unrelate(string relationshipType, string role1, AcPlantCommon.PlantObjectId objId1, string role2, AcPlantCommon.PlantObjectId objId2)
    {
      _iACPDatalinksManager.Unrelate(relationshipType, role1, objId1, role2, objId2);
    }
    public void Unrelate(string relationshipType, string role1, long rowId1, string role2, long rowid2)
    {
      _iACPDatalinksManager.Unrelate(relationshipType, role1, rowId1, role2, rowid2);
    }
    public void Unrelate(string relationshipType, string role1, int rowId1, string role2, int rowid2)
    {
      _iACPDatalinksManager.Unrelate(relationshipType, role1, rowId1, role2, rowid2);
    }
    /// <summary>
    /// With the EXE implementation the result is null when no relationship of the given type
    /// touches the row, so callers should check for null.
    /// </summary>
    public PnPRowIdArray GetRelatedRowIds(string relationshipType, string role1, AcPlantCommon.PlantObjectId objId, string role2)
    {
      return _iACPDatalinksManager.GetRelatedRowIds(relationshipType, role1, objId, role2);
    }
    public PnPRowIdArray GetRelatedRowIds(string relationshipType, string role1, long objId1, string role2)
    {
      return _iACPDatalinksManager.GetRelatedRowIds(relationshipType, role1, objId1, role2);
    }

    public PnPRowIdArray GetRelatedRowIds(string relationshipType, string role1, int rowid, string role2)
    {
      return _iACPDatalinksManager.GetRelatedRowIds(relationshipType, role1, rowid, role2);
    }
  }


  /// <summary>
  /// Uses the DataLinksManager of the project part that owns the given database, found on first use
  /// rather than in the constructor.
  /// </summary>
  public class ACPDatalinksManagerCAD : IACPDatalinksManager
  {
    private static ILog Log => PlantToolLogger.LogHelper.Log();
    private readonly string _fileName;
    private readonly PnPDatabase _pnpDatabase;
    /// <summary>
    /// Filled from Project the first time that property returns a part, then reused.
    /// </summary>
    private DataLinksManager _dataLinksManager;
    /// <summary>
    /// Filled by the Project getter once a matching part is found; a null result is not stored, so
    /// the search runs again on the next access.
    /// </summary>
    private Project _project;

    public ACPDatalinksManagerCAD(PnPDatabase pnpDatabase, string fileName)
    {
      _pnpDatabase = pnpDatabase;

      _fileName = fileName;
    }

    /// <summary>
    /// Searches the parts of the current project in order and takes the first match. A part matches
    /// if its DataLinksManager returns this database, or if the database Name ends with the part's
    /// data cache path, ignoring case. If no part matches, the file name suffix picks a part by
    /// fixed name. Returns null when there is no current project or nothing matches.
    /// </summary>
    public Project Project
    {
      get
      {
        if (_project == null)
        {
          var plantProject = PlantApplication.CurrentProject;
          if (plantProject != null)
          {
            foreach (Project projectPart in plantProject.ProjectParts)
            {
              if (projectPart.DataLinksManager.GetPnPDatabase() == _pnpDatabase)
              {
                _project = projectPart;
                break;
              }

              if (_pnpDatabase.Name.EndsWith(projectPart.DataCacheFileRelativePath, StringComparison.InvariantCultureIgnoreCase))
              {
                _project = projectPart;
                break;
              }
            }

            // Couldn't find via datacache
            // Check via filename
            if (_project == null && !string.IsNullOrEmpty(_fileName))
            {
              // For example "Area1Piping.dwg" becomes "Area1Piping", which ends with "Piping" and
              // selects ProjectParts["Piping"].
              var fileName = System.IO.Path.GetFileNameWithoutExtension(_fileName);

              // A name ending in "ProcessPower" selects the part named "PnId", not one named after
              // the suffix.
              if (fileName.EndsWith("ProcessPower", StringComparison.InvariantCultureIgnoreCase))
              {
                _project = plantProject.ProjectParts["PnId"];
              }
              else if (fileName.EndsWith("Misc", StringComparison.InvariantCultureIgnoreCase))
              {
                _project = plantProject.ProjectParts["Misc"];
              }
              else if (fileName.EndsWith("Piping", StringComparison.InvariantCultureIgnoreCase))
              {
                _project = plantProject.ProjectParts["Piping"];
              }
              else if (fileName.EndsWith("Ortho", StringComparison.InvariantCultureIgnoreCase))
              {
                _project = plantProject.ProjectParts["Ortho"];
              }
              else if (fileName.EndsWith("Iso", StringComparison.InvariantCultureIgnoreCase))
              {
                _project = plantProject.ProjectParts["Iso"];
              }
            }
          }
        }

        return _project;
      }
    }
    /// <summary>
    /// Stays null while Project cannot be resolved, so the Relate, Unrelate and lookup methods
    /// below depend on that lookup succeeding.
    /// </summary>
    public DataLinksManager DataLinksManager
    {
      get
      {
        if (_dataLinksManager == null
          && Project != null)
        {
          _dataLinksManager = Project.DataLinksManager;
        }

        return _dataLinksManager;
      }
    }

    public void Relate(string relationshipType, string role1, AcPlantCommon.PlantObjectId objId1, string role2, AcPlantCommon.PlantObjectId objId2)
    {
      int rowid1 = Convert.ToInt32(objId1.RowId);
      int rowid2 = Convert.ToInt32(objId2.RowId);

      Relate(relationshipType, role1, rowid1, role2, rowid2);
    }
    public void Relate(string relationshipType, string role1, long rowId1, string role2, long rowId2)
    {
      // Convert.ToInt32 throws OverflowException for a long outside the int range, such as
      // 3000000000, before any database work happens.
      Relate(relationshipType, role1, Convert.ToInt32(rowId1), role2, Convert.ToInt32(rowId2));
    }
    /// <summary>
    /// Reads the rows already related to rowId1 and calls Relate only if rowId2 is not among them,
    /// so relating the same pair twice leaves a single link. Errors are logged and then rethrown to
    /// the caller.
    /// </summary>
    public void Relate(string relationshipType, string role1, int rowId1, string role2, int rowId2)
    {
      try
      {
        bool performRelate = true;

        var relatedRowIds = DataLinksManager.GetRelatedRowIds(relationshipType, role1, rowId1, role2);
        if (relatedRowIds != null && relatedRowIds.Contains(rowId2))
        {
          performRelate = false;
        }

        if (performRelate)
        {
          DataLinksManager.Relate(relationshipType, role1, rowId1, role2, rowId2);
        }
      }
      catch (Exception ex)
      {
        Log.Error(ex.Message, ex);
        throw;
      }
    }
    public void Unrelate(string relationshipType, string role1, AcPlantCommon.PlantObjectId objId1, string role2, AcPlantCommon.PlantObjectId objId2)
    {
      int rowId1 = Convert.ToInt32(objId1.RowId);
      int rowId2 = Convert.ToInt32(objId2.RowId);

      Unrelate(relationshipType, role1, rowId1, role2, rowId2);
    }
    public void Unrelate(string relationshipType, string role1, long rowId1, string role2, long rowid2)
    {
      Unrelate(relationshipType, role1, Convert.ToInt32(rowId1), role2, Convert.ToInt32(rowid2));
    }

    /// <summary>
    /// Calls DataLinksManager.Unrelate directly without first checking that the pair is related;
    /// errors are logged and rethrown.
    /// </summary>
    public void Unrelate(string relationshipType, string role1, int rowId1, string role2, int rowid2)
    {
      try
      {
        DataLinksManager.Unrelate(relationshipType, role1, rowId1, role2, rowid2);
      }
      catch (Exception ex)
      {
        Log.Error(ex.Message, ex);
        throw;
      }
    }
    public PnPRowIdArray GetRelatedRowIds(string relationshipType, string role1, AcPlantCommon.PlantObjectId objId, string role2)
    {
      var rowid = Convert.ToInt32(objId.RowId);
      return GetRelatedRowIds(relationshipType, role1, rowid, role2);
    }
    public PnPRowIdArray GetRelatedRowIds(string relationshipType, string role1, long rowid, string role2)
    {
      return GetRelatedRowIds(relationshipType, role1, Convert.ToInt32(rowid), role2);
    }
    /// <summary>
    /// Unlike Relate and Unrelate, this has no logging wrapper, so errors reach the caller without
    /// being logged.
    /// </summary>
    public PnPRowIdArray GetRelatedRowIds(string relationshipType, string role1, int rowid, string role2)
    {
      return DataLinksManager.GetRelatedRowIds(relationshipType, role1, rowid, role2);
    }
  }

  /// <summary>
  /// Does without a project or DataLinksManager and edits the relationship types stored in the
  /// PnPDatabase directly.
  /// </summary>
  public class ACPDatalinksManagerEXE : IACPDatalinksManager
  {
    private static ILog Log => PlantToolLogger.LogHelper.Log();
    private readonly string _fileName;
    private readonly PnPDatabase _pnpDatabase;

    public ACPDatalinksManagerEXE(PnPDatabase pnpDatabase, string fileName)
    {
      _pnpDatabase = pnpDatabase;

      _fileName = fileName;
    }

    public void Relate(string relationshipType, string role1, AcPlantCommon.PlantObjectId objId1, string role2, AcPlantCommon.PlantObjectId objId2)
    {
      var rowId1 = Convert.ToInt32(objId1.RowId);
      var rowId2 = Convert.ToInt32(objId2.RowId);

      Relate(relationshipType, role1, rowId1, role2, rowId2);
    }

    public void Relate(string relationshipType, string role1, long rowId1, string role2, long rowId2)
    {
      Relate(relationshipType, role1, Convert.ToInt32(rowId1), role2, Convert.ToInt32(rowId2));
    }

    /// <summary>
    /// Uses this class's GetRelatedRowIds for the duplicate check, so a null result (no
    /// relationship of that type yet) counts as not related. If the database has no relationship
    /// type with this name, the method returns without doing anything and without an error.
    /// </summary>
    public void Relate(string relationshipType, string role1, int rowId1, string role2, int rowId2)
    {
      bool performRelate = true;

      var relatedRowIds = GetRelatedRowIds(relationshipType, role1, rowId1, role2);
      if (relatedRowIds != null && relatedRowIds.Contains(rowId2))
      {
        performRelate = false;
      }
      if (performRelate)
      {
        var dataLinksRelationshipTypes = _pnpDatabase.RelationshipTypes;

        if (dataLinksRelationshipTypes.Contains(relationshipType))
        {
          var pnpDataLinkRelationshipType = dataLinksRelationshipTypes[relationshipType];

          // Each role is paired with its row id, so the new relationship records rowId1 in role1
          // and rowId2 in role2.
          KeyValuePair<string, int>[] keyValuePairs = { new KeyValuePair<string, int>(role1, rowId1), new KeyValuePair<string, int>(role2, rowId2) };
          var relation = pnpDataLinkRelationshipType.CreateRelationship(keyValuePairs);
          pnpDataLinkRelationshipType.Relationships.Add(relation);
        }
      }
    }
    public void Unrelate(string relationshipType, string role1, AcPlantCommon.PlantObjectId objId1, string role2, AcPlantCommon.PlantObjectId objId2)
    {
      int rowId1 = Convert.ToInt32(objId1.RowId);
      int rowId2 = Convert.ToInt32(objId2.RowId);

      Unrelate(relationshipType, role1, rowId1, role2, rowId2);
    }

    public void Unrelate(string relationshipType, string role1, long rowId1, string role2, long rowid2)
    {
      Unrelate(relationshipType, role1, Convert.ToInt32(rowId1), role2, Convert.ToInt32(rowid2));
    }

    /// <summary>
    /// Does nothing unless rowid2 currently appears among the rows related to rowId1. Otherwise it
    /// fetches every relationship of the type where role1 holds rowId1 and deletes each one whose
    /// role2 value equals rowid2, so duplicate links between the pair are all removed.
    /// </summary>
    public void Unrelate(string relationshipType, string role1, int rowId1, string role2, int rowid2)
    {
      var relatedRowIds = GetRelatedRowIds(relationshipType, role1, rowId1, role2);
      if (relatedRowIds != null && relatedRowIds.Contains(rowid2))
      {
        var dataLinksRelationshipTypes = _pnpDatabase.RelationshipTypes;

        if (dataLinksRelationshipTypes.Contains(relationshipType))
        {
          var pnpDataLinkRelationshipType = dataLinksRelationshipTypes[relationshipType];
          var keyValue = new KeyValuePair<string, int>(role1, rowId1);
          var relations = pnpDataLinkRelationshipType.GetRelationships(keyValue);
          foreach (PnPRelationship relation in relations)
          {
            if (relation[role2] == rowid2)
            {
              relation.Delete();
            }
          }
        }
      }
    }

    public PnPRowIdArray GetRelatedRowIds(string relationshipType, string role1, AcPlantCommon.PlantObjectId objId, string role2)
    {
      int rowId = Convert.ToInt32(objId.RowId);
      return GetRelatedRowIds(relationshipType, role1, rowId, role2);
    }

    public PnPRowIdArray GetRelatedRowIds(string relationshipType, string role1, long rowid, string role2)
    {
      return GetRelatedRowIds(relationshipType, role1, Convert.ToInt32(rowid), role2);
    }

    /// <summary>
    /// Starts from all relationships that touch the row. For each one whose type name matches, it
    /// asks that type for the rows reached from rowid through role1 to role2 and adds them to the
    /// result without repeats. The same type can come up once for each of its relationships on the
    /// row, which is why repeats are filtered. For example, two relationships of type "X" on row 5
    /// each give [7, 9], and the result is [7, 9]. The result is null if no type matches or every
    /// lookup returns null.
    /// </summary>
    public PnPRowIdArray GetRelatedRowIds(string relationshipType, string role1, int rowid, string role2)
    {
      PnPRowIdArray result = null;
      var relations = _pnpDatabase.SelectRowRelationships(rowid);
      foreach (PnPRelationship pnpDataLinkRelationship in relations)
      {
        var pnpDataLinkRelationshipType = pnpDataLinkRelationship.RelationshipType;
        // The name test is an exact, case-sensitive match, unlike the case-insensitive path checks
        // in the CAD version.
        if (pnpDataLinkRelationshipType.Name.Equals(relationshipType))
        {
          var pnPRowIdArray = new PnPRowIdArray();
          pnPRowIdArray.AddLast(rowid);
          var array = pnpDataLinkRelationshipType.FindRelatedRows(role1, pnPRowIdArray, role2);
          if (array != null)
          {
            if (result == null)
            {
              result = new PnPRowIdArray();
            }
            foreach (var t in array)
            {
              if (!result.Contains(t))
              {
                result.AddLast(t);
              }
            }
          }
        }
      }
      return result;
    }
  }
}
