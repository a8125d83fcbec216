/*
 * Options dialog for the device's ADB, TCP, IPC server and bridge settings, bound to a
 * MainViewModel as its data context. Window_Loaded copies the current device settings into the
 * text boxes and check boxes. CloseButton_Click validates every address and port, copies the
 * values back to the device, selects the bridge type from the checked option and calls
 * UpdateBridge, so nothing changes on the device until every check has passed. Any failed check
 * shows a message and leaves the window open.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Net;
using System.Net.Sockets;


namespace TalvoTo
{
    /// <summary>
    /// Interaction logic for OptionWindow.xaml
    /// </summary>
    public partial class OptionWindow : ActiproSoftware.Windows.Controls.Ribbon.RibbonWindow
    {
        public OptionWindow()
        {
            InitializeComponent();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The view model can be null; the input checks still run, but nothing is saved and the
            // window just closes.
            MainViewModel viewModel = this.DataContext as MainViewModel;
            IPAddress address;

            // The checks run in a fixed order and stop at the first failure, so the user sees one
            // message at a time.
            if (!IPAddress.TryParse(IP.Text, out address))
            {
                MessageBox.Show("Invalid IP address for ADB connection!", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            ushort value;

            // The TCP address is checked only when the TCP-over-USB box is explicitly unchecked; a
            // null IsChecked skips the check.
            if (UseTCPUSB.IsChecked == false && !IPAddress.TryParse(TCPIP.Text, out address))
            {
                MessageBox.Show("Invalid IP address for TCP connection!", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            if (!IPAddress.TryParse(ServerIP.Text, out address))
            {
                MessageBox.Show("Invalid server IP address!", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // Ports must parse as ushort, 0 to 65535, so "70000" or "-1" is rejected; the parsed
            // value is discarded and only the text is kept.
            if (!ushort.TryParse(Port.Text, out value))
            {
                MessageBox.Show("Invalid port number!", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            if (!ushort.TryParse(DataPort.Text, out value))
            {
                MessageBox.Show("Invalid port number for data port!", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            if (!ushort.TryParse(CtrlPort.Text, out value))
            {
                MessageBox.Show("Invalid port number for control port!", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            if (!ushort.TryParse(ServerPort.Text, out value))
            {
                MessageBox.Show("Invalid server port number!", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            
            if (viewModel != null)
            {
                // Multiplies by 1024 twice, so a value of 10 becomes 10,485,760; this is applied
                // before the ADB check and stays set even if that check fails.
                Shared.Logger.MaxRecordingFileSize = viewModel.MaxRecordingFileSize * 1024ul * 1024ul;

                // An ADB executable is required for the ADB-over-USB bridge, or for the TCP bridge
                // with TCP forwarding; if none is found the Max bridge option is selected and the
                // dialog stays open.
                if ((UseADBUSB.IsChecked == true || (UseTCPBridge.IsChecked == true && UseTCPUSB.IsChecked == true)) && 
                    string.IsNullOrEmpty(viewModel.TouchDevice.GetAdbExecutable(viewModel.ADBFolder)))
                {
                    MessageBox.Show("Please specify a correct ADB path!", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Hand);
                    UseMaxBridge.IsChecked = true;
                    return;
                }

                viewModel.TouchDevice.IP = IP.Text;
                // Most ports are stored as the raw text; only ServerPort is parsed, which cannot
                // throw because the text has already passed validation.
                viewModel.TouchDevice.Port = Port.Text;

                viewModel.TouchDevice.TCPIP = TCPIP.Text;
                viewModel.TouchDevice.ServerIP = ServerIP.Text;
                viewModel.TouchDevice.ServerPort = ushort.Parse(ServerPort.Text);
                viewModel.TouchDevice.TCPDataPort = DataPort.Text;
                viewModel.TouchDevice.TCPCtrlPort = CtrlPort.Text;

                viewModel.TouchDevice.EnableIPCServer = (UseIPC.IsChecked == true);
                viewModel.TouchDevice.TCPForward = (UseTCPUSB.IsChecked == true);
                // Each option is checked in turn, so if several were checked the last one (4)
                // wins, and with none checked BridgeType keeps its old value.
                if (UseMaxBridge.IsChecked == true)
                {
                    viewModel.TouchDevice.BridgeType = ((byte)0);
                }

                if (UseADBUSB.IsChecked == true)
                {
                    viewModel.TouchDevice.BridgeType = ((byte)1);
                }

                if (UseADBWiFi.IsChecked == true)
                {
                    viewModel.TouchDevice.BridgeType = ((byte)2);
                }

                if (UseTCPBridge.IsChecked == true)
                {
                    viewModel.TouchDevice.BridgeType = ((byte)3);
                }

                if (UseITBridge.IsChecked == true)
                {
                    viewModel.TouchDevice.BridgeType = ((byte)4);
                }

                // UpdateBridge is called only after every field above is written, so it sees the
                // complete new configuration.
                viewModel.TouchDevice.UpdateBridge();
            }

            if (viewModel != null && viewModel.TouchDevice.DataMode == Shared.DataMode.Raw)
            {
                // In raw data mode the matrix info window is opened again after the settings are
                // applied.
                viewModel.ShowMatrixInfoWindow(true);
            }

            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            MainViewModel viewModel = this.DataContext as MainViewModel;

            if (viewModel != null)
            {
                IP.Text = viewModel.TouchDevice.IP;
                Port.Text = viewModel.TouchDevice.Port;

                UseIPC.IsChecked = viewModel.TouchDevice.EnableIPCServer;
                ServerIP.Text = viewModel.TouchDevice.ServerIP;
                ServerPort.Text = viewModel.TouchDevice.ServerPort.ToString();

                UseTCPUSB.IsChecked = viewModel.TouchDevice.TCPForward;
                TCPIP.Text = viewModel.TouchDevice.TCPIP;
                DataPort.Text = viewModel.TouchDevice.TCPDataPort;
                CtrlPort.Text = viewModel.TouchDevice.TCPCtrlPort;

                // Bridge types 0 to 4 each select one option; any other stored value leaves all
                // five unchecked.
                if (viewModel.TouchDevice.BridgeType == 0)
                    UseMaxBridge.IsChecked = true;

                if (viewModel.TouchDevice.BridgeType == 1)
                    UseADBUSB.IsChecked = true;

                if (viewModel.TouchDevice.BridgeType == 2)
                    UseADBWiFi.IsChecked = true;

                if (viewModel.TouchDevice.BridgeType == 3)
                    UseTCPBridge.IsChecked = true;

                if (viewModel.TouchDevice.BridgeType == 4)
                    UseITBridge.IsChecked = true;
            }
        }
    }
}
