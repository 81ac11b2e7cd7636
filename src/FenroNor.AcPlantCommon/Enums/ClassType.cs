namespace FenroNor.AcPlantCommon.Enums
{
    /// <summary>
    /// The kind of classes a project part or an external link holds.
    /// </summary>
    public enum ClassType
    {
        /// <summary>
        /// The member names are the names P3dName returns, so renaming one changes that name.
        /// </summary>
        PnId,
        Piping,
        Ortho
    }
}
