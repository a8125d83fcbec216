using System;
using System.Threading;
using System.Windows.Controls;
using ActiproSoftware.Windows.Controls.Ribbon.Controls;
using Shared;
using TouchController;

namespace Test
{
    /// <summary>
    /// Interaction logic for NoiseTestCtrl.xaml
    /// </summary>
    public partial class NoiseTestCtrl : UserControl
    {
        private NoiseTest _test;
        private Thread _worker;

        public NoiseTestCtrl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// True while a check started from this window is still running.
        /// </summary>
        public bool IsRunning
        {
            get { return _worker != null && _worker.IsAlive; }
        }

        public bool IsDirty
        {
            get { return _test != null && _test.IsDirty; }
        }

        /// <summary>
        /// Builds a new test on the device, judged against a copy of the device's production
        /// settings taken now.
        /// </summary>
        public void SetDevice(Device touchDevice)
        {
            _test = new NoiseTest(touchDevice);
            _test.IsNORVAVANProtocol = (touchDevice.MemoryConfiguration.ConfigList != null) ? true : false;
            _test.CopyProduction(touchDevice.ProductionConfig);

            DataContext = _test;
            ResultText.Text = _test.TestResult;
        }

        private void StartButton_Click(object sender, ExecuteRoutedEventArgs e)
        {
            if (_test == null || IsRunning)
            {
                return;
            }

            // Check blocks until the test ends, so it runs off the UI thread.
            NoiseTest test = _test;
            _worker = new Thread(() =>
            {
                test.Reset();
                test.Check();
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
    }
}
