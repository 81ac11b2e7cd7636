namespace FenroNor.AcPlantCommon.Enums
{
    /// <summary>
    /// Names of a <see cref="ClassType"/>.
    /// </summary>
    public static class ClassTypeExtension
    {
        /// <summary>The name of the Plant project part that holds classes of the type (PnId, Piping, Ortho).</summary>
        public static string P3dName(ClassType classType)
        {
            // Relies on the member names; e.g. ClassType.Piping gives "Piping".
            return classType.ToString();
        }
    }
}
