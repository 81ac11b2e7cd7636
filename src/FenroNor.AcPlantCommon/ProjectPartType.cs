namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// The part of a Plant project, named as in Project.xml. The piping part is called Piping, P3d and Plant3D:
    /// one value.
    /// </summary>
    public enum ProjectPartType
    {
        /// <summary>A part name that is none of the known ones.</summary>
        Unknown = -1,
        /// <summary>
        /// PnId is 0, so a default ProjectPartType is PnId, not Unknown.
        /// </summary>
        PnId = 0,
        Piping = 1,
        P3d = Piping,
        Plant3D = Piping,
        Iso = 2,
        Ortho = 3,
        Misc = 4,
        ProjectDatabase = 5
    }
}
