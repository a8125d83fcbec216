/*
 * Shows a standby status screen for the ProductionWindow that owns it, tracking the connection
 * state and counting finished tests. On load it takes its Owner as that ProductionWindow, titles
 * itself from the device project, subscribes to the view model's connection, test-start and
 * test-stop events, and then connects to the server. Each handler updates the Status and
 * TotalProcessed text through Support.BeginInvoke. Closing disconnects and shows the
 * ProductionWindow again, so the Owner must be set before Load or none of this happens.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ActiproSoftware.Windows.Controls.Ribbon;
using ActiproSoftware.Windows.Themes;
using ActiproSoftware.Windows.Controls.Docking;
using System.IO;
using Shared;

namespace TalvoTo.Production
{
    /// <summary>
    /// ProductionStandbyWindow.xaml
    /// </summary>
    public partial class ProductionStandbyWindow : RibbonWindow
    {
        /// <summary>
        /// Counts the TestStopped events seen by this window instance; it starts at zero and is
        /// never reset.
        /// </summary>
        private int _totalProcessed;
        private ProductionWindow ProductionWindowRef { get; set; }

        public ProductionStandbyWindow()
        {
            InitializeComponent();
            Status.Text = "Disconnected";
            ThemeManager.CurrentTheme = CommonThemeName.Office2010Black.ToString();
        }

        private void OnConnectionChanged(object sender, EventArgs e)
        {
            Support.BeginInvoke(new Action(() =>
                {
                    if (ProductionWindowRef != null)
                    {
                        if (ProductionWindowRef.ViewModel.Communicator.IsConnected)
                            Status.Text = "Standby";
                        else
                            Status.Text = "Disconnected";
                    }
                }));
        }

        /// <summary>
        /// Wired to TestStopped, so every stopped test counts as processed; after three stops,
        /// TotalProcessed shows 3.
        /// </summary>
        private void OnTestCompleted(object sender, EventArgs e)
        {
            Support.BeginInvoke(new Action(() =>
            {
                if (ProductionWindowRef != null)
                {
                    Status.Text = ProductionWindowRef.ViewModel.Communicator.IsConnected ? "Standby" : "Disconnected";
                    _totalProcessed++;
                    TotalProcessed.Text = _totalProcessed.ToString();
                }
                else
                    Status.Text = "Error";
            }));
        }

        private void OnTestStarted(object sender, EventArgs e)
        {
            Support.BeginInvoke(new Action(() =>
            {
                Status.Text = "Testing...";
            }));
        }

        #region Ribbon File Tab Handlers
        private void ServerSetting_Click(object sender, RoutedEventArgs e)
        {
            // Opened modeless and given this window's reference, so the settings dialog can write
            // the server address and reconnect.
            var svrSettingWindow = new ServerSettingWindow() { Owner = this, ProductionWindowRef = this.ProductionWindowRef };
            svrSettingWindow.Show();
        }

        private void Return_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        #endregion

        private void RibbonWindow_Closing(object sender, CancelEventArgs e)
        {
            // Without a ProductionWindow owner, nothing was connected or hidden here, so there is
            // nothing to restore.
            if (ProductionWindowRef != null)
            {
                ProductionWindowRef.ViewModel.DisconnectServer();
                ProductionWindowRef.Show();
            }
        }

        private void RibbonWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ProductionWindowRef = Owner as ProductionWindow;
            if (ProductionWindowRef != null)
            {
                // The project file name wins, and the ITBBCfgFile value becomes the title only
                // when no AlravikProject is loaded.
                if (ProductionWindowRef.ViewModel.Model.TouchDevice.AlravikProject == null)
                    ApplicationName = ProductionWindowRef.ViewModel.Model.TouchDevice.ITBBCfgFile;
                else
                    ApplicationName = ProductionWindowRef.ViewModel.Model.TouchDevice.AlravikProject.FileName;
                // Handlers are attached before ConnectServer, so a connection change raised while
                // connecting is already observed.
                ProductionWindowRef.ViewModel.CommunicatorConnectionChanged += OnConnectionChanged;
                ProductionWindowRef.ViewModel.TestStarted += OnTestStarted;
                ProductionWindowRef.ViewModel.TestStopped += OnTestCompleted;
                ProductionWindowRef.ViewModel.ConnectServer();
            }
        }
    }

}
