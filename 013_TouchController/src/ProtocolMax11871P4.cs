/*
 * Binds the P4 protocol version to its own configuration set and moves sensor tuning values
 * between that configuration and a SensorTuningParams object. InitSeq runs the base initialization
 * and reads the whole configuration from the device only if the base step succeeds, so the tuning
 * getter then sees device values. Writing tuning results first edits the in-memory configuration
 * and then pushes all of it to the device with WriteConfigAll.
 */
namespace TouchController
{
    using Shared;

    public class ProtocolMax11871P4 : ProtocolBase
    {
        public ProtocolMax11871P4(Device device) : base(device)
        {
            this._version = ProtocolVersion.P4;
            _configuration = new ConfigSetMax11871P4();
            // Only the configuration set created on the line above is wired to
            // ConfigChangedHandler here.
            _configuration.ConfigChanged += this.ConfigChangedHandler;
        }

        public override bool InitSeq()
        {
            bool result = base.InitSeq();
            if (result)
            {
                result = ReadConfigAll();
            }

            return result;
        }

        public override void GetSensorTuningParams(SensorTuningParams stParams)
        {
            // The cast yields null when the private config is of another type; the three
            // private-config fields of stParams are then left as they were.
            PrivateConfigMax11871P4 PrivConf = this._configuration.PrivateConfig as PrivateConfigMax11871P4;
            stParams.ScanFrequency = this._configuration.TouchConfig.Frequency.DefaultScanDiv10;
            stParams.GSelect = (short)this._configuration.PrivateConfig.GSelect;
            // Only channel 0's offset is reported, so the calibration table must hold at least one
            // channel.
            stParams.ChannelOffsetValue = this._configuration.CalibrationTable.Channels[0].Offset;

            if (PrivConf != null)
            {
                stParams.DrivePhaseDelay = (short)PrivConf.NumberOfDrivePhaseDelay;
                stParams.OffsetPhaseDelay = (short)PrivConf.NumberOfOffsetPhaseDelay;
                stParams.OffsetAmplitude = (short)PrivConf.OffsetAmplitude;
            }
        }

        public override bool WriteSensorTuningResult2Device(SensorTuningParams result, bool production = false)
        {
            PrivateConfigMax11871P4 PrivConf = this._configuration.PrivateConfig as PrivateConfigMax11871P4;
            this._configuration.TouchConfig.Frequency.DefaultScanDiv10 = (short)result.ScanFrequency;
            // One offset value is written to every channel, which matches GetSensorTuningParams
            // reading back only channel 0.
            for (int i = 0; i < this._configuration.CalibrationTable.Channels.Count; i++)
            {
                this._configuration.CalibrationTable.Channels[i].Offset = (short)result.ChannelOffsetValue;
            }

            if (PrivConf != null)
            {
                // These are narrowing casts: values outside -128..127 (sbyte) or 0..255 (byte)
                // wrap, so a DrivePhaseDelay of 200 becomes -56.
                PrivConf.NumberOfDrivePhaseDelay = (sbyte)result.DrivePhaseDelay;
                PrivConf.NumberOfOffsetPhaseDelay = (sbyte)result.OffsetPhaseDelay;
                PrivConf.OffsetAmplitude = (byte)result.OffsetAmplitude;
            }

            // The edited values reach the device only through this full write, with the default
            // reset, and its result is returned.
            return this.WriteConfigAll(this._configuration);
        }
    }
}
