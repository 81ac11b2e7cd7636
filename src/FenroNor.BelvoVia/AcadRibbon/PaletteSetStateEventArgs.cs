using System;

namespace FenroNor.BelvoVia.AcadRibbon
{
    /// <summary>
    /// A palette set's enabled state changed.
    /// </summary>
    public class PaletteSetEnabledStateEventArgs : EventArgs
    {
    }

    /// <summary>
    /// A palette set's visibility changed.
    /// </summary>
    public class PaletteSetVisibilityStateEventArgs : EventArgs
    {
    }
}
