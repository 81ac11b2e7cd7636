namespace FenroNor.AcPlantCommon.Tag
{
    /// <summary>
    /// A named tag format: the format string that builds a class's tags.
    /// </summary>
    public class TagFormat
    {
        /// <summary>
        /// ClassName is not a constructor argument; the loader sets it afterwards.
        /// </summary>
        public TagFormat(string name, string formatString)
        {
            Name = name;
            FormatString = formatString;
        }

        public string Name { get; }

        public string FormatString { get; }

        /// <summary>The class the format belongs to (as the PIDTagFormats file tells).</summary>
        public string ClassName { get; set; }
    }
}
