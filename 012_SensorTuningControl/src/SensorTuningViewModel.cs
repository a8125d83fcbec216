namespace SensorTuningControl
{
    /// <summary>
    /// Tells where a report's data came from: a file, the device, or saved tuning results.
    /// </summary>
    public enum ReportSource
    {
        AlravikFile,
        Device,
        Tuning_Results
    }

    public enum SensorTuningTypes
    {
        Gain,
        Offset,
        CorrelatorDelay,
        DrivePhaseDelay,
        OffsetPhaseDelay,
        DriveSignalAmplitude,
        CalculatePhases,
        CalculateGain,
        FrequencyOptimization,
        DigitalGainUpper,
        DigitalGainBottom,
        DigitalGainLeft,
        DigitalGainRight,
        DigitalGainBottomLeft,
        DigitalGainBottomRight,
        DigitalGainUpperLeft,
        DigitalGainUpperRight,
        DigitalGainCenter,
    }

    public enum Status
    {
        Succeeded,
        Failed,
        Unknown
    }

    /// <summary>
    /// Lifecycle of one tuning step; IsRunning in the control checks only Running.
    /// </summary>
    public enum StepState
    {
        None,
        Running,
        Passed,
        Canceled,
        Failed,
    }

    public enum TestState
    {
        Passed,
        Failed,
        Canceled,
        Before_ST,
    }
}
