/*
 * Runs NoiseTest once as a production step. The test is set up with the device's production
 * reference, and the step's frame handler is subscribed to the device only for the length of the
 * check. The resulting state, result text and bin codes are copied onto the step.
 */
using System.Collections.Generic;
using Test;
using TouchController;
using Shared;

namespace TalvoTo
{
    public class NoiseTestStep : ProductionStep
    {
        public NoiseTestStep(Device device)
        {
            TouchDevice = device;
            ID = ProductionStepID.NoiseTest;
            Name = "Noise Test";
            NoiseTest = new NoiseTest(device);
            NoiseTest.IsNORVAVANProtocol = (TouchDevice.MemoryConfiguration.ConfigList != null) ? true : false;
            // The production configuration is handed to the test once, when the step is built, and
            // not again on each run.
            NoiseTest.SetProductionReference(device.ProductionConfig);
        }

        public NoiseTest NoiseTest { get; set; }

        public override int SequenceNumber { get { return Production.NoiseTestConfig.SequenceNumber; } }
        public override bool Enabled { get { return Production.NoiseTestConfig.Enabled; } }

        public override bool Run()
        {
            if (base.Run()) { return true; }

            // The handler is attached just before Check and detached right after it, so this step
            // handles device frames only while its test runs.
            TouchDevice.FrameProcessed += TouchDevice_FrameProcessed;

            State = TestState.InProgress;
            NoiseTest.Check();
            
            State = NoiseTest.State;
            TestResult = NoiseTest.TestResult;
            BinCode.AddRange(NoiseTest.BinCode);
            
            TouchDevice.FrameProcessed -= TouchDevice_FrameProcessed;

            if (State == TestState.Failed && NoiseTest.Criteria.AbortProductionOnFail || State == TestState.Aborted) { return false; }
            return true;
        }

        public override void Reset(bool needResetChipForTest = true)
        {
            NoiseTest.Reset();
            TestResult = NoiseTest.TestResult;
            State = NoiseTest.State;
            PixelMatrixText = "...";
            BinCode.Clear();
            // The caller's flag is set after the test's own reset, so the value passed to each
            // Reset is the one the test holds for its next check.
            NoiseTest.NeedResetChipForTest = needResetChipForTest;
        }

        public override void Stop()
        {
            NoiseTest.StopTest();
        }
    }
}
