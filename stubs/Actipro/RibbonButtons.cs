// Stand-in for the Actipro Ribbon buttons and edit controls (ButtonBase, Button, PopupButton,
// CheckBox, TextBox, ExecuteRoutedEventArgs) on plain WPF controls. The button look comes from
// Themes/Generic.xaml: a plain WPF Button showing the image and label.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using ActiproSoftware.Windows.Controls.Ribbon.Controls.Primitives;

namespace ActiproSoftware.Windows.Controls.Ribbon.Controls
{
    /// <summary>
    /// Event data of a ribbon button's Click.
    /// </summary>
    public class ExecuteRoutedEventArgs : RoutedEventArgs
    {
        public ExecuteRoutedEventArgs(RoutedEvent routedEvent, object source)
            : base(routedEvent, source)
        {
        }

        protected override void InvokeEventHandler(Delegate genericHandler, object genericTarget)
        {
            ((EventHandler<ExecuteRoutedEventArgs>)genericHandler)(genericTarget, this);
        }
    }

    /// <summary>
    /// A ribbon button: raises Click and runs its Command when pressed; IsChecked holds a checked
    /// state, shown highlighted.
    /// </summary>
    public class Button : ButtonBase
    {
        public static readonly RoutedEvent ClickEvent = EventManager.RegisterRoutedEvent(
            "Click", RoutingStrategy.Bubble, typeof(EventHandler<ExecuteRoutedEventArgs>), typeof(Button));

        public static readonly DependencyProperty CommandProperty = DependencyProperty.Register(
            "Command", typeof(ICommand), typeof(Button), new PropertyMetadata(null, OnCommandChanged));

        public static readonly DependencyProperty CommandParameterProperty = DependencyProperty.Register(
            "CommandParameter", typeof(object), typeof(Button), new PropertyMetadata(null, OnCommandParameterChanged));

        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register(
            "IsChecked", typeof(bool?), typeof(Button),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        private EventHandler _canExecuteChangedHandler;

        static Button()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Button), new FrameworkPropertyMetadata(typeof(Button)));
        }

        public event EventHandler<ExecuteRoutedEventArgs> Click
        {
            add { AddHandler(ClickEvent, value); }
            remove { RemoveHandler(ClickEvent, value); }
        }

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        public bool? IsChecked
        {
            get { return (bool?)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        protected override bool IsEnabledCore
        {
            get { return base.IsEnabledCore && CanExecuteCommand(); }
        }

        protected override void OnClick()
        {
            RaiseEvent(new ExecuteRoutedEventArgs(ClickEvent, this));

            ICommand command = Command;
            if (command != null && CanExecuteCommand())
            {
                RoutedCommand routed = command as RoutedCommand;
                if (routed != null)
                    routed.Execute(CommandParameter, this);
                else
                    command.Execute(CommandParameter);
            }
        }

        private bool CanExecuteCommand()
        {
            ICommand command = Command;
            if (command == null)
                return true;
            RoutedCommand routed = command as RoutedCommand;
            return routed != null ? routed.CanExecute(CommandParameter, this) : command.CanExecute(CommandParameter);
        }

        private static void OnCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Button button = (Button)d;
            if (button._canExecuteChangedHandler == null)
                button._canExecuteChangedHandler = (s, a) => button.CoerceValue(IsEnabledProperty);

            ICommand oldCommand = e.OldValue as ICommand;
            if (oldCommand != null)
                oldCommand.CanExecuteChanged -= button._canExecuteChangedHandler;
            ICommand newCommand = e.NewValue as ICommand;
            if (newCommand != null)
                newCommand.CanExecuteChanged += button._canExecuteChangedHandler;

            button.CoerceValue(IsEnabledProperty);
        }

        private static void OnCommandParameterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Button)d).CoerceValue(IsEnabledProperty);
        }
    }

    /// <summary>
    /// A ribbon button that opens a popup showing its PopupContent; a menu item clicked in the
    /// popup closes it.
    /// </summary>
    [ContentProperty("PopupContent")]
    public class PopupButton : ButtonBase
    {
        public static readonly DependencyProperty PopupContentProperty = DependencyProperty.Register(
            "PopupContent", typeof(object), typeof(PopupButton));

        public static readonly DependencyProperty IsPopupOpenProperty = DependencyProperty.Register(
            "IsPopupOpen", typeof(bool), typeof(PopupButton),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        static PopupButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PopupButton), new FrameworkPropertyMetadata(typeof(PopupButton)));
        }

        public PopupButton()
        {
            AddHandler(MenuItem.ClickEvent, new RoutedEventHandler((s, e) => IsPopupOpen = false), true);
        }

        public object PopupContent
        {
            get { return GetValue(PopupContentProperty); }
            set { SetValue(PopupContentProperty, value); }
        }

        public bool IsPopupOpen
        {
            get { return (bool)GetValue(IsPopupOpenProperty); }
            set { SetValue(IsPopupOpenProperty, value); }
        }

        protected override void OnClick()
        {
            IsPopupOpen = !IsPopupOpen;
        }
    }

    /// <summary>
    /// A ribbon check box: a WPF CheckBox whose Label is its content.
    /// </summary>
    public class CheckBox : System.Windows.Controls.CheckBox
    {
        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(
            "Label", typeof(string), typeof(CheckBox),
            new PropertyMetadata(null, (d, e) => ((CheckBox)d).Content = e.NewValue));

        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }
    }
}

namespace ActiproSoftware.Windows.Controls.Ribbon.Controls.Primitives
{
    /// <summary>
    /// Common part of the ribbon buttons: label, images and key tip. The template holds a WPF button
    /// named PART_Button whose click, or the key tip as access key, calls OnClick.
    /// </summary>
    public abstract class ButtonBase : Control
    {
        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(
            "Label", typeof(string), typeof(ButtonBase));

        public static readonly DependencyProperty ImageSourceSmallProperty = DependencyProperty.Register(
            "ImageSourceSmall", typeof(ImageSource), typeof(ButtonBase));

        public static readonly DependencyProperty ImageSourceLargeProperty = DependencyProperty.Register(
            "ImageSourceLarge", typeof(ImageSource), typeof(ButtonBase));

        public static readonly DependencyProperty KeyTipAccessTextProperty = DependencyProperty.Register(
            "KeyTipAccessText", typeof(string), typeof(ButtonBase), new PropertyMetadata(null, KeyTip.OnAccessTextChanged));

        private System.Windows.Controls.Primitives.ButtonBase _part;

        static ButtonBase()
        {
            // The inner WPF button is the tab stop, not this control around it.
            IsTabStopProperty.OverrideMetadata(typeof(ButtonBase), new FrameworkPropertyMetadata(false));
        }

        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        public ImageSource ImageSourceSmall
        {
            get { return (ImageSource)GetValue(ImageSourceSmallProperty); }
            set { SetValue(ImageSourceSmallProperty, value); }
        }

        public ImageSource ImageSourceLarge
        {
            get { return (ImageSource)GetValue(ImageSourceLargeProperty); }
            set { SetValue(ImageSourceLargeProperty, value); }
        }

        public string KeyTipAccessText
        {
            get { return (string)GetValue(KeyTipAccessTextProperty); }
            set { SetValue(KeyTipAccessTextProperty, value); }
        }

        public override void OnApplyTemplate()
        {
            if (_part != null)
                _part.Click -= OnPartClick;
            base.OnApplyTemplate();
            _part = GetTemplateChild("PART_Button") as System.Windows.Controls.Primitives.ButtonBase;
            if (_part != null)
                _part.Click += OnPartClick;
        }

        protected override void OnAccessKey(AccessKeyEventArgs e)
        {
            OnClick();
        }

        protected abstract void OnClick();

        private void OnPartClick(object sender, RoutedEventArgs e)
        {
            // The inner button's click stops here; the ribbon control raises its own.
            e.Handled = true;
            OnClick();
        }
    }

    /// <summary>
    /// A ribbon text box: a WPF TextBox. (Kept out of Ribbon.Controls, whose users also name the
    /// WPF TextBox without namespace.)
    /// </summary>
    public class TextBox : System.Windows.Controls.TextBox
    {
    }

    /// <summary>
    /// Key tips as WPF access keys: Alt plus the key tip text acts on the control.
    /// </summary>
    internal static class KeyTip
    {
        /// <summary>
        /// In this stub, key tip text only registers a WPF access key and shows no badge, unlike
        /// the Actipro Ribbon, which shows key tip badges when Alt is pressed and acts on the
        /// control once the tip's text is typed.
        /// </summary>
        internal static void OnAccessTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            IInputElement element = (IInputElement)d;
            string oldText = e.OldValue as string;
            string newText = e.NewValue as string;
            if (!string.IsNullOrEmpty(oldText))
                AccessKeyManager.Unregister(oldText, element);
            if (!string.IsNullOrEmpty(newText))
                AccessKeyManager.Register(newText, element);
        }
    }
}
