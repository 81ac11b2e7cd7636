namespace FenroNor.PlantToolsAllModule
{
    /// <summary>
    /// Settings shared by all PlantTools modules loaded in one AutoCAD session.
    /// </summary>
    public static class AllModuleSettings
    {
        /// <summary>
        /// The ribbon's F1 help plugin listens to AutoCAD already (it is hooked in once for all modules).
        /// </summary>
        public static bool IsRibbonHelpPluginInitialised { get; set; }
    }
}
