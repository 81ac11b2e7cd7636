/*
 * Exposes the drawing-level properties of one drawing. Categories and properties come from the
 * database's drawings class definition. The base class calls PreparePnPDataView the first time a
 * value is read or written, and uses the first row of the resulting view.
 */
using System;
using System.Collections.ObjectModel;
using FenroNor.AcPlantCommon;
using Autodesk.ProcessPower.DataObjects;

namespace FenroNor.AcPlant.Database;

/// <summary>
/// Provides access to the acPlant properties of an AutoCAD drawing/file.
/// </summary>
public class DrawingProperties : CategorizedPropertiesImpl {
	private readonly string _dwgGUID;

	public DrawingProperties(IDatabase database, string dwgGuid)
		: base(database)
	{
		_dwgGUID = dwgGuid;
	}

	#region ICategorizedProperties

	public override Collection<Category> GetCategories()
	{
		return _database.GetDrawingsClassDefinitionInternal().Categories;
	}

	public override Collection<CategorizedProperty> GetProperties()
	{
		return _database.GetDrawingsClassDefinitionInternal().EntityProperties;
	}

	#endregion

	#region Protected methods

	protected override void PreparePnPDataView()
	{
		PnPTable drawingsTable = _database.PnPDatabase.Tables["PnPDrawings"];

		// Expand GUID string
		string storeGuid = _database.GetStoredDrawingGuid(_dwgGUID) ?? _dwgGUID;

		// The GUID is taken from the stored form when one is found, otherwise as given. Single
		// quotes are doubled so the value stays one quoted literal in the filter.
		_pnpDataView = new PnPDataView(drawingsTable)
		{
			Filter = "PnPDrawingGuid='" + storeGuid?.Replace("'", "''") + "'"
		};
	}

	#endregion
}
