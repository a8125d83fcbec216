// Stand-in for the Actipro Ribbon window and layout controls (RibbonWindow, Ribbon, Tab, Group,
// Backstage, BackstageTab) on plain WPF: the window is a Window, the ribbon a TabControl of tabs
// holding groups side by side, and the application menu (backstage) its first tab, "File".
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using ActiproSoftware.Windows.Controls.Ribbon.Controls;
using ActiproSoftware.Windows.Controls.Ribbon.Controls.Primitives;

namespace ActiproSoftware.Windows.Controls.Ribbon
{
    /// <summary>
    /// A window for a ribbon; ApplicationName is shown as its title.
    /// </summary>
    public class RibbonWindow : Window
    {
        public static readonly DependencyProperty ApplicationNameProperty = DependencyProperty.Register(
            "ApplicationName", typeof(string), typeof(RibbonWindow),
            new PropertyMetadata(null, (d, e) => ((RibbonWindow)d).Title = (string)e.NewValue));

        public string ApplicationName
        {
            get { return (string)GetValue(ApplicationNameProperty); }
            set { SetValue(ApplicationNameProperty, value); }
        }
    }

    /// <summary>
    /// The ribbon: a TabControl of Tabs. SelectedTabChanged is raised when another Tab is selected;
    /// the "File" tab that shows the ApplicationMenu is not a Tab and does not raise it.
    /// </summary>
    [ContentProperty("Tabs")]
    public class Ribbon : TabControl
    {
        public static readonly RoutedEvent SelectedTabChangedEvent = EventManager.RegisterRoutedEvent(
            "SelectedTabChanged", RoutingStrategy.Bubble, typeof(EventHandler<TabPropertyChangedRoutedEventArgs>), typeof(Ribbon));

        public static readonly DependencyProperty ApplicationMenuProperty = DependencyProperty.Register(
            "ApplicationMenu", typeof(object), typeof(Ribbon), new PropertyMetadata(null, OnApplicationMenuChanged));

        private readonly TabItem _applicationMenuTab = new TabItem { Header = "File" };
        private Tab _selectedTab;

        public ItemCollection Tabs
        {
            get { return Items; }
        }

        public object ApplicationMenu
        {
            get { return GetValue(ApplicationMenuProperty); }
            set { SetValue(ApplicationMenuProperty, value); }
        }

        public event EventHandler<TabPropertyChangedRoutedEventArgs> SelectedTabChanged
        {
            add { AddHandler(SelectedTabChangedEvent, value); }
            remove { RemoveHandler(SelectedTabChangedEvent, value); }
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            // The ribbon opens on its first Tab, not on the File tab.
            if (!(SelectedItem is Tab))
            {
                Tab first = Items.OfType<Tab>().FirstOrDefault();
                if (first != null)
                    SelectedItem = first;
            }
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            Tab tab = SelectedItem as Tab;
            if (tab != null && tab != _selectedTab)
            {
                Tab old = _selectedTab;
                _selectedTab = tab;
                RaiseEvent(new TabPropertyChangedRoutedEventArgs(SelectedTabChangedEvent, this, old, tab));
            }
        }

        private static void OnApplicationMenuChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Ribbon ribbon = (Ribbon)d;
            ribbon._applicationMenuTab.Content = e.NewValue;
            if (e.NewValue == null)
                ribbon.Items.Remove(ribbon._applicationMenuTab);
            else if (!ribbon.Items.Contains(ribbon._applicationMenuTab))
                ribbon.Items.Insert(0, ribbon._applicationMenuTab);
        }
    }
}

namespace ActiproSoftware.Windows.Controls.Ribbon.Controls
{
    /// <summary>
    /// Event data of Ribbon.SelectedTabChanged.
    /// </summary>
    public class TabPropertyChangedRoutedEventArgs : RoutedEventArgs
    {
        public TabPropertyChangedRoutedEventArgs(RoutedEvent routedEvent, object source, Tab oldValue, Tab newValue)
            : base(routedEvent, source)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public Tab OldValue { get; private set; }

        public Tab NewValue { get; private set; }

        protected override void InvokeEventHandler(Delegate genericHandler, object genericTarget)
        {
            ((EventHandler<TabPropertyChangedRoutedEventArgs>)genericHandler)(genericTarget, this);
        }
    }

    /// <summary>
    /// A ribbon tab: a TabItem headed by Label, showing its Items (groups) side by side.
    /// </summary>
    [ContentProperty("Items")]
    public class Tab : TabItem
    {
        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(
            "Label", typeof(string), typeof(Tab), new PropertyMetadata(null, (d, e) => ((Tab)d).Header = e.NewValue));

        public static readonly DependencyProperty KeyTipAccessTextProperty = DependencyProperty.Register(
            "KeyTipAccessText", typeof(string), typeof(Tab), new PropertyMetadata(null, KeyTip.OnAccessTextChanged));

        private readonly StackPanel _panel = new StackPanel { Orientation = Orientation.Horizontal };

        public Tab()
        {
            Content = _panel;
        }

        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        public string KeyTipAccessText
        {
            get { return (string)GetValue(KeyTipAccessTextProperty); }
            set { SetValue(KeyTipAccessTextProperty, value); }
        }

        public UIElementCollection Items
        {
            get { return _panel.Children; }
        }
    }

    /// <summary>
    /// A ribbon group: a GroupBox headed by Label, showing its Items side by side.
    /// </summary>
    [ContentProperty("Items")]
    public class Group : GroupBox
    {
        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(
            "Label", typeof(string), typeof(Group), new PropertyMetadata(null, (d, e) => ((Group)d).Header = e.NewValue));

        private readonly StackPanel _panel = new StackPanel { Orientation = Orientation.Horizontal };

        public Group()
        {
            Content = _panel;
        }

        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        public UIElementCollection Items
        {
            get { return _panel.Children; }
        }
    }

    /// <summary>
    /// The backstage (application menu): a TabControl with its tabs on the left. Items that are not
    /// tabs, such as ribbon buttons, stand in the tab strip as they are.
    /// </summary>
    public class Backstage : TabControl
    {
        public Backstage()
        {
            TabStripPlacement = Dock.Left;
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is UIElement;
        }
    }

    /// <summary>
    /// A tab of the backstage.
    /// </summary>
    public class BackstageTab : TabItem
    {
    }
}
