/*
 * Runs HSyncTest as a production step. The check is repeated while it fails, up to the configured
 * retry count, and the step then takes on the test's final state, result text and bin codes. Reset
 * and Stop are passed on to the test.
 */
using System.Collections.Generic;
using Test;
using TouchController;
using Shared;

namespace TalvoTo
{
    public class HSyncTestStep : ProductionStep
    {
        public HSyncTestStep(Device device)
        {
            TouchDevice = device;
            ID = ProductionStepID.HSync;
            Name = "HSYNC";
            HSyncTest = new HSyncTest(device);
            HSyncTest.IsNORVAVANProtocol = (TouchDevice.MemoryConfiguration.ConfigList != null) ? true : false;
        }

        public HSyncTest HSyncTest { get; set; }

        public override int SequenceNumber { get { return Production.HSyncTestConfig.SequenceNumber; } }
        public override bool Enabled { get { return Production.HSyncTestConfig.Enabled; } }

        public override bool Run()
        {
            if (base.Run()) { return true; }

            // The count is one first attempt plus Criteria.RetryTimes retries, so with RetryTimes
            // 0 the loop runs Check exactly once.
            uint retryTimes = HSyncTest.Criteria.RetryTimes + 1;
            State = TestState.InProgress;
            while (retryTimes-- > 0)
            {
                HSyncTest.Check();
                // Only a Failed state triggers another attempt. The step copies the test's bin
                // codes once, after the loop, and not once per attempt.
                if (HSyncTest.State != TestState.Failed) { break; }
            }
            
            State = HSyncTest.State;
            TestResult = HSyncTest.TestResult;
            BinCode.AddRange(HSyncTest.BinCode);
            
            // With && evaluated before ||, false is returned for Aborted, or for Failed when
            // AbortProductionOnFail is set.
            if (State == TestState.Failed && HSyncTest.Criteria.AbortProductionOnFail || State == TestState.Aborted) { return false; }               return true;
        }

        public override void Reset(bool needResetChipForTest = true)
        {
            HSyncTest.Reset();
            TestResult = HSyncTest.TestResult;
            State = HSyncTest.State;
            PixelMatrixText = "...";
            BinCode.Clear();
        }

        public override void Stop()
        {
            HSyncTest.StopTest();
        }
    }
}
