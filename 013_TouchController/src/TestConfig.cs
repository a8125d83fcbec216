/*
 * Defines settings objects for a numbered sequence of tests, with XML serialization attributes
 * that map each property to an attribute or element. An abstract base holds the shared settings:
 * position, enable flag, abort flag, description, retry count, timeout and minimum run time. Each
 * subclass constructor runs after the base constructor and overrides its defaults. Setters reject
 * bad input by silently keeping the old value or by clamping it, and then report changes through
 * the base class OnPropertyChanged. Matrix settings live in list properties that XML ignores; they
 * reach XML only through companion text properties, whose setters parse the text and rebuild the
 * lists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Xml.Serialization;
using Shared;


namespace TouchController
{
	public abstract class TestConfig : Model
	{
		/// <summary>
		/// The timeout starts at 0 until the constructor sets it, and the MinTestTime setter checks
		/// against it, so the timeout must be set first.
		/// </summary>
		private int _timeoutPeriod;
		private int _sequenceNumber;
		private bool _enabled;
		private bool _abortProductionOnFail;
		private string _description;
		private uint _retryTimes;

		/// <summary>
		/// Starts at 5000 so that the TimeoutPeriod setter, which can only lower it, has a value to
		/// clamp.
		/// </summary>
		private int _minTestTime = 5000;

		protected TestConfig()
		{
			// -1 fails the setter's value > 0 check, so the sequence number stays at its field
			// default of 0 until a subclass assigns a positive one.
			SequenceNumber = -1;
			Enabled = false;
			// Order matters here: 60000 must be in place before MinTestTime = 5000 below, because
			// that setter only accepts values up to TimeoutPeriod - 1000. With the timeout still
			// at 0, it would reject 5000.
			TimeoutPeriod = 60000;
			AbortProductionOnFail = false;
			Description = "Test Step";
			RetryTimes = 0;
			MinTestTime = 5000;
		}

        /// <summary>
        /// On failure stop further testing and print fail label.
        /// </summary>
        [XmlAttribute("AbortProductionOnFailure")]
		public bool AbortProductionOnFail
		{
            get { return _abortProductionOnFail; }
			set
			{
                if (_abortProductionOnFail != value)
				{
                    _abortProductionOnFail = value;
                    OnPropertyChanged("AbortProductionOnFail");
				}
			}
		}



		/// <summary>
		/// Text description of the test.
		/// </summary>
		[XmlAttribute("Description")]
		public string Description
		{
			get { return _description; }
			set
			{
				if (_description != value)
				{
					_description = value;
					OnPropertyChanged("Description");
				}
			}
		}

		/// <summary>
		/// The position of this test in a sequential list of tests, this is
		/// an int with a value of 1 or greater.
		/// </summary>
		[XmlAttribute("SequenceNumber")]
		public int SequenceNumber
		{
			get { return _sequenceNumber; }
			set
			{
				// Zero and negative values are dropped silently with no notification, which keeps
				// the value at 1 or more once it has been set.
				if (_sequenceNumber != value && value > 0)
				{
					_sequenceNumber = value;
					OnPropertyChanged("SequenceNumber");
				}
			}
		}

        /// <summary>
        /// Flag for test retry times
        /// </summary>
        [XmlAttribute("RetryTimes")]
        public uint RetryTimes
        {
            get { return _retryTimes; }
            set
            {
                if (_retryTimes != value)
                {
                    _retryTimes = value;
                    OnPropertyChanged("RetryTimes");
                }
            }
        }

        /// <summary>
        /// if TimeoutPeriod is lower than 2s, the value is ignored.
        /// if MinTestTime is larger than TimeoutPeriod - 1s, I'll set it to TimeoutPeriod-1s
        /// </summary>
		[XmlAttribute("TimeoutPeriod")]
		public int TimeoutPeriod
		{
			get { return _timeoutPeriod; }
			set
			{
                //no set way when value < 2000
			    if (value < 2000) return;

                _timeoutPeriod = value;

                // Lowers MinTestTime but never raises it. Example: MinTestTime 5000 with a new
                // timeout of 2000 gives 1000, and a later timeout of 60000 leaves it at 1000.
                if (_minTestTime > (_timeoutPeriod - 1000))
                {
                    _minTestTime = _timeoutPeriod - 1000;
                }

                // Both notifications fire on every accepted value, even an unchanged one, because
                // MinTestTime may have just been clamped.
                OnPropertyChanged("MinTestTime");
                OnPropertyChanged("TimeoutPeriod");
			}
		}

		public int MinTestTime
		{
			get { return _minTestTime; }
			set
			{
                // The accepted range is 0 to TimeoutPeriod - 1000. With a timeout of 10000, 9500
                // is refused and the old value stays.
                if (value <= (_timeoutPeriod-1000) && value >= 0)
				{
					_minTestTime = value;
				}
			    // Fires even when the value was refused, so listeners reread the value that was
			    // kept.
			    OnPropertyChanged("MinTestTime");
			}
		}

		/// <summary>
		/// Whether or not this test should be run in production testing.
		/// </summary>
		[XmlAttribute("Enabled")]
		public bool Enabled
		{
			get { return _enabled; }
			set
			{
				if (_enabled != value)
				{
					_enabled = value;
					OnPropertyChanged("Enabled");
				}
			}
		}
	}

	[XmlRoot("ConnectionModel")]
	public class ConnectionTestConfig : TestConfig
	{
		public ConnectionTestConfig()
		{
			// Runs after the base constructor. The 10000 timeout leaves MinTestTime at 5000, since
			// that is within 9000.
			Description = "Check bridge connection";
			SequenceNumber = 1;
			TimeoutPeriod = 10000;
			AbortProductionOnFail = true;
			Enabled = true;
		}
	}

    [XmlRoot("SensitivityTest")]
    public class SensitivityTestConfig : TestConfig
    {
        public SensitivityTestConfig()
        {
            Description = "Sensitivity Test";
            SequenceNumber = 12;
            TimeoutPeriod = 30000;
            // Both sample-count setters ignore values of zero or less, so these assignments
            // replace the field default of 0.
            SampleCount = 5;
            GainScanSampleCount = 5;
            LowThreshold = 500;
            TouchThreshold = 200;
            HighThreshold = 1500;
            // The field initializer is true, so this assignment really changes the default and
            // raises a notification.
            ManualMode = false;
            PatternMatrix = new List<List<double>>();
        }

        [XmlIgnore]
        public List<List<double>> PatternMatrix { get; set; }

        public double LowThreshold
        {
            get { return _lowThreshold; }
            set
            {
                // Rounds to two decimals before storing, so 0.127 is kept as 0.13. The three
                // thresholds are not checked against one another.
                _lowThreshold = Math.Round(value, 2);
                OnPropertyChanged("LowThreshold");
            }
        }
        public double TouchThreshold
        {
            get { return _touchThreshold; }
            set
            {
                _touchThreshold = Math.Round(value, 2);
                OnPropertyChanged("TouchThreshold");
            }
        }
        public double HighThreshold
        {
            get { return _highThreshold; }
            set
            {
                _highThreshold = Math.Round(value, 2);
                OnPropertyChanged("HighThreshold");
            }
        }

        
        public int SampleCount
        {
            get { return _sampleCount; }
            set 
            {
                // A non-positive value keeps the previous count but still notifies, so listeners
                // reread the count that was kept.
                if (value > 0)
                {
                    _sampleCount = value;
                }
                OnPropertyChanged("SampleCount");
            }
        }
        public int GainScanSampleCount
        {
            get { return _gainScanSampleCount; }
            set
            {
                if (value > 0)
                {
                    _gainScanSampleCount = value;
                }
                OnPropertyChanged("GainScanSampleCount");
            }
        }
        

        [XmlElement("PatternMatrix")]
        public string PatternMatrixText
        {
            get
            {

                // Rebuilds the text from PatternMatrix on every read, so it returns the matrix in
                // reformatted form rather than the string that was last assigned.
                return XMatrix.GetText(PatternMatrix, "{0,5}", ',', true);
            }
            set
            {
                try
                {
                    var matrix = XMatrix.GetDoubleMatrix(value, ',');
                    // A null parse result becomes an empty matrix, so PatternMatrix is never set
                    // to null here.
                    if (matrix == null)
                    {
                        PatternMatrix = new List<List<double>>();
                    }
                    else
                    {
                        PatternMatrix = matrix;
                    }
                    _patternMatrixText = value;
                    OnPropertyChanged("PatternMatrix");
                    OnPropertyChanged("PatternMatrixText");
                }
                catch (Exception e)
                {
                    // A parse exception is logged and swallowed before any field is assigned, so
                    // the previous matrix and text stay as they were.
                    Logger.AddError("Failed to set PatternMatrix: {0}", e.Message);
                }
            }
        }

        public bool ManualMode
        {
            get
            {
                return _manualMode;
            }
            set
            {
                _manualMode = value;
                OnPropertyChanged("ManualMode");
            }
        }

        private int _sampleCount;
        private double _lowThreshold;
        private int _gainScanSampleCount;
        private double _touchThreshold;
        private double _highThreshold;
        private string _patternMatrixText;
        private bool _manualMode = true;
    }

	[XmlRoot("GSMModel")]
	public class GSMTestConfig : TestConfig
	{
		public GSMTestConfig()
		{
			Description = "Check GSM pin";
			SequenceNumber = 11;
			// 2000 is the lowest timeout the base setter accepts, and it pulls MinTestTime down
			// from 5000 to 1000.
			TimeoutPeriod = 2000;
			AbortProductionOnFail = true;
			Enabled = false;
		}
	}

	[XmlRoot("HSyncModel")]
	public class HSyncTestConfig : TestConfig
	{
		public HSyncTestConfig()
		{
			Description = "Check HSYNC pin";
			SequenceNumber = 10;
			TimeoutPeriod = 2000;
			AbortProductionOnFail = true;
			Enabled = false;
		}
	}

	[XmlRoot("ResetModel")]
	public class ResetTestConfig : TestConfig
	{
		public ResetTestConfig()
		{
			Description = "Check chip reset pin";
			SequenceNumber = 9;
			TimeoutPeriod = 2000;
			AbortProductionOnFail = true;
			Enabled = false;
		}
	}

	[XmlRoot("FlashingModel")]
	public class FlashingTestConfig : TestConfig
	{
	    private FlashingOptions _options;
		public FlashingTestConfig()
		{
			// Keeps the base timeout of 60000 and leaves Enabled false.
			Description = "Flash firmware and/or configuration";
			SequenceNumber = 2;
			AbortProductionOnFail = true;
		    // This does not notify if FlashingOptions.AutomaticUpdate equals the field default. The value is
		    // unchanged either way.
		    Options = FlashingOptions.AutomaticUpdate;
		}

		[XmlElement("Options")]
		public FlashingOptions Options
		{
            get { return _options; }
			set
			{
                if (_options != value)
				{
                    _options = value;
                    OnPropertyChanged("Options");
				}
			}
		}
	}


    [XmlRoot("OpenShortsTest")]
    public class OpenShortsTestConfig : TestConfig
    {

        public OpenShortsTestConfig()
        {
            // Assigned before the other settings. A SampleCount of zero or less would be stored as
            // 1.
            SampleCount = 5;
            FPCMode = false;
            Description = "Open Shorts Test";
            SequenceNumber = 4;
            TimeoutPeriod = 30000;
            ScaleMatrix = new List<List<double>>();
            EnableScaleMatrix = false;
            IgnoreMatrix = new List<List<TestPixel>>();
            EnableIgnoreMatrix = false;
            // Goes through the Thresholds setter so that the new object's change notifications are
            // forwarded.
            Thresholds = new OpenShortsThresholds();
        }

        [XmlAttribute("UseOffset")]
        public bool UseOffset
        {
            get { return _useOffset; }
            set
            {
                if (_useOffset != value)
                {
                    _useOffset = value;
                    OnPropertyChanged("UseOffset");
                }
            }
        }

        [XmlElement("Thresholds")]
        public OpenShortsThresholds Thresholds
        {
            get
            {
                return _thresholds;
            }
            set
            {
                if (_thresholds != value)
                {
                    _thresholds = value;
                    // Dereferences the new value, so a non-null instance is required. After this,
                    // any property change inside the thresholds object is reported as a change to
                    // Thresholds.
                    _thresholds.PropertyChanged += this.ThresholdPropertyChanged;
                    OnPropertyChanged("Thresholds");
                }
            }
        }

        public string SensePattern
        {
            get
            {
                return _sensePattern;
            }
            set
            {
                //must be a hexadecimal number
                long result;
                // Accepts only strings that parse as a hexadecimal Int64. "FFFF" is stored exactly
                // as typed, while "12G4", null, or more than 16 digits are ignored without
                // notifying.
                if (_sensePattern != value && Int64.TryParse(value, System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.CurrentCulture, out result))
                {
                    _sensePattern = value;
                    OnPropertyChanged("SensePattern");
                }
            }
        }

        public int SampleCount
        {
            get
            {
                return _sampleCount;
            }
            set
            {
                // The equality check uses the raw value, so assigning 0 when the count is already
                // 1 still stores 1 and notifies again.
                if (_sampleCount != value)
                {
                    _sampleCount = value;
                    // Clamps non-positive counts to 1. For example, -3 is stored as 1.
                    _sampleCount = _sampleCount > 0 ? _sampleCount : 1;
                    OnPropertyChanged("SampleCount");
                }
            }
        }

        public bool FPCMode
        {
            get
            {
                return _fpcMode;
            }
            set
            {
                if (_fpcMode != value)
                {
                    _fpcMode = value;
                    OnPropertyChanged("FPCMode");
                }
            }
        }

        [XmlElement("ScaleMatrix")]
        public string ScaleMatrixText
        {
            get
            {
                return XMatrix.GetText(ScaleMatrix, "{0,5}", ',', true);
            }
            set
            {
                // Blank text resets every cell to 1.0 and keeps the current shape. A 2x3 matrix
                // produces two lines of "1, 1, 1, ", and an empty matrix produces empty text.
                // Width comes from the first row.
                if (string.IsNullOrEmpty(value.Trim()))
                {
                    var sb = new System.Text.StringBuilder();
                    int rows = ScaleMatrix.Count;
                    for (int i = 0; i < rows; ++i)
                    {
                        for (int j = 0; j < ScaleMatrix[0].Count; ++j)
                        {
                            sb.Append("1, ");
                            ScaleMatrix[i][j] = 1.0;
                        }
                        sb.Append("\r\n");
                    }
                    _scaleMatrixText = sb.ToString();
                }
                else
                {
                    var temp = XMatrix.GetDoubleMatrix(value, ',');
                    // A new matrix replaces the current one only when the current one is empty or
                    // every row matches its shape. This locks the shape after the first load.
                    if ((ScaleMatrix.Count == 0) ||
                        (temp.Count == ScaleMatrix.Count && temp.TrueForAll(row => row.Count == ScaleMatrix[0].Count)))
                    {                        
                        ScaleMatrix = temp;
                        _scaleMatrixText = value;
                    }
                    else
                    {
                        // The error reports the shape that is locked in, and ScaleMatrix and its
                        // text stay unchanged.
                        string message = string.Format("Scale matrix must be [ {0} X {1} ]!",
                                                   ScaleMatrix.Count, ScaleMatrix[0].Count);
                        Support.ShowErrorMessageBox(message);
                    }
                }
                // Fires on every assignment, whether the text was accepted, reset or refused.
                OnPropertyChanged("ScaleMatrixText");
            }
        }

        [XmlIgnore]
        public List<List<double>> ScaleMatrix { get; set; }

        public bool EnableScaleMatrix
        {
            get
            {
                return _enableScaleMatrix;
            }
            set
            {
                if (_enableScaleMatrix != value)
                {
                    _enableScaleMatrix = value;
                    OnPropertyChanged("EnableScaleMatrix");
                }
            }
        }

        [XmlElement("IgnoreMatrix")]
        public string IgnoreMatrixText
        {
            get
            {
                // Converts the cells to their plain values before formatting, so the text returned
                // is rebuilt from IgnoreMatrix and is not the string last assigned.
                return XMatrix.GetText(XMatrix.GetValueMatrix(IgnoreMatrix), "{0,5}", ',', true);
            }

            set
            {
                try
                {
                    var matrix = XMatrix.GetIntMatrix(value, ',');
                    var list = new List <List<TestPixel>>();
                    for (int i = 0; i < matrix.Count; ++i)
                    {
                        var row = new List<TestPixel>();
                        // Every row takes its width from the first row. A longer row is cut short,
                        // and a shorter row throws; the throw is caught below, and nothing has
                        // been assigned yet.
                        for (int j = 0; j < matrix[0].Count; ++j)
                        {
                            var cell = new TestPixel();
                            cell.Value = matrix[i][j];
                            // Subscribes each new cell so that editing any single cell raises
                            // IgnoreMatrixChanged. Replacing the whole matrix through this setter
                            // does not raise that event.
                            cell.PropertyChanged += IgnoreMatrix_PropertyChanged;
                            row.Add(cell);
                        }
                        list.Add(row);
                    }
                    _ignoreMatrixText = value;
                    IgnoreMatrix = list;
                    OnPropertyChanged("IgnoreMatrixText");
                    OnPropertyChanged("IgnoreMatrix");
                }
                catch (Exception e)
                {
                    Logger.AddError("Failed to set Ignore Matrix: {0}", e.Message);
                }
            }
        }

        private void IgnoreMatrix_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Forwards any property change of any cell, with null args and this object as the
            // sender.
            if (IgnoreMatrixChanged != null)
            {
                IgnoreMatrixChanged(this, null);
            }
        }

        [XmlIgnore]
        public List<List<TestPixel>> IgnoreMatrix { get; set; }

        //when IgnoreMatrixChanged, notice OpenShortsTest
        public event EventHandler IgnoreMatrixChanged;

        public bool EnableIgnoreMatrix
        {
            get
            {
                return _enableIgnoreMatrix;
            }
            set
            {
                if (_enableIgnoreMatrix != value)
                {
                    _enableIgnoreMatrix = value;
                    OnPropertyChanged("EnableIgnoreMatrix");
                    // Toggling the flag raises IgnoreMatrixChanged as well as the property
                    // notification, but only when the value actually changes.
                    if (IgnoreMatrixChanged != null)
                    {
                        IgnoreMatrixChanged(this, null);
                    }
                }
            }
        }



        private void ThresholdPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Reports every nested change as Thresholds, whichever property inside the thresholds
            // object changed.
            OnPropertyChanged("Thresholds");
        }

        private OpenShortsThresholds _thresholds;
        private int _sampleCount;
        /// <summary>
        /// UseOffset starts true. The constructor never assigns it, so this is its default.
        /// </summary>
        private bool _useOffset = true;
        private bool _fpcMode;

        private string _scaleMatrixText;
        private bool _enableScaleMatrix;

        private string _ignoreMatrixText;
        private bool _enableIgnoreMatrix;

        private string _sensePattern = "0aaa0aaa";
    }
}
