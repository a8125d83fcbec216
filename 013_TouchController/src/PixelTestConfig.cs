/*
 * Holds the pixel test step's settings: rounded numeric thresholds, warning enable flags, and five
 * sets of per-pixel values. Each set is kept both as TestPixel collections and as comma-separated
 * text. XML serialization reads and writes only the text properties. Their getters rebuild the
 * text from the current pixels, and their setters parse text into fresh TestPixel objects. Each
 * pixel built by a text setter is subscribed to a handler that raises a change for its whole
 * matrix or list, so an edit to one cell reaches listeners of this config.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Shared;

namespace TouchController
{
    [XmlRoot("PixelTest")]
    public class PixelTestConfig : TestConfig
    {
        /// <summary>
        /// Starts true, so UseOffset stays on unless a loaded configuration or a caller turns it
        /// off.
        /// </summary>
        private bool _useOffset = true;
        private bool _enableIgnoreMatrix;

        private string _ignoreMatrixText;
        private string _toleranceMatrixText;
        private string _goldenDiffMatrixText;
        private string _buttonToleranceText;
        private string _buttonGoldenValuesText;

        private int _sampleCount;
        private double _tolerance;
        private double _absoluteEdgeThreshold;
        private double _absoluteInnerThreshold;
        /// <summary>
        /// The warning thresholds and the button and warning-button baseline thresholds get no
        /// defaults in the constructor. They stay 0.0, and their enable flags stay false, until
        /// they are loaded or assigned.
        /// </summary>
        private double _absoluteEdgeThresholdWarning;
        private double _absoluteInnerThresholdWarning;
        private bool _enableEdgeThresholdWarning;
        private bool _enableInnerThresholdWarning;
        private double _deltaBaselineThreshold;
        private double _maxBaselineThreshold;
        private double _minBaselineThreshold;
        private double _maxBaselineThresholdWarning;
        private double _minBaselineThresholdWarning;
        private double _maxBaselineThresholdButton;
        private double _minBaselineThresholdButton;
        private double _maxBaselineThresholdWarningButton;
        private double _minBaselineThresholdWarningButton;

        private bool _enableMaxBaselineThresholdWarning;
        private bool _enableMinBaselineThresholdWarning;
        private bool _enableMaxBaselineThresholdWarningButton;
        private bool _enableMinBaselineThresholdWarningButton;

        /// <summary>
        /// Every assignment here goes through a setter that notifies, except EnableIgnoreMatrix,
        /// whose setter stays silent because the field is already false. The collections are
        /// created empty so the list properties are not null before any text is loaded.
        /// </summary>
        public PixelTestConfig()
        {
            this.Description = "Pixel Test";
            this.SequenceNumber = 5;
            this.TimeoutPeriod = 30000;
            this.SampleCount = 5;
            this.DeltaBaselineThreshold = 10000;
            this.MaxBaselineThreshold = 5000;
            this.MinBaselineThreshold = -5000;
            this.AbsoluteInnerThreshold = 1000;
            this.AbsoluteEdgeThreshold = 5000;
            this.Tolerance = 300;

            this.IgnoreMatrix = new List<List<TestPixel>>();
            this.ToleranceMatrix = new List<List<TestPixel>>();
            this.GoldenDiffMatrix = new List<List<TestPixel>>();

            this.ButtonTolerance = new List<TestPixel>();
            this.ButtonGoldenValues = new List<TestPixel>();

            this.EnableIgnoreMatrix = false;
        }

        /// <summary>
        /// Serialized as an attribute on the PixelTest root element rather than as a child element.
        /// Like every other setter in this class except EnableIgnoreMatrix, it has no equality
        /// check and notifies on each assignment.
        /// </summary>
        [XmlAttribute("UseOffset")]
        public bool UseOffset
        {
            get
            {
                return _useOffset;
            }
            set
            {
                _useOffset = value;
                this.OnPropertyChanged("UseOffset");
            }
        }

        /// <summary>
        /// These four flags pair with the Max/Min baseline warning values below by name only. This
        /// class does not link them, so setting a warning value does not enable it.
        /// </summary>
        public bool EnableMaxBaselineThresholdWarning
        {
            get
            {
                return _enableMaxBaselineThresholdWarning;
            }
            set { _enableMaxBaselineThresholdWarning = value; this.OnPropertyChanged("EnableMaxBaselineThresholdWarning"); }
        }

        public bool EnableMinBaselineThresholdWarning
        {
            get
            {
                return _enableMinBaselineThresholdWarning;
            }
            set { _enableMinBaselineThresholdWarning = value; this.OnPropertyChanged("EnableMinBaselineThresholdWarning"); }
        }

        public bool EnableMaxBaselineThresholdWarningButton
        {
            get
            {
                return _enableMaxBaselineThresholdWarningButton;
            }
            set { _enableMaxBaselineThresholdWarningButton = value; this.OnPropertyChanged("EnableMaxBaselineThresholdWarningButton"); }
        }

        public bool EnableMinBaselineThresholdWarningButton
        {
            get
            {
                return _enableMinBaselineThresholdWarningButton;
            }
            set { _enableMinBaselineThresholdWarningButton = value; this.OnPropertyChanged("EnableMinBaselineThresholdWarningButton"); }
        }

        /// <summary>
        /// Every double threshold in this class is rounded to two decimals on set with the default
        /// midpoint-to-even rule, so 0.125 becomes 0.12 and 0.375 becomes 0.38. The notification is
        /// raised even when rounding leaves the stored value unchanged.
        /// </summary>
        public double DeltaBaselineThreshold
        {
            get
            {
                return _deltaBaselineThreshold;
            }
            set
            {
                _deltaBaselineThreshold = Math.Round(value, 2);
                this.OnPropertyChanged("DeltaBaselineThreshold");
            }
        }

        /// <summary>
        /// Neither this setter nor MinBaselineThreshold's compares the pair, so keeping max above
        /// min is up to the caller. The constructor defaults are 5000 and -5000.
        /// </summary>
        public double MaxBaselineThreshold
        {
            get
            {
                return _maxBaselineThreshold;
            }
            set
            {
                _maxBaselineThreshold = Math.Round(value, 2);
                this.OnPropertyChanged("MaxBaselineThreshold");
            }
        }

        public double MinBaselineThreshold
        {
            get
            {
                return _minBaselineThreshold;
            }
            set
            {
                _minBaselineThreshold = Math.Round(value, 2);
                this.OnPropertyChanged("MinBaselineThreshold");
            }
        }

        /// <summary>
        /// The button variants are separate values with no constructor default, rounded and
        /// notified the same way as the panel thresholds above.
        /// </summary>
        public double MaxBaselineThresholdButton
        {
            get
            {
                return _maxBaselineThresholdButton;
            }
            set
            {
                _maxBaselineThresholdButton = Math.Round(value, 2);
                this.OnPropertyChanged("MaxBaselineThresholdButton");
            }
        }

        public double MinBaselineThresholdButton
        {
            get
            {
                return _minBaselineThresholdButton;
            }
            set
            {
                _minBaselineThresholdButton = Math.Round(value, 2);
                this.OnPropertyChanged("MinBaselineThresholdButton");
            }
        }

        public double MaxBaselineThresholdWarning
        {
            get
            {
                return _maxBaselineThresholdWarning;
            }
            set
            {
                _maxBaselineThresholdWarning = Math.Round(value, 2);
                this.OnPropertyChanged("MaxBaselineThresholdWarning");
            }
        }

        public double MinBaselineThresholdWarning
        {
            get
            {
                return _minBaselineThresholdWarning;
            }
            set
            {
                _minBaselineThresholdWarning = Math.Round(value, 2);
                this.OnPropertyChanged("MinBaselineThresholdWarning");
            }
        }

        public double MaxBaselineThresholdWarningButton
        {
            get
            {
                return _maxBaselineThresholdWarningButton;
            }
            set
            {
                _maxBaselineThresholdWarningButton = Math.Round(value, 2);
                this.OnPropertyChanged("MaxBaselineThresholdWarningButton");
            }
        }

        public double MinBaselineThresholdWarningButton
        {
            get
            {
                return _minBaselineThresholdWarningButton;
            }
            set
            {
                _minBaselineThresholdWarningButton = Math.Round(value, 2);
                this.OnPropertyChanged("MinBaselineThresholdWarningButton");
            }
        }

        /// <summary>
        /// These two flags sit beside AbsoluteInnerThresholdWarning and
        /// AbsoluteEdgeThresholdWarning but, like the baseline flags, are only stored and notified
        /// here.
        /// </summary>
        public bool EnableInnerThresholdWarning { get { return _enableInnerThresholdWarning; } set { _enableInnerThresholdWarning = value; this.OnPropertyChanged("EnableInnerThresholdWarning"); } }
        public bool EnableEdgeThresholdWarning { get { return _enableEdgeThresholdWarning; } set { _enableEdgeThresholdWarning = value; this.OnPropertyChanged("EnableEdgeThresholdWarning"); } }

        /// <summary>
        /// The defaults are 1000 for the inner threshold and 5000 for the edge threshold. The two
        /// are independent, and no ordering between them is enforced.
        /// </summary>
        public double AbsoluteInnerThreshold
        {
            get
            {
                return _absoluteInnerThreshold;
            }
            set
            {
                _absoluteInnerThreshold = Math.Round(value, 2);
                this.OnPropertyChanged("AbsoluteInnerThreshold");
            }
        }

        public double AbsoluteEdgeThreshold
        {
            get
            {
                return _absoluteEdgeThreshold;
            }
            set
            {
                _absoluteEdgeThreshold = Math.Round(value, 2);
                this.OnPropertyChanged("AbsoluteEdgeThreshold");
            }
        }

        public double AbsoluteInnerThresholdWarning
        {
            get
            {
                return _absoluteInnerThresholdWarning;
            }
            set
            {
                _absoluteInnerThresholdWarning = Math.Round(value, 2);
                this.OnPropertyChanged("AbsoluteInnerThresholdWarning");
            }
        }

        public double AbsoluteEdgeThresholdWarning
        {
            get
            {
                return _absoluteEdgeThresholdWarning;
            }
            set
            {
                _absoluteEdgeThresholdWarning = Math.Round(value, 2);
                this.OnPropertyChanged("AbsoluteEdgeThresholdWarning");
            }
        }

        /// <summary>
        /// Unlike NoiseTestConfig's SampleCount this setter has no equality check, but it clamps
        /// the same way: 0 or a negative count is stored as 1, and the notification is raised
        /// either way.
        /// </summary>
        public int SampleCount
        {
            get
            {
                return _sampleCount;
            }
            set
            {
                _sampleCount = value;

                _sampleCount = _sampleCount > 0 ? _sampleCount : 1;

                this.OnPropertyChanged("SampleCount");
            }
        }

        /// <summary>
        /// Serialized as an attribute of the root element, like UseOffset; the constructor sets it
        /// to 300.
        /// </summary>
        [XmlAttribute]
        public double Tolerance
        {
            get
            {
                return _tolerance;
            }
            set
            {
                _tolerance = Math.Round(value, 2);
                this.OnPropertyChanged("Tolerance");
            }
        }

        #region Ignore Matrix

        /// <summary>
        /// Excluded from XML; the matrix is saved and loaded through IgnoreMatrixText. Assigning
        /// this property directly does not subscribe the new pixels to
        /// IgnoreMatrix_PropertyChanged, so only pixels created by the text setter forward their
        /// changes.
        /// </summary>
        [XmlIgnore]
        public List<List<TestPixel>> IgnoreMatrix { get; set; }

        [XmlElement("IgnoreMatrix")]
        public string IgnoreMatrixText
        {
            get
            {
                // Rebuilt from the current pixels on every read, with each integer right-aligned
                // in a five-character field, so 7 becomes "    7". Edits made to pixels therefore
                // show up in the saved text.
                return XMatrix.GetText<int>(XMatrix.GetValueMatrix(IgnoreMatrix), "{0,5}", ',', true);
            }
            set
            {
                try
                {
                    // Parsing happens before anything is replaced, so a parse failure goes to the
                    // catch below and leaves the current matrix untouched.
                    var valueMatrix = XMatrix.GetIntMatrix(value, ',');
                    var ignoreMatrix = new List<List<TestPixel>>();

                    for (var y = 0; y < valueMatrix.Count; y++)
                    {
                        var ignoreRow = new List<TestPixel>();

                        // Every row is read to the width of the first row. Extra cells in a longer
                        // row are dropped, and a shorter row throws when indexed past its end,
                        // which aborts the whole load through the catch. An empty parse result
                        // yields an empty matrix, because the outer loop never runs and row 0 is
                        // never read.
                        for (var x = 0; x < valueMatrix[0].Count; x++)
                        {
                            var pixel = new TestPixel();
                            pixel.Value = valueMatrix[y][x];
                            // Each cell forwards its own changes, so editing one pixel raises a
                            // change for the whole IgnoreMatrix.
                            pixel.PropertyChanged += IgnoreMatrix_PropertyChanged;
                            ignoreRow.Add(pixel);
                        }
                        ignoreMatrix.Add(ignoreRow);
                    }

                    _ignoreMatrixText = value;
                    // The new matrix replaces the old one in a single assignment after every row
                    // is built, so listeners never see a half-filled matrix.
                    IgnoreMatrix = ignoreMatrix;
                    this.OnPropertyChanged("IgnoreMatrixText");
                    this.OnPropertyChanged("IgnoreMatrix");
                }
                catch(Exception e)
                {
                    // The error is logged and swallowed rather than rethrown. A bad value in a
                    // loaded file therefore leaves the earlier or default matrix in place without
                    // stopping the rest of deserialization.
                    Logger.AddError("Failed to set Ignore Matrix: {0}", e.Message);
                }
            }
        }

        /// <summary>
        /// Any property change on any subscribed pixel is reported as a change of the whole
        /// IgnoreMatrix, whichever cell or property changed.
        /// </summary>
        void IgnoreMatrix_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            this.OnPropertyChanged("IgnoreMatrix");
        }
        #endregion Ignore Matrix


        #region Golden Matrix

        [XmlIgnore]
        public List<List<TestPixel>> GoldenDiffMatrix { get; set; }

        [XmlElement("GoldenDiffMatrix")]
        public string GoldenDiffMatrixText
        {
            get
            {
                // Rebuilt on each read, with each double right-aligned in eight characters and two
                // decimals, so 12.5 becomes "   12.50".
                return XMatrix.GetText<Double>(XMatrix.GetThresholdMatrix(GoldenDiffMatrix), "{0,8:0.00}", ',', true);
            }
            set
            {
                try
                {
                    // Follows the same load pattern as IgnoreMatrixText, but each cell is parsed
                    // as a double and stored in the pixel's Threshold. Every row is read to the
                    // first row's width.
                    var diffMatrix = XMatrix.GetDoubleMatrix(value, ',');
                    var goldenMatrix = new List<List<TestPixel>>();

                    for (var y = 0; y < diffMatrix.Count; y++)
                    {
                        var goldenRow = new List<TestPixel>();

                        for (var x = 0; x < diffMatrix[0].Count; x++)
                        {
                            var pixel = new TestPixel();
                            pixel.Threshold = diffMatrix[y][x];
                            pixel.PropertyChanged += GoldenDiffMatrix_PropertyChanged;
                            // Cells whose parsed value is NaN get Hightlight set to 4; numeric
                            // cells keep whatever Hightlight a new TestPixel starts with.
                            if (double.IsNaN(pixel.Threshold))
                                pixel.Hightlight = 4;

                            goldenRow.Add(pixel);
                        }
                        goldenMatrix.Add(goldenRow);
                    }

                    _goldenDiffMatrixText = value;
                    GoldenDiffMatrix = goldenMatrix;
                    this.OnPropertyChanged("GoldenDiffMatrixText");
                    this.OnPropertyChanged("GoldenDiffMatrix");
                }
                catch (Exception e)
                {
                    Logger.AddError("Failed to set GoldenDiffMatrix: {0}", e.Message);
                }
            }
        }

        /// <summary>
        /// Reports any subscribed pixel's change as a change of the whole GoldenDiffMatrix.
        /// </summary>
        void GoldenDiffMatrix_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            this.OnPropertyChanged("GoldenDiffMatrix");
        }
        #endregion Golden Matrix

        #region ToleranceMatrix

        /// <summary>
        /// Excluded from XML like the other collections; ToleranceMatrixText is its serialized
        /// form.
        /// </summary>
        [XmlIgnore]
        public List<List<TestPixel>> ToleranceMatrix { get; set; }

        [XmlElement("ToleranceMatrix")]
        public string ToleranceMatrixText
        {
            get
            {
                return XMatrix.GetText<Double>(XMatrix.GetThresholdMatrix(ToleranceMatrix), "{0,8:0.00}", ',', true);
            }
            set
            {
                try
                {
                    // Parsed as doubles into each pixel's Threshold, with rows read to the first
                    // row's width. Any failure is logged and leaves the current ToleranceMatrix as
                    // it was.
                    var toleranceMatrix = XMatrix.GetDoubleMatrix(value, ',');
                    var toleranceTempMatrix = new List<List<TestPixel>>();

                    for (var y = 0; y < toleranceMatrix.Count; y++)
                    {
                        var tolRow = new List<TestPixel>();

                        for (var x = 0; x < toleranceMatrix[0].Count; x++)
                        {
                            var toleranceItem = new TestPixel();
                            toleranceItem.Threshold = toleranceMatrix[y][x];
                            toleranceItem.PropertyChanged += ToleranceMatrix_PropertyChanged;
                            tolRow.Add(toleranceItem);
                        }

                        toleranceTempMatrix.Add(tolRow);
                    }
                    _toleranceMatrixText = value;
                    ToleranceMatrix = toleranceTempMatrix;
                    this.OnPropertyChanged("ToleranceMatrixText");
                    this.OnPropertyChanged("ToleranceMatrix");
                }
                catch (Exception e)
                {
                    Logger.AddError("Failed to set ToleranceMatrix: {0}", e.Message);
                }
            }
        }

        void ToleranceMatrix_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            this.OnPropertyChanged("ToleranceMatrix");
        }
        #endregion ToleranceMatrix

        #region ButtonTolerance

        /// <summary>
        /// A flat list with one TestPixel per entry, saved through ButtonToleranceText. Direct
        /// assignment bypasses the per-item change forwarding that the text setter adds.
        /// </summary>
        [XmlIgnore]
        public List<TestPixel> ButtonTolerance { get; set; }

        [XmlElement("ButtonTolerance")]
        public string ButtonToleranceText
        {
            get
            {
                // Rebuilt from the current items on each read: comma-separated values, each eight
                // characters wide with two decimals.
                return XList.GetText<Double>(XList.GetThresholdList(ButtonTolerance), "{0,8:0.00}", ',');
            }
            set
            {
                try
                {
                    // There is no row width to match here, so every parsed value becomes one item.
                    // A parse failure is logged and keeps the current list.
                    var toleranceList = XList.PopulateArray(value, ',');
                    var toleranceTempList = new List<TestPixel>();

                    for (var i = 0; i < toleranceList.Count; i++)
                    {
                        var toleranceItem = new TestPixel();
                        toleranceItem.Threshold = toleranceList[i];
                        toleranceItem.PropertyChanged += ButtonTolerance_PropertyChanged;
                        toleranceTempList.Add(toleranceItem);
                    }
                    _buttonToleranceText = value;
                    ButtonTolerance = toleranceTempList;
                    this.OnPropertyChanged("ButtonToleranceText");
                    this.OnPropertyChanged("ButtonTolerance");
                }
                catch (Exception e)
                {
                    Logger.AddError("Failed to set ButtonToleranceText: {0}", e.Message);
                }
            }
        }

        void ButtonTolerance_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            this.OnPropertyChanged("ButtonTolerance");
        }
        #endregion ButtonTolerance

        #region ButtonGoldenValues

        [XmlIgnore]
        public List<TestPixel> ButtonGoldenValues { get; set; }

        [XmlElement("ButtonGoldenValues")]
        public string ButtonGoldenValuesText
        {
            get
            {
                return XList.GetText<Double>(XList.GetThresholdList(ButtonGoldenValues), "{0,8:0.00}", ',');
            }
            set
            {
                try
                {
                    // Uses the same text format and load behaviour as ButtonToleranceText, with
                    // each value stored in an item's Threshold and hooked to
                    // ButtonGoldenValues_PropertyChanged.
                    var goldenList = XList.PopulateArray(value, ',');
                    var goldenTempList = new List<TestPixel>();

                    for (var i = 0; i < goldenList.Count; i++)
                    {
                        var goldenItem = new TestPixel();
                        goldenItem.Threshold = goldenList[i];
                        goldenItem.PropertyChanged += ButtonGoldenValues_PropertyChanged;
                        goldenTempList.Add(goldenItem);
                    }
                    _buttonGoldenValuesText = value;
                    ButtonGoldenValues = goldenTempList;
                    this.OnPropertyChanged("ButtonGoldenValuesText");
                    this.OnPropertyChanged("ButtonGoldenValues");
                }
                catch (Exception e)
                {
                    Logger.AddError("Failed to set ButtonGoldenValuesText: {0}", e.Message);
                }
            }
        }

        void ButtonGoldenValues_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            this.OnPropertyChanged("ButtonGoldenValues");
        }

        #endregion ButtonGoldenValues

        /// <summary>
        /// This is the only setter in this class with an equality check. Assigning the current
        /// value raises no notification, which is why the constructor's false assignment is silent.
        /// </summary>
        public bool EnableIgnoreMatrix
        {
            get { return _enableIgnoreMatrix; }
            set
            {
                if (_enableIgnoreMatrix != value)
                {
                    _enableIgnoreMatrix = value;
                    this.OnPropertyChanged("EnableIgnoreMatrix");
                }
            }
        }
    }
}
