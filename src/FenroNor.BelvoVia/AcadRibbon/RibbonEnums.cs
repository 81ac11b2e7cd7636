/*
 * Enumerations for ribbon button display styles, ribbon item kinds and split button behaviours;
 * each starts with None, so an unset field holds None.
 */
namespace FenroNor.BelvoVia.AcadRibbon
{
    public enum RibbonButtonStyle
    {
        None,
        Large,
        LargeTextVertical,
        LargeTextHorizontal,
        Small,
        SmallText
    }

    public enum RibbonItemTypes
    {
        None,
        RibbonTab,
        RibbonPanel,
        RibbonRowPanel,
        RibbonRow,
        RibbonButton,
        RibbonSplitButton,
        RibbonToggleButton
    }

    public enum RibbonSplitButtonBehaviour
    {
        None,
        DropDownRecent,
        DropDown,
        SplitRecent,
        Split,
        SplitRecentStatic
    }
}
