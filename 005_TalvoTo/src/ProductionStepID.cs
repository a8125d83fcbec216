namespace TalvoTo
{
    /// <summary>
    /// Enumeration with the steps of the production test
    /// </summary>
    public enum ProductionStepID
    {
        /// <summary>
        /// Default: Connect to device and get device information
        /// </summary>
        Connection,
        /// <summary>
        /// Flashing device
        /// </summary>
        Flashing,
        /// <summary>
        /// Checking noise values
        /// </summary>
        NoiseTest,
        /// <summary>
        /// Checking phase delays
        /// </summary>
        PhaseDelayTest,
        /// <summary>
        /// Checking pixel values
        /// </summary>
        PixelTest,
        /// <summary>
        /// Checking opens and shorts on all sensors
        /// </summary>
        OpenShortsTest,
        /// <summary>
        /// Checking sensitivity
        /// </summary>
        SensitivityTest,
        /// <summary>
        /// Resume
        /// </summary>
        Resume,
        /// <summary>
        /// Reset
        /// </summary>
        Reset,
        /// <summary>
        /// Horizontal sync
        /// </summary>
        HSync,
        /// <summary>
        /// GSM
        /// </summary>
        GSM,
    };

}
