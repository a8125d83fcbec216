/*
 * A full production-server window built around a ProductionServerViewModel that is created from
 * this window, the device, a golden-panel flag and an optional server address. The constructor
 * disconnects the device from its server, and CloseWindow undoes this by stopping the production
 * server, clearing production modes, reconnecting IPC if enabled and restarting the board. Keys
 * drive the run: Space calls Switch, Escape acts as the return button, Tab clears the barcode, and
 * Return in a barcode box commits it and moves focus onward. FoucsBarCode events and visibility
 * changes of barcode boxes refocus the first visible BarCodeTextBox found under BarCodeList.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ActiproSoftware.Windows.Controls.Ribbon.Controls;
using Shared;
using TouchController;

namespace TalvoTo
{
    /// <summary>
    /// Interaction logic for ProductionServerWindow.xaml
    /// </summary>
    public partial class ProductionServerWindow : Window
    {
        public ProductionServerWindow(TouchController.Device touchDevice, bool isGoldenPanelCollection, System.Net.IPAddress serverAddress = null)
        {
            InitializeComponent();

            // Disconnected before the view model takes the same device; CloseWindow reconnects it
            // only when EnableIPCServer is set.
            touchDevice.DisconnectServer();

            _viewModel = new ProductionServerViewModel(this, touchDevice, isGoldenPanelCollection, serverAddress);
            this.DataContext = _viewModel;

            _viewModel.FoucsBarCode += new EventHandler(OnFoucsBarCode);
        }

        public void CloseWindow()
        {
            // The production server is stopped and both production flags are cleared before IPC
            // reconnects and the board starts again.
            _viewModel.StopServer();
            _viewModel.ServerTouchDevice.IsInProductionMode = false;
            _viewModel.ServerTouchDevice.IsProductionFullScreen = false;
            if (_viewModel.ServerTouchDevice.EnableIPCServer)
            {
                _viewModel.ServerTouchDevice.ConnectServer();
            }

            _viewModel.ServerTouchDevice.StartBoard();

            this.Close();
        }

        public ProductionServerViewModel ViewModel
        {
            get { return _viewModel; }
        }

        private void License_Click(object sender, ExecuteRoutedEventArgs e)
        {
            try
            {
                // ImportLicense returns bool?: false shows a failure, true a success with a
                // restart note, and null shows nothing; exceptions are swallowed without a
                // message.
                bool? ret = _viewModel.ServerTouchDevice.CurrentUser.ImportLicense();
                if (ret == false)
                {
                    MessageBox.Show("Import license failed!", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else if (ret == true)
                {
                    MessageBox.Show("Import license succeeded! Please restart tormeVan Studio to make the license effective.", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception)
            {
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.MainWindow.ShowInTaskbar = false;
            Application.Current.MainWindow.WindowState = WindowState.Minimized;
            // Closing the main window runs its unsaved-changes prompt and shutdown steps; answering
            // No keeps the application open.
            Window mainWindow = Application.Current.MainWindow;
            mainWindow.Close();
            // Once the main window has really closed it has no presentation source, so Shutdown
            // runs; if Close was cancelled the source remains and nothing more happens.
            if (PresentationSource.FromVisual(mainWindow) == null)
            {
                Application.Current.Shutdown();
            }
        }

        private void ReturnButton_Click(object sender, RoutedEventArgs e)
        {
            // From the result view the button goes back to the status view and restores the side
            // commands; otherwise it shows the main window and closes this one.
            if (TestView.TestResultView.Visibility == Visibility.Visible)
            {
                TestView.TestResultView.Visibility = Visibility.Collapsed;
                TestView.TestStatusView.Visibility = Visibility.Visible;

                LeftCmdWnd.Visibility = Visibility.Visible;
                CfgBtn.Visibility = Visibility.Visible;
                BarCodeList.Focus();
            }
            else
            {
                Application.Current.MainWindow.Show();
                Application.Current.MainWindow.Focus();
                this.CloseWindow();
            }
        }

        private void Config_Click(object sender, RoutedEventArgs e)
        {
            // The return button is hidden here too, so Escape does nothing while the config view
            // is shown.
            LeftCmdWnd.Visibility = Visibility.Collapsed;
            CfgBtn.Visibility = Visibility.Collapsed;
            ReturnBtn.Visibility = Visibility.Collapsed;

            TestView.TestStatusView.Visibility = Visibility.Collapsed;
            TestView.TestResultView.Visibility = Visibility.Collapsed;
            TestView.TestConfigView.Visibility = Visibility.Visible;
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_viewModel != null)
            {
                // Height and width are truncated to whole numbers before being passed on.
                _viewModel.OnWindowSizeChanged((int)e.NewSize.Height, (int)e.NewSize.Width);
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_viewModel != null)
            {
                if (e.Key == Key.Space)
                {
                    // When barcodes are in use, Space calls Switch only while CanStop is true.
                    if (!_viewModel.UseBarCode || _viewModel.CanStop)
                    {
                        _viewModel.Switch();
                    }
                }
                else if (e.Key == Key.Escape)
                {
                    if (this.ReturnBtn.Visibility != Visibility.Collapsed)
                    {
                        // The null event argument is not read by ReturnButton_Click.
                        ReturnButton_Click(this, null);
                    }
                }
                else if (e.Key == Key.Tab)
                {
                    _viewModel.ClearBarCode();
                }
            }
        }

        private void Barcode_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Committing the text and then moving focus to the next control lets each Return
                // step to the following barcode box; marking the key handled stops it from
                // reaching later handlers.
                TextBox tb = e.Source as TextBox;

                BindingExpression expr = BindingOperations.GetBindingExpression(tb, TextBox.TextProperty);
                expr.UpdateSource();

                if (tb != null)
                {
                    tb.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                }

                e.Handled = true;
            }
        }

        private void OnFoucsBarCode(object sender, EventArgs e)
        {
            Support.BeginInvoke(new Action(() =>
            {
                // Re-reads the ScrollViewer.IsEnabled binding on BarCodeList from its source
                // before the search for a box to focus.
                BindingExpression expr = BindingOperations.GetBindingExpression(BarCodeList, ScrollViewer.IsEnabledProperty);
                expr.UpdateTarget();

                TextBox tb = FindChildControl(BarCodeList, "BarCodeTextBox") as TextBox;
                if (tb != null)
                {
                    tb.Focus();
                }
            }));
        }

        private System.Windows.DependencyObject FindChildControl(System.Windows.DependencyObject control, string name)
        {
            // Depth-first search returning the first visible FrameworkElement whose name matches;
            // a hidden match is still searched into, and a child that is not a FrameworkElement
            // ends the search at that level with null, skipping its remaining siblings.
            int childNumber = VisualTreeHelper.GetChildrenCount(control);
            for (int i = 0; i < childNumber; i++)
            {
                System.Windows.DependencyObject obj = VisualTreeHelper.GetChild(control, i);
                FrameworkElement fo = obj as FrameworkElement;
                if (fo != null)
                {
                    if (fo.Name == name && fo.IsVisible)
                    {
                        return obj;
                    }
                    else
                    {
                        DependencyObject grandobj = FindChildControl(obj, name);
                        if (grandobj != null)
                        {
                            return grandobj;
                        }
                    }
                }
                else
                {
                    return null;
                }
            }

            return null;
        }

        private void BarCodeTextBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Showing or hiding a barcode box refocuses the first visible one.
            this.OnFoucsBarCode(this, null);
        }

        ProductionServerViewModel _viewModel;
    }
}
