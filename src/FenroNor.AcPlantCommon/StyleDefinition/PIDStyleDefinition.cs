namespace FenroNor.AcPlantCommon.StyleDefinition
{
    /// <summary>
    /// A P&amp;ID symbol style of a class: the style's name and the symbol (block) it draws.
    /// </summary>
    public class PIDStyleDefinition
    {
        /// <summary>
        /// Values are kept as given; the loader passes null for a missing attribute.
        /// </summary>
        public PIDStyleDefinition(string className, string styleName, string symbolName)
        {
            ClassName = className;
            StyleName = styleName;
            SymbolName = symbolName;
        }

        public string ClassName { get; }

        public string StyleName { get; }

        public string SymbolName { get; }
    }
}
