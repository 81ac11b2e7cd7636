using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace FenroNor.PlantToolsCommon
{
    /// <summary>
    /// Reads an AutoCAD Plant installation's settings from the registry (HKLM and HKCU
    /// SOFTWARE\Autodesk\AutoCAD\&lt;release&gt;\&lt;product key&gt;); empty when the product is not installed.
    /// </summary>
    public static class AutoCADRegistryUtil
    {
        /// <summary>The folder AutoCAD is installed in.</summary>
        public static string GetAcadLocation(AutoCADVersion version, PlantType type)
        {
            return ReadValue(Registry.LocalMachine, version, type, null, "AcadLocation");
        }

        /// <summary>The support file search path of the current profile (a list separated by ';').</summary>
        public static string GetPlantAcadPath(AutoCADVersion version, PlantType type)
        {
            var profile = ReadValue(Registry.CurrentUser, version, type, "Profiles", string.Empty);
            return string.IsNullOrEmpty(profile)
                ? string.Empty
                : ReadValue(Registry.CurrentUser, version, type, $@"Profiles\{profile}\General", "ACAD");
        }

        /// <summary>The user's Support folder of the product.</summary>
        public static string GetPlantSupportPath(AutoCADVersion version, PlantType type)
        {
            var root = ReadValue(Registry.CurrentUser, version, type, null, "RoamableRootFolder");
            return string.IsNullOrEmpty(root) ? string.Empty : Path.Combine(root, "Support");
        }

        private static string ReadValue(RegistryKey hive, AutoCADVersion version, PlantType type, string subKey, string valueName)
        {
            try
            {
                var releaseKey = $@"SOFTWARE\Autodesk\AutoCAD\{AutoCADVersionHelper.RegistryRelease(version)}";
                var product = FindProductKey(releaseKey, type);
                if (product == null)
                    return string.Empty;
                using (var key = hive.OpenSubKey(subKey == null ? $@"{releaseKey}\{product}" : $@"{releaseKey}\{product}\{subKey}"))
                    return key?.GetValue(valueName) as string ?? string.Empty;
            }
            catch (Exception e) when (e is System.Security.SecurityException || e is UnauthorizedAccessException || e is IOException)
            {
                return string.Empty;
            }
        }

        // The installed product of the release whose name tells the Plant type (e.g. "AutoCAD Plant 3D 2025").
        private static string FindProductKey(string releaseKey, PlantType type)
        {
            var productName = type == PlantType.Piping ? "Plant 3D" : type.ToString();
            using (var release = Registry.LocalMachine.OpenSubKey(releaseKey))
            {
                return release?.GetSubKeyNames().FirstOrDefault(name =>
                {
                    using (var product = release.OpenSubKey(name))
                        return (product?.GetValue("ProductName") as string)?.IndexOf(productName, StringComparison.OrdinalIgnoreCase) >= 0;
                });
            }
        }
    }
}
