namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// A drawing of a project part.
    /// </summary>
    public class DrawingFileProjectItem : FileProjectItem
    {
        /// <param name="projectPart">The part.</param>
        /// <param name="fileName">The drawing's path.</param>
        /// <param name="relativeFileName">Its path relative to the project folder.</param>
        /// <param name="uncFileName">Its network path.</param>
        /// <param name="resolvedFileName">The full path they resolve to.</param>
        /// <param name="id">The drawing's guid (PnPDrawingGuid).</param>
        /// <param name="title">The drawing's title.</param>
        /// <param name="drawingTitle">The drawing's name (Dwg Name), its title when it has none.</param>
        public DrawingFileProjectItem(IProjectPart projectPart, string fileName, string relativeFileName, string uncFileName,
            string resolvedFileName, string id, string title, string drawingTitle)
            : base(projectPart, fileName, relativeFileName, uncFileName, resolvedFileName)
        {
            // The three values are stored as given. The fallback of DrawingTitle to the title is
            // left to the caller and is not applied here.
            Id = id;
            Title = title;
            DrawingTitle = drawingTitle;
        }

        /// <summary>
        /// The base keeps the path forms, and its IsValid checks only the resolved path.
        /// </summary>
        public string Id { get; }

        public string Title { get; }

        public string DrawingTitle { get; }
    }
}
