using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Shared;
using TouchController;

namespace TalvoTo
{
    /// <summary>
    /// Full-screen single-board production (MainViewModel.ShowProductionWindow): bar code, start
    /// and stop, and the result of each module. Standby hands the start over to a remote server
    /// (ProductionStandbyWindow).
    /// </summary>
    public partial class ProductionWindow : Window
    {
        public ProductionWindow()
        {
            InitializeComponent();

            // The device and steps arrive later through SetModel.
            this.ViewModel = new ProductionViewModel(null);
            this.DataContext = this.ViewModel;
            this.ResultView.SetViewModel(this.ViewModel);
            this.ViewModel.FoucsBarCode += OnFoucsBarCode;
        }

        public ProductionViewModel ViewModel
        {
            get;
            private set;
        }

        /// <summary>
        /// Loads the steps for the device; Return is hidden when the program runs production only.
        /// </summary>
        public void SetModel(Device touchDevice, bool isGoldenPanelCollection)
        {
            this.ViewModel.AlravikFileName = (touchDevice.AlravikProject != null) ? touchDevice.AlravikProject.FileName : touchDevice.ITBBCfgFile;
            this.ViewModel.Model.LoadProductionSteps(touchDevice, isGoldenPanelCollection);
            this.ReturnButton.Visibility = touchDevice.IsProductionModeOnly ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Drops the server link and the panel removal subscription before the window is replaced.
        /// </summary>
        public void Release()
        {
            this.ViewModel.DisconnectServer();
            this.ViewModel.Model.Release();
        }

        private void License_Click(object sender, ActiproSoftware.Windows.Controls.Ribbon.Controls.ExecuteRoutedEventArgs e)
        {
            try
            {
                bool? res = this.ViewModel.Model.TouchDevice.CurrentUser.ImportLicense();
                if (res == false)
                {
                    MessageBox.Show("Import license failed!", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else if (res == true)
                {
                    MessageBox.Show("Import license succeeded! Please restart tormeVan Studio to make the license effective.", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The standby window takes this window as owner and shows it again when it closes.
        /// </summary>
        private void Standby_Click(object sender, RoutedEventArgs e)
        {
            var standbyWindow = new TalvoTo.Production.ProductionStandbyWindow() { Owner = this };
            standbyWindow.Show();
            this.Hide();
        }

        /// <summary>
        /// Leaves production: the main window comes back and the chip is powered on again.
        /// </summary>
        private void ReturnButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.MainWindow.Show();
            Application.Current.MainWindow.Focus();

            this.Release();
            this.Close();

            this.ViewModel.Model.TouchDevice.IsInProductionMode = false;
            this.ViewModel.Model.TouchDevice.IsProductionFullScreen = false;
            this.ViewModel.Model.TouchDevice.PowerOnChip(true);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing the main window runs its unsaved-changes prompt and shutdown steps; answering
            // No keeps the application open.
            Window mainWindow = Application.Current.MainWindow;
            mainWindow.Close();
            if (PresentationSource.FromVisual(mainWindow) == null)
            {
                Application.Current.Shutdown();
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // With bar codes Space clears and focuses the bar code box while a run can start;
            // without them Space starts or stops the run.
            if (e.Key == Key.Space)
            {
                if (this.ViewModel.Model.UseBarCode)
                {
                    if (this.ViewModel.CanStart)
                    {
                        Keyboard.Focus(this.BarCodeBox);
                        this.ViewModel.BarCode = String.Empty;
                    }
                }
                else
                {
                    this.ViewModel.Switch();
                }
            }
        }

        private void BarCodeBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The scanned code is pushed to the view model before Switch reads it.
            if (e.Key == Key.Return)
            {
                BindingExpression binding = BindingOperations.GetBindingExpression(this.BarCodeBox, TextBox.TextProperty);
                binding.UpdateSource();
                this.ViewModel.Switch();
            }
        }

        private void OnFoucsBarCode(object sender, EventArgs e)
        {
            Support.BeginInvoke(() =>
            {
                this.BarCodeBox.Focus();
            });
        }
    }
}
