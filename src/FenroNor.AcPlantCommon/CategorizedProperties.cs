using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// The categorized properties of a drawing or of the project, and their values.
    /// </summary>
    public abstract class CategorizedProperties : IDisposable
    {
        public abstract Collection<Category> GetCategories();

        public abstract Collection<CategorizedProperty> GetProperties();

        public abstract string GetPropertyValue(CategorizedProperty property);

        /// <summary>The value of the property held in the given column.</summary>
        public abstract string GetPropertyValue(string columnName);

        public abstract void SetPropertyValue(CategorizedProperty property, string newValue);

        /// <summary>
        /// The value of the property named <paramref name="property"/> in <paramref name="category"/> (names compared
        /// case-insensitively); null when there is no such property.
        /// </summary>
        public string GetPropertyValue(string category, string property)
        {
            // Each call fetches the whole property list and takes the first match, so of two
            // properties that differ only in letter case the earlier wins. Equals treats two nulls
            // as equal, so a null category matches a property with none.
            var prop = GetProperties().FirstOrDefault(p =>
                string.Equals(p.Category, category, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(p.Name, property, StringComparison.OrdinalIgnoreCase));
            return prop == null ? null : GetPropertyValue(prop);
        }

        public abstract void Dispose();
    }
}
