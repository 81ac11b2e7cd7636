/*
 * Exposes project-wide properties stored as columns of the PnPProject table, with categories
 * listed in PnPProjectCategories. GetCategories and GetProperties each build their collection on
 * first call and cache it. Display names come from the localization manager when it gives text,
 * otherwise from the database. The base class reads and writes values in the first row of the
 * PnPProject view.
 */
using System;
using System.Collections.ObjectModel;
using FenroNor.AcPlantCommon;
using Autodesk.ProcessPower.DataObjects;

namespace FenroNor.AcPlant.Database;

/// <summary>
/// Provides access to the acPlant project properties of a PlantDatabase instance.
/// </summary>
public class ProjectProperties : CategorizedPropertiesImpl
{
	#region Constants

	private const string CategoryNameColumn = "CategoryName";
	private const string DisplayNameColumn = "DisplayName";

	private const string ProjectCategoryAttribute = "PROJECTCATEGORY";
	private const string ProjectPropertyAttribute = "PROJECTPROPERTY";

	private const string ProjectNameProperty = "Project_Name";
	private const string ProjectDescriptionProperty = "Project_Description";
	private const string SourceProjectProperty = "Source_Project";
	private const string VersionProperty = "Version";
	private const string ToolPaletteGroupName = "ToolPaletteGroupName";
	private const string ToolPaletteGroupNameForPiping = "ToolPaletteGroupNameForPiping";

	#endregion

	#region Fields

	/// <summary>
	/// Caches filled on first use. Nothing in this class resets them, so every later call returns
	/// the same collection instance.
	/// </summary>
	private Collection<Category> _categories;
	private Collection<CategorizedProperty> _projectProperties;

	#endregion

	#region Constructors

	public ProjectProperties(IDatabase database) : base(database)
	{
	}

	#endregion

	#region Methods

	public override Collection<Category> GetCategories()
	{
		if (_categories == null) {
			_categories = new Collection<Category>();
			// The using declaration disposes the view when the method returns; the Category
			// objects built from it stay in the cache.
			using var viewProjectCategories = new PnPDataView(_database.PnPDatabase.Tables["PnPProjectCategories"]);
			var enumerator = viewProjectCategories.GetEnumerator();
			while (enumerator.MoveNext()) {
				string columnName = enumerator.Current[CategoryNameColumn] as string;
				string displayName = null;
				if (_database.ProjectLocalizationManager != null) {
					displayName = _database.ProjectLocalizationManager.GetProjectCategoryDisplayName(columnName);
				}
				// Falls back to the stored DisplayName when there is no localization manager or it
				// returns null or empty text.
				if (string.IsNullOrEmpty(displayName)) {
					displayName = enumerator.Current[DisplayNameColumn] as string;
				}
				Category cat = new Category(columnName, displayName);
				_categories.Add(cat);
			}
		}
		return _categories;
	}

	public override Collection<CategorizedProperty> GetProperties()
	{
		if (_projectProperties == null) {
			_projectProperties = new Collection<CategorizedProperty>();
			PnPTable projectTable = _database.PnPDatabase.Tables["PnPProject"];
			foreach (PnPColumn column in projectTable.Columns) {
				// Every column becomes one property. Its category and property name come from
				// column attributes, while the column name is kept for reading and writing the
				// value.
				string category = projectTable.GetColumnAttribute(column.Name, ProjectCategoryAttribute);
				string property = projectTable.GetColumnAttribute(column.Name, ProjectPropertyAttribute);
				string displayName = null;
				if (_database.ProjectLocalizationManager != null) {
					displayName = _database.ProjectLocalizationManager.GetProjectPropertyDisplayName(property);
				}
				if (string.IsNullOrEmpty(displayName)) {
					displayName = projectTable.GetColumnAttribute(column.Name, PnPDatabase.DisplayNameAttribute);
				}
				// The match ignores case, so a property named "VERSION" or "version" is also
				// read-only.
				bool isReadOnly = property.Equals(ProjectNameProperty, StringComparison.InvariantCultureIgnoreCase)
					|| property.Equals(ProjectDescriptionProperty, StringComparison.InvariantCultureIgnoreCase)
					|| property.Equals(SourceProjectProperty, StringComparison.InvariantCultureIgnoreCase)
					|| property.Equals(VersionProperty, StringComparison.InvariantCultureIgnoreCase)
					|| property.Equals("Project_Standard", StringComparison.InvariantCultureIgnoreCase)
					|| property.Equals(ToolPaletteGroupName, StringComparison.InvariantCultureIgnoreCase)
					|| property.Equals(ToolPaletteGroupNameForPiping, StringComparison.InvariantCultureIgnoreCase);
				CategorizedProperty cp = new CategorizedProperty(property, displayName, category, column.Name, isReadOnly, null);

				_projectProperties.Add(cp);
			}
		}

		return _projectProperties;
	}

	protected override void PreparePnPDataView()
	{
		PnPTable projectTable = _database.PnPDatabase.Tables["PnPProject"];
		// No filter is set, so the base class uses whichever row the view enumerates first.
		_pnpDataView = new PnPDataView(projectTable);
	}

	#endregion
}
