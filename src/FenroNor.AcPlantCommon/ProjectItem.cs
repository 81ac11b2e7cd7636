namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// An item of a project part: a file, a folder, a report or a custom view.
    /// </summary>
    public abstract class ProjectItem
    {
        /// <summary>The item's guid in the project part's database (PnPDrawingGuid); null when it has none.</summary>
        public string Guid { get; set; }
    }
}
