using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using FenroNor.PlantToolsCommon;

namespace FenroNor.AcPlantCommon.Tag
{
    /// <summary>
    /// The P&amp;ID tag formats of a project, kept in its PIDTagFormats.xml (on disk or in PlantTools.zip):
    /// <c>&lt;PIDTagFormats&gt;&lt;TagFormat Name="" ClassName="" FormatString="" /&gt;...&lt;/PIDTagFormats&gt;</c>.
    /// </summary>
    public class PIDTagFormats
    {
        /// <summary>The loader: each <see cref="Load"/> gives a new object, so projects do not share their formats.</summary>
        public static PIDTagFormats Instance { get; } = new PIDTagFormats();

        /// <summary>
        /// Empty until loaded; Instance stays empty because Load fills a new object.
        /// </summary>
        public List<TagFormat> TagFormats { get; private set; } = new List<TagFormat>();

        /// <summary>
        /// Reads the file's tag formats into a new object; <paramref name="projectPath"/> is the folder whose PlantTools.zip may hold the file.
        /// </summary>
        public PIDTagFormats Load(string file, string projectPath)
        {
            XDocument document;
            using (var stream = new PTZipFileManager(projectPath).OpenFile(file))
                document = XDocument.Load(stream);
            var loaded = new PIDTagFormats();
            // Each missing attribute gives null; formats keep file order, duplicates included.
            loaded.TagFormats = document.Root.Elements("TagFormat")
                .Select(e => new TagFormat((string)e.Attribute("Name"), (string)e.Attribute("FormatString"))
                {
                    ClassName = (string)e.Attribute("ClassName")
                })
                .ToList();
            return loaded;
        }
    }
}
