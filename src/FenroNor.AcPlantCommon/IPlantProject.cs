namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// A Plant project read from its Project.xml.
    /// </summary>
    public interface IPlantProject
    {
        /// <summary>The project's folder.</summary>
        string ProjectFolder { get; }

        /// <summary>
        /// Returned as a plain IProjectPart, so its database and files are reached the same way as
        /// any other part's.
        /// </summary>
        IProjectPart MiscProjectPart { get; }

        /// <summary>The caller's cache of not-placed-object edits, shared by the parts.</summary>
        INPOUtils NPOxUtils { get; set; }
    }
}
