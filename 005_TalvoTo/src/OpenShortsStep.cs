/*
 * Runs the open/shorts test as a production step, retrying only while the test's embedded noise
 * measurement fails and handling device frames during the attempts. The outcome is then merged. A
 * passing open/shorts result with failed noise becomes a failure during golden-panel collection
 * and a warning otherwise, and any other outcome is copied unchanged.
 */
using System;
using System.Collections.Generic;
using Test;
using TouchController;
using Shared;

namespace TalvoTo
{
    public class OpenShortsStep : ProductionStep
    {
        public OpenShortsStep(Device device, bool isGoldenPanelCollection)
        {
            TouchDevice = device;
            ID = ProductionStepID.OpenShortsTest;
            Name = "OpenShorts";
            OpenShortsTest = new OpenShortsTest(device, isGoldenPanelCollection);
            OpenShortsTest.IsNORVAVANProtocol = (TouchDevice.MemoryConfiguration.ConfigList != null) ? true : false;
            OpenShortsTest.SetProductionReference(device.ProductionConfig);
        }

        public OpenShortsTest OpenShortsTest { get; set; }

        public override int SequenceNumber { get { return Production.OpenShortsTestConfig.SequenceNumber; } }
        public override bool Enabled { get { return Production.OpenShortsTestConfig.Enabled; } }

        public override bool Run()
        {
            if (base.Run()) { return true; }

            // The retry count comes from the global production settings, not the test's criteria;
            // for example, RetryTimes 1 allows two checks.
            uint retryTimes = Production.Globals.RetryTimes + 1;

            TouchDevice.FrameProcessed += TouchDevice_FrameProcessed;

            State = TestState.InProgress;
            while (retryTimes-- > 0)
            {
                OpenShortsTest.Check();
                // Retries depend on OpenShortsTest.NoiseTest and not on the open/shorts state
                // itself, so an open/shorts failure with passing noise is not retried.
                if (OpenShortsTest.NoiseTest.State != TestState.Failed) { break; }
            }

            TouchDevice.FrameProcessed -= TouchDevice_FrameProcessed;

            // Bin codes are appended before the merge, so they are kept whether the state ends up
            // Failed, Warning or copied.
            BinCode.AddRange(OpenShortsTest.BinCode);
            if (OpenShortsTest.State == TestState.Passed && OpenShortsTest.NoiseTest.State == TestState.Failed)
            {
                //The Noise failed
                if (OpenShortsTest.IsGoldenPanelCollection)
                {
                    State = TestState.Failed;
                    // The test object is also marked Failed, so its state agrees with the step's.
                    OpenShortsTest.State = TestState.Failed;
                    TestResult = "Failed. Noise level exceeded limits.";
                }
                else
                {
                    State = TestState.Warning;
                    // string.Replace is case-sensitive, so the note is added only where the result
                    // contains lowercase "passed."; otherwise the text stays as it was.
                    TestResult = OpenShortsTest.TestResult.Replace("passed.", "passed (Noise level exceeded limits).");
                }
            }
            else
            {
                State = OpenShortsTest.State;
                TestResult = OpenShortsTest.TestResult;
            }

            // A noise Warning returns true; false comes only from an abort or from a failure with
            // AbortProductionOnFail set.
            if (State == TestState.Failed && OpenShortsTest.Criteria.AbortProductionOnFail || State == TestState.Aborted) { return false; }
            return true;
        }
                
        public override void Reset(bool needResetChipForTest = true)
        {
            OpenShortsTest.Reset();
            TestResult = OpenShortsTest.TestResult;
            State = TestState.NotPerformed;
            PixelMatrixText = "...";
            BinCode.Clear();
            OpenShortsTest.NeedResetChipForTest = needResetChipForTest;
        }

        public override void Stop()
        {
            OpenShortsTest.StopTest();
        }
    }
}
