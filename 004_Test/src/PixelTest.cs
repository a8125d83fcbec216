/*
 * Runs a touch-panel pixel test. Check starts RunPixelTest on a background thread and waits until
 * one of five things happens: the worker signals completion, the test is stopped, the chip resets,
 * the USB link drops, or the criteria timeout runs out. The worker picks a collection path from
 * the protocol version and bridge type and fills the raw matrix, the optional offset matrix and
 * the per-button lists. GetTestResult then subtracts offset from raw and checks each cell against
 * baseline limits. It also checks each 2x2 block's second difference against the golden and
 * tolerance matrices, then sets State, TestResult and bin codes. UnitTest reruns that evaluation
 * on matrices already held and writes a CSV log; Reset must run between runs so events, counters
 * and matrices start empty.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TouchController;
using Shared;
using System.IO;
using System.IO.Packaging;
using System.Threading;

namespace Test
{
    /// <summary>
    /// Holds two kinds of state: live results exposed through change-notifying properties, and
    /// thresholds read on demand from Criteria. Collection methods write the matrices and button
    /// lists, and GetTestResult turns them into highlights, counts and a verdict.
    /// </summary>
    public class PixelTest : TestBase
    {
        private string _offsetDataFile;
        private string _pixelDataFile;
        private int _maxEdgeDiffX;
        private int _maxEdgeDiffY;
        private int _maxInnerDiffX;
        private int _maxInnerDiffY;
        private double _maxInnerDiff;
        private double _maxEdgeDiff;
        private int _maxBaselineX;
        private int _maxBaselineY;
        private int _minBaselineX;
        private int _minBaselineY;
        private double _maxBaseline;
        private double _minBaseline;
        /// <summary>
        /// Averaged raw frames indexed [row][col]; GetTestResult takes its shape as the shape of
        /// every derived matrix.
        /// </summary>
        private List<List<TestPixel>> _pixelRawMatrix;
        /// <summary>
        /// Averaged offset frames with the raw matrix's shape; only read when Criteria.UseOffset is
        /// set, and set to null on the TouchFusion and ITBB paths when it is not.
        /// </summary>
        private List<List<TestPixel>> _pixelOffsetMatrix;
        /// <summary>
        /// Second-difference matrix, one row and one column smaller than the average matrix it is
        /// built from.
        /// </summary>
        private List<List<TestPixel>> _diffMatrix;
        /// <summary>
        /// Raw minus offset per cell. Outside golden collection each cell carries a Hightlight
        /// code: 4 means not yet judged or ignored, 5 means baseline out of range, 1 means a
        /// difference failure and 0 means passed.
        /// </summary>
        private List<List<TestPixel>> _pixelAvgMatrix;
        /// <summary>
        /// Per-button values read from the panel cell each discrete button maps to; raw and offset
        /// lists are filled during collection, the average list is rebuilt by GetTestResult.
        /// </summary>
        private List<TestPixel> _offsetButtonList;
        private List<TestPixel> _baselineButtonList;
        private List<TestPixel> _avgButtonList;
        /// <summary>
        /// Golden-difference deviation per 2x2 block, rounded to three decimals; during
        /// golden-panel collection its rows are added but stay empty.
        /// </summary>
        private List<List<double>> _pixelVariationMatrix; 
        
        /// <summary>
        /// Thread running RunPixelTest; Check aborts it if it is still alive when the wait ends.
        /// </summary>
        private Thread _worker;
        /// <summary>
        /// Set by RunPixelTest in its finally block, so Check's wait ends however the worker
        /// leaves.
        /// </summary>
        protected AutoResetEvent _completeEvent;
        /// <summary>
        /// Set by StopTest and placed at index 0 of the wait array, so Check reports Aborted when
        /// it is the signalled handle.
        /// </summary>
        protected AutoResetEvent _stopEvent;
        /// <summary>
        /// Built once in Check; the array order fixes the WaitAny result codes that Check branches
        /// on.
        /// </summary>
        protected WaitHandle[] _waitHandles;


        /// <summary>
        /// Creates a companion NoiseTest on the same device, whose state alone decides golden-panel
        /// collection, then calls Reset, which needs the events and TouchDevice already assigned.
        /// </summary>
        public PixelTest(Device device, bool isGoldenPanelCollection)
        {
            IsGoldenPanelCollection = isGoldenPanelCollection;
            _completeEvent = new AutoResetEvent(false);
            _stopEvent = new AutoResetEvent(false);
            TouchDevice = device;
            NoiseTest = new NoiseTest(device);

            Reset();
        }

        /// <summary>
        /// When true the run gathers reference data: cells are not judged against limits, no bin
        /// codes are added, and the verdict comes only from the noise test.
        /// </summary>
        public bool IsGoldenPanelCollection
        {
            get;
            set;
        }

        /// <summary>
        /// Null when no production config is loaded or its pixel config is not a PixelTestConfig;
        /// Check, UnitTest and GetTestResult dereference it, so a config must be present before
        /// they run.
        /// </summary>
        public PixelTestConfig Criteria
        {
            get
            {
                if (ProductionConfig != null)
                    return ProductionConfig.PixelTestConfig as PixelTestConfig;

                return null;
            }
        }

        /// <summary>
        /// Like the other notifying properties below, assigning an equal value raises no change
        /// notification.
        /// </summary>
        public string OffsetDataFile
        {
            get
            {
                return _offsetDataFile;
            }

            set
            {
                if (_offsetDataFile != value)
                {
                    _offsetDataFile = value;
                    OnPropertyChanged("OffsetDataFile");
                }
            }
        }

        public string PixelDataFile
        {
            get
            {
                return _pixelDataFile;
            }

            set
            {
                if (_pixelDataFile != value)
                {
                    _pixelDataFile = value;
                    OnPropertyChanged("PixelDataFile");
                }
            }
        }

        /// <summary>
        /// Raised once per baseline-out-of-range cell and once per failing difference block, so one
        /// cell can add two; a pass requires zero.
        /// </summary>
        public int BadPixCount
        {
            get;
            set;
        }

        /// <summary>
        /// Setting either coordinate also notifies MaxEdgeDiffLocationString, whose text is built
        /// from both.
        /// </summary>
        public int MaxEdgeDiffX
        {
            get {return _maxEdgeDiffX; }

            set
            {
                if (_maxEdgeDiffX != value)
                {
                    _maxEdgeDiffX = value;

                    OnPropertyChanged("MaxEdgeDiffX");
                    OnPropertyChanged("MaxEdgeDiffLocationString");
                }
            }
        }

        public int MaxEdgeDiffY
        {
            get { return _maxEdgeDiffY; }

            set
            {
                if (_maxEdgeDiffY != value)
                {
                    _maxEdgeDiffY = value;
                    OnPropertyChanged("MaxEdgeDiffY");
                    OnPropertyChanged("MaxEdgeDiffLocationString");
                }
            }
        }

        /// <summary>
        /// Formats as [x, y]; X 3 and Y 7 give "[3, 7]".
        /// </summary>
        public string MaxEdgeDiffLocationString
        {
            get { return String.Format("[{0}, {1}]", MaxEdgeDiffX, MaxEdgeDiffY); }
        }

        public int MaxInnerDiffX
        {
            get { return _maxInnerDiffX; }

            set
            {
                if (_maxInnerDiffX != value)
                {
                    _maxInnerDiffX = value;
                    OnPropertyChanged("MaxInnerDiffX");
                    OnPropertyChanged("MaxInnerDiffLocationString");
                }
            }
        }

        public int MaxInnerDiffY
        {
            get { return _maxInnerDiffY; }

            set
            {
                if (_maxInnerDiffY != value)
                {
                    _maxInnerDiffY = value;
                    OnPropertyChanged("MaxInnerDiffY");
                    OnPropertyChanged("MaxInnerDiffLocationString");
                }
            }
        }

        public string MaxInnerDiffLocationString
        {
            get { return String.Format("[{0}, {1}]", MaxInnerDiffX, MaxInnerDiffY); }
        }



        public double MaxInnerDiff
        {
            get { return _maxInnerDiff; }

            set
            {
                if (_maxInnerDiff != value)
                {
                    _maxInnerDiff = value;
                    OnPropertyChanged("MaxInnerDiff");
                }
            }
        }

        public double MaxEdgeDiff
        {
            get { return _maxEdgeDiff; }

            set
            {
                if (_maxEdgeDiff != value)
                {
                    _maxEdgeDiff = value;
                    OnPropertyChanged("MaxEdgeDiff");
                }
            }
        }

        /// <summary>
        /// Set by GetTestResult from a RowID and ColID lookup of the cell that held the highest
        /// value.
        /// </summary>
        public int MaxBaselineX
        {
            get { return _maxBaselineX; }

            set
            {
                if (_maxBaselineX != value)
                {
                    _maxBaselineX = value;
                    OnPropertyChanged("MaxBaselineX");
                    OnPropertyChanged("MaxBaselineLocationString");
                }
            }
        }

        public int MaxBaselineY
        {
            get { return _maxBaselineY; }

            set
            {
                if (_maxBaselineY != value)
                {
                    _maxBaselineY = value;
                    OnPropertyChanged("MaxBaselineY");
                    OnPropertyChanged("MaxBaselineLocationString");
                }
            }
        }

        public string MaxBaselineLocationString
        {
            get { return String.Format("[{0}, {1}]", MaxBaselineX, MaxBaselineY); }
        }

        /// <summary>
        /// Set the same way as the maximum coordinates, from the cell that held the lowest value.
        /// </summary>
        public int MinBaselineX
        {
            get { return _minBaselineX; }

            set
            {
                if (_minBaselineX != value)
                {
                    _minBaselineX = value;
                    OnPropertyChanged("MinBaselineX");
                    OnPropertyChanged("MinBaselineLocationString");
                }
            }
        }

        public int MinBaselineY
        {
            get { return _minBaselineY; }

            set
            {
                if (_minBaselineY != value)
                {
                    _minBaselineY = value;
                    OnPropertyChanged("MinBaselineY");
                    OnPropertyChanged("MinBaselineLocationString");
                }
            }
        }

        /// <summary>
        /// Highest raw-minus-offset value among judged cells; its distance from MinBaseline drives
        /// the delta check.
        /// </summary>
        public double MaxBaseline
        {
            get { return _maxBaseline; }

            set
            {
                if (_maxBaseline != value)
                {
                    _maxBaseline = value;
                    OnPropertyChanged("MaxBaseline");
                }
            }
        }

        public string MinBaselineLocationString
        {
            get { return String.Format("[{0}, {1}]", MinBaselineX, MinBaselineY); }
        }

        public double MinBaseline
        {
            get { return _minBaseline; }

            set
            {
                if (_minBaseline != value)
                {
                    _minBaseline = value;
                    OnPropertyChanged("MinBaseline");
                }
            }
        }

        public List<List<double>> PixelVariationMatrix
        {
            get { return _pixelVariationMatrix; }

            set
            {
                if (_pixelVariationMatrix != value)
                {
                    _pixelVariationMatrix = value;
                    OnPropertyChanged("PixelVariationMatrix");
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

        /// <summary>
        /// GetTestResult appends the offset-corrected, judged button values here, so it must hold a
        /// fresh list before each evaluation.
        /// </summary>
        public List<TestPixel> AvgButtonList
        {
            get { return _baselineButtonList; }

            set
            {
                if (_baselineButtonList != value)
                {
                    _baselineButtonList = value;
                    OnPropertyChanged("BaselineButtonList");
                }
            }
        }

        /// <summary>
        /// Raw per-button values filled during collection; GetTestResult walks its count, so an
        /// empty list skips all button checks.
        /// </summary>
        public List<TestPixel> RawButtonList
        {
            get { return _avgButtonList; }

            set
            {
                if (_avgButtonList != value)
                {
                    _avgButtonList = value;
                    OnPropertyChanged("AvgButtonList");
                }
            }
        }

        /// <summary>
        /// Per-button offsets in step with the raw list; when offsets are in use GetTestResult
        /// reads OffsetButtonList[i] for each raw entry i.
        /// </summary>
        public List<TestPixel> OffsetButtonList
        {
            get { return _offsetButtonList; }

            set
            {
                if (_offsetButtonList != value)
                {
                    _offsetButtonList = value;
                    OnPropertyChanged("OffsetButtonList");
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

        /// <summary>
        /// Returns the object to its not-performed state. Counters and coordinates go to zero
        /// through their setters so bound views update, and all matrices and lists become null. The
        /// four wait events are cleared so a signal left from an earlier run cannot end the next
        /// Check's wait at once.
        /// </summary>
        public override void Reset()
        {
            base.Reset();

            NoiseTest.Reset();
            
            BadPixCount = 0;
            MaxEdgeDiff = 0;
            MaxInnerDiff = 0;
            MaxInnerDiffY = 0;
            MaxInnerDiffX = 0;
            MaxEdgeDiffY = 0;
            MaxEdgeDiffX = 0;
            MaxBaselineX = 0;
            MaxBaselineY = 0;
            MinBaselineX = 0;
            MinBaselineY = 0;
            MaxBaseline = 0;
            MinBaseline = 0;
            ClearMatrix();

            _completeEvent.Reset();
            _stopEvent.Reset();
            TouchDevice.SystemReadyEvent.Reset();
            TouchDevice.UsbUnexpectedDisconnectedEvent.Reset();

            State = TestState.NotPerformed;
            TestResult = "Test not performed";
            BinCode.Clear();
            NeedResetChipForTest = true;
        }

        public override void Check()
        {
            // Without a ready device no worker starts and no wait happens.
            if (!TouchDevice.IsDeviceReady)
            {
                State = TestState.Failed;
                TestResult = "Failed. Device is not connected.";
                return;
            }

            // WaitAny returns the index of the signalled handle and the lowest index when several
            // are signalled, so a stop outranks completion.
            if (this._waitHandles == null)
            {
                this._waitHandles = new WaitHandle[4];
                this._waitHandles[0] = this._stopEvent;
                this._waitHandles[1] = this._completeEvent;
                this._waitHandles[2] = this.TouchDevice.SystemReadyEvent;
                this._waitHandles[3] = this.TouchDevice.UsbUnexpectedDisconnectedEvent;
            }

            // Cleared just before the worker starts so only a chip reset or disconnect during this
            // run counts.
            this.TouchDevice.SystemReadyEvent.Reset();
            this.TouchDevice.UsbUnexpectedDisconnectedEvent.Reset();
            this._worker = new Thread(RunPixelTest);
            this._worker.IsBackground = true;
            this._worker.Start();
            
            int r;
            // Blocks for at most Criteria.TimeoutPeriod milliseconds and returns
            // WaitHandle.WaitTimeout if nothing is signalled in that time.
            r = WaitHandle.WaitAny(this._waitHandles, this.Criteria.TimeoutPeriod);

            // A worker still running after a stop, timeout or device event is aborted; the abort
            // runs its finally block, and the join waits at most half a second.
            if (this._worker.IsAlive)
            {
                this._worker.Abort(); // Kill current thread first
                this._worker.Join(500); // Wait for thread to finish
            }

            // Result 1, the complete event, matches no branch, so the State and TestResult written
            // by the worker stand.
            if (r == WaitHandle.WaitTimeout)
            {
                State = TestState.Failed;
                TestResult = String.Format("Failed. Failed on timeout ({0}ms).", this.Criteria.TimeoutPeriod);
            }
            else if (r == 0)
            {
                State = TestState.Aborted;
                TestResult = "Aborted. Test was force stopped.";
            }
            else if (r == 3)
            {
                State = TestState.Failed;
                TestResult = "Failed. USB lost connection.";
            }
            else if (r == 2)
            {
                State = TestState.Failed;
                TestResult = "Failed. Chip reset unexpectedly.";
            }
        }

      
        /// <summary>
        /// Recomputes results from matrices already collected. On the NORVAVAN protocol it reuses the
        /// existing offset and raw button lists instead of rebuilding them.
        /// </summary>
        public void UnitTest()
        {
            // Reset because GetTestResult adds to it; AvgButtonList gets a fresh list for the same
            // reason.
            BadPixCount = 0;
            AvgButtonList = new List<TestPixel>();

            // On other protocols the button lists are rebuilt from the stored matrices at each
            // button's mapped cell. Buttons whose row or column lookup gives -1 are left out, so
            // list positions follow only mapped buttons.
            if (!TouchDevice.IsNORVAVANProtocol)
            {
                OffsetButtonList = new List<TestPixel>();
                RawButtonList = new List<TestPixel>();

                if (Criteria.UseOffset)
                {
                    // Build offset button list

                    for (int i = 0; i < TouchDevice.NumOfButtons; i++)
                    {
                        int row = GetButtonPanelRow(i);
                        int col = GetButtonPanelCol(i);

                        if (col >= 0 && row >= 0)
                        {
                            TestPixel p = new TestPixel();
                            // With UseOffset set, the offset matrix must already be present or
                            // this index throws.
                            p.Value = PixelOffsetMatrix[row][col].Value;
                            OffsetButtonList.Add(p);
                        }
                    }
                }

                // Build raw button list

                for (int i = 0; i < TouchDevice.NumOfButtons; i++)
                {
                    int row = GetButtonPanelRow(i);
                    int col = GetButtonPanelCol(i);

                    if (col >= 0 && row >= 0)
                    {
                        TestPixel p = new TestPixel();
                        p.Value = PixelRawMatrix[row][col].Value;
                        RawButtonList.Add(p);
                    }
                }
            }

            // Evaluation reads the held matrices, so PixelRawMatrix must be non-null before
            // UnitTest is called.
            GetTestResult();
            PrintUnitTestResult();
        }

        /// <summary>
        /// Builds a text report and writes it under a timestamped folder named after the
        /// configuration, then copies the configuration there once. The report holds criteria
        /// matrices, averages, differences, variations, raw data and offset data. Any exception,
        /// such as a null list or a file error, is logged and not rethrown.
        /// </summary>
        private void PrintUnitTestResult()
        {
            StringBuilder s = new StringBuilder();
            string dateString = DateTime.Now.ToString("MM.dd.yyyy-hh.mm.ss");
            // Headings print TxCount and RxCount; difference-based matrices print one less of each
            // because they have one fewer row and column.
            int numCol = TouchDevice.Configuration.TouchConfig.TxCount;
            int numRow = TouchDevice.Configuration.TouchConfig.RxCount;

            try
            {
                if (Criteria.EnableIgnoreMatrix)
                {
                    s.AppendLine("Pixel test ignore matrix:");
                    GenerateMatrixLog(Criteria.IgnoreMatrix, s);
                    s.AppendLine();
                }

                // Add golden diff matrix
                if (AvgButtonList.Count == 0)
                {
                    s.AppendLine(string.Format("Golden pixel difference matrix [{0} {1}]", numCol - 1, numRow - 1));
                }
                else if (TouchDevice.IsNORVAVANProtocol)
                {
                    StringBuilder s2 = new StringBuilder("Golden button values = [ ");

                    for (int b = 0; b < Criteria.ButtonGoldenValues.Count; b++)
                    {
                        s2.AppendFormat("{0} ", Criteria.ButtonGoldenValues[b].Threshold);
                    }
                    s2.AppendFormat("]");
                    s.AppendLine(String.Format("Golden pixel difference matrix [{0} {1}] {2}", numCol - 1, numRow - 1, s2));
                }

                // Golden and tolerance criteria are converted to List<List<double>> by
                // XMatrix.GetThresholdMatrix before being logged.
                List<List<double>> thresholdMatrix = XMatrix.GetThresholdMatrix(Criteria.GoldenDiffMatrix);
                GenerateMatrixLog(thresholdMatrix, s);
                s.AppendLine();

                // Add tolerance matrix
                if (AvgButtonList.Count == 0)
                {
                    s.AppendLine(string.Format("Pixel tolerance matrix [{0} {1}]", numCol - 1, numRow - 1));
                }
                else if (TouchDevice.IsNORVAVANProtocol)
                {
                    StringBuilder s3 = new StringBuilder("Button tolerance = [ ");

                    for (int b = 0; b < Criteria.ButtonTolerance.Count; b++)
                    {
                        s3.AppendFormat("{0} ", Criteria.ButtonTolerance[b].Threshold);
                    }
                    s3.AppendFormat("]");
                    s.AppendLine(String.Format("Pixel tolerance matrix [{0} {1}] {2}", numCol - 1, numRow - 1, s3));
                }

                thresholdMatrix = XMatrix.GetThresholdMatrix(Criteria.ToleranceMatrix);
                GenerateMatrixLog(thresholdMatrix, s);
                s.AppendLine();

                s.AppendLine(String.Format("Average pixel matrix [{0} {1}]: Min baseline threshold = {2}; Max baseline threshold ={3}; Delta baseline threshold={4}",
                    numCol, numRow, Criteria.MinBaselineThreshold, Criteria.MaxBaselineThreshold, Criteria.DeltaBaselineThreshold));

                GenerateMatrixLog(this.PixelAvgMatrix, s);
                // The result line is added only when averages exist; otherwise the report says "No
                // results".
                if (PixelAvgMatrix != null)
                {
                    if (AvgButtonList.Count == 0)
                    {
                        s.AppendLine(string.Format("Result: Out of range occurrences = {0}; Min Baseline = {1:0.###} at [{2} {3}]; Max Baseline = {4:0.###} at [{5} {6}]",
                            this.BadPixCount, MinBaseline, MinBaselineX, MinBaselineY, MaxBaseline, MaxBaselineX, MaxBaselineY));
                    }
                    else
                    {
                        StringBuilder s2 = new StringBuilder("Button = [");

                        for (int i = 0; i < AvgButtonList.Count; i++)
                        {
                            s2.AppendFormat("{0} ", AvgButtonList[i].Value);
                        }
                        s2.AppendFormat("]");
                        s.AppendLine(string.Format("Result: Out of range occurrences = {0}; Min Baseline = {1:0.###} at [{2} {3}]; Max Baseline = {4:0.###} at [{5} {6}]; {7}",
                        this.BadPixCount, MinBaseline, MinBaselineX, MinBaselineY, MaxBaseline, MaxBaselineX, MaxBaselineY, s2));
                    }
                }
                else
                    s.AppendLine("No results");

                s.AppendLine();

                s.AppendLine(string.Format("Pixel difference matrix [{0} {1}]", numCol - 1, numRow - 1));
                GenerateMatrixLog(this.DiffMatrix, s);
                s.AppendLine();

                s.AppendLine(string.Format("Pixel uniformity variation matrix [{0} {1}]", numCol - 1, numRow - 1));
                GenerateMatrixLog(this.PixelVariationMatrix, s);
                s.AppendLine();

                s.AppendLine(string.Format("Pixel raw matrix [{0} {1}]", numCol, numRow));
                GenerateMatrixLog(this.PixelRawMatrix, s);

                // RawButtonList must not be null here; its count decides whether a button line
                // follows the raw matrix.
                if (RawButtonList.Count != 0)
                {
                    StringBuilder s2 = new StringBuilder("Button raw = [ ");

                    for (int i = 0; i < RawButtonList.Count; i++)
                    {
                        s2.AppendFormat("{0} ", RawButtonList[i].Value);
                    }
                    s2.AppendFormat("]");
                    s.AppendLine(string.Format("{0}", s2));
                }

                s.AppendLine();

                if (Criteria.UseOffset)
                {
                    s.AppendLine(string.Format("Pixel offset matrix [{0} {1}]", numCol, numRow));
                    GenerateMatrixLog(this.PixelOffsetMatrix, s);
                    if (OffsetButtonList.Count != 0)
                    {
                        StringBuilder s2 = new StringBuilder("Button offset = [ ");

                        for (int i = 0; i < OffsetButtonList.Count; i++)
                        {
                            s2.AppendFormat("{0} ", OffsetButtonList[i].Value);
                        }
                        s2.AppendFormat("]");
                        s.AppendLine(string.Format("{0}", s2));
                   }
                    s.AppendLine();
                }

                // The folder is LogFolder/UnitTestPixelTest/<timestamp>-(<config name>). It uses
                // the project file name when AlravikProject is set and the ITBB config file name
                // otherwise.
                string logFolder = Path.Combine(Logger.LogFolder, "UnitTestPixelTest");
                string configName;

                if (TouchDevice.AlravikProject != null)
                    configName = String.Format("{0}-({1})", dateString, Path.GetFileName(TouchDevice.AlravikProject.FileName));
                else
                    configName = String.Format("{0}-({1})", dateString, Path.GetFileName(TouchDevice.ITBBCfgFile));

                string folder = Path.Combine(logFolder, configName);

                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                string dataFileName = String.Format("PixelUnitTest-({0}).csv", dateString);
                string dataFile = Path.Combine(folder, dataFileName);

                // Deleting first makes the appending StreamWriter start from an empty file.
                if (File.Exists(dataFile))
                {
                    File.Delete(dataFile);
                }

                using (StreamWriter output = new StreamWriter(dataFile, true))
                {
                    output.WriteLine(s);
                }


                string configFile;

                if (TouchDevice.AlravikProject != null)
                    configFile = Path.Combine(folder, Path.GetFileName(TouchDevice.AlravikProject.FileName));
                else
                    configFile = Path.Combine(folder, Path.GetFileName(TouchDevice.ITBBCfgFile));

                // The configuration is copied once per folder; an existing copy ends the method.
                if (File.Exists(configFile))
                    return;

                // The check runs on the destination path, which has the source's file name.
                // Project files are written by copying and saving the current package; anything
                // else is a plain file copy.
                if (Support.IsALRAVIKFile(configFile))
                {
                    Package configPackage = TouchDevice.AlravikProject.CopyCurrentTo(configFile);
                    TouchDevice.AlravikProject.SavePackage(configPackage);
                    configPackage.Flush();
                    configPackage.Close();
                }
                else
                {
                    File.Copy(TouchDevice.ITBBCfgFile, configFile);
                }
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to create pixel unit test log :{0}.", ex.Message);
            }
        }

        /// <summary>
        /// Stops the companion noise test and signals index 0 of Check's wait, so the worker is
        /// aborted and the run reports Aborted. The event stays set until a wait takes it or Reset
        /// clears it.
        /// </summary>
        public void StopTest()
        {
            NoiseTest.StopTest();
            _stopEvent.Set();
        }

        /// <summary>
        /// Puts the chip in a known state before sampling: a reset, then active mode forced and
        /// baseline off. A failed reset throws so the caller's retry loop handles it. Below SDTTP1,
        /// chips other than FP3_4__FP3_3 also get frequency hopping disabled and a frame rate of
        /// 25; that chip only gets baseline off.
        /// </summary>
        private void InitChipState(DataCollector collector)
        {
            if (TouchDevice.ProtocolVersion >= ProtocolVersion.SDTTP1)
            {
                if (!TouchDevice.ResetDevice())
                    throw new Exception("failed to reset device");

                // Force Active Mode
                TouchDevice.EnterForceActiveMode();

                TouchDevice.SetBaselineMode(BaselineMode.Off);
            }
            else
            {
                // Soft Reset 
                if (!TouchDevice.ResetDevice())
                    throw new Exception("failed to reset device");

                if (TouchDevice.ChipID != ChipID.FP3_4__FP3_3)
                {
                    // Disable Frequency hopping
                    TouchDevice.EnableFrequencyHopping(false, 0);

                    // Disable baseline
                    TouchDevice.SetBaselineMode(BaselineMode.Off);

                    // Force Active Mode
                    TouchDevice.EnterForceActiveMode();
                    TouchDevice.SetFrameRate(25);
                }
                else
                {
                    // Disable baseline
                    TouchDevice.SetBaselineMode(BaselineMode.Off);
                }
            }
        }

        /// <summary>
        /// Collects the averaged offset matrix on pre-SDTTP1 devices in up to three attempts. It
        /// returns true at once when offsets are disabled, leaving PixelOffsetMatrix untouched.
        /// Each attempt reinitialises the chip, enters the chip-specific offset mode and averages
        /// Criteria.SampleCount frames. A failed attempt is logged and the chip is recovered by a
        /// reset on SDTTP1 or later, or a hard reset otherwise; false means all three failed.
        /// </summary>
        private bool Fp3xGetPixelTestOffsetMatrix(DataCollector collector)
        {
            for (int retry = 3; retry > 0; retry--)
            {
                try
                {
                    if (Criteria.UseOffset)
                    {
                        uint dummy = 0;
                        InitChipState(collector);

                        if (TouchDevice.ChipID != ChipID.FP3_4__FP3_3)
                        {
                            // The value returned by the last ExecuteCommand is passed to
                            // GetAverageMatrix as its third argument.
                            dummy = collector.ExecuteCommand(() => TouchDevice.SetOffsetMode(), "Pixel test enter offset mode", 1000, 3);
                            dummy = collector.ExecuteCommand(() => TouchDevice.SetChannelOffset(0), "Pixel test set channel offset", 1000, 3);
                            if (TouchDevice.DataMode != DataMode.Raw)
                                TouchDevice.DataMode = DataMode.Raw;
                        }
                        else
                        {
                            dummy = collector.ExecuteCommand(() => TouchDevice.SetPixelOffsetMode(), "Pixel test enter offset mode", 1000, 3);
                         }
                        // OffsetButtonList goes to the collector with the request; it was created
                        // fresh by RunPixelTest.
                        PixelOffsetMatrix = collector.GetAverageMatrix(Criteria.SampleCount, Criteria.TimeoutPeriod, dummy, OffsetButtonList);
                    }
                    
                    return true; // exit for loop
                }
                catch (Exception ex)
                {
                    // An abort skips recovery; the runtime rethrows ThreadAbortException at the
                    // end of the catch, so the loop ends and the abort reaches RunPixelTest.
                    if (!(ex is ThreadAbortException))
                    {
                        Logger.AddError("{0} Retry...", ex.Message);

                        // Recover Chip
                        if (TouchDevice.ProtocolVersion >= ProtocolVersion.SDTTP1)
                        {
                            // Only reset, already init_state and SABI in the beginning of loop
                            TouchDevice.ResetDevice();
                        }
                        else
                        {
                            TouchDevice.HardResetDevice();
                        }
                                 
                        continue; // Move to next retry
                    }
                }
            }
            return false;  // All retried failed.
        }

        /// <summary>
        /// Rejects an ignore matrix whose outer count is not TxCount or whose first row's count is
        /// not RxCount. A 10 by 16 panel needs 10 lists of 16, because later code indexes it
        /// [row][col] over the whole panel. Running it before any device command means a mismatch
        /// fails the run without touching the chip.
        /// </summary>
        private void VerifyIgnoreMatrix()
        {
            if (Criteria.EnableIgnoreMatrix)
            {
                if (Criteria.IgnoreMatrix.Count == 0 ||
                    TouchDevice.Configuration.TouchConfig.TxCount != Criteria.IgnoreMatrix.Count ||
                    TouchDevice.Configuration.TouchConfig.RxCount != Criteria.IgnoreMatrix[0].Count)
                {
                    string message = String.Format("Ignore matrix size mismatch(must be {0} X {1})",
                                TouchDevice.Configuration.TouchConfig.TxCount,
                                TouchDevice.Configuration.TouchConfig.RxCount);
                    throw new Exception(message);
                }
            }
        }

        /// <summary>
        /// Worker body. It checks the panel size against the loaded project, creates fresh button
        /// lists for the collectors, collects data by the path the device supports, and evaluates
        /// it. Other failures set State to Failed with the message; an abort is only logged,
        /// because Check writes that outcome. The finally block signals completion in every case.
        /// </summary>
        private void RunPixelTest()
        {
            try
            {
                State = TestState.InProgress;

                if (TouchDevice.AlravikProject != null)
                {
                    if (TouchDevice.AlravikProject.Configuration.TouchConfig.TxCount !=
                    TouchDevice.Configuration.TouchConfig.TxCount ||
                    TouchDevice.AlravikProject.Configuration.TouchConfig.RxCount !=
                        TouchDevice.Configuration.TouchConfig.RxCount)
                    {
                        throw new Exception("Panel size in configuration file and device does not match");
                    }
                }

                // Fresh lists each run, since the collection paths add to them.
                OffsetButtonList = new List<TestPixel>();
                RawButtonList = new List<TestPixel>();
                AvgButtonList = new List<TestPixel>();

                // SDTTP1 and later get three attempts at a bridge or TouchFusion collection; older
                // devices use the FP3x path, which retries internally.
                if (TouchDevice.ProtocolVersion >= ProtocolVersion.SDTTP1)
                {
                    int retry = 3;
                    bool test_complete = false;

                    while (retry-- > 0)
                    {
                        try
                        {
                            if (TouchDevice.IsTormeVanBridge)
                            {
                                ITBBPixelTestDataCollection();
                                test_complete = true;
                                break;
                            }
                            else
                            {
                                if (TouchDevice.DataMode != DataMode.Raw)
                                    TouchDevice.DataMode = DataMode.Raw;

                                // Disable baseline
                                TouchDevice.SetBaselineMode(BaselineMode.Off);

                                TouchFusionPixelTestDataCollection();
                            }
                            test_complete = true;
                            break;
                        }
                        catch (Exception ex)
                        {
                            // Each failed attempt, an abort included, resets the device and
                            // restores raw mode before the next try.
                            TouchDevice.ResetDevice();
                            TouchDevice.DataMode = DataMode.Raw;
                            if (!(ex is ThreadAbortException))
                            {
                                Logger.AddError("{0}. Retry...", ex.Message);
                                continue; // move to next retry
                            }
                        }
                    }

                    // Reached after three failures; the outer catch turns this into a Failed
                    // result.
                    if (!test_complete)
                        throw new Exception("Unable to complete data collection");
                }
                else
                {
                    Fp3xPixelTestDataCollection();
                }

                // Runs only once data is in place; an exception here, such as a criteria list too
                // short to index, also lands in the Failed catch.
                GetTestResult();
            }
            catch (ThreadAbortException ex)
            {
                Logger.AddError("{0}", ex.Message);
            }
            catch (Exception ex)
            {
                Logger.AddError("Pixel test failed: {0}.", ex.Message);
                State = TestState.Failed;
                TestResult = string.Format("Failed: {0}.", ex.Message);
            }
            finally
            {
                _completeEvent.Set();
            }
        }

        /// <summary>
        /// Evaluates the held matrices in three passes. First each cell becomes raw minus offset
        /// and, unless collecting golden data or ignored, is checked against the baseline limits
        /// while the extremes are tracked. Then each 2x2 block's second difference is compared with
        /// the golden difference and tolerance, updating highlights. Last the buttons are judged,
        /// and State, TestResult and BinCode follow from the counts and the delta check.
        /// </summary>
        private void GetTestResult()
        {
            int minBaseline = int.MaxValue;
            int maxBaseline = int.MinValue;
            int minBaselineRow = 0;
            int minBaselineCol = 0;
            int maxBaselineRow = 0;
            int maxBaselineCol = 0;
            bool warning = false;
            bool deltaFail = false;

            // Based on the row and col corresponding to x&y, rather than tx rx
            List<List<TestPixel>> x_y_PixelAvgMatrix = new List<List<TestPixel>>();
            // Shape comes from PixelRawMatrix; with offsets on, PixelOffsetMatrix must be at least
            // as large.
            for (int row = 0; row < PixelRawMatrix.Count; row++)
            {
                List<TestPixel> pl = new List<TestPixel>();
                for (int col = 0; col < PixelRawMatrix[0].Count; col++)
                {
                    TestPixel pixel = new TestPixel();
                    // 4 marks a cell not yet judged; later steps lower it to 0 when it passes or
                    // set 1 or 5 on failure.
                    if (!IsGoldenPanelCollection)
                    {
                        pixel.Hightlight = 4;
                    }

                    if (Criteria.UseOffset)
                    {
                        pixel.Value = PixelRawMatrix[row][col].Value - PixelOffsetMatrix[row][col].Value;
                    }
                    else
                    {
                        pixel.Value = PixelRawMatrix[row][col].Value;
                    }

                    // Info is set only when both sequences exist; TxSeq is indexed by row and
                    // RxSeq by col.
                    if (TouchDevice.TxSeq != null && TouchDevice.RxSeq != null)
                        pixel.Info = String.Format("Row={0}, Col={1}, Tx={2}, Rx={3}, Value ={4}", row, col,
                            TouchDevice.TxSeq[row], TouchDevice.RxSeq[col], pixel.Value);

                    if (!IsGoldenPanelCollection)
                    {
                        // A cell with a non-zero ignore entry is neither judged nor considered for
                        // the minimum and maximum.
                        if (!Criteria.EnableIgnoreMatrix || Criteria.IgnoreMatrix[row][col].Value == 0)
                        {
                            // With limits 600 and 1000, a value of 1020 gets highlight 5 and one
                            // more bad count. The baseline bin code is added only once however
                            // many cells fail.
                            if (pixel.Value > Criteria.MaxBaselineThreshold || pixel.Value < Criteria.MinBaselineThreshold)
                            {
                                pixel.Hightlight = 5;
                                BadPixCount++;
                                if (!BinCode.Contains(ProductionConfig.BinCodePixelBaselineFail))
                                    BinCode.Add(ProductionConfig.BinCodePixelBaselineFail);
                            }

                            // Strict comparisons keep the first cell found in row-major order when
                            // values tie.
                            if (minBaseline > pixel.Value)
                            {
                                minBaseline = pixel.Value;
                                minBaselineRow = row;
                                minBaselineCol = col;
                            }

                            if (maxBaseline < pixel.Value)
                            {
                                maxBaseline = pixel.Value;
                                maxBaselineRow = row;
                                maxBaselineCol = col;
                            }
                        }
                        else
                        {
                            pixel.Hightlight = 4;
                        }
                    }

                    pl.Add(pixel);
                }
                x_y_PixelAvgMatrix.Add(pl);
            }

            PixelAvgMatrix = x_y_PixelAvgMatrix;
            MinBaseline = minBaseline;
            MaxBaseline = maxBaseline;

            if (TouchDevice.IsRotateFrame)
            {
                // In trace view, frame is row->y, col->x.
                // In conversion view, frame = col->y, row->x
                MinBaselineX = RowID[minBaselineCol];
                MinBaselineY = ColID[minBaselineRow];
                MaxBaselineX = RowID[maxBaselineCol];
                MaxBaselineY = ColID[maxBaselineRow];
            }
            else
            {
                MinBaselineX = RowID[minBaselineRow];
                MinBaselineY = ColID[minBaselineCol];
                MaxBaselineX = RowID[maxBaselineRow];
                MaxBaselineY = ColID[maxBaselineCol];
            }

            // Max 900 and min 700 give 200, which fails a delta threshold of 150; golden
            // collection skips this check.
            if (!IsGoldenPanelCollection && Math.Abs(MaxBaseline - MinBaseline) > Criteria.DeltaBaselineThreshold)
            {
                deltaFail = true;
                if (!BinCode.Contains(ProductionConfig.BinCodePixelBaselineDeltaFail))
                    BinCode.Add(ProductionConfig.BinCodePixelBaselineDeltaFail);
            }
           
           

            // Based on the row and col corresponding to x&y, rather than tx rx
            DiffMatrix = new List<List<TestPixel>>();
            PixelVariationMatrix = new List<List<double>>();
            // Stops one short in each direction because each entry uses its right, lower and
            // lower-right neighbours, so a 10 by 16 average matrix yields a 9 by 15 difference
            // matrix.
            for (int row = 0; row <PixelAvgMatrix.Count-1 ; row++)
            {
                List<TestPixel> pl = new List<TestPixel>();
                List<double> pv = new List<double>();
                for (int col = 0; col < PixelAvgMatrix[0].Count - 1; col++)
                {
                    TestPixel pixel = new TestPixel();

          
                    // Second difference of the block, |(A[r+1][c+1]-A[r+1][c]) -
                    // (A[r][c+1]-A[r][c])|; the block [[10,12],[11,15]] gives |(15-11)-(12-10)| =
                    // 2.
                    pixel.Value = Math.Abs(this.PixelAvgMatrix[row + 1][col + 1].Value - this.PixelAvgMatrix[row + 1][col].Value -
                            (this.PixelAvgMatrix[row][col + 1].Value - this.PixelAvgMatrix[row][col].Value));

                    if (!IsGoldenPanelCollection)
                    {
                        // GoldenDiffMatrix and ToleranceMatrix share this [row][col] index, so
                        // both must cover at least (rows-1) by (cols-1).
                        double diffValue = pixel.Value - Criteria.GoldenDiffMatrix[row][col].Threshold;
                        diffValue = Math.Round(diffValue, 3);

                        // A block is judged only when none of its four cells is ignored.
                        if (!Criteria.EnableIgnoreMatrix || 
                            (Criteria.IgnoreMatrix[row][col].Value == 0 &&
                             Criteria.IgnoreMatrix[row + 1][col].Value == 0 &&
                             Criteria.IgnoreMatrix[row][col + 1].Value == 0 &&
                             Criteria.IgnoreMatrix[row + 1][col + 1].Value == 0))
                        {
                            // A difference of 2 with golden 1.5 and tolerance 0.3 leaves 0.5 >
                            // 0.3. The block's top-left average cell and the difference cell both
                            // get highlight 1, and the bad count rises.
                            if (Math.Abs(diffValue) > Criteria.ToleranceMatrix[row][col].Threshold)
                            {
                                this.PixelAvgMatrix[row][col].Hightlight = 1;
                                pixel.Hightlight = 1;
                                BadPixCount++;
                                if (!BinCode.Contains(ProductionConfig.BinCodePixelInnerFail))
                                    BinCode.Add(ProductionConfig.BinCodePixelInnerFail);
                            }
                            else if (this.PixelAvgMatrix[row][col].Hightlight != 5)
                            {
                                this.PixelAvgMatrix[row][col].Hightlight = 0;  //if current test item fail, but previous test item pass, still highlight current fail item.
                            }
                        }
                        else
                        {
                            // For a skipped block the top-left cell still drops from 4 to 0,
                            // unless it failed baseline or is itself ignored, so an ignored
                            // neighbour does not leave it marked unjudged.
                            if (this.PixelAvgMatrix[row][col].Hightlight != 5)
                            {
                                if (!Criteria.EnableIgnoreMatrix || Criteria.IgnoreMatrix[row][col].Value == 0)
                                {
                                    this.PixelAvgMatrix[row][col].Hightlight = 0;
                                }
                            }
                        }           

                        // Each average cell is otherwise cleared only through the block it heads.
                        // The last column, last row and bottom-right corner head no block, so
                        // these three checks clear them from the neighbouring blocks, keeping
                        // baseline failures and ignored cells as they are.
                        if (col == this.PixelAvgMatrix[0].Count - 2 && this.PixelAvgMatrix[row][col + 1].Hightlight != 5)
                        {
                            if (!Criteria.EnableIgnoreMatrix || Criteria.IgnoreMatrix[row][col + 1].Value == 0)
                            {
                                this.PixelAvgMatrix[row][col + 1].Hightlight = 0;
                            }
                        }

                        if (row == this.PixelAvgMatrix.Count - 2 && this.PixelAvgMatrix[row + 1][col].Hightlight != 5)
                        {
                            if (!Criteria.EnableIgnoreMatrix || Criteria.IgnoreMatrix[row + 1][col].Value == 0)
                            {
                                this.PixelAvgMatrix[row + 1][col].Hightlight = 0;
                            }
                        }

                        if (col == this.PixelAvgMatrix[0].Count - 2 && row == this.PixelAvgMatrix.Count - 2 &&
                            this.PixelAvgMatrix[row + 1][col + 1].Hightlight != 5)
                        {
                            if (!Criteria.EnableIgnoreMatrix || Criteria.IgnoreMatrix[row + 1][col + 1].Value == 0)
                            {
                                this.PixelAvgMatrix[row + 1][col + 1].Hightlight = 0;
                            }
                        }

                        // Variation rows receive values only outside golden collection.
                        pv.Add(diffValue);
                    }
                        
                    
                    pl.Add(pixel);
                }
                DiffMatrix.Add(pl);
                PixelVariationMatrix.Add(pv);
            }

            // collect button value
            bool deltaButtonFail = false;
            // buf gathers the judged button values for the result text.
            StringBuilder buf = new StringBuilder("Button = [ ");
            for (int i = 0; i < RawButtonList.Count; i++)
            {
                TestPixel p = new TestPixel();

                // With offsets in use the offset list needs an entry at each raw index.
                if (Criteria.UseOffset)
                {
                    p.Value = RawButtonList[i].Value - OffsetButtonList[i].Value;
                }
                else
                {
                    p.Value = RawButtonList[i].Value;
                }

                // Bridge devices judge each button against its own golden value and tolerance:
                // golden 500, tolerance 8 and value 510 fail because 10 > 8. Other devices reuse
                // the pixel baseline limits.
                if (TouchDevice.IsTormeVanBridge)
                {
                    if (Math.Abs(p.Value - Criteria.ButtonGoldenValues[i].Threshold) > Criteria.ButtonTolerance[i].Threshold)
                    {
                        p.Hightlight = 1;
                        deltaButtonFail = true;
                    }
                }
                else
                {
                    if (p.Value > Criteria.MaxBaselineThreshold || p.Value < Criteria.MinBaselineThreshold)
                    {
                        p.Hightlight = 1;
                        deltaButtonFail = true;
                    }
                }

                buf.AppendFormat("{0} ", p.Value);
                AvgButtonList.Add(p);
            }
            buf.AppendFormat("]");

            // Golden collection passes or fails on the noise test alone; on failure every average
            // cell gets highlight 1 so the whole panel shows as failed.
            if (IsGoldenPanelCollection)
            {
                if (NoiseTest.State == TestState.Passed)
                {
                    State = TestState.Passed;
                    TestResult = "Pixel difference matrix collected";
                }
                else
                {
                    State = TestState.Failed;
                    TestResult = "Noise level exceeded limits.";
                    for (int row = 0; row < PixelAvgMatrix.Count; row++)
                    {
                        for (int col = 0; col < PixelAvgMatrix[0].Count; col++)
                        {
                            PixelAvgMatrix[row][col].Hightlight = 1;
                        }
                    }
                }
            }
            else
            {
                string baselineResult;

                // Button text is included only when buttons were judged.
                if (AvgButtonList.Count > 0)
                {
                    baselineResult = string.Format(
                                      "maximum baseline = {0} at [{1} {2}]; " +
                                      "minimum baseline = {3} at [{4} {5}]; delta baseline = {6}. {7}. " +
                                      "Allowed maximum, minimum and delta baseline are {8}, {9} and {10}.",
                                      MaxBaseline, MaxBaselineX, MaxBaselineY,
                                      MinBaseline, MinBaselineX, MinBaselineY, Math.Abs(MaxBaseline - MinBaseline), buf.ToString(),
                                      Criteria.MaxBaselineThreshold, Criteria.MinBaselineThreshold, Criteria.DeltaBaselineThreshold);
                }
                else
                {
                    baselineResult = string.Format(
                      "maximum baseline = {0} at [{1} {2}]; " +
                      "minimum baseline = {3} at [{4} {5}]; delta baseline = {6}. " +
                      "Allowed maximum, minimum and delta baseline are {7}, {8} and {9}.",
                      MaxBaseline, MaxBaselineX, MaxBaselineY,
                      MinBaseline, MinBaselineX, MinBaselineY, Math.Abs(MaxBaseline - MinBaseline),
                      Criteria.MaxBaselineThreshold, Criteria.MinBaselineThreshold, Criteria.DeltaBaselineThreshold);                
                }

                // A pass needs no bad cell, no delta failure and no button failure.
                if (BadPixCount == 0 && !deltaFail && !deltaButtonFail)
                {
                    if (warning == true)    // have warning
                    {
                        State = TestState.Warning;
                        TestResult = string.Format("Passed with warning. {0}",  baselineResult);
                    }
                    else   // no warning
                    {
                        State = TestState.Passed;
                        TestResult = string.Format("Passed. {0}",  baselineResult);
                    }
                }
                else
                {
                    State = TestState.Failed;

                    // Three bad cells plus a delta failure build "3 out of range occurrences.
                    // Baseline delta failed. " ahead of the baseline summary.
                    string detail = " ";
                    if (BadPixCount > 0)
                    {
                        detail = string.Format("{0} out of range occurrences. ", BadPixCount);
                    }

                    if (deltaButtonFail)
                    {
                        detail = string.Format("{0}Button test failed. ", detail);
                        BinCode.Add(ProductionConfig.BinCodePixelButtonFail);
                    }

                    if (deltaFail)
                    {
                        detail = string.Format("{0}Baseline delta failed. ", detail);
                    }
                    TestResult = string.Format("Failed. {0}{1}", detail, baselineResult);
                }
            }
        }

        /// <summary>
        /// Collection path for devices below SDTTP1. It validates the ignore matrix and gets the
        /// offset matrix, then makes up to three attempts to reinitialise the chip and sample raw
        /// frames, handing RawButtonList to the collector. The sample frames feed the noise test
        /// before they are averaged into PixelRawMatrix.
        /// </summary>
        private void Fp3xPixelTestDataCollection()
        {
            DataCollector collector = new DataCollector(TouchDevice, ProductionConfig.Globals.UseCalibIDReport,
                                            ProductionConfig.Globals.DiscardFirstNRawFrames);    
            List<List<List<int>>> matrixList = null;

            VerifyIgnoreMatrix();

            if (!Fp3xGetPixelTestOffsetMatrix(collector))
            {
                throw new Exception("Unable to collect offset matrix");
            }

            int retry = 3;
            bool test_complete = false;

            while (retry-- > 0)
            {
                try
                {
                    InitChipState(collector);
                    if (TouchDevice.DataMode != DataMode.Raw)
                        TouchDevice.DataMode = DataMode.Raw;

                    matrixList = collector.GetSampleMatrix(Criteria.SampleCount,
                                        Criteria.TimeoutPeriod,
                                        300, RawButtonList);
                    test_complete = true;
                }
                catch (Exception ex)
                {
                    if (!(ex is ThreadAbortException))
                    {
                        Logger.AddError("{0} Retry...", ex.Message);

                        // Recover Chip
                        if (TouchDevice.ProtocolVersion >= ProtocolVersion.SDTTP1)
                        {
                            // Only reset, already init_state and SABI in the beginning of loop
                            TouchDevice.ResetDevice();
                        }
                        else
                        {
                            TouchDevice.HardResetDevice();
                        }

                        continue; // Move to next retry
                    }
                    continue;
                }
                // Reached only after a successful attempt; failed ones continue to the next.
                break;
            }

            // All three attempts failed; RunPixelTest turns the exception into a Failed result.
            if (!test_complete)
            {
                throw new Exception("Unable to complete data collection");
            }

             // Noise is computed on the individual frames, before they are averaged into
             // PixelRawMatrix.
             if (Criteria.EnableIgnoreMatrix)
             {
                 NoiseTest.CalculateNoiseTestResult(matrixList, Criteria.IgnoreMatrix);
             }
             else
             {
                 NoiseTest.CalculateNoiseTestResult(matrixList, null);
             }

            PixelRawMatrix = GetAverageMatrix(matrixList);

        }

        /// <summary>
        /// Averages same-shaped sample frames cell by cell, taking row and column counts from the
        /// first frame; an empty list throws. Math.Round rounds halves to even, so samples 10 and
        /// 11 give 10.5 and round to 10, while 10, 11, 11 give about 10.67 and round to 11.
        /// </summary>
        private List<List<TestPixel>> GetAverageMatrix(List<List<List<int>>> matrixList)
        {
            List<List<TestPixel>> averageMatrix = new List<List<TestPixel>>();

            for (int row = 0; row < matrixList[0].Count; row++)
            {
                List<TestPixel> r = new List<TestPixel>();
                for (int col = 0; col < matrixList[0][0].Count; col++)
                {
                    double sum = 0;
                    int sample;
                    for (sample = 0; sample < matrixList.Count; sample++)
                    {
                        sum += matrixList[sample][row][col];
                    }
                    TestPixel p = new TestPixel();
                    p.Value = (int)Math.Round(sum / matrixList.Count);
                    r.Add(p);
                }
                averageMatrix.Add(r);
            }

            return averageMatrix;
        }

        /// <summary>
        /// Collection path for SDTTP1 devices without the bridge. It sends a production pixel
        /// command and samples the frames it produces, first for offsets when enabled and then for
        /// raw data. Button values are read from the averaged matrices at each button's mapped
        /// cell. The noise test uses the raw frames, which matrixList holds by the end.
        /// </summary>
        private void TouchFusionPixelTestDataCollection()
        {
            DataCollector collector = new DataCollector(TouchDevice, ProductionConfig.Globals.UseCalibIDReport,
                                   ProductionConfig.Globals.DiscardFirstNRawFrames);
            List<List<List<int>>> matrixList = null;

            VerifyIgnoreMatrix();

            // Production Reserved Command for Pixel Test
            if (Criteria.UseOffset)
            {
                TouchDevice.TouchFusionPixelTest(MTPCommandID.PixelOffsetTest, Criteria.SampleCount,
                            Criteria.TimeoutPeriod, 0L);
                matrixList = collector.GetSampleMatrix(Criteria.SampleCount,
                            Criteria.TimeoutPeriod, 300, null);
                PixelOffsetMatrix = GetAverageMatrix(matrixList);

                for (int i = 0; i < TouchDevice.NumOfButtons; i++)
                {
                    int row = GetButtonPanelRow(i);
                    int col = GetButtonPanelCol(i);

                    if (col >= 0 && row >= 0)
                    {
                        TestPixel p = new TestPixel();
                        p.Value = PixelOffsetMatrix[row][col].Value;
                        OffsetButtonList.Add(p);
                    }
                }
            }
            else
            {
                // GetTestResult subtracts offsets only when UseOffset is set, so a null matrix
                // here is not read.
                PixelOffsetMatrix = null;
            }

            TouchDevice.TouchFusionPixelTest(MTPCommandID.PixelTest, Criteria.SampleCount, Criteria.TimeoutPeriod, 0L);
            matrixList = collector.GetSampleMatrix(Criteria.SampleCount,
                        Criteria.TimeoutPeriod, 300, null);
            PixelRawMatrix = GetAverageMatrix(matrixList);

            for (int i = 0; i < TouchDevice.NumOfButtons; i++)
            {
                int row = GetButtonPanelRow(i);
                int col = GetButtonPanelCol(i);

                if (col >= 0 && row >= 0)
                {
                    TestPixel p = new TestPixel();
                    p.Value = PixelRawMatrix[row][col].Value;
                    RawButtonList.Add(p);
                }
            }

            if (Criteria.EnableIgnoreMatrix)
            {
                NoiseTest.CalculateNoiseTestResult(matrixList, Criteria.IgnoreMatrix);
            }
            else
            {
                NoiseTest.CalculateNoiseTestResult(matrixList, null);
            }
           
        }

        /// <summary>
        /// Bridge path with three production commands, each carrying the sample count. The first
        /// result goes only to the noise test, the second becomes the offset matrix when offsets
        /// are on, and the third becomes the raw matrix. The offset and raw button lists are handed
        /// to the device call along with their commands.
        /// </summary>
        private void ITBBPixelTestDataCollection()
        {
            VerifyIgnoreMatrix();

            string testCmd = String.Format("productionTest 0x80 {0}", Criteria.SampleCount);
            List<List<TestPixel>> matrix = TouchDevice.ITBBProductionTest(testCmd, Criteria.TimeoutPeriod, null);

            if (Criteria.EnableIgnoreMatrix)
            {
                NoiseTest.CalculateNoiseTestResult(matrix, Criteria.IgnoreMatrix);
            }
            else
            {
                NoiseTest.CalculateNoiseTestResult(matrix, null);
            }

            if (Criteria.UseOffset)
            {
                testCmd = String.Format("productionTest 0x20 {0}", Criteria.SampleCount);
                PixelOffsetMatrix = TouchDevice.ITBBProductionTest(testCmd, Criteria.TimeoutPeriod, OffsetButtonList);
            }
            else
            {
                PixelOffsetMatrix = null;
            }

            testCmd = String.Format("productionTest 0x40 {0}", Criteria.SampleCount);
            PixelRawMatrix = TouchDevice.ITBBProductionTest(testCmd, Criteria.TimeoutPeriod, RawButtonList);
        }

        /// <summary>
        /// Finds the panel row of discrete button i. Bits 8 to 14 of its Number, minus one, give a
        /// Tx channel, and the first matching Tx entry with a used number gives the row. A Number
        /// of 0x0305 gives channel 3 - 1 = 2. Returns -1 when nothing matches, which callers use to
        /// skip the button.
        /// </summary>
        private int GetButtonPanelRow(int i)
        {
            int channel = (TouchDevice.Configuration.TouchConfig.DiscreteButtons[i].Number >> 8 & 0x7f) - 1;

            foreach (Channels c in TouchDevice.Configuration.TouchConfig.TxArray)
            {
                if (c.Channel == channel  && c.Number != 255) // unused Tx/Rx are saved as 255 in the configuration file
                {
                    return c.Number;
                }
            }

            return -1;
        }

        /// <summary>
        /// Same lookup for the column, using the low seven bits and the Rx array; a Number of
        /// 0x0305 gives channel 5 - 1 = 4.
        /// </summary>
        private int GetButtonPanelCol(int i)
        {
            int channel = (TouchDevice.Configuration.TouchConfig.DiscreteButtons[i].Number & 0x7f) - 1;

            foreach (Channels c in TouchDevice.Configuration.TouchConfig.RxArray)
            {
                if (c.Channel == channel && c.Number != 255) // unused Tx/Rx are saved as 255 in the configuration file
                {
                    return c.Number;
                }
            }

            return -1;
        }

        /// <summary>
        /// Nulls every matrix and list through their setters so bound views update; UnitTest and
        /// PrintUnitTestResult need them filled again before use.
        /// </summary>
        private void ClearMatrix()
        {
            PixelRawMatrix = null;

            PixelOffsetMatrix = null;

            PixelAvgMatrix = null;

            DiffMatrix = null;

            OffsetButtonList = null;

            AvgButtonList = null;

            RawButtonList = null;

            PixelVariationMatrix = null;
        
        }

    }
}
