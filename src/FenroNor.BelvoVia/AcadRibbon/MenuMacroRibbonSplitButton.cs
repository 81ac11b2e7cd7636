/*
 * Describes a split button. The type is fixed to RibbonSplitButton and the command passed to the
 * base is null, so the split button holds no command string of its own. Style, split behaviour,
 * line style and grouping follow keyTip in the base constructor's positional order, with defaults
 * None, None, Clipped and false. The row-panel and check-state settings stay at the base defaults,
 * and the inherited Items list starts null until a caller assigns it.
 */
using Autodesk.Windows;

namespace FenroNor.BelvoVia.AcadRibbon
{
  public class MenuMacroRibbonSplitButton : MenuMacro
  {
    public MenuMacroRibbonSplitButton(string uId,
                                      string name,
                                      string helpString = null,
                                      string objectKey = null,
                                      string keyTip = null,
                                      string commandType = null,
                                      RibbonButtonStyle style = RibbonButtonStyle.None,
                                      RibbonSplitButtonBehaviour splitBehaviour = RibbonSplitButtonBehaviour.None,
                                      RibbonListButton.RibbonListButtonSynchronizeOption splitLineStyle = RibbonListButton.RibbonListButtonSynchronizeOption.Clipped,
                                      bool splitGrouping = false,
                                      bool isEnabled = true) : base(RibbonItemTypes.RibbonSplitButton,
                                                                    uId,
                                                                    name,
                                                                    null,
                                                                    helpString,
                                                                    objectKey,
                                                                    keyTip,
                                                                    style,
                                                                    splitBehaviour,
                                                                    splitLineStyle,
                                                                    splitGrouping,
                                                                    isEnabled: isEnabled)
    { }
  }
}
