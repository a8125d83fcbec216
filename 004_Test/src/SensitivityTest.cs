/*
 * Runs a touch-panel sensitivity test and a gain scan. Each run collects raw frames into a ring of
 * sample matrices and keeps, per pixel, the highest rounded sample average in AvgMatrix. Check and
 * GainScan start a background worker (RunSensitivityTest or RunGainScan) and block on wait
 * handles. The worker subscribes TouchDevice_FrameProcessed, which writes frames into _sampleList
 * under a lock, while CheckGoodPixels or GetPeakPixels average those samples and colour the
 * pixels. Reset must come first, because it sizes the pattern matrix, the sample ring and
 * AvgMatrix from the device configuration, or from the project configuration when no device is
 * ready.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Shared;
using TouchController;

namespace Test
{
    public class SensitivityTest : TestBase
    {
        /// <summary>
        /// Highlight codes written to TestPixel.Hightlight. RED marks a test pixel not yet passing,
        /// GREEN a passing or touched pixel, PURPLE a test pixel above HighThreshold. ORANGE and
        /// GREY mark test and non-test pixels in the pattern view, and GREY also marks non-test
        /// pixels in the average view.
        /// </summary>
        const int GREEN = 0;
        const int RED = 1;
        const int ORANGE = 2;
        const int GREY = 4;
        const int PURPLE = 5;

        /// <summary>
        /// Display cells indexed [tx][rx]. Value holds the highest rounded sample average seen
        /// since the matrix was built, or the gain-table value it was seeded with in gain
        /// calibration mode.
        /// </summary>
        List<List<TestPixel>> _avgMatrix;
        /// <summary>
        /// Ring of SampleCount frame matrices indexed [slot][tx][rx]. It is also the lock object
        /// shared by the frame handler and the averaging loops.
        /// </summary>
        List<List<List<int>>> _sampleList;
        /// <summary>
        /// True while the view shows the pattern editor; SensitivityViewEvent_Handler ignores
        /// clicks when false.
        /// </summary>
        bool _bShowPattern;

        /// <summary>
        /// Set by VerifyPatternMatrix to the number of pattern weights above zero. _goodPixel and
        /// _overSensedPixels are recounted from zero on every CheckGoodPixels pass.
        /// </summary>
        int _numOfTestPixels;
        int _goodPixel;
        int _overSensedPixels;
        /// <summary>
        /// Set by the frame handler and cleared after each averaging pass, so an unchanged ring is
        /// not evaluated twice.
        /// </summary>
        bool _hasNewData;

        List<string> _operatingModeList;
        /// <summary>
        /// Index into OperatingModeList, into the gain table lookup and into the calibration table
        /// list.
        /// </summary>
        int _currentOperatingMode;

        /// <summary>
        /// The gain table is filled for devices with a config list and the signal peak table for
        /// imager chips; CreateAverageMatrix reads the gain table first.
        /// </summary>
        TouchController.ConfigEntry _mtpSignalPeakTable;
        PixelLookUpTableP11 _tfSignalPeakTable;

        /// <summary>
        /// True only around the Reset call inside GainScan, so CreateAverageMatrix leaves values
        /// unseeded for a fresh scan.
        /// </summary>
        bool _bClearAvgMatrix = false;


        /// <summary>
        /// Next ring slot the frame handler writes; wraps modulo SampleCount.
        /// </summary>
        int _currentIndex;
        Thread _worker;
        TouchController.SensitivityTestConfig _sensitivityTestConfig;
        public event EventHandler<SensitivityTestEventArg> SensitivityTestEvent;

        /// <summary>
        /// _completeEvent is set when RunSensitivityTest finishes. _stopEvent is set by StopTest,
        /// or by RunGainScan when it ends in failure.
        /// </summary>
        protected AutoResetEvent _completeEvent;
        protected AutoResetEvent _stopEvent;
        protected WaitHandle[] _waitHandles;

        /// <summary>
        /// The events are created and TouchDevice is assigned before Reset, because Reset resets
        /// both events and reads the device configuration.
        /// </summary>
        public SensitivityTest(Device device, bool isGainCalibration = false)
        {
            NoiseTest = new NoiseTest(device);
            OverrideManualMode = false;
            CopyProduction(device.ProductionConfig);
            IsGainCalibrationMode = isGainCalibration;
            
            _completeEvent = new AutoResetEvent(false);
            _stopEvent = new AutoResetEvent(false);


            TouchDevice = device;
            Reset();
            
        }

        /// <summary>
        /// When true, Criteria returns the local config instead of the production one, AvgMatrix is
        /// seeded from the gain table, and edits to pixel values mark the test dirty.
        /// </summary>
        public bool IsGainCalibrationMode { get; set; }
        public short Gain { get; set; }
        /// <summary>
        /// Also raises CurrentOperatingMode so bindings re-read the selected index after the list
        /// is replaced.
        /// </summary>
        public List<string> OperatingModeList
        {
            get { return _operatingModeList; }
            set
            {
                if (_operatingModeList != value)
                {
                    _operatingModeList = value;
                    OnPropertyChanged("OperatingModeList");
                    OnPropertyChanged("CurrentOperatingMode");
                }
            }
        }

        /// <summary>
        /// A negative value such as -1 is clamped to 0. On a change, the peak table for the new
        /// mode is reloaded and AvgMatrix is rebuilt, so seeded values follow the mode.
        /// </summary>
        public int CurrentOperatingMode
        {
            get { return _currentOperatingMode; }
            set
            {
                if (value < 0)
                {
                    value = 0;
                }

                if (_currentOperatingMode != value)                    
                {
                    ChipID chipID = ChipID.Unknown;
                    TouchController.IConfiguration config = null;
                    if (TouchDevice.IsDeviceReady)
                    {
                        chipID = TouchDevice.ChipID;
                        config = TouchDevice.Configuration;
                    }
                    else if (TouchDevice.AlravikProject != null)
                    {
                        chipID = TouchDevice.AlravikProject.ChipID;
                        config = TouchDevice.AlravikProject.Configuration;
                    }
                    // Stored before the table lookups below, because they read
                    // CurrentOperatingMode.
                    _currentOperatingMode = value;

                    if (TouchDevice.IsNORVAVANProtocol)
                    {
                        // A failed lookup is swallowed and the previous gain table stays in place.
                        try
                        {
                            _mtpSignalPeakTable = TouchController.ConfigParser.GetGainTable(config, CurrentOperatingMode);
                        }
                        catch
                        {
                        }
                    }
                    else if (Support.IsImagerID(chipID))
                    {
                        // The mode index picks one calibration table; Reset builds label i from
                        // table i, so labels and tables line up.
                        CalibrationTableMax11925P11 tableP11 = config.CalibrationTableList[CurrentOperatingMode] as CalibrationTableMax11925P11;
                        _tfSignalPeakTable = tableP11.SignalPeakTable;
                    }
                    CreateAverageMatrix();


                    OnPropertyChanged("CurrentOperatingMode");
                }
            }
        }

        /// <summary>
        /// Returns null when not in calibration mode and no production config is loaded. Reset and
        /// ShowInitialAvgMatrix allow for null; the test paths dereference it directly.
        /// </summary>
        public TouchController.SensitivityTestConfig Criteria
        {
            get
            {
                if (IsGainCalibrationMode)
                {
                    return _sensitivityTestConfig;
                }
                else if (ProductionConfig != null)
                {
                    return ProductionConfig.SensitivityTestConfig;
                }
                return null;
            }
        }

        /// <summary>
        /// Polled every 100 ms by RunSensitivityTest in manual mode and cleared by Reset.
        /// </summary>
        public bool StartButtonPressed { get; set; }
        /// <summary>
        /// When true, RunSensitivityTest starts sampling without waiting for the start button even
        /// if Criteria.ManualMode is set.
        /// </summary>
        public bool OverrideManualMode { get; set; }

        public List<List<TestPixel>> AvgMatrix
        {
            get { return _avgMatrix; }
            set
            {
                if (_avgMatrix != value)
                {
                    _avgMatrix = value;
                    OnPropertyChanged("AvgMatrix");
                }
            }
        }

        /// <summary>
        /// Builds a new tx-by-rx TestPixel matrix and assigns it through the AvgMatrix setter, so
        /// listeners get a change notification. Sizes come from the device configuration, or from
        /// the project configuration when no device is ready.
        /// </summary>
        private void CreateAverageMatrix()
        {
            var chipID = TouchDevice.ChipID;
            int txSize = TouchDevice.Configuration.TouchConfig.TxCount;
            int rxSize = TouchDevice.Configuration.TouchConfig.RxCount;
            if (!TouchDevice.IsDeviceReady && TouchDevice.AlravikProject != null)
            {
                txSize = TouchDevice.AlravikProject.Configuration.TouchConfig.TxCount;
                rxSize = TouchDevice.AlravikProject.Configuration.TouchConfig.RxCount;
                chipID = TouchDevice.AlravikProject.ChipID;
            }

            List<List<TestPixel>> matrix = new List<List<TestPixel>>();
            for (int r = 0; r < txSize; r++)
            {
                List<TestPixel> rowData = new List<TestPixel>();
                for (int c = 0; c < rxSize; c++)
                {
                    TestPixel pixel = new TestPixel();
                    // Rotation only swaps the displayed Row and Col; the list position stays
                    // [tx][rx]. For example, tx 2 and rx 5 shows as Row 5, Col 2.
                    if (TouchDevice.IsRotateFrame)
                    {
                        pixel.Row = c;
                        pixel.Col = r;
                    }
                    else                    
                    {
                        pixel.Row = r;
                        pixel.Col = c;
                    }
                    // Tx/Rx channel labels are filled only when a device is connected and reports
                    // both sequences.
                    if (TouchDevice.IsDeviceReady && TouchDevice.TxSeq != null && TouchDevice.RxSeq != null)
                    {
                        pixel.Tx = TouchDevice.TxSeq[r];
                        pixel.Rx = TouchDevice.RxSeq[c];
                    }
                    // Gain tables are flattened row by row, so a cell is found at c + rxSize * r;
                    // with rxSize 20, r 2 and c 3 that is entry 43. A non-numeric entry leaves
                    // Value at its default.
                    if (!_bClearAvgMatrix && IsGainCalibrationMode)
                    {
                        if(_mtpSignalPeakTable != null)
                        {
                            int tempValue = 0;
                            if (int.TryParse(_mtpSignalPeakTable.Items[c + rxSize * r].Value, out tempValue) == true)
                            {
                                pixel.Value = tempValue;
                            }
                        }
                        else if (_tfSignalPeakTable != null)
                        {
                            pixel.Value = _tfSignalPeakTable.Table[c + rxSize * r].Number;
                        }
                        else
                        {
                            pixel.Value = 0;
                        }

                    }


                    // Every cell is subscribed so that value edits in calibration mode can set
                    // IsDirty.
                    pixel.PropertyChanged += new PropertyChangedEventHandler(AvgMatrix_PropertyChanged);

                    rowData.Add(pixel);
                }

                matrix.Add(rowData);
            }

            AvgMatrix = matrix;
        }

        private void AvgMatrix_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Highlight and Info changes during a run do not count as edits; only Value changes in
            // calibration mode do.
            if (IsGainCalibrationMode && e.PropertyName == "Value")
            {
                IsDirty = true;
            }
        }

        /// <summary>
        /// Steps run in order: size the pattern matrix, rebuild the mode list and peak tables,
        /// refill the sample ring, rebuild and repaint AvgMatrix, then clear events, results and
        /// counters. Any exception is logged and not rethrown, so later steps are skipped.
        /// </summary>
        public override void Reset()
        {
            try
            {
                base.Reset();
                NoiseTest.Reset();

                int txSize = TouchDevice.Configuration.TouchConfig.TxCount;
                int rxSize = TouchDevice.Configuration.TouchConfig.RxCount;

                if (TouchDevice.IsDeviceReady == false && TouchDevice.AlravikProject != null)
                {
                    txSize = TouchDevice.AlravikProject.Configuration.TouchConfig.TxCount;
                    rxSize = TouchDevice.AlravikProject.Configuration.TouchConfig.RxCount;
                }


                // Created once and kept, so pattern edits survive later resets.
                if (_sensitivityTestConfig == null)
                {
                    _sensitivityTestConfig = new SensitivityTestConfig();
                }

                // Rebuilt only when its shape differs from the panel; the new matrix is all 1.0,
                // which makes every pixel a test pixel.
                if (_sensitivityTestConfig.PatternMatrix.Count != txSize || _sensitivityTestConfig.PatternMatrix[0].Count != rxSize)
                {
                    _sensitivityTestConfig.PatternMatrix = new List<List<double>>();
                    for (int r = 0; r < txSize; r++)
                    {
                        List<double> rowData = new List<double>();
                        for (int c = 0; c < rxSize; c++)
                        {
                            rowData.Add(1.0);
                        }
                        _sensitivityTestConfig.PatternMatrix.Add(rowData);
                    }
                    OnPropertyChanged("Criteria");
                }

                List<string> operatingModeList = new List<string>();
                var chipID = TouchDevice.ChipID;
                var config = TouchDevice.Configuration;
                if (TouchDevice.IsDeviceReady == false && TouchDevice.AlravikProject != null)
                {
                    chipID = TouchDevice.AlravikProject.ChipID;
                    config = TouchDevice.AlravikProject.Configuration;
                }

                // Each operating mode item holds a raw frequency, and dividing it by 10 gives the
                // label; for example, 1255 becomes "[125.5kHz]". Any exception here clears the
                // gain table and keeps the labels added so far.
                if (config.ConfigList != null)
                {
                    try
                    {
                        ConfigSubPacket configSub = ConfigParser.GetConfigSubpacket(config.ConfigList, (uint)57600);
                        ConfigEntry entry = ConfigParser.GetConfigEntry(configSub, (uint)256);
                        // Uses the mode index from before the list is rebuilt, so the current
                        // selection keeps its table.
                        _mtpSignalPeakTable = ConfigParser.GetGainTable(config,CurrentOperatingMode);
                        for (int i = 0; i < entry.Items.Count; i++)
                        {
                            ConfigEntry item = ConfigParser.GetConfigEntry(entry.Items[i], (uint)0x30108); //default scan freq
                            if (item != null)
                            {
                                double val = 0.0;
                                if (double.TryParse(item.Value, out val))
                                {
                                    val = val / 10;
                                    operatingModeList.Add(string.Format("[{0}kHz]", val));
                                }
                            }
                        }
                    }
                    catch
                    {
                        _mtpSignalPeakTable = null;
                    }
                }
                else if (Support.IsImagerID(chipID))
                { 
                    // Imager chips have one calibration table per mode, and each label comes from
                    // that table's DefaultScanDiv10.
                    if (config.CalibrationTableList.Count > 0)
                    {
                        CalibrationTableMax11925P11 tableP11 = config.CalibrationTableList[CurrentOperatingMode] as CalibrationTableMax11925P11;
                        _tfSignalPeakTable = tableP11.SignalPeakTable;

                        for (int i = 0; i < config.CalibrationTableList.Count; i++)
                        {
                            CalibrationTableMax11925P11 tableP11Temp = config.CalibrationTableList[i] as CalibrationTableMax11925P11;
                            operatingModeList.Add(string.Format("[{0}kHz]", tableP11Temp.Frequency.DefaultScanDiv10));
                        }
                    }
                }
                else
                {
                    _mtpSignalPeakTable = null;
                    _tfSignalPeakTable = null;
                }
                    
                OperatingModeList = operatingModeList;

                // An existing ring is cleared rather than replaced, keeping the same object the
                // frame handler locks on.
                if (_sampleList == null)
                {
                    _sampleList = new List<List<List<int>>>();
                }
                else
                {
                    _sampleList.Clear();
                }

                lock (_sampleList)
                {
                    _sampleList.Clear();

                    // The ring length must equal Criteria.SampleCount, or CheckGoodPixels returns
                    // without evaluating. Ten slots are used only when Criteria is null.
                    int sampleCount = Criteria == null ? 10 : Criteria.SampleCount;
                    for (int n = 0; n < sampleCount; n++)
                    {
                        List<List<int>> matrix = new List<List<int>>();
                        for (int r = 0; r < txSize; r++)
                        {
                            List<int> rowData = new List<int>();
                            for (int c = 0; c < rxSize; c++)
                            {
                                rowData.Add(0);
                            }
                            matrix.Add(rowData);
                        }
                        _sampleList.Add(matrix);
                    }
                }

                // CreateAverageMatrix builds the cells and ShowInitialAvgMatrix then paints their
                // start values and colours.
                CreateAverageMatrix();
                ShowInitialAvgMatrix();

                // Clears any signal left from a previous run, so the next WaitAny does not return
                // at once.
                _completeEvent.Reset();
                _stopEvent.Reset();

                TouchDevice.SystemReadyEvent.Reset();
                TouchDevice.UsbUnexpectedDisconnectedEvent.Reset();

                State = TestState.NotPerformed;
                TestResult = "Test not performed";
                this.BinCode.Clear();
                NeedResetChipForTest = true;

                _numOfTestPixels = 0;
                _goodPixel = 0;
                _overSensedPixels = 0;
                _bShowPattern = false;
                _hasNewData = false;
                StartButtonPressed = false;
            }
            catch (Exception ex)
            {
                Logger.AddError("Reset fail: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Fails at once when no device is ready. Otherwise it runs RunSensitivityTest and waits up
        /// to Criteria.TimeoutPeriod for stop, completion, chip reset or USB loss, then ends the
        /// worker. On completion (index 1), the State and TestResult set by the worker stand.
        /// </summary>
        public override void Check()
        {
            if (TouchDevice.IsDeviceReady == false)
            {
                State = TestState.Failed;
                TestResult = "Failed. Device is not connected.";
                return;
            }

            // The handle array is reused, and rebuilt when it lacks the shape this method reads;
            // Check and GainScan read the indices differently.
            if (_waitHandles == null || _waitHandles.Length != 4)
            {
                _waitHandles = new WaitHandle[4];
                _waitHandles[0] = _stopEvent;
                _waitHandles[1] = _completeEvent;
                _waitHandles[2] = TouchDevice.SystemReadyEvent;
                _waitHandles[3] = TouchDevice.UsbUnexpectedDisconnectedEvent;
            }
            // Cleared after the array is built, so only resets or disconnects during this run
            // count.
            TouchDevice.SystemReadyEvent.Reset();
            TouchDevice.UsbUnexpectedDisconnectedEvent.Reset();


            _worker = new Thread(RunSensitivityTest);
            _worker.IsBackground = true;
            _worker.Start();

            // WaitAny reports the lowest signalled index, so a stop outranks completion when both
            // are set.
            int eventIndex = WaitHandle.WaitAny(_waitHandles, Criteria.TimeoutPeriod);
            if (_worker.IsAlive)
            {
                _worker.Abort();
                _worker.Join(500);
            }
            
            // Uses the counts from the last CheckGoodPixels pass. With 40 test pixels and 37 good,
            // the result is "3 bad pixels"; when no count exceeds zero, the timeout is reported.
            if (eventIndex == WaitHandle.WaitTimeout)
            {
                State = TestState.Failed;
                BinCode.Add(ProductionConfig.BinSensitivityFail);
                int nBadTestPixel = _numOfTestPixels - _goodPixel;
                if (nBadTestPixel <= 0)
                {
                    TestResult = string.Format("Failed. Failed on timeout ({0}ms).", Criteria.TimeoutPeriod);
                }
                else
                {
                    TestResult = string.Format("Failed: {0} bad pixels detected.", nBadTestPixel);
                }

            }
            else if (eventIndex == 0)
            {
                State = TestState.Aborted;
                TestResult = "Aborted. Test was force stopped.";
            }
            else if (eventIndex == 3)
            {
                State = TestState.Failed;
                TestResult = "Failed. USB lost connection.";
            }
            else if (eventIndex == 2)
            {
                State = TestState.Failed;
                TestResult = "Failed. Chip reset unexpectedly.";
            }
        }

        /// <summary>
        /// Clears AvgMatrix through Reset, then runs RunGainScan, which loops until stopped. Only a
        /// stop or USB loss ends the wait, and there is no timeout. A stop while still InProgress
        /// is a pass; a worker failure also sets stop and reports "Aborted."
        /// </summary>
        public void GainScan()
        {
            if (_waitHandles == null || _waitHandles.Length != 2)
            {
                _waitHandles = new WaitHandle[2];
                _waitHandles[0] = _stopEvent;
                _waitHandles[1] = TouchDevice.UsbUnexpectedDisconnectedEvent;
            }
            TouchDevice.SystemReadyEvent.Reset();
            TouchDevice.UsbUnexpectedDisconnectedEvent.Reset();

            // Set only for this Reset, so later rebuilds such as a mode change seed from the gain
            // table again.
            _bClearAvgMatrix = true;
            Reset();
            _bClearAvgMatrix = false;
            
            _worker = new Thread(RunGainScan);
            _worker.IsBackground = true;
            _worker.Start();

            int eventIndex = WaitHandle.WaitAny(_waitHandles);
            if (_worker.IsAlive)
            {
                _worker.Abort();
                _worker.Join(500);
            }

            if (eventIndex == 0)
            {
                if (State == TestState.InProgress)
                {
                    State = TestState.Passed;
                    TestResult = string.Format("completed.");
                }
                else
                {
                    State = TestState.Failed;
                    TestResult = "Aborted.";
                }
            }
            else if (eventIndex == 1)
            {
                State = TestState.Failed;
                TestResult = "Failed. USB lost connection.";
            }
            
        }

        /// <summary>
        /// Also stops the noise test. Setting _stopEvent ends the wait in Check or GainScan with
        /// index 0.
        /// </summary>
        public void StopTest()
        {
            NoiseTest.StopTest();
            _stopEvent.Set();
        }

        /// <summary>
        /// Row -1 with Col -1 toggles the whole matrix; Row -1 alone toggles a column and Col -1
        /// alone toggles a row; otherwise one cell toggles. Any positive weight becomes 0 and
        /// anything else becomes 1, so 0.5 goes to 0 and then to 1.
        /// </summary>
        public void SensitivityViewEvent_Handler(object sender, SensitivityViewEventArg e)
        {
            if (_bShowPattern == false)
            {
                return;
            }
            if (e.Pixel.Row == -1 && e.Pixel.Col == -1)
            {
                for (int r = 0; r < Criteria.PatternMatrix.Count; r++)
                {
                    for (int c = 0; c < Criteria.PatternMatrix[0].Count; c++)
                    {
                        Criteria.PatternMatrix[r][c] = Criteria.PatternMatrix[r][c] > 0 ? 0 : 1;
                    }
                }
            }
            else if (e.Pixel.Row == -1)
            {
                for (int r = 0; r < Criteria.PatternMatrix.Count; r++)
                {
                    Criteria.PatternMatrix[r][e.Pixel.Col] = Criteria.PatternMatrix[r][e.Pixel.Col] > 0 ? 0 : 1;
                }
            }
            else if (e.Pixel.Col == -1)
            {
                for (int c = 0; c < Criteria.PatternMatrix[0].Count; c++)
                {
                    Criteria.PatternMatrix[e.Pixel.Row][c] = Criteria.PatternMatrix[e.Pixel.Row][c] > 0 ? 0 : 1;
                }
            }
            else
            {
                Criteria.PatternMatrix[e.Pixel.Row][e.Pixel.Col] = Criteria.PatternMatrix[e.Pixel.Row][e.Pixel.Col] > 0 ? 0 : 1;
            }

            // The text form is regenerated after every toggle to stay in step with the matrix.
            Criteria.PatternMatrixText = XMatrix.GetText<double>(Criteria.PatternMatrix, "{0,5}", ',', true);
            UpdatePatternView();
        }

        public void ShowPattern()
        {
            _bShowPattern = true;
            UpdatePatternView();
        }

        /// <summary>
        /// Sets every weight to 0, so no pixel is tested; VerifyPatternMatrix rejects this until
        /// some pixels are selected again.
        /// </summary>
        public void ResetPattern()
        {
            for (int r = 0; r < Criteria.PatternMatrix.Count; r++)
            {
                for (int c = 0; c < Criteria.PatternMatrix[0].Count; c++)
                {
                    Criteria.PatternMatrix[r][c] = 0;
                }
            }

            Criteria.PatternMatrixText = XMatrix.GetText<double>(Criteria.PatternMatrix, "{0,5}", ',', true);
            UpdatePatternView();
        }

        /// <summary>
        /// Repaints the average view and stops the handler from accepting pattern clicks.
        /// </summary>
        public void ShowSentivityTestMatrix()
        {
            ShowInitialAvgMatrix();
            _bShowPattern = false;
        }

        /// <summary>
        /// A failed reset throws, so RunSensitivityTest records a failure. Frequency hopping is
        /// turned off only below protocol version 10. Raw mode matters because the frame handler
        /// accepts only Raw frames.
        /// </summary>
        private void InitChipState()
        {
            if (TouchDevice.ResetDevice() == false)
            {
                throw new Exception("failed to reset device");
            }
            TouchDevice.EnterForceActiveMode();
            if ((int)TouchDevice.ProtocolVersion < 10)
            {
                TouchDevice.EnableFrequencyHopping(false);
            }

            if (TouchDevice.DataMode != DataMode.Raw)
            {
                TouchDevice.DataMode = DataMode.Raw;
            }
        }

        /// <summary>
        /// Compares the pattern with the connected device's panel size, not the project's, and
        /// counts weights above zero into _numOfTestPixels; a count of zero throws.
        /// </summary>
        private void VerifyPatternMatrix()
        {
            if (TouchDevice.IsDeviceReady == false)
            {
                throw new Exception("Device is not ready");
            }

            if (Criteria.PatternMatrix.Count == 0 ||
                TouchDevice.Configuration.TouchConfig.TxCount != Criteria.PatternMatrix.Count ||
                TouchDevice.Configuration.TouchConfig.RxCount != Criteria.PatternMatrix[0].Count)
            {
                string message = String.Format("Panel size in configuration file and device does not match.");
                throw new Exception(message);
            }

            _numOfTestPixels = 0;
            for (int r = 0; r < Criteria.PatternMatrix.Count; r++)
            {
                for (int c = 0; c < Criteria.PatternMatrix[0].Count; c++)
                {
                    if (Criteria.PatternMatrix[r][c] > 0.0)
                    {
                        _numOfTestPixels++;
                    }
                }
            }

            if (_numOfTestPixels == 0)
            {
                throw new Exception("No test pixel is set in pattern matrix");
            }
        }

        /// <summary>
        /// Republishes the current AvgMatrix to view listeners without recomputing it.
        /// </summary>
        public void UpdateView()
        {
            if (SensitivityTestEvent != null)
            {
                SensitivityTestEvent(this, new SensitivityTestEventArg() { Matrix = AvgMatrix });
            }
        }

        /// <summary>
        /// Runs on the worker thread. It passes when every test pixel is good, and fails when every
        /// test pixel still not good is over-sensed. Every exit signals _completeEvent.
        /// </summary>
        private void RunSensitivityTest()
        {
            State = TestState.InProgress;

            try
            {
                VerifyPatternMatrix();
                if (!TouchDevice.IsTormeVanBridge)
                {
                    InitChipState();
                }

                // Shows the start state and blocks until StartButtonPressed; Check's timeout keeps
                // running during this wait.
                if (OverrideManualMode == false && Criteria.ManualMode)
                {
                    ShowInitialAvgMatrix();
                    Logger.AddMessage("Wait for click");
                    while (StartButtonPressed == false)
                    {
                        Thread.Sleep(100);
                    }
                }
                _currentIndex = 0;
                // Subscribed only after the manual wait, so frames arriving earlier are not
                // sampled; sampling starts at slot 0.
                TouchDevice.FrameProcessed += new EventHandler<DataFrame>(TouchDevice_FrameProcessed);

                DateTime startTime = DateTime.Now;
                TimeSpan timePass = new TimeSpan();
                // Keeps evaluating until MinTestTime has elapsed, so the test cannot pass earlier.
                while (timePass.TotalMilliseconds < Criteria.MinTestTime)
                {
                    timePass = DateTime.Now - startTime;
                    CheckGoodPixels();
                }

                // With 40 test pixels, 35 good and 5 over-sensed, 5 equals 40 - 35 and the test
                // fails. With 3 over and 2 below LowThreshold, it keeps sampling.
                do
                {
                    if (_goodPixel == _numOfTestPixels)
                    {
                        break;
                    }
                    else if (_overSensedPixels > 0 &&
                        _overSensedPixels == (_numOfTestPixels - _goodPixel))
                    {
                        string message = string.Format("{0} bad pixels detected", _overSensedPixels);
                        throw new Exception(message);
                    }
                    CheckGoodPixels();
                }
                while (true);

                State = TestState.Passed;
                TestResult = string.Format("Passed.");
            }
            catch (ThreadAbortException ex)
            {
                Logger.AddError("{0}", ex.Message);
            }
            catch (Exception ex)
            {
                Logger.AddError("Sensitivity test failed: {0}.", ex.Message);
                State = TestState.Failed;
                this.BinCode.Add(ProductionConfig.BinSensitivityFail);
                TestResult = string.Format("Failed: {0}.", ex.Message);
            }
            finally
            {
                // Removing a newly built delegate works because delegate equality compares the
                // target and method.
                TouchDevice.FrameProcessed -= new EventHandler<DataFrame>(TouchDevice_FrameProcessed);
                _completeEvent.Set();
            }
        }
        /// <summary>
        /// Sets up the device for the selected mode, then updates peaks forever; it ends only
        /// through an abort or an exception. Devices of neither kind are marked Failed before any
        /// sampling.
        /// </summary>
        private void RunGainScan()
        {
            State = TestState.InProgress;
            try
            {
                if (TouchDevice.IsNORVAVANProtocol)
                {
                    string response = "";
                    if(TouchDevice.IsTormeVanBridge)
                    {
                        // The bridge takes the frequency from the mode label; "[125kHz]" yields
                        // 125.
                        var item = OperatingModeList[CurrentOperatingMode];
                        var match = System.Text.RegularExpressions.Regex.Match(item, @"\[(\d+)kHz\]");
                        var valueInKhz = match.Value;
                        var mountions = System.Text.RegularExpressions.Regex.Replace(valueInKhz, "[^0-9.]", "");
                        if(!TouchDevice.SetBridgeOperatingMode(int.Parse(mountions)))
                        {
                            throw new Exception("set Operating Mode failed.");
                        }
                    }
                    else
                    {
                        // The direct path sends the mode index, and each reply containing "error
                        // code" counts as a failure.
                        response = TouchDevice.SendMTPCmdAndWait(string.Format("setAfeOpPt {0}", CurrentOperatingMode), 2000);
                        if (response.Contains("error code"))
                        {
                            throw new Exception("set Operating Mode failed.");
                        }

                        response = TouchDevice.SendMTPCmdAndWait("setIdleTimeout -1", 2000);
                        if (response.Contains("error code"))
                        {
                            throw new Exception("set idle timeout.");
                        }

                        response = TouchDevice.SendMTPCmdAndWait("setAfePowerMode 2", 2000);
                        if (response.Contains("error code"))
                        {
                            throw new Exception("set power mode.");
                        }
                    }
                    response = TouchDevice.SendMTPCmdAndWait("enableFrequencySearch 0", 2000);
                    if (response.Contains("error code"))
                    {
                        throw new Exception("enableFrequencySearch command failed");
                    }

                    response = TouchDevice.SendMTPCmdAndWait("disablePanelNormalization 1", 2000);
                    if (response.Contains("error code"))
                    {
                        throw new Exception("disablePanelNormalization command failed");
                    }


                    response = TouchDevice.SendMTPCmdAndWait("resetBaseline", 2000);
                    if (response.Contains("error code"))
                    {
                        throw new Exception("resetBaseline command failed");
                    }
                }
                else if (Support.IsImagerID(TouchDevice.ChipID))
                {
                    if (!TouchDevice.SetupGainScan(CurrentOperatingMode))
                    {
                        throw new Exception("set Operating Mode failed.");
                    }
                }
                else
                {
                    State = TestState.Failed;
                    TestResult = "Failed. The feature is not supported for the connected device.";
                    return;
                }

                var dc = new DataCollector(TouchDevice, false, 0);
                dc.GetSampleMatrix(50, -1, 300, null);

                _currentIndex = 0;
                TouchDevice.FrameProcessed += new EventHandler<DataFrame>(TouchDevice_FrameProcessed);
                // No exit condition; GainScan's stop or disconnect handling aborts this thread.
                do
                {
                    GetPeakPixels();
                }
                while (true) ;
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                State = TestState.Failed;
                Logger.AddError("Digital gain scan failed: {0}", ex.Message);                
            }
            finally
            {
                // Undoes the scan settings whether the scan ended normally or not. The idle
                // timeout is restored from the configuration only on the non-bridge path, which is
                // where it was changed.
                TouchDevice.FrameProcessed -= new EventHandler<DataFrame>(TouchDevice_FrameProcessed);
                if (TouchDevice.IsNORVAVANProtocol)
                {
                    TouchDevice.SendMTPCmdAndWait(string.Format("disablePanelNormalization 0"), 2000);
                    TouchDevice.SendMTPCmdAndWait(string.Format("enableFrequencySearch 1"), 2000);
                    TouchDevice.SendMTPCmdAndWait(string.Format("resetBaseline"), 2000);
                    if (!TouchDevice.IsTormeVanBridge)
                    {
                        var idleTimeout = TouchController.ConfigParser.GetIdleTimeout(TouchDevice.Configuration);
                        TouchDevice.SendMTPCmdAndWait(string.Format("setIdleTimeout {0}", idleTimeout), 2000);
                    }
                }
                // Ends GainScan's wait, which then reports "Aborted."; this also covers the
                // unsupported-device return above.
                if (this.State == TestState.Failed)
                {
                    _stopEvent.Set();
                }
            }
        }

        /// <summary>
        /// Called per processed frame. Raw frames overwrite the current ring slot and the index
        /// advances; with SampleCount 10, slot 9 wraps to 0 and replaces the oldest frame.
        /// </summary>
        void TouchDevice_FrameProcessed(object sender, DataFrame e)
        {
            if (e.FrameType == DataFrame.Type.Raw)
            {
                lock (_sampleList)
                {
                    for (int r = 0; r < TouchDevice.Configuration.TouchConfig.TxCount; r++)
                    {
                        for (int c = 0; c < TouchDevice.Configuration.TouchConfig.RxCount; c++)
                        {
                            _sampleList[_currentIndex][r][c] = (int)e.RawData.Matrix[r][c].Value;

                        }
                    }
                    _currentIndex = (_currentIndex + 1) % Criteria.SampleCount;

                    _hasNewData = true;
                }
            }
        }

        /// <summary>
        /// Counters are zeroed before the early return, which happens when the ring length differs
        /// from SampleCount or nothing is new. Each cell's average over all slots is rounded and
        /// kept only if it exceeds the stored peak. Only test pixels are classified, and one below
        /// LowThreshold keeps its earlier highlight.
        /// </summary>
        void CheckGoodPixels()
        {
            _goodPixel = 0;
            _overSensedPixels = 0;
            
            lock (_sampleList)
            {
                if (_sampleList.Count != Criteria.SampleCount || !_hasNewData)
                {
                    return;
                }

                for (int r = 0; r < TouchDevice.Configuration.TouchConfig.TxCount; r++)
                {
                    for (int c = 0; c < TouchDevice.Configuration.TouchConfig.RxCount; c++)
                    {
                        double sum = 0;
                        // Slots not yet filled still hold 0 and dilute the average. With 10 slots,
                        // three frames of 300 give 90.
                        for (int n = 0; n < _sampleList.Count; n++)
                        {
                            sum += _sampleList[n][r][c];
                        }

                        // Math.Round rounds halves to even, so 100.5 gives 100 and 101.5 gives
                        // 102.
                        int val = (int)Math.Round(sum / _sampleList.Count);
                        if (AvgMatrix[r][c].Value < val)
                        {
                            AvgMatrix[r][c].Value = val;
                        }

                        // Because Value is a running peak, a pixel once over HighThreshold stays
                        // over-sensed for the rest of the run.
                        if (Criteria.PatternMatrix[r][c] > 0)
                        {
                            if (AvgMatrix[r][c].Value > Criteria.HighThreshold)
                            {
                                AvgMatrix[r][c].Hightlight = PURPLE;
                                _overSensedPixels += 1;
                            }
                            else if (AvgMatrix[r][c].Value >= Criteria.LowThreshold)
                            {
                                AvgMatrix[r][c].Hightlight = GREEN;
                                _goodPixel += 1;
                            }
                        }
                    }
                }

                _hasNewData = false;
            }
            // Raised outside the lock and only after a completed pass.
            if (SensitivityTestEvent != null)
            {
                SensitivityTestEvent(this, new SensitivityTestEventArg() { Matrix = AvgMatrix });
            }
        }
        /// <summary>
        /// The same peak averaging as CheckGoodPixels, but every pixel is considered and there are
        /// no counters or upper limit. A peak reaching TouchThreshold turns green and stays green.
        /// </summary>
        void GetPeakPixels()
        {
            if (!_hasNewData) return;
            lock (_sampleList)
            {
                for (int r = 0; r < TouchDevice.Configuration.TouchConfig.TxCount; r++)
                {
                    for (int c = 0; c < TouchDevice.Configuration.TouchConfig.RxCount; c++)
                    {
                        double sum = 0;
                        for (int n = 0; n < _sampleList.Count; n++)
                        {
                            sum += _sampleList[n][r][c];
                        }

                        int val = (int)Math.Round(sum / _sampleList.Count);
                        if (AvgMatrix[r][c].Value < val)
                        {
                            AvgMatrix[r][c].Value = val;
                        }
                        if (AvgMatrix[r][c].Value >= Criteria.TouchThreshold)
                        {
                            AvgMatrix[r][c].Hightlight = GREEN;
                        }
                    }
                }
                _hasNewData = false;
            }
            if (SensitivityTestEvent != null)
            {
                SensitivityTestEvent(this, new SensitivityTestEventArg() { Matrix = AvgMatrix });
            }
        }

        /// <summary>
        /// Builds a separate display matrix from the pattern weights and leaves AvgMatrix
        /// untouched. The cast truncates, so a weight of 0.5 shows as 0 but is coloured ORANGE as a
        /// test pixel.
        /// </summary>
        void UpdatePatternView()
        {
            try
            {
                List<List<TestPixel>> matrix = new List<List<TestPixel>>();
                for (int r = 0; r < Criteria.PatternMatrix.Count; r++)
                {
                    List<TestPixel> rowData = new List<TestPixel>();
                    for (int c = 0; c < Criteria.PatternMatrix[0].Count; c++)
                    {
                        TestPixel pixel = new TestPixel();
                        pixel.Value = (int)Criteria.PatternMatrix[r][c];
                        pixel.Hightlight = Criteria.PatternMatrix[r][c] > 0 ? ORANGE : GREY;
                        pixel.Info = Criteria.PatternMatrix[r][c] > 0 ? "Test pixel" : "Not a test pixel";

                        rowData.Add(pixel);
                    }
                    matrix.Add(rowData);
                }

                if (SensitivityTestEvent != null)
                {
                    SensitivityTestEvent(this, new SensitivityTestEventArg() { Matrix = matrix });
                }
            }
            catch (Exception ex)
            {
                Logger.AddError(ex.Message);
            }
        }

        /// <summary>
        /// Compares sizes only when a device is ready and a project is loaded; it returns an empty
        /// string on a match or when the check is skipped.
        /// </summary>
        public string CheckMatrixSize()
        {
            if (TouchDevice.IsDeviceReady && TouchDevice.AlravikProject != null)
            {
                if (Criteria.PatternMatrix.Count == 0 ||
                    TouchDevice.Configuration.TouchConfig.TxCount != Criteria.PatternMatrix.Count ||
                    TouchDevice.Configuration.TouchConfig.RxCount != Criteria.PatternMatrix[0].Count)
                {
                    string message = string.Format("Sensitivity pattern matrix in configuration file does not match device panel size(must be {0} X {1}).", TouchDevice.Configuration.TouchConfig.TxCount, TouchDevice.Configuration.TouchConfig.RxCount);
                    return message;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Outside calibration mode, Value starts at int.MinValue, so the first average always
        /// replaces it. Test pixels start RED and others GREY, and all are GREY when Criteria is
        /// null. Exceptions are logged.
        /// </summary>
        void ShowInitialAvgMatrix()
        {
            try
            {
                int txSize = TouchDevice.Configuration.TouchConfig.TxCount;
                int rxSize = TouchDevice.Configuration.TouchConfig.RxCount;

                if (TouchDevice.IsDeviceReady == false && TouchDevice.AlravikProject != null)
                {
                    txSize = TouchDevice.AlravikProject.Configuration.TouchConfig.TxCount;
                    rxSize = TouchDevice.AlravikProject.Configuration.TouchConfig.RxCount;
                }

                for (int i = 0; i < txSize; i++)
                {
                    for (int j = 0; j < rxSize; j++)
                    {
                        if (!IsGainCalibrationMode)
                        {
                            AvgMatrix[i][j].Value = int.MinValue;                            
                        }
                        AvgMatrix[i][j].Info = String.Empty;
                        if (Criteria != null && Criteria.PatternMatrix[i][j] > 0)
                        {                                                        
                            AvgMatrix[i][j].Hightlight = RED;                            
                        }
                        else
                        {
                            AvgMatrix[i][j].Hightlight = GREY;
                        }
                    }
                }

                if (SensitivityTestEvent != null)
                {
                    SensitivityTestEvent(this, new SensitivityTestEventArg() { Matrix = AvgMatrix });
                }
            }
            catch (Exception ex)
            {
                Logger.AddError(ex.Message);
            }
        }
    }
}
