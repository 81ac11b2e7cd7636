using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Diagnostics;
using FenroNor.PlantToolLogger;
using log4net;

using Autodesk.Windows;

namespace FenroNor.BelvoVia.AcadRibbon
{
  /// <summary>
  /// Describes one ribbon item (tab, panel, row, button and so on). Its nested children live in
  /// Items. Name, Description, HelpSource and HelpTopic are looked up in resources on every read,
  /// keyed by ObjectKey.
  /// </summary>
  public class MenuMacro
  {
    private string _name;
    private string _helpString;
    private string _helpSourceString;
    private string _helpTopicString;
    private readonly RibbonItemTypes _type;
    private List<MenuMacro> _items;
    private MenuSchemeImage _images;
    /// <summary>
    /// Static: assigning ResourceManager or ResourceCulture on any instance changes them for every
    /// MenuMacro. MainUid is per instance.
    /// </summary>
    private static ResourceManager _resourceManager;
    private static CultureInfo _resourceCulture;
    private string _mainUid;

    /// <summary>
    /// Process-wide flag. Only the first StoreMissingRibbonKey call clears an existing key file, so
    /// later calls append to a fresh list.
    /// </summary>
    internal static bool _isFirstStoreMissingRibbonKeyCall = true;

    private static ILog Log => LogHelper.Log();

    /// <summary>
    /// Split Button Line Style
    /// </summary>
    public RibbonListButton.RibbonListButtonSynchronizeOption SplitLineStyle
    {
      get;
      set;
    } = RibbonListButton.RibbonListButtonSynchronizeOption.Clipped;

    /// <summary>
    /// Row Panel Resize Style
    /// </summary>
    public RibbonRowPanelResizeStyle RowPanelResizeStyle
    {
      get;
      set;
    } = RibbonRowPanelResizeStyle.NoStretch;

    /// <summary>
    /// Row Panel Resize Priority
    /// </summary>
    public int RowPanelResizePriority
    {
      get;
      set;
    } = 100;

    /// <summary>
    /// Row Panel Top Justify
    /// </summary>
    public bool RowPanelTopJustify
    {
      get;
      set;
    } = true;

    /// <summary>
    /// Split, row-panel and check-state arguments only matter for the item types that use them. The
    /// subclasses pass just the ones that fit their type.
    /// </summary>
    public MenuMacro(RibbonItemTypes type,
                     string uId,
                     string name,
                     string command,
                     string helpString = null,
                     string objectKey = null,
                     string keyTip = null,
                     RibbonButtonStyle style = RibbonButtonStyle.None,
                     RibbonSplitButtonBehaviour splitBehaviour = RibbonSplitButtonBehaviour.None,
                     RibbonListButton.RibbonListButtonSynchronizeOption splitLineStyle = RibbonListButton.RibbonListButtonSynchronizeOption.Clipped,
                     bool splitGrouping = false,
                     RibbonRowPanelResizeStyle rowPanelResizeStyle = RibbonRowPanelResizeStyle.NoStretch,
                     int rowPanelResizePriority = 100,
                     bool rowPanelTopJustify = true,
                     bool isChecked = false,
                     EventHandler checkStateChanged = null,
                     bool isEnabled = true)
    {
      _type = type;
      UID = uId;
      Name = name;
      Command = command;
      // This only sets the fallback text. A non-blank "<ObjectKey>_Description" resource still
      // wins when Description is read.
      Description = helpString;
      ObjectKey = objectKey;
      KeyTip = keyTip;
      Style = style;
      SplitBehaviour = splitBehaviour;
      SplitLineStyle = splitLineStyle;
      SplitGrouping = splitGrouping;
      RowPanelResizeStyle = rowPanelResizeStyle;
      RowPanelResizePriority = rowPanelResizePriority;
      RowPanelTopJustify = rowPanelTopJustify;
      IsChecked = isChecked;
      CheckStateChanged = checkStateChanged;
      IsEnabled = isEnabled;
    }

    /// <summary>
    /// UID
    /// </summary>
    public string UID
    {
      get;
      set;
    }

    /// <summary>
    /// Command
    /// </summary>
    public string Command
    {
      get;
      set;
    }

    /// <summary>
    /// Name
    /// </summary>
    public string Name
    {
      get
      {
        // The resource "<ObjectKey>_Name" takes priority. The assigned name is returned only when
        // that lookup is null, empty or whitespace.
        string newName = GetName(ObjectKey, ResourceManager, ResourceCulture, MainUid);
        return !string.IsNullOrWhiteSpace(newName) ? newName : _name;
      }

      set
      {
        _name = value;
      }
    }

    /// <summary>
    /// Returns name string from resources
    /// </summary>
    /// <param name="baseKey"></param>
    /// <param name="resourceManager"></param>
    /// <param name="resourceCulture"></param>
    /// <param name="mainUid"></param>
    /// <returns></returns>
    public static string GetName(string baseKey, ResourceManager resourceManager, CultureInfo resourceCulture, string mainUid)
    {
      // just for debugging
      StoreMissingRibbonKey(baseKey + "_Name", mainUid, resourceCulture.TwoLetterISOLanguageName);

      // Whitespace-only resource text counts as missing, so the Name getter falls back to the
      // assigned value.
      string newName = null;
      newName = GetString(baseKey + "_Name", resourceManager, resourceCulture);
      if (!string.IsNullOrWhiteSpace(newName))
      {
        return newName;
      }

      // No string found for name and helpString
      newName = null;
      return newName;
    }

    /// <summary>
    /// Help source
    /// </summary>
    public string HelpSource
    {
      get
      {
        string name = GetHelpSource(ObjectKey, ResourceManager, ResourceCulture, MainUid);
        return !string.IsNullOrWhiteSpace(name) ? name : _helpSourceString;
      }

      set
      {
        _helpSourceString = value;
      }
    }

    /// <summary>
    /// Helpsource string from resources
    /// </summary>
    /// <param name="resourceManager"></param>
    /// <param name="resourceCulture"></param>
    /// <param name="baseKey"></param>
    /// <returns></returns>
    public static string GetHelpSource(string baseKey, ResourceManager resourceManager, CultureInfo resourceCulture, string mainUid)
    {
      // Lookup order for base "CMD" and main "MAIN": "CMD_HelpSource", then "MAIN_HelpSource",
      // then "ID_GLOBAL_HelpSource", then a default documentation address for the culture's
      // two-letter language. Without a mainUid, only the first key is tried.
      string output = null;

      try
      {
        // just for debugging
        StoreMissingRibbonKey(baseKey + "_HelpSource", mainUid, resourceCulture.TwoLetterISOLanguageName);

        // try set from commnand ribbonkey
        output = GetString(baseKey + "_HelpSource", resourceManager, resourceCulture);
        // ok, return
        if (!string.IsNullOrWhiteSpace(output))
        {
          return output;
        }

        // main ribbon button
        if (!string.IsNullOrWhiteSpace(mainUid))
        {
          output = GetString(mainUid + "_HelpSource", resourceManager, resourceCulture);
          // ok
          if (!string.IsNullOrWhiteSpace(output))
          {
            return output;
          }

          // fallback, global uid's
          output = GetString("ID_GLOBAL" + "_HelpSource", resourceManager, resourceCulture);
          // ok
          if (!string.IsNullOrWhiteSpace(output))
          {
            return output;
          }

          // default help link
          output = $"https://documentation.example/PlantTools/{resourceCulture.TwoLetterISOLanguageName}/PlantTools.html";
          // Reached only when mainUid is set, so in that case the method never returns null unless
          // an exception occurs.
          return output;
        }
      }
      catch (Exception ex)
      {
        // Any failure, such as a null resourceCulture, is logged and yields null. The getter then
        // falls back to the assigned help source.
        Log.Error($"MenuMacro.GetHelpSource <{baseKey}>, <{resourceManager}>, <{resourceCulture}>, <{mainUid}>: {ex.Message}", ex);
        return null;
      }

      // No string found for helpsource
      return null;
    }

    /// <summary>
    /// Help topic
    /// </summary>
    public string HelpTopic
    {
      get
      {
        string name = GetHelpTopic(ObjectKey, ResourceManager, ResourceCulture, MainUid);
        return !string.IsNullOrWhiteSpace(name) ? name : _helpTopicString;
      }

      set
      {
        _helpTopicString = value;
      }
    }

    /// <summary>
    /// helptopic string from resources
    /// </summary>
    /// <param name="resourceManager"></param>
    /// <returns></returns>
    public static string GetHelpTopic(string baseKey, ResourceManager resourceManager, CultureInfo resourceCulture, string mainUid)
    {
      // just for debugging
      StoreMissingRibbonKey(baseKey + "_HelpTopic", mainUid, resourceCulture.TwoLetterISOLanguageName);

      // try set from commnand ribbonkey
      string helpTopicString = GetString(baseKey + "_HelpTopic", resourceManager, resourceCulture);
      // ok, return
      if (!string.IsNullOrWhiteSpace(helpTopicString))
      {
        return helpTopicString;
      }

      return null;
    }

    /// <summary>
    /// Description
    /// </summary>
    public string Description
    {
      get
      {
        string description = GetDescription(ObjectKey, ResourceManager, ResourceCulture, MainUid);
        return !string.IsNullOrWhiteSpace(description) ? description : _helpString;
      }

      set
      {
        _helpString = value;
      }
    }

    /// <summary>
    /// Returns description string from resources
    /// </summary>
    /// <param name="cmdObjectKey"></param>
    /// <returns></returns>
    public static string GetDescription(string objectKey, ResourceManager resourceManager, CultureInfo resourceCulture, string mainUid)
    {
      // just for debugging
      StoreMissingRibbonKey(objectKey + "_Description", mainUid, resourceCulture.TwoLetterISOLanguageName);

      // try set from commnand object key
      string helpString = GetString(objectKey + "_Description", resourceManager, resourceCulture);
      // ok, return
      if (!string.IsNullOrWhiteSpace(helpString))
      {
        return helpString;
      }

      return null;
    }

    /// <summary>
    /// Store the missing key in temp path of the pc(C:\Users\[username]\AppData\Local\Temp).
    /// E.g. MissingRibbonKeys_[mainUid].txt
    /// </summary>
    /// <param name="key"></param>
    /// <param name="mainUid"></param>
    /// <param name="languageName"></param>
    [Conditional("DEBUG")]
    internal static void StoreMissingRibbonKey(string key, string mainUid, string languageName)
    {
      // One file per mainUid in the temp folder, for example "MissingRibbonKeys_MAIN.txt". Because
      // the method is Conditional("DEBUG"), calls and their argument expressions are dropped from
      // non-DEBUG builds.
      string fileName = "MissingRibbonKeys_" + mainUid + ".txt";
      string filePath = Path.Combine(Path.GetTempPath(), fileName);

      // Only the file for the first mainUid seen in the process is deleted. Files for other
      // mainUid values keep their earlier lines.
      if (_isFirstStoreMissingRibbonKeyCall)
      {
        if (File.Exists(filePath))
        {
          File.Delete(filePath);
        }

        _isFirstStoreMissingRibbonKeyCall = false;
      }

      var lineStr = $"[{languageName}]\t...\t<{key}>";

      using StreamWriter missingKeyFile = File.AppendText(filePath);

      // Every looked-up key is written, not only missing ones, and a key repeats on each property
      // read.
      missingKeyFile.WriteLine(lineStr);
    }

    /// <summary>
    /// Object key
    /// </summary>
    public string ObjectKey
    {
      get;
      set;
    }

    /// <summary>
    /// Tooltip key modifier
    /// </summary>
    public string KeyTip
    {
      get;
      set;
    }

    /// <summary>
    /// Images
    /// </summary>
    public MenuSchemeImage Images
    {
      get
      {
        // Built once, on first read. If ObjectKey is blank, null is returned and nothing is
        // cached. Once built, the object stays cached even if all four images are null.
        if (_images == null && !string.IsNullOrWhiteSpace(ObjectKey))
        {
          // For ObjectKey "Foo", the keys are "Foo16", "Foo32", "Foo16Dark" and "Foo32Dark".
          _images = new MenuSchemeImage(GetImage(ObjectKey + "16"),
                                        GetImage(ObjectKey + "32"),
                                        GetImage(ObjectKey + "16Dark"),
                                        GetImage(ObjectKey + "32Dark"));
        }

        return _images;
      }

      set
      {
        _images = value;
      }
    }

    /// <summary>
    /// Type of the item
    /// </summary>
    public RibbonItemTypes Type => _type;

    /// <summary>
    /// Style
    /// </summary>
    public RibbonButtonStyle Style
    {
      get;
      set;
    }

    /// <summary>
    /// SplitBehaviour
    /// </summary>
    public RibbonSplitButtonBehaviour SplitBehaviour
    {
      get;
      set;
    }

    /// <summary>
    /// Split Grouping
    /// </summary>
    public bool SplitGrouping
    {
      get;
      set;
    }

    /// <summary>
    /// Checked
    /// </summary>
    public bool IsChecked
    {
      get;
      set;
    }

    /// <summary>
    /// Check State Changed
    /// </summary>
    public EventHandler CheckStateChanged
    {
      get;
      set;
    }

    /// <summary>
    /// Enabled
    /// </summary>
    public bool IsEnabled
    {
      get;
      set;
    }

    /// <summary>
    /// Items
    /// </summary>
    public List<MenuMacro> Items
    {
      get
      {
        return _items;
      }

      set
      {
        _items = value;
      }
    }

    /// <summary>
    /// Resource Manager
    /// </summary>
    public ResourceManager ResourceManager
    {
      // The backing field is static, see the note on the fields.
      get
      {
        return _resourceManager;
      }
      set
      {
        _resourceManager = value;
      }
    }

    /// <summary>
    /// Resource Culture
    /// </summary>
    public CultureInfo ResourceCulture
    {
      get
      {
        return _resourceCulture;
      }
      set
      {
        _resourceCulture = value;
      }
    }

    /// <summary>
    /// Main UID
    /// </summary>
    public string MainUid
    {
      get
      {
        return _mainUid;
      }
      set
      {
        _mainUid = value;
      }
    }

    internal Image GetImage(string imageKey)
    {
      Image image = null;
      if (ResourceManager != null)
      {
        // Throws InvalidCastException if the resource exists but is not an Image. A missing key
        // yields null.
        image = (Image)ResourceManager.GetObject(imageKey, ResourceCulture);
      }

      return image;
    }

    /// <summary>
    /// Returns string from resources
    /// </summary>
    /// <param name="key"></param>
    /// <param name="resources"></param>
    /// <param name="cultureInfo"></param>
    /// <returns></returns>
    internal static string GetString(string key, ResourceManager resourceManager, CultureInfo resourceCulture)
    {
      // Both a manager and a culture are required. Either being null means "no string", which
      // makes every resource-backed property use its assigned fallback.
      if (resourceManager != null && resourceCulture != null)
      {
        return resourceManager.GetString(key, resourceCulture);
      }

      return null;
    }
  }
}
