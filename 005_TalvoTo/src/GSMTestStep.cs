/*
 * Runs the GSM test as a production step with retries. The check repeats until an attempt does not
 * fail or the attempts run out, and then the final state, result text and bin codes become the
 * step's own.
 */
using System.Collections.Generic;
using Test;
using TouchController;
using Shared;

namespace TalvoTo
{
    public class GSMTestStep : ProductionStep
    {
        public GSMTestStep(Device device)
        {
            TouchDevice = device;
            ID = ProductionStepID.GSM;
            Name = "GSM";
            GSMTest = new GSMTest(device);
            GSMTest.IsNORVAVANProtocol = (TouchDevice.MemoryConfiguration.ConfigList != null) ? true : false;
        }

        public GSMTest GSMTest { get; set; }

        public override int SequenceNumber { get { return Production.GSMTestConfig.SequenceNumber; } }
        public override bool Enabled { get { return Production.GSMTestConfig.Enabled; } }

        public override bool Run()
        {
            if (base.Run()) { return true; }

            // RetryTimes counts extra attempts, so the total is one more: RetryTimes 2 gives
            // retryTimes 3, and the post-decrement loop runs Check at most three times.
            uint retryTimes = GSMTest.Criteria.RetryTimes + 1;
            State = TestState.InProgress;
            while (retryTimes-- > 0)
            {
                GSMTest.Check();
                // Any state other than Failed, Aborted and Warning included, ends the retries at
                // once.
                if (GSMTest.State != TestState.Failed) { break; }
            }
            
            State = GSMTest.State;
            TestResult = GSMTest.TestResult;
            BinCode.AddRange(GSMTest.BinCode);            
            
            // Aborts return false; failures return false only when the criteria set
            // AbortProductionOnFail.
            if (State == TestState.Failed && GSMTest.Criteria.AbortProductionOnFail || State == TestState.Aborted) { return false; }
            return true;
        }

        public override void Reset(bool needResetChipForTest = true)
        {
            GSMTest.Reset();
            TestResult = GSMTest.TestResult;
            State = GSMTest.State;
            PixelMatrixText = "...";
            BinCode.Clear();
        }

        public override void Stop()
        {
            GSMTest.StopTest();
        }
    }
}
