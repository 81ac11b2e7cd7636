/*
 * Describes a toggle button. Like a plain button it forwards type, identity, label, command, help
 * text, resource key, key tip and style, and it adds the initial checked state and a check-state
 * handler. The handler is only stored in the base's CheckStateChanged property; nothing here
 * subscribes it or invokes it. Named arguments let the split-button and row-panel parameters keep
 * their base defaults.
 */
using System;

using Autodesk.Windows;

namespace FenroNor.BelvoVia.AcadRibbon
{
  public class MenuMacroRibbonToggleButton : MenuMacro
  {
    public MenuMacroRibbonToggleButton(string uId,
                                       string name,
                                       string command,
                                       string helpString = null,
                                       string objectKey = null,
                                       string keyTip = null,
                                       RibbonButtonStyle style = RibbonButtonStyle.None,
                                       bool isChecked = false,
                                       EventHandler checkStateChanged = null,
                                       bool isEnabled = true) : base(RibbonItemTypes.RibbonToggleButton,
                                                                     uId,
                                                                     name,
                                                                     command,
                                                                     helpString,
                                                                     objectKey,
                                                                     keyTip,
                                                                     style,
                                                                     isChecked: isChecked,
                                                                     checkStateChanged: checkStateChanged,
                                                                     isEnabled: isEnabled)
    { }
  }
}
