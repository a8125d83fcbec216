/*
 * Tests the device's reset pin by toggling it and waiting for the device's system ready event as a
 * sign that the device restarted. A stop request ends the wait as Aborted, and a timeout counts as
 * a failure. For protocols older than TouchImager, the chip status report must also have its reset
 * bit set. Unlike the GSM and HSync tests, there is no mode to switch off afterwards, so there is
 * no finally block.
 */
using System;
using System.CodeDom.Compiler;
using System.Threading;
using Shared;
using TouchController;

namespace Test
{
    // Reset test
    public class ResetTest : TestBase
    {
        protected AutoResetEvent _completeEvent;
        protected AutoResetEvent _stopEvent;
        protected WaitHandle[] _waitHandles;

        public ResetTest(Device device)
        {
            _completeEvent = new AutoResetEvent(false);
            _stopEvent = new AutoResetEvent(false);
            TouchDevice = device;
        }

        // Access test criteria
        public ResetTestConfig Criteria
        {
            get
            {
                if (TouchDevice.ProductionConfig != null)
                {
                    return TouchDevice.ProductionConfig.ResetTestConfig;
                }
                return null;
            }
        }

        // Reset test
        public override void Reset()
        {
            _completeEvent.Reset();
            _stopEvent.Reset();
            TouchDevice.SystemReadyEvent.Reset();
            State = TestState.NotPerformed;
            TestResult = "Test not performed";
            BinCode.Clear();
        }

        // Check and update test state and result
        public override void Check()
        {
            try
            {
                // Checked before Reset, so the previous run's bin codes stay when the device is
                // not ready.
                if (!TouchDevice.IsDeviceReady)
                {
                    State = TestState.Failed;
                    TestResult = "Failed. Device is not connected.";
                    return;
                }

                Reset();

                if (_waitHandles == null)
                {
                    // WaitAny returns 0 for stop and 1 when the device signals system ready after
                    // the reset.
                    _waitHandles = new WaitHandle[2];
                    _waitHandles[0] = _stopEvent;
                    _waitHandles[1] = TouchDevice.SystemReadyEvent;
                }
                
                // Cleared again just before the toggle, so only a ready signal raised by this
                // reset counts; the USB unexpected-disconnect event is cleared at the same time.
                TouchDevice.SystemReadyEvent.Reset();
                TouchDevice.UsbUnexpectedDisconnectedEvent.Reset();

                State = TestState.InProgress;
                int count = 1;

                // If the pin cannot be toggled, the bin code is added and the exception makes the
                // catch block record a failure.
                if (!TouchDevice.ToggleResetPin())
                {
                    BinCode.Add(TouchDevice.ProductionConfig.BinResetFail);
                    throw new Exception("failed to toggle reset pin");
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
                    // Older protocols must also report the CSR_RESET flag; if that bit is clear,
                    // the test fails even though the device became ready.
                    if ((TouchDevice.ProtocolVersion < ProtocolVersion.TouchImager) && ((TouchDevice.ChipStatusReport & (byte)ChipStatusReportCode.CSR_RESET) == 0))
                    {
                        string message = string.Format("Incorrect reset bit");
                        BinCode.Add(TouchDevice.ProductionConfig.BinResetFail);
                        throw new Exception(message);
                    }
                    State = TestState.Passed;
                    TestResult = "Passed.";
                    return;
                }

                // Reached only when WaitAny times out without the device becoming ready.
                State = TestState.Failed;
                TestResult = "Failed. Reset pin test failed.";
                BinCode.Add(TouchDevice.ProductionConfig.BinResetFail);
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
        }

        // Stop test
        public void StopTest()
        {
            _stopEvent.Set();
        }
    }
}
