// Stand-in for the host, AutoCAD Plant 3D: P&ID styles, objects of the drawing's Autodesk_PNP dictionaries (PNP_STYLES, PNP_ANNOTATIONSTYLES).
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.ProcessPower.Styles
{
    /// <summary>How an asset joins the line it is placed on.</summary>
    public enum JoinType
    {
        Inline,
        BranchingSymbol,
    }

    public enum SlineType
    {
        Line,
        Multiline,
    }

    /// <summary>A P&amp;ID style: the class it serves, its symbol block and its drawing properties.</summary>
    public class Style : DBObject
    {
        private string _name;

        public string Name { get => Read(_name); set => _name = value; }

        public string Description { get; set; }

        public string ClassName { get; set; }

        /// <summary>The name of the symbol's block.</summary>
        public string SymbolName { get; set; }

        /// <summary>The drawing the symbol's block comes from.</summary>
        public string SymbolPath { get; set; }

        /// <summary>The symbol's block in this drawing.</summary>
        public ObjectId BlockTableRecord { get; set; }

        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);

        public string TagType { get; set; }

        public ObjectId LayerId { get; set; }

        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;

        public ObjectId LinetypeId { get; set; }

        public double LinetypeScale { get; set; } = 1.0;

        public string PlotStyleName { get; set; }

        public bool UseDatabaseColor { get; set; }

        public bool UseDatabaseLayer { get; set; }

        public bool UseDatabaseLinetype { get; set; }

        public bool UseDatabaseLinetypeScale { get; set; }

        public bool UseDatabasePlotStyle { get; set; }

        public bool UseDatabaseLineWeight { get; set; }
    }

    public class AssetStyle : Style
    {
        public double ScaleFactor { get; set; } = 1.0;

        public bool ScaleOnInsert { get; set; }

        public int ScaleMode { get; set; }

        public bool RotateOnInsert { get; set; }

        public bool MirrorOnInsert { get; set; }

        public JoinType JoinType { get; set; }

        public bool AutoNozzle { get; set; }

        public ObjectId AutoNozzleStyleId { get; set; }
    }

    public class LineStyle : Style
    {
        public int FlagType { get; set; }

        public int GapPriority { get; set; }

        public bool ShowFlowDirection { get; set; }

        public SlineType SlineType { get; set; }

        public ObjectId FlowArrowStyleId { get; set; }

        public ObjectId MlineStyleId { get; set; }
    }

    public class AnnotationStyle : Style
    {
        public int AnnotationAutoInsertOptions { get; set; }

        public bool Linked { get; set; }

        public Vector3d PositionalOffset { get; set; }

        public double ScaleFactor { get; set; } = 1.0;

        public int ScaleMode { get; set; }

        public bool ScaleOnInsert { get; set; }

        public bool UseTargetProps { get; set; }
    }
}
