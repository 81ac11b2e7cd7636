namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// Localised display names of a project's classes, properties, reports and drawing / project properties.
    /// </summary>
    public interface IProjectLocalizationManager
    {
        string GetClassDisplayName(string className, bool isP3D);
        string GetClassPropertyDisplayName(string className, string propertyName, bool isP3D);
        string GetReportDisplayName(string reportName);
        /// <summary>
        /// Drawing properties are named by category and property, while project properties take the
        /// property alone and categories are asked for separately.
        /// </summary>
        string GetDrawingPropertyDisplayName(string category, string property);
        string GetProjectPropertyDisplayName(string property);
        string GetProjectCategoryDisplayName(string category);
    }
}
