using System.IO;

namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// A file of a project part: the path forms the project keeps of it, and the path they resolve to.
    /// </summary>
    public class FileProjectItem : ProjectItem
    {
        /// <summary>
        /// All path forms are stored as given; none is derived from another. IsValid checks the
        /// disk on each read, so its answer can change between calls.
        /// </summary>
        public FileProjectItem(IProjectPart projectPart, string fileName, string relativeFileName, string uncFileName, string resolvedFileName)
        {
            ProjectPart = projectPart;
            FileName = fileName;
            RelativeFileName = relativeFileName;
            UncFileName = uncFileName;
            ResolvedFileName = resolvedFileName;
        }

        /// <summary>The part the file belongs to; null for a file of the project itself.</summary>
        public IProjectPart ProjectPart { get; }

        public string FileName { get; }

        public string RelativeFileName { get; }

        public string UncFileName { get; }

        /// <summary>The full path the file's forms resolve to.</summary>
        public string ResolvedFileName { get; }

        /// <summary>The resolved file exists.</summary>
        public bool IsValid => !string.IsNullOrEmpty(ResolvedFileName) && File.Exists(ResolvedFileName);
    }
}
