/*
 * A P8 protocol variant that takes every report and command registered by ProtocolMax11876P8 but
 * uses its own configuration set. The base constructor has already created and subscribed a
 * ConfigSetMax11876P8, and this constructor replaces _configuration with a ConfigSetMax11874P8.
 * Tuning transfer covers three drive phase delays, two offset phase delays, two offset amplitudes
 * and a correlator delay, in both directions.
 */
namespace TouchController
{
    using Shared;

    public class ProtocolMax11874P8 : ProtocolMax11876P8
    {
        public ProtocolMax11874P8(Device device) : base(device)
        {
            this._version = ProtocolVersion.P8;
            // Replaces the set built by the base constructor from the chip ID; later reads and
            // writes use this one.
            _configuration = new ConfigSetMax11874P8();
            _configuration.ConfigChanged += this.ConfigChangedHandler;
        }

        /// <summary>
        /// Initialize sequence
        /// </summary>
        /// <returns>
        /// Result
        /// </returns>
        public override bool InitSeq()
        {
            // Here base.InitSeq is ProtocolMax11876P8.InitSeq, which already calls ReadConfigAll
            // on success, so a successful init reads the full configuration twice.
            bool result = base.InitSeq();
            if (result)
            {
                result = ReadConfigAll();
            }

            return result;
        }

        public override void GetSensorTuningParams(SensorTuningParams stParams)
        {
            // A null result from the cast leaves all eight phase, amplitude and delay fields of
            // stParams unchanged.
            PrivateConfigMax11874P8 PrivConf = this._configuration.PrivateConfig as PrivateConfigMax11874P8;
            stParams.ScanFrequency = this._configuration.TouchConfig.Frequency.DefaultScanDiv10;
            stParams.GSelect = (short)this._configuration.PrivateConfig.GSelect;
            // Only channel 0's offset is read, so the calibration table needs at least one
            // channel.
            stParams.ChannelOffsetValue = this._configuration.CalibrationTable.Channels[0].Offset;

            if (PrivConf != null)
            {
                stParams.DrivePhaseDelay1 = (short)PrivConf.DrivePhaseDelay1;
                stParams.DrivePhaseDelay2 = (short)PrivConf.DrivePhaseDelay2;
                stParams.DrivePhaseDelay3 = (short)PrivConf.DrivePhaseDelay3;
                stParams.OffsetPhaseDelay1 = (short)PrivConf.OffsetPhaseDelay1;
                stParams.OffsetPhaseDelay2 = (short)PrivConf.OffsetPhaseDelay2;
                stParams.OffsetAmplitude1 = (short)PrivConf.OffsetAmplitude1;
                stParams.OffsetAmplitude2 = (short)PrivConf.OffsetAmplitude2;
                stParams.CorrelatorDelay = (short)PrivConf.CorrelatorDelay;
            }
        }

        public override bool WriteSensorTuningResult2Device(SensorTuningParams result, bool production = false)
        {
            PrivateConfigMax11874P8 PrivConf = this._configuration.PrivateConfig as PrivateConfigMax11874P8;
            this._configuration.TouchConfig.Frequency.DefaultScanDiv10 = (short)result.ScanFrequency;
            for (int i = 0; i < this._configuration.CalibrationTable.Channels.Count; i++)
            {
                // Every channel gets the same offset, which is consistent with the getter reading
                // channel 0 only.
                this._configuration.CalibrationTable.Channels[i].Offset = (short)result.ChannelOffsetValue;
            }

            if (PrivConf != null)
            {
                // Narrowing casts wrap out-of-range values: 130 becomes -126 as sbyte, and 300
                // becomes 44 as byte.
                PrivConf.DrivePhaseDelay1 = (sbyte)result.DrivePhaseDelay1;
                PrivConf.DrivePhaseDelay2 = (sbyte)result.DrivePhaseDelay2;
                PrivConf.DrivePhaseDelay3 = (sbyte)result.DrivePhaseDelay3;
                PrivConf.OffsetPhaseDelay1 = (sbyte)result.OffsetPhaseDelay1;
                PrivConf.OffsetPhaseDelay2 = (sbyte)result.OffsetPhaseDelay2;
                PrivConf.OffsetAmplitude1 = (byte)result.OffsetAmplitude1;
                PrivConf.OffsetAmplitude2 = (byte)result.OffsetAmplitude2;
                PrivConf.CorrelatorDelay = (byte)result.CorrelatorDelay;
            }

            // The edited in-memory configuration is pushed whole, and that write's result is
            // returned.
            return this.WriteConfigAll(this._configuration);
        }
    }
}
