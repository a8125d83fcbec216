/*
 * Runs a touch-panel production test and reports its outcome. LoadProductionSteps binds every step
 * object to one Device, subscribes to panel removal, zeroes the counters and creates the log; it
 * must run before Start, which relies on TouchDevice, ResumeStep and _log. Start resets the steps
 * and runs the active list in order until a step's Run returns false, then runs ResumeStep and
 * either saves logs or raises TestCompleted with a TestResultInfo. Setting CurrentStep to
 * ResumeStep marks a finished run; the SPI polling timer and the panel-removal handler act only in
 * that state. With stress testing on, the whole cycle repeats until StopStressTest clears the
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared;
using TouchController;
using System.Timers;
using System.Windows.Input;
using System.Threading;
using Timer = System.Timers.Timer;

namespace TalvoTo
{
    public class ProductionTest : Model
    {

        #region Constructor

        //constructor
        public ProductionTest()
        {
            // Starts empty so SortedProductionSteps returns an empty list, not a null reference,
            // before LoadProductionSteps runs.
            _productionSteps = new List<ProductionStep>();
            // Fires once, 300 ms after Start restarts it at the end of a run that leaves power on.
            // With no SynchronizingObject, the handler runs on a thread-pool thread.
            _checkingSPITimer = new Timer(300);
            _checkingSPITimer.AutoReset = false;
            _checkingSPITimer.Elapsed += new ElapsedEventHandler(CheckingSPITimer_Elapsed);
        }

        /// <summary>
        /// One-shot check, AutoReset off; it restarts itself only while the chip still answers and
        /// no run is under way, so polling stops after the first lost connection or when a run starts.
        /// </summary>
        private void CheckingSPITimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // TouchDevice stays null until LoadProductionSteps; a tick before that does nothing.
            if (TouchDevice != null)
            {
                if (!TouchDevice.CheckChipConnection())
                {
                    // A lost connection powers the chip off and then reuses the panel-removed
                    // path. That path clears CurrentStep only if the run had reached ResumeStep.
                    TouchDevice.PowerOnChip(false);
                    TouchDevice_PanelRemoved(this, null);
                }
                else if (CurrentStep == ResumeStep)
                {
                    _checkingSPITimer.Start();
                }
            }
        }

        #endregion

        #region Public Properties and private fields
        public ProductionConfig Criteria
        {
            get
            {
                return TouchDevice.ProductionConfig;
			}
		}

        public DateTime ProductionEndDate { get; set; }
        public DateTime ProductionStartDate { get; set; }
        public DateTime ProductionSessionDate { get; set; }
        public string BarCode { get; set; }
        public string MachineID { get; set; }
        public bool UseBarCode
        {
            get
            {
                // Upper-casing and removing spaces lets the configured ID type match
                // Const.PanelBarcode whatever its case or spacing.
                string strIDType = this.Criteria.Globals.IDType.ToUpper().Replace(" ", "");
                return (strIDType == Const.PanelBarcode);
            }
        }
        public string Serial
        {
            get
            {
                // Standby mode takes the scanned barcode even when the ID type is not barcode.
                // Trim needs BarCode to be non-null, and LoadProductionSteps sets it to empty.
                if(UseBarCode || IsStandbyMode)
                {
                    return this.BarCode.Trim();
                }
                else
                {
                    return this.TouchDevice.Serial;
                }
            }
        }

        private int _totalChipsProduced;
        public int TotalChipsProduced
        {
            get
            {
                return _totalChipsProduced;
            }
            set
            {
                // Notifies only on a real change, so assigning the same count raises no
                // PropertyChanged.
                if (_totalChipsProduced != value)
                {
                    _totalChipsProduced = value;
                    OnPropertyChanged("TotalChipsProduced");
                }
            }
        }

        private int _totalChipsPassed;
        public int TotalChipsPassed
        {
            get
            {
                return _totalChipsPassed;
            }
            set
            {
                if (_totalChipsPassed != value)
                {
                    _totalChipsPassed = value;
                    OnPropertyChanged("TotalChipsPassed");
                }
            }
        }

        private int _totalChipsFailed;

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

        public Device TouchDevice { get; set; }

        private ProductionStep _currentStep;
        public ProductionStep CurrentStep
        {
            get
            {
                return _currentStep;
            }
            set
            {
                if (_currentStep != value)
                {
                    _currentStep = value;
                    OnPropertyChanged("CurrentStep");
                }
            }
        }

        /// <summary>
        /// Builds a new list on every read. Loops that index it call the query again on each
        /// access.
        /// </summary>
        public List<ProductionStep> SortedProductionSteps
        {
            get
            {
                if (!IsGoldenPanelCollection)
                {
                    // Disabled steps drop out. OrderBy is stable, so steps with the same
                    // SequenceNumber keep their order of addition in LoadProductionSteps.
                    return _productionSteps.Where(s => s.Enabled == true).OrderBy(s => s.SequenceNumber).ToList<ProductionStep>();
                }
                else
                {
                    // Golden panel collection ignores Enabled and SequenceNumber and always runs
                    // these three steps in this order.
                    return new List<ProductionStep>() { ConnectionStep, OpenShortsStep, PixelTestStep };
                }
            }
        }
        public ConnectionStep ConnectionStep { get; set; }
        public FirmwareStep FirmwareStep { get; set; }
        public NoiseTestStep NoiseTestStep { get; set; }
        public OpenShortsStep OpenShortsStep { get; set; }
        public PixelTestStep PixelTestStep { get; set; }
        public ResetTestStep ResetTestStep { get; set; }
        public HSyncTestStep HSyncTestStep { get; set; }
        public GSMTestStep GSMTestStep { get; set; }
        /// <summary>
        /// ResumeStep is not in _productionSteps. Start runs it after the loop, and CurrentStep ==
        /// ResumeStep is the finished-run marker.
        /// </summary>
        public ResumeStep ResumeStep { get; set; }

        public SensitivityTestStep SensitivityTestStep { get; set; }
        public bool IsGoldenPanelCollection { get; set; }
        private bool _canStartSensitivityTest = false;
        public bool CanStartSensitivityTest 
        { 
            get
            {
                return _canStartSensitivityTest;
            }
            set
            {
                if (_canStartSensitivityTest != value)
                {
                    _canStartSensitivityTest = value;
                    // Start sets this from its worker thread. Posting InvalidateRequerySuggested
                    // through Support.BeginInvoke makes WPF commands query CanExecute again and
                    // see the new value.
                    Support.BeginInvoke(() =>
                    {
                        CommandManager.InvalidateRequerySuggested();
                    });
                    OnPropertyChanged("CanStartSensitivityTest");
                }
            } 
        }
        public bool IsStandbyMode { get; set; }
        #endregion

        private List<ProductionStep> _productionSteps;

        private ProductionLog _log;
        private Timer _checkingSPITimer;

        #region Methods

        /// <summary>
        /// Rebuilds all step objects for the given device and resets the session. Each call
        /// subscribes PanelRemoved once; Release removes that subscription.
        /// </summary>
        public void LoadProductionSteps(Device device, bool isGoldenPanelCollection)
        {
            TouchDevice = device;
            TouchDevice.PanelRemoved += TouchDevice_PanelRemoved;
            IsGoldenPanelCollection = isGoldenPanelCollection;
            this.ConnectionStep = new ConnectionStep(device);
            this.FirmwareStep = new FirmwareStep(device);
            this.NoiseTestStep = new NoiseTestStep(device);
            // Only the open/shorts and pixel steps receive the golden-collection flag; the other
            // steps are built the same way in both modes.
            this.OpenShortsStep = new OpenShortsStep(device, IsGoldenPanelCollection);
            this.PixelTestStep = new PixelTestStep(device, IsGoldenPanelCollection);
            this.ResetTestStep = new ResetTestStep(device);
            this.HSyncTestStep = new HSyncTestStep(device);
            this.GSMTestStep = new GSMTestStep(device);
            this.SensitivityTestStep = new SensitivityTestStep(device);
            this.ResumeStep = new ResumeStep(device, this);

            _productionSteps = new List<ProductionStep>();
            _productionSteps.Add(this.ConnectionStep);
            _productionSteps.Add(this.FirmwareStep);
            _productionSteps.Add(this.NoiseTestStep);
            _productionSteps.Add(this.OpenShortsStep);
            _productionSteps.Add(this.PixelTestStep);
            _productionSteps.Add(this.ResetTestStep);
            _productionSteps.Add(this.HSyncTestStep);
            _productionSteps.Add(this.GSMTestStep);
            _productionSteps.Add(this.SensitivityTestStep);
            CurrentStep = null;
            this.BarCode = string.Empty;
            this.TotalChipsProduced = 0;
            this.TotalChipsFailed = 0;
            this.TotalChipsPassed = 0;

            this.ProductionSessionDate = Watch.Now;
            // The log keeps a reference to this test and is stamped with the session date, so
            // every later save in this session goes through this instance.
            _log = new ProductionLog(this, this.ProductionSessionDate, IsGoldenPanelCollection);
            OnPropertyChanged("UseBarCode");
            // UseBarCode and SortedProductionSteps are computed properties, so listeners are told
            // to read them again after a load.
            OnPropertyChanged("SortedProductionSteps");
        }

        /// <summary>
        /// Acts only after a run has finished; removal during a run does not clear CurrentStep
        /// here. Setting CurrentStep to null takes the test out of the finished state, and the
        /// stage event lets listeners refresh.
        /// </summary>
        void TouchDevice_PanelRemoved(object sender, EventArgs e)
        {
            if (CurrentStep == ResumeStep)
            {
                CurrentStep = null;
                if (TestStepStageChanged != null)
                {
                    TestStepStageChanged(this, new EventArgs());
                }
            }
        }

        public void Release()
        {
            if (TouchDevice != null)
                TouchDevice.PanelRemoved -= TouchDevice_PanelRemoved;
        }

        /// <summary>
        /// Only clears the flag. The current iteration completes, and the do-while exits at its
        /// next condition check.
        /// </summary>
        public void StopStressTest()
        {
            _bStressTest = false;
        }

        private bool _bStressTest = false;

        //Note that this function is long-running. Do not run in UI thread or it will freeze the application
        public void Start()
        {
            try
            {
                // Stress testing is allowed only for advanced users outside standby mode; everyone
                // else gets exactly one pass.
                if (TouchDevice.CurrentUser.IsAdvancedUser && (!IsStandbyMode))
                {
                    _bStressTest = (bool)this.Criteria.Globals.StressTest;
                }
                else
                {
                    _bStressTest = false;
                }
                do
                {
                    if (_checkingSPITimer != null)
                    {
                        // Stops polling so a background tick cannot power the chip off or clear
                        // CurrentStep while steps run.
                        _checkingSPITimer.Stop();
                    }
                    ResetAllSteps();
                    if (TestStepStageChanged != null)
                        TestStepStageChanged(this, null);

                    ProductionStartDate = DateTime.Now;
                    Logger.ClearRecordStringList();

                    foreach (ProductionStep step in SortedProductionSteps)
                    {
                        CurrentStep = step;
                        // Enables the sensitivity-test command once that step becomes current.
                        // Nothing in Start sets it back to false.
                        if (CurrentStep.ID == ProductionStepID.SensitivityTest)
                        {
                            CanStartSensitivityTest = true;
                        }
                        // The first failing step ends the loop; later steps are not run and keep
                        // the state ResetAllSteps gave them.
                        if (!step.Run())
                            break;
                        if (TestStepStageChanged != null)
                            TestStepStageChanged(this, null);
                    }

                    //Issue reset after test if no power off after test (Max Touch only)
                    if (this.Criteria.Globals.PowerOffAfterTest == false)
                    {
                        // Without power-off, a reset is issued only for a Max bridge device.
                        if (TouchDevice.IsMaxBridge)
                        {
                            this.TouchDevice.ResetDevice();
                        }
                    }

                    //Making resume is the last step
                    this.ResumeStep.Run();
                    // Assigned after Run returns, so the finished-run marker appears only once
                    // ResumeStep has completed.
                    CurrentStep = ResumeStep;

                    ProductionEndDate = Watch.Now;

                    // An empty BridgeUSBID writes log files locally. Otherwise a full result is
                    // built and passed to TestCompleted subscribers.
                    if (string.IsNullOrEmpty(TouchDevice.BridgeUSBID))
                    {
                        if (!IsGoldenPanelCollection)
                        {
                            _log.SaveProductionLog();
                        }
                        else
                        {
                            _log.SaveGoldenPanelLog();
                            if (TestCompleted != null)
                            {
                                TestResultInfo goldenInfo = new TestResultInfo();
                                goldenInfo.ProductionLogFolder = _log.ProductionLogFolder;
                                if (this.OpenShortsStep.State == Test.TestState.Passed)
                                {
                                    // For example, MachineID "M1", Serial "S9" and 5 produced give
                                    // "Machine[M1]-[S9]-Drive-5.csv". A step that did not pass
                                    // leaves its file name unset.
                                    goldenInfo.DriveLogFile = string.Format(@"Machine[{0}]-[{1}]-Drive-{2}.csv", MachineID, Serial, this.TotalChipsProduced);
                                    goldenInfo.SenseLogFile = string.Format(@"Machine[{0}]-[{1}]-Sense-{2}.csv", MachineID, Serial, this.TotalChipsProduced);
                                }

                                if (this.PixelTestStep.State == Test.TestState.Passed)
                                {
                                    goldenInfo.PixelLogFile = string.Format(@"Machine[{0}]-[{1}]-Pixel-{2}.csv", MachineID, Serial, this.TotalChipsProduced);
                                }

                                TestCompleted(this, new TestCompleteEventArg() { Info = goldenInfo });
                            }
                        }
                    }
                    else
                    {
                        if (TestCompleted != null)
                        {
                            TestResultInfo info = new TestResultInfo();
                            // The format keeps at most one decimal: 12.34 s becomes "12.3" and
                            // 12.0 s becomes "12".
                            info.Time = string.Format("{0:0.#}", (ProductionEndDate - ProductionStartDate).TotalSeconds);
                            info.DriveMatrix = this.OpenShortsStep.OpenShortsTest.DriveAvgMatrix;
                            info.SenseMatrix = this.OpenShortsStep.OpenShortsTest.SenseAvgMatrix;
                            info.PixelMatrix = this.PixelTestStep.PixelTest.PixelAvgMatrix;
                            info.TotalProduced = this.TotalChipsProduced;
                            info.FabName = this.Criteria.Globals.FabName;
                            info.Serial = Serial;
                            info.TestSummary = ResumeStep.TestResultSummary;
                            info.TestDetailsList = new List<string>();


                            // Details follow the same order the steps ran, including steps skipped
                            // after a failure.
                            foreach (ProductionStep step in SortedProductionSteps)
                            {
                                info.TestDetailsList.Add(step.TestResult);
                            }

                            if (IsGoldenPanelCollection == true)
                            {
                                // QTC800H chips produce no golden drive log; their sense and pixel
                                // logs are still created.
                                if(TouchDevice.ChipID != ChipID.QTC800H)
                                {
                                    info.GoldenDriveLog = _log.CreateGoldenDriveLog();
                                }
                                info.GoldenSenseLog = _log.CreateGoldenSenseLog();
                                info.GoldenPixelLog = _log.CreateGoldenPixelLog();

                            }
                            else
                            {
                                info.ColumnNames = _log.CreateColumnName();
                                info.Summary = _log.CreateSummaryLog();
                                info.DetailedLog = _log.CreateDetailedLog(info.ColumnNames, info.Summary);
                            }

                            // AllStepPass decides pass or fail. In stress mode only the two stress
                            // states are reported, whatever the summary text says.
                            if (ResumeStep.AllStepPass)
                            {
                                if (_bStressTest == false)
                                {
                                    info.Result = Test.TestState.Passed.ToString();
                                }
                                else
                                {
                                    info.Result = Test.TestState.StressTestPassed.ToString();
                                }
                            }
                            else
                            {
                                if (_bStressTest == false)
                                {
                                    // The checks run in order and are case-sensitive, so a summary
                                    // containing both "FAILED" and "WARNING" gives "Failed". A
                                    // summary matching none of them is returned as it is.
                                    if (info.TestSummary.Contains("FAILED"))
                                        info.Result = "Failed";
                                    else if (info.TestSummary.Contains("WARNING"))
                                        info.Result = "Warning";
                                    else if (info.TestSummary.Contains("ABORTED"))
                                        info.Result = "Aborted";
                                    else
                                        info.Result = info.TestSummary;
                                }
                                else
                                {
                                    info.Result = Test.TestState.StressTestFailed.ToString();
                                }
                            }
                            TestCompleted(this, new TestCompleteEventArg() { Info = info });
                        }

                        if (TestStepStageChanged != null)
                            TestStepStageChanged(this, null);
                    }

                    // Either power is cut, or polling resumes to catch panel loss while the
                    // finished result is shown.
                    if (Criteria.Globals.PowerOffAfterTest)
                    {
                        TouchDevice.PowerOnChip(false);
                    }
                    else {
                        if(_checkingSPITimer != null)
                        {
                            _checkingSPITimer.Start();
                        }
                    }

                    if (_bStressTest)
                    {
                        // Waits one second between stress iterations before the next reset.
                        Thread.Sleep(1000);                     
                    }
                } while (_bStressTest);
            }
            catch (Exception ex)
            {
                // Any exception ends the run and any stress loop, and only its message is logged.
                // The SPI timer stays stopped, since it was stopped at the start of the iteration.
                Logger.AddError("Production test aborted unexpected! Error: {0}", ex.Message);
            }
        }

        // A step could be skipped for HSync Test if reset fails.
        private void ResetAllSteps()
        {
            // A step directly after a Connection or Reset step is reset with false; every other
            // step, including the first, is reset with true. For the order Connection, Firmware,
            // Reset, HSync, the flags are true, false, true, false.
            bool bForceToWait = true;
            CurrentStep = null;
            // ResumeStep is outside the sorted list, so it is reset here separately, always with
            // false.
            ResumeStep.Reset(false);
            for (int i = 0; i < SortedProductionSteps.Count; ++i)
            {
                if (i > 0
                    && (SortedProductionSteps[i - 1].ID == ProductionStepID.Connection
                        || SortedProductionSteps[i - 1].ID == ProductionStepID.Reset))
                {
                    bForceToWait = false;
                }
                else
                {
                    bForceToWait = true;
                }
                SortedProductionSteps[i].Reset(bForceToWait);
            }
        }

        /// <summary>
        /// Raised on the thread that runs Start or on the timer thread, so UI subscribers must
        /// marshal to the UI thread themselves.
        /// </summary>
        public event EventHandler TestStepStageChanged;
        public event EventHandler<TestCompleteEventArg> TestCompleted;
        public EventHandler<ProductionLogArg> ServerLogHandler;
        #endregion
    }
}
