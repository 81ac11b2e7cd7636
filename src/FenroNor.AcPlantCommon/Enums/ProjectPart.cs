namespace FenroNor.AcPlantCommon.Enums
{
    /// <summary>
    /// The project part a drawing or a task of the XML cache belongs to. The code names each part under several spellings;
    /// the names of one part stand for one value.
    /// </summary>
    public enum ProjectPart
    {
        /// <summary>The P&amp;ID part.</summary>
        PnId = 0,
        Process = PnId,
        ProcessEquipment = PnId,
        /// <summary>
        /// Since these share 0, a switch cannot have cases for both PnId and Plant, and ToString
        /// may return any of the names.
        /// </summary>
        Plant = PnId,

        /// <summary>The Plant 3D (piping) part.</summary>
        Piping = 1,
        ProcessPiping = Piping,

        /// <summary>A part that is none of them (the default when the cache does not tell).</summary>
        Design = 2
    }
}
