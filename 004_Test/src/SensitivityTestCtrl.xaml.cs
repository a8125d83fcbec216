using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using ActiproSoftware.Windows.Controls.Ribbon.Controls;
using Shared;
using TouchController;

namespace Test
{
    /// <summary>
    /// Interaction logic for SensitivityTestCtrl.xaml
    /// </summary>
    public partial class SensitivityTestCtrl : UserControl
    {
        private SensitivityTest _test;
        private Thread _worker;

        public SensitivityTestCtrl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The test is created by the first SetDevice and kept afterwards, so handlers hooked to
        /// its events stay attached.
        /// </summary>
        public SensitivityTest Test
        {
            get { return _test; }
        }

        public bool IsRunning
        {
            get { return _worker != null && _worker.IsAlive; }
        }

        /// <summary>
        /// In gain scan mode this is set once scanned peaks have changed the matrix and cleared by
        /// Save.
        /// </summary>
        public bool IsDirty
        {
            get { return _test != null && _test.IsDirty; }
        }

        /// <summary>
        /// gain true makes this the digital gain scan: Start scans until Stop, and Save writes the
        /// peak matrix into the gain table of the selected operating mode. Otherwise Start runs the
        /// sensitivity test.
        /// </summary>
        public void SetDevice(Device touchDevice, bool gain)
        {
            if (_test == null)
            {
                _test = new SensitivityTest(touchDevice, gain);
                DataContext = _test;
            }
            else
            {
                _test.TouchDevice = touchDevice;
                _test.IsGainCalibrationMode = gain;
                _test.CopyProduction(touchDevice.ProductionConfig);
                _test.Reset();
            }

            GainPanel.Visibility = gain ? Visibility.Visible : Visibility.Collapsed;
            ResultText.Text = _test.TestResult;
        }

        private void StartButton_Click(object sender, ExecuteRoutedEventArgs e)
        {
            if (_test == null)
            {
                return;
            }

            // In manual mode a running test waits for the operator, and this click lets it go on.
            if (IsRunning)
            {
                _test.StartButtonPressed = true;
                return;
            }

            SensitivityTest test = _test;
            _worker = new Thread(() =>
            {
                if (test.IsGainCalibrationMode)
                {
                    test.GainScan();
                }
                else
                {
                    test.Reset();
                    test.Check();
                }
                Support.Invoke(() => { ResultText.Text = test.TestResult; });
            });
            _worker.IsBackground = true;
            _worker.Start();
        }

        private void StopButton_Click(object sender, ExecuteRoutedEventArgs e)
        {
            if (_test != null)
            {
                _test.StopTest();
            }
        }

        private void SaveButton_Click(object sender, ExecuteRoutedEventArgs e)
        {
            if (_test == null || IsRunning || _test.TouchDevice.AlravikProject == null)
            {
                return;
            }

            string msg = string.Format("tormeVan Studio will save changes to {0}. \r\n\r\nDo you want to proceed?",
                                       _test.TouchDevice.AlravikProject.FileName);

            if (MessageBox.Show(msg, "tormeVan Studio", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                _test.TouchDevice.AlravikProject.WriteDigitalGainResult(_test.AvgMatrix, _test.CurrentOperatingMode);
                _test.IsDirty = false;
            }
        }
    }
}
