namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// A report (query) file of a project part.
    /// </summary>
    public class ReportFileProjectItem : FileProjectItem
    {
        /// <summary>
        /// The file names go to FileProjectItem; only the display name and the system flag are kept
        /// here.
        /// </summary>
        public ReportFileProjectItem(IProjectPart projectPart, string fileName, string relativeFileName, string uncFileName,
            string resolvedFileName, string name, bool isSystem)
            : base(projectPart, fileName, relativeFileName, uncFileName, resolvedFileName)
        {
            Name = name;
            IsSystem = isSystem;
        }

        public string Name { get; }

        /// <summary>A report that comes with the product (not made by the user).</summary>
        public bool IsSystem { get; }
    }
}
