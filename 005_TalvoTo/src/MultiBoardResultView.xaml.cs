/*
 * Displays one test run's result for a board: a summary string, step and result lists, and three
 * channel matrices, all bound from XAML with the control as its own data context. Setting Test
 * rebuilds the row and column labels and IDs stored on that test from its touch device's channel
 * configuration, then notifies bindings. Changing Summary also re-raises the derived AllStepPass
 * and BackColor properties, and each matrix setter re-raises its matching visibility flag.
 * Selecting a results tab copies the drive, sense or pixel matrix into PixelsMatrix.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Test;
using Shared;

namespace TalvoTo
{
	public partial class MultiBoardResultView : UserControl, INotifyPropertyChanged
	{
        public event PropertyChangedEventHandler PropertyChanged;
        private bool _useTabScreen = false;
        private string _summary;
        private string _id;
        /// <summary>
        /// Holds whichever of the drive, sense or pixel matrices the selected tab last copied in;
        /// it is not filled independently.
        /// </summary>
        private List<List<TestPixel>> _pixelsMatrix;
        private List<List<TestPixel>> _driveMatrix;
        private List<List<TestPixel>> _senseMatrix;
        private List<List<TestPixel>> _pixelMatrix;
        private List<string> _testSteps;
        private List<string> _testResults;
        private Test.TestBase _test;

        /// <summary>
        /// Raises PropertyChanged for the named property; with no subscribers it does nothing.
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        public MultiBoardResultView()
		{
			InitializeComponent();
            // Tab changes decide which matrix is copied into PixelsMatrix, so the handler is
            // attached once, right after the XAML elements exist.
            ResultsTab.SelectionChanged += ResultsTab_SelectionChanged;
            // Binding to itself lets the XAML read Summary, ID, the matrices and the visibility
            // flags directly from this control.
            this.DataContext = this;
        }

        public TestBase Test
        {
            get { return _test; }
            set 
            { 
                _test = value;
                // The mapping lists are rebuilt before the change notification, so bindings that
                // react to Test already see the new labels and IDs.
                BuildMappingInfo();
                OnPropertyChanged("Test");
            }
        }

        public bool UseTabScreen
        {
            get { return _useTabScreen; }
            set
            {
                if (_useTabScreen != value)
                {
                    _useTabScreen = value;
                    OnPropertyChanged("UseTabScreen");
                }
            }

        }

        public string Summary
        {
            get { return _summary; }
            set
            {
                // Notifications go out only on a real change; AllStepPass and BackColor have no
                // setters, so their changes must be announced here.
                if (_summary != value)
                {
                    _summary = value;
                    OnPropertyChanged("Summary");
                    OnPropertyChanged("AllStepPass");
                    OnPropertyChanged("BackColor");
                }
            }

        }

        public string ID
        {
            get { return _id; }
            set {
                if (_id != value)
                {
                    _id = value;
                    OnPropertyChanged("ID");
                }
            }

        }

        public List<List<TestPixel>> PixelsMatrix
        {
            get { return _pixelsMatrix; }
            set
            {
                // Unlike the other setters there is no equality check, so reselecting a tab
                // re-raises the notification even for the same list.
                _pixelsMatrix = value; 
                OnPropertyChanged("PixelsMatrix");
            }
        }

        public List<List<TestPixel>> DriveMatrix
        {
            get { return _driveMatrix; }
            set 
            {
                if (_driveMatrix != value)
                {
                    _driveMatrix = value;
                    OnPropertyChanged("DriveMatrix");
                    // The visibility flag is computed from DriveMatrix, so it has to be
                    // re-announced whenever the matrix reference changes.
                    OnPropertyChanged("IsDriveMatixVisible");
                }

            }
        }

        public List<List<TestPixel>> SenseMatrix
        {
            get { return _senseMatrix; }
            set
            {
                if (_senseMatrix != value)
                {
                    _senseMatrix = value;
                    OnPropertyChanged("SenseMatrix");
                    OnPropertyChanged("IsSenseMatixVisible");
                }
            }
        }

        public List<List<TestPixel>> PixelMatrix
        {
            get { return _pixelMatrix; }
            set
            {
                if (_pixelMatrix != value)
                {
                    _pixelMatrix = value;
                    OnPropertyChanged("PixelMatrix");
                    OnPropertyChanged("IsPixelMatixVisible");
                }
            }
        }


        public List<string> TestSteps
        {
            get { return _testSteps; }
            set
            {
                if (_testSteps != value)
                {
                    _testSteps = value;
                    OnPropertyChanged("TestSteps");
                }
            }
        }

        public List<string> TestResults
        {
            get { return _testResults; }
            set
            {
                if (_testResults != value)
                {
                    _testResults = value;
                    OnPropertyChanged("TestResults");
                }
            }
        }

        /// <summary>
        /// False for both a null and an empty matrix, so a matrix with no rows counts as absent.
        /// </summary>
        public bool IsDriveMatixVisible
        {
            get { return (DriveMatrix != null) && (DriveMatrix.Count > 0); }
        }

        public bool IsSenseMatixVisible
        {
            get { return (SenseMatrix != null) && (SenseMatrix.Count > 0); }
        }
        
        public bool IsPixelMatixVisible
        {
            get { return (PixelMatrix != null) && (PixelMatrix.Count > 0); }
        }


        public bool AllStepPass
        {
            get
            {
                // A null or empty summary never counts as a pass.
                if (string.IsNullOrEmpty(Summary))
                {
                    return false;
                }
                else
                {
                    // Upper-casing makes the match case-insensitive but whole-string, so "passed"
                    // is true while "PASSED WITH WARNING" is false.
                    return Summary.ToUpper() == "PASSED";
                }
            }
        }

        public string BackColor
        {
            get
            {
                if (string.IsNullOrEmpty(Summary))
                {
                    return "White";
                }
                else
                {
                    // Contains is case-sensitive and the checks run in order, so the first keyword
                    // found sets the colour: "PASSED WITH WARNING" gives Orange because WARNING is
                    // tested before PASSED, and any text containing FAILED gives Pink.
                    if(Summary.Contains("FAILED")) return "Pink";
                    else if(Summary.Contains("ABORTED")) return "White";
                    else if(Summary.Contains("FAILED")) return "Pink";
                    else if(Summary.Contains("WARNING")) return "Orange";
                    else if(Summary.Contains("PASSED")) return "Green";
                    else return "White";
                }
            }
        }

        private void ResultsTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The handler is attached only to ResultsTab, so the sender is that TabControl.
            TabControl tab = sender as TabControl;
            // Index 1 shows the drive matrix, 2 the sense matrix and 4 the pixel matrix; index 3
            // and any other index leave PixelsMatrix as it was.
            switch (tab.SelectedIndex)
            {
                case 1:
                    PixelsMatrix = DriveMatrix;
                    break;
                case 2:
                    PixelsMatrix = SenseMatrix;
                    break;
                case 3:
                    break;
                case 4:
                    PixelsMatrix = PixelMatrix;
                    break;
                default:
                    break;
            }
        }

        private void BuildMappingInfo()
        {
            // The whole rebuild runs as one delegate passed to Support.Invoke, and it writes into
            // lists owned by the test, not by this control.
            Support.Invoke(() =>
                {
                    // All four lists are cleared first, so repeated calls replace the mapping
                    // instead of appending to it.
                    Test.VSeq.Clear();
                    Test.HSeq.Clear();
                    Test.RowID.Clear();
                    Test.ColID.Clear();

                    List<int> Ids = new List<int>();

                    List<Channels> TxArray = Test.TouchDevice.Configuration.TouchConfig.TxArray;
                    List<Channels> RxArray = Test.TouchDevice.Configuration.TouchConfig.RxArray;

                    // On a rotated frame the Tx and Rx arrays swap roles, so rows come from Rx
                    // channels and columns from Tx channels.
                    if (Test.TouchDevice.IsRotateFrame)
                    {
                        TxArray = Test.TouchDevice.Configuration.TouchConfig.RxArray;
                        RxArray = Test.TouchDevice.Configuration.TouchConfig.TxArray;

                        if (Test.TouchDevice.RxSeq != null)
                        {
                            for (int i = 0; i < Test.TouchDevice.RxSeq.Count; i++)
                            {
                                // Labels keep the device's sequence order without sorting; for
                                // example, RxSeq [3, 1] gives "Rx3", "Rx1".
                                Test.VSeq.Add(string.Format("Rx{0}", Test.TouchDevice.RxSeq[i]));
                            }
                        }

                        if (Test.TouchDevice.TxSeq != null)
                        {
                            for (int i = 0; i < Test.TouchDevice.TxSeq.Count; i++)
                            {
                                Test.HSeq.Add(string.Format("Tx{0}", Test.TouchDevice.TxSeq[i]));
                            }
                        }

                    }
                    else
                    {
                        // A null TxSeq or RxSeq simply leaves the matching label list empty.
                        if (Test.TouchDevice.TxSeq != null)
                        {
                            for (int i = 0; i < Test.TouchDevice.TxSeq.Count; i++)
                            {
                                Test.VSeq.Add(string.Format("Tx{0}", Test.TouchDevice.TxSeq[i]));
                            }
                        }

                        if (Test.TouchDevice.RxSeq != null)
                        {
                            for (int i = 0; i < Test.TouchDevice.RxSeq.Count; i++)
                            {
                                Test.HSeq.Add(string.Format("Rx{0}", Test.TouchDevice.RxSeq[i]));
                            }
                        }
                    }

                    Ids.Clear();
                    // Channels whose Number is 255 are skipped; the remaining numbers are sorted
                    // ascending before being stored as row IDs, so Numbers [5, 255, 2] give RowID
                    // [2, 5].
                    for (int i = 0; i < TxArray.Count; i++)
                    {
                        if (TxArray[i].Number != 255)
                        {
                            Ids.Add(TxArray[i].Number);
                        }
                    }

                    Ids.Sort();
                    for (int i = 0; i < Ids.Count; i++)
                    {
                        Test.RowID.Add(Ids[i]);
                    }

                    // The same scratch list is reused for the column IDs, so it must be emptied
                    // before collecting the Rx numbers.
                    Ids.Clear();

                    for (int i = 0; i < RxArray.Count; i++)
                    {
                        if (RxArray[i].Number != 255)
                        {
                            Ids.Add(RxArray[i].Number);
                        }
                    }

                    Ids.Sort();
                    for (int i = 0; i < Ids.Count; i++)
                    {
                        Test.ColID.Add(Ids[i]);
                    }
                });
        }
    }
}
