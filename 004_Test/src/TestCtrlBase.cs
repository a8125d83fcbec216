using System;
using System.Threading;
using System.Windows.Controls;
using Shared;
using TouchController;

namespace Test
{
    /// <summary>
    /// Shared by the single-test windows (noise, pixel, open/shorts): holds the check built for the
    /// device, runs it off the UI thread and shows its result text.
    /// </summary>
    public class TestCtrlBase : UserControl
    {
        private TestBase _test;
        private Action _stop;
        private Thread _worker;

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
        /// Takes a new test on the device, judged against a copy of the device's production
        /// settings taken now.
        /// </summary>
        protected void SetTest(TestBase test, Action stop, Device touchDevice, TextBlock resultText)
        {
            _test = test;
            _stop = stop;
            _test.IsNORVAVANProtocol = (touchDevice.MemoryConfiguration.ConfigList != null) ? true : false;
            _test.CopyProduction(touchDevice.ProductionConfig);

            DataContext = _test;
            resultText.Text = _test.TestResult;
        }

        protected void StartTest(TextBlock resultText)
        {
            if (_test == null || IsRunning)
            {
                return;
            }

            // Check blocks until the test ends, so it runs off the UI thread.
            TestBase test = _test;
            _worker = new Thread(() =>
            {
                test.Reset();
                test.Check();
                Support.Invoke(() => { resultText.Text = test.TestResult; });
            });
            _worker.IsBackground = true;
            _worker.Start();
        }

        protected void StopTest()
        {
            if (_stop != null)
            {
                _stop();
            }
        }
    }
}
