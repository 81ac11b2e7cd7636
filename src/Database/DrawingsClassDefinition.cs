/*
 * Describes the drawings table of a plant project database as a class definition and adds the
 * category grouping that drawing properties carry in column attributes. EntityProperties turns
 * each visible column into a CategorizedProperty, using the DRAWINGCATEGORY, DRAWINGPROPERTY, TYPE
 * and picklist attributes, while Categories reads the separate categories table. Display names
 * come from the project localization manager when one exists, and from column attributes
 * otherwise. "General" serves as the default category and is left out of composed names.
 */
using System;
using System.Collections.ObjectModel;
using FenroNor.AcPlantCommon;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.Projects;

namespace FenroNor.AcPlant.Database
{

    public class DrawingsClassDefinition : ClassDefinition
    {
        #region Private Members

        /// <summary>
        /// Read only by Categories; the drawings table itself is passed to the base constructor.
        /// </summary>
        private readonly PnPTable _dwgCategoriesTable;

        #endregion

        #region Internal Constructors

        internal DrawingsClassDefinition(PlantDatabase db, PnPTable dwgCategoriesTable, PnPTable dwgTable, IClassDefinition baseClass) :
            base(db, dwgTable, baseClass)
        {
            _dwgCategoriesTable = dwgCategoriesTable;
        }

        #endregion

        #region Public Properties

        public override string DisplayName => "Drawings";

        /// <summary>
        /// Builds a new collection on each read, in column order. Columns the database marks as not
        /// user-visible are skipped, and so are names starting with "PnP" other than PnPID; for
        /// example PnPGuid is dropped while PnPID stays.
        /// </summary>
        public Collection<CategorizedProperty> EntityProperties
        {
            get
            {
                var colProps = new Collection<CategorizedProperty>();

                foreach (var col in PnpTable.Columns)
                {
                    if (!_db.IsColumnUserVisible(PnpTable.Name, col.Name)) continue;
                    // Show only non-system columns
                    if (col.Name.StartsWith("PnP") && (col.Name != "PnPID")) continue;

                    var category = PnpTable.GetColumnAttribute(col.Name, "DRAWINGCATEGORY");
                    if (string.IsNullOrEmpty(category))
                        category = "General"; // Using DEFAULT Localization ("General")

                    // If missing Optional DATA in Column Attribute, Use the Column Name
                    var name = PnpTable.GetColumnAttribute(col.Name, "DRAWINGPROPERTY");
                    if (string.IsNullOrEmpty(name))
                        name = col.Name;

                    // A localized name, looked up by category and property name, wins; the
                    // column's display name attribute is the fallback, and it may itself be empty.
                    string disName = null;
                    if (_db.ProjectLocalizationManager != null)
                        disName = _db.ProjectLocalizationManager.GetDrawingPropertyDisplayName(category, name);
                    if (string.IsNullOrEmpty(disName))
                        disName = PnpTable.GetColumnAttribute(col.Name, PnPDatabase.DisplayNameAttribute);
                    var desc = PnpTable.GetColumnAttribute(col.Name, "DESCRIPTION");
                    // Read-only status depends on the resolved property name, not the column name,
                    // so any column whose DRAWINGPROPERTY is "Path" is locked whatever the column
                    // is called. The comparison is exact and case-sensitive.
                    var isReadOnly = (name == "Guid") || (name == "Path") || (name == "Dwg Name");
                    var clsProp = new CategorizedProperty(name, disName, category, col.Name, isReadOnly, null)
                    {
                        Description = desc,
                        ReadOnlyReason = isReadOnly ? ReadOnlyReason.NativeProperty : ReadOnlyReason.None
                    };

                    ApplyContentTypeMetadata(clsProp, col.Name);
                    
                    colProps.Add(clsProp);
                }

                return colProps;
            }
        }

        /// <summary>
        /// Returns one Category per row of the categories table, in view order, and rebuilds the
        /// collection on each read. The as string casts give null instead of throwing when a cell
        /// holds something other than a string, such as DBNull.
        /// </summary>
        public Collection<Category> Categories
        {
            get
            {
                var cats = new Collection<Category>();

                var view = new PnPDataView(_dwgCategoriesTable);
                var enm = view.GetEnumerator();
                while (enm.MoveNext())
                {
                    var curRow = enm.Current;
                    var name = curRow["CategoryName"] as string;
                    string disName = null;
                    if (_db.ProjectLocalizationManager != null)
                        disName = _db.ProjectLocalizationManager.GetDrawingPropertyDisplayName(name, null);
                    if (string.IsNullOrEmpty(disName))
                        disName = curRow["DisplayName"] as string;
                    var cat = new Category(name, disName);
                    cats.Add(cat);
                }

                return cats;
            }
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Sets ContentType from the column's TYPE attribute and uses PnPStringType when that is
        /// empty. The picklist name and type are read after that, and only when IsPickList is true.
        /// </summary>
        private void ApplyContentTypeMetadata(CategorizedProperty prop, string columnName)
        {
            var rawType = PnpTable.GetColumnAttribute(columnName, "TYPE");
            prop.ContentType = string.IsNullOrEmpty(rawType) ? "PnPStringType" : rawType;

            if (!prop.IsPickList) return;

            prop.PickListName = PnpTable.GetColumnAttribute(columnName, "PICKLISTNAME");
            prop.PickListType = PnpTable.GetColumnAttribute(columnName, "PICKLISTTYPE");
        }

        /// <summary>
        /// Builds the unlocalized name as category_name. The name comes from the display name
        /// attribute, else from DRAWINGPROPERTY, and the category is dropped when it is exactly
        /// "General". For example, category "Title" with display name "Rev" gives "Title_Rev",
        /// category "General" gives "Rev", and no name attributes at all gives propDef.Name with no
        /// category.
        /// </summary>
        internal override string GetPropertyDisplayName(ClassPropertyDefinition propDef)
        {
            var category = PnpTable.GetColumnAttribute(propDef.Name, "DRAWINGCATEGORY");
            if (!string.IsNullOrEmpty(category))
                if (category.Equals("General")) // If DEFAULT Category, Ignore the Category Name
                    category = null;

            var name = PnpTable.GetColumnAttribute(propDef.Name, PnPDatabase.DisplayNameAttribute);
            if (string.IsNullOrEmpty(name))
                name = PnpTable.GetColumnAttribute(propDef.Name, "DRAWINGPROPERTY");

            if (!string.IsNullOrEmpty(name))
            {
                if (!string.IsNullOrEmpty(category))
                    return category + "_" + name;
                return name;
            }

            return propDef.Name;
        }

        /// <summary>
        /// Tries the localization manager first: the name is looked up under its category, or under
        /// "General" when the category is empty or "General". The localized category is prefixed
        /// only when it resolves to a non-empty string. When no manager exists or the name does not
        /// localize, this falls back to GetPropertyDisplayName, which uses attribute text instead.
        /// </summary>
        internal override string GetPropertyLocalizedDisplayName(ClassPropertyDefinition propDef)
        {
            var category = PnpTable.GetColumnAttribute(propDef.Name, "DRAWINGCATEGORY");
            if (!string.IsNullOrEmpty(category))
                if (category.Equals("General")) // If DEFAULT Category, Ignore the Category Name
                    category = null;

            string disName = null;
            string disCategory = null;
            if (_db.ProjectLocalizationManager != null)
            {
                if (!string.IsNullOrEmpty(category))
                    disCategory = _db.ProjectLocalizationManager.GetDrawingPropertyDisplayName(category, null);

                var name = PnpTable.GetColumnAttribute(propDef.Name, "DRAWINGPROPERTY");
                if (string.IsNullOrEmpty(name))
                    name = propDef.Name;
                disName = _db.ProjectLocalizationManager.GetDrawingPropertyDisplayName(
                    string.IsNullOrEmpty(category) ? "General" : category, name);
            }

            if (!string.IsNullOrEmpty(disName))
            {
                if (!string.IsNullOrEmpty(disCategory))
                    return disCategory + "_" + disName;
                return disName;
            }

            return GetPropertyDisplayName(propDef);
        }

        #endregion

    }
}
