/*
 * Runs an HSync test synchronously: the device is switched into HSync mode, then the method waits
 * for the device's pass event, a stop request or the configured timeout. With no fail event in the
 * wait, a failure shows up only as a timeout. The finally block switches HSync mode off on every
 * exit. Unlike the GSM and reset tests, it does not check that the device is ready first.
 */
using System;
using System.CodeDom.Compiler;
using System.Threading;
using Shared;
using TouchController;

namespace Test
{
    // HSync test
    public class HSyncTest : TestBase
    {
        protected AutoResetEvent _completeEvent;
        protected AutoResetEvent _stopEvent;
        protected WaitHandle[] _waitHandles;

        public HSyncTest(Device device)
        {
            _completeEvent = new AutoResetEvent(false);
            _stopEvent = new AutoResetEvent(false);
            TouchDevice = device;
        }

        // Access test criteria
        public HSyncTestConfig Criteria
        {
            get
            {
                if (TouchDevice.ProductionConfig != null)
                {
                    return TouchDevice.ProductionConfig.HSyncTestConfig;
                }
                return null;
            }
        }

        // Reset test
        public override void Reset()
        {
            _completeEvent.Reset();
            _stopEvent.Reset();
            // Clears the device's SystemReadyEvent along with this test's own events and results.
            TouchDevice.SystemReadyEvent.Reset();
            State = TestState.NotPerformed;
            TestResult = "Test not performed";
            BinCode.Clear();
        }

        // Check and update test state and result
        public override void Check()
        {
            // try-finally to disable hsync mode
            try
            {
                Reset();

                if (_waitHandles == null)
                {
                    // WaitAny returns 0 for stop and 1 for the device pass event.
                    _waitHandles = new WaitHandle[2];
                    _waitHandles[0] = _stopEvent;
                    _waitHandles[1] = TouchDevice.TestPassEvent;
                }
                
                State = TestState.InProgress;
                int count = 1;

                // If HSync mode cannot be enabled, the bin code is added and the exception turns
                // into a failed result in the catch block.
                if (!TouchDevice.HSyncTest(true))
                {
                    BinCode.Add(TouchDevice.ProductionConfig.BinHSyncFail);
                    throw new Exception("failed to perform HSYNC test");
                }

                count = WaitHandle.WaitAny(_waitHandles, Criteria.TimeoutPeriod);
                if (count == 0)
                {
                    State = TestState.Aborted;
                    TestResult = "Aborted. Test was force stopped.";
                    return;
                }

                if (count == 1)
                {
                    State = TestState.Passed;
                    TestResult = "Passed.";
                    return;
                }
                
                // Reached only on timeout, since WaitAny returns WaitHandle.WaitTimeout when
                // neither handle was signalled.
                State = TestState.Failed;
                TestResult = "Failed. HSYNC test failed.";
                BinCode.Add(TouchDevice.ProductionConfig.BinHSyncFail);
            }
            catch (ThreadAbortException ex)
            {
                Logger.AddError("{0}", ex.Message);
            }
            catch (Exception ex)
            {
                State = TestState.Failed;
                TestResult = string.Format("Failed. {0}.", ex.Message);
                return;
            }
            finally
            {
                // Runs on every path so the device leaves HSync mode.
                TouchDevice.HSyncTest(false);
            }
        }

        // Stop test
        public void StopTest()
        {
            _stopEvent.Set();
        }
    }
}
