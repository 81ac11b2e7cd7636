using System;
using FenroNor.AcPlantDwg.Plant;

namespace FenroNor.PlantToolsAllModule
{
    /// <summary>
    /// Settings and events shared by all modules of the PlantTools.
    /// </summary>
    public static class AllModuleSettings
    {
        /// <summary>The tools run in their own program (not inside AutoCAD).</summary>
        public static bool IsInsideExe { get; set; }

        /// <summary>The modules' AutoCAD event handlers are attached.</summary>
        public static bool AreAllModuleEventsSet { get; set; }

        /// <summary>
        /// The ribbon's F1 help plugin listens to AutoCAD already (it is hooked in once for all modules).
        /// </summary>
        public static bool IsRibbonHelpPluginInitialised { get; set; }

        /// <summary>A module changed a project part's database schema; open databases re-read their classes.</summary>
        public static event EventHandler<SchemaChangedEventArgs> DatabaseSchemaChanged;
    }
}
