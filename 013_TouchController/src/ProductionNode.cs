/*
 * Tracks one test bridge on a touch-panel production line: it keeps a row of result cells for
 * display, talks to a client process through a SocketEngine, and turns the client's JSON messages
 * into status updates, events and CSV log files. A node is built with the test step names, then
 * gets a Communicator, which hooks MessageReceived and SocketConnectionLost; StartProduction sends
 * the barcode, and the client answers with CLIENT_STATE, TEST_STATES, TEST_COMPLETE and TEST_CLEAR
 * messages. Payloads are Base64 text, decoded either as a UTF-8 enum name or through
 * BinaryFormatter, which is limited to list, primitive and shared-assembly types. TestResultList
 * is the shared state that the status methods and message handlers all rewrite, and message
 * handling is serialized by a lock on the node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows;
using Newtonsoft.Json;
using Shared;
using Newtonsoft.Json.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Diagnostics;


namespace TouchController
{
    public class ProductionNode : Model
    {
        /// <summary>
        /// Folder that SaveProductionLog combines with each generated CSV file name.
        /// </summary>
        private string _productionLogFolder;
        /// <summary>
        /// When true, SaveProductionLog writes separate Sense, Drive and Pixel files instead of one
        /// detailed log per panel.
        /// </summary>
        private bool _isGoldenPanelCollection;
        /// <summary>
        /// When true, the normal-mode log file name starts with the test summary.
        /// </summary>
        private bool _logFileNameHasTestResult;

        private List<List<TestPixel>> _driveRawMatrix;
        private List<List<TestPixel>> _senseRawMatrix;
        private List<List<TestPixel>> _driveAvgMatrix;
        private List<List<TestPixel>> _senseAvgMatrix;
        private List<List<TestPixel>> _driveOffsetMatrix;
        private List<List<TestPixel>> _senseOffsetMatrix;
        private List<List<TestPixel>> _sensitivityAvgMatrix;
        private List<List<TestPixel>> _pixelRawMatrix;
        private List<List<TestPixel>> _pixelOffsetMatrix;
        private List<List<TestPixel>> _diffMatrix;
        private List<List<TestPixel>> _pixelAvgMatrix;
        private SocketEngine _communicator;
        private bool _isBridgeConnected = false;
        /// <summary>
        /// Zero marks the header row, whose cells hold labels rather than live status; the status
        /// methods do nothing for it.
        /// </summary>
        private int _bridgeID = 0;
        private string _barcode;

        /// <summary>
        /// Raised from ProcessMesage on the socket callback thread, with the decoded bridge text.
        /// </summary>
        public EventHandler<BridgeInfoEventArgs> BridgeAttached;
        public EventHandler<BridgeInfoEventArgs> BridgeRemoved;
        /// <summary>
        /// Raised after SaveProductionLog, so handlers already see the updated Serial, matrices and
        /// summary.
        /// </summary>
        public EventHandler<TestCompleteEventArg> TestCompleted;
        public EventHandler BarcodeInput;

        public Process ProductionProcess
        {
            get;
            set;
        }

        public SocketEngine Communicator
        {
            get { return _communicator; }
            // Every non-null assignment adds both handlers to the engine; assigning null only
            // clears the field.
            set
            {
                _communicator = value;
                if (value != null)
                {
                    _communicator.MessageReceived += MessageReceived;
                    _communicator.ConnectionLost += SocketConnectionLost;
                }
            }
        }

        public string MachineString
        {
            get;
            set;
        }

        public string Serial
        {
            get;
            set;
        }

        public string Barcode
        {
            get { return _barcode; }
            // Stores the trimmed value but compares the untrimmed one, so the check runs against
            // what the caller passed.
            set
            {
                if (_barcode != value)
                {
                    _barcode = value.Trim();
                    OnPropertyChanged("Barcode");
                    // A non-empty barcode marks every step cell "Ready" and notifies listeners; an
                    // empty one resets the cells to "N/A".
                    if (!string.IsNullOrEmpty(value))
                    {
                        UpdateTestStatus("Ready");
                        if (BarcodeInput != null)
                        {
                            BarcodeInput(this, new EventArgs());

                        }
                    }
                    else
                    {
                        UpdateTestStatus("N/A");
                    }
                }
            }
        }

        public int BridgeID
        {
            get { return _bridgeID; }
            // Zero and negative values are ignored, so a bridge node cannot be turned into the
            // header row after construction.
            set
            {
                if (_bridgeID != value && value > 0)
                {
                    _bridgeID = value;
                    OnPropertyChanged("BridgeID");
                }
            }
        }

        public string USBID
        {
            get;
            set;
        }

        public string TestSummary
        {
            get;
            set;
        }

        public List<string> TestDetailsList
        {
            get;
            set;
        }

        public List<string> TestStepList
        {
            get;
            set;
        }

        public List<List<TestPixel>> DriveRawMatrix
        {
            get { return _driveRawMatrix; }
            set
            {
                if (_driveRawMatrix != value)
                {
                    _driveRawMatrix = value;
                    OnPropertyChanged("DriveRawMatrix");
                }
            }
        }

        public List<List<TestPixel>> SenseRawMatrix
        {
            get { return _senseRawMatrix; }
            set
            {
                if (_senseRawMatrix != value)
                {
                    _senseRawMatrix = value;
                    OnPropertyChanged("SenseRawMatrix");
                }
            }
        }

        public List<List<TestPixel>> SensitivityAvgMatrix
        {
            get { return _sensitivityAvgMatrix; }
            set
            {
                if (_sensitivityAvgMatrix != value)
                {
                    _sensitivityAvgMatrix = value;
                    OnPropertyChanged("SensitivityAvgMatrix");
                }
            }
        }

        public List<List<TestPixel>> DriveAvgMatrix
        {
            get { return _driveAvgMatrix; }
            set
            {
                if (_driveAvgMatrix != value)
                {
                    _driveAvgMatrix = value;
                    OnPropertyChanged("DriveAvgMatrix");
                }
            }
        }

        public List<List<TestPixel>> SenseAvgMatrix
        {
            get { return _senseAvgMatrix; }
            set
            {
                if (_senseAvgMatrix != value)
                {
                    _senseAvgMatrix = value;
                    OnPropertyChanged("SenseAvgMatrix");
                }
            }
        }

        public List<List<TestPixel>> DriveOffsetMatrix
        {
            get { return _driveOffsetMatrix; }
            set
            {
                if (_driveOffsetMatrix != value)
                {
                    _driveOffsetMatrix = value;
                    OnPropertyChanged("DriveOffsetMatrix");
                }
            }
        }

        public List<List<TestPixel>> SenseOffsetMatrix
        {
            get { return _senseOffsetMatrix; }
            set
            {
                if (_senseOffsetMatrix != value)
                {
                    _senseOffsetMatrix = value;
                    OnPropertyChanged("SenseOffsetMatrix");
                }
            }
        }

        public List<List<TestPixel>> PixelRawMatrix
        {
            get { return _pixelRawMatrix; }
            set
            {
                if (_pixelRawMatrix != value)
                {
                    _pixelRawMatrix = value;
                    OnPropertyChanged("PixelRawMatrix");
                }
            }
        }

        public List<List<TestPixel>> PixelOffsetMatrix
        {
            get { return _pixelOffsetMatrix; }
            set
            {
                if (_pixelOffsetMatrix != value)
                {
                    _pixelOffsetMatrix = value;
                    OnPropertyChanged("PixelOffsetMatrix");
                }
            }
        }

        public List<List<TestPixel>> DiffMatrix
        {
            get { return _diffMatrix; }
            set
            {
                if (_diffMatrix != value)
                {
                    _diffMatrix = value;
                    OnPropertyChanged("DiffMatrix");
                }
            }
        }

        public List<List<TestPixel>> PixelAvgMatrix
        {
            get { return _pixelAvgMatrix; }
            set
            {
                if (_pixelAvgMatrix != value)
                {
                    _pixelAvgMatrix = value;
                    OnPropertyChanged("PixelAvgMatrix");
                }
            }
        }

        public List<TestResultCell> TestResultList
        {
            get;
            set;
        }

        /// <summary>
        /// Only tells whether a communicator is assigned; SocketConnectionLost clears it, which
        /// makes this false.
        /// </summary>
        public bool IsSocketConnected
        {
            get
            {
                return _communicator == null ? false : true;
            }
        }

        public bool IsBridgeConnected
        {
            get { return _isBridgeConnected; }
            // Raises the change notification on every set, even when the value is the same.
            set
            {
                if (_isBridgeConnected != value)
                {
                    _isBridgeConnected = value;

                }
                OnPropertyChanged("IsBridgeConnected");
            }
        }

        public bool IsProductionStarted
        {
            get;
            set;
        }

        /// <summary>
        /// Builds one grid row of steps + 2 cells: a label cell, one cell per step, and a final
        /// result cell. With three steps and bridgeID 0 the row is "Item", the three step names,
        /// "Result"; with bridgeID 2 it is "#2" followed by four "Disconnected" cells.
        /// </summary>
        public ProductionNode(List<string> testStepList, int bridgeID, string usbID, string folder,
                                bool isGoldenPanelCollection, bool logFileNameHasTestResult)
        {

            TestStepList = new List<string>(testStepList);
            TestResultList = new List<TestResultCell>();
            // Written to the field directly because the BridgeID setter rejects zero, which the
            // header row needs.
            _bridgeID = bridgeID;
            this.USBID = usbID;
            _productionLogFolder = folder;
            _isGoldenPanelCollection = isGoldenPanelCollection;
            _logFileNameHasTestResult = logFileNameHasTestResult;
            // Runs before any cells are added, so the "N/A" status the setter applies loops over
            // an empty list and the cells keep the values set below.
            Barcode = string.Empty;
            TestResultCell cell;
            if (bridgeID == 0)
                cell = new TestResultCell(0) { Value = "Item" };
            else
                cell = new TestResultCell(0) { Value = "#" + BridgeID.ToString() };
            TestResultList.Add(cell);
            for (int i = 0; i < testStepList.Count; i++)
            {
                if (bridgeID == 0)
                    cell = new TestResultCell(i + 1) { Value = testStepList[i] };
                else
                    cell = new TestResultCell(i + 1) { Value = "Disconnected" };
                TestResultList.Add(cell);
            }
            if (bridgeID == 0)
                cell = new TestResultCell(testStepList.Count + 1) { Value = "Result" };
            else
                cell = new TestResultCell(testStepList.Count + 1) { Value = "Disconnected" };
            TestResultList.Add(cell);
        }

        /// <summary>
        /// Clears the barcode without going through the setter, so no cell status changes and
        /// BarcodeInput is not raised.
        /// </summary>
        public void ClearBarCode()
        {
            _barcode = string.Empty;
            OnPropertyChanged("Barcode");
        }

        /// <summary>
        /// Writes a progress status from index 1 onward and stops at the first cell holding
        /// "Passed", "Failed", "Pending" or "Aborted", so existing results are kept. With cells
        /// "#2", "Ready", "Ready", "Ready", a call with "Checking chip" changes all three; if cell
        /// 1 is "Passed", nothing changes.
        /// </summary>
        public void UpdateBridgeStatus(string status)
        {
            if (BridgeID > 0)
            {
                for (int i = 1; i < TestResultList.Count; i++)
                {
                    if (TestResultList[i].Value == "Passed" || TestResultList[i].Value == "Failed" ||
                        TestResultList[i].Value == "Pending" || TestResultList[i].Value == "Aborted")
                        break;
                    TestResultList[i].Value = status;
                }
            }
        }

        /// <summary>
        /// Unlike UpdateBridgeStatus, overwrites every cell after the label, the result cell and
        /// finished steps included.
        /// </summary>
        public void UpdateTestStatus(string status)
        {
            if (BridgeID > 0)
            {
                for (int i = 1; i < TestResultList.Count; i++)
                {
                    TestResultList[i].Value = status;
                }
            }
        }

        /// <summary>
        /// Maps list[i] onto cell 1 + i, showing "NotPerformed" as "Pending". A list longer than
        /// the cells after the label throws ArgumentOutOfRangeException, which the catch in
        /// ProcessMesage logs.
        /// </summary>
        private void SetResultList(List<string> list)
        {
            if (BridgeID > 0 && list.Count > 0)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i] == "NotPerformed")
                        TestResultList[1 + i].Value = "Pending";
                    else
                        TestResultList[1 + i].Value = list[i];
                }
            }
        }

        /// <summary>
        /// Clears through the property setters so bound views get change notifications for each
        /// matrix.
        /// </summary>
        public void ResetProductionData()
        {
            TestSummary = string.Empty;
            TestDetailsList = null;
            DriveRawMatrix = null;
            SenseRawMatrix = null;
            DriveAvgMatrix = null;
            SenseAvgMatrix = null;
            DriveOffsetMatrix = null;
            SenseOffsetMatrix = null;
            PixelRawMatrix = null;
            PixelOffsetMatrix = null;
            DiffMatrix = null;
            PixelAvgMatrix = null;
        }

        public void StartProduction(string machineString)
        {
            // Stored even when no communicator is assigned, because SaveProductionLog uses it in
            // every file name.
            MachineString = machineString;
            if (Communicator != null)
            {
                ResetProductionData();
                IsProductionStarted = true;
                // Resets the previous run's data first, then sends the current barcode as the
                // command contents.
                Communicator.SendCommand(ProductionNodeCommand.START_PRODUCTION, Barcode, false);
            }
        }

        public void StopProduction()
        {
            if (Communicator != null)
            {
                IsProductionStarted = false;
                Communicator.SendCommand(ProductionNodeCommand.STOP_PRODUCTION, string.Empty, false);
            }
        }

        /// <summary>
        /// Writing leaves the stream position at the end, so it is rewound to the start before
        /// deserializing.
        /// </summary>
        private object DeserializeByteArray(byte[] array)
        {
            using (MemoryStream memStream = new MemoryStream())
            {
                BinaryFormatter bin = new BinaryFormatter();
                // Every type named in the stream goes through ProductionTypeBinder, so a payload
                // containing any other type fails before an object is built.
                bin.Binder = new ProductionTypeBinder();
                memStream.Write(array, 0, array.Length);
                memStream.Seek(0, SeekOrigin.Begin);

                return bin.Deserialize(memStream);
            }
        }

        private sealed class ProductionTypeBinder : SerializationBinder
        {
            /// <summary>
            /// Builds an assembly-qualified name; an unresolvable or disallowed type throws
            /// SerializationException, which ends the whole message in ProcessMesage's catch.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(string.Format("{0}, {1}", typeName, assemblyName));
                if (type == null || !IsAllowed(type))
                    throw new SerializationException("Unexpected type in message: " + typeName);
                return type;
            }

            /// <summary>
            /// Checks recursively. An array is judged by its element type. A generic type must be
            /// List&lt;&gt; or come from a shared assembly, and each type argument must pass too:
            /// List&lt;List&lt;TestPixel&gt;&gt; passes through List&lt;&gt;, List&lt;&gt; and then
            /// TestPixel's assembly, while Dictionary&lt;string, int&gt; fails on its definition.
            /// Leaf types pass if they are primitive, an enum, string, decimal, DateTime or from
            /// the assemblies of TestResultInfo and TestPixel.
            /// </summary>
            private static bool IsAllowed(Type type)
            {
                if (type.IsArray)
                    return IsAllowed(type.GetElementType());
                bool isSharedType = type.Assembly == typeof(TestResultInfo).Assembly || type.Assembly == typeof(TestPixel).Assembly;
                if (type.IsGenericType)
                    return (type.GetGenericTypeDefinition() == typeof(List<>) || isSharedType)
                        && type.GetGenericArguments().All(IsAllowed);
                return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
                    || type == typeof(DateTime) || isSharedType;
            }
        }

        /// <summary>
        /// Stops the engine and drops it; afterwards StartProduction and StopProduction do nothing
        /// until a new Communicator is assigned.
        /// </summary>
        private void SocketConnectionLost(object sender, EventArgs e)
        {
            Communicator.Stop();
            Communicator = null;
        }

        private void MessageReceived(object sender, SocketMessageArg e)
        {
            // The lock keeps messages from different callbacks from interleaving their updates to
            // TestResultList and the properties.
            lock (this)
                ProcessMesage(e.Message);
        }

        /// <summary>
        /// Any exception from parsing, validation, an unknown type name, Base64 decoding, the
        /// binder, a cast or file writing stops handling of this message and is only logged.
        /// </summary>
        private void ProcessMesage(string s)
        {
            try
            {
                JObject jObject = JObject.Parse(s);
                Communicator.ValidateJSONMessage(jObject);

                string typeString = (string)jObject["type"];
                ProductionNodeCommand type = (ProductionNodeCommand)Enum.Parse(typeof(ProductionNodeCommand), typeString);

                string dataString = string.Empty;
                // Contents are read only when they are a JSON string; any other token leaves
                // dataString empty.
                if (jObject["contents"] != null && jObject["contents"].Type == JTokenType.String)
                    dataString = (string)jObject["contents"];
                switch (type)
                {
                    case ProductionNodeCommand.BRIDGE_ATTACHED:
                        {
                            // The payload is decoded only when someone subscribes, so a bad
                            // payload goes unnoticed without a subscriber.
                            if (BridgeAttached != null)
                            {
                                byte[] array = Convert.FromBase64String(dataString);
                                string bridgeInfo = (string)DeserializeByteArray(array);

                                BridgeAttached(this, new BridgeInfoEventArgs { BridgeInfo = bridgeInfo });
                            }
                            break;
                        }
                    case ProductionNodeCommand.BRIDGE_REMOVED:
                        {
                            // Removal is ignored while a run is in progress or when the bridge is
                            // already marked disconnected. With a subscriber, the connected flag
                            // and cell status are left to the handler; without one, the node marks
                            // itself disconnected.
                            if (IsBridgeConnected && !IsProductionStarted)
                            {
                                if (BridgeRemoved != null)
                                {
                                    byte[] array = Convert.FromBase64String(dataString);
                                    string bridgeInfo = (string)DeserializeByteArray(array);

                                    BridgeRemoved(this, new BridgeInfoEventArgs { BridgeInfo = bridgeInfo });
                                }
                                else
                                {
                                    IsBridgeConnected = false;
                                    UpdateBridgeStatus("Disconnected");
                                }
                            }
                            break;
                        }
                    case ProductionNodeCommand.CLIENT_STATE:
                        {
                            // Unlike the other payloads, this one is Base64 of UTF-8 text naming a
                            // STATE member rather than a BinaryFormatter stream.
                            byte[] bytes = System.Convert.FromBase64String(dataString);
                            string state = System.Text.Encoding.UTF8.GetString(bytes);
                            STATE bridgeState = (STATE)Enum.Parse(typeof(STATE), state);
                            OnBridgeStateChanged(bridgeState);
                            break;
                        }
                    case ProductionNodeCommand.TEST_STATES:
                        {
                            // The acknowledgment is sent before decoding, so the client gets
                            // "SUCCESS" even when the payload then fails.
                            Communicator.SendCommand(ProductionNodeCommand.TEST_STATES, "SUCCESS", false);
                            byte[] progress = Convert.FromBase64String(dataString);
                            List<string> pars = (List<string>)DeserializeByteArray(progress);

                            SetResultList(pars);
                            break;
                        }
                    case ProductionNodeCommand.TEST_COMPLETE:
                        {
                            Communicator.SendCommand(ProductionNodeCommand.TEST_COMPLETE, "SUCCESS", false);

                            byte[] resultInfo = Convert.FromBase64String(dataString); ;
                            TestResultInfo info = (TestResultInfo)DeserializeByteArray(resultInfo);

                            // The log is saved before TestCompleted is raised; if writing the file
                            // throws, the event is skipped and IsProductionStarted stays true.
                            SaveProductionLog(info);

                            if (TestCompleted != null)
                                TestCompleted(this, new TestCompleteEventArg { Info = info });

                            // Results containing "STRESS" in any case keep the node in production,
                            // for example "Stress Passed" becomes "STRESS PASSED" and matches.
                            // While the flag stays true, BRIDGE_REMOVED is ignored.
                            if (!(info.Result.ToUpper().Contains("STRESS")))
                                IsProductionStarted = false;

                            break;
                        }
                    case ProductionNodeCommand.TEST_CLEAR:
                        {
                            Communicator.SendCommand(ProductionNodeCommand.TEST_CLEAR, "SUCCESS", false);
                            TestSummary = string.Empty;
                            // Starts at 1 so the label cell is kept; the text depends on whether
                            // the bridge is currently marked connected.
                            for (int i = 1; i < TestResultList.Count; i++)
                            {
                                if (IsBridgeConnected)
                                    TestResultList[i].Value = "N/A";
                                else
                                    TestResultList[i].Value = "Disconnected";
                            }
                            break;
                        }
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.AddError("Corrupted message from client: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Ready acts only on the change from disconnected to connected, so repeated Ready states
        /// do not resend the power command. USBOk and BridgeOK go through UpdateBridgeStatus and so
        /// never overwrite finished results.
        /// </summary>
        private void OnBridgeStateChanged(STATE state)
        {
            switch (state)
            {
                case STATE.Ready:
                    {
                        if (!IsBridgeConnected)
                        {
                            IsBridgeConnected = true;
                            if (!string.IsNullOrEmpty(Barcode))
                                UpdateBridgeStatus("Ready");
                            else
                                UpdateBridgeStatus("N/A");
                            // Sent after the connected flag and status are set, asking the client
                            // to turn the chip power off.
                            Communicator.SendCommand(ProductionNodeCommand.POWER_ONOFF_CHIP, "off", false);
                        }
                        break;
                    }
                case STATE.USBOk:
                    {
                        UpdateBridgeStatus("Checking Bridge");
                        break;
                    }
                case STATE.BridgeOK:
                    {
                        UpdateBridgeStatus("Checking chip");
                        break;
                    }
                case STATE.Init:
                    {
                        break;
                    }
                default:
                    break;
            }
        }

        private void SaveProductionLog(TestResultInfo info)
        {
            // For BridgeID 2 and serial "S9" this gives "#2: S9".
            Serial = string.Format("#{0}: {1}", BridgeID, info.Serial);
            // The info matrices fill the Avg properties; the raw and offset matrices are left as
            // ResetProductionData set them.
            DriveAvgMatrix = info.DriveMatrix;
            SenseAvgMatrix = info.SenseMatrix;
            PixelAvgMatrix = info.PixelMatrix;
            TestSummary = info.TestSummary;
            TestDetailsList = info.TestDetailsList;

            if (!_isGoldenPanelCollection)
            {                   // normal production mode
                string nextFileName = string.Empty;

                if (!_logFileNameHasTestResult)
                {                   // remove test result from file name
                    // With MachineString "M1", BridgeID 2, Serial "S9", FabName "F" and
                    // TotalProduced 7 this gives "Machine[M1]-Bridge[2]-[S9](FabName F)-0007.csv";
                    // the 0000 format pads to four digits, and larger counts print in full.
                    nextFileName = string.Format("Machine[{0}]-Bridge[{1}]-[{2}](FabName {3})-{4:0000}.csv",
                                                    MachineString,
                                                    BridgeID,
                                                    info.Serial,
                                                    info.FabName,
                                                    info.TotalProduced);
                }
                else
                {
                    nextFileName = string.Format("{0}-Machine[{1}]-Bridge[{2}]-[{3}](FabName {4})-{5:0000}.csv",
                                                    info.TestSummary,
                                                    MachineString,
                                                    BridgeID,
                                                    info.Serial,
                                                    info.FabName,
                                                    info.TotalProduced);
                }
                string filepath = Path.Combine(_productionLogFolder, nextFileName);
                // append is false, so a file with the same name is overwritten.
                using (StreamWriter writer = new StreamWriter(filepath, false))
                {
                    writer.WriteLine(info.DetailedLog);
                    writer.Close();
                }
            }
            else
            {                           // golden panel collection mode
                // These names have no zero padding, for example
                // "Machine[M1]-Bridge[2]-Sense-7.csv", and each of the three files is written only
                // when its log text is non-empty.
                string nextFileName = string.Format("Machine[{0}]-Bridge[{1}]-Sense-{2}.csv",
                                                 MachineString,
                                                 BridgeID,
                                                 info.TotalProduced);
                string filepath = Path.Combine(_productionLogFolder, nextFileName);
                if (!String.IsNullOrEmpty(info.GoldenSenseLog))
                {
                    using (StreamWriter writer = new StreamWriter(filepath, false))
                    {
                        writer.WriteLine(info.GoldenSenseLog);
                    }
                }

                nextFileName = string.Format("Machine[{0}]-Bridge[{1}]-Drive-{2}.csv",
                                                 MachineString,
                                                 BridgeID,
                                                 info.TotalProduced);
                filepath = Path.Combine(_productionLogFolder, nextFileName);
                if (!String.IsNullOrEmpty(info.GoldenDriveLog))
                {
                    using (StreamWriter writer = new StreamWriter(filepath, false))
                    {
                        writer.WriteLine(info.GoldenDriveLog);
                    }
                }

                nextFileName = string.Format("Machine[{0}]-Bridge[{1}]-Pixel-{2}.csv",
                                                 MachineString,
                                                 BridgeID,
                                                 info.TotalProduced);
                filepath = Path.Combine(_productionLogFolder, nextFileName);
                if (!String.IsNullOrEmpty(info.GoldenPixelLog))
                {
                    using (StreamWriter writer = new StreamWriter(filepath, false))
                    {
                        writer.WriteLine(info.GoldenPixelLog);
                    }
                }
            }
        }
    }
}
