using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using FenroNor.AcPlantCommon;
using Autodesk.ProcessPower.DataObjects;

namespace FenroNor.AcPlant.DataViews
{
  public abstract partial class DataView
  {
    /// <summary>
    /// Builds a view's table from a PnP data view: the columns (see GenerateDataTableColumns) and one row per result
    /// whose object is filtered in and of a valid type. With mergeRowsWithSameObjectId, the results of one object
    /// (one per drawing) make one row, its drawing-number column joining the drawings' numbers with the delimiter.
    /// The callers' queries are already narrowed to the drawings dwgGuids names.
    /// </summary>
    private PelberaDataTable GetDataTableInternal(PnPDataView pnpDataView, string primaryTableName,
      bool includeAllColumns, StringCollection selectedColumns, List<PlantObjectType> validPlantObjectTypes,
      bool mergeRowsWithSameObjectId, string drawingNumberDelimiter, StringCollection dwgGuids)
    {
      var dataTable = new PelberaDataTable(pnpDataView.GetListName(null));
      GenerateDataTableColumns(dataTable, pnpDataView, primaryTableName, includeAllColumns, selectedColumns, out var drawingNumberColumn);
      // Only the default-visible column set reports the drawing-number column. For all-columns or
      // selected-columns tables it is looked up among the added columns instead. When there is
      // none, merged rows still collapse to one row but gain no drawing numbers.
      if (string.IsNullOrEmpty(drawingNumberColumn))
      {
        drawingNumberColumn = FindDrawingNumberColumnName(pnpDataView, dataTable);
      }

      // rows are added at the end: a merged row's drawing numbers are still written while it is detached
      var rows = new List<PelberaDataRow>();
      var rowsByObject = new Dictionary<int, PelberaDataRow>();
      for (int i = 0; i < pnpDataView.Count; i++)
      {
        var rowView = (PnPRowView)pnpDataView[i];
        // With no filter list, every row passes.
        if (!IsObjectIdFiltered(rowView.RowId))
        {
          continue;
        }

        var objectId = new PlantObjectId(rowView.RowId, GetRowObjectType(rowView.RowId));
        // Not-placed objects are checked against the valid types by their NGNPO or GNPO kind, and
        // placed ones by their own type.
        var kind = objectId.IsNonGraphicalNotPlaced ? PlantObjectType.NGNPO
          : objectId.IsGraphicalNotPlaced ? PlantObjectType.GNPO : objectId.ObjectType;
        if (!validPlantObjectTypes.Contains(kind))
        {
          continue;
        }

        // Later results for the same object only add their drawing number. Every other column
        // keeps the first result's values.
        if (mergeRowsWithSameObjectId && rowsByObject.TryGetValue(rowView.RowId, out var mergedRow))
        {
          if (!string.IsNullOrEmpty(drawingNumberColumn))
          {
            mergedRow[drawingNumberColumn] = AppendDrawingNumber(mergedRow[drawingNumberColumn], rowView[drawingNumberColumn], drawingNumberDelimiter);
          }
          continue;
        }

        var row = (PelberaDataRow)dataTable.NewRow();
        row.PlantObjectId = objectId;
        foreach (DataColumn column in dataTable.Columns)
        {
          row[column] = rowView.IsNull(column.ColumnName) ? DBNull.Value : rowView[column.ColumnName];
        }
        rows.Add(row);
        rowsByObject[rowView.RowId] = row;
      }

      try
      {
        // The finally block ends population even when adding a row throws.
        dataTable.BeginPopulatingTable();
        foreach (var row in rows)
        {
          dataTable.Rows.Add(row);
        }
      }
      finally
      {
        dataTable.EndPopulatingTable();
      }
      return dataTable;
    }

    /// <summary>A result row's object type: a not-placed type the ACP database gives it, else placed.</summary>
    private PlantObjectType GetRowObjectType(int rowId)
    {
      // Without an ACP database, every row counts as placed.
      var type = Database.ACPDatabase?.GetObjectType(rowId) ?? PlantObjectType.PO;
      return new PlantObjectId(rowId, type).IsNotPlaced ? type : PlantObjectType.PO;
    }
  }
}
