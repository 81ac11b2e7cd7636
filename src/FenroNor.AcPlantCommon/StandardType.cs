namespace FenroNor.AcPlantCommon
{
    /// <summary>
    /// The instrumentation standard of a project; its name is matched with the string tables' overrides.
    /// </summary>
    public enum StandardType
    {
        /// <summary>
        /// The default (0); unreadable standard texts also give it.
        /// </summary>
        None,
        ISA_S5A_1984,
        IEC_60534_8_3,
        IEC_534_6,
        IEC_534_2_1
    }
}
