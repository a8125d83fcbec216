/*
 * Runs the pixel test as a production step. The check is retried only while the embedded noise
 * measurement fails, and the step handles device frames during the attempts. Afterwards a passing
 * pixel result with failed noise is turned into Failed when collecting golden-panel data, or into
 * Warning otherwise. Any other outcome is copied straight from the test.
 */
using System;
using System.Collections.Generic;
using Test;
using TouchController;
using Shared;

namespace TalvoTo
{
    public class PixelTestStep : ProductionStep
    {

        public PixelTestStep(Device device, bool isGoldenPanelCollection)
        {
            TouchDevice = device;
            ID = ProductionStepID.PixelTest;
            Name = "Pixel Test";
            PixelTest = new PixelTest(device, isGoldenPanelCollection);
            PixelTest.IsNORVAVANProtocol = (TouchDevice.MemoryConfiguration.ConfigList != null) ? true : false;
            // The test gets the device's production configuration once, at construction.
            PixelTest.SetProductionReference(device.ProductionConfig);
        }

        public PixelTest PixelTest { get; set; }

        public override int SequenceNumber { get { return Production.PixelTestConfig.SequenceNumber; } }
        public override bool Enabled { get { return Production.PixelTestConfig.Enabled; } }

        public override bool Run()
        {            
            if (base.Run()) { return true; }

            // The retry count is the global setting plus one, so RetryTimes 0 means exactly one
            // Check.
            uint retryTimes = Production.Globals.RetryTimes + 1;

            TouchDevice.FrameProcessed += TouchDevice_FrameProcessed;

            State = TestState.InProgress;
            while (retryTimes-- > 0)
            {
                PixelTest.Check();
                // The loop looks at PixelTest.NoiseTest, so a pixel failure alone never causes
                // another attempt.
                if (PixelTest.NoiseTest.State != TestState.Failed) { break; }
            }

            TouchDevice.FrameProcessed -= TouchDevice_FrameProcessed;

            // Bins are collected before the state is adjusted, so a noise-driven Failed or Warning
            // still carries the test's own codes.
            BinCode.AddRange(PixelTest.BinCode);
                       
            if (PixelTest.State == TestState.Passed && PixelTest.NoiseTest.State == TestState.Failed)
            {
                //The Noise failed
                if (PixelTest.IsGoldenPanelCollection)
                {
                    State = TestState.Failed;
                    // Both the step and the test are set to Failed, so each reports the same
                    // outcome.
                    PixelTest.State = TestState.Failed;
                    TestResult = "Failed. Noise level exceeded limits.";
                }
                else
                {
                    State = TestState.Warning;
                    // The match is case-sensitive and looks for a capital "Passed."; a result
                    // without that text is kept unchanged.
                    TestResult = PixelTest.TestResult.Replace("Passed.", "Passed (Noise level exceeded limits).");
                }
            }
            else
            {
                State = PixelTest.State;
                TestResult = PixelTest.TestResult;
            }
            
            // Warning returns true; only Aborted, or Failed together with AbortProductionOnFail,
            // returns false.
            if (State == TestState.Failed && PixelTest.Criteria.AbortProductionOnFail || State == TestState.Aborted) { return false; }
            return true;
        }

        public override void Reset(bool needResetChipForTest = true)
        {
            PixelTest.Reset();
            TestResult = PixelTest.TestResult;
            State = TestState.NotPerformed;
            PixelMatrixText = "...";
            BinCode.Clear();
            // The flag from the caller is stored on the test after its reset, so it applies to the
            // next check.
            PixelTest.NeedResetChipForTest = needResetChipForTest;
        }

        public override void Stop()
        {
            PixelTest.StopTest();
        }
    }
}
