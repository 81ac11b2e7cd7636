using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using FenroNor.PlantToolsCommon;

namespace FenroNor.AcPlantCommon.StyleDefinition
{
    /// <summary>
    /// The P&amp;ID symbol styles of a project, kept in its PIDStyleDefinitions.xml (on disk or in PlantTools.zip):
    /// <c>&lt;PIDStyleDefinitions&gt;&lt;PIDStyleDefinition ClassName="" StyleName="" SymbolName="" /&gt;...&lt;/PIDStyleDefinitions&gt;</c>.
    /// </summary>
    public class PIDStyleDefinitions
    {
        /// <summary>
        /// Load replaces the whole list on the new object; it is never changed in place.
        /// </summary>
        private List<PIDStyleDefinition> _definitions = new List<PIDStyleDefinition>();

        /// <summary>The loader: each <see cref="Load"/> gives a new object, so projects do not share their styles.</summary>
        public static PIDStyleDefinitions Instance { get; } = new PIDStyleDefinitions();

        /// <summary>The style of the class with that name (names compared ignoring case); null when there is none.</summary>
        public PIDStyleDefinition this[string className, string styleName] =>
            _definitions.FirstOrDefault(d => string.Equals(d.ClassName, className, StringComparison.OrdinalIgnoreCase)
                                             && string.Equals(d.StyleName, styleName, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Reads the file's styles into a new object; <paramref name="projectPath"/> is the folder whose PlantTools.zip may hold the file.
        /// </summary>
        public PIDStyleDefinitions Load(string file, string projectPath)
        {
            XDocument document;
            // The document is parsed before the using block closes the stream.
            using (var stream = new PTZipFileManager(projectPath).OpenFile(file))
                document = XDocument.Load(stream);
            var loaded = new PIDStyleDefinitions();
            // Only direct children named PIDStyleDefinition count, each missing attribute giving
            // null; a root without them gives an empty list. In the indexer the first match wins
            // when names repeat.
            loaded._definitions = document.Root.Elements("PIDStyleDefinition")
                .Select(e => new PIDStyleDefinition((string)e.Attribute("ClassName"), (string)e.Attribute("StyleName"), (string)e.Attribute("SymbolName")))
                .ToList();
            return loaded;
        }
    }
}
