/*
 * Reports whether AutoCAD is using its dark or light color theme and republishes changes to that
 * theme as one static event. The static constructor hooks AutoCAD's SystemVariableChanged when the
 * class is first used, and the handler filters for COLORTHEME. Callers can also raise the same
 * event themselves and pass workspace flags.
 */
using System;
using FenroNor.AcPlantCommon;
using Autodesk.AutoCAD.ApplicationServices.Core;
using log4net;

namespace FenroNor.AcPlant
{
    public static class AcadColorSchemeUtils
    {
        public const string ColorSchemeVariable = "COLORTHEME";
        private static ILog Log => PlantToolLogger.LogHelper.Log();
        
        /// <summary>
        /// Runs before any static member is first touched, including a subscription to
        /// AcadColorSchemeChanged, so the AutoCAD hook exists whenever a listener does; it is never
        /// unhooked.
        /// </summary>
        static AcadColorSchemeUtils()
        {
            Autodesk.AutoCAD.ApplicationServices.Core.
                Application.SystemVariableChanged +=
                    OnApplication_SystemVariableChanged;
        }

        /// <summary>
        /// Occurs when variable COLORTHEME has been changed.
        /// </summary>
        public static event EventHandler<AcadColorSchemeChangedEventArgs> AcadColorSchemeChanged;

        /// <summary>
        /// Get current color scheme in AutoCad.
        /// </summary>
        /// <returns></returns>
        public static ColorScheme GetAutocadColorScheme()
        {
            var variableValue =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.
                    GetSystemVariable(ColorSchemeVariable);

            // Only the value 0 maps to Dark; any other value, or a null variable, gives Light.
            return string.Equals(variableValue?.ToString(), "0")
                       ? ColorScheme.Dark
                       : ColorScheme.Light;
        }

        private static void OnApplication_SystemVariableChanged(object sender,
            Autodesk.AutoCAD.ApplicationServices.SystemVariableChangedEventArgs e)
        {
            // Uses an ordinal, case-sensitive comparison on the name; changes to every other
            // system variable are ignored.
            if (string.Equals(e.Name, ColorSchemeVariable))
            {
                RaiseAcadColorSchemeChanged();
            }
        }

        public static void RaiseAcadColorSchemeChanged(bool isWorkSpaceChanged = false, bool isWorkSpaceAboutToChange = false)
        {
            // The sender is null because the event is static; a COLORTHEME change arrives here
            // with both flags false.
            AcadColorSchemeChanged?.Invoke(null,
                new AcadColorSchemeChangedEventArgs(isWorkSpaceChanged, isWorkSpaceAboutToChange));
        }
    }

    public class AcadColorSchemeChangedEventArgs : EventArgs
    {
        public AcadColorSchemeChangedEventArgs(bool isWorkSpaceChanged = false, bool isWorkSpaceAboutToChange = false)
        {
            IsWorkSpaceChanged = isWorkSpaceChanged;
            IsWorkSpaceAboutToChange = isWorkSpaceAboutToChange;
        }

        public bool IsWorkSpaceChanged { get; set; }
        public bool IsWorkSpaceAboutToChange { get; set; }
    }
}
