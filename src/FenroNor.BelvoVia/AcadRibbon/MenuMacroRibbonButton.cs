/*
 * Describes a plain ribbon button. The item type is fixed to RibbonButton, and the identity,
 * label, command, help text, resource key, key tip, style and enabled state are forwarded to the
 * MenuMacro constructor. The split-button, row-panel and check-state settings keep the base
 * defaults, so they read Clipped, None, false, NoStretch, 100, top-justified and unchecked.
 */
using Autodesk.Windows;

namespace FenroNor.BelvoVia.AcadRibbon
{
  public class MenuMacroRibbonButton : MenuMacro
  {
    public MenuMacroRibbonButton(string uId,
                                 string name,
                                 string command,
                                 string helpString = null,
                                 string objectKey = null,
                                 string keyTip = null,
                                 RibbonButtonStyle style = RibbonButtonStyle.None,
                                 bool isEnabled = true) : base(RibbonItemTypes.RibbonButton,
                                                               uId,
                                                               name,
                                                               command,
                                                               helpString,
                                                               objectKey,
                                                               keyTip,
                                                               style,
                                                               isEnabled: isEnabled)
    { }
  }
}
