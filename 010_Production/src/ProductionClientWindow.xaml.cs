/*
 * Hosts the production test screen, bound to a ProductionViewModel, and exposes the methods the
 * server-connection code uses to drive it. SetModel opens a configuration file into a shared
 * Device, chooses the bridge type, loads the production steps, drops the server link and restarts
 * the bridge. StartProduction and StopProduction forward to the view model's commands, and
 * PowerOnChip switches the chip supply. The button handlers, the Space key handling and the
 * license import all act on the device reached through ViewModel.Model.TouchDevice.
 */
using System.Windows.Controls;
namespace Production
{
    using System;
    using System.Resources;
    using System.Windows;
    using System.Windows.Input;
    using Shared;
    using TalvoTo;
    using TouchController;

    /// <summary>
    /// Interaction logic for ProductionClientWindow.xaml
    /// </summary>
    public partial class ProductionClientWindow : Window
    {
        public ProductionViewModel ViewModel
        {
            get;
            set;
        }

        public ProductionClientWindow()
        {
            InitializeComponent();
            // The view model starts with a null argument and becomes the DataContext, so every
            // XAML binding resolves against it.
            this.ViewModel = new ProductionViewModel(null);
            this.DataContext = this.ViewModel;
        }

        public bool StartProduction(string barcode)
        {
            // The barcode is set before the command runs, so the start command sees the value the
            // caller passed in.
            this.ViewModel.BarCode = barcode;
            this.ViewModel.StartProductionCommand.Execute(null);
            return true;
        }

        public bool StopProduction()
        {
            this.ViewModel.StopProductionCommand.Execute(null);
            return true;
        }

        public void PowerOnChip(bool on)
        {
            this.ViewModel.Model.TouchDevice.PowerOnChip(on);
        }

        /// <summary>
        /// Returns a project only when the file opens and has a configuration. A file that opens
        /// without one is reported, closed and gives null, as does a file that fails to open.
        /// </summary>
        private AlravikProject OpenALRAVIK(string fileName)
        {
            var alravikProject = new AlravikProject();
            if (alravikProject.OpenAlravik(fileName))
            {
                if (alravikProject.Configuration == null)
                {
                    Support.ShowMessageBox(string.Format("{0} is not supported by tormeVan Studio.", fileName));
                    alravikProject.CloseAlravik();
                }
                else
                {
                    return alravikProject;
                }
            }

            return null;
        }

        /// <summary>
        /// The bridge type comes from the file kind: ALRAVIK files use the ALRAVIK bridge and anything else
        /// (.dat/.json) uses ADP. Steps are loaded before the server link is dropped and the bridge
        /// restarted for testing. Returns false, leaving the device without a project, when the
        /// file cannot be opened.
        /// </summary>
        public bool SetModel(Device touchDevice, string alravik, bool isGoldenPanelCollection)
        {
            touchDevice.AlravikProject = OpenALRAVIK(alravik);
            if (touchDevice.AlravikProject != null)
            {
                // The configuration is copied onto the device before the bridge type is chosen and
                // the steps are loaded.
                touchDevice.MemoryConfiguration = touchDevice.AlravikProject.Configuration;

                if (Shared.Support.IsALRAVIKFile(alravik))
                {
                    touchDevice.BridgeType = (int)BridgeID.MAXBRIDGE;
                }
                else
                {
                    touchDevice.BridgeType = (int)BridgeID.TormeVan;
                }

                // The file name shown in the view comes from the opened project, not from the path
                // argument.
                this.ViewModel.AlravikFileName = touchDevice.AlravikProject.FileName;

                this.ViewModel.Model.LoadProductionSteps(touchDevice, isGoldenPanelCollection);

                // Disconnect with the server
                touchDevice.DisconnectServer();

                // Start the bridge to test
                touchDevice.UpdateBridge();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Closes the window, then clears both production flags on the device and leaves the chip
        /// powered on.
        /// </summary>
        private void CloseWindow()
        {
            this.Close();

            this.ViewModel.Model.TouchDevice.IsInProductionMode = false;
            this.ViewModel.Model.TouchDevice.IsProductionFullScreen = false;

            this.ViewModel.Model.TouchDevice.PowerOnChip(true);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The close button shuts down the whole application, not just this window.
            System.Windows.Application.Current.Shutdown();
        }

        private void PowerOn_Click(object sender, RoutedEventArgs e)
        {
            this.ViewModel.Model.TouchDevice.PowerOnChip(true);
        }

        private void PowerOff_Click(object sender, RoutedEventArgs e)
        {
            this.ViewModel.Model.TouchDevice.PowerOnChip(false);
        }

        /// <summary>
        /// Space has two meanings. In barcode mode, when starting is allowed, it moves focus to
        /// BarCodeBox and clears the barcode so the next scan fills an empty box. Otherwise it
        /// toggles production through Switch.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            {
                if (this.ViewModel.Model.UseBarCode)
                {
                    if (this.ViewModel.CanStart)
                    {
                        _ = Keyboard.Focus(this.BarCodeBox);
                        this.ViewModel.BarCode = String.Empty;
                    }
                }
                else
                {
                    this.ViewModel.Switch();
                }
            }

            // The event is never marked handled here, so base processing runs for every key,
            // including Space.
            base.OnPreviewKeyDown(e);
        }

        private void License_Click(object sender, ActiproSoftware.Windows.Controls.Ribbon.Controls.ExecuteRoutedEventArgs e)
        {
            try
            {
                // ImportLicense gives a nullable result: false and true each show a message, and
                // null shows nothing. Any exception is swallowed without a message.
                bool? res = this.ViewModel.Model.TouchDevice.CurrentUser.ImportLicense();
                if (res == false)
                {
                    System.Windows.MessageBox.Show("Import license failed!", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                else if (res == true)
                {
                    System.Windows.MessageBox.Show(
                        "Import license succeeded! Please restart tormeVan Studio to make the license effective.",
                        "tormeVan Studio",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
