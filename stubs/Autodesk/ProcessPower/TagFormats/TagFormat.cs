// Stand-in for the host, AutoCAD Plant 3D: a P&ID tag format, an object of the drawing's Autodesk_PNP/PNP_TAGFORMAT dictionary.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.ProcessPower.TagFormats
{
    public class TagFormat : DBObject
    {
        private string _name;

        private string _formatString;

        public string Name { get => Read(_name); set => _name = value; }

        public string ClassName { get; set; }

        public string Description { get; set; }

        public int FlagValue { get; set; }

        /// <summary>The tag's format, e.g. "[Type]-[Number]".</summary>
        public string FormatString { get => Read(_formatString); set => _formatString = value; }
    }
}
