using System;
using System.Collections.Specialized;

using FenroNor.AcPlant;
using FenroNor.AcPlantCommon;
using FenroNor.PlantToolLogger;

using log4net;

using PnPDataObjects = Autodesk.ProcessPower.DataObjects;
using DataLinks = Autodesk.ProcessPower.DataLinks;
using DataLinksManager = Autodesk.ProcessPower.DataLinks.DataLinksManager;
using AClass = Autodesk.AutoCAD.DatabaseServices;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using System.Collections.Generic;
using System.Linq;

namespace FenroNor.AcPlant.Extensions
{
  /// <summary>
  /// This class contains helper functionalities around PnPs DataLinksManager
  /// </summary>
  public static class DataLinksManagerExtension
  {
    /// <summary>
    /// Most helpers below swallow exceptions and return a sentinel instead: null, -1,
    /// PlantObjectId.Null or ObjectId.Null.
    /// </summary>
    private static ILog Log
    {
      get { return LogHelper.Log(); }
    }

    /// <summary>
    /// Try to get the class name of an object
    /// </summary>
    /// <param name="dlm">A DataLinksManager object.</param>
    /// <param name="rowId">The PnP RowID of the object.</param>
    /// <returns>The class name of the object, otherwise null.</returns>
    public static string TryGetObjectClassname(this DataLinksManager dlm, int rowId)
    {
      // Any failure, for example an unknown row id, gives null instead of an exception.
      try
      {
        return dlm.GetObjectClassname(rowId);
      }
      catch (Exception) { }

      return null;
    }

    /// <summary>
    /// Try to get the class name of an object
    /// </summary>
    /// <param name="dlm">A DataLinksManager object.</param>
    /// <param name="objId">The AC ObjectId of the object.</param>
    /// <returns>The class name of the object, otherwise null.</returns>
    public static string TryGetObjectClassname(this DataLinksManager dlm, AClass.ObjectId objId)
    {
      try
      {
        return dlm.GetObjectClassname(objId);
      }
      catch (Exception) { }

      return null;
    }

    /// <summary>
    /// This method allow to read a single PnP Property
    /// and output the PnPRow table where the value has been found.
    /// </summary>
    public static string GetObjectProperty(this DataLinksManager dlm, AClass.ObjectId objId, string propName,
      out PnPDataObjects.PnPRow pnpRow)
    {
      // Assigned first so the out parameter is set even when FindAcPpRowId throws.
      pnpRow = null;
      var rowId = dlm.FindAcPpRowId(objId);
      return dlm.GetObjectProperty(rowId, propName, out pnpRow);
    }

    /// <summary>
    /// This method allow to read a single PnP Property
    /// and output the PnPRow table where the value has been found.
    /// </summary>
    public static string GetObjectProperty(this DataLinksManager dlm, int rowId, string propName,
      out PnPDataObjects.PnPRow pnpRow)
    {
      // Only the requested property column is fetched for the row.
      var propArray = new StringCollection { propName };
      var pnpDatabase = dlm.GetPnPDatabase();
      pnpRow = pnpDatabase.GetRow(rowId, propArray);
      return dlm.GetObjectProperty(pnpRow, propName);
    }

    /// <summary>
    /// This method allow to read a multiple PnP Property
    /// and output the list of values read.
    /// </summary>
    public static List<string> GetObjectProperties(this DataLinksManager dlm, int rowId, params string[] propNames)
    {
      // The full row is read once, then each name is looked up in it.
      var row = dlm.GetPnPDatabase().GetRow(rowId);
      return dlm.GetObjectProperties(row, propNames);
    }

    /// <summary>
    /// This method allow to read a single PnP Property
    /// and output the PnPRow table where the value has been found.
    /// </summary>
    public static string GetObjectProperty(this DataLinksManager dlm, long rowId, string propName,
      out PnPDataObjects.PnPRow pnpRow)
    {
      // The long is cast unchecked, so ids above int.MaxValue wrap: 2147483648 becomes
      // -2147483648.
      return dlm.GetObjectProperty((int)rowId, propName, out pnpRow);
    }

    /// <summary>
    /// This method allow to read a multiple PnP Property
    /// and output the list of values read.
    /// </summary>
    public static List<string> GetObjectProperties(this DataLinksManager dlm, long rowId, params string[] propNames)
    {
      return dlm.GetObjectProperties((int)rowId, propNames);
    }

    /// <summary>
    /// This method allow to read a single PnP Property
    /// and output the PnPRow table where the value has been found.
    /// </summary>
    public static string GetObjectProperty(this DataLinksManager dlm, PlantObjectId plantObjectId, string propName,
      out PnPDataObjects.PnPRow pnpRow)
    {
      return dlm.GetObjectProperty(plantObjectId.RowId, propName, out pnpRow);
    }

    /// <summary>
    /// This method allow to read a multiple PnP Property
    /// and output the list of values read.
    /// </summary>
    public static List<string> GetObjectProperties(this DataLinksManager dlm, PlantObjectId plantObjectId, params string[] propNames)
    {
      return dlm.GetObjectProperties(plantObjectId.RowId, propNames);
    }


    /// <summary>
    /// This method allow to read a single PnP Property
    /// </summary>
    public static string GetObjectProperty(this DataLinksManager dlm, PnPDataObjects.PnPRow row, string propName)
    {
      // Null is returned for a null row, an empty name, a null value or any exception from the
      // indexer, such as a missing column.
      if (row == null)
        return null;

      if (string.IsNullOrEmpty(propName))
        return null;

      try
      {
        var value = row[propName];
        if (value != null)
          return value.ToString();
      }
      catch (Exception) { }

      return null;
    }

    /// <summary>
    /// This method allow to read a multiple PnP Property and retrun them in an array
    /// </summary>
    public static List<string> GetObjectProperties(this DataLinksManager dlm, PnPDataObjects.PnPRow row, params string[] propNames)
    {
      // One entry per requested name in the same order, with null where a value could not be read,
      // so the indexes match propNames.
      var list = new List<string>();
      foreach (var propName in propNames)
        list.Add(dlm.GetObjectProperty(row, propName));

      return list;
    }

    /// <summary>
    /// This method allow to read the Size prperties and convert the df or in metrics value
    /// </summary>
    public static double? GetSizeProperty(this DataLinksManager dlm, int rowId)
    {
      PnPDataObjects.PnPRow row;

      // Read in the pnp property
      var pnpString = dlm.GetObjectProperty(rowId, "Size", out row);
      
      // Try parse the value
      if (string.IsNullOrWhiteSpace(pnpString))
        return null;

      return pnpString.TryGetMmOrInchValue();
    }

    /// <summary>
    /// This method allow to read the Size prperties and convert the df or in metrics value
    /// </summary>
    public static double? GetSize2Property(this DataLinksManager dlm, int rowId)
    {
      PnPDataObjects.PnPRow row;
      var pnpString = dlm.GetObjectProperty(rowId, "Size2", out row);
      return pnpString.TryGetMmOrInchValue();
    }

    /// <summary>
    /// This method allow to set the value to a single PnP Property,
    /// </summary>
    public static void SetObjectProperty(this DataLinksManager dlm, AClass.ObjectId objId, string propertyName, string value)
    {
      try
      {
        var prop = new StringCollection();
        var val = new StringCollection();
        prop.Add(propertyName);
        val.Add(value);
        dlm.SetProperties(objId, prop, val);
      }
      catch (Exception ex)
      {
        // This overload logs and rethrows; the row-id overloads let exceptions pass through
        // without logging.
        Log.Error(ex.Message, ex);
        throw;
      }
    }

    /// <summary>
    /// This method allow to set the value to a single PnP Property,
    /// </summary>
    public static void SetObjectProperty(this DataLinksManager dlm, int rowId, string propName, string value)
    {
      var prop = new StringCollection();
      var val = new StringCollection();
      prop.Add(propName);
      val.Add(value);
      dlm.SetProperties(rowId, prop, val);
    }

    /// <summary>
    /// This method allow to set the value to a single PnP Property,
    /// </summary>
    public static void SetObjectProperty(this DataLinksManager dlm, long rowId, string propName, string value)
    {
      dlm.SetObjectProperty((int)rowId, propName, value);
    }

    /// <summary>
    /// This method allow to set the value to a single PnP Property,
    /// </summary>
    public static void SetObjectProperty(this DataLinksManager dlm, PlantObjectId plantObjectId, string propName, string value)
    {
      dlm.SetObjectProperty(plantObjectId.RowId, propName, value);
    }

    /// <summary>
    /// Convert a PnPObjectId to RowId
    /// </summary>
    public static int PpObjectIdToRowId(this DataLinksManager dlm, DataLinks.PpObjectId ppObjectId)
    {
      try
      {
        // A null id or a failed lookup gives -1.
        if (!ppObjectId.IsNull)
        {
          return dlm.FindAcPpRowId(ppObjectId);
        }
      }
      catch (Exception) { }

      return -1;
    }

    /// <summary>
    /// Convert a PnPObjectId to a PlantObjectId
    /// </summary>
    public static PlantObjectId PpObjectIdToPlantObjectId(this DataLinksManager dlm, DataLinks.PpObjectId ppObjectId)
    {
      try
      {
        if (!ppObjectId.IsNull)
        {
          var rowId = dlm.PpObjectIdToRowId(ppObjectId);
          // -1 is the failure value from PpObjectIdToRowId.
          if (rowId > -1)
          {
            return dlm.RowIdToPlantObjectId(rowId);
          }
        }
      }
      catch (Exception) { }

      return PlantObjectId.Null;
    }

    /// <summary>
    /// Convert a PlantObject to PnObjectId
    /// </summary>
    public static DataLinks.PpObjectId RowIdToPpObjectId(this DataLinksManager dlm, int rowId)
    {
      try
      {
        // When a row has several drawing objects, only the first is used.
        var ids = dlm.FindAcPpObjectIds(rowId);
        if (ids != null && ids.Count > 0)
        {
          return ids.First.Value;
        }
      }
      catch (Exception) { }

      return DataLinks.PpObjectId.Null;
    }

    /// <summary>
    /// Convert a PlantObject to PnPObjectId
    /// </summary>
    public static DataLinks.PpObjectId RowIdToPpObjectId(this DataLinksManager dlm, long rowId)
    {
      try
      {
        return dlm.RowIdToPpObjectId((int)rowId);
      }
      catch (Exception) { }

      return DataLinks.PpObjectId.Null;
    }

    /// <summary>
    /// Convert a PlantObjectId to PnPObjectId
    /// </summary>
    public static DataLinks.PpObjectId PlantObjectIdToPpObjectId(this DataLinksManager dlm, PlantObjectId plantObjectId)
    {
      try
      {
        return dlm.RowIdToPpObjectId(plantObjectId.RowId);
      }
      catch (Exception) { }

      return DataLinks.PpObjectId.Null;
    }

    /// <summary>
    /// Convert a RowId to ObjectId
    /// </summary>
    public static AClass.ObjectId RowIdToObjectId(this DataLinksManager dlm, int rowId)
    {
      try
      {
        var ppId = dlm.RowIdToPpObjectId(rowId);
        if (!ppId.IsNull)
        {
          return dlm.MakeAcDbObjectId(ppId);
        }
      }
      catch (Exception) { }

      return AClass.ObjectId.Null;
    }

    /// <summary>
    /// Convert a RowId to ObjectId
    /// </summary>
    public static AClass.ObjectId RowIdToObjectId(this DataLinksManager dlm, long rowId)
    {
      try
      {
        return dlm.RowIdToObjectId((int)rowId);
      }
      catch (Exception) { }

      return AClass.ObjectId.Null;
    }

    /// <summary>
    /// Convert a PlantObjectId to ObjectId
    /// </summary>
    public static AClass.ObjectId PlantObjectIdToObjectId(this DataLinksManager dlm, PlantObjectId plantObjectId)
    {
      try
      {
        return dlm.RowIdToObjectId(plantObjectId.RowId);
      }
      catch (Exception) { }

      return AClass.ObjectId.Null;
    }

    /// <summary>
    /// Convert a ObjectId to RowId
    /// </summary>
    public static int ObjectIdToRowId(this DataLinksManager dlm, AClass.ObjectId objId)
    {
      try
      {
        return dlm.FindAcPpRowId(objId);
      }
      catch (Exception) { }

      return -1;
    }

    /// <summary>
    /// Check if a RowId is a specific type of object
    /// </summary>
    public static bool IsObjectOfType(this DataLinksManager dlm, PlantObjectId plantObjectId, string className)
    {
      string objClassName;
      return dlm.IsObjectOfType((int)plantObjectId.RowId, className, out objClassName);
    }

    /// <summary>
    /// Check if a RowId is a specific type of object
    /// </summary>
    public static bool IsObjectOfType(this DataLinksManager dlm, PlantObjectId plantObjectId, string className,
      out string objClassName)
    {
      return dlm.IsObjectOfType((int)plantObjectId.RowId, className, out objClassName);
    }

    /// <summary>
    /// Check if a RowId is a specific type of object
    /// </summary>
    public static bool IsObjectOfType(this DataLinksManager dlm, long rowId, string className)
    {
      string objClassName;
      return dlm.IsObjectOfType((int)rowId, className, out objClassName);
    }

    /// <summary>
    /// Check if a RowId is a specific type of object
    /// </summary>
    public static bool IsObjectOfType(this DataLinksManager dlm, long rowId, string className, out string objClassName)
    {
      return dlm.IsObjectOfType((int)rowId, className, out objClassName);
    }

    /// <summary>
    /// Check if a RowId is a specific type of object.
    /// </summary>
    public static bool IsObjectOfType(this DataLinksManager dlm, int rowId, string className)
    {
      string objClassName;
      return dlm.IsObjectOfType(rowId, className, out objClassName);
    }

    /// <summary>
    /// Check if a RowId is a specific type of object.
    /// </summary>
    public static bool IsObjectOfType(this DataLinksManager dlm, int rowId, string className, out string objClassName)
    {
      // objClassName stays null when the class name cannot be read or there is no PnP database.
      objClassName = null;

      var pnpDb = dlm.GetPnPDatabase();
      if (pnpDb != null)
      {
        objClassName = dlm.TryGetObjectClassname(rowId);

        if (string.IsNullOrEmpty(objClassName))
          return false;

        // The class must also exist as a table; a class name with no table gives false.
        if (pnpDb.Tables.Contains(objClassName)
          && pnpDb.Tables[objClassName].IsKindOf(className))
          return true;
      }

      return false;
    }

    /// <summary>
    /// Check if an ObjectId is a specific type of object
    /// </summary>
    public static bool IsObjectOfType(this DataLinksManager dlm, AClass.ObjectId objId, string className)
    {
      var pnpDb = dlm.GetPnPDatabase();
      if (pnpDb != null)
      {
        var objClassName = dlm.TryGetObjectClassname(objId);

        if (string.IsNullOrEmpty(objClassName))
          return false;

        if (pnpDb.Tables.Contains(objClassName)
          && pnpDb.Tables[objClassName].IsKindOf(className))
          return true;
      }

      return false;
    }

    /// <summary>
    /// Get the Type from a given ObjectId.
    /// </summary>
    public static string TypeOfObject(this DataLinksManager dlm, AClass.ObjectId objId)
    {
      var pnpDb = dlm.GetPnPDatabase();
      string objClassName = null;

      if (pnpDb != null)
      {
        // This class name is kept only as a fallback; it is replaced by the row's ClassName
        // whenever the row can be read.
        objClassName = dlm.TryGetObjectClassname(objId);

        var rowId = dlm.ObjectIdToRowId(objId);
        if (rowId > -1)
        {
          var row = pnpDb.GetRow(rowId);
          if (row != null)
          {
            objClassName = row.ClassName;
          }
        }
      }

      return objClassName;
    }

    /// <summary>
    /// Check if a CLassName is derived from a base class name
    /// </summary>
    public static bool IsClassDerivedFromBase(this DataLinksManager dlm, string baseClassName, string derivedClassName)
    {
      var pnpDb = dlm.GetPnPDatabase();
      if (pnpDb != null)
      {
        // Both names must be non-empty and exist as tables before IsKindOf is asked.
        if (!string.IsNullOrEmpty(baseClassName)
          && !string.IsNullOrEmpty(derivedClassName)
          && pnpDb.Tables.Contains(baseClassName)
          && pnpDb.Tables.Contains(derivedClassName)
          && pnpDb.Tables[derivedClassName].IsKindOf(baseClassName))
          return true;
      }

      return false;
    }

    /// <summary>
    /// Check if an object RowId contains a certain property, eg PNID_Description
    /// </summary>
    public static bool HasProperty(this DataLinksManager dlm, int rowId, string propertyName)
    {
      var objClassName = dlm.TryGetObjectClassname(rowId);
      if (string.IsNullOrEmpty(objClassName))
        return false;

      var pnpDb = dlm.GetPnPDatabase();
      // Checks the columns of the class table, not whether the row holds a value.
      if (pnpDb != null
        && pnpDb.Tables.Contains(objClassName)
        && pnpDb.Tables[objClassName].AllColumns.Contains(propertyName))
        return true;

      return false;
    }

    /// <summary>
    /// Find all OPCs related to opcRowId.
    /// </summary>
    public static List<int> GetRelatedOPCs(this DataLinksManager dlm, int opcRowId)
    {
      // A connection may be stored with the OPC on either side, so both directions are queried.
      // The search goes two hops out.
      var list = new List<int>();

      // Retrieve the list of connected OPCs
      var connectors = dlm.GetRelatedRowIds("ConnectorsRelationship", "Connector1", opcRowId, "Connector2");
      list.AddRange(connectors.ToList());

      connectors = dlm.GetRelatedRowIds("ConnectorsRelationship", "Connector2", opcRowId, "Connector1");
      list.AddRange(connectors);

      var list2 = new List<int>(list);

      foreach (var connectedOpc in list)
      {
        // Retrieve the list of connected OPCs
        connectors = dlm.GetRelatedRowIds("ConnectorsRelationship", "Connector1", connectedOpc, "Connector2");
        list2.AddRange(connectors.ToList<int>());

        connectors = dlm.GetRelatedRowIds("ConnectorsRelationship", "Connector2", connectedOpc, "Connector1");
        list2.AddRange(connectors.ToList<int>());
      }
      
      // Duplicates are removed. The start OPC usually comes back through its neighbours: if A
      // connects to B, the first hop gives [B], the second gives [A], and the result is {B, A}.
      // The order is not guaranteed.
      return new HashSet<int>(list2).ToList<int>();
    }

    /// <summary>
    /// Find the list of OPCs that is pair with the given one.
    /// </summary>
    public static int GetPairOPC(this DataLinksManager dlm, int opcRowId)
    {
      // When nothing is found, the row is reloaded in the persistent cache once and the search
      // retried. The reload may return a different row id, which is then used.
      var connectors = dlm.GetPairOPCInternal(opcRowId);
      if (connectors.Count == 0)
      {
        opcRowId = dlm.ReloadRowInPersistentCache(opcRowId);
        connectors = dlm.GetPairOPCInternal(opcRowId);
      }
      
      if (connectors.Count > 0)
        return connectors.First.Value;
      else
        return -1;
    }

    public static int GetConnectedLine(this DataLinksManager dlm, int opcRowId)
    {
      // Same reload-and-retry pattern as GetPairOPC, here for the line linked to the OPC.
      var connector = dlm.GetRelatedRowIds("LineOffPageConnector", "OffPageConnector", opcRowId, "Line");
      if (connector.Count == 0)
      {
        opcRowId = dlm.ReloadRowInPersistentCache(opcRowId);
        connector = dlm.GetRelatedRowIds("LineOffPageConnector", "OffPageConnector", opcRowId, "Line");
      }

      if (connector.Count > 0)
        return connector.First.Value;
      else
        return -1;
    }

    /// <summary>
    /// Find the ID of the drawing for the given object
    /// </summary>
    /// <param name="dlm">A DataLinksManager object.</param>
    /// <param name="rowId">The ID of the row to check.</param>
    /// <returns>Identifier of the drawing.</returns>
    public static int GetObjectDrawing(this DataLinksManager dlm, int rowId)
    {
      // Retrieve the list of ObjId for the current row in input
      var ppIds = dlm.FindAcPpObjectIds(rowId);

      // Uses the drawing of the first object only; -1 when the row has no drawing objects.
      if (ppIds.Count > 0)
        return ppIds.First.Value.DwgId;
      else
        return -1;
    }

    /// <summary>
    /// Check if a drawing has been opened by an ACAD instance.
    /// </summary>
    /// <param name="dlm">A DataLinksManager object.</param>
    /// <param name="dwgId">A drawing identifier.</param>
    /// <returns>True if the drawing is opened, otherwise false.</returns>
    public static bool IsDrawingOpened(this DataLinksManager dlm, int dwgId)
    {
      try
      {
        // A non-null drawing means it is loaded. An exception counts as not opened.
        return dlm.GetDrawing(dwgId) != null;
      }
      catch (Exception)
      { }

      return false;
    }

    /// <summary>
    /// Check if a drawing has been opened by an ACAD instance.
    /// </summary>
    /// <param name="dlm">A DataLinksManager object.</param>
    /// <param name="dwgId">A drawing identifier.</param>
    /// <returns>True if the drawing is opened, otherwise false.</returns>
    public static bool IsDrawingOpened(this DataLinksManager dlm, int dwgId, out bool isReadOnly)
    {
      // isReadOnly stays false when no document is found for the drawing; the method still returns
      // true in that case.
      isReadOnly = false; try
      {
        var db = dlm.GetDrawing(dwgId);
        if (db != null)
        {
          var doc = AcApp.DocumentManager.GetDocument(db);
          if (doc != null)
          {
            isReadOnly = doc.IsReadOnly;
          }
          return true;
        }
      }
      catch (Exception)
      { }

      return false;
    }

    /// <summary>
    /// Return a RowId list of Line that are related with the given Asset.
    /// </summary>
    /// <param name="dlm">A DataLinksManager object.</param>
    /// <param name="assetRowId">A RowId of an Asset.</param>
    /// <returns>List of RowId from LineRow entity.</returns>
    public static List<int> GetRelatedLineSegments(this DataLinksManager dlm, int assetRowId)
    {
      var list = new List<int>();

      // Inline, start and end assets are merged in that order, without duplicates.
      var lineRowIds = dlm.GetRelatedRowIds("LineInlineAsset", "Asset", assetRowId, "Line");
      foreach (var lineRowId in lineRowIds)
      {
        if (!list.Contains(lineRowId))
          list.Add(lineRowId);
      }

      lineRowIds = dlm.GetRelatedRowIds("LineStartAsset", "Asset", assetRowId, "Line");
      foreach (var lineRowId in lineRowIds)
      {
        if (!list.Contains(lineRowId))
          list.Add(lineRowId);
      }

      lineRowIds = dlm.GetRelatedRowIds("LineEndAsset", "Asset", assetRowId, "Line");
      foreach (var lineRowId in lineRowIds)
      {
        if (!list.Contains(lineRowId))
          list.Add(lineRowId);
      }

      return list;
    }

    /// <summary>
    /// Check if the object rowid is deleted
    /// </summary>
    /// <param name="dlm">A DataLinksManager object.</param>
    /// <param name="rowId">A row ID.</param>
    /// <returns>A boolean value, true if deleted otherwise false.</returns>
    public static bool IsDeleted(this DataLinksManager dlm, int rowId)
    {
      try
      {
        // Any exception also gives true, so a failed lookup counts as deleted.
        var pnpDb = dlm.GetPnPDatabase();
        var row = pnpDb.GetRow(rowId);
        if (row != null)
          return false;

      }
      catch (Exception ex)
      {
        Log.Debug("[IsDeleted] - caught ex", ex);
      }

      return true;
    }

    /// <summary>
    /// Find the OPCs connected to the given one through the connectors relationship.
    /// </summary>
    private static PnPDataObjects.PnPRowIdArray GetPairOPCInternal(this DataLinksManager dlm, int opcRowId)
    {
      // Retrieve the list of connected OPCs
      var connectors = dlm.GetRelatedRowIds("ConnectorsRelationship", "Connector1", opcRowId, "Connector2");
      // The Connector2 side is queried only when the Connector1 side finds nothing.
      if (connectors.Count == 0)
      {
        connectors = dlm.GetRelatedRowIds("ConnectorsRelationship", "Connector2", opcRowId, "Connector1");
      }

      return connectors;
    }

    /// <summary>
    /// Reload the row,
    /// This is useful if we get an error of:
    /// Database error!, Code= 817max (object is deleted). Cannot get the volume!
    /// </summary>
    private static int ReloadRowInPersistentCache(this DataLinksManager dlm, int rowId)
    {
      var pnpDb = dlm.GetPnPDatabase();
      var array = new PnPDataObjects.PnPRowIdArray();
      array.AddLast(rowId);

      // When the table or row cannot be found, the original rowId is returned and callers retry
      // with it.
      var tableName = pnpDb.GetRowTableName(rowId);
      if (string.IsNullOrEmpty(tableName))
        return rowId;

      var table = pnpDb.Tables[tableName];
      if (table == null)
        return rowId;

      var rows = table.Select(null, array, true, true);
      if (rows.Length == 0)
      {
        Log.Info($"{rowId} does not exist.");
        return rowId;
      }

      return rows[0].RowId;
    }

    public static PlantObjectId ObjectIdToPlantObjectId(this DataLinksManager dlm, AClass.ObjectId objId)
    {
      try
      {
        if (!objId.IsNull)
        {
          var type = dlm.GetObjectProperty(objId, "PT_ObjectType", out var row);
          if (row != null)
          {
            var rowId = row.RowId;
            var rowGuid = row.RowGuid.ToString();
            // A missing PT_ObjectType value defaults to Instrument.
            var plantObjectType = type == null ? PlantObjectType.Instrument : type.ToTypeFromString();
            var className = row.ClassName;
            return new PlantObjectId(rowId, rowGuid, plantObjectType, className);
          }
        }
      }
      catch (Exception) { }

      return PlantObjectId.Null;
    }

    /// <summary>
    /// Convert a rowId to a PlantObjectId
    /// </summary>
    public static PlantObjectId RowIdToPlantObjectId(this DataLinksManager dlm, int rowId)
    {
      try
      {
        // A negative rowId, such as the -1 failure value, gives PlantObjectId.Null without
        // touching the database.
        if (rowId > -1)
        {
          var type = dlm.GetObjectProperty(rowId, "PT_ObjectType", out var row);
          if (row != null)
          {
            var rowGuid = row.RowGuid.ToString();
            var plantObjectType = type == null ? PlantObjectType.Instrument : type.ToTypeFromString();
            var className = row.ClassName;
            return new PlantObjectId(rowId, rowGuid, plantObjectType, className);
          }
        }
      }
      catch (Exception) { }

      return PlantObjectId.Null;
    }
  }
}
