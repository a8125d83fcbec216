/*
 * Runs a touch-panel open/shorts production test on a worker thread and judges the averaged panel
 * matrices against per-cell uniformity limits and per-button limits. Check picks the worker by
 * chip type, starts it, and waits on four signals: stop, completion, chip reset and USB loss. When
 * the worker does not finish, the signal that fired decides the final state. The worker calls
 * DoTest for drive and/or sense mode; DoTest collects offset and data matrices through a
 * bridge-command path, a TouchFusion path or the older Fp3x retry path, then hands the data matrix
 * to GetTestResult for offset subtraction, uniformity, variation and button checks. UnitTest
 * replays supplied matrices through GetTestResult and writes a CSV report, while Reset clears
 * matrices, lists, bin codes and signals before a run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Runtime.CompilerServices;
using TouchController;
using Shared;
using System.Windows;
using System.IO;
using System.Xml.Serialization;
using System.IO.Packaging;
using System.Windows.Markup;
using System.Globalization;

namespace Test
{
    public class OpenShortsTest : TestBase
    {
        /// <summary>
        /// Backing fields for the data file path properties; each is exposed through a notifying
        /// property below.
        /// </summary>
        private string _driveOffsetDataFile;
        private string _driveDataFile;
        private string _senseOffsetDataFile;
        private string _senseDataFile;
        /// <summary>
        /// Matrices are lists of rows indexed [row][col]. GetTestResult maps a row to an entry of
        /// TxSeq and a column to an entry of RxSeq, and reads every row only up to the width of row
        /// 0.
        /// </summary>
        private List<List<Shared.TestPixel>> _driveRawMatrix;
        private List<List<Shared.TestPixel>> _senseRawMatrix;
        private List<List<Shared.TestPixel>> _driveAvgMatrix;
        private List<List<Shared.TestPixel>> _driveOffsetMatrix;
        private List<List<Shared.TestPixel>> _senseAvgMatrix;
        private List<List<Shared.TestPixel>> _senseOffsetMatrix;
        /// <summary>
        /// Button lists run in parallel by index: average entry k is built from raw entry k, minus
        /// offset entry k when offsets are used. So with offsets enabled, the offset list needs at
        /// least as many entries as the raw list.
        /// </summary>
        private List<Shared.TestPixel> _driveRawButtonList;
        private List<Shared.TestPixel> _driveAvgButtonList;
        private List<Shared.TestPixel> _driveOffsetButtonList;
        private List<Shared.TestPixel> _senseRawButtonList;
        private List<Shared.TestPixel> _senseAvgButtonList;
        private List<Shared.TestPixel> _senseOffsetButtonList;
        /// <summary>
        /// Min/max holders that Reset clears and reuses rather than replacing, so an object handed
        /// out earlier stays the live one.
        /// </summary>
        private MinMaxInfo _driveMinMaxInfo;
        private MinMaxInfo _senseMinMaxInfo;
        /// <summary>
        /// Thread started by Check to run RunOpenShortsTest or RunShortsTest. It is a background
        /// thread, and Check aborts it if it is still alive after the wait ends.
        /// </summary>
        private Thread _worker;
        /// <summary>
        /// The completion signal is set in the finally block of both run methods; the stop signal
        /// is set by StopTest. Both auto-reset, so one Set releases a single waiter, and a Set
        /// nobody consumes stays pending until Reset clears it.
        /// </summary>
        protected AutoResetEvent _completeEvent;
        protected AutoResetEvent _stopEvent;
        /// <summary>
        /// Built once in Check. The array order fixes the index WaitAny returns: 0 stop, 1
        /// completion, 2 device system-ready (chip reset), 3 USB unexpected disconnect.
        /// </summary>
        protected WaitHandle[] _waitHandles;

        public OpenShortsTest(Device device, bool isGoldenPanelCollection)
            : base()
        {
            this.IsGoldenPanelCollection = isGoldenPanelCollection;
            this._completeEvent = new AutoResetEvent(false);
            this._stopEvent = new AutoResetEvent(false);
            this.TouchDevice = device;
            // NoiseTest and both events must exist before Reset runs, because Reset calls
            // NoiseTest.Reset and resets these events and the device's events.
            this.NoiseTest = new NoiseTest(device);
            this.Reset();
        }

        /// <summary>
        /// Gets or sets a value indicating whether this is a golden panel collection.
        /// </summary>
        public bool IsGoldenPanelCollection { get; set; }

        /// <summary>
        /// Gets the pass criteria.
        /// </summary>
        public TouchController.OpenShortsTestConfig Criteria
        {
            // Returns null when no production configuration is set. Check, the collection methods,
            // GetTestResult and the report all read it without a null check, so ProductionConfig
            // must be assigned before any run.
            get
            {
                if (this.ProductionConfig != null)
                    return this.ProductionConfig.OpenShortsTestConfig;

                return null;
            }
        }
        /// <summary>
        /// Gets or sets the drive offset data file.
        /// </summary>
        /// <value>The drive offset data file.</value>
        public string DriveOffsetDataFile
        {
            // This setter and the similar ones below raise a change notification only when a
            // different reference is assigned. Mutating a list or matrix in place and assigning
            // the same object again notifies no one.
            get { return this._driveOffsetDataFile; }
            set
            {
                if (this._driveOffsetDataFile != value)
                {
                    this._driveOffsetDataFile = value;
                    this.OnPropertyChanged("DriveOffsetDataFile");
                }
            }
        }
        /// <summary>
        /// Gets or sets the sense data file.
        /// </summary>
        /// <value>The sense data file.</value>
        public string SenseDataFile
        {
            get { return this._senseDataFile; }
            set
            {
                if (this._senseDataFile != value)
                {
                    this._senseDataFile = value;
                    this.OnPropertyChanged("SenseDataFile");
                }
            }
        }
        /// <summary>
        /// Gets or sets the sense offset data file.
        /// </summary>
        /// <value>The sense offset data file.</value>
        public string SenseOffsetDataFile
        {
            get { return this._senseOffsetDataFile; }
            set
            {
                if (this._senseOffsetDataFile != value)
                {
                    this._senseOffsetDataFile = value;
                    this.OnPropertyChanged("SenseOffsetDataFile");
                }
            }
        }
        /// <summary>
        /// Gets or sets the drive data file.
        /// </summary>
        /// <value>The drive data file.</value>
        public string DriveDataFile
        {
            get { return this._driveDataFile; }
            set
            {
                if (this._driveDataFile != value)
                {
                    this._driveDataFile = value;
                    this.OnPropertyChanged("DriveDataFile");
                }
            }
        }

        /// <summary>
        /// Gets or sets the drive raw matrix.
        /// </summary>
        /// <value>The drive raw matrix.</value>
        public List<List<Shared.TestPixel>> DriveRawMatrix
        {
            get { return this._driveRawMatrix; }
            set
            {
                if (this._driveRawMatrix != value)
                {
                    this._driveRawMatrix = value;
                    this.OnPropertyChanged("DriveRawMatrix");
                }
            }
        }

        /// <summary>
        /// Gets or sets the sense raw matrix.
        /// </summary>
        /// <value>The sense raw matrix.</value>
        public List<List<Shared.TestPixel>> SenseRawMatrix
        {
            get { return this._senseRawMatrix; }
            set
            {
                if (this._senseRawMatrix != value)
                {
                    this._senseRawMatrix = value;
                    this.OnPropertyChanged("SenseRawMatrix");
                }
            }
        }

        /// <summary>
        /// Gets or sets the average drive matrix.
        /// </summary>
        /// <value>The average drive matrix.</value>
        public List<List<Shared.TestPixel>> DriveAvgMatrix
        {
            get { return this._driveAvgMatrix; }
            set
            {
                if (this._driveAvgMatrix != value)
                {
                    this._driveAvgMatrix = value;
                    this.OnPropertyChanged("DriveAvgMatrix");
                }
            }
        }

        /// <summary>
        /// Per-cell variation: the cell's rounded uniformity minus the golden uniformity threshold
        /// for that cell, rounded to three decimals. GetTestResult fills it; its setter raises no
        /// notification.
        /// </summary>
        public List<List<double>> DriveVariationMatrix { get; set; }

        /// <summary>
        /// Per-cell uniformity: (cell value − average of non-ignored cells) / that average, rounded
        /// to three decimals.
        /// </summary>
        public List<List<double>> DriveUniformityMatrix { get; set; }

        /// <summary>
        /// Count of non-ignored drive cells whose absolute variation exceeds that cell's tolerance.
        /// GetTestResult sets it to 0 before counting, and ClearMatrix also zeroes it.
        /// </summary>
        public int BadDriveUniformityPixelCount { get; set; }

        public List<List<Shared.TestPixel>> DriveOffsetMatrix
        {
            get { return this._driveOffsetMatrix; }
            set
            {
                if (this._driveOffsetMatrix != value)
                {
                    this._driveOffsetMatrix = value;
                    this.OnPropertyChanged("DriveOffsetMatrix");
                }
            }
        }

        public List<Shared.TestPixel> DriveRawButtonList
        {
            get { return this._driveRawButtonList; }
            set
            {
                if (this._driveRawButtonList != value)
                {
                    this._driveRawButtonList = value;
                    this.OnPropertyChanged("DriveRawButtonList");
                }
            }
        }

        public List<Shared.TestPixel> DriveAvgButtonList
        {
            get { return this._driveAvgButtonList; }
            set
            {
                if (this._driveAvgButtonList != value)
                {
                    this._driveAvgButtonList = value;
                    // Listeners are notified under the name DriveButtonList, not under this
                    // property's own name.
                    this.OnPropertyChanged("DriveButtonList");
                }
            }
        }

        public List<Shared.TestPixel> DriveOffsetButtonList
        {
            get { return this._driveOffsetButtonList; }
            set
            {
                if (this._driveOffsetButtonList != value)
                {
                    this._driveOffsetButtonList = value;
                    this.OnPropertyChanged("DriveOffsetButtonList");
                }
            }
        }

        /// <summary>
        /// Gets or sets the average sense matrix.
        /// </summary>
        /// <value>The average sense matrix.</value>
        public List<List<Shared.TestPixel>> SenseAvgMatrix
        {
            get { return this._senseAvgMatrix; }
            set
            {
                if (this._senseAvgMatrix != value)
                {
                    this._senseAvgMatrix = value;
                    this.OnPropertyChanged("SenseAvgMatrix");
                }
            }
        }

        public List<List<double>> SenseVariationMatrix { get; set; }

        public List<List<double>> SenseUniformityMatrix { get; set; }

        public int BadSenseUniformityPixelCount { get; set; }

        public List<List<Shared.TestPixel>> SenseOffsetMatrix
        {
            get { return this._senseOffsetMatrix; }
            set
            {
                if (this._senseOffsetMatrix != value)
                {
                    this._senseOffsetMatrix = value;
                    this.OnPropertyChanged("SenseOffsetMatrix");
                }
            }
        }

        public List<Shared.TestPixel> SenseRawButtonList
        {
            get { return this._senseRawButtonList; }
            set
            {
                if (this._senseRawButtonList != value)
                {
                    this._senseRawButtonList = value;
                    this.OnPropertyChanged("SenseRawButtonList");
                }
            }
        }

        public List<Shared.TestPixel> SenseAvgButtonList
        {
            get { return this._senseAvgButtonList; }
            set
            {
                if (this._senseAvgButtonList != value)
                {
                    this._senseAvgButtonList = value;
                    // Listeners are notified under the name SenseButtonList, not under this
                    // property's own name.
                    this.OnPropertyChanged("SenseButtonList");
                }
            }
        }

        public List<Shared.TestPixel> SenseOffsetButtonList
        {
            get { return this._senseOffsetButtonList; }
            set
            {
                if (this._senseOffsetButtonList != value)
                {
                    this._senseOffsetButtonList = value;
                    this.OnPropertyChanged("SenseOffsetButtonList");
                }
            }
        }

        /// <summary>
        /// Gets or sets the drive min max info.
        /// </summary>
        /// <value>The drive min max info.</value>
        public MinMaxInfo DriveMinMaxInfo
        {
            get { return this._driveMinMaxInfo; }
            set
            {
                if (this._driveMinMaxInfo != value)
                {
                    this._driveMinMaxInfo = value;
                    this.OnPropertyChanged("DriveMinMaxInfo");
                }
            }
        }

        /// <summary>
        /// Gets or sets the sense min max info.
        /// </summary>
        /// <value>The sense min max info.</value>
        public MinMaxInfo SenseMinMaxInfo
        {
            get { return this._senseMinMaxInfo; }
            set
            {
                if (this._senseMinMaxInfo != value)
                {
                    this._senseMinMaxInfo = value;
                    this.OnPropertyChanged("SenseMinMaxInfo");
                }
            }
        }

        /// <summary>
        /// Starts the test.
        /// </summary>
        public override void Check()
        {
            // If the device is not ready, the test fails here and no thread is started.
            if (!this.TouchDevice.IsDeviceReady)
            {
                this.State = TestState.Failed;
                this.TestResult = "Failed. Device is not connected.";
                return;
            }
            if (this._waitHandles == null)
            {
                // Because the array is built only on the first call, it keeps the device event
                // objects present at that time.
                this._waitHandles = new WaitHandle[4] { this._stopEvent, this._completeEvent, this.TouchDevice.SystemReadyEvent, this.TouchDevice.UsbUnexpectedDisconnectedEvent };
            }

            // Clearing the device signals before the worker starts means only a chip reset or USB
            // loss during this run can end the wait early.
            this.TouchDevice.SystemReadyEvent.Reset();
            this.TouchDevice.UsbUnexpectedDisconnectedEvent.Reset();
            // MTP chips run only the sense-mode shorts test. Other chips run a drive pass and then
            // a sense pass.
            if (this.TouchDevice.ChipID != Shared.ChipID.MTP)
            {
                this._worker = new Thread(new ThreadStart(this.RunOpenShortsTest));
            }
            else
            {
                this._worker = new Thread(new ThreadStart(this.RunShortsTest));
            }
            this._worker.IsBackground = true;
            this._worker.Start();
            // Waits at most Criteria.TimeoutPeriod milliseconds. If several handles are signaled,
            // WaitAny returns the lowest index, so a stop request wins over completion. On index 1
            // none of the branches below apply, and the State and TestResult written by the worker
            // stand.
            int timeOut = WaitHandle.WaitAny(this._waitHandles, (int)this.Criteria.TimeoutPeriod);
            if (this._worker.IsAlive)
            {
                // Abort raises ThreadAbortException in the worker. The collection loops stop
                // retrying on it, and the run methods catch it, log it and still set the
                // completion signal. Join then waits up to 500 ms for the thread to end.
                this._worker.Abort();
                this._worker.Join(500);
            }
            // Example: with TimeoutPeriod 30000 and no signal, WaitAny returns WaitTimeout. That
            // value matches none of 0, 2 or 3, so the result reads "Failed. Failed on timeout
            // (30000ms)."
            if (timeOut == WaitHandle.WaitTimeout)
            {
                this.State = TestState.Failed;
                this.TestResult = string.Format("Failed. Failed on timeout ({0}ms).", this.Criteria.TimeoutPeriod);
            }
            if (timeOut == 0)
            {
                this.State = TestState.Aborted;
                this.TestResult = "Aborted. Test was force stopped.";
            }
            else if (timeOut == 3)
            {
                this.State = TestState.Failed;
                this.TestResult = "Failed. USB lost connection.";
            }
            else if (timeOut == 2)
            {
                this.State = TestState.Failed;
                this.TestResult = "Failed. Chip reset unexpectedly.";
            }
        }

        /// <summary>
        ///  Unit test use
        /// </summary>
        /// <param name="driveOffsetMatrix"></param>
        /// <param name="driveMatrix"></param>
        /// <param name="senseOffsetMatrix"></param>
        /// <param name="senseMatrix"></param>
        public void UnitTest(List<List<Shared.TestPixel>> driveOffsetMatrix,
                             List<List<Shared.TestPixel>> driveMatrix,
                             List<List<Shared.TestPixel>> senseOffsetMatrix,
                             List<List<Shared.TestPixel>> senseMatrix,
                             List<Shared.TestPixel> driveOffsetButton,
                             List<Shared.TestPixel> driveRawButton,
                             List<Shared.TestPixel> senseOffsetButton,
                             List<Shared.TestPixel> senseRawButton)
        {
            // Judges supplied matrices with GetTestResult and collects nothing from the device.
            // ChipID, Criteria and the device configuration are still read, so TouchDevice and
            // ProductionConfig must be set.
            this.State = TestState.InProgress;
            TestState result1 = TestState.NotPerformed;
            TestState result2 = TestState.NotPerformed;

            // Reset runs first because it nulls every matrix and button list. The assignments
            // below then install the supplied data.
            this.Reset();
            this.DriveOffsetMatrix = driveOffsetMatrix;
            this.SenseOffsetMatrix = senseOffsetMatrix;
            this.DriveOffsetButtonList = driveOffsetButton;
            this.SenseOffsetButtonList = senseOffsetButton;
            this.DriveRawButtonList = driveRawButton;
            this.SenseRawButtonList = senseRawButton;
            // The average button lists start empty because GetTestResult appends one entry per raw
            // button to them.
            this.DriveAvgButtonList = new List<TestPixel>();
            this.SenseAvgButtonList = new List<TestPixel>();
            string driveResult;
            string senseResult;

            // GetTestResult subtracts the offset matrix from the supplied data matrix in place, so
            // the pixel values in the caller's driveMatrix and senseMatrix are changed.
            if (this.TouchDevice.ChipID != ChipID.MTP)
            {
                result1 = GetTestResult(Shared.PowerMode.Drive, driveMatrix, out driveResult);
                result2 = GetTestResult(Shared.PowerMode.Sense, senseMatrix, out senseResult);
                this.TestResult = string.Format("{0} {1}", driveResult, senseResult);
            }
            else
            {
                // On MTP the drive side is not judged and counts as Passed, so only the sense
                // result decides the state.
                result1 = TestState.Passed;
                result2 = GetTestResult(Shared.PowerMode.Sense, senseMatrix, out senseResult);
                this.TestResult = string.Format("{0}", senseResult);
            }

            // Failed outranks Warning, which outranks Passed. Example: a Passed drive result and a
            // Failed sense result give Failed.
            if ((result1 == TestState.Failed) || (result2 == TestState.Failed))
            {
                this.State = TestState.Failed;
            }
            else if ((result1 == TestState.Warning) || (result2 == TestState.Warning))
            {
                this.State = TestState.Warning;
            }
            else
            {
                this.State = TestState.Passed;
            }

            PrintUnitTestResult();
        }

        /// <summary>
        /// Builds a text report of the ignore matrix, threshold matrices, computed matrices and
        /// button values, and writes it as a .csv file. It then copies the project or configuration
        /// file beside the report. Any exception in these steps is only logged, so a failed report
        /// never changes the test state.
        /// </summary>
        private void PrintUnitTestResult()
        {
            StringBuilder sb = new StringBuilder();
            DateTime dnow = DateTime.Now;
            // The timestamp has one-second resolution and names both the sub-folder and the file.
            // Two runs in the same second therefore share a folder, and the later file replaces
            // the earlier one.
            string timestamp = dnow.ToString("MM.dd.yyyy-hh.mm.ss");
            
            int txCount = TouchDevice.Configuration.TouchConfig.TxCount;
            int rxCount = TouchDevice.Configuration.TouchConfig.RxCount;

            try
            {

                // The ignore matrix is printed only when it is enabled, the same condition under
                // which GetTestResult applies it.
                if (this.Criteria.EnableIgnoreMatrix)
                {
                    sb.AppendLine("Openshorts ignore matrix:");
                    this.GenerateMatrixLog(this.Criteria.IgnoreMatrix, sb);
                    sb.AppendLine();
                }

                List<List<double>> thresholdList;

                // The drive section is written only for non-MTP chips, matching UnitTest, which
                // judges drive only on those chips.
                if (this.TouchDevice.ChipID != ChipID.MTP)
                {
                    // With no drive buttons the plain header is written. With buttons, a header
                    // listing the golden button values is written only under the NORVAVAN
                    // protocol; otherwise no header line precedes the matrix.
                    if (this.DriveAvgButtonList.Count == 0)
                    {
                        sb.AppendLine(string.Format("Golden drive uniformity matrix [{0} {1}]", txCount, rxCount));
                    }
                    else
                    {
                        if (this.TouchDevice.IsNORVAVANProtocol)
                        {
                            StringBuilder stringButton = new StringBuilder("Golden button drive values = [ ");
                            for (int k = 0; k < this.Criteria.Thresholds.Drive.ButtonGoldenValues.Count; k++)
                            {
                                stringButton.AppendFormat("{0} ", this.Criteria.Thresholds.Drive.ButtonGoldenValues[k].Threshold);
                            }
                            stringButton.AppendFormat("]");
                            sb.AppendLine(string.Format("Golden drive uniformity matrix [{0} {1}] {2}", txCount, rxCount, stringButton));
                        }
                    }
                    // GetThresholdMatrix converts the configured threshold cells into the
                    // List<List<double>> form that GenerateMatrixLog takes.
                    thresholdList = XMatrix.GetThresholdMatrix(this.Criteria.Thresholds.Drive.UniformityMatrix);
                    this.GenerateMatrixLog(thresholdList, sb);
                    sb.AppendLine();

                    if (this.DriveAvgButtonList.Count == 0)
                    {
                        sb.AppendLine(string.Format("Drive tolerance matrix [{0} {1}]", txCount, rxCount));
                    }
                    else
                    {
                        if (this.TouchDevice.IsNORVAVANProtocol)
                        {
                            StringBuilder stringButton = new StringBuilder("Button drive tolerance = [ ");
                            for (int k = 0; k < this.Criteria.Thresholds.Drive.ButtonTolerance.Count; k++)
                            {
                                stringButton.AppendFormat("{0} ", this.Criteria.Thresholds.Drive.ButtonTolerance[k].Threshold);
                            }
                            stringButton.AppendFormat("]");
                            sb.AppendLine(string.Format("Drive tolerance matrix [{0} {1}] {2}", txCount, rxCount, stringButton));
                        }
                    }
                    thresholdList = XMatrix.GetThresholdMatrix(this.Criteria.Thresholds.Drive.ToleranceMatrix);
                    this.GenerateMatrixLog(thresholdList, sb);
                    sb.AppendLine();

                    sb.AppendLine(string.Format("Drive uniformity matrix [{0} {1}]", txCount, rxCount));
                    this.GenerateMatrixLog(this.DriveUniformityMatrix, sb);
                    // DriveAvgMatrix is null when no drive result was computed, and the report
                    // then shows "No results" instead of a count.
                    if (this.DriveAvgMatrix != null)
                    {
                        if (this.DriveAvgButtonList.Count == 0)
                        {
                            sb.AppendLine(string.Format("Result: {0} pixels are out of uniformity tolerance", this.BadDriveUniformityPixelCount));
                        }
                        else
                        {
                            StringBuilder stringButton = new StringBuilder("Button = [ ");
                            for (int k = 0; k < this.DriveAvgButtonList.Count; k++)
                            {
                                stringButton.AppendFormat("{0} ", this.DriveAvgButtonList[k].Value);
                            }
                            stringButton.AppendFormat("]");
                            sb.AppendLine(string.Format("Result: {0} pixels are out of uniformity tolerance. {1}", this.BadDriveUniformityPixelCount, stringButton));
                        }
                    }
                    else
                    {
                        sb.AppendLine("No results");
                    }
                    sb.AppendLine();

                    sb.AppendLine(string.Format("Drive uniformity variation matrix [{0} {1}]", txCount, rxCount));
                    this.GenerateMatrixLog(this.DriveVariationMatrix, sb);
                    sb.AppendLine();

                    sb.AppendLine(string.Format("Average drive matrix [{0} {1}]", txCount, rxCount));
                    this.GenerateMatrixLog(DriveAvgMatrix, sb);
                    if (this.DriveAvgButtonList.Count > 0)
                    {
                        StringBuilder stringButton = new StringBuilder("Button average = [ ");
                        for (int k = 0; k < this.DriveAvgButtonList.Count; k++)
                        {
                            stringButton.AppendFormat("{0} ", this.DriveAvgButtonList[k].Value);
                        }
                        stringButton.AppendFormat("]");
                        sb.AppendLine(string.Format("{0}", stringButton));
                    }
                    sb.AppendLine();

                    sb.AppendLine(string.Format("Drive raw matrix [{0} {1}]", txCount, rxCount));
                    this.GenerateMatrixLog(DriveRawMatrix, sb);
                    if (this.DriveRawButtonList.Count > 0)
                    {
                        StringBuilder stringButton = new StringBuilder("Button raw = [ ");
                        for (int k = 0; k < this.DriveRawButtonList.Count; k++)
                        {
                            stringButton.AppendFormat("{0} ", this.DriveRawButtonList[k].Value);
                        }
                        stringButton.AppendFormat("]");
                        sb.AppendLine(string.Format("{0}", stringButton));
                    }
                    sb.AppendLine();

                    // Offset matrices and offset button values are printed only when offsets are
                    // in use, the same flag that controls collection and button subtraction.
                    if (this.Criteria.UseOffset)
                    {
                        sb.AppendLine(string.Format("Drive offset matrix [{0} {1}]", txCount, rxCount));
                        this.GenerateMatrixLog(DriveOffsetMatrix, sb);
                        if (this.DriveOffsetButtonList.Count > 0)
                        {
                            StringBuilder stringButton = new StringBuilder("Button offset = [ ");
                            for (int k = 0; k < this.DriveOffsetButtonList.Count; k++)
                            {
                                stringButton.AppendFormat("{0} ", this.DriveOffsetButtonList[k].Value);
                            }
                            stringButton.AppendFormat("]");
                            sb.AppendLine(string.Format("{0}", stringButton));
                        }
                        sb.AppendLine();
                    }
                }

                // The sense section tests the button lists for null rather than for emptiness. An
                // empty list therefore still takes the button branch and prints an empty bracket
                // pair.
                if (this.SenseAvgButtonList == null)
                {
                    sb.AppendLine(string.Format("Golden sense uniformity matrix [{0} {1}]", txCount, rxCount));
                }
                else
                {
                    if (this.TouchDevice.IsNORVAVANProtocol)
                    {
                        StringBuilder stringButton = new StringBuilder("Golden button sense values = [ ");
                        for (int k = 0; k < this.Criteria.Thresholds.Sense.ButtonGoldenValues.Count; k++)
                        {
                            stringButton.AppendFormat("{0} ", this.Criteria.Thresholds.Sense.ButtonGoldenValues[k].Threshold);
                        }
                        stringButton.AppendFormat("]");
                        sb.AppendLine(string.Format("Golden sense uniformity matrix [{0} {1}] {2}", txCount, rxCount, stringButton));
                    }
                }
                thresholdList = XMatrix.GetThresholdMatrix(this.Criteria.Thresholds.Sense.UniformityMatrix);
                this.GenerateMatrixLog(thresholdList, sb);
                sb.AppendLine();

                if (this.SenseAvgButtonList == null)
                {
                    sb.AppendLine(string.Format("Sense tolerance matrix [{0} {1}]", txCount, rxCount));
                }
                else
                {
                    if (this.TouchDevice.IsNORVAVANProtocol)
                    {
                        StringBuilder stringButton = new StringBuilder("Button sense tolerance = [ ");
                        for (int k = 0; k < this.Criteria.Thresholds.Sense.ButtonTolerance.Count; k++)
                        {
                            stringButton.AppendFormat("{0} ", this.Criteria.Thresholds.Sense.ButtonTolerance[k].Threshold);
                        }
                        stringButton.AppendFormat("]");
                        sb.AppendLine(string.Format("Sense tolerance matrix [{0} {1}] {2}", txCount, rxCount, stringButton));
                    }
                }
                thresholdList = XMatrix.GetThresholdMatrix(this.Criteria.Thresholds.Sense.ToleranceMatrix);
                this.GenerateMatrixLog(thresholdList, sb);
                sb.AppendLine();

                sb.AppendLine(string.Format("Sense uniformity matrix [{0} {1}]", txCount, rxCount));
                this.GenerateMatrixLog(this.SenseUniformityMatrix, sb);
                if (this.SenseAvgMatrix != null)
                {
                    if (this.SenseAvgButtonList == null)
                    {
                        sb.AppendLine(string.Format("Result: {0} pixels are out of uniformity tolerance", this.BadSenseUniformityPixelCount));
                    }
                    else
                    {
                        StringBuilder stringButton = new StringBuilder("Button = [ ");
                        for (int k = 0; k < this.SenseAvgButtonList.Count; k++)
                        {
                            stringButton.AppendFormat("{0} ", this.SenseAvgButtonList[k].Value);
                        }
                        stringButton.AppendFormat("]");
                        sb.AppendLine(string.Format("Result: {0} pixels are out of uniformity tolerance. {1}", this.BadSenseUniformityPixelCount, stringButton));
                    }
                }
                else
                {
                    sb.AppendLine("No results");
                }
                sb.AppendLine();

                sb.AppendLine(string.Format("Sense uniformity variation matrix [{0} {1}]", txCount, rxCount));
                this.GenerateMatrixLog(this.SenseVariationMatrix, sb);
                sb.AppendLine();

                sb.AppendLine(string.Format("Average sense matrix [{0} {1}]", txCount, rxCount));
                this.GenerateMatrixLog(this.SenseAvgMatrix, sb);
                if (this.SenseAvgButtonList != null)
                {
                    StringBuilder stringButton = new StringBuilder("Button average = [ ");
                    for (int k = 0; k < this.SenseAvgButtonList.Count; k++)
                    {
                        stringButton.AppendFormat("{0} ", this.SenseAvgButtonList[k].Value);
                    }
                    stringButton.AppendFormat("]");
                    sb.AppendLine(string.Format("{0}", stringButton));
                }
                sb.AppendLine();

                sb.AppendLine(string.Format("Sense raw matrix [{0} {1}]", txCount, rxCount));
                this.GenerateMatrixLog(SenseRawMatrix, sb);
                if (this.SenseRawButtonList != null)
                {
                    StringBuilder stringButton = new StringBuilder("Button raw = [ ");
                    for (int k = 0; k < this.SenseRawButtonList.Count; k++)
                    {
                        stringButton.AppendFormat("{0} ", this.SenseRawButtonList[k].Value);
                    }
                    stringButton.AppendFormat("]");
                    sb.AppendLine(string.Format("{0}", stringButton));
                }
                sb.AppendLine();

                if (this.Criteria.UseOffset)
                {
                    sb.AppendLine(string.Format("Sense offset matrix [{0} {1}]", txCount, rxCount));
                    this.GenerateMatrixLog(this.SenseOffsetMatrix, sb);
                    if (this.SenseOffsetButtonList != null)
                    {
                        StringBuilder stringButton = new StringBuilder("Button offset = [ ");
                        for (int k = 0; k < this.SenseOffsetButtonList.Count; k++)
                        {
                            stringButton.AppendFormat("{0} ", this.SenseOffsetButtonList[k].Value);
                        }
                        stringButton.AppendFormat("]");
                        sb.AppendLine(string.Format("{0}", stringButton));
                    }
                    sb.AppendLine();
                }

                // Report layout: <log folder>/UnitTestOpenShortsTest/<timestamp>-(<project or
                // config file name>)/OpenShortsUnitTest-(<timestamp>).csv. The folder is created
                // if missing.
                string dir = Path.Combine(Logger.LogFolder, "UnitTestOpenShortsTest");
                string subFolder;

                if (this.TouchDevice.AlravikProject != null)
                    subFolder = string.Format("{0}-({1})", timestamp, Path.GetFileName(this.TouchDevice.AlravikProject.FileName));
                else
                    subFolder = string.Format("{0}-({1})", timestamp, Path.GetFileName(this.TouchDevice.ITBBCfgFile));

                string subFolderName = Path.Combine(dir, subFolder);
                if (!Directory.Exists(subFolderName))
                    Directory.CreateDirectory(subFolderName);

                string strFileName = string.Format("OpenShortsUnitTest-({0}).csv", timestamp);
                string path = Path.Combine(subFolderName, strFileName);
                // Any existing file of the same name is deleted first, so the append-mode writer
                // below always starts a fresh file.
                if (File.Exists(path))
                    File.Delete(path);

                using (StreamWriter sw = new StreamWriter(path, true))
                {
                    sw.WriteLine(sb);
                }

                string alravikName;
                if (this.TouchDevice.AlravikProject != null)
                    alravikName = Path.Combine(subFolderName, Path.GetFileName(this.TouchDevice.AlravikProject.FileName));
                else
                    alravikName = Path.Combine(subFolderName, Path.GetFileName(this.TouchDevice.ITBBCfgFile));

                // The project or configuration file is copied only once per folder. If a copy is
                // already there, the method returns before copying again.
                if (File.Exists(alravikName))
                    return;

                // If the target name is an ALRAVIK-format file, the current project is written out
                // as a new package, saved, flushed and closed. Any other file is copied directly
                // from ITBBCfgFile.
                if (Shared.Support.IsALRAVIKFile(alravikName))
                {
                    Package theData = this.TouchDevice.AlravikProject.CopyCurrentTo(alravikName);
                    this.TouchDevice.AlravikProject.SavePackage(theData);
                    theData.Flush();
                    theData.Close();
                }
                else
                {
                    File.Copy(this.TouchDevice.ITBBCfgFile, alravikName);
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.AddError("Failed to create open shorts unit test log :{0}.", ex.Message);
            }
        }

        /// <summary>
        /// When the scale matrix is enabled, throws if it is empty, its row count differs from
        /// TxCount, or row 0's length differs from RxCount. Only the first row's length is checked.
        /// </summary>
        private void VerifyScaleMatrix()
        {
            if (this.Criteria.EnableScaleMatrix)
            {
                if ((this.Criteria.ScaleMatrix.Count == 0) ||
                    (this.TouchDevice.Configuration.TouchConfig.TxCount != this.Criteria.ScaleMatrix.Count) ||
                    (this.TouchDevice.Configuration.TouchConfig.RxCount != this.Criteria.ScaleMatrix[0].Count))
                {
                    string error = string.Format("Scale matrix size mismatch(must be {0} X {1})", this.TouchDevice.Configuration.TouchConfig.TxCount, this.TouchDevice.Configuration.TouchConfig.RxCount);
                    throw new Exception(error);
                }
            }
        }

        /// <summary>
        /// Checks the drive mode.
        /// </summary>
        public void CheckDriveMode()
        {
            // Puts the device into drive mode and then blocks the calling thread until StopTest
            // sets the stop signal. Errors are logged, not thrown. Newer protocols reset the
            // device and switch to raw data first; older ones go through InitChipState.
            try
            {
                if (this.TouchDevice.ProtocolVersion >= ProtocolVersion.TouchImager)
                {
                    if (!this.TouchDevice.ResetDevice())
                    {
                        throw new Exception("failed to reset device");
                    }

                    if (this.TouchDevice.DataMode != DataMode.Raw)
                    {
                        this.TouchDevice.DataMode = DataMode.Raw;
                    }

                    this.TouchDevice.EnterDriveSenseModeImager(true, 0x00);
                }
                else
                {
                    this.InitChipState();
                    this.TouchDevice.EnterDriveSenseMode(PowerMode.Drive, 0, 0);
                }

                this._stopEvent.WaitOne();
            }
            catch (Exception ex)
            {
                Shared.Logger.AddError("Drive mode failed: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Checks the sense mode.
        /// </summary>
        public void CheckSenseMode()
        {
            try
            {
                // The pattern keeps only the low 32 bits of the sense pattern that fall inside
                // 0x0fff0fff. The mask is the remaining bits of that field. Example: pattern
                // 0x00000FFF gives mask 0x0FFF0000.
                uint pattern = (uint)(this.GetSensePattern() & 0x0fff0fff);
                uint mask = ~pattern & (uint)0x0fff0fff;
                if (this.TouchDevice.ProtocolVersion >= ProtocolVersion.TouchImager)
                {
                    if (!this.TouchDevice.ResetDevice())
                    {
                        throw new Exception("failed to reset device");
                    }
                    if (this.TouchDevice.DataMode != DataMode.Raw)
                    {
                        this.TouchDevice.DataMode = DataMode.Raw;
                    }

                    this.TouchDevice.EnterDriveSenseModeImager(false, pattern);
                }
                else
                {
                    this.InitChipState();
                    this.TouchDevice.EnterDriveSenseMode(PowerMode.Sense, pattern, mask);
                }
                this._stopEvent.WaitOne();
            }
            catch (Exception ex)
            {
                Shared.Logger.AddError("Sense mode failed: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Stops the test.
        /// </summary>
        public void StopTest()
        {
            // Stops the noise test, then sets the auto-reset stop signal, which releases one
            // waiter: either Check's WaitAny, which then reports Aborted, or a blocked
            // CheckDriveMode or CheckSenseMode.
            this.NoiseTest.StopTest();
            this._stopEvent.Set();
        }

        /// <summary>
        /// Inits the state of the chip.
        /// </summary>
        private void InitChipState()
        {
            // Throws when the reset fails, so the callers' retry loops catch it and try again.
            // Non-MTP chips then get frequency hopping disabled, baseline off, forced active mode
            // and a frame rate of 25. On MTP only baseline tracking is turned off.
            if (!this.TouchDevice.ResetDevice())
            {
                throw new Exception("failed to reset device");
            }
            if (this.TouchDevice.ChipID != ChipID.MTP)
            {
                this.TouchDevice.EnableFrequencyHopping(false, 0);
                this.TouchDevice.SetBaselineMode(BaselineMode.Off);
                this.TouchDevice.EnterForceActiveMode();
                this.TouchDevice.SetFrameRate(25);
            }
            else
            {
                this.TouchDevice.SetBaselineMode(BaselineMode.Off);
            }
        }

        private long GetSensePattern()
        {
            // The default is returned when the configured SensePattern is not valid hexadecimal or
            // parses to zero.
            long sensePin = 0x0AAA0AAA0AAA0AAAL;
            long k;
            if (long.TryParse(this.Criteria.SensePattern, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out k))
            {
                if (k != 0)
                {
                    // Clears from the configured value every bit set in the reserved constant.
                    // Example: SensePattern "FFFF" parses to 0xFFFF, and the masking leaves
                    // 0x0FFF. Callers then apply 0x0fff0fff and cast to uint.
                    long _sensePinReserved = unchecked((long)0xF000F000F000F000UL);
                    sensePin = k & ~_sensePinReserved;
                }
            }

            return sensePin;
        }

        /// <summary>
        /// Collects the offset matrix.
        /// </summary>
        /// <returns></returns>
        private bool Fp3xOffsetMatrixCollection(PowerMode mode, DataCollector collector)
        {
            // Makes up to three attempts; the condition retry-- > 0 is true for 3, 2 and 1. With
            // offsets disabled the first attempt returns true at once without touching the device.
            // Returns false when attempts run out or on a thread abort.
            int retry = 3;
            while (retry-- > 0)
            {
                try
                {
                    if (this.Criteria.UseOffset)
                    {
                        this.InitChipState();
                        uint timeStamp;
                        if (this.TouchDevice.ChipID != ChipID.MTP)
                        {
                            Action enterOffsetMode = () => { this.TouchDevice.SetOffsetMode(); };
                            // For non-MTP chips, the timestamp later given to GetAverageMatrix is
                            // the one from EnterDriveSenseMode, which overwrites the value
                            // returned for the offset-mode switch.
                            timeStamp = collector.ExecuteCommand(enterOffsetMode, "Openshorts test enter offset mode", 4000, 3);
                            uint pattern = (uint)(this.GetSensePattern() & 0x0fff0fff);
                            uint mask = ~pattern & (uint)0x0fff0fff;
                            timeStamp = this.TouchDevice.EnterDriveSenseMode(mode, pattern, mask);
                        }
                        else
                        {
                            Action enterOffsetMode = () => { this.TouchDevice.SetSenseOffsetMode(); };
                            timeStamp = collector.ExecuteCommand(enterOffsetMode, "Openshorts test enter offset mode", 4000, 3);
                        }
                        if (mode == PowerMode.Drive)
                        {
                            // The mode's offset button list is passed along with the sample count.
                            // DoTest creates that list before this runs, so it is never null here.
                            this.DriveOffsetMatrix = collector.GetAverageMatrix(this.Criteria.SampleCount, this.Criteria.TimeoutPeriod, timeStamp, this.DriveOffsetButtonList);
                        }
                        else if (mode == PowerMode.Sense)
                        {
                            this.SenseOffsetMatrix = collector.GetAverageMatrix(this.Criteria.SampleCount, this.Criteria.TimeoutPeriod, timeStamp, this.SenseOffsetButtonList);
                        }
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    if (ex is ThreadAbortException)
                    {
                        //control thread abort from Stop method from the Test manager, do not rethrow it here. or nothing will happen 
                        break;
                    }
                    else
                    {
                        // Every non-abort failure is logged, and the device is reset before the
                        // next attempt: a soft reset for newer protocols, a hard reset otherwise.
                        Shared.Logger.AddError("{0} Retry...", ex.Message);
                        if (this.TouchDevice.ProtocolVersion >= ProtocolVersion.TouchImager)
                        {
                            this.TouchDevice.ResetDevice();
                        }
                        else
                        {
                            this.TouchDevice.HardResetDevice();
                        }
                        continue;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the same three-attempt loop as offset collection. Each attempt reinitializes the
        /// chip, collects noise samples in drive mode or on MTP, then enters the requested mode and
        /// averages the data matrix into m. Returns true only after m has been assigned.
        /// </summary>
        private bool Fp3xDataMatrixCollection(PowerMode mode, DataCollector collector, ref List<List<TestPixel>> m)
        {
            int retry = 3;
            bool isNoiseCollectionCompleted = false;
            while (retry-- > 0)
            {
                try
                {
                    this.InitChipState();
                    //Collect noise in drive mode
                    if (mode == PowerMode.Drive || this.TouchDevice.ChipID == ChipID.MTP)
                    {
                        if (this.TouchDevice.DataMode != DataMode.Raw)
                        {
                            this.TouchDevice.DataMode = DataMode.Raw;
                        }

                        List<List<List<int>>> matrix = collector.GetSampleMatrix(this.Criteria.SampleCount, this.Criteria.TimeoutPeriod, 300, null);

                        // After the raw noise samples, the data mode switches to Diagnostic when
                        // UseCalibIDReport is set, so the averaged matrix below is read in that
                        // mode.
                        if (ProductionConfig.Globals.UseCalibIDReport)
                            this.TouchDevice.DataMode = DataMode.Diagnostic;

                        // The ignore matrix is passed to the noise calculation only when it is
                        // enabled; otherwise every cell is handed over.
                        if (this.Criteria.EnableIgnoreMatrix)
                            this.NoiseTest.CalculateNoiseTestResult(matrix, this.Criteria.IgnoreMatrix);
                        else
                            this.NoiseTest.CalculateNoiseTestResult(matrix, null);
                    }
                    uint pattern = (uint)(this.GetSensePattern() & 0x0fff0fff);
                    uint mask = ~pattern & (uint)0x0fff0fff;
                    // The returned timestamp is passed to GetAverageMatrix together with the raw
                    // button list for the current mode.
                    uint timeStamp = this.TouchDevice.EnterDriveSenseMode(mode, pattern, mask);

                    if (mode == PowerMode.Drive)
                    {
                        m = collector.GetAverageMatrix(this.Criteria.SampleCount, this.Criteria.TimeoutPeriod, timeStamp, this.DriveRawButtonList);
                    }
                    else
                    {
                        m = collector.GetAverageMatrix(this.Criteria.SampleCount, this.Criteria.TimeoutPeriod, timeStamp, this.SenseRawButtonList);
                    }

                    isNoiseCollectionCompleted = true;
                    break;
                }
                catch (Exception ex)
                {
                    if (ex is ThreadAbortException)
                    {
                        //control thread abort from Stop method from the Test manager, do not rethrow it here. or nothing will happen 
                        break;
                    }
                    else
                    {
                        Shared.Logger.AddError("{0} Retry...", ex.Message);
                        if (this.TouchDevice.ProtocolVersion >= ProtocolVersion.TouchImager)
                        {
                            this.TouchDevice.ResetDevice();
                        }
                        else
                        {
                            this.TouchDevice.HardResetDevice();
                        }
                        continue;
                    }
                }
            }

            return isNoiseCollectionCompleted;
        }

        /// <summary>
        /// Always returns true, so device errors reach DoTest's retry loop only as exceptions.
        /// Sense mode passes the sense pattern and drive mode passes 0. With offsets off nothing is
        /// collected, and the offset matrices keep their current value, null after Reset, so
        /// GetTestResult subtracts nothing.
        /// </summary>
        private bool TouchFusionOffsetMatrixCollection(PowerMode mode)
        {
            if (this.Criteria.UseOffset)
            {
                if (mode == PowerMode.Sense)
                {
                    this.SenseOffsetMatrix = TouchDevice.GetTouchFusionTestMatrix(MTPCommandID.SenseOffsetTest, this.Criteria.SampleCount, this.Criteria.TimeoutPeriod, this.GetSensePattern());
                }
                else
                {
                    this.DriveOffsetMatrix = TouchDevice.GetTouchFusionTestMatrix(MTPCommandID.DriveOffsetTest, this.Criteria.SampleCount, this.Criteria.TimeoutPeriod, 0);
                }
            }
            return true;
        }

        /// <summary>
        /// Sends a production-test command whose last argument is the sample count. Drive and sense
        /// use different command codes, and the results fill the matching offset matrix and button
        /// list. Always returns true; failures arrive as exceptions.
        /// </summary>
        private bool ITBBOffsetMatrixCollection(PowerMode mode)
        {
            if (this.Criteria.UseOffset)
            {
                string cmd;
                if (mode == PowerMode.Sense)
                {
                    cmd = string.Format("productionTest 0x04 {0}", this.Criteria.SampleCount);
                    this.SenseOffsetMatrix = TouchDevice.ITBBProductionTest(cmd, this.Criteria.TimeoutPeriod, this.SenseOffsetButtonList);
                }
                else
                {
                    cmd = string.Format("productionTest 0x01 {0}", this.Criteria.SampleCount);
                    this.DriveOffsetMatrix = TouchDevice.ITBBProductionTest(cmd, this.Criteria.TimeoutPeriod, this.DriveOffsetButtonList);
                }
            }
            return true;
        }

        /// <summary>
        /// Sense mode passes the sense pattern and drive mode passes 0. The result replaces the
        /// caller's matrix through m.
        /// </summary>
        private bool TouchFusionDataMatrixCollection(PowerMode mode, ref List<List<TestPixel>> m)
        {
            if (mode == PowerMode.Sense)
            {
                m = TouchDevice.GetTouchFusionTestMatrix(MTPCommandID.SenseTest, this.Criteria.SampleCount, this.Criteria.TimeoutPeriod, this.GetSensePattern());
            }
            else
            {
                m = TouchDevice.GetTouchFusionTestMatrix(MTPCommandID.DriveTest, this.Criteria.SampleCount, this.Criteria.TimeoutPeriod, 0);
            }
            return true;
        }

        /// <summary>
        /// Uses the same command form as the offset collection with different codes, and fills the
        /// raw button list for the mode.
        /// </summary>
        private bool ITBBDataMatrixCollection(PowerMode mode, ref List<List<TestPixel>> m)
        {
            string cmd;
            if (mode == PowerMode.Sense)
            {
                cmd = string.Format("productionTest 0x08 {0}", this.Criteria.SampleCount);
                m = TouchDevice.ITBBProductionTest(cmd, this.Criteria.TimeoutPeriod, this.SenseRawButtonList);
            }
            else
            {
                cmd = string.Format("productionTest 0x02 {0}", this.Criteria.SampleCount);
                m = TouchDevice.ITBBProductionTest(cmd, this.Criteria.TimeoutPeriod, this.DriveRawButtonList);
            }

            return true;
        }

        /// <summary>
        /// Does the test.
        /// </summary>
        /// <exception cref="System.Exception">
        /// </exception>
        private TestState DoTest(PowerMode mode, bool bDoNoise, out string result)
        {
            // Collects the offset and data matrices for one mode and, if collection succeeded,
            // hands the data matrix to GetTestResult for judging. On collection failure returns
            // Failed with a message naming the mode.
            TestState ret = TestState.NotPerformed;
            bool isCommandExecSucc = false;

            List<List<Shared.TestPixel>> m = null;
            DataCollector collector = new DataCollector(this.TouchDevice, ProductionConfig.Globals.UseCalibIDReport, ProductionConfig.Globals.DiscardFirstNRawFrames);

            // Only the current mode's button lists are replaced, so the sense pass leaves the
            // lists from the earlier drive pass intact for the report.
            if (mode == PowerMode.Drive)
            {
                this.DriveRawButtonList = new List<Shared.TestPixel>();
                this.DriveAvgButtonList = new List<Shared.TestPixel>();
                this.DriveOffsetButtonList = new List<Shared.TestPixel>();
            }
            else
            {
                this.SenseRawButtonList = new List<Shared.TestPixel>();
                this.SenseAvgButtonList = new List<Shared.TestPixel>();
                this.SenseOffsetButtonList = new List<Shared.TestPixel>();
            }
            // A Tx or Rx count mismatch between the project and the device throws. The run methods
            // catch it and mark the test Failed with this message.
            if (this.TouchDevice.AlravikProject != null)
            {
                if (this.TouchDevice.AlravikProject.Configuration.TouchConfig.TxCount != this.TouchDevice.Configuration.TouchConfig.TxCount ||
                    this.TouchDevice.AlravikProject.Configuration.TouchConfig.RxCount != this.TouchDevice.Configuration.TouchConfig.RxCount)
                {
                    throw new System.Exception("Panel size in configuration file and device does not match");
                }
            }

            if (this.TouchDevice.ProtocolVersion >= ProtocolVersion.TouchImager)
            {
                // Makes three attempts. The bridge path takes noise, offset and data through
                // production-test commands. The other path samples raw frames for noise and uses
                // TouchFusion commands for offset and data.
                int retry = 3;
                while (retry-- > 0)
                {
                    try
                    {
                        if (this.TouchDevice.IsTormeVanBridge)
                        {
                            if (bDoNoise)
                            {
                                //Collect noise in drive mode
                                string cmd = string.Format("productionTest 0x10 {0}", this.Criteria.SampleCount);
                                List<List<Shared.TestPixel>> matrix = this.TouchDevice.ITBBProductionTest(cmd, this.Criteria.TimeoutPeriod, null);
                                if (this.Criteria.EnableIgnoreMatrix)
                                    this.NoiseTest.CalculateNoiseTestResult(matrix, this.Criteria.IgnoreMatrix);
                                else 
                                    this.NoiseTest.CalculateNoiseTestResult(matrix, null);
                            }

                            this.ITBBOffsetMatrixCollection(mode);
                            this.ITBBDataMatrixCollection(mode, ref m);
                        }
                        else
                        {
                            if (bDoNoise)
                            {
                                // NeedResetChipForTest is set to true by Reset, so the first noise
                                // collection after a Reset starts from a reset chip.
                                if (NeedResetChipForTest)
                                {
                                    if (!this.TouchDevice.ResetDevice())
                                    {
                                        throw new System.Exception("Failed to reset device");
                                    }
                                }

                                if (this.TouchDevice.DataMode != DataMode.Raw)
                                {
                                    this.TouchDevice.DataMode = DataMode.Raw;
                                }
                                this.TouchDevice.SetBaselineMode(BaselineMode.Off);


                                List<List<List<int>>> matrix = null;
                                matrix = collector.GetSampleMatrix(this.Criteria.SampleCount, this.Criteria.TimeoutPeriod, 300, null);

                                if (this.Criteria.EnableIgnoreMatrix)
                                    this.NoiseTest.CalculateNoiseTestResult(matrix, this.Criteria.IgnoreMatrix);
                                else 
                                    this.NoiseTest.CalculateNoiseTestResult(matrix, null);
                            }
                            this.TouchFusionOffsetMatrixCollection(mode);
                            this.TouchFusionDataMatrixCollection(mode, ref m);
                        }
                        isCommandExecSucc = true;
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Every failure resets the device and restores raw data mode before the
                        // retry decision. On a thread abort the loop ends, and the runtime
                        // re-raises the abort when this catch block exits.
                        this.TouchDevice.ResetDevice();
                        this.TouchDevice.DataMode = DataMode.Raw;

                        if (ex is ThreadAbortException)
                        {
                            //control thread abort from Stop method from the Test manager, do not rethrow it here. or nothing will happen 
                            break;
                        }
                        else
                        {
                            Shared.Logger.AddError("{0}. Retry...", ex.Message);
                            continue;
                        }
                    }
                }
            }
            else
            {
                // On the older protocol an offset failure returns at once with its own message. A
                // data failure falls through to the check below.
                if (!this.Fp3xOffsetMatrixCollection(mode, collector))
                {
                    if (mode == PowerMode.Drive)
                    {
                        ret = Test.TestState.Failed;
                        result = string.Format("Drive mode Failed. Unable to collect offset matrix.");
                    }
                    else
                    {
                        ret = Test.TestState.Failed;
                        result = string.Format("Sense mode Failed. Unable to collect offset matrix.");
                    }
                    return ret;
                }
                isCommandExecSucc = this.Fp3xDataMatrixCollection(mode, collector, ref m);
            }

            if (!isCommandExecSucc)
            {
                if (mode == PowerMode.Drive)
                {
                    ret = Test.TestState.Failed;
                    result = string.Format("Drive mode Failed. Unable to complete data collection.");
                }
                else
                {
                    ret = Test.TestState.Failed;
                    result = string.Format("Sense mode Failed. Unable to complete data collection.");
                }

                return ret;
            }

            return GetTestResult(mode, m, out result);
        }

        private TestState GetTestResult(PowerMode mode, List<List<TestPixel>> m, out string result)
        {
            TestState ret = TestState.NotPerformed;

            double sum = 0;
            List<List<TestPixel>> rawMatrix = new List<List<TestPixel>>();
            // First pass: each pixel is copied into rawMatrix before any offset is subtracted. The
            // matching offset is then subtracted from m in place, and the Info text is set. The
            // offset matrix must be at least as large as m.
            for (int r = 0; r < m.Count; r++)
            {
                List<Shared.TestPixel> rawMatrixRow = new List<Shared.TestPixel>();
                for (int c = 0; c < m[0].Count; c++)
                {
                    Shared.TestPixel p = new Shared.TestPixel();
                    p.Clone(m[r][c]);
                    // Raw copies are marked IGNORE except during golden-panel collection.
                    if (!this.IsGoldenPanelCollection)
                        p.Hightlight = (int)CellState.IGNORE;
                    rawMatrixRow.Add(p);
                    if ((mode == PowerMode.Drive) && (this.DriveOffsetMatrix != null))
                    {
                        m[r][c].Value -= this.DriveOffsetMatrix[r][c].Value;
                    }
                    if ((mode == PowerMode.Sense) && (this.SenseOffsetMatrix != null))
                    {
                        m[r][c].Value -= this.SenseOffsetMatrix[r][c].Value;
                    }
                    // Info text is set only when both sequences exist. Row r maps to TxSeq[r] and
                    // column c to RxSeq[c], so those sequences must be at least as long as the
                    // matrix.
                    if (this.TouchDevice.TxSeq != null && this.TouchDevice.RxSeq != null)
                    {
                        m[r][c].Info = string.Format("Row={0}, Col={1}, Tx={2}, Rx={3}, Value ={4}", r, c, this.TouchDevice.TxSeq[r], this.TouchDevice.RxSeq[c], m[r][c].Value);
                    }
                }

                rawMatrix.Add(rawMatrixRow);
            }

            if (mode == PowerMode.Drive)
            {
                // m, now offset-corrected, becomes the average matrix, and the copies taken before
                // subtraction become the raw matrix.
                this.DriveAvgMatrix = m;
                this.DriveRawMatrix = rawMatrix;

                // Example: a raw button value of 520 and an offset of 20 with UseOffset on give an
                // average entry of 500; with UseOffset off the entry is 520.
                for (int _index = 0; _index < this.DriveRawButtonList.Count; _index++)
                {
                    Shared.TestPixel _sp = new Shared.TestPixel();
                    if (this.Criteria.UseOffset)
                        _sp.Value = this.DriveRawButtonList[_index].Value - this.DriveOffsetButtonList[_index].Value;
                    else
                        _sp.Value = this.DriveRawButtonList[_index].Value;
                    this.DriveAvgButtonList.Add(_sp);
                }

                // Golden-panel collection judges only the noise result. Uniformity is not
                // computed, and a noise failure highlights every cell of the average matrix.
                if (this.IsGoldenPanelCollection)
                {
                    if (this.NoiseTest.State == TestState.Passed)
                    {
                        ret = TestState.Passed;
                        result = string.Format("Drive matrix collected.");
                    }
                    else
                    {
                        ret = TestState.Failed;
                        result = "Noise level exceeded limits for drive test.";
                        //highlight the matrix
                        for (int r = 0; r < this.DriveAvgMatrix.Count; r++)
                        {
                            for (int c = 0; c < this.DriveAvgMatrix[0].Count; c++)
                            {
                                this.DriveAvgMatrix[r][c].Hightlight = (int)CellState.Drive;
                            }
                        }
                    }

                    return ret;
                }

                this.DriveUniformityMatrix = new List<List<double>>();
                this.DriveVariationMatrix = new List<List<double>>();
                // The reference average leaves out ignored cells when the ignore matrix is
                // enabled.
                if (this.Criteria.EnableIgnoreMatrix)
                    sum = this.GetMatrixAvg(this.DriveAvgMatrix, this.Criteria.IgnoreMatrix);
                else
                    sum = this.GetMatrixAvg(this.DriveAvgMatrix, null);

                this.BadDriveUniformityPixelCount = 0;

                for (int row = 0; row < this.DriveAvgMatrix.Count; row++)
                {
                    List<double> u = new List<double>();
                    List<double> v = new List<double>();

                    for (int col = 0; col < this.DriveAvgMatrix[0].Count; col++)
                    {
                        // Example: average 200 and cell 210 give uniformity 0.05. With a golden
                        // threshold of 0.02, variation is 0.03. With a tolerance of 0.025 the cell
                        // is highlighted and counted.
                        double uniformity = Math.Round(((double)this.DriveAvgMatrix[row][col].Value - sum) / sum, 3);
                        u.Add(uniformity);
                        double variation = uniformity - this.Criteria.Thresholds.Drive.UniformityMatrix[row][col].Threshold;
                        variation = Math.Round(variation, 3);
                        // Cells with a nonzero ignore entry are marked IGNORE and never counted,
                        // but their uniformity and variation are still stored.
                        if (!this.Criteria.EnableIgnoreMatrix || (this.Criteria.EnableIgnoreMatrix && this.Criteria.IgnoreMatrix[row][col].Value == 0))
                        {
                            if (Math.Abs(variation) > this.Criteria.Thresholds.Drive.ToleranceMatrix[row][col].Threshold)
                            {
                                this.DriveAvgMatrix[row][col].Hightlight = (int)CellState.Drive;
                                this.BadDriveUniformityPixelCount++;
                            }
                        }
                        else
                        {
                            this.DriveAvgMatrix[row][col].Hightlight = (int)CellState.IGNORE;
                        }
                        v.Add(variation);
                    }

                    this.DriveUniformityMatrix.Add(u);
                    this.DriveVariationMatrix.Add(v);
                }

                bool badButton = false;
                string buttons = string.Empty;

                // Drive buttons are judged only under the NORVAVAN protocol, while sense buttons below
                // are always judged. Golden values and tolerances are indexed per button and must
                // have at least as many entries as the averaged button list.
                if (this.IsNORVAVANProtocol)
                {
                    StringBuilder stringButton = new StringBuilder("Button = [ ");
                    for (int k = 0; k < this.DriveAvgButtonList.Count; k++)
                    {
                        if (Math.Abs(this.DriveAvgButtonList[k].Value - this.Criteria.Thresholds.Drive.ButtonGoldenValues[k].Threshold) > this.Criteria.Thresholds.Drive.ButtonTolerance[k].Threshold)
                        {
                            this.DriveAvgButtonList[k].Hightlight = (int)CellState.Drive;
                            badButton = true;
                        }
                        stringButton.AppendFormat("{0} ", this.DriveAvgButtonList[k].Value);
                    }
                    stringButton.AppendFormat("].");

                    if (this.DriveAvgButtonList.Count > 0)
                    {
                        if (badButton)
                            buttons = string.Format("Button test failed. {0}", stringButton);
                        else
                            buttons = string.Format("Button test passed. {0}", stringButton);
                    }
                }

                // Bin codes are appended, and only Reset clears them, so the drive and sense
                // passes of one run accumulate in the same list.
                if (this.BadDriveUniformityPixelCount > 0)
                    this.BinCode.Add(ProductionConfig.BinCodeDriveUniformityFail);
                if (badButton)
                    this.BinCode.Add(ProductionConfig.BinCodeDriveButtonFail);

                if (this.BadDriveUniformityPixelCount > 0 || badButton)
                {
                    ret = TestState.Failed;

                    // Only the wording changes with the count: exactly 1 gives "pixel is", any
                    // other count gives "pixels are".
                    if (this.BadDriveUniformityPixelCount == 1)
                        result = string.Format("Drive mode failed. {0} pixel is out of uniformity tolerance. {1}", this.BadDriveUniformityPixelCount, buttons);
                    else
                        result = string.Format("Drive mode failed. {0} pixels are out of uniformity tolerance. {1}", this.BadDriveUniformityPixelCount, buttons);
                }
                else
                {
                    ret = TestState.Passed;
                    result = string.Format("Drive mode passed. {0}", buttons);
                }
            }
            else //PowerMode.Sense
            {
                // Sense mode follows the same steps as drive mode. Out-of-tolerance sense cells
                // are also marked with CellState.Drive.
                this.SenseAvgMatrix = m;
                this.SenseRawMatrix = rawMatrix;
                for (int _index = 0; _index < this.SenseRawButtonList.Count; _index++)
                {
                    Shared.TestPixel _sp = new Shared.TestPixel();
                    if (this.Criteria.UseOffset)
                        _sp.Value = this.SenseRawButtonList[_index].Value - this.SenseOffsetButtonList[_index].Value;
                    else
                        _sp.Value = this.SenseRawButtonList[_index].Value;
                    this.SenseAvgButtonList.Add(_sp);
                }

                // In an open/shorts run, the sense pass collects no noise, so this check reads the
                // noise state left by the drive pass.
                if (this.IsGoldenPanelCollection)
                {
                    if (this.NoiseTest.State == TestState.Passed)
                    {
                        ret = TestState.Passed;
                        result = string.Format("Sense matrix collected.");
                    }
                    else
                    {
                        ret = TestState.Failed;
                        result = "Noise level exceeded limits for sense test.";
                        //highlight the matrix
                        for (int r = 0; r < this.SenseAvgMatrix.Count; r++)
                        {
                            for (int c = 0; c < this.SenseAvgMatrix[0].Count; c++)
                            {
                                this.SenseAvgMatrix[r][c].Hightlight = (int)CellState.Drive;
                            }
                        }
                    }
                    return ret;
                }

                this.SenseUniformityMatrix = new List<List<double>>();
                this.SenseVariationMatrix = new List<List<double>>();
                if (this.Criteria.EnableIgnoreMatrix)
                    sum = this.GetMatrixAvg(this.SenseAvgMatrix, this.Criteria.IgnoreMatrix);
                else
                    sum = this.GetMatrixAvg(this.SenseAvgMatrix, null);

                this.BadSenseUniformityPixelCount = 0;
                for (int row = 0; row < this.SenseAvgMatrix.Count; row++)
                {
                    List<double> u = new List<double>();
                    List<double> v = new List<double>();

                    for (int col = 0; col < this.SenseAvgMatrix[0].Count; col++)
                    {
                        // Example: average 1000 and cell 950 give uniformity −0.05. A golden
                        // threshold of −0.04 gives variation −0.01, which fails only if the
                        // tolerance is below 0.01.
                        double uniformity = Math.Round(((double)this.SenseAvgMatrix[row][col].Value - sum) / sum, 3);
                        u.Add(uniformity);
                        double variation = uniformity - this.Criteria.Thresholds.Sense.UniformityMatrix[row][col].Threshold;
                        variation = Math.Round(variation, 3);
                        if (!this.Criteria.EnableIgnoreMatrix || (this.Criteria.EnableIgnoreMatrix && this.Criteria.IgnoreMatrix[row][col].Value == 0))
                        {
                            if (Math.Abs(variation) > this.Criteria.Thresholds.Sense.ToleranceMatrix[row][col].Threshold)
                            {
                                this.SenseAvgMatrix[row][col].Hightlight = (int)CellState.Drive;
                                this.BadSenseUniformityPixelCount++;
                            }
                        }
                        else
                        {
                            this.SenseAvgMatrix[row][col].Hightlight = (int)CellState.IGNORE;
                        }
                        v.Add(variation);
                    }

                    this.SenseUniformityMatrix.Add(u);
                    this.SenseVariationMatrix.Add(v);
                }

                // Each sense button k needs golden value k and tolerance k. Example: value 480,
                // golden 500 and tolerance 15 give |−20| > 15, so the button fails.
                bool badButton = false;
                StringBuilder stringButton = new StringBuilder("Button = [ ");
                for (int k = 0; k < this.SenseAvgButtonList.Count; k++)
                {
                    if (Math.Abs(this.SenseAvgButtonList[k].Value - this.Criteria.Thresholds.Sense.ButtonGoldenValues[k].Threshold) > this.Criteria.Thresholds.Sense.ButtonTolerance[k].Threshold)
                    {
                        this.SenseAvgButtonList[k].Hightlight = (int)CellState.Drive;
                        badButton = true;
                    }
                    stringButton.AppendFormat("{0} ", this.SenseAvgButtonList[k].Value);
                }
                stringButton.AppendFormat("].");


                string buttons = string.Empty;
                // With no buttons the suffix stays empty, so the result text carries only the
                // uniformity outcome.
                if (this.SenseAvgButtonList.Count > 0)
                {
                    if (badButton)
                        buttons = string.Format("Button test failed. {0}", stringButton);
                    else
                        buttons = string.Format("Button test passed. {0}", stringButton);
                }

                if (this.BadSenseUniformityPixelCount > 0)
                    this.BinCode.Add(ProductionConfig.BinCodeSenseUniformityFail);
                if (badButton)
                    this.BinCode.Add(ProductionConfig.BinCodeSenseButtonFail);

                if (this.BadSenseUniformityPixelCount > 0 || badButton)
                {
                    ret = TestState.Failed;

                    if (this.BadSenseUniformityPixelCount == 1)
                        result = string.Format("Sense mode failed. {0} pixel is out of uniformity tolerance. {1}", this.BadSenseUniformityPixelCount, buttons);
                    else
                        result = string.Format("Sense mode failed. {0} pixels are out of uniformity tolerance. {1}", this.BadSenseUniformityPixelCount, buttons);
                }
                else
                {
                    ret = TestState.Passed;
                    result = string.Format("Sense mode passed. {0}", buttons);
                }
            }

            return ret;
        }

        /// <summary>
        /// Averages only cells whose ignore entry is 0, or all cells when no ignore matrix is
        /// given. Returns 0 when nothing is counted. Example: 100, 200, 300, 400 with the last
        /// ignored gives (100+200+300)/3 = 200.
        /// </summary>
        private double GetMatrixAvg(List<List<Shared.TestPixel>> m, List<List<Shared.TestPixel>> ignore)
        {
            double sum = 0;
            int unignoreCount = 0;  //only bigger than 0 after apply ignore matrix

            for (int row = 0; row < m.Count; row++)
            {
                for (int col = 0; col < m[0].Count; col++)
                {
                    if (ignore == null || (ignore != null && ignore[row][col].Value == 0))
                    {
                        sum += m[row][col].Value;
                        unignoreCount++;
                    }
                }
            }
            if (unignoreCount == 0)  //avoid the divide by 0 error
                return 0;
            return (sum / unignoreCount);
        }

        /// <summary>
        /// Runs the open shorts test.
        /// </summary>
        private void RunOpenShortsTest()
        {
            // Runs the drive pass with noise collection, then the sense pass without it. Both
            // results are combined, with Failed outranking Warning, which outranks Passed.
            try
            {
                this.State = TestState.InProgress;
                string driveResult;
                string senseResult;
                //Scan for open\shorts at the Tx column level
                TestState result1 = DoTest(Shared.PowerMode.Drive, true, out driveResult);
                TestState result2 = DoTest(Shared.PowerMode.Sense, false, out senseResult);
                this.TestResult = string.Format("{0} {1}", driveResult, senseResult);
                if ((result1 == TestState.Failed) || (result2 == TestState.Failed))
                {
                    this.State = TestState.Failed;
                }
                else if ((result1 == TestState.Warning) || (result2 == TestState.Warning))
                {
                    this.State = TestState.Warning;
                }
                else
                {
                    this.State = TestState.Passed;
                }

            }
            catch (ThreadAbortException ex)
            {
                // After an abort the state is left as it was, normally InProgress, and Check sets
                // the final state from the signal that fired.
                Shared.Logger.AddError("{0}", ex.Message);
            }
            catch (Exception ex)
            {
                Shared.Logger.AddError("OpenShorts test failed: {0}.", ex.Message);
                this.State = TestState.Failed;
                this.TestResult = string.Format("Failed. {0}.", ex.Message);
            }
            finally
            {
                // Set in every case, so Check's WaitAny returns index 1 even after an exception;
                // on abort the signal stays pending until Reset.
                this._completeEvent.Set();
            }
        }

        /// <summary>
        /// Runs the shorts test in sense mode.
        /// </summary>
        private void RunShortsTest()
        {
            // Used for MTP chips: one sense pass with noise collection decides the result on its
            // own.
            try
            {
                this.State = TestState.InProgress;
                string senseResult;
                TestState result2 = DoTest(Shared.PowerMode.Sense, true, out senseResult);
                this.TestResult = string.Format("{0}", senseResult);
                if (result2 == TestState.Failed)
                {
                    this.State = TestState.Failed;
                }
                else if (result2 == TestState.Warning)
                {
                    this.State = TestState.Warning;
                }
                else
                {
                    this.State = TestState.Passed;
                }

            }
            catch (ThreadAbortException ex)
            {
                Shared.Logger.AddError("{0}", ex.Message);
            }
            catch (Exception ex)
            {
                Shared.Logger.AddError("OpenShorts test failed: {0}.", ex.Message);
                this.State = TestState.Failed;
                this.TestResult = string.Format("Failed. {0}.", ex.Message);
            }
            finally
            {
                this._completeEvent.Set();
            }
        }

        /// <summary>
        /// Clears the matrix values.
        /// </summary>
        private void ClearMatrix()
        {
            // Sets every matrix and button list to null. Code that reads them afterwards must
            // assign them first, as DoTest and UnitTest do.
            this.DriveAvgMatrix = null;
            this.DriveOffsetMatrix = null;
            this.SenseAvgMatrix = null;
            this.SenseOffsetMatrix = null;
            this.DriveRawMatrix = null;
            this.SenseRawMatrix = null;
            this.DriveRawButtonList = null;
            this.DriveAvgButtonList = null;
            this.DriveOffsetButtonList = null;
            this.SenseRawButtonList = null;
            this.SenseAvgButtonList = null;
            this.SenseOffsetButtonList = null;

            this.DriveVariationMatrix = null;
            this.SenseVariationMatrix = null;
            this.DriveUniformityMatrix = null;
            this.SenseUniformityMatrix = null;
            this.BadDriveUniformityPixelCount = 0;
            this.BadSenseUniformityPixelCount = 0;
        }


        /// <summary>
        /// Resets this instance.
        /// </summary>
        public override void Reset()
        {
            // Resets the base state and the noise test, then the data. Existing min/max holders
            // are cleared and reused, and are created only on the first call.
            base.Reset();
            this.NoiseTest.Reset();
            this.ClearMatrix();
            if (this.DriveMinMaxInfo != null)
            {
                this.DriveMinMaxInfo.clear();
            }
            else
            {
                this.DriveMinMaxInfo = new MinMaxInfo();
            }
            if (this.SenseMinMaxInfo != null)
            {
                this.SenseMinMaxInfo.clear();
            }
            else
            {
                this.SenseMinMaxInfo = new MinMaxInfo();
            }
            // Clears any stop, completion or device signal left from a previous run, so none can
            // end the next Check's wait early. Bin codes are also cleared.
            this._completeEvent.Reset();
            this._stopEvent.Reset();
            this.TouchDevice.SystemReadyEvent.Reset();
            this.TouchDevice.UsbUnexpectedDisconnectedEvent.Reset();
            this.State = TestState.NotPerformed;
            this.TestResult = "Test not performed";
            this.BinCode.Clear();
            this.NeedResetChipForTest = true;
        }
    }
}
