/*
 * Builds an AutoCAD ribbon from a tree of MenuMacro descriptions and keeps it in step with the
 * host afterwards. RibbonInit stores the resource manager, culture and color scheme, then walks
 * the tree through AddRibbonItem, which dispatches on each node's type to a builder that recurses
 * into its children. It also subscribes to color-scheme, language and WSCURRENT system-variable
 * events. Panels, buttons, split buttons and toggle buttons are recorded by UID in the shared
 * static SchemeImagesByKey map, and later image refreshes, language updates and enable/disable
 * passes find their live ribbon items through those keys. A panel's UID travels down the recursion
 * as the ref parameter mainUid, so each descendant records its panel, and enable/disable requests
 * made before anything is registered are parked and replayed at the end of RibbonInit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

using FenroNor.PlantToolResources;
using FenroNor.PlantToolsCommon;

using Autodesk.AutoCAD.ApplicationServices.Core;
using FenroNor.AcPlantCommon;
using FenroNor.BelvoVia.AcadRibbon;

namespace FenroNor.AcPlant.AcadRibbon
{
    /// <summary>
    /// Every member is static, so one set of ribbon state (registry, scheme, culture, workspace
    /// name, pending requests) is shared by all callers of this type.
    /// </summary>
    abstract public class AcadRibbon
    {
        /// <summary>
        /// Both properties are evaluated through LogHelper on every access rather than cached;
        /// ResourceName is the key under which parked enable/disable requests are stored and looked
        /// up.
        /// </summary>
        private static log4net.ILog Log => PlantToolLogger.LogHelper.Log();
        private static string ResourceName => PlantToolLogger.LogHelper.GetResourceName();
        /// <summary>
        /// Scheme used as the first index into each macro's Images when items are created and when
        /// images are refreshed; it stays at its default until RibbonInit or a color-scheme event
        /// reads the real value.
        /// </summary>
        static private ColorScheme _colorScheme = 0;
        /// <summary>
        /// Saved by RibbonInit and read by UpdateLanguage when it resolves localized names,
        /// descriptions and help entries.
        /// </summary>
        static System.Resources.ResourceManager _resourceManager = null;
        /// <summary>
        /// Set by RibbonInit and overwritten by UpdateLanguage with the culture from a
        /// language-change event.
        /// </summary>
        static System.Globalization.CultureInfo _culture = null;
        /// <summary>
        /// Backing store for SchemeImagesByKey; null until the getter first runs and creates it.
        /// </summary>
        private static Dictionary<string, MenuMacro> _schemeImagesByKey = null;

        /// <summary>
        /// Both events are raised with a null sender because the class has no instance to pass.
        /// </summary>
        public static event EventHandler WorkspaceAboutToChange;
        public static event EventHandler WorkspaceChanged;

        /// <summary>
        /// Last WSCURRENT value seen; MonitorWorkspaceChanged compares against it to decide whether
        /// a real switch happened.
        /// </summary>
        private static string _currentWorkspaceName = null;
        /// <summary>
        /// The culture is resolved and the color scheme read before AddRibbonItem runs, because the
        /// builders stamp the culture onto every macro and index images by the scheme. Each handler
        /// is removed before it is added, so calling RibbonInit again leaves exactly one
        /// subscription per event instead of stacking duplicates.
        /// </summary>
        public static void RibbonInit(Autodesk.Windows.RibbonControl ribbonControl, MenuMacro menuMacro, System.Resources.ResourceManager resourceManager, System.Globalization.CultureInfo culture)
        {
            // do initialization... 
            string mainUid = null;
            // Seeds the stored workspace name so that the first WSCURRENT change event has
            // something to compare against.
            CurrentWorkspaceName = (string)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("WSCURRENT");
            if (culture == null)
            {
                // With no culture supplied, the language manager is refreshed first so that
                // CurrentLanguage reflects the current setting before it is turned into a culture
                // on the next line.
                LanguageManager.Instance.UpdateLanguage(false);
                culture = PlantToolResources.PlantToolResources.GetLanguageCulture(PlantToolResources.PlantToolResources.CurrentLanguage);
            }
            _resourceManager = resourceManager;
            _culture = culture;
            // Read before the tree is built; reading it afterwards would leave every image created
            // during this call picked with the default scheme.
            _colorScheme = AcadColorSchemeUtils.GetAutocadColorScheme();
            // mainUid starts null, so a tab built here records a null MainUid; the first panel
            // reached sets it, and every later sibling keeps seeing that panel UID until another
            // panel replaces it.
            AddRibbonItem(ribbonControl, menuMacro, ref mainUid, resourceManager, culture);

            // The remove-then-add pairs make the subscriptions idempotent across repeated
            // initialisation.
            AcadColorSchemeUtils.AcadColorSchemeChanged -= OnAcadColorSchemeUtils_AcadColorSchemeChanged;
            AcadColorSchemeUtils.AcadColorSchemeChanged += OnAcadColorSchemeUtils_AcadColorSchemeChanged;
            PlantToolResources.PlantToolResources.PlantToolsLanguageChanged -= OnAcPlant_PlantToolsLanguageChanged;
            PlantToolResources.PlantToolResources.PlantToolsLanguageChanged += OnAcPlant_PlantToolsLanguageChanged;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged -= MonitorWorkspaceChanged;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged += MonitorWorkspaceChanged;
	        Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanging -= MonitorWorkspaceAboutToChange;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanging += MonitorWorkspaceAboutToChange;
            RibbonHelpPlugin.Initialize();

            // A ribbon object can be asked to get enabled/Disabled before the ribbon is initialized,
            //  so this, once the ribbon initilizes is checked to see if any enable/disable request
            //  are outstanding...
            _needsEnableStateChangeDict.TryGetValue(ResourceName, out _needsEnableStateChange);
            // The TryGetValue just before this resets _needsEnableStateChange to null when nothing
            // is parked under ResourceName, so only a request parked for this resource name is
            // replayed. It runs last so the items it targets already exist; a successful replay
            // clears the parked entry.
            if (_needsEnableStateChange != null) RibbonEnableDisable(_needsEnableStateChange.Enable, _needsEnableStateChange.IgnoreObjectKeys, _needsEnableStateChange.MenuMacroRibbonPanelIds);
        }

        /// <summary>
        /// Handles SystemVariableChanging for every variable but acts only on WSCURRENT. It stores
        /// whatever GetSystemVariable returns at that moment, tells the color-scheme utilities that
        /// a workspace change is about to happen, and then raises WorkspaceAboutToChange.
        /// </summary>
        static private void MonitorWorkspaceAboutToChange(object sender, Autodesk.AutoCAD.ApplicationServices.SystemVariableChangingEventArgs e)
        {
            if (e.Name == "WSCURRENT")
            {
                CurrentWorkspaceName = (string)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable(e.Name);
                AcadColorSchemeUtils.RaiseAcadColorSchemeChanged(isWorkSpaceChanged: false, isWorkSpaceAboutToChange: true);
                WorkspaceAboutToChange?.Invoke(null, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Handles SystemVariableChanged and raises notifications only when WSCURRENT now differs
        /// from the stored name. Example: if the stored name is "A" and the new value read is also
        /// "A", nothing is raised; if it reads "B", "B" is stored, the color-scheme change is
        /// raised with isWorkSpaceChanged true, and then WorkspaceChanged fires.
        /// </summary>
        static private void MonitorWorkspaceChanged(object sender, Autodesk.AutoCAD.ApplicationServices.SystemVariableChangedEventArgs e)
        {
            if (e.Name == "WSCURRENT")
            {
                var workspaceName = (string)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable(e.Name);
                // The null test comes first so Equals is never called on a null name;
                // string.Equals(string) is ordinal, so a change that differs only by letter case
                // still counts as a switch.
                if (CurrentWorkspaceName == null || !CurrentWorkspaceName.Equals(workspaceName))
                {
                    CurrentWorkspaceName = workspaceName;
                    AcadColorSchemeUtils.RaiseAcadColorSchemeChanged(isWorkSpaceChanged: true, isWorkSpaceAboutToChange: false);
                    WorkspaceChanged?.Invoke(null, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Plain read/write wrapper with no change notification; both workspace monitors and
        /// RibbonInit write it directly.
        /// </summary>
        static public string CurrentWorkspaceName
        {
            get { return _currentWorkspaceName; }
            set { _currentWorkspaceName = value; }
        }

        /// <summary>
        /// Add Ribbon Tab/Panel/Button/SplitButton based on menuMacroItem
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="menuMacro"></param>
        public static void AddRibbonItem(object parent, MenuMacro menuMacro, ref string mainUid, System.Resources.ResourceManager resourceManager, System.Globalization.CultureInfo culture)
        {
            // A null parent or macro adds nothing. Otherwise the resource manager and culture are
            // stamped onto each node as the recursion reaches it, so the whole tree receives them
            // on the way down.
            if ((parent == null) || (menuMacro == null)) return;
            menuMacro.ResourceManager = resourceManager;
            menuMacro.ResourceCulture = culture;

            // Tabs expect a RibbonControl parent, panels a RibbonTab, and all other kinds a
            // RibbonItemCollection; the `as` casts give null when the parent has the wrong type,
            // and each builder then skips the item. None and any unlisted type add nothing.
            switch (menuMacro.Type)
            {
                case RibbonItemTypes.None: break;
                case RibbonItemTypes.RibbonTab:
                    {
                        AddRibbonTab(parent as Autodesk.Windows.RibbonControl, menuMacro as MenuMacroRibbonTab, ref mainUid, resourceManager, culture);
                    }
                    break;
                case RibbonItemTypes.RibbonPanel:
                    {
                        AddRibbonPanel_(parent as Autodesk.Windows.RibbonTab, menuMacro as MenuMacroRibbonPanel, ref mainUid, resourceManager, culture);
                    }
                    break;
                case RibbonItemTypes.RibbonRow:
                    {
                        AddRibbonRow(parent as Autodesk.Windows.RibbonItemCollection, menuMacro as MenuMacroRibbonRow, ref mainUid, resourceManager, culture);
                    }
                    break;
                case RibbonItemTypes.RibbonRowPanel:
                    {
                        AddRibbonRowPanel_(parent as Autodesk.Windows.RibbonItemCollection, menuMacro as MenuMacroRibbonRowPanel, ref mainUid, resourceManager, culture);
                    }
                    break;
                case RibbonItemTypes.RibbonButton:
                    {
                        AddRibbonButton(parent as Autodesk.Windows.RibbonItemCollection, menuMacro as MenuMacroRibbonButton, ref mainUid, resourceManager, culture);
                    }
                    break;
                case RibbonItemTypes.RibbonSplitButton:
                    {
                        AddRibbonSplitButton(parent as Autodesk.Windows.RibbonItemCollection, menuMacro as MenuMacroRibbonSplitButton, ref mainUid, resourceManager, culture);
                    }
                    break;
                case RibbonItemTypes.RibbonToggleButton:
                    {
                        AddRibbonToggleButton(parent as Autodesk.Windows.RibbonItemCollection, menuMacro as MenuMacroRibbonToggleButton, ref mainUid, resourceManager, culture);
                    }
                    break;
            }
        }
        /// <summary>
        /// Returns true when a new tab is created and false when a tab with the same UID or Id
        /// already exists. In both cases the children are added into that tab, so several macro
        /// trees naming the same tab UID merge their panels into one tab. With a null argument
        /// nothing happens and the result stays true.
        /// </summary>
        public static bool AddRibbonTab(Autodesk.Windows.RibbonControl ribbonControl, MenuMacroRibbonTab menuMacroRibbonTab, ref string mainUid, System.Resources.ResourceManager resourceManager, System.Globalization.CultureInfo culture)
        {
            bool added = true;
            if ((ribbonControl != null) && (menuMacroRibbonTab != null))
            {
                Autodesk.Windows.RibbonTab ribbonTab = FindTab(ribbonControl, menuMacroRibbonTab.UID);
                if (ribbonTab == null)
                {
                    // MainUid is stamped only on a newly created tab; an existing tab's macro is
                    // left untouched.
                    menuMacroRibbonTab.MainUid = mainUid;
                    ribbonTab = new Autodesk.Windows.RibbonTab()
                    {
                        Name = menuMacroRibbonTab.Name,
                        Title = menuMacroRibbonTab.Name,
                        Id = menuMacroRibbonTab.UID,
                        UID = menuMacroRibbonTab.UID,
                        IsEnabled = menuMacroRibbonTab.IsEnabled,
                    };
                    // KeyTip is assigned only when non-blank, so the ribbon keeps its own default
                    // otherwise; the same rule is used by every builder below.
                    if (!string.IsNullOrWhiteSpace(menuMacroRibbonTab.KeyTip)) ribbonTab.KeyTip = menuMacroRibbonTab.KeyTip;
                    ribbonControl.Tabs.Add(ribbonTab);
                }
                else
                {
                    added = false;
                }
                foreach (var item in menuMacroRibbonTab.Items)
                {
                    AddRibbonItem(ribbonTab, item, ref mainUid, resourceManager, culture);
                }
            }
            return added;
        }
        /// <summary>
        /// Registers the panel, makes its UID the mainUid for everything beneath it, and builds the
        /// panel only if the tab has none with that UID. Unlike tabs, an existing panel returns
        /// false and its children are not added again. Because mainUid is passed by ref, the
        /// caller's variable still holds this panel's UID after the call returns.
        /// </summary>
        public static bool AddRibbonPanel_(Autodesk.Windows.RibbonTab ribbonTab, MenuMacroRibbonPanel menuMacroRibbonPanel, ref string mainUid, System.Resources.ResourceManager resourceManager, System.Globalization.CultureInfo culture)
        {
            bool added = true;
            if ((ribbonTab != null) && (menuMacroRibbonPanel != null))
            {
                // The ContainsKey guard keeps the first macro registered under a UID; a later
                // duplicate UID does not replace it.
                if (!SchemeImagesByKey.ContainsKey(menuMacroRibbonPanel.UID))
                {
                    SchemeImagesByKey[menuMacroRibbonPanel.UID] = menuMacroRibbonPanel;
                }

                mainUid = menuMacroRibbonPanel.UID; // set main uid to panel !!!
                menuMacroRibbonPanel.MainUid = mainUid;

                // FindPanel runs with the panel's own UID, which was just copied into mainUid.
                var ribbonPanel = FindPanel(ribbonTab, mainUid);
                if (ribbonPanel == null)
                {
                    ribbonPanel = new Autodesk.Windows.RibbonPanel()
                    {
                        Id = mainUid,
                        UID = mainUid,
                        IsEnabled = menuMacroRibbonPanel.IsEnabled
                    };
                    // **************** panelSource
                    var panelSourceId = mainUid + "_Source";
                    // The source's Id is the panel UID plus "_Source"; for a panel UID "P" the
                    // source is "P_Source", and both "P" and "P_Source" end up registered against
                    // the same panel macro.
                    var panelSource = new Autodesk.Windows.RibbonPanelSource()
                    {
                        Title = menuMacroRibbonPanel.Name,
                        Id = panelSourceId
                    };
                    if (!string.IsNullOrWhiteSpace(menuMacroRibbonPanel.KeyTip)) panelSource.KeyTip = menuMacroRibbonPanel.KeyTip;
                    // Registering the source Id as well gives UpdateLanguage and
                    // RibbonEnableDisable a second key for this panel. When FindItem returns no
                    // RibbonItem for a key, UpdateLanguage falls back to FindPanel.
                    if (!SchemeImagesByKey.ContainsKey(panelSourceId))
                    {
                        SchemeImagesByKey[panelSourceId] = menuMacroRibbonPanel;
                    }
                    // Children are added to the source's collection before the source is attached
                    // and the panel is added to the tab, so the complete subtree exists before the
                    // panel appears on the ribbon.
                    foreach (var item in menuMacroRibbonPanel.Items)
                    {
                        AddRibbonItem(panelSource.Items, item, ref mainUid, resourceManager, culture);
                    }
                    // set source to panel 
                    ribbonPanel.Source = panelSource;
                    ribbonTab.Panels.Add(ribbonPanel);
                }
                else
                {
                    added = false;
                }
            }
            return added;
        }
        /// <summary>
        /// A row is not a container: its children are added straight into the parent collection,
        /// and a RibbonRowBreak carrying the row's UID is appended after them to end the row.
        /// mainUid passes through unchanged, and the row itself is not registered in
        /// SchemeImagesByKey.
        /// </summary>
        public static void AddRibbonRow(Autodesk.Windows.RibbonItemCollection ribbonItemCollection, MenuMacroRibbonRow menuMacroRibbonRow, ref string mainUid, System.Resources.ResourceManager resourceManager, System.Globalization.CultureInfo culture)
        {
            if ((ribbonItemCollection != null) && (menuMacroRibbonRow != null))
            {
                menuMacroRibbonRow.MainUid = mainUid;
                var ribbonRowBreak = new Autodesk.Windows.RibbonRowBreak()
                {
                    Id = menuMacroRibbonRow.UID,
                    UID = menuMacroRibbonRow.UID,
                    IsEnabled = menuMacroRibbonRow.IsEnabled,
                };
                if (!string.IsNullOrWhiteSpace(menuMacroRibbonRow.KeyTip)) ribbonRowBreak.KeyTip = menuMacroRibbonRow.KeyTip;
                // A row with a null or empty item list gets a disabled label containing a single
                // space, so it still occupies a line before its break instead of collapsing.
                if ((menuMacroRibbonRow.Items == null) || (menuMacroRibbonRow.Items.Count == 0))
                {
                    // use a label as spacer...
                    var ribbonLabel_Spacer = new Autodesk.Windows.RibbonLabel()
                    {
                        Name = menuMacroRibbonRow.Name + "_Spacer",
                        ShowText = true,
                        Text = " ",
                        Id = menuMacroRibbonRow.UID + "_Spacer",
                        AllowInStatusBar = false,
                        AllowInToolBar = false,
                        GroupLocation = Autodesk.Private.Windows.RibbonItemGroupLocation.None,
                        IsEnabled = false,
                        IsVisible = true,
                        ResizeStyle = Autodesk.Windows.RibbonItemResizeStyles.NoText,
                    };
                    if (!string.IsNullOrWhiteSpace(menuMacroRibbonRow.KeyTip)) ribbonLabel_Spacer.KeyTip = menuMacroRibbonRow.KeyTip;

                    ribbonItemCollection.Add(ribbonLabel_Spacer);
                }
                else
                {
                    foreach (var item in menuMacroRibbonRow.Items)
                    {
                        AddRibbonItem(ribbonItemCollection, item, ref mainUid, resourceManager, culture);
                    }
                }
                // The break is appended in both branches, after the spacer or after the last
                // child.
                ribbonItemCollection.Add(ribbonRowBreak);
            }
        }
        /// <summary>
        /// Nests its children in a RibbonSubPanelSource with Id and UID equal to the row panel's
        /// UID plus "_Source", and copies resize priority, sub-panel resize style and top
        /// justification from the macro. The row panel is not registered, so only its registered
        /// descendants are reached by the image, language and enable/disable passes.
        /// </summary>
        public static void AddRibbonRowPanel_(Autodesk.Windows.RibbonItemCollection ribbonItemCollection, MenuMacroRibbonRowPanel menuMacroRibbonRowPanel, ref string mainUid, System.Resources.ResourceManager resourceManager, System.Globalization.CultureInfo culture)
        {
            if ((ribbonItemCollection != null) && (menuMacroRibbonRowPanel != null))
            {
                menuMacroRibbonRowPanel.MainUid = mainUid;

                var ribbonRowPanel = new Autodesk.Windows.RibbonRowPanel()
                {
                    Id = menuMacroRibbonRowPanel.UID,
                    UID = menuMacroRibbonRowPanel.UID,
                    IsEnabled = menuMacroRibbonRowPanel.IsEnabled,
                    ResizePriority = menuMacroRibbonRowPanel.RowPanelResizePriority,
                    SubPanelResizeStyle = menuMacroRibbonRowPanel.RowPanelResizeStyle,
                    IsTopJustified = menuMacroRibbonRowPanel.RowPanelTopJustify,
                    AreItemsArrangedFromRightToLeft = false
                };

                if (ribbonRowPanel != null)
                {
                    if (!string.IsNullOrWhiteSpace(menuMacroRibbonRowPanel.KeyTip)) ribbonRowPanel.KeyTip = menuMacroRibbonRowPanel.KeyTip;
                    var ribbonSubPanelSource = new Autodesk.Windows.RibbonSubPanelSource()
                    {
                        Id = menuMacroRibbonRowPanel.UID + "_Source",
                        UID = menuMacroRibbonRowPanel.UID + "_Source",
                    };
                    if (ribbonSubPanelSource != null)
                    {
                        foreach (var item in menuMacroRibbonRowPanel.Items)
                        {
                            AddRibbonItem(ribbonSubPanelSource.Items, item, ref mainUid, resourceManager, culture);
                        }
                        ribbonRowPanel.Source = ribbonSubPanelSource;
                    }
                    ribbonItemCollection.Add(ribbonRowPanel);
                }
            }
        }
        /// <summary>
        /// Registers the button, records the current panel UID on it, and builds a large vertical
        /// button whose command runs through a new MenuButtonCommandHandler with Command as its
        /// parameter. Style then overrides size and layout. Only the collection is null-checked
        /// before the macro's members are read.
        /// </summary>
        public static void AddRibbonButton(Autodesk.Windows.RibbonItemCollection ribbonItemCollection, MenuMacroRibbonButton menuMacroRibbonButton, ref string mainUid, System.Resources.ResourceManager resourceManager, System.Globalization.CultureInfo culture)
        {
            if (ribbonItemCollection != null)
            {
                if (!SchemeImagesByKey.ContainsKey(menuMacroRibbonButton.UID))
                {
                    SchemeImagesByKey[menuMacroRibbonButton.UID] = menuMacroRibbonButton;
                }

                menuMacroRibbonButton.MainUid = mainUid;

                // The label is wrapped at width 14 and retried one column wider until it fits on
                // at most two lines. Example: "Insert Nozzle Into Selected Tank" gives three lines
                // at widths 14 to 17 ("Insert Nozzle" / "Into Selected" / "Tank") and two at 18
                // ("Insert Nozzle" / "Into Selected Tank"). The loop ends because a wide enough
                // width yields a single line; an empty name yields no lines, and a null Name
                // throws inside WordWrap.
                int width = 14;
                string[] words;
                string wordWrapedName = menuMacroRibbonButton.Name;
                do
                {
                    wordWrapedName = WordWrap(menuMacroRibbonButton.Name, width);
                    words = wordWrapedName.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    width++;
                }
                while (words.Length > 2);
                // The second index into Images is false for the normal Image and true for
                // LargeImage; UpdateColorTheme uses the same pairing later when it swaps images.
                var ribbonButton = new Autodesk.Windows.RibbonButton()
                {
                    Name = menuMacroRibbonButton.Name,
                    ShowText = true,
                    Text = wordWrapedName,
                    Description = menuMacroRibbonButton.Description,
                    CommandParameter = menuMacroRibbonButton.Command,
                    CommandHandler = new MenuButtonCommandHandler(),
                    Id = menuMacroRibbonButton.UID,
                    UID = menuMacroRibbonButton.UID,
                    Image = menuMacroRibbonButton.Images[_colorScheme, false],
                    LargeImage = menuMacroRibbonButton.Images[_colorScheme, true],
                    AllowInStatusBar = true,
                    AllowInToolBar = true,
                    GroupLocation = Autodesk.Private.Windows.RibbonItemGroupLocation.None,
                    IsEnabled = menuMacroRibbonButton.IsEnabled,
                    IsVisible = true,
                    IsCheckable = true,
                    ShowImage = true,
                    Orientation = System.Windows.Controls.Orientation.Vertical,
                    Size = Autodesk.Windows.RibbonItemSize.Large,
                    ResizeStyle = Autodesk.Windows.RibbonItemResizeStyles.NoText,
                };
                if (!string.IsNullOrWhiteSpace(menuMacroRibbonButton.KeyTip)) ribbonButton.KeyTip = menuMacroRibbonButton.KeyTip;
                var helpSource = menuMacroRibbonButton.HelpSource;
                // Help is attached only for a non-blank source; the string may be relative or
                // absolute, and one that is neither throws UriFormatException from the Uri
                // constructor.
                if (!string.IsNullOrWhiteSpace(helpSource))
                {
                    ribbonButton.HelpSource = new Uri(helpSource, UriKind.RelativeOrAbsolute);
                    ribbonButton.HelpTopic = menuMacroRibbonButton.HelpTopic;
                }
                // Small hides text at standard size; SmallText lays out horizontally at standard
                // size; Large hides text at large size; LargeTextHorizontal is horizontal at large
                // size. None and any other value keep the vertical large layout set in the
                // initializer.
                switch (menuMacroRibbonButton.Style)
                {
                    case RibbonButtonStyle.Small:
                        ribbonButton.ShowText = false;
                        ribbonButton.Size = Autodesk.Windows.RibbonItemSize.Standard;
                        break;
                    case RibbonButtonStyle.SmallText:
                        ribbonButton.Orientation = System.Windows.Controls.Orientation.Horizontal;
                        ribbonButton.Size = Autodesk.Windows.RibbonItemSize.Standard;
                        break;
                    case RibbonButtonStyle.Large:
                        ribbonButton.ShowText = false;
                        ribbonButton.Size = Autodesk.Windows.RibbonItemSize.Large;
                        break;
                    case RibbonButtonStyle.LargeTextHorizontal:
                        ribbonButton.Orientation = System.Windows.Controls.Orientation.Horizontal;
                        ribbonButton.Size = Autodesk.Windows.RibbonItemSize.Large;
                        break;
                    // do default ... 
                    case RibbonButtonStyle.None:
                    default:
                        ribbonButton.Orientation = System.Windows.Controls.Orientation.Vertical;
                        ribbonButton.Size = Autodesk.Windows.RibbonItemSize.Large;
                        break;
                }
                ribbonItemCollection.Add(ribbonButton);
            }
        }

        /// <summary>
        /// Built like a button, but the label is wrapped once at a fixed width of 12 with no line
        /// limit, and grouping and synchronize behaviour come from SplitGrouping and
        /// SplitLineStyle. No command handler is set on the split button itself. Its children are
        /// built into the split button's own Items before it is added to the parent.
        /// </summary>
        public static void AddRibbonSplitButton(Autodesk.Windows.RibbonItemCollection ribbonItemCollection, MenuMacroRibbonSplitButton menuMacroRibbonSplitButton, ref string mainUid, System.Resources.ResourceManager resourceManager, System.Globalization.CultureInfo culture)
        {
            if (ribbonItemCollection != null)
            {
                if (!SchemeImagesByKey.ContainsKey(menuMacroRibbonSplitButton.UID))
                {
                    SchemeImagesByKey[menuMacroRibbonSplitButton.UID] = menuMacroRibbonSplitButton;
                }

                menuMacroRibbonSplitButton.MainUid = mainUid;

                var ribbonSplitButton = new Autodesk.Windows.RibbonSplitButton()
                {
                    Name = menuMacroRibbonSplitButton.Name,
                    ShowText = true,
                    Text = WordWrap(menuMacroRibbonSplitButton.Name, 12),
                    Description = menuMacroRibbonSplitButton.Description,
                    Id = menuMacroRibbonSplitButton.UID,
                    UID = menuMacroRibbonSplitButton.UID,
                    Image = menuMacroRibbonSplitButton.Images[_colorScheme, false],
                    LargeImage = menuMacroRibbonSplitButton.Images[_colorScheme, true],
                    AllowInStatusBar = true,
                    AllowInToolBar = true,
                    GroupLocation = Autodesk.Private.Windows.RibbonItemGroupLocation.None,
                    IsEnabled = menuMacroRibbonSplitButton.IsEnabled,
                    IsVisible = true,
                    IsCheckable = true,
                    ShowImage = true,
                    Orientation = System.Windows.Controls.Orientation.Vertical,
                    Size = Autodesk.Windows.RibbonItemSize.Large,
                    ResizeStyle = Autodesk.Windows.RibbonItemResizeStyles.NoText,
                    IsGrouping = menuMacroRibbonSplitButton.SplitGrouping,
                    SynchronizeOption = menuMacroRibbonSplitButton.SplitLineStyle,
                };
                if (!string.IsNullOrWhiteSpace(menuMacroRibbonSplitButton.KeyTip)) ribbonSplitButton.KeyTip = menuMacroRibbonSplitButton.KeyTip;
                var helpSource = menuMacroRibbonSplitButton.HelpSource;
                if (!string.IsNullOrWhiteSpace(helpSource))
                {
                    ribbonSplitButton.HelpSource = new Uri(helpSource, UriKind.RelativeOrAbsolute);
                    ribbonSplitButton.HelpTopic = menuMacroRibbonSplitButton.HelpTopic;
                }
                if (ribbonSplitButton != null)
                {
                    var style = menuMacroRibbonSplitButton.Style;
                    switch (style)
                    {
                        case RibbonButtonStyle.Small:
                            ribbonSplitButton.ShowText = false;
                            ribbonSplitButton.Size = Autodesk.Windows.RibbonItemSize.Standard;
                            break;
                        case RibbonButtonStyle.SmallText:
                            ribbonSplitButton.Orientation = System.Windows.Controls.Orientation.Horizontal;
                            ribbonSplitButton.Size = Autodesk.Windows.RibbonItemSize.Standard;
                            break;
                        case RibbonButtonStyle.Large:
                            ribbonSplitButton.ShowText = false;
                            ribbonSplitButton.Size = Autodesk.Windows.RibbonItemSize.Large;
                            break;
                        case RibbonButtonStyle.LargeTextHorizontal:
                            ribbonSplitButton.Orientation = System.Windows.Controls.Orientation.Horizontal;
                            ribbonSplitButton.Size = Autodesk.Windows.RibbonItemSize.Large;
                            break;
                        // do default ... 
                        case RibbonButtonStyle.None:
                        default:
                            ribbonSplitButton.Orientation = System.Windows.Controls.Orientation.Vertical;
                            ribbonSplitButton.Size = Autodesk.Windows.RibbonItemSize.Large;
                            break;
                    }
                    // Each child goes through AddRibbonItem with the split button's collection as
                    // parent, so the children are registered and receive mainUid like any other
                    // item.
                    foreach (var item in menuMacroRibbonSplitButton.Items)
	                {
                        AddRibbonItem(ribbonSplitButton.Items, item, ref mainUid, resourceManager, culture);
	                }
                    ribbonItemCollection.Add(ribbonSplitButton);
                }
            }
        }
        /// <summary>
        /// Same construction and label wrapping as AddRibbonButton, plus the toggle's initial
        /// IsChecked taken from the macro and, when the macro supplies one, a CheckStateChanged
        /// handler attached to the ribbon item.
        /// </summary>
        public static void AddRibbonToggleButton(Autodesk.Windows.RibbonItemCollection ribbonItemCollection, MenuMacroRibbonToggleButton menuMacroRibbonToogleButton, ref string mainUid, System.Resources.ResourceManager resourceManager, System.Globalization.CultureInfo culture)
        {
            if (ribbonItemCollection != null)
            {
                if (!SchemeImagesByKey.ContainsKey(menuMacroRibbonToogleButton.UID))
                {
                    SchemeImagesByKey[menuMacroRibbonToogleButton.UID] = menuMacroRibbonToogleButton;
                }

                menuMacroRibbonToogleButton.MainUid = mainUid;

                int width = 14;
                string[] words;
                string wordWrapedName = menuMacroRibbonToogleButton.Name;
                do
                {
                    wordWrapedName = WordWrap(menuMacroRibbonToogleButton.Name, width);
                    words = wordWrapedName.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    width++;
                }
                while (words.Length > 2);
                var ribbonToogleButton = new Autodesk.Windows.RibbonToggleButton()
                {
                    Name = menuMacroRibbonToogleButton.Name,
                    ShowText = true,
                    Text = wordWrapedName,
                    Description = menuMacroRibbonToogleButton.Description,
                    CommandParameter = menuMacroRibbonToogleButton.Command,
                    CommandHandler = new MenuButtonCommandHandler(),
                    Id = menuMacroRibbonToogleButton.UID,
                    UID = menuMacroRibbonToogleButton.UID,
                    Image = menuMacroRibbonToogleButton.Images[_colorScheme, false],
                    LargeImage = menuMacroRibbonToogleButton.Images[_colorScheme, true],
                    AllowInStatusBar = true,
                    AllowInToolBar = true,
                    GroupLocation = Autodesk.Private.Windows.RibbonItemGroupLocation.None,
                    IsEnabled = menuMacroRibbonToogleButton.IsEnabled,
                    IsVisible = true,
                    IsCheckable = true,
                    ShowImage = true,
                    Orientation = System.Windows.Controls.Orientation.Vertical,
                    Size = Autodesk.Windows.RibbonItemSize.Large,
                    ResizeStyle = Autodesk.Windows.RibbonItemResizeStyles.NoText,
                    IsThreeState = false, // setting to false will allow the built-in functionality toggle between a checked and unchecked state
                    IsChecked = menuMacroRibbonToogleButton.IsChecked,
                };
                if (!string.IsNullOrWhiteSpace(menuMacroRibbonToogleButton.KeyTip)) ribbonToogleButton.KeyTip = menuMacroRibbonToogleButton.KeyTip;
                var helpSource = menuMacroRibbonToogleButton.HelpSource;
                if (!string.IsNullOrWhiteSpace(helpSource))
                {
                    ribbonToogleButton.HelpSource = new Uri(helpSource, UriKind.RelativeOrAbsolute);
                    ribbonToogleButton.HelpTopic = menuMacroRibbonToogleButton.HelpTopic;
                }
                // The handler is attached only at creation; each build adds it once to a new
                // ribbon item.
                if (menuMacroRibbonToogleButton.CheckStateChanged != null) ribbonToogleButton.CheckStateChanged += menuMacroRibbonToogleButton.CheckStateChanged;
                switch (menuMacroRibbonToogleButton.Style)
                {
                    case RibbonButtonStyle.Small:
                        ribbonToogleButton.ShowText = false;
                        ribbonToogleButton.Size = Autodesk.Windows.RibbonItemSize.Standard;
                        break;
                    case RibbonButtonStyle.SmallText:
                        ribbonToogleButton.Orientation = System.Windows.Controls.Orientation.Horizontal;
                        ribbonToogleButton.Size = Autodesk.Windows.RibbonItemSize.Standard;
                        break;
                    case RibbonButtonStyle.Large:
                        ribbonToogleButton.ShowText = false;
                        ribbonToogleButton.Size = Autodesk.Windows.RibbonItemSize.Large;
                        break;
                    case RibbonButtonStyle.LargeTextHorizontal:
                        ribbonToogleButton.Orientation = System.Windows.Controls.Orientation.Horizontal;
                        ribbonToogleButton.Size = Autodesk.Windows.RibbonItemSize.Large;
                        break;
                    // do default ... 
                    case RibbonButtonStyle.None:
                    default:
                        ribbonToogleButton.Orientation = System.Windows.Controls.Orientation.Vertical;
                        ribbonToogleButton.Size = Autodesk.Windows.RibbonItemSize.Large;
                        break;
                }
                ribbonItemCollection.Add(ribbonToogleButton);
            }
        }
        /// <summary>
        /// Acts only when uId resolves to a RibbonToggleButton whose checked state differs from
        /// toggleState. The new state is then mirrored into the matching macro, so the macro tree
        /// and the live ribbon agree. Any other item type, an unknown uId, or an unchanged state
        /// does nothing.
        /// </summary>
        public static void SetToggledState(Autodesk.Windows.RibbonControl ribbonControl, MenuMacro menuMacro, string uId, bool toggleState)
        {
            var ribbonButton = ribbonControl.FindItem(uId, false, true) as Autodesk.Windows.RibbonItem;
            Autodesk.Windows.RibbonToggleButton ribbonToggleButton = null;
            if (ribbonButton != null) ribbonToggleButton = ribbonButton as Autodesk.Windows.RibbonToggleButton;
            if ((ribbonToggleButton != null) &&
                (ribbonToggleButton.IsChecked != toggleState))
            {
                ribbonToggleButton.IsChecked = toggleState;
                var oldmenuMacro = FindMenuMacro(menuMacro, uId);
                if (oldmenuMacro != null) oldmenuMacro.IsChecked = toggleState;
            }
        }
        /// <summary>
        /// Returns early on a null control or macro. Any found item is accepted, not only
        /// RibbonItem subclasses, and an unchanged state is left alone. When the state changes, the
        /// new value is also written into the matching macro.
        /// </summary>
        public static void SetEnabledState(Autodesk.Windows.RibbonControl ribbonControl, MenuMacro menuMacro, string uId, bool enabledState)
        {
            if ((ribbonControl == null) || (menuMacro == null)) return;

            var item = ribbonControl.FindItem(uId, false, true);
            if ((item != null) && (item.IsEnabled != enabledState))
            {
                item.IsEnabled = enabledState;
                var oldmenuMacro = FindMenuMacro(menuMacro, uId);
                if (oldmenuMacro != null) oldmenuMacro.IsEnabled = enabledState;
            }
        }
        /// <summary>
        /// Searches the macro tree for a UID: it checks the node itself, then all its direct
        /// children, and only then recurses into each child in order, returning the first match or
        /// null. Example: with root R, child A holding grandchild "x", and child B itself being
        /// "x", B is returned because direct children are checked before any deeper level. The
        /// argument must be non-null because its UID is read first.
        /// </summary>
        private static MenuMacro FindMenuMacro(MenuMacro menuMacro, string uId)
        {
            MenuMacro oldmenuMacro = null;
            if (menuMacro.UID == uId) oldmenuMacro = menuMacro;
            if ((oldmenuMacro == null) &&
                (menuMacro.Items != null) &&
                (menuMacro.Items.Count > 0))
            {
                oldmenuMacro = menuMacro.Items.FirstOrDefault(o => o.UID == uId);
                if (oldmenuMacro == null)
                {
                    foreach (var item in menuMacro.Items)
                    {
                        oldmenuMacro = FindMenuMacro(item, uId);
                        if (oldmenuMacro != null) break;
                    }
                }
            }
            return oldmenuMacro;
        }

        /// <summary>
        /// Tries the tab's own FindPanel first, then scans DockedPanelsView for a panel whose UID
        /// or Id equals uId exactly. A null tab or blank uId returns null.
        /// </summary>
        static private Autodesk.Windows.RibbonPanel FindPanel(Autodesk.Windows.RibbonTab ribbonTab, string uId)
        {
            Autodesk.Windows.RibbonPanel ribbonPanel = null;
            if ((ribbonTab != null) && (!string.IsNullOrWhiteSpace(uId)))
            {
                ribbonPanel = ribbonTab.FindPanel(uId);
                if (ribbonPanel == null)
                {
                    foreach (Autodesk.Windows.RibbonPanel panel in ribbonTab.DockedPanelsView)
                    {
                        if (panel != null)
                        {
                            if ((uId.Equals(panel.UID)) || (uId.Equals(panel.Id)))
                            {
                                ribbonPanel = panel;
                                break;
                            }
                        }
                    }
                }
            }
            return ribbonPanel;
        }
        /// <summary>
        /// Same two-step lookup for tabs: the control's FindTab first, then a scan of Tabs matching
        /// UID or Id. A null control or blank uId returns null.
        /// </summary>
        static private Autodesk.Windows.RibbonTab FindTab(Autodesk.Windows.RibbonControl ribbonControl, string uId)
        {
            Autodesk.Windows.RibbonTab ribbonTab = null;
            if ((ribbonControl != null) && (!string.IsNullOrWhiteSpace(uId)))
            {
                ribbonTab = ribbonControl.FindTab(uId);
                if (ribbonTab == null)
                {
                    if (ribbonControl.Tabs != null)
                    {
                        foreach (Autodesk.Windows.RibbonTab tab in ribbonControl.Tabs)
                        {
                            if (tab != null)
                            {
                                if ((uId.Equals(tab.UID)) || (uId.Equals(tab.Id)))
                                {
                                    ribbonTab = tab;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return ribbonTab;
        }

        /// <summary>
        /// Add carrier return character in right place in liine
        /// </summary>
        /// <param name="the_string">String input</param>
        /// <param name="width">width of texts</param>
        /// <returns></returns>
        public static string WordWrap(string the_string, int width)
        {
            // Splits the input at Environment.NewLine and breaks each line into pieces of at most
            // width characters at whitespace, using BreakLine when a line is too long. The
            // whitespace after each break is dropped, every piece is followed by a newline, and
            // empty lines are kept. A width below 1 returns the input unchanged, and a null string
            // throws at the Length check.
            int pos, next;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            // Lucidity check
            if (width < 1)
                return the_string;

            // Parse each line of text
            for (pos = 0; pos < the_string.Length; pos = next)
            {
                // Find end of line
                int eol = the_string.IndexOf(Environment.NewLine, pos);

                // With no further separator the current line runs to the end of the string;
                // otherwise the next line starts just past the separator's full length.
                if (eol == -1)
                    next = eol = the_string.Length;
                else
                    next = eol + Environment.NewLine.Length;

                // Copy this line of text, breaking into smaller lines as needed
                if (eol > pos)
                {
                    do
                    {
                        int len = eol - pos;

                        // Only lines longer than width are broken; a line exactly width characters
                        // long is copied whole.
                        if (len > width)
                            len = BreakLine(the_string, pos, width);

                        sb.Append(the_string, pos, len);
                        sb.Append(Environment.NewLine);

                        // Trim whitespace following break
                        pos += len;

                        // Skips the whitespace run at the break so the next piece does not begin
                        // with a space, and so a break of length 0 still makes progress.
                        while (pos < eol && char.IsWhiteSpace(the_string[pos]))
                            pos++;
                    } while (eol > pos);
                }
                else sb.Append(Environment.NewLine); // Preserve empty lines
            }

            // Trim also removes the newline appended after the last piece and any leading
            // whitespace, so a one-piece result contains no separator at all.
            return sb.ToString().Trim(); // Remove trailing spaces             
        }
        /// <summary>
        /// determines where to break lines
        /// </summary>
        /// <param name="text"></param>
        /// <param name="pos"></param>
        /// <param name="max"></param>
        /// <returns></returns>
        public static int BreakLine(string text, int pos, int max)
        {
            // Find last whitespace in line
            int i = max - 1;
            while (i >= 0 && !char.IsWhiteSpace(text[pos + i]))
                i--;
            if (i < 0)
                return max; // No whitespace found; break at maximum length
            // Find start of whitespace
            while (i >= 0 && char.IsWhiteSpace(text[pos + i]))
                i--;
            // Return length of text before whitespace
            return i + 1;
        }
        /// <summary>
        /// Lazily created registry of UID (and panel source Id) to macro. It is filled only by the
        /// panel, button, split-button and toggle builders, and iterated by UpdateColorTheme,
        /// UpdateLanguage and RibbonEnableDisable. The map is public and mutable.
        /// </summary>
        public static Dictionary<string, MenuMacro> SchemeImagesByKey
        {
            get
            {
                if (_schemeImagesByKey == null)
                {
                    _schemeImagesByKey = new Dictionary<string, MenuMacro>();
                }
                return _schemeImagesByKey;
            }
        }
        /// <summary>
        /// Re-reads the scheme, then for each registered key finds the live RibbonItem and replaces
        /// Image and LargeImage with the matching scheme images. A null image keeps the current
        /// one. Keys that resolve to no RibbonItem are skipped, and an exception from either image
        /// is swallowed separately, so one failure neither blocks the other image nor stops the
        /// loop.
        /// </summary>
        static private void UpdateColorTheme()
        {
            _colorScheme = AcadColorSchemeUtils.GetAutocadColorScheme();
            var ribbonControl = Autodesk.Windows.ComponentManager.Ribbon;
            foreach (var item in SchemeImagesByKey)
            {
                var uid = item.Key;
                var ribbonItem = ribbonControl.FindItem(uid, false, true) as Autodesk.Windows.RibbonItem;
                if (ribbonItem != null)
                {
                    try
                    {
                        var imageSource = SchemeImagesByKey[uid].Images[_colorScheme, false];
                        if (imageSource != null) ribbonItem.Image = imageSource;
                    }
                    catch (Exception) { }
                    try
                    {
                        var imageSource = SchemeImagesByKey[uid].Images[_colorScheme, true];
                        if (imageSource != null) ribbonItem.LargeImage = imageSource;
                    }
                    catch (Exception) { }
                }
            }
        }
        static private void OnAcadColorSchemeUtils_AcadColorSchemeChanged(object sender, EventArgs e)
        {
            UpdateColorTheme();
        }
        /// <summary>
        /// Relocalises every registered item for the new culture. For a RibbonItem it looks up
        /// name, description, help source and help topic with the item's ObjectKey and its panel
        /// UID, keeping the current value whenever the lookup is blank. The name is re-wrapped with
        /// the same 14-column, two-line rule used at build time. Keys with no RibbonItem fall back
        /// to FindPanel, which updates the panel source's name, title and description instead.
        /// </summary>
        static private void UpdateLanguage(System.Globalization.CultureInfo languageForUpdate)
        {
            _culture = languageForUpdate;
            string mainUid = null;
            var ribbonControl = Autodesk.Windows.ComponentManager.Ribbon;
            foreach (var item in SchemeImagesByKey)
            {
                var uid = item.Key;
                var menuMacro = item.Value;
                var objectKey = menuMacro.ObjectKey;

                // A panel entry uses its own UID as mainUid; other entries use the MainUid stamped
                // on them when they were built.
                if (menuMacro.Type == RibbonItemTypes.RibbonPanel) mainUid = menuMacro.UID;
                else mainUid = menuMacro.MainUid;
                var ribbonItem = ribbonControl.FindItem(uid, false, true) as Autodesk.Windows.RibbonItem;
                if (ribbonItem != null)
                {
                    var name = ribbonItem.Name;
                    var tmp_name = MenuMacro.GetName(objectKey, _resourceManager, languageForUpdate, mainUid);
                    if (!string.IsNullOrWhiteSpace(tmp_name)) name = tmp_name;
                    var description = ribbonItem.Description;
                    var tmp_description = MenuMacro.GetDescription(objectKey, _resourceManager, languageForUpdate, mainUid);
                    if (!string.IsNullOrWhiteSpace(tmp_description)) description = tmp_description;
                    string helpSource = null;
                    // Reading AbsoluteUri from a relative Uri throws InvalidOperationException, so
                    // the read is guarded and a relative or missing source simply leaves
                    // helpSource null.
                    try { helpSource = ribbonItem.HelpSource?.AbsoluteUri; }
                    catch (Exception) { }
                    var tmp_helpSource = MenuMacro.GetHelpSource(objectKey, _resourceManager, languageForUpdate, mainUid);
                    if (!string.IsNullOrWhiteSpace(tmp_helpSource)) helpSource = tmp_helpSource;
                    var helpTopic = ribbonItem.HelpTopic;
                    var tmp_helpTopic = MenuMacro.GetHelpTopic(objectKey, _resourceManager, languageForUpdate, mainUid);
                    if (!string.IsNullOrWhiteSpace(tmp_helpTopic)) helpTopic = tmp_helpTopic;

                    int width = 14;
                    string[] words;
                    string wordWrapedName = name;
                    do
                    {
                        wordWrapedName = WordWrap(name, width);
                        words = wordWrapedName.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        width++;
                    }
                    while (words.Length > 2);

                    ribbonItem.Name = name;
                    ribbonItem.Text = wordWrapedName;
                    ribbonItem.Description = description;
                    // Help is reassigned only when some source exists, either the current one or a
                    // looked-up one; otherwise the item keeps its existing help settings
                    // untouched.
                    if (!string.IsNullOrWhiteSpace(helpSource))
                    {
                        ribbonItem.HelpSource = new Uri(helpSource, UriKind.RelativeOrAbsolute);
                        ribbonItem.HelpTopic = helpTopic;
                    }
                }
                else
                {
                    var ribbonPanel = ribbonControl.FindPanel(uid, false);
                    if (ribbonPanel != null)
                    {
                        var ribbonPanelSource = ribbonPanel.Source;
                        if (ribbonPanelSource != null)
                        {
                            var name = ribbonPanelSource.Name;
                            var tmp_name = MenuMacro.GetName(objectKey, _resourceManager, languageForUpdate, mainUid);
                            if (!string.IsNullOrWhiteSpace(tmp_name)) name = tmp_name;
                            var title = ribbonPanelSource.Title;
                            // Title is taken from the same GetName lookup as the name, so both
                            // show the localized name when one exists.
                            var tmp_title = MenuMacro.GetName(objectKey, _resourceManager, languageForUpdate, mainUid);
                            if (!string.IsNullOrWhiteSpace(tmp_title)) title = tmp_title;
                            var description = ribbonPanelSource.Description;
                            var tmp_description = MenuMacro.GetDescription(objectKey, _resourceManager, languageForUpdate, mainUid);
                            if (!string.IsNullOrWhiteSpace(tmp_description)) description = tmp_description;

                            ribbonPanelSource.Name = name;
                            ribbonPanelSource.Title = title;
                            ribbonPanelSource.Description = description;
                        }
                    }
                }
            }
        }
        static private void OnAcPlant_PlantToolsLanguageChanged(object sender, LanguageCultureEventArgs e)
        {
            UpdateLanguage(e.Culture);
        }

        #region Ribbon Disable...
        /// <summary>
        /// A parked enable/disable request: the target state, the object keys to skip, and the
        /// panel UIDs to limit it to, where a null list means no restriction.
        /// </summary>
        private class EnableRibbonDefinition
        {
            public bool Enable { get; set; } = true;
            public List<string> IgnoreObjectKeys { get; set; }
            public List<string> MenuMacroRibbonPanelIds { get; set; }
        }
        /// <summary>
        /// Most recent parked request. RibbonInit reloads it from the dictionary, and a completed
        /// pass clears it.
        /// </summary>
        static private EnableRibbonDefinition _needsEnableStateChange = null;
        /// <summary>
        /// Parked requests keyed by ResourceName; each new request made before registration
        /// replaces the earlier one under the same key.
        /// </summary>
        static private Dictionary<string, EnableRibbonDefinition> _needsEnableStateChangeDict = new Dictionary<string, EnableRibbonDefinition>();
        /// <summary>
        /// Disables the registered items, logging rather than propagating any exception.
        /// </summary>
        public static void RibbonDisable(List<string> ignoreObjectKeys = null, List<string> menuMacroRibbonPanelIds = null)
        {
            try { RibbonEnableDisable(enable: false, ignoreObjectKeys, menuMacroRibbonPanelIds); }
            catch (Exception ex) { Log.Error(ex.Message, ex); }
        }
        /// <summary>
        /// Enables the registered items, logging rather than propagating any exception.
        /// </summary>
        public static void RibbonEnable(List<string> ignoreObjectKeys = null, List<string> menuMacroRibbonPanelIds = null)
        {
            try { RibbonEnableDisable(enable: true, ignoreObjectKeys, menuMacroRibbonPanelIds); }
            catch (Exception ex) { Log.Error(ex.Message, ex); }
        }
        /// <summary>
        /// If nothing is registered yet, the request is parked under ResourceName and replayed
        /// later by RibbonInit. Otherwise it walks the registry and sets IsEnabled on each live
        /// RibbonItem that passes both filters, then clears the parked request. Unlike
        /// SetEnabledState, it does not write the new state back into the macros.
        /// </summary>
        private static void RibbonEnableDisable(bool enable, List<string> ignoreObjectKeys = null, List<string> menuMacroRibbonPanelIds = null)
        {
            try
            {
                if ((SchemeImagesByKey == null) || (SchemeImagesByKey.Count == 0))
                {
                    // the ribbon has nvere been configured... cannnot do this yet...
                    _needsEnableStateChange = new EnableRibbonDefinition()
                    {
                        Enable = enable,
                        IgnoreObjectKeys = ignoreObjectKeys,
                        MenuMacroRibbonPanelIds = menuMacroRibbonPanelIds,
                    };
                    _needsEnableStateChangeDict[ResourceName] = _needsEnableStateChange;
                    return; 
                }
                string mainUid = null;
                var ribbonControl = Autodesk.Windows.ComponentManager.Ribbon;
                foreach (var item in SchemeImagesByKey)
                {
                    var uid = item.Key;
                    var menuMacro = item.Value;
                    // mainUid carries over from the most recent panel entry met during
                    // enumeration. Example with panel filter ["P1"] and entries P1, P1_Source,
                    // btnA, P2, btnB: btnA is enabled or disabled, and btnB is skipped. Entries
                    // enumerated before any panel entry see a null mainUid, so a non-null filter
                    // excludes them unless it contains null.
                    if (menuMacro.Type == RibbonItemTypes.RibbonPanel) mainUid = menuMacro.UID;
                    if ((menuMacroRibbonPanelIds == null) ||
                        (menuMacroRibbonPanelIds.Contains(mainUid)))
                    {
                        if (ribbonControl.FindItem(uid, false, true) is Autodesk.Windows.RibbonItem ribbonItem)
                        {
                            // The ignore list is matched against ObjectKey, not UID, so every
                            // entry sharing a listed key is left as it is.
                            if ((ignoreObjectKeys == null) || (!ignoreObjectKeys.Contains(menuMacro.ObjectKey)))
                            {
                                ribbonItem.IsEnabled = enable;
                            }
                        }
                    }
                }
                // Clearing happens only after the loop completes; an exception inside the loop is
                // logged and leaves the parked request in place.
                _needsEnableStateChange = null;
                _needsEnableStateChangeDict.Remove(ResourceName);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
            }
        }
        #endregion Ribbon Disable...
    }
}
