/*
 * Wraps a ConnectionTest as one production step. The constructor builds the test for the given
 * device. Run performs a single check and copies the test's state, result text and bin codes onto
 * the step. Reset and Stop are passed straight to the test.
 */
using System.Collections.Generic;
using Test;
using TouchController;
using Shared;

namespace TalvoTo
{
    public class ConnectionStep : ProductionStep
    {
        private ConnectionTest _connectionTest;

        public ConnectionStep(Device device)
        {
            TouchDevice = device;
            ID = ProductionStepID.Connection;
            Name = "Connection";
            _connectionTest = new ConnectionTest(device);
            // The NORVAVAN protocol is used only when the device memory configuration has a config
            // list.
            _connectionTest.IsNORVAVANProtocol = (TouchDevice.MemoryConfiguration.ConfigList != null) ? true : false;
        }

        public override int SequenceNumber { get { return Production.ConnectionTestConfig.SequenceNumber; } }
        public override bool Enabled { get { return Production.ConnectionTestConfig.Enabled; } }

        public override bool Run()
        {
            // When the base class returns true, the step reports success at once and the
            // connection check is not run.
            if (base.Run()) { return true; }

            State = TestState.InProgress;
            _connectionTest.Check();
            
            State = _connectionTest.State;
            TestResult = _connectionTest.TestResult;
            // Bin codes are appended, not replaced, so Reset has to clear them before the next run
            // or old codes would remain.
            BinCode.AddRange(_connectionTest.BinCode);
            
            // Because && binds tighter than ||, false comes back for any abort, or for a failure
            // only when AbortProductionOnFail is set; every other state, Warning included, returns
            // true.
            if (State == TestState.Failed && _connectionTest.Criteria.AbortProductionOnFail || State == TestState.Aborted) { return false; }
            return true;
        }

        public override void Reset(bool needResetChipForTest = true)
        {
            _connectionTest.Reset();
            TestResult = _connectionTest.TestResult;
            State = _connectionTest.State; 
            PixelMatrixText = "...";
            BinCode.Clear();
        }


        public override void Stop()
        {
            _connectionTest.StopTest();
        }
    }
}
