/*
 * Summarises a finished production run for the result screen. Run resets the view flags and folds
 * the states of every sorted step into one state, a summary text and a color name; on failure it
 * also finds the lowest non-negative bin code. It then updates the chip counters on ProductionTest
 * and copies the open/shorts and pixel averages into this step's own matrices, flipped as
 * configured. MakeMatrix later picks one matrix by index for PixelsMatrix. GetMatrix and
 * CloneMatrix both transpose when the device reports rotated frames, so both display paths share
 * one orientation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using System.Windows.Controls;
using Test;
using TouchController;
using Shared;

namespace TalvoTo
{
    public class ResumeStep : ProductionStep
    {

        #region public
        /// <summary>
        /// Reads the owning ProductionTest's global criteria, so ProductionTest must be set before
        /// this is read.
        /// </summary>
        public bool UseTabScreen { get { return ProductionTest.Criteria.Globals.UseTabScreen; } }
        public TestBase Test { get; set; }
        public ProductionTest ProductionTest { get; set; }

        /// <summary>
        /// Both values are fixed here instead of coming from the production configuration as in the
        /// other steps.
        /// </summary>
        public override int SequenceNumber { get { return 999; } }
        public override bool Enabled { get { return true; } }

        /// <summary>
        /// The list is fetched from ProductionTest on each access; it is not a copy.
        /// </summary>
        public List<ProductionStep> SortedProductionSteps { get { return ProductionTest.SortedProductionSteps; } }
        public bool AllStepPass { get; set; }

        public string ChipSerial { get { return ProductionTest.Serial; } }
        
        #region matrix output
        /// <summary>
        /// A change is raised only when the size really changes; the backing field starts at 9.
        /// </summary>
        public int PixelSize
        {
            get { return _pixelSize; }
            set
            {
                if (_pixelSize != value)
                {
                    _pixelSize = value;
                    OnPropertyChanged("PixelSize");
                }
            }
        }

        /// <summary>
        /// This returns an empty string unless the device is in production full screen. In full
        /// screen the prompt depends on whether the bar code or the space bar starts the next
        /// module.
        /// </summary>
        public string Instruction
        {
            get
            {
                if (!ProductionTest.TouchDevice.IsProductionFullScreen) { return string.Empty; }
                else
                {
                    if (ProductionTest.UseBarCode) { return "Load next module and scan bar code to start"; }
                    else { return "Load next module and press space bar to start"; }
                }
            }
        }

        public string TestResultSummary { get; set; }

        public string BackColor { get; set; }

        private List<List<TestPixel>> _pixelsMatrix;
        /// <summary>
        /// The setter raises a change on every assignment, even of the same reference, so each
        /// MakeMatrix call refreshes the view.
        /// </summary>
        public List<List<TestPixel>> PixelsMatrix
        {
            get { return _pixelsMatrix; }
            set
            {
                _pixelsMatrix = value;
                OnPropertyChanged("PixelsMatrix");
            }
        }

        private List<List<TestPixel>> _driveMatrix;
        /// <summary>
        /// This is read-only from outside. PrepareMatrix fills it through CloneMatrix and announces
        /// the change itself, because CloneMatrix may refill the existing lists in place.
        /// </summary>
        public List<List<TestPixel>> DriveMatrix { get { return _driveMatrix; } }

        private List<List<TestPixel>> _senseMatrix;
        public List<List<TestPixel>> SenseMatrix { get { return _senseMatrix; }  }

        private List<List<TestPixel>> _pixelMatrix;
        public List<List<TestPixel>> PixelMatrix { get { return _pixelMatrix; } }

        /// <summary>
        /// Each Show flag raises a change on every set. SetupMatrixView clears all five and then
        /// turns on those whose step is in the sorted list.
        /// </summary>
        private bool _showDrive = false;
        public bool ShowDrive
        {
            get { return _showDrive; }
            set
            {
                _showDrive = value;
                OnPropertyChanged("ShowDrive");
            }
        }

        private bool _showSense = false;
        public bool ShowSense
        {
            get { return _showSense; }
            set
            {
                _showSense = value;
                OnPropertyChanged("ShowSense");
            }
        }

        private bool _showPixel = false;
        public bool ShowPixel
        {
            get { return _showPixel; }
            set
            {
                _showPixel = value;
                OnPropertyChanged("ShowPixel");
            }
        }

        private bool _showSensitivity = false;
        public bool ShowSensitivity
        {
            get { return _showSensitivity; }
            set
            {
                _showSensitivity = value;
                OnPropertyChanged("ShowSensitivity");
            }
        }

        private bool _showPhase = false;
        public bool ShowPhase
        {
            get { return _showPhase; }
            set
            {
                _showPhase = value;
                OnPropertyChanged("ShowPhase");
            }
        }
        #endregion
        #endregion

        #region constructor
        private int _pixelSize = 9;

        /// <summary>
        /// contructor
        /// </summary>
        /// <param name="device">device to run test program on</param>
        /// <param name="productionTest">production test that owns this step</param>
        public ResumeStep(Device device, ProductionTest productionTest)
        {
            TouchDevice = device;
            ProductionTest = productionTest;

            Test = new ConnectionTest(device);
            ID = ProductionStepID.Resume;
            Name = "Resume";
        }

        #endregion

        #region override method
        public override bool Run()
        {
            // Reset runs first so BinCode is empty before bins are gathered and the Show flags
            // match the current step list.
            Reset();

            AllStepPass = true;
            TestResultSummary = "PASSED";
            bool hasWarning = false, hasFailure = false, hasAbort = false;
            // A single pass records whether any step Failed, gave a Warning or was Aborted.
            foreach (ProductionStep pStep in SortedProductionSteps)
            {
                if (pStep.State == TestState.Failed) { hasFailure = true; }
                if (pStep.State == TestState.Warning) { hasWarning = true; }
                if (pStep.State == TestState.Aborted) { hasAbort = true; }
            }

            if (hasFailure || hasWarning || hasAbort)
            {
                AllStepPass = false;
                // Precedence is Failed, then Aborted, then Warning. For example, one Warning plus
                // one Aborted step gives Aborted.
                if(hasFailure) { State = TestState.Failed; }
                else if (hasAbort) { State = TestState.Aborted; }
                else { State = TestState.Warning; }
            }
            else
            {
                AllStepPass = true;
                State = TestState.Passed;
            }

            // Bins are gathered only on failure, and then from every step, passing ones included;
            // negative codes are skipped.
            if (hasFailure)
            {
                foreach (ProductionStep pStep in SortedProductionSteps)
                {
                    foreach (int bin in pStep.BinCode)
                    {
                        if (bin >= 0)
                        {
                            BinCode.Add(bin);
                        }
                    }
                }

                // If no step left a usable code, the configured other-fail bin is used so the
                // summary always has a number.
                if (BinCode.Count == 0)
                {
                    BinCode.Add(TouchDevice.ProductionConfig.BinCodeOtherFail);
                }

                // The codes are sorted ascending and the smallest is reported. For example, step
                // codes 7, -1 and 3 give [3, 7] and "FAILED (BIN 3)".
                BinCode.Sort();
                TestResultSummary = string.Format("FAILED (BIN {0})", BinCode[0]);
                BackColor = "Pink";
            }
            else if (hasAbort)
            {
                TestResultSummary = "ABORTED";
                BackColor = "White";
            }
            else if (hasWarning)
            {
                TestResultSummary = "WARNING";
                BackColor = "Orange";
            }
            else
            {
                TestResultSummary = "PASSED";
                BackColor = "Green";
            }

            // Warnings and aborts make AllStepPass false, so they count toward TotalChipsFailed as
            // well.
            ProductionTest.TotalChipsProduced++;
            if (AllStepPass) { ProductionTest.TotalChipsPassed++; }
            else { ProductionTest.TotalChipsFailed++; }

            PrepareMatrix();

            // The result is true whatever the combined state.
            return true;
        }

        private void PrepareMatrix()
        {
            // The sources are read through ProductionTest's step properties, whether or not those
            // steps are in the sorted list. A null source leaves the matching matrix as it was.
            CloneMatrix(ref _driveMatrix, ProductionTest.OpenShortsStep.OpenShortsTest.DriveAvgMatrix);
            CloneMatrix(ref _senseMatrix, ProductionTest.OpenShortsStep.OpenShortsTest.SenseAvgMatrix);
            CloneMatrix(ref _pixelMatrix, ProductionTest.PixelTestStep.PixelTest.PixelAvgMatrix);

            // A horizontal flip reverses each inner list, and a vertical flip reverses the outer
            // list; null matrices are skipped. The lists belong to this step, so the tests'
            // matrices keep their order. Flips also don't pile up across runs, because each clone
            // overwrites every position by index first.
            if (TouchDevice.ProductionConfig.Globals.FlipHorizontal)
            {
                foreach (List<TestPixel> aColumn in _driveMatrix ?? new List<List<TestPixel>>())
                {
                    aColumn.Reverse();
                }
                foreach (List<TestPixel> aColumn in _senseMatrix ?? new List<List<TestPixel>>())
                {
                    aColumn.Reverse();
                }
                foreach (List<TestPixel> aColumn in _pixelMatrix ?? new List<List<TestPixel>>())
                {
                    aColumn.Reverse();
                }
            }
            if (TouchDevice.ProductionConfig.Globals.FlipVertical)
            {
                if (_driveMatrix != null) { _driveMatrix.Reverse(); }
                if (_senseMatrix != null) { _senseMatrix.Reverse(); }
                if (_pixelMatrix != null) { _pixelMatrix.Reverse(); }
            }

            // Changes are raised after the flips so that views see the final orientation.
            OnPropertyChanged("DriveMatrix");
            OnPropertyChanged("SenseMatrix");
            OnPropertyChanged("PixelMatrix");
        }

        public override void Reset(bool needResetChipForTest = true)
        {
            // The Show flags are rebuilt from the current step list before the state and bins are
            // cleared.
            SetupMatrixView();
            State = TestState.NotPerformed;
            BinCode.Clear();
        }

        private void SetupMatrixView()
        {
            ShowDrive = ShowSense = ShowPixel = ShowSensitivity = ShowPhase = false;

            foreach (ProductionStep pStep in ProductionTest.SortedProductionSteps)
            {
                if(pStep.ID == ProductionStepID.OpenShortsTest)
                {
                    // The drive matrix stays hidden for the QTC800H chip; the sense matrix is
                    // shown whenever the open/shorts step is present.
                    if (TouchDevice.ChipID != ChipID.QTC800H){ ShowDrive = true; }                    
                    ShowSense = true;
                }
                if(pStep.ID == ProductionStepID.PixelTest)
                {
                    ShowPixel = true;
                }
                if(pStep.ID == ProductionStepID.SensitivityTest)
                {
                    ShowSensitivity = true;
                }
                if(pStep.ID == ProductionStepID.PhaseDelayTest)
                {
                    ShowPhase = true;
                }
            }
        }

        public override void Stop()
        {

        }
        #endregion

        /// <summary>
        /// Index 1 selects the drive average and 2 the sense average, 3 the raw pixel matrix and 4
        /// the pixel average, and 5 the sensitivity average. Each is used only when the step with
        /// that ID is in the sorted list; any other index leaves PixelsMatrix unchanged.
        /// </summary>
        public void MakeMatrix(int index)
        {
            if (index == 1)
            {
                // The step that is found serves only as a presence check; the matrix itself is
                // read through ProductionTest's property.
                OpenShortsStep temp = (OpenShortsStep)SortedProductionSteps.Where(s => s.ID == ProductionStepID.OpenShortsTest).FirstOrDefault();
                if (temp != null)
                {
                    PixelsMatrix = GetMatrix(ProductionTest.OpenShortsStep.OpenShortsTest.DriveAvgMatrix);

                }
            }
            if (index == 2)
            {
                OpenShortsStep temp = (OpenShortsStep)SortedProductionSteps.Where(s => s.ID == ProductionStepID.OpenShortsTest).FirstOrDefault();
                if (temp != null)
                {
                    PixelsMatrix = GetMatrix(ProductionTest.OpenShortsStep.OpenShortsTest.SenseAvgMatrix);
                }
            }
            if (index == 3)
            {
                PixelTestStep temp = (PixelTestStep)SortedProductionSteps.Where(s => s.ID == ProductionStepID.PixelTest).FirstOrDefault();
                if (temp != null)
                {
                    PixelsMatrix = GetMatrix(ProductionTest.PixelTestStep.PixelTest.PixelRawMatrix);
                }
            }
            if (index == 4)
            {
                PixelTestStep temp = (PixelTestStep)SortedProductionSteps.Where(s => s.ID == ProductionStepID.PixelTest).FirstOrDefault();
                if (temp != null)
                {
                    PixelsMatrix = GetMatrix(ProductionTest.PixelTestStep.PixelTest.PixelAvgMatrix);
                }
            }
            if (index == 5)
            {
                SensitivityTestStep temp = (SensitivityTestStep)SortedProductionSteps.Where(s => s.ID == ProductionStepID.SensitivityTest).FirstOrDefault();
                if (temp != null)
                {
                    PixelsMatrix = GetMatrix(ProductionTest.SensitivityTestStep.SensitivityTest.AvgMatrix);
                }
            }           
        }

        private List<List<TestPixel>> GetMatrix(List<List<TestPixel>> m)
        {
            // Without rotation the same list is returned with no copy, so PixelsMatrix then shares
            // the test's lists.
            if (!TouchDevice.IsRotateFrame) { return m; }
            int numrow, numcolumn;
            XMatrix.GetMatrixSize(m, out numrow, out numcolumn);

            List<List<TestPixel>> newMatrix = new List<List<TestPixel>>();
            // Transposes into new cells: newMatrix[i][j] is a clone of m[j][i]. For example, a
            // source with 2 outer lists of 3 becomes 3 outer lists of 2.
            for (int i = 0; i < numcolumn; i++)
            {
                List<TestPixel> newColumn = new List<TestPixel>();
                for (int j = 0; j < numrow; j++)
                {
                    TestPixel temp = new TestPixel();
                    temp.Clone(m[j][i]);
                    newColumn.Add(temp);
                }
                newMatrix.Add(newColumn);
            }
            return newMatrix;
        }

        /// <summary>
        /// Copies src into dest cell by cell, transposing when IsRotateFrame is set. dest is reused
        /// when its shape already fits and is rebuilt otherwise; a null src leaves dest untouched.
        /// </summary>
        private void CloneMatrix(ref List<List<TestPixel>> dest, List<List<TestPixel>> src)
        {
            if (src != null)
            {
                int numrow, numcolumn;
                XMatrix.GetMatrixSize(src, out numrow, out numcolumn);
                if (!TouchDevice.IsRotateFrame)
                {
                    #region match with GetMatrix
                    // Only the outer count and the first inner list are checked before the
                    // existing lists are reused.
                    if (dest == null || dest.Count != numrow || dest[0].Count != numcolumn)
                    {
                        dest = new List<List<TestPixel>>();
                        for (int i = 0; i < numrow; i++)
                        {
                            List<TestPixel> newColumn = new List<TestPixel>();
                            for (int j = 0; j < numcolumn; j++)
                            {
                                TestPixel newElement = new TestPixel();
                                newColumn.Add(newElement);
                            }
                            dest.Add(newColumn);
                        }
                    }

                    for (int i = 0; i < numrow; i++)
                    {
                        for (int j = 0; j < numcolumn; j++)
                        {
                            // Existing cells are overwritten in place, so the lists and TestPixel
                            // objects handed out earlier stay the same instances.
                            dest[i][j].Clone(src[i][j]);
                        }
                    }
                    return;
                    #endregion
                }

                #region wwith newMatrix 
                // The rotated shape is numcolumn outer lists, each numrow long.
                if (dest == null || dest.Count != numcolumn || dest[0].Count != numrow)
                {
                    dest = new List<List<TestPixel>>();
                    for (int j = 0; j < numcolumn; j++)
                    {
                        List<TestPixel> newColumn = new List<TestPixel>();
                        for (int i = 0; i < numrow; i++)
                        {
                            TestPixel newElement = new TestPixel();
                            newColumn.Add(newElement);
                        }
                        dest.Add(newColumn);
                    }
                }

                for (int j = 0; j < numcolumn; j++)
                {
                    for (int i = 0; i < numrow; i++)
                    {
                        // For example, with 3 source lists of 5, src[2][4] lands in dest[4][2].
                        dest[j][i].Clone(src[i][j]);
                    }
                }
                #endregion
            }
        }
    }
}
