using FenroNor.AcPlantCommon;
using Autodesk.ProcessPower.DataObjects;
using System;

namespace FenroNor.AcPlant.Database;

/// <summary>
/// Base-class for acPlant properties for a drawing, a model or the project.
/// </summary>
/// <remarks>
/// The properties are read from/stored in the acPlant datebase using the acPlant-user-configurable database layout.
/// </remarks>
public abstract class CategorizedPropertiesImpl : CategorizedProperties {
	#region Fields

	protected PlantDatabase _database;
	protected PnPDataView _pnpDataView;

	#endregion

	#region Methods

	/// <summary>
	/// Prepares the PnPDataView
	/// </summary>
	/// <remarks>
	/// The PnPDataView must be assigned to a valid PnPDataView object or kept as null if it cannot be created.
	/// <para/>The derived class is responsible to release the data view when appropriate using the method Dispose(bool).
	/// </remarks>
	protected abstract void PreparePnPDataView();

	#endregion

	#region Constructor

	/// <summary>
	/// Anything that is not a PlantDatabase, null included, is rejected with ArgumentNullException.
	/// </summary>
	protected CategorizedPropertiesImpl(IDatabase database)
	{
		PlantDatabase pdb = database as PlantDatabase;
		if (pdb == null) {
			throw new ArgumentNullException(nameof(database));
		}
		_database = pdb;
	}

	#endregion

	#region IDisposable

	public override void Dispose()
	{
		Dispose(true);
	}

	#endregion

	#region IDrawingProperties

	/// <summary>
	/// Query the value of the property with the given CategorizedProperty instance.
	/// </summary>
	/// <param name="property">A CategorizedProperty instance. This instance has to be one of the properties provided by GetProperties() method.</param>
	/// <returns>The value of the given property.</returns>
	public override string GetPropertyValue(CategorizedProperty property)
	{
		if (property == null) {
			throw new ArgumentNullException(nameof(property));
		}

		// The data view is prepared lazily. If preparation leaves it null, every later call tries
		// again.
		if (_pnpDataView == null) {
			PreparePnPDataView();
		}

		if (_pnpDataView != null) {
			var enumerator = _pnpDataView.GetEnumerator();
			// Only the first row of the view is read. A null value, a missing column or a read
			// error all give an empty string.
			if (enumerator.MoveNext() && enumerator.Current != null) {
				try {
					var obj = enumerator.Current[property.ColumnName];
					if (obj != null) {
						return obj.ToString();
					}
				}
				catch { /* no log */ }
			}
		}
		return string.Empty;
	}

	/// <summary>
	/// Query the value of a property with the given column name.
	/// </summary>
	/// <param name="columnName">the name of the property's corresponding column</param>
	/// <returns>The value of the given property.</returns>
	public override string GetPropertyValue(string columnName)
	{
		if (columnName == null) {
			throw new ArgumentNullException(nameof(columnName));
		}

		if (_pnpDataView == null) {
			PreparePnPDataView();
		}

		if (_pnpDataView != null) {
			var enumerator = _pnpDataView.GetEnumerator();
			// A null first row throws inside the try and so also yields an empty string.
			if (enumerator.MoveNext()) {
				try {
					var obj = enumerator.Current[columnName];
					if (obj != null) {
						return obj.ToString();
					}
				}
				catch { /* no log */ }
			}
		}
		return string.Empty;
	}

	/// <summary>
	/// Changes the value of a property to a new value.
	/// </summary>
	/// <param name="property">The property whose value is to be changed.</param>
	/// <param name="newValue">The new value for the property.</param>
	public override void SetPropertyValue(CategorizedProperty property, string newValue)
	{
		if (property == null) {
			throw new ArgumentNullException(nameof(property));
		}

		if (_pnpDataView == null) {
			PreparePnPDataView();
		}

		// Only the first row is written. An empty view leaves the value unchanged without any
		// error.
		var enumerator = _pnpDataView.GetEnumerator();
		if (enumerator.MoveNext()) {
			var row = _database.PnPDatabase.GetRow(enumerator.Current.RowId);
			row.BeginEdit();
			row[property.ColumnName] = newValue;
			row.EndEdit();

			PnPRowIdArray rowIdArray = new PnPRowIdArray();
			rowIdArray.AddLast(enumerator.Current.RowId);
			// Accepting changes for just this row id commits only the edited row.
			_database.PnPDatabase.AcceptChanges(rowIdArray);
		}
	}

	#endregion

	#region Protected methods

	/// <summary>
	/// Releases the unmanaged data used by the CategorizedPropertiesImpl object, optionally releasing the managed data.
	/// </summary>
	/// <param name="disposing">True if the managed data should be released as well, false if only unmanaged data should be released.</param>
	protected virtual void Dispose(bool disposing)
	{
		// After disposing, the field is reset to null so that a later get prepares a fresh view
		// instead of using the disposed one.
		if (disposing && _pnpDataView != null) {
			try {
				_pnpDataView.Dispose();
			}
			catch (Exception) {
				//ignoring errors in an attempt to tidy up stuff
			}

			_pnpDataView = null;
		}
	}

	#endregion
}
