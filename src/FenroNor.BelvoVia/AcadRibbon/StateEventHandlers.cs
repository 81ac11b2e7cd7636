/*
 * Declares delegate types for palette set enabled-state and visibility-state events, hidden from
 * editor member lists.
 */
using System.ComponentModel;
using FenroNor.BelvoVia.AcadRibbon;

namespace FenroNor.BelvoVia.AcadRibbon
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public delegate void EnabledStateEventHandler(object sender, PaletteSetEnabledStateEventArgs e);

    [EditorBrowsable(EditorBrowsableState.Never)]
    public delegate void VisibilityStateEventHandler(object sender, PaletteSetVisibilityStateEventArgs e);
}
