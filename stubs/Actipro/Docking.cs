// Stand-in for the Actipro Docking controls (DockSite, Workspace, TabbedMdiHost, DockingWindow,
// ToolWindow, DocumentWindow) on plain WPF panels and tabs: a DockSite is a DockPanel with a
// row of tool window tab groups on each side and its content (the Workspace) in the middle; the
// Workspace holds the TabbedMdiHost, a TabControl of the open document windows. Auto-hidden tool
// windows sit in a collapsed Expander at the side of the DockSite. Nothing floats.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

namespace ActiproSoftware.Windows.Controls.Docking
{
    public enum Direction
    {
        Left,
        Right,
        Bottom,
        Content,
    }

    public enum DockingWindowState
    {
        Docked,
        Floating,
        AutoHide,
        Document,
    }

    /// <summary>
    /// The docking area: tool windows dock at its sides, documents show in the Workspace's
    /// TabbedMdiHost. The attached ControlSize gives a tool window's width (left/right) or height
    /// (bottom) when it opens a new tab group.
    /// </summary>
    [ContentProperty("Content")]
    public class DockSite : DockPanel
    {
        public static readonly DependencyProperty ControlSizeProperty = DependencyProperty.RegisterAttached(
            "ControlSize", typeof(Size), typeof(DockSite), new PropertyMetadata(new Size(200, 200)));

        internal readonly DockAreas Areas;

        public DockSite()
        {
            Areas = new DockAreas(this, true);
            AreDocumentWindowsDestroyedOnClose = true;
            DocumentWindows = new ObservableCollection<DocumentWindow>();
            DocumentWindows.CollectionChanged += OnDocumentWindowsChanged;
        }

        public static Size GetControlSize(DependencyObject obj)
        {
            return (Size)obj.GetValue(ControlSizeProperty);
        }

        public static void SetControlSize(DependencyObject obj, Size value)
        {
            obj.SetValue(ControlSizeProperty, value);
        }

        /// <summary>
        /// When true, closing a document window also removes it from DocumentWindows.
        /// </summary>
        public bool AreDocumentWindowsDestroyedOnClose { get; set; }

        public ObservableCollection<DocumentWindow> DocumentWindows { get; private set; }

        public object Content
        {
            get { return Areas.Content; }
            set { Areas.Content = value; }
        }

        public Workspace Workspace
        {
            get { return Content as Workspace; }
        }

        internal TabControl MdiHost
        {
            get
            {
                TabbedMdiHost host = Workspace != null ? Workspace.Content as TabbedMdiHost : null;
                if (host == null)
                    throw new System.InvalidOperationException("The DockSite has no Workspace holding a TabbedMdiHost.");
                return host;
            }
        }

        private void OnDocumentWindowsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // A document window taken out of the collection leaves the dock site.
            if (e.OldItems != null)
            {
                foreach (DocumentWindow window in e.OldItems)
                    window.Detach();
            }
        }
    }

    /// <summary>
    /// The middle of a DockSite: shows its Content (a TabbedMdiHost), with tool windows docked at
    /// its sides.
    /// </summary>
    [ContentProperty("Content")]
    public class Workspace : DockPanel
    {
        internal readonly DockAreas Areas;

        public Workspace()
        {
            Areas = new DockAreas(this, false);
        }

        public object Content
        {
            get { return Areas.Content; }
            set { Areas.Content = value; }
        }
    }

    /// <summary>
    /// The tabs of the open document windows.
    /// </summary>
    public class TabbedMdiHost : TabControl
    {
    }

    /// <summary>
    /// A window of a DockSite: a tab (headed by Title) in one of the site's tab groups. A closed
    /// window keeps its State and place and is shown there again by Open or Activate.
    /// </summary>
    public abstract class DockingWindow : TabItem
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            "Title", typeof(string), typeof(DockingWindow), new PropertyMetadata(null, (d, e) => ((DockingWindow)d).UpdateHeader()));

        private readonly ImageSource _imageSource;

        protected DockingWindow(DockSite dockSite, string name, string title, ImageSource imageSource, object content)
        {
            Site = dockSite;
            _imageSource = imageSource;
            Name = name;
            Title = title;
            Content = content;
            CanClose = true;
        }

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        /// <summary>
        /// Whether the user may close the window. The stand-in offers no close gesture of its own,
        /// so only code closes windows.
        /// </summary>
        public bool CanClose { get; set; }

        public bool IsOpen { get; private set; }

        public DockingWindowState State { get; internal set; }

        internal DockSite Site { get; private set; }

        internal TabControl Host { get; private set; }

        public void Open()
        {
            if (!IsOpen)
                Reopen();
        }

        public void Activate()
        {
            Activate(true);
        }

        /// <summary>
        /// Opens the window if needed and selects its tab; with focus, an auto-hidden window's
        /// Expander is opened and the window's content takes the focus.
        /// </summary>
        public void Activate(bool focus)
        {
            Open();
            IsSelected = true;
            if (focus)
            {
                ToolWindowGroup group = Host as ToolWindowGroup;
                if (group != null && group.Expander != null)
                    group.Expander.IsExpanded = true;

                UIElement element = Content as UIElement;
                if (element == null || !element.Focus())
                    Focus();
            }
        }

        public virtual void Close()
        {
            Detach();
        }

        /// <summary>
        /// Closes the window and takes it out of the DockSite.
        /// </summary>
        public void Destroy()
        {
            Detach();
            DocumentWindow document = this as DocumentWindow;
            if (document != null)
                Site.DocumentWindows.Remove(document);
        }

        internal abstract void Reopen();

        internal void PlaceIn(TabControl host)
        {
            if (Host != host)
            {
                if (Host != null)
                    Host.Items.Remove(this);
                host.Items.Add(this);
                Host = host;
            }
            IsOpen = true;
        }

        internal void Detach()
        {
            if (Host != null)
                Host.Items.Remove(this);
            Host = null;
            IsOpen = false;
        }

        private void UpdateHeader()
        {
            if (_imageSource == null)
            {
                Header = Title;
            }
            else
            {
                StackPanel header = new StackPanel { Orientation = Orientation.Horizontal };
                header.Children.Add(new Image { Source = _imageSource, Stretch = Stretch.None, Margin = new Thickness(0, 0, 4, 0) });
                header.Children.Add(new TextBlock { Text = Title });
                Header = header;
            }
        }
    }

    /// <summary>
    /// A document window, shown as a tab of the TabbedMdiHost.
    /// </summary>
    public class DocumentWindow : DockingWindow
    {
        public DocumentWindow(DockSite dockSite, string name, string title, ImageSource imageSource, object content)
            : base(dockSite, name, title, imageSource, content)
        {
            State = DockingWindowState.Document;
            dockSite.DocumentWindows.Add(this);
        }

        public override void Close()
        {
            base.Close();
            if (Site.AreDocumentWindowsDestroyedOnClose)
                Site.DocumentWindows.Remove(this);
        }

        internal override void Reopen()
        {
            PlaceIn(Site.MdiHost);
        }
    }

    /// <summary>
    /// A tool window, docked in a tab group at a side of the DockSite or Workspace, or auto-hidden
    /// in the Expander at a side of the DockSite.
    /// </summary>
    public class ToolWindow : DockingWindow
    {
        private ToolWindowGroup _lastDockedGroup;
        private Dock _lastSide = System.Windows.Controls.Dock.Right;

        public ToolWindow(DockSite dockSite, string name, string title, ImageSource imageSource, object content)
            : base(dockSite, name, title, imageSource, content)
        {
        }

        /// <summary>
        /// Docks the window in a new tab group at the given side of the dock site; Content puts it
        /// among the documents.
        /// </summary>
        public void Dock(DockSite dockSite, Direction direction)
        {
            DockIn(dockSite.Areas, direction);
        }

        /// <summary>
        /// Docks the window in a new tab group at the given side of the workspace; Content puts it
        /// among the documents.
        /// </summary>
        public void Dock(Workspace workspace, Direction direction)
        {
            DockIn(workspace.Areas, direction);
        }

        /// <summary>
        /// Content adds the window as a tab to the target's tab group (docked or auto-hidden, as the
        /// target is); another direction opens a new tab group at the target group's side.
        /// </summary>
        public void Dock(ToolWindow target, Direction direction)
        {
            ToolWindowGroup group = target.Host as ToolWindowGroup ?? target._lastDockedGroup;
            if (group == null)
            {
                DockInGroup(Site.Areas.NewGroup(target._lastSide, DockSite.GetControlSize(this)));
            }
            else if (direction != Direction.Content)
            {
                DockInGroup(group.Areas.NewGroup(group.Side, DockSite.GetControlSize(this)));
            }
            else if (group.Expander != null)
            {
                PlaceIn(group);
                State = DockingWindowState.AutoHide;
                _lastSide = group.Side;
            }
            else
            {
                DockInGroup(group);
            }
        }

        /// <summary>
        /// Docks the window again where it was last docked.
        /// </summary>
        public void Dock()
        {
            if (IsOpen && State == DockingWindowState.Docked)
                return;
            DockInGroup(_lastDockedGroup ?? Site.Areas.NewGroup(_lastSide, DockSite.GetControlSize(this)));
        }

        /// <summary>
        /// Auto-hides the window at the side it was last docked at.
        /// </summary>
        public void AutoHide()
        {
            AutoHide(_lastSide);
        }

        public void AutoHide(Dock side)
        {
            PlaceIn(Site.Areas.AutoHideGroup(side));
            State = DockingWindowState.AutoHide;
            _lastSide = side;
        }

        internal override void Reopen()
        {
            if (State == DockingWindowState.AutoHide)
                AutoHide();
            else
                Dock();
        }

        private void DockIn(DockAreas areas, Direction direction)
        {
            if (direction == Direction.Content)
            {
                PlaceIn(Site.MdiHost);
                State = DockingWindowState.Docked;
                return;
            }

            Dock side = direction == Direction.Left ? System.Windows.Controls.Dock.Left
                : direction == Direction.Right ? System.Windows.Controls.Dock.Right
                : System.Windows.Controls.Dock.Bottom;
            DockInGroup(areas.NewGroup(side, DockSite.GetControlSize(this)));
        }

        private void DockInGroup(ToolWindowGroup group)
        {
            PlaceIn(group);
            State = DockingWindowState.Docked;
            _lastDockedGroup = group;
            _lastSide = group.Side;
        }
    }

    /// <summary>
    /// A tab group of tool windows, shown only while it holds any.
    /// </summary>
    internal sealed class ToolWindowGroup : TabControl
    {
        internal ToolWindowGroup(DockAreas areas, Dock side, Expander expander)
        {
            Areas = areas;
            Side = side;
            Expander = expander;
            Visibility = Visibility.Collapsed;
        }

        internal DockAreas Areas { get; private set; }

        internal Dock Side { get; private set; }

        /// <summary>
        /// The Expander holding an auto-hide group; null for docked groups.
        /// </summary>
        internal Expander Expander { get; private set; }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            Visibility visibility = Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            Visibility = visibility;
            if (Expander != null)
                Expander.Visibility = visibility;
        }
    }

    /// <summary>
    /// The sides of a DockSite or Workspace (a DockPanel): a row of tab groups at each side, the
    /// auto-hide Expanders outside them (DockSite only), and the content in the middle.
    /// </summary>
    internal sealed class DockAreas
    {
        private static readonly Dock[] Sides = { System.Windows.Controls.Dock.Top, System.Windows.Controls.Dock.Bottom, System.Windows.Controls.Dock.Left, System.Windows.Controls.Dock.Right };

        private readonly DockPanel _owner;
        private readonly Dictionary<Dock, StackPanel> _rows = new Dictionary<Dock, StackPanel>();
        private readonly Dictionary<Dock, ToolWindowGroup> _autoHideGroups = new Dictionary<Dock, ToolWindowGroup>();
        private object _content;
        private UIElement _contentElement;

        internal DockAreas(DockPanel owner, bool withAutoHide)
        {
            _owner = owner;

            if (withAutoHide)
            {
                foreach (Dock side in Sides)
                {
                    Expander expander = new Expander { Header = "Auto Hide", Visibility = Visibility.Collapsed };
                    expander.ExpandDirection = side == System.Windows.Controls.Dock.Left ? ExpandDirection.Right
                        : side == System.Windows.Controls.Dock.Right ? ExpandDirection.Left
                        : side == System.Windows.Controls.Dock.Top ? ExpandDirection.Down
                        : ExpandDirection.Up;
                    ToolWindowGroup group = new ToolWindowGroup(this, side, expander);
                    expander.Content = group;
                    DockPanel.SetDock(expander, side);
                    owner.Children.Add(expander);
                    _autoHideGroups[side] = group;
                }
            }

            foreach (Dock side in Sides)
            {
                StackPanel row = new StackPanel();
                row.Orientation = side == System.Windows.Controls.Dock.Left || side == System.Windows.Controls.Dock.Right
                    ? Orientation.Horizontal : Orientation.Vertical;
                DockPanel.SetDock(row, side);
                owner.Children.Add(row);
                _rows[side] = row;
            }
        }

        /// <summary>
        /// The content, the owner's last child, which fills the middle.
        /// </summary>
        internal object Content
        {
            get { return _content; }
            set
            {
                if (_contentElement != null)
                    _owner.Children.Remove(_contentElement);
                _content = value;
                _contentElement = value == null ? null : value as UIElement ?? new ContentPresenter { Content = value };
                if (_contentElement != null)
                    _owner.Children.Add(_contentElement);
            }
        }

        /// <summary>
        /// A new tab group at the outer edge of the given side, sized by the window's ControlSize.
        /// </summary>
        internal ToolWindowGroup NewGroup(Dock side, Size size)
        {
            ToolWindowGroup group = new ToolWindowGroup(this, side, null);
            StackPanel row = _rows[side];
            if (row.Orientation == Orientation.Horizontal)
                group.Width = size.Width;
            else
                group.Height = size.Height;

            if (side == System.Windows.Controls.Dock.Left || side == System.Windows.Controls.Dock.Top)
                row.Children.Insert(0, group);
            else
                row.Children.Add(group);
            return group;
        }

        internal ToolWindowGroup AutoHideGroup(Dock side)
        {
            return _autoHideGroups[side];
        }
    }
}
