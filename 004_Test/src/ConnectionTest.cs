/*
 * Defines a test base that loads a capacitive matrix from a text file and prepares the channel
 * labels and IDs used to show results. It also defines a connection test that waits for the touch
 * device to report ready and grades the result. ParseMatrix fills the protected _txSeq and _rxSeq
 * lists, and GenerateMatrixLog later reads them to label each row and column, so a log needs a
 * successful parse first. Reset refills the static label and ID collections from the device
 * configuration, which every TestBase instance shares. ConnectionTest.Check runs a full cycle:
 * reset, optional power cycle, a wait on the stop or ready event, grading, and a final rebuild of
 * the labels through base.Reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;

namespace Test
{
    /// <summary>
    /// Generic connection test base class
    /// </summary>
    public abstract class TestBase : Shared.Model
    {
        private bool _isNORVAVANProtocol;
        public bool IsNORVAVANProtocol
        {
            get { return _isNORVAVANProtocol; }
            set
            {
                if (_isNORVAVANProtocol != value)
                {
                    _isNORVAVANProtocol = value;
                    OnPropertyChanged("IsNORVAVANProtocol");
                }
            }
        }

        protected int _timeoutPeriod;

        /// <summary>
        /// These four collections are static, so every TestBase instance reads and clears the same
        /// lists. The ColID, RowID, HSeq and VSeq setters replace the shared reference for all
        /// instances, but raise the change notification only on the instance whose setter is
        /// called.
        /// </summary>
        private static System.Collections.ObjectModel.ObservableCollection<int> _colID = new System.Collections.ObjectModel.ObservableCollection<int>();
        private static System.Collections.ObjectModel.ObservableCollection<int> _rowID = new System.Collections.ObjectModel.ObservableCollection<int>();
        private static System.Collections.ObjectModel.ObservableCollection<string> _vSeq = new System.Collections.ObjectModel.ObservableCollection<string>();
        private static System.Collections.ObjectModel.ObservableCollection<string> _hSeq = new System.Collections.ObjectModel.ObservableCollection<string>();
        
        public System.Collections.ObjectModel.ObservableCollection<int> ColID
        {
            get
            {
                return _colID;
            }
            set
            {
                _colID = value;
                OnPropertyChanged("ColID");
            }
        }

        public System.Collections.ObjectModel.ObservableCollection<int> RowID
        {
            get
            {
                return _rowID;
            }
            set
            {
                _rowID = value;
                OnPropertyChanged("RowID");
            }
        }

        public System.Collections.ObjectModel.ObservableCollection<string> HSeq
        {
            get
            {
                return _hSeq;
            }
            set
            {
                _hSeq = value;
                OnPropertyChanged("HSeq");
            }
        }

        public System.Collections.ObjectModel.ObservableCollection<string> VSeq
        {
            get
            {
                return _vSeq;
            }
            set
            {
                _vSeq = value;
                OnPropertyChanged("VSeq");
            }
        }

        /// <summary>
        /// Holds the bin codes added by a failing test. The setter raises a notification only when
        /// a different list instance is assigned, not when items are added.
        /// </summary>
        private List<int> _binCode = new List<int>();
        /// <summary>
        /// Bin Code
        /// </summary>
        public List<int> BinCode
        {
            get
            {
                return _binCode;
            }
            set
            {
                if (_binCode != value)
                {
                    _binCode = value;
                    OnPropertyChanged("BinCode");
                }
            }
        }

        /// <summary>
        /// for pen board
        /// </summary>
        public bool NeedResetChipForTest
        {
            get;
            set;
        }

        /// <summary>
        /// noise test config
        /// </summary>
        public NoiseTest NoiseTest
        {
            get;
            set;
        }

        /// <summary>
        /// Production configuration
        /// </summary>
        public TouchController.ProductionConfig ProductionConfig
        {
            get;
            set;
        }

        /// <summary>
        /// Set to true by ProductionConfig_TestSettingChanged whenever the attached production
        /// config reports a setting change. Nothing in this class sets it back to false.
        /// </summary>
        public bool IsDirty
        {
            get { return _isDirty; }
            set
            {
                if (_isDirty != value)
                {
                    _isDirty = value;
                    OnPropertyChanged("IsDirty");
                }
            }
        }

        /// <summary>
        /// Reads the file into button values and data rows. It then checks the closing Rx label
        /// line and each row's Tx label against the device configuration. Returns the Tx-by-Rx
        /// matrix, or null with err set. Parse failures in numbers or labels are not caught here
        /// and reach the caller.
        /// </summary>
        public List<List<Shared.TestPixel>> ParseMatrix(string file, ref string err, ref List<Shared.TestPixel> buttonList)
        {
            // A null or empty path returns null without setting err, so callers cannot tell this
            // case apart by err alone.
            if (string.IsNullOrEmpty(file))
                return null;

            List<int> RxDataPerRow = new List<int>();
            List<List<Shared.TestPixel>> matrix = new List<List<Shared.TestPixel>>();

            // The sequences are rebuilt on every call, so after a failed parse they keep only what
            // was read before the failure.
            _txSeq = new List<byte>();
            _rxSeq = new List<byte>();

            string[] xCrd;
            int txCount = _device.Configuration.TouchConfig.TxArray.Count;
            int rxCount = _device.Configuration.TouchConfig.RxArray.Count;

            using (System.IO.StreamReader sr = new System.IO.StreamReader(file))
            {
                List<string> dataText = new List<string>();
                while (!sr.EndOfStream)
                {
                    string str = sr.ReadLine();
                    if (!string.IsNullOrEmpty(str.Trim()))
                    {
                        // Any line containing BUTTON, in any case, replaces buttonList. The values
                        // come from the first bracket through the last bracket on that line, split
                        // on spaces; for example "Button [12 34]" gives 12 and 34.
                        if (str.ToUpper().Contains("BUTTON"))
                        {
                            buttonList = new List<Shared.TestPixel>();
                            string[] bds = Regex.Match(str, @"\[.*\]").Value.Replace("[", "").Replace("]", "").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                            for (int i = 0; i < bds.Length; i++)
                            {
                                Shared.TestPixel val = new Shared.TestPixel();
                                int bd = 0;
                                // A single non-integer token rejects the whole file, even if the
                                // matrix itself is valid.
                                if (int.TryParse(bds[i], out bd))
                                {
                                    val.Value = bd;
                                    buttonList.Add(val);
                                }
                                else
                                {
                                    err = @"invalid button data";
                                    return null;
                                }
                            }
                        }
                        else
                        {
                            dataText.Add(str);
                        }
                    }
                }

                //parse Rx seq
                string rs = dataText[dataText.Count - 1].Trim();
                // The last non-blank, non-button line must be the Rx label row, such as
                // "RX0,RX1,RX2". Its token count must match the configured RxCount.
                xCrd = rs.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                if (xCrd.Length != _device.Configuration.TouchConfig.RxCount)
                {
                    err = @"invalid Rx sequence";
                    return null;
                }
                for (int j = 0; j < xCrd.Length; j++)
                {
                    // Only the text "RX" is removed, in any case, and the rest must parse as a
                    // byte. So "Rx3" gives 3.
                    _rxSeq.Add(byte.Parse(xCrd[j].ToUpper().Replace(@"RX", "")));
                }
                for (int i = 0; i < rxCount; i++)
                {
                    if (_device.Configuration.TouchConfig.RxArray[i].Number != 255)
                    {
                        int chId = 0;
                        // Channel numbering is 1-based from protocol version 10 and 0-based before
                        // it. For example, entry i = 2 must appear as label 3 under version 10 or
                        // later, and as 2 before that.
                        if ((int)_device.ProtocolVersion >= 10)
                        {
                            chId = i + 1;
                        }
                        else
                        {
                            chId = i;
                        }

                        // The entry's Number is used as an index into the label row. The label at
                        // that position must equal the expected channel ID, so the file must list
                        // channels in the order the configuration maps them. Entries whose Number
                        // is 255 are not checked.
                        if (chId != _rxSeq[(int)_device.Configuration.TouchConfig.RxArray[i].Number])
                        {
                            err = @"invalid Rx sequence";
                            return null;
                        }
                    }
                }

                //Parse data
                dataText.RemoveAt(0);           //remove Tx
                dataText.RemoveAt(dataText.Count - 1);  //remove Rx seq

                // What remains are data rows, for example "0,10,20,30,TX1". The first token is
                // skipped, the middle tokens are values, and the last token is the Tx label.
                foreach (string str in dataText)
                {
                    string[] strVals = str.Trim().Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                    List<Shared.TestPixel> DataList = new List<Shared.TestPixel>();
                    // The loop starts at 1 and stops before the last token. So "0,10,20,30,TX1"
                    // gives the values 10, 20 and 30.
                    for (int i = 1; i < strVals.Length - 1; i++)
                    {
                        Shared.TestPixel val = new Shared.TestPixel();
                        val.Value = int.Parse(strVals[i]);
                        DataList.Add(val);
                    }

                    // The Tx label is recorded even for a row with no values. A row made only of a
                    // label therefore still counts toward the Tx sequence, but adds no matrix row.
                    _txSeq.Add(byte.Parse(strVals[strVals.Length - 1].ToUpper().Replace(@"TX", "")));
                    // Rows with no values are left out of the matrix. Their width is also left out
                    // of the uniform-width check below.
                    if (DataList.Count > 0)
                    {
                        matrix.Add(DataList);
                        RxDataPerRow.Add(DataList.Count);
                    }
                }

                //check Tx data
                if (_txSeq.Count != _device.Configuration.TouchConfig.TxCount)
                {
                    err = @"invalid Tx sequence";
                    return null;
                }
                // This uses the same channel-ID rule as the Rx check, applied to the Tx labels
                // gathered from the ends of the rows.
                for (int i = 0; i < txCount; i++)
                {
                    if (_device.Configuration.TouchConfig.TxArray[i].Number != 255)
                    {
                        int chId = 0;
                        if ((int)_device.ProtocolVersion >= 10)
                        {
                            chId = i + 1;
                        }
                        else
                        {
                            chId = i;
                        }

                        if (chId != _txSeq[(int)_device.Configuration.TouchConfig.TxArray[i].Number])
                        {
                            err = @"invalid Tx sequence";
                            return null;
                        }
                    }
                }
            }

            //check data error
            if (RxDataPerRow.Count == 0 || RxDataPerRow.Max() != RxDataPerRow.Min() || matrix.Count != _device.Configuration.TouchConfig.TxCount || matrix[0].Count != _device.Configuration.TouchConfig.RxCount)
            {
                // Reached when no row had values, when rows differ in width, or when the matrix
                // does not measure exactly TxCount rows by RxCount columns.
                err = @"invalid matrix";
                return null;
            }

            return matrix;
        }

        /// <summary>
        /// matrix log
        /// </summary>
        /// <param name="matrix"></param>
        /// <param name="resultString"></param>
        protected void GenerateMatrixLog(List<List<double>> matrix, StringBuilder resultString)
        {
            // Builds the whole table in a separate builder and appends it to resultString only at
            // the end. If an exception occurs partway through, none of the partial table is
            // written.
            StringBuilder matrixString = new StringBuilder();
            StringBuilder sb = new StringBuilder();
            try
            {
                for (int i = 0; i < matrix.Count; i++)
                {
                    // The header row is written once, before the first data row. It is a leading
                    // comma and then the column indices, for example ",0,1,2," for three columns.
                    if (i == 0)
                    {
                        sb.AppendFormat(",");
                        for (int j = 0; j < matrix[0].Count; j++)
                        {
                            // j is an integer, so the "0.###" format simply prints it as is.
                            sb.AppendFormat("{0:0.###},", j);
                        }
                        matrixString.AppendLine(sb.ToString());
                        sb.Clear();
                    }

                    for (int j = 0; j < matrix[0].Count; j++)
                    {
                        if (j == 0)
                        {
                            sb.AppendFormat("{0:0.###},", i);
                        }
                        // Every value is printed with three decimals, and each row is as wide as
                        // matrix[0]. A 2.5 prints as "2.500,", so a row reads like
                        // "0,2.500,1.000,TX4".
                        sb.AppendFormat("{0:F3},", matrix[i][j]);
                    }

                    // Row i is labelled from _txSeq[i], so _txSeq needs at least as many entries
                    // as the matrix has rows.
                    sb.AppendFormat("TX{0}", _txSeq[i]);

                    matrixString.AppendLine(sb.ToString());
                    sb.Clear();
                }
                sb.AppendFormat(",");

                // The footer row labels each column from _rxSeq. For example, _rxSeq of 0 and 1
                // gives ",RX0,RX1,".
                for (int i = 0; i < matrix[0].Count; i++)
                {
                    sb.AppendFormat("RX{0},", _rxSeq[i]);
                }
                matrixString.AppendLine(sb.ToString());

                resultString.Append(matrixString);
            }
            catch
            {
                // Any exception lands here, such as an empty matrix or too few Tx or Rx labels.
                // The section is then replaced by one placeholder line.
                resultString.Append("No matrix data\n");
            }
        }

        /// <summary>
        /// Converts each pixel's Value to a double and passes the result to the double overload, so
        /// both produce the same layout.
        /// </summary>
        protected void GenerateMatrixLog(List<List<Shared.TestPixel>> matrix, StringBuilder resultString)
        {
            try
            {
                List<List<double>> Matrix = new List<List<double>>();
                for (int i = 0; i < matrix.Count; i++)
                {
                    List<double> r = new List<double>();
                    // Every row is read to the width of the first row, so a shorter later row
                    // throws and produces the placeholder line.
                    for (int j = 0; j < matrix[0].Count; j++)
                    {
                        r.Add((double)matrix[i][j].Value);
                    }
                    Matrix.Add(r);
                }

                GenerateMatrixLog(Matrix, resultString);
            }
            catch
            {
                resultString.Append("No matrix data\n");
            }
        }
        /// <summary>
        /// Marked volatile because State is set on the thread running Check and read from other
        /// threads.
        /// </summary>
        private volatile TestState _state;
        public TestState State
        {
            get { return _state; }
            set
            {
                if (_state != value)
                {
                    _state = value;
                    OnPropertyChanged("State");
                }
            }
        }

        public string TestResult
        {
            get;
            set;
        }

        private TouchController.Device _device;
        /// <summary>
        /// DUT
        /// </summary>
        public TouchController.Device TouchDevice
        {
            get { return _device; }
            set
            {
                if (_device != value)
                {
                    _device = value;
                    OnPropertyChanged("TouchDevice");
                }
            }
        }

        private bool _isDirty;

        /// <summary>
        /// copy a new criteria
        /// </summary>
        /// <param name="production"></param>
        public void CopyProduction(TouchController.ProductionConfig production)
        {
            // Detaches the handler from the current config before switching, so an old config can
            // no longer mark this test dirty. If production is null, the old config stays assigned
            // but is no longer watched.
            if (ProductionConfig != null)
            {
                ProductionConfig.TestSettingChanged -= ProductionConfig_TestSettingChanged;
            }

            if (production != null)
            {
                // Works on a clone, so edits to this test's criteria do not reach the passed-in
                // config.
                ProductionConfig = TouchController.AlravikProject.CloneProductionConfig(production);
                if (NoiseTest != null)
                {
                    NoiseTest.ProductionConfig = ProductionConfig;
                }
                // Edits to the config now held by this test set IsDirty through
                // ProductionConfig_TestSettingChanged.
                ProductionConfig.TestSettingChanged += ProductionConfig_TestSettingChanged;
                // Raises a notification for Criteria rather than ProductionConfig, so bindings on
                // Criteria are refreshed.
                OnPropertyChanged("Criteria");
            }
        }

        /// <summary>
        /// dirty
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ProductionConfig_TestSettingChanged(object sender, EventArgs e)
        {
            IsDirty = true;
        }

        /// <summary>
        /// set reference
        /// </summary>
        /// <param name="production"></param>
        public void SetProductionReference(TouchController.ProductionConfig production)
        {
            if (ProductionConfig != null)
            {
                ProductionConfig.TestSettingChanged -= ProductionConfig_TestSettingChanged;
            }

            if (production != null)
            {
                // Unlike CopyProduction, this keeps the caller's instance. Any change to it, from
                // this test or elsewhere, marks this test dirty.
                ProductionConfig = production;
                if (NoiseTest != null)
                {
                    NoiseTest.ProductionConfig = ProductionConfig;
                }
                ProductionConfig.TestSettingChanged += ProductionConfig_TestSettingChanged;
                OnPropertyChanged("Criteria");
            }
        }

        /// <summary>
        /// Subclasses run one complete test cycle here and report it through State and TestResult.
        /// </summary>
        public abstract void Check();

        /// <summary>
        /// reset
        /// </summary>
		public virtual void Reset()
		{
			// Rebuilds the shared row and column labels and IDs through Shared.Support.Invoke. All
			// four collections are cleared first, so a device that is not ready leaves them empty.
			Shared.Support.Invoke(new Action(delegate ()
			{
				VSeq.Clear();
				HSeq.Clear();

				RowID.Clear();
				ColID.Clear();

				List<int> chID = new List<int>();

				if (!TouchDevice.IsDeviceReady)
					return;

				List<Shared.Channels> txt = TouchDevice.Configuration.TouchConfig.TxArray;
				List<Shared.Channels> rxt = TouchDevice.Configuration.TouchConfig.RxArray;

				// For a rotated frame, the Rx channels form the rows and the Tx channels the
				// columns. Both the labels and the arrays used for RowID and ColID are swapped.
				if (TouchDevice.IsRotateFrame)
				{
					txt = TouchDevice.Configuration.TouchConfig.RxArray;
					rxt = TouchDevice.Configuration.TouchConfig.TxArray;

					if (TouchDevice.RxSeq != null)
					{
						for (int i = 0; i < TouchDevice.RxSeq.Count; i++)
						{
							VSeq.Add($"Rx{TouchDevice.RxSeq[i]}");
						}
					}

					if (TouchDevice.TxSeq != null)
					{
						for (int i = 0; i < TouchDevice.TxSeq.Count; i++)
						{
							HSeq.Add($"Tx{TouchDevice.TxSeq[i]}");
						}
					}
				}
				else
				{
					if (TouchDevice.TxSeq != null)
					{
						for (int i = 0; i < TouchDevice.TxSeq.Count; i++)
						{
							VSeq.Add($"Tx{TouchDevice.TxSeq[i]}");
						}
					}

					if (TouchDevice.RxSeq != null)
					{
						for (int i = 0; i < TouchDevice.RxSeq.Count; i++)
						{
							HSeq.Add($"Rx{TouchDevice.RxSeq[i]}");
						}
					}
				}

				chID.Clear();
				// RowID gets the sorted Numbers of the row-side channels, skipping 255. For
				// example, Numbers 3, 255 and 1 give RowID 1, 3.
				for (int i = 0; i < txt.Count; i++)
				{
					if (txt[i].Number != 255)
						chID.Add((int)txt[i].Number);
				}
				chID.Sort();
				for (int i = 0; i < chID.Count; i++)
				{
					RowID.Add(chID[i]);
				}

				chID.Clear();
				for (int i = 0; i < rxt.Count; i++)
				{
					if (rxt[i].Number != 255)
						chID.Add((int)rxt[i].Number);
				}
				chID.Sort();
				for (int i = 0; i < chID.Count; i++)
				{
					ColID.Add(chID[i]);
				}
			}));
		}

        /// <summary>
        /// Filled by ParseMatrix and read by GenerateMatrixLog, indexed by matrix row and column.
        /// </summary>
        protected List<byte> _txSeq = new List<byte>();
        protected List<byte> _rxSeq = new List<byte>();
    }

    /// <summary>
    /// Connection Test class is the base class of each test
    /// </summary>
    public class ConnectionTest : TestBase
    {
        /// <summary>
        /// Both events are auto-reset, so one successful wait consumes the signal. _waitHandles
        /// puts _stopEvent at index 0 and the device ready event at index 1 for WaitAny.
        /// </summary>
        protected AutoResetEvent _completeEvent;
        protected AutoResetEvent _stopEvent;
        protected WaitHandle[] _waitHandles;

        /// <summary>
        /// Both events start non-signalled. The device must be set before Check, because Reset and
        /// Check dereference it.
        /// </summary>
        public ConnectionTest(TouchController.Device device) 
            : base()
        {
            _completeEvent = new AutoResetEvent(false);
            _stopEvent = new AutoResetEvent(false);

            TouchDevice = device;
        }

        /// <summary>
        /// Reads the connection settings from the device's production config, not from this
        /// object's ProductionConfig property. Returns null if the device has no production config.
        /// </summary>
        public TouchController.ConnectionTestConfig Criteria
        {
            get
            {
                if (TouchDevice.ProductionConfig != null)
                    return TouchDevice.ProductionConfig.ConnectionTestConfig;

                return null;
            }
        }

        /// <summary>
        /// Reset for a new test
        /// </summary>
        public override void Reset()
        {
            // Clears any earlier stop or ready signal. A StopTest call made before Check starts is
            // therefore dropped.
            _completeEvent.Reset();
            _stopEvent.Reset();

            // Clears a leftover ready signal so that only a new ready event can pass the wait.
            TouchDevice.SystemReadyEvent.Reset();

            State = TestState.NotPerformed;
            TestResult = "Test not performed";
            
            // Starts a new test run with an empty list of failure bin codes.
            BinCode.Clear();
        }

        /// <summary>
        /// Check touch device
        /// </summary>
        public override void Check()
        {
            // Every path, including early returns and exceptions, ends in the finally block, which
            // rebuilds the row and column labels.
            try
            {
                Reset();

                // Built once and reused across calls. The order fixes WaitAny's result: 0 means
                // stopped, 1 means the device is ready, and WaitHandle.WaitTimeout means the
                // timeout ran out.
                if(_waitHandles == null)
                {
                    _waitHandles = new WaitHandle[2];
                    _waitHandles[0] = _stopEvent;
                    _waitHandles[1] = TouchDevice.SystemReadyEvent;
                }

                State = TestState.InProgress;

                int result = 1;
                // A phone is never power-cycled. It either passes or fails at once if already
                // ready, or it waits for the ready event.
                if(TouchDevice.IsPhone)
                {
                    if (TouchDevice.IsDeviceReady)
                    {
                        // A phone that is already ready is judged without waiting. With a project
                        // loaded, NORVAVAN protocol needs an NORVAVAN cfg or JSON project file, any
                        // other protocol must not use one, and the project chip ID must equal the
                        // device chip ID; without a project the test passes.
                        if (TouchDevice.AlravikProject != null &&
                            ((TouchDevice.IsNORVAVANProtocol && (!Shared.Support.IsNORVAVANCfgFile(TouchDevice.AlravikProject.FileName)&& !Shared.Support.IsJSONFile(TouchDevice.AlravikProject.FileName))) ||
                            (!TouchDevice.IsNORVAVANProtocol && (Shared.Support.IsNORVAVANCfgFile(TouchDevice.AlravikProject.FileName)|| Shared.Support.IsJSONFile(TouchDevice.AlravikProject.FileName))) ||
                            (TouchDevice.AlravikProject.ChipID != TouchDevice.ChipID)))
                        {
                            State = TestState.Failed;
                            TestResult = "Failed. Incompatible device and configuration file.";
                            return;
                        }

                        State = TestState.Passed;
                        TestResult = "Passed.";
                        return;
                    }

                    // Waits up to the configured timeout in milliseconds for a stop request or for
                    // the device to report ready.
                    result = WaitHandle.WaitAny(_waitHandles, ((TouchController.TestConfig)Criteria).TimeoutPeriod);
                }
                else
                {
                    if (TouchDevice.IsPowerOn)
                    {
                        //first time power off
                        TouchDevice.PowerOnChip(false);
                        // The chip is given 100 ms to power down before it is powered on again.
                        Thread.Sleep(100);
                    }

                    //power on again
                    TouchDevice.SystemReadyEvent.Reset();
                    // The ready event was reset just before this, so only a ready signal from this
                    // power-on can end the wait with index 1.
                    TouchDevice.InitChipInfo();
                    TouchDevice.PowerOnChip(true);

                    result = WaitHandle.WaitAny(_waitHandles, ((TouchController.TestConfig)Criteria).TimeoutPeriod);
                }

                // A result of 0 means StopTest was called during the wait.
                if (result == 0)
                {
                    State = TestState.Aborted;
                    TestResult = "Aborted. Test was force stopped.";
                }
                else if (result == 1)
                {
                    // Chip ID and project checks apply only from protocol version 10. Older
                    // protocols pass as soon as the device reports ready.
                    if ((int)TouchDevice.ProtocolVersion >= 10)
                    {
                        // A ready signal with chip ID 0xFFFF is still graded as a failed
                        // connection.
                        if ((int)TouchDevice.ChipID == 0xFFFF)
                        {
                            State = TestState.Failed;
                            TestResult = "Failed. Unable to connect to device.";
                            return;
                        }

                        // Fails on a protocol and file-type mismatch, or on a differing chip ID.
                        // These are the same rules used for an already-ready phone.
                        if (TouchDevice.AlravikProject != null)
                        {
                            if ((TouchDevice.IsNORVAVANProtocol && (!Shared.Support.IsNORVAVANCfgFile(TouchDevice.AlravikProject.FileName)&& !Shared.Support.IsJSONFile(TouchDevice.AlravikProject.FileName))) ||
                                (!TouchDevice.IsNORVAVANProtocol && (Shared.Support.IsNORVAVANCfgFile(TouchDevice.AlravikProject.FileName)|| Shared.Support.IsJSONFile(TouchDevice.AlravikProject.FileName))) ||
                                (TouchDevice.AlravikProject.ChipID != TouchDevice.ChipID))
                            {
                                State = TestState.Failed;
                                TestResult = "Failed. Incompatible device and configuration file.";
                                return;
                            }
                        }
                    }

                    State = TestState.Passed;
                    TestResult = "Passed.";
                }
                else if (TouchDevice.IsPhone)
                {
                    State = TestState.Failed;
                    TestResult = "Failed. Unable to connect to device.";
                }
                else if (TouchDevice.IsBridgeConnected && !TouchDevice.IsTormeVanBridge)
                {
                    // Reached on timeout with a connected bridge that is not a TormeVan bridge.
                    // The comm bus check then decides between a bus failure and a pass.
                    if (!TouchDevice.IsPhone && !TouchDevice.CheckI2CBus())
                    {
                        State = TestState.Failed;
                        TestResult = "Failed. Comm bus error.";
                        // Each failure path that adds a code takes it from the device's production
                        // config, not from Criteria.
                        BinCode.Add(TouchDevice.ProductionConfig.BinCodeI2CFail);
                    }
                    else
                    {
                        State = TestState.Passed;
                        TestResult = "Passed.";
                    }
                }
                else
                {
                    State = TestState.Failed;
                    TestResult = "Failed. Unable to connect to Bridge.";
                    // Reached on timeout when no usable bridge is connected.
                    BinCode.Add(TouchDevice.ProductionConfig.BinCodeMaxBridgeFail);
                }
            }
            catch(ThreadAbortException e)
            {
                // A thread abort is only logged, so State keeps its last value, normally
                // InProgress. The runtime raises the abort again after this block, once the
                // finally block has run.
                Shared.Logger.AddError("{0}", e.Message);
            }
            catch (Exception e)
            {
                // Any other exception, including a failure while powering or checking the device,
                // fails the test and shows the exception's message.
                State = TestState.Failed;
                TestResult = $"Failed. {e.Message}.";
            }
            finally
            {
                // Calls the base Reset explicitly, because this class's Reset override does not.
                // This refreshes the channel labels and IDs after the device has had a chance to
                // become ready.
                base.Reset();
            }
        }

        public void StopTest()
        {
            // Wakes a waiting Check with index 0, which marks it Aborted. It has no effect on the
            // outcome if Check is not waiting, because Check clears the event at its start.
            _stopEvent.Set();
        }
    }
}
