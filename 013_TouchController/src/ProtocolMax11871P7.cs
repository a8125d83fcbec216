/*
 * Extends the P7 protocol with an image factor table. It registers a checksum report and three
 * commands, downloads the table after the touch configuration and checks the download by comparing
 * the checksum computed locally with the one read from the chip. WriteConfigAll sends the private
 * config, the calibration table and both lookup tables without a reset, then the touch config with
 * the caller's reset flag, so the only reset comes at the end. ReadTouchConfig also fetches the
 * chip's table checksum and treats a value of zero as failure.
 */
namespace TouchController
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    using Shared;

    public class ProtocolMax11871P7 : ProtocolBase
    {
        public ProtocolMax11871P7(Device device) : base(device)
        {
            this._version = ProtocolVersion.P7;
            _configuration = new ConfigSetMax11871P7();
            _configuration.ConfigChanged += this.ConfigChangedHandler;

            // The report is 2 bytes long; DecodeImageFactorTableChecksum reads them as one UInt16.
            AddOrReplaceReport(new Report(MTPReportID.ImageFactorTableChecksum, 2, "Image Factor Table Checksum"));

            // The download command produces no report, while the checksum query below sends no
            // payload and is answered with the report registered above.
            AddOrReplaceCommand(new Command(MTPCommandID.DownloadImageFactorTable, "Download Image Factor Table", -1, MTPReportID.NoReport));
            AddOrReplaceCommand(new Command(MTPCommandID.GetImageFactorTableChecksum, "Get Image Factor Table Checksum", 0, MTPReportID.ImageFactorTableChecksum));
            AddOrReplaceCommand(new Command(MTPCommandID.SetOffsetMode, "Set Offset Mode", 0, MTPReportID.NoReport));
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
            PrivateConfigMax11871P7 PrivConf = this._configuration.PrivateConfig as PrivateConfigMax11871P7;
            stParams.ScanFrequency = this._configuration.TouchConfig.Frequency.DefaultScanDiv10;
            stParams.GSelect = (short)this._configuration.PrivateConfig.GSelect;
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
            PrivateConfigMax11871P7 PrivConf = this._configuration.PrivateConfig as PrivateConfigMax11871P7;
            this._configuration.TouchConfig.Frequency.DefaultScanDiv10 = (short)result.ScanFrequency;
            for (int i = 0; i < this._configuration.CalibrationTable.Channels.Count; i++)
            {
                this._configuration.CalibrationTable.Channels[i].Offset = (short)result.ChannelOffsetValue;
            }

            if (PrivConf != null)
            {
                PrivConf.NumberOfDrivePhaseDelay = (sbyte)result.DrivePhaseDelay;
                PrivConf.NumberOfOffsetPhaseDelay = (sbyte)result.OffsetPhaseDelay;
                PrivConf.OffsetAmplitude = (byte)result.OffsetAmplitude;
            }

            return this.WriteConfigAll(this._configuration);
        }

        /// <summary>
        /// Write configuration parameters and table to device
        /// </summary>
        /// <param name="config">
        /// The configuration reference to data model
        /// </param>
        /// <param name="bReset">
        /// Reset device or not
        /// </param>
        /// <returns>
        /// True if successful
        /// False if failure
        /// </returns>
        public override bool WriteConfigAll(IConfiguration config, bool bReset = true)
        {
            // Every write runs even when an earlier one failed, because all five results are
            // stored before they are combined.
            bool result1 = this.WritePrivateConfig(config.PrivateConfig, false);
            bool result2 = this.WriteCalibrationTable(config.CalibrationTable, false);
            bool result3 = this.WriteLookupTable(config.LookupTableX, false);
            bool result4 = this.WriteLookupTable(config.LookupTableY, false);
            // The other four writes pass false, so the reset requested by the caller happens once,
            // after every table has been sent.
            bool result5 = this.WriteTouchConfig(config.TouchConfig, bReset);

            if (result1 && result2 && result3 && result4 && result5)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Write configuration parameters to device
        /// </summary>
        /// <param name="touchConfig">The configuration reference to data model</param>
        /// <param name="bReset">Reset device or not</param>
        /// <returns>
        /// True if successful
        /// False if failure
        /// </returns>
        public override bool WriteTouchConfig(TouchConfigBase touchConfig, bool bReset = true)
        {
            bool result = false;

            // The base write is told not to reset, so any requested reset happens only after the
            // image factor table download.
            if (base.WriteTouchConfig(touchConfig, false))
            {
                // If touchConfig is not the P7 type, result stays false even though the base write
                // succeeded.
                TouchConfigMax11871P7 conf = touchConfig as TouchConfigMax11871P7;

                if (conf != null)
                {
                    // The bReset flag is handed on, so the reload happens inside the download
                    // step.
                    result = this.DownloadImageFactorTable(conf.ImageFactorTableModel, bReset);
                }
            }

            return result;
        }

        /// <summary>
        /// Read configuration from device
        /// </summary>
        /// <param name="touchConfig">
        /// The configuration reference to data model
        /// </param>
        /// <returns>
        /// True if successful
        /// False if failure
        /// </returns>
        public override bool ReadTouchConfig(TouchConfigBase touchConfig = null)
        {
            bool result = false;

            if (base.ReadTouchConfig(touchConfig))
            {
                // The checksum goes into the protocol's own configuration rather than the
                // argument, which may be null by default.
                var conf = this.Configuration.TouchConfig as TouchConfigMax11871P7;

                if (conf != null)
                {
                    // The value is also copied into the caller's object when that object is the P7
                    // type.
                    conf.ImageFactorTableChecksumFromChip = this.ReadImageFactorTableChecksum();
                    var refConfig = touchConfig as TouchConfigMax11871P7;
                    if (refConfig != null)
                    {
                        refConfig.ImageFactorTableChecksumFromChip = conf.ImageFactorTableChecksumFromChip;
                    }

                    // A checksum of 0 counts as failure; ReadImageFactorTableChecksum also returns
                    // 0 when the command or its decoding fails, so these cases look alike.
                    if (conf.ImageFactorTableChecksumFromChip > 0)
                    {
                        result = true;
                    }
                }
            }

            return result;
        }

        public ushort ReadImageFactorTableChecksum()
        {
            ushort result = 0;
            List<byte> report = new List<byte>();

            // Sends the query with no parameters and a timeout of 2000; if SendCmd fails, 0 is
            // returned.
            if (this.TouchDevice.SendCmd((int)MTPCommandID.GetImageFactorTableChecksum, (List<short>)null, report, 2000))
            {
                result = this.DecodeImageFactorTableChecksum(report);
            }

            return result;
        }

        /// <summary>
        /// Returns 0 when the report ID does not match or when decoding throws; the exception is
        /// logged, not passed on.
        /// </summary>
        private ushort DecodeImageFactorTableChecksum(List<byte> report)
        {
            ushort result = 0;

            try
            {
                MTPReportID reportId = this.GetReportID(report);
                if (reportId == MTPReportID.ImageFactorTableChecksum)
                {
                    // The checksum is read from byte 6 of the raw report buffer.
                    result = BytesConverter.ToUInt16(report, 6);
                }
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to decode Image Factor Table Checksum report: {0}", ex.Message);
            }

            return result;
        }

        private bool DownloadImageFactorTable(ImageFactorTableModel imageFactorTable, bool bReset)
        {
            bool result = false;

            try
            {
                ushort checksum;
                // GetDataBlock splits the table into records, called with 200, and returns through
                // the out parameter the checksum the chip should report.
                DataBlock data = imageFactorTable.GetDataBlock(200, out checksum);

                foreach (DataRecord record in data.Records)
                {
                    // The result of each SendCmd is not checked; a lost record shows up only as a
                    // checksum mismatch afterwards.
                    this.TouchDevice.SendCmd((int)MTPCommandID.DownloadImageFactorTable, BytesConverter.ToInt16List(record.Data), (List<byte>)null, 2000);
                    // Waits 100 ms after each record and 100 ms more before the checksum is read
                    // back.
                    Thread.Sleep(100);
                }

                Thread.Sleep(100);
                // The download counts as good only when the chip's checksum equals the locally
                // computed one.
                if (checksum == this.ReadImageFactorTableChecksum())
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                Logger.AddError(ex.Message);
            }
            finally
            {
                // When bReset is set, the device is reloaded. The result is then true only when
                // both the checksum check and the reload succeed.
                if (bReset)
                {
                    // ReloadDevice is called first, so the reload happens even when the download
                    // or the checksum check failed.
                    result = this.TouchDevice.ReloadDevice() && result;
                }
            }

            return result;
        }
    }
}
