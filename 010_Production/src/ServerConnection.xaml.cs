/*
 * Runs a production node that connects to a test server over TCP, receives commands as JSON
 * messages, and drives a ProductionClientWindow against one shared Device. The constructor reads a
 * '#'-separated launch argument (server IP, port, USB ID, golden-panel flag, log folder), sets up
 * logging and starts an asynchronous connect. ConnectCallback then wraps the socket in a
 * SocketEngine, whose messages are handled in ProcessMesage. Configuration files sent by the
 * server are saved into the log folder, and each one causes a new client window to be built. The
 * new window's test events, chip-state changes and USB bridge events are serialized with
 * BinaryFormatter and sent back, but only while a SocketEngine exists.
 */
using System.Windows.Controls;
namespace Production
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Windows;
    using ActiproSoftware.Windows.Controls.Ribbon;
    using Newtonsoft.Json.Linq;
    using Shared;
    using TalvoTo;
    using TouchController;

    /// <summary>
    /// Interaction logic for ServerConnection.xaml
    /// </summary>
    public partial class ServerConnection : RibbonWindow
    {
        /// <summary>
        /// Rebuilt on each CreateProductionClientWindow call, and the previous instance is closed
        /// first.
        /// </summary>
        private ProductionClientWindow _productionClientWindow;
        private Device _touchDevice;
        /// <summary>
        /// Null until ConnectCallback succeeds. Every sender checks it, so events raised before a
        /// connection exists are dropped.
        /// </summary>
        private SocketEngine _socketEngine;
        private USBMonitor _usbMonitor;
        private bool _isGoldenPanelCollection;

        /// <summary>
        /// Cleared when the launch argument holds a valid IP and port, so client windows built
        /// later are prepared but never shown.
        /// </summary>
        private bool _bShowClientWindow = true;

        public ServerConnection()
        {
            _touchDevice = new Device(null, null, null, false);           //Not really device opened, but to get Current.User info
            _touchDevice.CurrentUser = new User();
            _touchDevice.IsInProductionMode = true;
            // Both device subscriptions are made before the license check, so they exist even when
            // construction stops early.
            _touchDevice.ChipStateChanged += TouchDevice_ChipStateChanged;
            _touchDevice.HookUSBDisconnectionEvent(USBDisconnected);

            // With an invalid license, a license import is offered and construction stops before
            // InitializeComponent, so the window has no content and no connection is attempted.
            if (_touchDevice.CurrentUser.Name == UserName.Invalid)
            {
                ImportLicense();
                return;
            }

            InitializeComponent();

            // The text "null" marks an unknown bridge ID. GET_USB_ID compares against it without
            // regard to case.
            USBID = "null";
            // The boxes are filled before the argument is parsed, so they show the current
            // ServerIP and ServerPort, not the values from the argument.
            this.IPAddress.Text = this.ServerIP;
            this.PortAddress.Text = this.ServerPort;

            if (!String.IsNullOrEmpty(Production.App.Argument))
            {
                // The expected form is ip#port#bus:id#flag#folder. RemoveEmptyEntries drops empty
                // fields, so an empty field changes the count and the argument is rejected.
                string[] values = Production.App.Argument.Split(new char[] { '#' }, StringSplitOptions.RemoveEmptyEntries);
                if(values.Length == 5)
                {
                    System.Net.IPAddress ip;
                    ushort port;
                    if (System.Net.IPAddress.TryParse(values[0], out ip) && UInt16.TryParse(values[1], out port))
                    {
                        // With a valid endpoint, the connect starts at once. If the IP or port
                        // fails to parse, the remaining values are still applied but no connection
                        // is attempted.
                        _bShowClientWindow = false; 

                        this.ServerIP = ip.ToString();
                        this.ServerPort = port.ToString();

                        var endPoint = new IPEndPoint(ip, port);
                        Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                        s.BeginConnect(endPoint, ConnectCallback, s);
                    }
                    LogFolder = values[4];
                    USBID = values[2].Replace(" ", "");
                    // Any value other than "0" selects golden-panel collection.
                    _isGoldenPanelCollection = (values[3] == "0" ? false : true);

                    string[] bus = USBID.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                    // The log subfolder is named after the part after the colon (the whole ID when
                    // it has none), so each bridge logs into its own folder.
                    SetupLog(bus.LastOrDefault());

                    Shared.Logger.AddMessage("Starting tormeVan Studio Production {0} {1}...", Shared.FourLevelVersion.GetAppVersionMajMin(), Shared.FourLevelVersion.GetAppProductVersionRev());
                    return;
                }
            }
            // Reached when the argument is missing or does not split into exactly five fields.
            _ = System.Windows.MessageBox.Show("tormeVan Studio cannot run this executable standalone.", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// Sends the new chip state to the server as its enum name.
        /// </summary>
        private void TouchDevice_ChipStateChanged(object sender, StateChangeEventArg e)
        {
            if (this._socketEngine != null)
            {
                this._socketEngine.SendCommand(ProductionNodeCommand.CLIENT_STATE, e.State.ToString(), false);
            }
        }

        /// <summary>
        /// Reports this node's own USB ID, serialized, to the server as a removed bridge.
        /// </summary>
        private void USBDisconnected(object sender, EventArgs e)
        {
            if (this._socketEngine != null)
            {
                byte[] contents = this.SerializeObject(this.USBID);
                this._socketEngine.SendCommand(ProductionNodeCommand.BRIDGE_REMOVED, contents, false);
            }
        }

        /// <summary>
        /// Same import flow as the client window's license button, except that a failed import uses
        /// the error icon.
        /// </summary>
        private void ImportLicense()
        {
            try
            {
                bool? res = this._touchDevice.CurrentUser.ImportLicense();
                if (res == false)
                {
                    System.Windows.MessageBox.Show("Import license failed!", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else if (res == true)
                {
                    System.Windows.MessageBox.Show(
                        "Import license succeeded! Please restart tormeVan Production to make the license effective.",
                        "tormeVan Studio",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (Exception)
            {
            }
        }

        private string LogFolder
        {
            get;
            set;
        }

        public string ServerIP
        {
            get;
            set;
        }

        public string ServerPort
        {
            get;
            set;
        }

        public string USBID
        {
            get;
            set;
        }

        public string ALRAVIK
        {
            get;
            set;
        }

        /// <summary>
        /// Both fields are validated before any state changes. The text is stored as typed, not in
        /// the parsed form.
        /// </summary>
        private void ConnectBtn_Click(object sender, RoutedEventArgs e)
        {
            System.Net.IPAddress ip;
            if (!System.Net.IPAddress.TryParse(this.IPAddress.Text, out ip))
            {
                System.Windows.MessageBox.Show("Invalid IP address for TCP connection!", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            ushort port;
            if (!UInt16.TryParse(this.PortAddress.Text, out port))
            {
                System.Windows.MessageBox.Show("Invalid port number!", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            this.ServerIP = this.IPAddress.Text;
            this.ServerPort = this.PortAddress.Text;
            this.ProgressInfo.Visibility = Visibility.Visible;
            var endPoint = new IPEndPoint(ip, port);
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // BeginConnect returns at once, and success or failure is handled in ConnectCallback.
            socket.BeginConnect(endPoint, this.ConnectCallback, socket);
        }

        /// <summary>
        /// Builds the client window without waiting for the server, using ALRAVIK or a single
        /// *.alravik file beside the executable.
        /// </summary>
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            this.CreateProductionClientWindow(this._isGoldenPanelCollection);
            // The window can be null here because CreateProductionClientWindow returns early when
            // the file count is wrong.
            if (_bShowClientWindow && this._productionClientWindow != null)
            {
                Application.Current.MainWindow.Hide();
                this._productionClientWindow.Show();
            }
        }

        /// <summary>
        /// Builds the log path from the LogFolder root (the default root when empty) and the given
        /// subfolder (a timestamp when empty). For example, root "L" and folder "7" give "L\7",
        /// which is created if missing.
        /// </summary>
        private void SetupLog(string folder)
        {
            string logFolder = "C:\\QLogs\\ProductionClient";

            try
            {
                if (String.IsNullOrEmpty(folder))
                {
                    folder = DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss");
                }

                if (String.IsNullOrEmpty(this.LogFolder))
                {
                    this.LogFolder = "C:\\QLogs\\ProductionClient";
                }

                logFolder = Path.Combine(this.LogFolder, folder);

                if (!Directory.Exists(logFolder))
                {
                    Directory.CreateDirectory(logFolder);
                }
            }
            catch //if somehting wrong with production logfolder, we save log to the defaul folder.
            {
                // On any failure the path falls back to a timestamp subfolder under the default
                // root, and this directory is not created here.
                logFolder = Path.Combine("C:\\QLogs\\ProductionClient", DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss"));
            }
            finally
            {
                // Runs in every case, so the logger always receives a folder and the size cap,
                // even after a failure.
                Logger.SetLogfolder(logFolder);
                Logger.MaxRecordingFileSize = 1024UL * 1024UL * 1024UL; // 1 GB
            }
        }

        private void CreateProductionClientWindow(bool isGoldenPanelCollection)
        {
            // With no configuration file received from the server, exactly one *.alravik beside the
            // executable is required; zero or several closes the main window instead.
            if (String.IsNullOrEmpty(ALRAVIK))
            {
                string executable = System.Windows.Forms.Application.ExecutablePath;
                string folder = Path.GetDirectoryName(executable);
                IEnumerable<string> files = Directory.EnumerateFiles(folder, "*.alravik");
                if (files.Count() != 1)
                {
                    System.Windows.MessageBox.Show(Application.Current.MainWindow, "Please make sure that there is one and only one ALRAVIK file in the executable folder.", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Information);
                    Application.Current.MainWindow.Close();
                    return;
                }
                else
                {
                    ALRAVIK = files.FirstOrDefault();
                }
            }

            // A USB ID of the form "bus:device" sets the bridge ID to its second part. For
            // example, "3:7" gives "7". Any other shape leaves the device's bridge ID unchanged.
            var busDevices = USBID.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
            if (busDevices.Length == 2)
            {
                _touchDevice.SetBridgeUSBID(busDevices[1]);
            }

            if (_productionClientWindow != null)
            {
                _productionClientWindow.Close();
            }

            // Both handlers are attached before SetModel, so any step events raised while SetModel
            // loads the steps already reach the server.
            _productionClientWindow = new ProductionClientWindow();
            _productionClientWindow.ViewModel.Model.TestStepStageChanged += this.OnTestStateChanged;
            _productionClientWindow.ViewModel.Model.TestCompleted += this.OnTestCompleted;

            _productionClientWindow.SetModel(_touchDevice, ALRAVIK, isGoldenPanelCollection);
        }

        private void OnTestStateChanged(object sender, EventArgs e)
        {
            // Sends one state string per sorted step, in order, with the resume step's state
            // always last. For example, three steps produce four entries.
            var steps = _productionClientWindow.ViewModel.Model.SortedProductionSteps;
            List<string> contents = new List<string>();
            foreach(var step in steps)
            {
                contents.Add(step.State.ToString());
            }
            contents.Add(_productionClientWindow.ViewModel.Model.ResumeStep.State.ToString());

            if (this._socketEngine != null)
            {
                var testStates = this.SerializeObject(contents);

                // The event argument selects the command: a null argument reports the current
                // states, and any non-null one sends the same list as TEST_CLEAR.
                if (e == null)
                {
                    // Send the test states
                    this._socketEngine.SendCommand(ProductionNodeCommand.TEST_STATES, testStates, true);
                }
                else
                {
                    this._socketEngine.SendCommand(ProductionNodeCommand.TEST_CLEAR, testStates, true);
                }
            }
        }

        private void OnTestCompleted(object sender, TestCompleteEventArg e)
        {
            if (this._socketEngine != null)
            {
                // Allows at most three sends. The check uses the value before the decrement (3, 2,
                // 1 pass and 0 stops), and a reply of "SUCCESS" in any case ends the loop early.
                int retries = 3;
                string response = String.Empty;

                var summary = this.SerializeObject(e.Info);

                // Send the test state information
                while (retries-- > 0)
                {
                    response = this._socketEngine.SendCommand(ProductionNodeCommand.TEST_COMPLETE, summary, true);
                    if (response.ToUpper() == "SUCCESS")
                    {
                        return;
                    }
                }
            }
        }

        private void ConnectCallback(IAsyncResult ar)
        {
            try
            {
                // The socket arrives as the state object passed to BeginConnect.
                var socket = (Socket)ar.AsyncState;
                // EndConnect throws when the connect failed. The catch below logs it and nothing
                // retries from here.
                socket.EndConnect(ar);

                // The engine reads and writes through a NetworkStream over the connected socket.
                this._socketEngine = new SocketEngine(new NetworkStream(socket));
                this._socketEngine.MessageReceived += new EventHandler<TouchController.SocketMessageArg>(MessageReceived);
                this._socketEngine.ConnectionLost += new EventHandler(ConnectionLost);

                // A USB monitor reporting bridge attachments is created only when the server is
                // not on this host. When ServerIP is a loopback address or the host's first IPv4
                // address, no monitor is created, and GET_USB_ID can then only answer with a known
                // ID.
                IPAddress[] addrs = Dns.GetHostAddresses(Dns.GetHostName());
                IPAddress myIpV4 = addrs.FirstOrDefault(i => i.AddressFamily == AddressFamily.InterNetwork);
                IPAddress serverAddress = System.Net.IPAddress.Parse(ServerIP);
                // Loopback and the host's first IPv4 address count as local. Any other server
                // address gets a USB monitor.
                if (!System.Net.IPAddress.IsLoopback(serverAddress) && !serverAddress.Equals(myIpV4))
                {
                    this._usbMonitor = new USBMonitor();
                    this._usbMonitor.BridgeAttachEventHandler += this.OnBridgeAttached;
                    this._usbMonitor.BridgeRemoveEventHandler += this.OnBridgeRemoved;
                }
                else
                {
                    this._usbMonitor = null;
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.AddError("Failed to connect server: {0}", ex.Message);
            }
        }

        /// <summary>
        /// BinaryFormatter writes the object graph to a memory buffer, and the returned array is
        /// what the server receives. The object must be serializable, as strings and lists of
        /// strings are.
        /// </summary>
        private byte[] SerializeObject(object obj)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                BinaryFormatter bf = new BinaryFormatter();

                // Serialize the data
                bf.Serialize(ms, obj);

                return ms.ToArray();
            }
        }

        private void OnBridgeAttached(object sender, BridgeInfoEventArgs e)
        {
            if (this._socketEngine != null)
            {
                var busDevice = this.SerializeObject(e.BridgeInfo);
                this._socketEngine.SendCommand(ProductionNodeCommand.BRIDGE_ATTACHED, busDevice, false);
            }
        }

        private void OnBridgeRemoved(object sender, BridgeInfoEventArgs e)
        {
            if (this._socketEngine != null)
            {
                var busDevice = this.SerializeObject(e.BridgeInfo);
                this._socketEngine.SendCommand(ProductionNodeCommand.BRIDGE_REMOVED, busDevice, false);
            }
        }

        private void ConnectionLost(object sender, EventArgs e)
        {
            // Reconnect to the server
            this.ConnectBtn_Click(this, null);
        }

        private void MessageReceived(object sender, SocketMessageArg e)
        {
            this.ProcessMesage(e.Message);
        }

        /// <summary>
        /// Parses the text as JSON, validates it, maps "type" to the enum by exact name, and
        /// decodes "contents" from Base64 when it is a string. Any exception, including an unknown
        /// type name, is logged with the type parsed so far, or with UNKNOWN if parsing failed
        /// first.
        /// </summary>
        private void ProcessMesage(string s)
        {
            ProductionNodeCommand type = ProductionNodeCommand.UNKNOWN;
            try
            {
                var jsonMesg = JObject.Parse(s);
                _socketEngine.ValidateJSONMessage(jsonMesg);

                var strCommand = (string)jsonMesg["type"];
                type = (ProductionNodeCommand)Enum.Parse(typeof(ProductionNodeCommand), strCommand);

                byte[] contents = null;
                // Contents stays null when the field is missing or is not a string.
                if ((jsonMesg["contents"] != null) && (jsonMesg["contents"].Type == JTokenType.String))
                {
                    contents = Convert.FromBase64String((string)jsonMesg["contents"]);
                }

                switch (type)
                {
                    case ProductionNodeCommand.GET_USB_ID:
                        {
                            // A known ID is sent straight back. Otherwise, when a monitor exists,
                            // each bridge found now is reported as attached. With a local server
                            // and an unknown ID, nothing is sent.
                            if (USBID.ToUpper() != "NULL")
                            {
                                this._socketEngine.SendCommand(ProductionNodeCommand.GET_USB_ID, this.USBID, false);
                            }
                            else if (this._usbMonitor != null)
                            {
                                List<string> busDevices = this._usbMonitor.SearchBridgeDevice();
                                foreach (string busDevice in busDevices)
                                {
                                    this.OnBridgeAttached(this, new BridgeInfoEventArgs { BridgeInfo = busDevice });
                                }
                            }
                            break;
                        }

                    case ProductionNodeCommand.SET_USB_ID:
                        {
                            // A message without string contents leaves contents null, so GetString
                            // throws and the catch logs the message as corrupted.
                            this.USBID = System.Text.Encoding.UTF8.GetString(contents);
                            break;
                        }

                    case ProductionNodeCommand.START_PRODUCTION:
                        {
                            string barcode = System.Text.Encoding.UTF8.GetString(contents);
                            if (_productionClientWindow != null)
                            {
                                _productionClientWindow.StartProduction(barcode);
                            }
                            break;
                        }

                    case ProductionNodeCommand.STOP_PRODUCTION:
                        {
                            if (_productionClientWindow != null)
                            {
                                _productionClientWindow.StopProduction();
                            }
                            break;
                        }

                    case ProductionNodeCommand.POWER_ONOFF_CHIP:
                        {
                            if (_productionClientWindow != null)
                            {
                                // Only "ON" and "OFF", in any case, change the power, and other
                                // values are ignored.
                                string strOnOff = System.Text.Encoding.UTF8.GetString(contents).ToUpper();
                                if (strOnOff == "ON")
                                {
                                    _productionClientWindow.PowerOnChip(true);
                                }
                                else if (strOnOff == "OFF")
                                {
                                    _productionClientWindow.PowerOnChip(false);
                                }
                            }

                            break;
                        }

                    case ProductionNodeCommand.SET_ALRAVIK_FILE:
                        {
                            // The file is saved before the window is rebuilt, so SetModel opens
                            // the new content. The build-and-show work is passed to
                            // Support.Invoke.
                            SaveALRAVIK(contents);

                            System.Action showMessage = () =>
                            {
                                this.CreateProductionClientWindow(_isGoldenPanelCollection);
                                // The main window is hidden and the client window shown only when
                                // the launch argument did not clear _bShowClientWindow.
                                if (_bShowClientWindow)
                                {
                                    Application.Current.MainWindow.Hide();
                                    this._productionClientWindow.Show();
                                }
                            };

                            Support.Invoke(showMessage);
                            break;
                        }

                    case ProductionNodeCommand.SET_DAT_FILE:
                        {
                            // Same sequence as SET_ALRAVIK_FILE, but the file is saved under the
                            // .dat name, which SetModel treats as an ADP bridge.
                            SaveDatFile(contents);
                            Support.Invoke(() =>
                                {
                                    this.CreateProductionClientWindow(_isGoldenPanelCollection);
                                    if (_bShowClientWindow)
                                    {
                                        Application.Current.MainWindow.Hide();
                                        this._productionClientWindow.Show();
                                    }
                                });
                            break;
                        }

                    case ProductionNodeCommand.SET_JSON_FILE:
                        {
                            // Same sequence as SET_DAT_FILE, but the file is saved under the .json
                            // name.
                            SaveJSONFile(contents);
                            Support.Invoke(() =>
                                {
                                    this.CreateProductionClientWindow(_isGoldenPanelCollection);
                                    if (_bShowClientWindow)
                                    {
                                        Application.Current.MainWindow.Hide();
                                        this._productionClientWindow.Show();
                                    }
                                });
                            break;
                        }

                    case ProductionNodeCommand.EXIT:
                        {
                            //This will grace the SocketEngine shutdown.
                            _touchDevice.StopBoard();
                            // The acknowledgement is sent before the engine stops, so the reply
                            // can still go out. Application shutdown comes last, through
                            // Support.Invoke.
                            _socketEngine.SendCommand(ProductionNodeCommand.EXIT, "Succeeded", false);
                            _socketEngine.Stop();
                            Support.Invoke(() =>
                            {
                                System.Windows.Application.Current.Shutdown();
                            });
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                Logger.AddError("Corrupted message ({0}) from server: {1}", type, ex.Message);
            }
        }

        /// <summary>
        /// All three configuration types share the ALRAVIK field, so whichever file arrived last is the
        /// one the next client window loads; each overwrites a fixed name in the current log
        /// folder.
        /// </summary>
        private void SaveALRAVIK(byte[] data)
        {
            // The path is the log folder set by SetupLog plus a fixed name. For example, folder
            // "L\7" gives "L\7\Production.alravik".
            ALRAVIK = String.Format("{0}\\Production.alravik", Logger.LogFolder);
            SaveFile(ALRAVIK, data);
        }

        private void SaveDatFile(byte[] data)
        {
            ALRAVIK = String.Format("{0}\\Production.dat", Logger.LogFolder);
            SaveFile(ALRAVIK, data);
        }

        private void SaveJSONFile(byte[] data)
        {
            ALRAVIK = String.Format("{0}\\Production.json", Logger.LogFolder);
            SaveFile(ALRAVIK, data);
        }

        /// <summary>
        /// The existing file is deleted first so the write starts fresh. Errors are swallowed, so a
        /// failed save leaves ALRAVIK pointing at a missing or old file.
        /// </summary>
        private void SaveFile(string fileName, byte[] data)
        {
            try
            {
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }

                File.WriteAllBytes(fileName, data);
            }
            catch
            {
            }
        }
    }
}
