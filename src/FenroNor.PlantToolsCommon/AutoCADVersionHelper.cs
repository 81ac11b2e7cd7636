using System;

namespace FenroNor.PlantToolsCommon
{
    /// <summary>
    /// Tells AutoCAD releases from version numbers.
    /// </summary>
    public static class AutoCADVersionHelper
    {
        /// <summary>The release of an AutoCAD version number (e.g. the running application's 25.0.x).</summary>
        public static AutoCADVersion GetVersionFromMajor(Version version)
        {
            return version == null ? AutoCADVersion.Unknown : FromNumbers(version.Major, version.Minor);
        }

        /// <summary>The release a project was made with, from its Project.xml version and minor version.</summary>
        public static AutoCADVersion GetProjectVersion(string version, string versionMinor)
        {
            if (!int.TryParse(version, out var major))
                return AutoCADVersion.Unknown;
            int.TryParse(versionMinor, out var minor);
            return FromNumbers(major, minor);
        }

        /// <summary>The registry name of the release ("R25.0").</summary>
        internal static string RegistryRelease(AutoCADVersion version)
        {
            return $"R{(int)version / 10}.{(int)version % 10}";
        }

        private static AutoCADVersion FromNumbers(int major, int minor)
        {
            var value = major * 10 + minor;
            return Enum.IsDefined(typeof(AutoCADVersion), value) ? (AutoCADVersion)value : AutoCADVersion.Unknown;
        }
    }
}
