// Stand-in for the host, AutoCAD Plant 3D: the Plant 3D piping parts in a drawing and their size properties.
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.ProcessPower.PnP3dObjects
{
    public class NominalDiameter
    {
        public NominalDiameter(string units, double value)
        {
            Units = units;
            Value = value;
        }

        public string Units { get; }

        public double Value { get; }
    }

    /// <summary>The size properties of a part: its row in the spec, its spec, size and named values.</summary>
    public class PartSizeProperties
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public int PartId { get; set; }

        public string Spec { get; set; }

        public NominalDiameter NominalDiameter { get; set; }

        public object PropValue(string propName) => _values.TryGetValue(propName, out var value) ? value : null;

        /// <summary>Stand-in: sets a named value, for a sample builder.</summary>
        public void SetPropValue(string propName, object value)
        {
            _values[propName] = value;
        }
    }

    public abstract class Part : Entity
    {
        public PartSizeProperties PartSizeProperties { get; set; } = new PartSizeProperties();
    }

    public class Pipe : Part
    {
    }

    public class Support : Part
    {
        /// <summary>The support's symbol block.</summary>
        public ObjectId SymbolId { get; set; }
    }

    public class InlineAsset : Part
    {
        /// <summary>The asset's symbol block.</summary>
        public ObjectId SymbolId { get; set; }
    }

    /// <summary>A connection (flange, weld, bolt set...) made of sub parts.</summary>
    public class Connector : Part
    {
        public List<SubPart> AllSubParts { get; } = new List<SubPart>();

        internal override string DxfName => "AcPpConnector";
    }

    public class SubPart
    {
        public PartSizeProperties PartSizeProperties { get; set; } = new PartSizeProperties();
    }

    public class BlockSubPart : SubPart
    {
        public ObjectId SymbolId { get; set; }
    }
}
