/*
 * Wraps a SensitivityTest as a production step. The constructor builds the test from the device
 * and its production reference, and Run subscribes to device frames, runs Check to completion,
 * copies back state, result and bin codes, then unsubscribes. Reset and Stop forward to the test.
 */
using System.Collections.Generic;
using Test;
using TouchController;
using Shared;

namespace TalvoTo
{
    /// <summary>
    /// Production step that runs the sensitivity check once while forwarding device frames to this
    /// step's handler. In manual mode the check waits until SensitivityTest.StartButtonPressed is
    /// set (ProductionViewModel.StartSensitivityTestCommand).
    /// </summary>
    public class SensitivityTestStep : ProductionStep
    {
        public SensitivityTestStep(Device device)
        {
            TouchDevice = device;
            ID = ProductionStepID.SensitivityTest;
            Name = "Sensitivity";
            SensitivityTest = new SensitivityTest(device);
            // The protocol flag is set whenever the memory configuration carries a config list.
            SensitivityTest.IsNORVAVANProtocol = (TouchDevice.MemoryConfiguration.ConfigList != null) ? true : false;
            SensitivityTest.SetProductionReference(device.ProductionConfig);
        }

        public SensitivityTest SensitivityTest { get; set; }

        public override int SequenceNumber { get { return Production.SensitivityTestConfig.SequenceNumber; } }
        public override bool Enabled { get { return Production.SensitivityTestConfig.Enabled; } }

        public override bool Run()
        {
            // When the base run returns true, the step reports success without running the check.
            if (base.Run()) { return true; }

            TouchDevice.FrameProcessed += TouchDevice_FrameProcessed;

            State = TestState.InProgress;
            SensitivityTest.Check();

            State = SensitivityTest.State;
            TestResult = SensitivityTest.TestResult;
            // Bin codes are appended, so only Reset keeps them from piling up across runs.
            BinCode.AddRange(SensitivityTest.BinCode);

            TouchDevice.FrameProcessed -= TouchDevice_FrameProcessed;

            // && binds before ||: Aborted always stops production, while Failed stops it only when
            // the criteria say AbortProductionOnFail.
            if (State == TestState.Failed && SensitivityTest.Criteria.AbortProductionOnFail || State == TestState.Aborted) { return false; }
            return true;
        }

        public override void Reset(bool needResetChipForTest = true)
        {
            SensitivityTest.Reset();
            TestResult = SensitivityTest.TestResult;
            State = SensitivityTest.State;
            PixelMatrixText = "...";
            BinCode.Clear();
            SensitivityTest.NeedResetChipForTest = needResetChipForTest;
        }

        public override void Stop()
        {
            SensitivityTest.StopTest();
        }
    }
}
