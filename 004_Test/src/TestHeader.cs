using System;

namespace Test
{
    /// <summary>
    /// State of one test. The member names travel as text in test results (ToString), so they
    /// must not be renamed; NotPerformed is 0, the state of a test that has not run.
    /// </summary>
    public enum TestState
    {
        NotPerformed = 0,
        InProgress,
        Passed,
        Failed,
        Aborted,
        Warning,
        Skipped,
        StressTestPassed,
        StressTestFailed
    }

    /// <summary>
    /// Highlight of a result cell (TestPixel.Hightlight), on the same scale as the test colours:
    /// 0 normal, 1 failed (red), 4 ignored (grey).
    /// </summary>
    public enum CellState
    {
        Drive = 1,
        IGNORE = 4
    }

    /// <summary>
    /// Bits of the chip status report word (Device.ChipStatusReport).
    /// </summary>
    [Flags]
    public enum ChipStatusReportCode
    {
        /// <summary>
        /// The chip has been reset since the last status report.
        /// </summary>
        CSR_RESET = 0x0001
    }
}
