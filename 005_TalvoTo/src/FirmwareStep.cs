/*
 * Runs FlashingTest once as a production step, then copies its state, result text and bin codes
 * onto the step. The test object and its configuration are exposed as properties, and Reset and
 * Stop go straight to the test.
 */
using System.Collections.Generic;
using Test;
using TouchController;
using Shared;

namespace TalvoTo
{
    public class FirmwareStep : ProductionStep
    {
        public FirmwareStep(Device device)
        {
            TouchDevice = device;
            ID = ProductionStepID.Flashing;
            Name = "Firmware";
            FlashingTest = new FlashingTest(device);
            FlashingTest.IsNORVAVANProtocol = (TouchDevice.MemoryConfiguration.ConfigList != null) ? true : false;
        }

        public FlashingTest FlashingTest { get; set; }

        public override int SequenceNumber { get { return Production.FlashingTestConfig.SequenceNumber; } }
        public override bool Enabled { get { return Production.FlashingTestConfig.Enabled; } }
        public FlashingTestConfig FlashingTestConfig { get { return (Production.FlashingTestConfig); } }

        public override bool Run()
        {
            // A true result from the base class ends the step immediately, and no flashing is
            // done.
            if (base.Run()) { return true; }

            State = TestState.InProgress;
            FlashingTest.Check();

            State = FlashingTest.State;
            TestResult = FlashingTest.TestResult;
            BinCode.AddRange(FlashingTest.BinCode);

            // An abort always yields false; a failure yields false only if the test criteria set
            // AbortProductionOnFail.
            if (State == TestState.Failed && FlashingTest.Criteria.AbortProductionOnFail || State == TestState.Aborted) { return false; }     
            return true;
        }

        public override void Reset(bool needResetChipForTest = true)
        {
            FlashingTest.Reset();
            TestResult = FlashingTest.TestResult;
            // Unlike the connection, GSM, HSYNC and noise steps, this step forces NotPerformed
            // here instead of reading the state back from FlashingTest after its reset.
            State = TestState.NotPerformed;
            PixelMatrixText = "...";
            BinCode.Clear();
        }

        public override void Stop()
        {
            FlashingTest.StopTest();
        }
    }
}
