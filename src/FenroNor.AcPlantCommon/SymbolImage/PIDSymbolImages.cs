using System.Xml.Linq;
using FenroNor.PlantToolsCommon;

namespace FenroNor.AcPlantCommon.SymbolImage
{
    /// <summary>
    /// The preview images of a project's P&amp;ID symbols, kept in its PIDSymbolImages.xml (on disk or in PlantTools.zip).
    /// </summary>
    public class PIDSymbolImages
    {
        /// <summary>The loader: each <see cref="Load"/> gives a new object.</summary>
        public static PIDSymbolImages Instance { get; } = new PIDSymbolImages();

        /// <summary>The file's content, as last loaded.</summary>
        public XDocument Document { get; private set; }

        /// <summary>
        /// Reads the file into a new object; <paramref name="projectPath"/> is the folder whose PlantTools.zip may hold the file.
        /// </summary>
        public PIDSymbolImages Load(string file, string projectPath)
        {
            // XDocument.Load reads the whole stream before the using block closes it, so Document
            // does not need the stream afterwards.
            using (var stream = new PTZipFileManager(projectPath).OpenFile(file))
                return new PIDSymbolImages { Document = XDocument.Load(stream) };
        }
    }
}
