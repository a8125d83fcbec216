namespace NoiseScanControl
{
    /// <summary>
    /// Entry IDs in the TSC sub-packet 0xE100 (57600), as ConfigParser reads them.
    /// </summary>
    enum DACReg : uint
    {
        /// <summary>
        /// The frequency list (TSC Operating Modes): one item per operating point, each holding
        /// its frequency in tenths of a kHz.
        /// </summary>
        REG_FREQUENCY_LIST = 0x100
    }
}
