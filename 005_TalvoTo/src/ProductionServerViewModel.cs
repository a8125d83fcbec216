/*
 * Runs a production test server for touch-controller bridges and exposes its state to a WPF
 * window. The constructor loads the project configuration, creates a per-run log folder, loads the
 * saved bridge-to-slot map from bridge.cfg and starts a background server thread. That thread
 * reads the project file into memory, builds the ordered test step list and slot list, starts USB
 * bridge monitoring, then accepts TCP clients on port 1818, sends each one the project file and
 * binds its socket to the bridge IDs it reports. Each bridge becomes a ProductionNode held both in
 * _productionCluster, keyed by bridge string, and in ProductionNodeList, at the index of its saved
 * ID. Start, stop, bar-code and test-completion events move _operationState between ready, started
 * and stopped, and they update pass/fail counters and a daily CSV summary. AddBridge,
 * RemoveBridge, OnBarcodeInput and OnTestCompleted all lock on the instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Shared;
using TouchController;
using System.ComponentModel;

using TalvoTo.Properties;

namespace TalvoTo
{
    public class ProductionServerViewModel : Shared.ViewModel
    {
        #region Members

        /// <summary>
        /// Drives Switch and ClearBarCode. Reday means a run can start and Started means tests are
        /// running. Stopped is used only in bar-code mode: ClearBarCode must run before Switch will
        /// start again.
        /// </summary>
        private enum OperationState
        {
            Reday,
            Started,
            Stopped
        }

        private Thread _serverThread = null;
        /// <summary>
        /// Set by StopServer and checked by the accept loop each time _waitConnectionEvent wakes
        /// it.
        /// </summary>
        private bool _bStop = false;
        /// <summary>
        /// Auto-reset event that paces the accept loop. AcceptCallback sets it when a connection
        /// arrives and StopServer sets it to end the loop, so exactly one BeginAccept is pending at
        /// a time.
        /// </summary>
        private AutoResetEvent _waitConnectionEvent = new AutoResetEvent(false);
        /// <summary>
        /// Keyed by the bridge information string, the same string used as the key in _bridgeCfg.
        /// </summary>
        private Dictionary<string, ProductionNode> _productionCluster = new Dictionary<string, ProductionNode>();
        private USBMonitor _usbMonitor = null;
        /// <summary>
        /// Bytes of the project file as copied into the run folder. It is loaded once by
        /// ServerThreadFunc and sent unchanged to every client.
        /// </summary>
        private byte[] _alravik = null;
        /// <summary>
        /// Names of the enabled tests in sequence order. The same list instance is handed to every
        /// ProductionNode.
        /// </summary>
        private List<string> _testStepList = null;
        /// <summary>
        /// Raised once per AddBridge call that completes and lowered when a connected bridge is
        /// removed. OnBarcodeInput waits until this many connected slots have a bar code.
        /// </summary>
        private int _numOfProductionClient = 0;
        /// <summary>
        /// Counts the nodes started by the last StartProduction. OnTestCompleted ends the batch
        /// when _completedTests reaches it.
        /// </summary>
        private int _numOfTestStarted = 0;
        private ObservableCollection<ProductionNode> _productionNodeList;
        private Shared.RelayCommand _startProductionCommand;
        private Shared.RelayCommand _stopProductionCommand;
        private string _hint;
        private bool _canStart;
        private int _completedTests;
        private int _totalChipsPassed;
        private int _totalChipsFailed;
        private int _totalChipsProduced;
        private string _productionLogFolder;
        /// <summary>
        /// Maps bridge string to slot ID and is mirrored line by line in bridge.cfg under the log
        /// folder, so a bridge keeps its slot across runs.
        /// </summary>
        private Dictionary<string, int> _bridgeCfg = new Dictionary<string, int>();
        private bool _isGoldenPanelCollection = false;
        private OperationState _operationState = OperationState.Reday;
        /// <summary>
        /// Raised with null event data when a batch of tests finishes.
        /// </summary>
        public EventHandler FoucsBarCode;
        private ProductionServerWindow _serverWindow;

        #endregion

        #region Constructor/Destructor

        /// <summary>
        /// Throws unless a device is given and it either carries a project or has the TormeVan
        /// bridge type. In that case the project is opened from the device's ITBB file.
        /// </summary>
        public ProductionServerViewModel(ProductionServerWindow wnd, Device touchDevice, bool isGoldenPanelCollection, IPAddress serverAddress = null)
        {
            if (touchDevice == null || (touchDevice.AlravikProject == null && touchDevice.BridgeType != (int)BridgeID.TormeVan))
            {
                throw new ArgumentNullException("Touch device or configuration file cannot be null");
            }

            _serverWindow = wnd;
            ServerAddress = serverAddress;
            PixelSize = 9;
            _canStart = true;
            ServerTouchDevice = touchDevice;
            if (ServerTouchDevice.AlravikProject != null)
            {
                AlravikProject = ServerTouchDevice.AlravikProject;
            }
            else
            {
                //In script mode, create the alravik project frm the ITBB file
                AlravikProject = new AlravikProject();
                AlravikProject.OpenAlravik(ServerTouchDevice.ITBBCfgFile);
                // The configuration parsed from the ITBB file becomes the device's memory
                // configuration, so both objects use the same layout.
                ServerTouchDevice.MemoryConfiguration = AlravikProject.Configuration;
            }
            _isGoldenPanelCollection = isGoldenPanelCollection;

            string folder;
            string fileName;
            if (!isGoldenPanelCollection)
            {
                folder = System.IO.Path.Combine(Logger.LogFolder, "Production");
                // The folder name is the timestamp (month.day.year-hour.minute.second, on a
                // 12-hour clock) followed by the project file name.
                fileName = string.Format("{0}-Production({1})", DateTime.Now.ToString("MM.dd.yyyy-hh.mm.ss"), Path.GetFileName(AlravikFileName));
            }
            else
            {
                folder = System.IO.Path.Combine(Logger.LogFolder, "GoldenPanels");
                fileName = string.Format("{0}-({1})", DateTime.Now.ToString("MM.dd.yyyy-hh.mm.ss"), Path.GetFileName(AlravikFileName));
            }

            // Every instance gets its own run folder. The project copy, the node logs and the CSV
            // summary are all written there.
            _productionLogFolder = System.IO.Path.Combine(folder, fileName);
            if (!Directory.Exists(_productionLogFolder))
            {
                Directory.CreateDirectory(_productionLogFolder);
            }

            // Must run before StartServer, because the server thread's bridge monitor calls
            // AddBridge, which looks up slot IDs in _bridgeCfg.
            ReadBridgeCfg();
            StartServer();
        }

        /// <summary>
        /// The finalizer runs at a time chosen by the garbage collector, so clients are told to
        /// exit only when the object is collected, unless StopServer was called earlier.
        /// </summary>
        ~ProductionServerViewModel()
        {
            StopServer();
        }

        #endregion

        #region Commands

        public ICommand StartProductionCommand
        {
            get
            {
                if (_startProductionCommand == null)
                {
                    // Created on first access and reused afterwards. Its CanExecute reads
                    // CanStart, which is re-queried when CanStart changes.
                    _startProductionCommand = new Shared.RelayCommand((param) => this.StartProduction(), (param) => this.CanStart);
                }

                return _startProductionCommand;
            }
        }

        public ICommand StopProductionCommand
        {
            get
            {
                if (_stopProductionCommand == null)
                {
                    _stopProductionCommand = new Shared.RelayCommand((param) => this.StopProduction(), (param) => this.CanStop);
                }

                return _stopProductionCommand;
            }
        }

        #endregion

        #region Properties

        public bool CanStart
        {
            get
            {
                return _canStart;
            }

            set
            {
                if (_canStart != value)
                {
                    _canStart = value;
                    OnPropertyChanged("CanStart");
                    // CanStop has no notification of its own. Re-querying through the command
                    // manager, on the UI thread via Support.Invoke, refreshes both buttons
                    // whenever CanStart flips.
                    Shared.Support.Invoke(new Action(() => System.Windows.Input.CommandManager.InvalidateRequerySuggested()));
                }
            }
        }

        public bool CanStop
        {
            get
            {
                // Always the inverse of CanStart.
                return !CanStart;
            }
        }

        /// <summary>
        /// Slot 0 is skipped, so production runs only on slots 1 and above. With bar codes in use,
        /// a connected slot starts only once its bar code is non-empty. For example, if slots 1 and
        /// 2 are connected and only slot 1 is scanned, only slot 1 starts and _numOfTestStarted
        /// ends at 1. If no slot starts, CanStart and the operation state stay unchanged.
        /// </summary>
        private void StartProduction()
        {
            if (string.IsNullOrEmpty(MachineID.Trim()))
            {
                MessageBox.Show(_serverWindow, "Test station ID cannot be empty!", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            _completedTests = 0;
            _numOfTestStarted = 0;
            for (int i = 1; i < ProductionNodeList.Count; i++)
            {
                if (ProductionNodeList[i].IsBridgeConnected)
                {

                    // Strips newline characters left by the scanner, then whitespace, so a code
                    // ending in a line break still counts as entered.
                    ProductionNodeList[i].Barcode = ProductionNodeList[i].Barcode.Trim(System.Environment.NewLine.ToCharArray()).Trim();
                    if(!UseBarCode || !string.IsNullOrEmpty(ProductionNodeList[i].Barcode))
                    { 
                        ProductionNodeList[i].StartProduction(MachineID);
                        _numOfTestStarted++;
                        CanStart = false;
                        _operationState = OperationState.Started;
                        ShowHint("stop");
                    }
                }
                else
                {
                    // Slots with no connected bridge are reported as disconnected at every start
                    // attempt.
                    ProductionNodeList[i].UpdateTestStatus("Disconnected");
                }
            }
        }

        /// <summary>
        /// Stops every slot from index 1 up. When the loop runs, the final state is Stopped in
        /// bar-code mode, so ClearBarCode is needed before Switch can start again; otherwise the
        /// final state is Reday.
        /// </summary>
        private void StopProduction()
        {
            for (int i = 1; i < ProductionNodeList.Count; i++)
            {
                CanStart = true;
                ProductionNodeList[i].StopProduction();
                _operationState = OperationState.Reday;
                ShowHint("start");
                if (!UseBarCode)
                {
                    _operationState = OperationState.Reday;
                }
                else
                {
                    _operationState = OperationState.Stopped;
                }
            }
        }


        public bool IsGoldenPanelCollection
        {
            get
            {
                return _isGoldenPanelCollection;
            }

            set
            {
                if (_isGoldenPanelCollection != value)
                {
                    _isGoldenPanelCollection = value;
                    OnPropertyChanged("IsGoldenPanelCollection");
                }
            }
        }

        /// <summary>
        /// Stored in the application settings. The setter trims the value and saves it at once, so
        /// it survives restarts.
        /// </summary>
        public string MachineID
        {
            get
            {
                return Settings.Default.ProductionMachineID;
            }

            set
            {
                Settings.Default.ProductionMachineID = value.Trim();
                Settings.Default.Save();
                this.OnPropertyChanged("MachineID");
            }
        }

        /// <summary>
        /// The ID type is upper-cased and stripped of spaces before it is compared, so case and
        /// spacing in the configuration do not matter.
        /// </summary>
        public bool UseBarCode
        {
            get
            {
                string id = ServerTouchDevice.ProductionConfig.Globals.IDType.ToUpper().Replace(" ", "");
                return id == Const.PanelBarcode;
            }
        }

        public bool UseTabScreen
        {
            get
            {
                return ServerTouchDevice.ProductionConfig.Globals.UseTabScreen;
            }
        }

        public string Hint
        {
            get
            {
                return _hint;
            }

            set
            {
                if (_hint != value)
                {
                    _hint = value;
                    OnPropertyChanged("Hint");
                }
            }
        }

        public Device ServerTouchDevice { get; set; }

        /// <summary>
        /// Address the server listens on and hands to the clients it starts; null means the host's
        /// first IPv4 address.
        /// </summary>
        public IPAddress ServerAddress { get; private set; }

        private AlravikProject AlravikProject { get; set; }

        /// <summary>
        /// Replaced as a whole by BuildProductionNodeList. A change is announced only when a
        /// different collection instance is assigned, not when items change.
        /// </summary>
        public ObservableCollection<ProductionNode> ProductionNodeList
        {
            get
            {
                return _productionNodeList;
            }

            set
            {
                if (! ReferenceEquals(_productionNodeList, value))
                {
                    _productionNodeList = value;
                    OnPropertyChanged("ProductionNodeList");
                }
            }
        }

        public Dictionary<string, ProductionNode> ProductionCluster
        {
            get
            {
                return _productionCluster;
            }
        }

        public string AlravikFileName
        {
            get
            {
                return AlravikProject.FileName;
            }
        }

        public string FabName
        {
            get
            {
                return ServerTouchDevice.ProductionConfig.Globals.FabName;
            }
        }

        public bool ShowReturnButton
        {
            get
            {
                return !ServerTouchDevice.IsProductionModeOnly;
            }
        }

        public int TotalChipsPassed
        {
            get
            {
                return _totalChipsPassed;
            }

            set
            {
                if(_totalChipsPassed != value)
                {
                    _totalChipsPassed = value;
                    OnPropertyChanged("TotalChipsPassed");
                }
            }
        }

        public int TotalChipsFailed
        {
            get
            {
                return _totalChipsFailed;
            }

            set
            {
                if (_totalChipsFailed != value)
                {
                    _totalChipsFailed = value;
                    OnPropertyChanged("TotalChipsFailed");
                }
            }
        }

        public int TotalChipsProduced
        {
            get
            {
                return _totalChipsProduced;
            }

            set
            {
                if (_totalChipsProduced != value)
                {
                    _totalChipsProduced = value;
                    OnPropertyChanged("TotalChipsProduced");
                }
            }
        }

        /// <summary>
        /// Set to 9 by the constructor and recomputed by OnWindowSizeChanged. The auto-property
        /// raises no change event, so the method raises it itself.
        /// </summary>
        public int PixelSize
        {
            get;
            set;
        }

        public bool FlipHorizontal
        {
            get
            {
                return ServerTouchDevice.ProductionConfig.Globals.FlipHorizontal;
            }
        }

        public bool FlipVertical
        {
            get
            {
                return ServerTouchDevice.ProductionConfig.Globals.FlipVertical;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Fits one panel cell to the window. Vertical room is divided by the Tx count and a third
        /// of the horizontal room by the Rx count; the axes are swapped when the frame is rotated,
        /// and the smaller result wins. For example, with height 1000, width 1300, Tx 20 and Rx 15:
        /// (1000-300)/20-1 = 34 and (1300-60)/3/15-2 = 25, so PixelSize becomes 25. A Tx or Rx
        /// count of zero throws DivideByZeroException.
        /// </summary>
        public void OnWindowSizeChanged(int height, int width)
        {
            int heightMargin = 300;            
            int widthMargin = 60;      
            int txCount = AlravikProject.Configuration.TouchConfig.TxCount;
            int rxCount = AlravikProject.Configuration.TouchConfig.RxCount;

            if(ServerTouchDevice.IsRotateFrame)
            {
                txCount = AlravikProject.Configuration.TouchConfig.RxCount;
                rxCount = AlravikProject.Configuration.TouchConfig.TxCount;
            }

            int pixelSize1 = (height - heightMargin) / txCount - 1;
            int pixelSize2 = (width - widthMargin) / 3 / rxCount - 2;

            PixelSize = pixelSize1 < pixelSize2 ? pixelSize1 : pixelSize2;
            OnPropertyChanged("PixelSize");
        }

        /// <summary>
        /// Toggles between starting and stopping. In the Stopped state it does nothing, so
        /// ClearBarCode must move the state back to Reday first.
        /// </summary>
        public void Switch()
        {
            if(_operationState == OperationState.Reday)
            {
                StartProduction();
                return;
            }

            if (_operationState == OperationState.Started)
            {
                StopProduction();
                return;
            }
        }

        /// <summary>
        /// Acts only after a bar-code run has stopped. It clears each slot's bar code and results
        /// from index 1 up, and then allows the next start.
        /// </summary>
        public void ClearBarCode()
        {
            if(_operationState == OperationState.Stopped)
            {
                for (int i = 1; i < ProductionNodeList.Count; i++)
                {
                    ProductionNodeList[i].Barcode = string.Empty;
                    ProductionNodeList[i].ResetProductionData();
                }

                _operationState = OperationState.Reday;
            }
        }

        /// <summary>
        /// Copies the project into the run folder and returns the copy's bytes. Any earlier copy is
        /// deleted first. Packaged projects are written through a new package, which must be
        /// flushed and closed before the file can be read; other project files are copied as they
        /// are. Any exception is logged and null is returned, which makes ServerThreadFunc exit
        /// without listening.
        /// </summary>
        private byte[] GetALRAVIK(AlravikProject alravik)
        {
            byte[] buffer = null;
            string fileName = System.IO.Path.Combine(_productionLogFolder, Path.GetFileName(alravik.FileName));
            try
            {
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }

                if (Support.IsALRAVIKFile(alravik.FileName))
                {
                    Package newPkg = alravik.CopyCurrentTo(fileName);
                    alravik.SavePackage(newPkg);
                    newPkg.Flush();
                    newPkg.Close();
                }
                else
                {
                    File.Copy(alravik.FileName, fileName);
                }

                buffer = File.ReadAllBytes(fileName);
            }
            catch (Exception e)
            {
                Logger.AddError("Failed to copy {0} to the log folder: {1}", alravik.FileName, e.Message);
            }

            return buffer;
        }

        private void BuildProductionNodeList()
        {
            // Runs on the UI thread through Support.Invoke, because ProductionNodeList is bound to
            // the window.
            Support.Invoke(new Action(() =>
                {
                    _testStepList = new List<string>();
                    // The sorted dictionary orders enabled tests by sequence number. For example,
                    // Connection at 1 and Pixel Test at 2 give the list Connection, Pixel Test.
                    // Two enabled tests with the same sequence number make Add throw
                    // ArgumentException.
                    SortedDictionary<int, string> sequenceTest = new SortedDictionary<int, string>();
                    if(ServerTouchDevice.ProductionConfig.ConnectionTestConfig.Enabled)
                    {
                        sequenceTest.Add(ServerTouchDevice.ProductionConfig.ConnectionTestConfig.SequenceNumber, "Connection");
                    }

                    if (ServerTouchDevice.ProductionConfig.PixelTestConfig.Enabled)
                    {
                        sequenceTest.Add(ServerTouchDevice.ProductionConfig.PixelTestConfig.SequenceNumber, "Pixel Test");
                    }

                    if (ServerTouchDevice.ProductionConfig.OpenShortsTestConfig.Enabled)
                    {
                        sequenceTest.Add(ServerTouchDevice.ProductionConfig.OpenShortsTestConfig.SequenceNumber, "Open/Shorts");
                    }

                    if (ServerTouchDevice.ProductionConfig.SensitivityTestConfig.Enabled)
                    {
                        sequenceTest.Add(ServerTouchDevice.ProductionConfig.SensitivityTestConfig.SequenceNumber, "Sensitivity");
                    }

                    if (ServerTouchDevice.ProductionConfig.ResetTestConfig.Enabled)
                    {
                        sequenceTest.Add(ServerTouchDevice.ProductionConfig.ResetTestConfig.SequenceNumber, "Reset Test");
                    }

                    if (ServerTouchDevice.ProductionConfig.NoiseTestConfig.Enabled)
                    {
                        sequenceTest.Add(ServerTouchDevice.ProductionConfig.NoiseTestConfig.SequenceNumber, "Noise Test");
                    }

                    if (ServerTouchDevice.ProductionConfig.FlashingTestConfig.Enabled)
                    {
                        sequenceTest.Add(ServerTouchDevice.ProductionConfig.FlashingTestConfig.SequenceNumber, "Firmware");
                    }

                    if(ServerTouchDevice.ProductionConfig.HSyncTestConfig.Enabled)
                    {
                        sequenceTest.Add(ServerTouchDevice.ProductionConfig.HSyncTestConfig.SequenceNumber, "HSYNC Test");
                    }

                    if (ServerTouchDevice.ProductionConfig.GSMTestConfig.Enabled)
                    {
                        sequenceTest.Add(ServerTouchDevice.ProductionConfig.GSMTestConfig.SequenceNumber, "GSM Test");
                    }

                    foreach (KeyValuePair<int, string> kvp in sequenceTest)
                    {
                        _testStepList.Add(kvp.Value);
                    }

                    // Seeds slots 0 to 4 with placeholder nodes, so bridges with IDs up to 4
                    // replace an existing slot instead of growing the list.
                    ProductionNodeList = new ObservableCollection<ProductionNode>();
                    ProductionNodeList.Add(CreateDefaultProductionNode(0));
                    ProductionNodeList.Add(CreateDefaultProductionNode(1));
                    ProductionNodeList.Add(CreateDefaultProductionNode(2));
                    ProductionNodeList.Add(CreateDefaultProductionNode(3));
                    ProductionNodeList.Add(CreateDefaultProductionNode(4));

                    // Reset together with the list, so the connected-bridge count starts from zero
                    // for the new slots.
                    _numOfProductionClient = 0;
                }));
        }

        /// <summary>
        /// Placeholder nodes have an empty bridge string and no socket. AddBridge replaces them
        /// when a bridge takes their index.
        /// </summary>
        public ProductionNode CreateDefaultProductionNode(int id)
        {
            return new ProductionNode(_testStepList, id, string.Empty, _productionLogFolder, _isGoldenPanelCollection, ServerTouchDevice.ProductionConfig.Globals.LogFileNameHasTestResult);
        }

        public void StartServer()
        {
            // new a thread which listens the request from the clients.
            _serverThread = new Thread(new ThreadStart(ServerThreadFunc));
            // A background thread does not keep the process alive when the window closes.
            _serverThread.IsBackground = true;
            _bStop = false;
            _serverThread.Start();
        }

        public void StopServer()
        {
            // The flag must be set before the event is signalled; otherwise the woken loop could
            // see the old value and issue another accept.
            _bStop = true;
            _waitConnectionEvent.Set();

            if (_productionCluster != null)
            {
                // Connected clients are asked to exit over their socket. A client with no socket
                // only has its process killed, if one was started and is still running.
                foreach (KeyValuePair<string, ProductionNode> kv in _productionCluster)
                {
                    if (kv.Value.IsSocketConnected)
                    {
                        kv.Value.Communicator.SendCommand(ProductionNodeCommand.EXIT, string.Empty, true);
                    }
                    else
                    {
                        if (kv.Value.ProductionProcess != null && (!kv.Value.ProductionProcess.HasExited))
                        {
                            kv.Value.ProductionProcess.Kill();
                        }
                    }
                }
                // Only the cluster is cleared. ProductionNodeList keeps its nodes.
                _productionCluster.Clear();
            }
        }

        /// <summary>
        /// Order matters here. The project bytes are needed before any client can be served, and
        /// the slot list must exist before the bridge monitor calls AddBridge, which indexes into
        /// it. Only then does listening begin.
        /// </summary>
        private void ServerThreadFunc()
        {
            try
            {
                if (_alravik == null)
                {
                    // open the .alravik file then send to loader.
                    _alravik = GetALRAVIK(AlravikProject);
                    if (_alravik == null)
                    {
                        return;
                    }
                }

                BuildProductionNodeList();
                SetupBridgeMonitor();
                IPAddress localAddr = GetServerAddress();
                IPEndPoint localEndPoint = new IPEndPoint(localAddr, 1818);
                using (Socket socketServer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    socketServer.Bind(localEndPoint);
                    // Up to 100 pending connections are queued by the operating system.
                    socketServer.Listen(100);
                    // Clears any signal left over from before the loop, so the first wait blocks
                    // until a real connection or a stop.
                    _waitConnectionEvent.Reset();
                    while (!_bStop)
                    {
                        socketServer.BeginAccept(new AsyncCallback(AcceptCallback), socketServer);
                        // Blocks until AcceptCallback or StopServer sets the event. Leaving the
                        // loop disposes the listening socket.
                        _waitConnectionEvent.WaitOne();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.AddError("Production server failed: {0}", e.Message);
            }
            finally
            {
                // Detaches the handlers attached by SetupBridgeMonitor, so bridge events no longer
                // reach this instance once the server thread ends.
                if (_usbMonitor != null)
                {
                    _usbMonitor.BridgeAttachEventHandler -= new EventHandler<BridgeInfoEventArgs>(this.AddBridge);
                    _usbMonitor.BridgeRemoveEventHandler -= new EventHandler<BridgeInfoEventArgs>(this.RemoveBridge);
                }
            }
        }

        /// <summary>
        /// Returns null when no address was given and the host has no IPv4 address. The IPEndPoint
        /// built from it then throws, and the server thread logs the error.
        /// </summary>
        private IPAddress GetServerAddress()
        {
            if (ServerAddress != null)
            {
                return ServerAddress;
            }

            IPAddress[] nameEntry = Dns.GetHostAddresses(Dns.GetHostName());
            return nameEntry.FirstOrDefault(i => i.AddressFamily == AddressFamily.InterNetwork);
        }


        /// <summary>
        /// Sets the event first, so the server thread can post the next accept while this client is
        /// still being set up.
        /// </summary>
        private void AcceptCallback(IAsyncResult ar)
        {
            try
            {
                // Signal the main thread to continue.
                _waitConnectionEvent.Set();

                // Get the socket that handles the client request.
                Socket managedListener = (Socket)ar.AsyncState;
                Socket clientSocket = managedListener.EndAccept(ar);
                SocketEngine engine = new SocketEngine(new NetworkStream(clientSocket));
                string rcv = engine.SendCommand(ProductionNodeCommand.GET_USB_ID, "", true);
                // The client answers with bridge IDs separated by '#', and empty pieces are
                // dropped. For example, "USB0#USB1#" yields USB0 and USB1.
                string[] usbIdArray = rcv.Split(new char[]{'#'}, StringSplitOptions.RemoveEmptyEntries);

                foreach (string usbId in usbIdArray)
                {
                    // The project bytes are sent once per reported ID. The command matches the
                    // project type: package, NORVAVAN configuration (sent as DAT), or anything
                    // else (sent as JSON).
                    if (Support.IsALRAVIKFile(AlravikProject.FileName))
                    {
                        engine.SendCommand(ProductionNodeCommand.SET_ALRAVIK_FILE, _alravik, false);
                    }
                    else if (Support.IsNORVAVANCfgFile(AlravikProject.FileName))
                    {
                        engine.SendCommand(ProductionNodeCommand.SET_DAT_FILE, _alravik, false);
                    }
                    else
                    {
                        engine.SendCommand(ProductionNodeCommand.SET_JSON_FILE, _alravik, false);
                    }
                    
                    // An unknown ID gets a new node through AddBridge and is told its ID. A known
                    // ID only has its node rebound to this client's socket.
                    if(!_productionCluster.ContainsKey(usbId))
                    {
                        AddBridge(this, new BridgeInfoEventArgs { BridgeInfo= usbId});
                        _productionCluster[usbId].Communicator = engine;
                        engine.SendCommand(ProductionNodeCommand.SET_USB_ID, usbId, false);
                    }
                    else
                    {
                        _productionCluster[usbId].Communicator = engine;
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Already attached bridges are added on a background worker. The attach and remove
        /// handlers are registered only in the completion handler, 200 ms after the search loop
        /// ends.
        /// </summary>
        private void SetupBridgeMonitor()
        {
            _usbMonitor = new USBMonitor();
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler((o, e) =>
            {
                // this loop is to monitor bridge has been already attached before we register the attach event handler
                List<string> allBridges = _usbMonitor.SearchBridgeDevice();
                foreach (string bridge in allBridges)
                {
                    AddBridge(this, new BridgeInfoEventArgs { BridgeInfo = bridge });
                }
                Thread.Sleep(200);
                
            });

            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler((o, e) =>
            {
                _usbMonitor.BridgeAttachEventHandler += new EventHandler<BridgeInfoEventArgs>(this.AddBridge);
                _usbMonitor.BridgeRemoveEventHandler += new EventHandler<BridgeInfoEventArgs>(this.RemoveBridge);
                
                // The start hint appears only after the bridges found at startup have been added.
                ShowHint("start");
            });

            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Matching ignores case. Any other context string leaves Hint unchanged.
        /// </summary>
        private void ShowHint(string context)
        {
            if (context.ToUpper() == "START")
            {
                if (UseBarCode)
                {
                    Hint = "Load next modules and scan bar code to start";
                }
                else
                {
                    Hint = "Load next modules and press space bar to start";
                }
            }

            if (context.ToUpper() == "STOP")
            {
                Hint = "Press Stop button or space bar to stop";
            }


            if (context.ToUpper() == "RESET")
            {
                Hint = "Press space bar to clear the bar code";
            }
        }

        /// <summary>
        /// Reads bridge.cfg lines of the form key=value, splitting on '=' and dropping empty
        /// pieces. "USB0=3" maps USB0 to slot 3, while "a=b=1" gives three pieces and is skipped.
        /// Values that are not integers are ignored, the first entry for a key wins, and a missing
        /// file leaves the map empty.
        /// </summary>
        private void ReadBridgeCfg()
        {
            string file = System.IO.Path.Combine(Logger.LogFolder, "bridge.cfg");

            if(File.Exists(file))
            {
                using (var sr = new StreamReader(file))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        string[] kvPair = line.Split(new char[]{'='}, StringSplitOptions.RemoveEmptyEntries);
                        if(kvPair.Length == 2)
                        {
                            int value = 0;

                            if (!_bridgeCfg.ContainsKey(kvPair[0]))
                            {
                                if(Int32.TryParse(kvPair[1], out value))
                                {
                                    _bridgeCfg.Add(kvPair[0], value);
                                }
                            }                           
                        }

                    }
                }
            }
        }

        
        /// <summary>
        /// Keeps slot IDs unique. Any key already holding the ID is removed before the bridge is
        /// given it, and then the whole file is rewritten. For example, {USB0=1, USB1=2} with
        /// ("USB5", 2) becomes {USB0=1, USB5=2}.
        /// </summary>
        public void WriteBridgeCfg(string usb, int id)
        {
            string oldKey = string.Empty;

            foreach (KeyValuePair<string, int> kvp in _bridgeCfg)
            {
                if(kvp.Value == id)
                {
                    oldKey = kvp.Key;
                }
            }

            if(!string.IsNullOrEmpty(oldKey))
            {
                _bridgeCfg.Remove(oldKey);
            }

            if(_bridgeCfg.ContainsKey(usb))
            {
                _bridgeCfg[usb] = id;
            }
            else
            {
                _bridgeCfg.Add(usb, id);
            }

            // The file lives in the shared log folder, not the per-run folder, so slot assignments
            // carry over between runs.
            string file = System.IO.Path.Combine(Logger.LogFolder, "bridge.cfg");


            using (var sw = new StreamWriter(file, false))
            {
                foreach (KeyValuePair<string, int> kvp in _bridgeCfg)
                {
                    string content = string.Format("{0}={1}", kvp.Key, kvp.Value);
                    sw.WriteLine(content);
                }
            }
        }

        //Gets the number that have not been used yet as bridge id
        private int GetNextBridgeID()
        {
            // Starts at 0, so an empty map yields 1 and slot 0 is never handed out here. Gaps are
            // not reused: IDs {1, 4} give 5.
            int maximum = 0;
            foreach (KeyValuePair<string, int> kvp in _bridgeCfg)
            {
                if(maximum < kvp.Value)
                {
                    maximum = kvp.Value;
                }
            }

            return maximum + 1;
        }

        private void AddBridge(object sender, BridgeInfoEventArgs e)
        {
            lock (this)
            {
                // The work runs on the UI thread because it changes the bound
                // ObservableCollection, and the lock on the instance serializes it with removals,
                // bar-code input and test completion.
                Support.Invoke(new Action(() =>
                {
                    try
                    {
                        // the params may be coded by user, so we need to be paranoid
                        string bridgeInfo = e.BridgeInfo;
                        // Serial number of the local USB device. Bridges whose string contains it
                        // get a local client process below.
                        string currentUsb = TouchController.USBMonitor.ReadSerialNumber();

                        //if new usb device added
                        if (!_productionCluster.ContainsKey(bridgeInfo))
                        {
                            int id;
                            // see whether this bridge was once attached to production server
                            if (_bridgeCfg.ContainsKey(bridgeInfo))
                            {
                                // if so, assign the previous id to it
                                id = _bridgeCfg[bridgeInfo];
                            }
                            else
                            {
                                id = GetNextBridgeID();
                                // A new bridge's ID is saved at once, so it keeps the same slot
                                // after a restart.
                                WriteBridgeCfg(bridgeInfo, id);
                            }

                            ProductionNode node = new ProductionNode(_testStepList, id, bridgeInfo, _productionLogFolder, _isGoldenPanelCollection, ServerTouchDevice.ProductionConfig.Globals.LogFileNameHasTestResult);

                            node.UpdateBridgeStatus("Connecting");
                            // The node's own attach and remove events come back to these handlers,
                            // so reconnects reported by a node follow the same path as USB events.
                            node.BridgeAttached += new EventHandler<BridgeInfoEventArgs>(this.AddBridge);
                            node.BridgeRemoved += new EventHandler<BridgeInfoEventArgs>(this.RemoveBridge);
                            node.TestCompleted += new EventHandler<TestCompleteEventArg>(this.OnTestCompleted);
                            node.BarcodeInput += new EventHandler(this.OnBarcodeInput);
                            _productionCluster.Add(bridgeInfo, node);


                            // For example, if the list holds slots 0 to 4 and the ID is 6, default
                            // nodes are added at 5 and 6, and then slot 6 is replaced by the real
                            // node.
                            while (ProductionNodeList.Count <= id)
                            {
                                // add default production node until the one with index = id has been defined
                                ProductionNodeList.Add(CreateDefaultProductionNode(ProductionNodeList.Count));
                            }

                            ProductionNodeList[id] = node;

                            // if it's an exscitness bridge, start a new process., since the new process will be create by script, expect exscitnes bridge here
                            if (bridgeInfo.Contains(currentUsb))
                            {
                                IPAddress localAddr = GetServerAddress();
                                node.ProductionProcess = new Process();
                                node.ProductionProcess.StartInfo.UseShellExecute = false;
                                node.ProductionProcess.StartInfo.FileName = "Production.exe";  //we have finally decided to merge the production client together as one module
                                node.ProductionProcess.StartInfo.CreateNoWindow = true;
                                // The client's arguments are joined with '#', in the order shown.
                                node.ProductionProcess.StartInfo.Arguments = string.Format("{0}#{1}#{2}#{3}#{4}"
                                    , localAddr.ToString()          //1st argument is server address
                                    , "1818"                        //2nd argument is server port
                                    , bridgeInfo                    //3rd argument is bridge information string, such as USB0, USB1, USB2...
                                    , Convert.ToInt32(_isGoldenPanelCollection)               //4th argument is a flag indicate whethe this is a golden panle collection
                                    , Path.Combine(Logger.LogFolder, "ProductionClient"));     // 5th is the folder of log file
                                // A process that fails to start is only logged. The node stays in
                                // the cluster without a client.
                                if (!node.ProductionProcess.Start())
                                {
                                    Logger.AddError("Node {0} failed to start a production process!", node.BridgeID);
                                }
                                
                            }
                        }
                        else if (!_productionCluster[bridgeInfo].IsBridgeConnected)
                        {
                            _productionCluster[bridgeInfo].UpdateBridgeStatus("Connecting");
                            _productionCluster[bridgeInfo].Communicator.SendCommand(ProductionNodeCommand.POWER_ONOFF_CHIP, "ON", false);
                        }

                        // Counts every call that does not throw, including calls for a bridge that
                        // is already in the cluster and connected.
                        _numOfProductionClient++;

                    }
                    catch (Exception ex)
                    {
                        Logger.AddError("Failed to add new bridge: {0}", ex.Message);
                    }
                }));
           }
        }

        /// <summary>
        /// Only a connected bridge is marked disconnected and lowers the client count. The node
        /// stays in the cluster and the list, so a later AddBridge for the same string takes the
        /// reconnect path. Unknown strings are ignored.
        /// </summary>
        private void RemoveBridge(object sender, BridgeInfoEventArgs e)
        {
            lock (this)
            {
                if (ProductionCluster.ContainsKey(e.BridgeInfo))
                {
                    if (ProductionCluster[e.BridgeInfo].IsBridgeConnected)
                    {
                        ProductionCluster[e.BridgeInfo].IsBridgeConnected = false;
                        ProductionCluster[e.BridgeInfo].UpdateBridgeStatus("Disconnected");
                        _numOfProductionClient--;
                    }
                }
            }
        }

        /// <summary>
        /// Counts slots from 1 up that are connected and have a bar code. For example, with two
        /// bridges connected, the first scan gives 1 of 2 and nothing happens; the second gives 2
        /// of 2 and production starts.
        /// </summary>
        private void OnBarcodeInput(object sensder, EventArgs e)
        {
            lock (this)
            {
                int bridgeConnectedAndBarcodeWritedCount = 0;
                for (int i = 1; i < ProductionNodeList.Count; i++)
                {
                    if (ProductionNodeList[i].IsBridgeConnected && !string.IsNullOrEmpty(ProductionNodeList[i].Barcode))
                    {
                        bridgeConnectedAndBarcodeWritedCount++;
                    }
                }

                // start production only when all the bridge connected, have entered
                if (bridgeConnectedAndBarcodeWritedCount == _numOfProductionClient)
                {
                    StartProduction();
                }
            }
        }

        /// <summary>
        /// Runs once per finished node test and updates the totals.
        /// </summary>
        private void OnTestCompleted(object sender, TestCompleteEventArg e)
        {
            lock (this)
            {
                _completedTests++;
                TotalChipsProduced += 1;
                ProductionNode node = sender as ProductionNode;
                // With auto-clear enabled, the node's bar code is cleared right away, ready for
                // the next module.
                if (node != null && ServerTouchDevice.ProductionConfig.Globals.AutoClearBarCode)
                {
                    node.ClearBarCode();
                }

                // One CSV per machine ID, day (MM-dd-yyyy) and project file name, inside the run
                // folder.
                string file = string.Format("Machine[{0}]-{1}-Production({2}).csv", MachineID, DateTime.Now.ToString("MM-dd-yyyy"), Path.GetFileName(AlravikFileName));
                string fullFileName = System.IO.Path.Combine(_productionLogFolder, file);
                // The header row is written only when the file is created. Every completion then
                // appends one summary line.
                if (!File.Exists(fullFileName))
                {
                    TextWriter tw = new StreamWriter(fullFileName, false);
                    tw.WriteLine(e.Info.ColumnNames);
                    tw.Close();
                }

                TextWriter tw1 = new StreamWriter(fullFileName, true);
                tw1.WriteLine(e.Info.Summary);
                tw1.Close();

                // The result counts as passed when it contains "PASSED", ignoring case. Every
                // other result counts as failed.
                if(e.Info.Result.ToUpper().Contains("PASSED"))
                {
                    TotalChipsPassed += 1;
                }
                else
                {
                    TotalChipsFailed += 1;
                }

                // The batch ends only when the result is not a stress result and every started
                // test has reported. For example, with 3 tests started, the third non-stress
                // completion restores the start state, just as StopProduction does.
                if (!e.Info.Result.ToUpper().Contains("STRESS") && _completedTests == _numOfTestStarted)
                {
                    CanStart = true;
                    _operationState = OperationState.Reday;
                    ShowHint("start");

                    if (!UseBarCode)
                    {
                        _operationState = OperationState.Reday;
                    }
                    else
                    {
                        _operationState = OperationState.Stopped;
                    }

                    // Notifies any subscriber that the batch is over so the next bar code can be
                    // entered.
                    if (FoucsBarCode != null)
                    {
                        FoucsBarCode(this, null);
                    }
                }
            }
        }

        #endregion

    }
}
