/*
 * Describes a ribbon panel. The type is fixed to RibbonPanel, and null is passed for both command
 * and help text, so a panel never carries a command and its Description comes only from the
 * resource lookup on the object key. Name, key, key tip and enabled state are forwarded.
 */
using Autodesk.Windows;

namespace FenroNor.BelvoVia.AcadRibbon
{
  public class MenuMacroRibbonPanel : MenuMacro
  {
    public MenuMacroRibbonPanel(string uId,
                                string name,
                                string objectKey = null,
                                string keyTip = null,
                                bool isEnabled = true) : base(RibbonItemTypes.RibbonPanel,
                                                              uId,
                                                              name,
                                                              null,
                                                              null,
                                                              objectKey,
                                                              keyTip,
                                                              isEnabled: isEnabled)
    { }
  }
}
