using System;

namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// A drawing or project property: its name and category, the database column that holds its value, and how it is edited.
    /// </summary>
    public class CategorizedProperty
    {
        /// <summary>
        /// Compared with ContentType ignoring case; this is the only type that gets special
        /// handling here.
        /// </summary>
        private const string PickListContentType = "PnPPickListType";

        /// <param name="name">The property's name in its category.</param>
        /// <param name="displayName">The name shown to the user.</param>
        /// <param name="category">The category's name.</param>
        /// <param name="columnName">The database column that holds the value.</param>
        /// <param name="isReadOnly">The value cannot be edited.</param>
        /// <param name="value">Not kept: the value is read from the database (callers pass null).</param>
        public CategorizedProperty(string name, string displayName, string category, string columnName, bool isReadOnly, object value)
        {
            Name = name;
            DisplayName = displayName;
            Category = category;
            ColumnName = columnName;
            IsReadOnly = isReadOnly;
        }

        public string Name { get; }

        public string DisplayName { get; }

        public string Category { get; }

        public string ColumnName { get; }

        public bool IsReadOnly { get; }

        /// <summary>
        /// Set separately from IsReadOnly; nothing in this class keeps the two in step.
        /// </summary>
        public ReadOnlyReason ReadOnlyReason { get; set; }

        public string Description { get; set; }

        /// <summary>The column's TYPE attribute (e.g. PnPStringType, PnPPickListType).</summary>
        public string ContentType { get; set; }

        /// <summary>
        /// False when ContentType is null or any other type, whatever PickListName and PickListType
        /// hold.
        /// </summary>
        public bool IsPickList => string.Equals(ContentType, PickListContentType, StringComparison.OrdinalIgnoreCase);

        public string PickListName { get; set; }

        public string PickListType { get; set; }
    }
}
