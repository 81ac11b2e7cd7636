// Stand-in for the host, AutoCAD Plant 3D: the ribbon (tabs, panels and their sources), held in memory.
using System.Collections.ObjectModel;
using System.Linq;

namespace Autodesk.Windows
{
    /// <summary>The host's shared UI parts.</summary>
    public static class ComponentManager
    {
        /// <summary>The application's one ribbon.</summary>
        public static RibbonControl Ribbon { get; } = new RibbonControl();

        /// <summary>Raised by the host when a tooltip opens or closes; the stand-in has no tooltips of its own.</summary>
        public static event EventHandler ToolTipOpened;
        public static event EventHandler ToolTipClosed;
    }

    public class RibbonControl
    {
        public Collection<RibbonTab> Tabs { get; } = new Collection<RibbonTab>();

        public RibbonTab FindTab(string id) => Tabs.FirstOrDefault(tab => tab.Id == id);

        /// <summary>Finds a panel by id in all tabs; the stand-in has no contextual tabs, so the flag changes nothing.</summary>
        public RibbonPanel FindPanel(string id, bool searchActiveTabOnly) =>
            Tabs.Select(tab => tab.FindPanel(id)).FirstOrDefault(panel => panel != null);

        /// <summary>Finds an item by id in all panels, rows and split buttons; the flags change nothing here.</summary>
        public RibbonItem FindItem(string id, bool searchActiveTabOnly, bool searchContextualTabs) =>
            Tabs.SelectMany(tab => tab.Panels).Select(panel => panel.Source?.Items.Find(id)).FirstOrDefault(item => item != null);
    }

    public class RibbonTab
    {
        public string Id { get; set; }
        public string UID { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public string KeyTip { get; set; }
        public bool IsEnabled { get; set; } = true;

        public Collection<RibbonPanel> Panels { get; } = new Collection<RibbonPanel>();

        /// <summary>The panels docked in the tab: all of them, as the stand-in has no floating panels.</summary>
        public IEnumerable<RibbonPanel> DockedPanelsView => Panels;

        public RibbonPanel FindPanel(string id) => Panels.FirstOrDefault(panel => panel.Id == id);
    }

    public class RibbonPanel
    {
        public string Id { get; set; }
        public string UID { get; set; }
        public bool IsEnabled { get; set; } = true;
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Id { get; set; }
        public string UID { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string KeyTip { get; set; }
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }

    public class RibbonSubPanelSource : RibbonPanelSource
    {
    }
}
