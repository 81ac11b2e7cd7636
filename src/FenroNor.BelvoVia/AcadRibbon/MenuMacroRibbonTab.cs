/*
 * Describes a ribbon tab. The type is fixed to RibbonTab, command and help text are null, and only
 * the name, resource key, key tip and enabled flag are forwarded. When the name is read, a
 * resource string found under ObjectKey + "_Name" replaces the given name.
 */
using Autodesk.Windows;

namespace FenroNor.BelvoVia.AcadRibbon
{
  public class MenuMacroRibbonTab : MenuMacro
  {
    public MenuMacroRibbonTab(string uId,
                              string name,
                              string objectKey = null,
                              string keyTip = null,
                              bool isEnabled = true) : base(RibbonItemTypes.RibbonTab,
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
