/*
 * Describes a row panel. The type is fixed to RibbonRowPanel; name, command and help text are
 * null, and objectKey has no default, so every caller must pass it. The layout values resizeStyle,
 * resizePriority and topJustify feed the base's RowPanelResizeStyle, RowPanelResizePriority and
 * RowPanelTopJustify. Their defaults match the base: NoStretch, 100 and true.
 */
using Autodesk.Windows;

namespace FenroNor.BelvoVia.AcadRibbon
{
  public class MenuMacroRibbonRowPanel : MenuMacro
  {
    public MenuMacroRibbonRowPanel(string uId,
                                   string objectKey,
                                   string keyTip = null,
                                   RibbonRowPanelResizeStyle resizeStyle = RibbonRowPanelResizeStyle.NoStretch,
                                   int resizePriority = 100,
                                   bool topJustify = true,
                                   bool isEnabled = true) : base(RibbonItemTypes.RibbonRowPanel,
                                                                 uId,
                                                                 null,
                                                                 null,
                                                                 null,
                                                                 objectKey,
                                                                 keyTip,
                                                                 rowPanelResizeStyle: resizeStyle,
                                                                 rowPanelResizePriority: resizePriority,
                                                                 rowPanelTopJustify: topJustify,
                                                                 isEnabled: isEnabled)
    { }
  }
}
