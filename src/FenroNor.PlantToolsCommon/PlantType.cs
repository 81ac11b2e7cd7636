namespace FenroNor.PlantToolsCommon
{
    /// <summary>
    /// A Plant product installed on AutoCAD.
    /// </summary>
    public enum PlantType
    {
        /// <summary>AutoCAD Plant 3D.</summary>
        Piping
    }
}
