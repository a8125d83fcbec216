/*
 * Drives the P5 protocol version. The constructor sets the version, creates the P5 configuration
 * set and subscribes to its changes, and InitSeq reads all configuration once the base init
 * succeeds. Sensor tuning works as a round trip: GetSensorTuningParams copies scan frequency, gain
 * select, channel offset and phase settings out of the configuration.
 * WriteSensorTuningResult2Device copies the tuned values back and writes the whole configuration
 * with a reset.
 */
using Shared;

namespace TouchController
{
    public class ProtocolMax11871P5 : ProtocolBase
    {
        /// <summary>
        /// Initialize Max11871Protocol
        /// </summary>
        public ProtocolMax11871P5(Device device):base(device)
        {
            this._version = ProtocolVersion.P5;
            this._configuration = new ConfigSetMax11871P5();
            this._configuration.ConfigChanged += ConfigChangedHandler;
        }

        /// <summary>
        /// Initialize 
        /// </summary>
        public override bool InitSeq()
        {
            bool bRet = false;
            if (base.InitSeq())
            {
                // Returns false without reading anything when the base sequence fails.
                bRet = ReadConfigAll();
            }
            return bRet;
        }

        public override void GetSensorTuningParams(SensorTuningParams stParams)
        {
            PrivateConfigMax11871P5 pConfig = Configuration.PrivateConfig as PrivateConfigMax11871P5;
            stParams.ScanFrequency = Configuration.TouchConfig.Frequency.DefaultScanDiv10;
            stParams.GSelect = (short)Configuration.PrivateConfig.GSelect;
            // The first channel stands for all of them, since the write path gives every channel
            // the same offset.
            stParams.ChannelOffsetValue = Configuration.CalibrationTable.Channels[0].Offset;
            if (pConfig != null)
            {
                stParams.DrivePhaseDelay = (short)pConfig.NumberOfDrivePhaseDelay;
                stParams.OffsetPhaseDelay = (short)pConfig.NumberOfOffsetPhaseDelay;
                stParams.OffsetAmplitude = (short)pConfig.OffsetAmplitude;
            }
        }

        public override bool WriteSensorTuningResult2Device(SensorTuningParams result, bool production = false)
        {
            PrivateConfigMax11871P5 pConfig = Configuration.PrivateConfig as PrivateConfigMax11871P5;
            Configuration.TouchConfig.Frequency.DefaultScanDiv10 = result.ScanFrequency;
            for (int i = 0; i < Configuration.CalibrationTable.Channels.Count; i++)
            {
                Configuration.CalibrationTable.Channels[i].Offset = result.ChannelOffsetValue;
            }
            if (pConfig != null)
            {
                // These are narrowing casts, so the delays must fit -128..127 and the amplitude
                // 0..255 to reach the chip unchanged.
                pConfig.NumberOfDrivePhaseDelay = (sbyte)result.DrivePhaseDelay;
                pConfig.NumberOfOffsetPhaseDelay = (sbyte)result.OffsetPhaseDelay;
                pConfig.OffsetAmplitude = (byte)result.OffsetAmplitude;
            }
            return WriteConfigAll(Configuration, true);
        }
    }
}
