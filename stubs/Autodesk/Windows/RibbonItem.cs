// Stand-in for the host, AutoCAD Plant 3D: the ribbon's items (labels, rows, buttons), held in memory.
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows
{
    public class RibbonItemCollection : Collection<RibbonItem>
    {
        /// <summary>The item with this id, looked for in the items and in the items they hold.</summary>
        internal RibbonItem Find(string id) =>
            this.FirstOrDefault(item => item.Id == id) ?? this.Select(item => item.SubItems?.Find(id)).FirstOrDefault(item => item != null);
    }

    public class RibbonItem
    {
        public string Id { get; set; }
        public string UID { get; set; }
        public string Name { get; set; }
        public string Text { get; set; }
        public string Description { get; set; }
        public string KeyTip { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool IsVisible { get; set; } = true;
        public bool ShowText { get; set; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
        public Uri HelpSource { get; set; }
        public string HelpTopic { get; set; }
        public bool AllowInStatusBar { get; set; }
        public bool AllowInToolBar { get; set; }
        public Private.Windows.RibbonItemGroupLocation GroupLocation { get; set; }
        public RibbonItemResizeStyles ResizeStyle { get; set; }

        internal virtual RibbonItemCollection SubItems => null;
    }

    public class RibbonLabel : RibbonItem
    {
    }

    public class RibbonRowBreak : RibbonItem
    {
    }

    public class RibbonRowPanel : RibbonItem
    {
        public int ResizePriority { get; set; }
        public RibbonRowPanelResizeStyle SubPanelResizeStyle { get; set; }
        public bool IsTopJustified { get; set; }
        public bool AreItemsArrangedFromRightToLeft { get; set; }
        public RibbonSubPanelSource Source { get; set; }

        internal override RibbonItemCollection SubItems => Source?.Items;
    }

    public class RibbonCommandItem : RibbonItem
    {
        /// <summary>What the command handler gets to run.</summary>
        public object CommandParameter { get; set; }

        /// <summary>Called by the host with the item when the item is clicked.</summary>
        public ICommand CommandHandler { get; set; }
    }

    public class RibbonButton : RibbonCommandItem
    {
        public bool ShowImage { get; set; }
        public bool IsCheckable { get; set; }
        public Orientation Orientation { get; set; }
        public RibbonItemSize Size { get; set; }
    }

    public class RibbonListButton : RibbonButton
    {
        public enum RibbonListButtonSynchronizeOption
        {
            Clipped
        }

        public bool IsGrouping { get; set; }
        public RibbonListButtonSynchronizeOption SynchronizeOption { get; set; }
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();

        internal override RibbonItemCollection SubItems => Items;
    }

    public class RibbonSplitButton : RibbonListButton
    {
    }

    public class RibbonToggleButton : RibbonButton
    {
        private bool _isChecked;

        public bool IsThreeState { get; set; }

        /// <summary>Checked or not; a change raises <see cref="CheckStateChanged"/>.</summary>
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked == value) return;
                _isChecked = value;
                CheckStateChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler CheckStateChanged;
    }

    /// <summary>
    /// Only the help link is kept here, while the library's ribbon tooltip also carries a title and
    /// content.
    /// </summary>
    public class RibbonToolTip
    {
        public Uri HelpSource { get; set; }
    }

    public enum RibbonItemSize
    {
        Standard,
        Large
    }

    public enum RibbonItemResizeStyles
    {
        NoText
    }

    public enum RibbonRowPanelResizeStyle
    {
        NoStretch
    }
}

namespace Autodesk.Internal.Windows
{
    /// <summary>A tooltip the host shows: its content (e.g. a ribbon tooltip) and its help link.</summary>
    public class ToolTip
    {
        public object Content { get; set; }
        public Uri HelpSource { get; set; }
    }
}

namespace Autodesk.Private.Windows
{
    public enum RibbonItemGroupLocation
    {
        None
    }
}
