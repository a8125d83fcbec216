/*
 * Runs ResetTest as a production step with retries. Failed attempts are repeated until one does
 * not fail or the attempts are used up, and the step then takes the test's state, result text and
 * bin codes. Reset and Stop are passed to the test.
 */
using System.Collections.Generic;
using Test;
using TouchController;
using Shared;

namespace TalvoTo
{
    public class ResetTestStep : ProductionStep
    {
        public ResetTestStep(Device device)
        {
            TouchDevice = device;
            ID = ProductionStepID.Reset;
            Name = "Reset";
            ResetTest = new ResetTest(device);
            ResetTest.IsNORVAVANProtocol = (TouchDevice.MemoryConfiguration.ConfigList != null) ? true : false;
        }

        public ResetTest ResetTest { get; set; }

        public override int SequenceNumber { get { return Production.ResetTestConfig.SequenceNumber; } }
        public override bool Enabled { get { return Production.ResetTestConfig.Enabled; } }

        public override bool Run()
        {
            if (base.Run()) { return true; }

            // Attempts equal Criteria.RetryTimes plus one; RetryTimes 3 allows four calls to
            // Check.
            uint retryTimes = ResetTest.Criteria.RetryTimes + 1;
            State = TestState.InProgress;
            while (retryTimes-- > 0)
            {
                ResetTest.Check();
                // Leaving on any non-Failed state means Aborted or Warning also stop the loop at
                // once.
                if (ResetTest.State != TestState.Failed) { break; }
            }
            
            State = ResetTest.State;
            TestResult = ResetTest.TestResult;
            // Codes are appended after the loop in one go; Reset clears them.
            BinCode.AddRange(ResetTest.BinCode);
            // false is returned for Aborted, or for Failed when AbortProductionOnFail is set;
            // otherwise true.
            if (State == TestState.Failed && ResetTest.Criteria.AbortProductionOnFail || State == TestState.Aborted) { return false; }
            return true;
        }

        public override void Reset(bool needResetChipForTest = true)
        {
            ResetTest.Reset();
            TestResult = ResetTest.TestResult;
            State = ResetTest.State;
            PixelMatrixText = "...";
            BinCode.Clear();
        }

        public override void Stop()
        {
            ResetTest.StopTest();
        }
    }
}
