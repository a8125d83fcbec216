/*
 * Runs a GSM test synchronously on the calling thread. The device is switched into GSM mode, then
 * the method waits for the device's pass or fail event, a stop request or the configured timeout.
 * The finally block switches GSM mode off on every exit, including early returns and the not-ready
 * case. StopTest, called from another thread, ends the wait with an Aborted result.
 */
using System;
using System.CodeDom.Compiler;
using System.Threading;
using Shared;
using TouchController;

namespace Test
{
    // GSM test
    public class GSMTest : TestBase
    {
        protected AutoResetEvent _completeEvent;
        protected AutoResetEvent _stopEvent;
        protected WaitHandle[] _waitHandles;

        public GSMTest(Device device)
        {
            // Both events start unsignalled; _completeEvent is only ever reset in this class,
            // never waited on.
            _completeEvent = new AutoResetEvent(false);
            _stopEvent = new AutoResetEvent(false);
            TouchDevice = device;
        }

        // Access test criteria
        public GSMTestConfig Criteria
        {
            get
            {
                if (TouchDevice.ProductionConfig != null)
                {
                    return TouchDevice.ProductionConfig.GSMTestConfig;
                }
                return null;
            }
        }

        // Reset test
        public override void Reset()
        {
            _completeEvent.Reset();
            _stopEvent.Reset();
            // Also clears the device's SystemReadyEvent as part of resetting this test.
            TouchDevice.SystemReadyEvent.Reset();
            State = TestState.NotPerformed;
            TestResult = "Test not performed";
            BinCode.Clear();
        }

        // Check and update test state and result
        public override void Check()
        {
            // try-finally to disable gsm mode
            try
            {
                // Checked before Reset, so a not-ready device keeps the bin codes from the
                // previous run; GSM mode is still switched off in finally.
                if (!TouchDevice.IsDeviceReady)
                {
                    State = TestState.Failed;
                    TestResult = "Failed. Device is not connected.";
                    return;
                }

                Reset();

                if (_waitHandles == null)
                {
                    // The order of the handles defines WaitAny's result: 0 is stop, 1 is the
                    // device pass event, 2 is the device fail event.
                    _waitHandles = new WaitHandle[3];
                    _waitHandles[0] = _stopEvent;
                    _waitHandles[1] = TouchDevice.TestPassEvent;
                    _waitHandles[2] = TouchDevice.TestFailEvent;
                }

                State = TestState.InProgress;
                int count = 1;

                // If GSM mode cannot be enabled, the bin code is added first, then the exception
                // makes the catch block record a failure with its message.
                if (!TouchDevice.GSMTest(true))
                {
                    BinCode.Add(TouchDevice.ProductionConfig.BinGSMFail);
                    throw new Exception("failed to perform GSM test");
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

                if (count == 2)
                {
                    State = TestState.Failed;
                    TestResult = "Failed. GSM test failed.";
                    BinCode.Add(TouchDevice.ProductionConfig.BinGSMFail);
                    return;
                }

                // Reached only when WaitAny returns WaitHandle.WaitTimeout, meaning no handle was
                // signalled within TimeoutPeriod.
                State = TestState.Failed;
                TestResult = "Failed. GSM test failed.";
                BinCode.Add(TouchDevice.ProductionConfig.BinGSMFail);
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
                // Runs on every path so the device always leaves GSM mode.
                TouchDevice.GSMTest(false);
            }
        }

        // Stop test
        public void StopTest()
        {
            _stopEvent.Set();
        }
    }
}
