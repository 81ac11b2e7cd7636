/*
 * Describes a ribbon row. The type is fixed to RibbonRow and name, command and help text are all
 * null, so its Name resolves only from the resource string under ObjectKey + "_Name" and otherwise
 * reads null.
 */
using Autodesk.Windows;

namespace FenroNor.BelvoVia.AcadRibbon
{
  public class MenuMacroRibbonRow : MenuMacro
  {
    public MenuMacroRibbonRow(string uId,
                              string objectKey = null,
                              string keyTip = null,
                              bool isEnabled = true) : base(RibbonItemTypes.RibbonRow,
                                                            uId,
                                                            null,
                                                            null,
                                                            null,
                                                            objectKey,
                                                            keyTip,
                                                            isEnabled: isEnabled)
    { }
  }
}
