/*
 * Adapts the generic protocol layer to the two chip IDs the constructor accepts. The constructor
 * registers the report and command tables. InitSeq reads the table count and default index from
 * the device, then loads the whole configuration into the shared Configuration object. Every Read
 * method copies from that in-memory Configuration into the caller's object without touching the
 * device. The Write methods copy caller data into Configuration and, when their bReset flag asks
 * for it (WriteSensorTuningResult2Device always does), serialize it through SaveConfiguration and
 * wait for the device's ready signal. CreateConfiguration and SaveConfiguration share one flat
 * layout of 32-bit slots that must stay in the same order on both sides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared;

namespace TouchController
{
    public class ProtocolTC800P13 : ProtocolBase
    {
        private Object _syncObject = new Object();

        /// <summary>
        /// Table sizes used whenever this class builds new calibration tables, in ReadConfigAll,
        /// WriteCalibrationTableList and CreateConfiguration. The constructor replaces these
        /// starting values with the touch configuration's MaxTxCount and MaxRxCount before any
        /// table is built.
        /// </summary>
        private int _txCount = 30;
        private int _rxCount = 22;

        /// <summary>
        /// Binds the protocol to a device. Only the two chip IDs tested below get a configuration
        /// set; any other chip ID throws ArgumentException before any report or command is
        /// registered. The tables registered here give each report its expected size, and each
        /// command its payload size and, where given, the report the device answers with.
        /// </summary>
        public ProtocolTC800P13(Device device)
            : base(device)
        {
            _version = Shared.ProtocolVersion.P13;
            if (device.ChipID == ChipID.QTC800S || device.ChipID == ChipID.QTC801S)
            {
                _configuration = new ConfigSetTC800P13();
            }
            else
            {
                throw new ArgumentException();
            }

            // Read after _configuration exists, so table sizes follow the maxima the configuration
            // set declares. For example, MaxTxCount 30 and MaxRxCount 22 give calibration tables
            // with 22 channels and a signal peak table with TableTxCount 30 and TableRxCount 22.
            _txCount = _configuration.TouchConfig.MaxTxCount;
            _rxCount = _configuration.TouchConfig.MaxRxCount;
            // Any change raised by the configuration set now runs ConfigChangedHandler. InitSeq
            // and SaveConfiguration also call it directly after a full load or write.
            _configuration.ConfigChanged += ConfigChangedHandler;

            AddOrReplaceReport(new Report(MTPReportID.DrivePhaseDelay, 8, "Drive Phase Delay report"));

            AddOrReplaceCommand(new Command(MTPCommandID.TouchImagerInit, "Init Touch Imager", 0, MTPReportID.NoReport));
            AddOrReplaceCommand(new Command(MTPCommandID.TouchImagerManualMode, "Touch Imager Manual Mode", 0, MTPReportID.NoReport));
            AddOrReplaceReport(new Report(MTPReportID.TouchConfig, 130, "Touch Configuration"));
            AddOrReplaceReport(new Report(MTPReportID.CalibrationData, 148, "Calibration Table"));
            AddOrReplaceReport(new Report(MTPReportID.PrivateConfig, 68, "Private Configuration"));
            AddOrReplaceReport(new Report(MTPReportID.DrivePhaseDelay, 8, "Drive Phase Delay"));
            AddOrReplaceReport(new Report(MTPReportID.CorrelatorSelectDelay, 8, "Correlator Select Delay"));
            AddOrReplaceReport(new Report(MTPReportID.GSelect, 2, "GSelect"));
            AddOrReplaceReport(new Report(MTPReportID.OffsetAmplitude, 4, "Offset Amplitude"));
            AddOrReplaceReport(new Report(MTPReportID.OffsetPhaseDelay, 8, "Offset Phase Delay"));
            AddOrReplaceReport(new Report(MTPReportID.ActiveFreqIndex, 2, "Default Scan Frequency Index"));
            AddOrReplaceReport(new Report(MTPReportID.DriveOffsetReport, -1, "Drive Offset Matrix"));
            AddOrReplaceReport(new Report(MTPReportID.DriveTestReport, -1, "Drive Test Matrix"));
            AddOrReplaceReport(new Report(MTPReportID.SenseOffsetReport, -1, "Sense Offset Matrix"));
            AddOrReplaceReport(new Report(MTPReportID.SenseTestReport, -1, "Sense Test Matrix"));
            AddOrReplaceReport(new Report(MTPReportID.PixelOffsetReport, -1, "Pixel Offset Matrix"));
            AddOrReplaceReport(new Report(MTPReportID.PixelTestReport, -1, "Pixel Test Matrix"));
            AddOrReplaceReport(new Report(MTPReportID.ChannelOffsetReport, -1, "Tuning Channel Offset Report"));
            AddOrReplaceReport(new Report(MTPReportID.DrivePhaseDelayReport, -1, "Tuning Drive Phase Delay Report"));
            AddOrReplaceReport(new Report(MTPReportID.CorrelationPhaseDelayReport, -1, "Tuning Correlation Phase Delay Report"));
            AddOrReplaceReport(new Report(MTPReportID.CorrelationPhaseDelayReportB, -1, "Tuning Correlation Phase Delay Report B"));
            AddOrReplaceReport(new Report(MTPReportID.OffsetPhaseDelayReport, -1, "Tuning Offset Phase Delay Report"));
            AddOrReplaceReport(new Report(MTPReportID.OffsetSplitPhaseReport, -1, "Tuning Offset Phase Delay Report B"));
            AddOrReplaceReport(new Report(MTPReportID.SetTuningParamsDone, -1, "Set Tuning Params Complete"));
            AddOrReplaceReport(new Report(MTPReportID.ChannelOffsetResult, -1, "Tuning Channel Offset Result"));
            AddOrReplaceReport(new Report(MTPReportID.DrivePhaseDelayResult, -1, "Tuning Drive Phase Delay Result"));
            AddOrReplaceReport(new Report(MTPReportID.CorrelationPhaseDelayResult, -1, "Tuning Correlation Phase Delay Result"));
            AddOrReplaceReport(new Report(MTPReportID.CorrelationPhaseDelayResultB, -1, "Tuning Correlation Phase Delay Result B"));
            AddOrReplaceReport(new Report(MTPReportID.OffsetPhaseDelayResult, -1, "Tuning Offset Phase Delay Result"));
            AddOrReplaceReport(new Report(MTPReportID.OffsetSplitPhaseResult, -1, "Tuning Offset Split Phase Result"));
            AddOrReplaceReport(new Report(MTPReportID.HSyncTestReport, 0, "HSYNC Test Report"));
            AddOrReplaceReport(new Report(MTPReportID.GSMTestReport, 2, "GSM Test Report"));
            // Set-command payload sizes come from the matching reports registered above, so a Set
            // command sends as many bytes as the matching report holds, for example 130 for the
            // touch configuration. This is why the reports have to be added before these commands.
            AddOrReplaceCommand(new Command(MTPCommandID.SetTouchConfig, "Set Touch Configuration", _reports[MTPReportID.TouchConfig].SizeInBytes));
            AddOrReplaceCommand(new Command(MTPCommandID.SetPrivateConfig, "Set Private Configuration", _reports[MTPReportID.PrivateConfig].SizeInBytes));
            AddOrReplaceCommand(new Command(MTPCommandID.SetCalibrationData, "Set Calibration Table", _reports[MTPReportID.CalibrationData].SizeInBytes));
            AddOrReplaceCommand(new Command(MTPCommandID.SetDrivePhaseDelay, "Set Drive Phase Delay", _reports[MTPReportID.DrivePhaseDelay].SizeInBytes));
            AddOrReplaceCommand(new Command(MTPCommandID.GetDrivePhaseDelay, "Get Drive Phase Delay", 0, MTPReportID.DrivePhaseDelay));
            AddOrReplaceCommand(new Command(MTPCommandID.SetCorrelatorDelay, "Set Correlator Select Delay", _reports[MTPReportID.CorrelatorSelectDelay].SizeInBytes));
            AddOrReplaceCommand(new Command(MTPCommandID.GetCorrelatorDelay, "Get Correlator Select Delay", 0, MTPReportID.CorrelatorSelectDelay));
            AddOrReplaceCommand(new Command(MTPCommandID.SetGSelect, "Set GSelect", _reports[MTPReportID.GSelect].SizeInBytes));
            AddOrReplaceCommand(new Command(MTPCommandID.GetGSelect, "Get GSelect", 0, MTPReportID.GSelect));
            AddOrReplaceCommand(new Command(MTPCommandID.SetOffsetPhaseDelay, "Set Offset Phase Delay", _reports[MTPReportID.OffsetPhaseDelay].SizeInBytes));
            AddOrReplaceCommand(new Command(MTPCommandID.GetOffsetPhaseDelay, "Get Offset Phase Delay", 0, MTPReportID.OffsetPhaseDelay));
            AddOrReplaceCommand(new Command(MTPCommandID.SetOffsetAmplitude, "Set Offset Amplitude", _reports[MTPReportID.OffsetAmplitude].SizeInBytes));
            AddOrReplaceCommand(new Command(MTPCommandID.GetOffsetAmplitude, "Get Offset Amplitude", 0, MTPReportID.OffsetAmplitude));
            AddOrReplaceCommand(new Command(MTPCommandID.SetOffset, "Set Offset", 72));
            AddOrReplaceCommand(new Command(MTPCommandID.SetGain, "Set Gain", 72));
            AddOrReplaceCommand(new Command(MTPCommandID.SetOffsetMode, "Set Offset Mode", 0));
            AddOrReplaceCommand(new Command(MTPCommandID.Reset, "Reset Device", 0, MTPReportID.SystemStatus));
            AddOrReplaceCommand(new Command(MTPCommandID.SetFreqIndex, "Set Scan Frequency Index", 2));
            AddOrReplaceCommand(new Command(MTPCommandID.GetActiveFreqIndex, "Get Default Scan Frequency Index", 0, MTPReportID.ActiveFreqIndex));
            AddOrReplaceCommand(new Command(MTPCommandID.StartScan, "Start Scan"));
            AddOrReplaceCommand(new Command(MTPCommandID.StopScan, "Stop Scan"));
            AddOrReplaceCommand(new Command(MTPCommandID.SetRawImageStage, "Set Raw Image Stage", 2));
            AddOrReplaceCommand(new Command(MTPCommandID.DriveOffsetTest, "Drive Offset Test", 2, MTPReportID.DriveOffsetReport));
            AddOrReplaceCommand(new Command(MTPCommandID.DriveTest, "Drive Test", 2, MTPReportID.DriveTestReport));
            AddOrReplaceCommand(new Command(MTPCommandID.SenseOffsetTest, "Sense Offset Test", 2, MTPReportID.SenseOffsetReport));
            AddOrReplaceCommand(new Command(MTPCommandID.SenseTest, "Sense Test", 2, MTPReportID.SenseTestReport));
            AddOrReplaceCommand(new Command(MTPCommandID.PixelOffsetTest, "Pixel Offset Test", 2, MTPReportID.PixelOffsetReport));
            AddOrReplaceCommand(new Command(MTPCommandID.PixelTest, "Pixel Test", 2, MTPReportID.PixelTestReport));
            AddOrReplaceCommand(new Command(MTPCommandID.ImagerDriveMode, "Drive Mode", 0, MTPReportID.PixelTestReport));
            AddOrReplaceCommand(new Command(MTPCommandID.ImagerSenseMode, "Sense Mode", 8, MTPReportID.PixelTestReport));
            AddOrReplaceCommand(new Command(MTPCommandID.TuneCmd, "Tuning command", -1, MTPReportID.NoReport));
            AddOrReplaceCommand(new Command(MTPCommandID.TuneSetParams, "Set Tuning Params", 57));
            AddOrReplaceCommand(new Command(MTPCommandID.TuneChannelOffset, "Tune Channel Offset"));
            AddOrReplaceCommand(new Command(MTPCommandID.TuneDrivePhaseDelay, "Tune Drive Phase Delay"));
            AddOrReplaceCommand(new Command(MTPCommandID.TuneCorrelationPhaseDelay, "Tune Correlation Phase Delay"));
            AddOrReplaceCommand(new Command(MTPCommandID.TuneCorrelationPhaseDelayB, "Tune Correlation Phase Delay B"));
            AddOrReplaceCommand(new Command(MTPCommandID.TuneOffsetPhaseDelay, "Tune Offset Phase Delay"));
            AddOrReplaceCommand(new Command(MTPCommandID.TuneOffsetSplitPhase, "Tune Offset Split Phase"));
            AddOrReplaceCommand(new Command(MTPCommandID.HSyncTest, "HSYNC Test", 0, MTPReportID.HSyncTestReport));
            AddOrReplaceCommand(new Command(MTPCommandID.GSMTest, "GSM Test", 0, MTPReportID.GSMTestReport));
            AddOrReplaceCommand(new Command(MTPCommandID.HSyncTestStop, "HSYNC Test Stop"));
            AddOrReplaceCommand(new Command(MTPCommandID.GSMTestStop, "GSM Test Stop"));
            AddOrReplaceCommand(new Command(MTPCommandID.SetupGainScan, "Setup Gain Scan", 2, MTPReportID.ScanFrequency));
        }

        /// <summary>
        /// Runs the base sequence, asks the device for its active frequency index and table count,
        /// loads the whole configuration through CreateConfiguration and refreshes button decoding.
        /// A failed step is logged and makes the result false, but later steps still run. Any
        /// exception is logged and reported as false.
        /// </summary>
        public override bool InitSeq()
        {
            try
            {
                // The device-specific block below runs only when the base sequence succeeded. The
                // firmware version read and raw-stage setup after the block run either way.
                bool rslt = base.InitSeq();

                if (rslt)
                {
                    List<Byte> data = new List<Byte>();
                    // The null cast selects the SendCmd overload that takes Int16 parameters, here
                    // passing none, with a 2000 ms timeout. The reply bytes are appended to data.
                    if (TouchDevice.SendCmd((int)MTPCommandID.GetActiveFreqIndex, (List<Int16>)null, data, 2000))
                    {
                        // Byte 7 of the reply holds the number of calibration tables and byte 6
                        // the default table's index. For example, bytes 6 and 7 of 1 and 3 give
                        // three tables with table 1 as the default, while 3 and 3 would fail the
                        // check below. A reply shorter than 8 bytes throws and is caught at the
                        // end.
                        NumOfConfig = data[7];
                        Configuration.DefaultFreqIndex = data[6];
                        if (Configuration.DefaultFreqIndex >= NumOfConfig)
                        {
                            Logger.AddError("Protocol initialization failed: unable to read default configuration index");
                            rslt = false;
                        }
                        // CreateConfiguration still runs after a bad default index, so the
                        // configuration is loaded but the result stays false.
                        if (!CreateConfiguration())
                        {
                            Logger.AddError("Protocol initialization failed: unable to read configuration");
                            rslt = false;
                        }
                        else
                        {
                            UpdateButtonDecodeVariables();

                            // Called with a null event argument after the whole configuration was
                            // just replaced, the same way SaveConfiguration does after a write.
                            ConfigChangedHandler(this, null);
                        }
                    }
                    else
                    {
                        Logger.AddError("Protocol initialization failed: unable to read configuration");
                        rslt = false;
                    }
                }

                // These two calls run whether or not initialization succeeded, including when the
                // base sequence failed.
                TouchDevice.ReadFirmwareVersion();
                TouchDevice.SetRawImageStage(TouchDevice.RawStage);

                return rslt;
            }
            catch (Exception ex)
            {
                Logger.AddError("Protocol initialization failed: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Fills stParams from the calibration table whose DefaultScanDiv10 equals
        /// stParams.ScanFrequency, falling back to the default table when none matches. It then
        /// overwrites stParams.ScanFrequency with that table's value. For example, with tables at
        /// 1200, 1500 and 1800 and default index 0, a request for 1500 reads table 1, while a
        /// request for 1000 reads table 0 and comes back as 1200.
        /// </summary>
        public override void GetSensorTuningParams(SensorTuningParams stParams)
        {
            int i = 0;

            for (i = 0; i < Configuration.CalibrationTableList.Count; i++)
            {
                CalibrationTableTC800P13 table1300 = Configuration.CalibrationTableList[i] as CalibrationTableTC800P13;

                if (stParams.ScanFrequency == table1300.Frequency.DefaultScanDiv10)
                {
                    break;
                }
            }
            // The loop leaves i equal to the count only when no table matched, so the default
            // index is used instead.
            if (i == Configuration.CalibrationTableList.Count)
            {
                i = Configuration.DefaultFreqIndex;
            }

            CalibrationTableTC800P13 table = Configuration.CalibrationTableList[i] as CalibrationTableTC800P13;

            // When the chosen entry is not a table of this chip's type, nothing is filled and
            // stParams keeps its incoming values.
            if (table != null)
            {
                //frequency
                stParams.ScanFrequency = (Int16)table.Frequency.DefaultScanDiv10;
                // GSelect and ScanCycle get fixed values rather than values taken from the table.
                stParams.GSelect = 1;
                stParams.ScanCycle = 8;

                //offset
                stParams.ChannelOffsetValue = 0;
                // The offset list is cleared and rebuilt on each call, so the caller's earlier
                // list contents are discarded.
                stParams.ChannelOffsetList.Clear();
                // Copies exactly 22 channel offsets, so the table must hold at least 22 channels.
                // WriteSensorTuningResult2Device, by contrast, writes back as many offsets as the
                // table has channels.
                for (int j = 0; j < 22; j++)
                {
                    stParams.ChannelOffsetList.Add(table.Channels[j].Offset);
                }

                //drive phase delay
                stParams.DrivePhaseDelay1 = (short)table.DrivePhaseDelay0;
                // The numbering shifts by one between the two sides here and in the groups below:
                // table slot 0 feeds parameter 1, and slot 3 feeds parameter 4.
                // WriteSensorTuningResult2Device applies the same shift in reverse.
                stParams.DrivePhaseDelay2 = (short)table.DrivePhaseDelay1;
                stParams.DrivePhaseDelay3 = (short)table.DrivePhaseDelay2;
                stParams.DrivePhaseDelay4 = (short)table.DrivePhaseDelay3;

                //correlation phase delay
                stParams.CorrelatorDelay1 = (short)table.CorPhaseDelay0;
                stParams.CorrelatorDelay2 = (short)table.CorPhaseDelay1;
                stParams.CorrelatorDelay3 = (short)table.CorPhaseDelay2;
                stParams.CorrelatorDelay4 = (short)table.CorPhaseDelay3;


                //correlation phase delay B
                stParams.CorrelatorDelayB1 = (short)table.CorPhaseDelayB0;
                stParams.CorrelatorDelayB2 = (short)table.CorPhaseDelayB1;
                stParams.CorrelatorDelayB3 = (short)table.CorPhaseDelayB2;
                stParams.CorrelatorDelayB4 = (short)table.CorPhaseDelayB3;

                //offset phase delay
                stParams.OffsetPhaseDelay1 = (short)table.OffsetPhaseDelay0;
                stParams.OffsetPhaseDelay2 = (short)table.OffsetPhaseDelay1;

                //mutual phase delay
                stParams.MutualOffsetSplitPhaseDelay = (short)table.MutualOffsetSplitPhaseDelay;
            }
        }

        /// <summary>
        /// Writes tuning results into the calibration table chosen the same way as in
        /// GetSensorTuningParams: matching frequency, else the default index. It then saves the
        /// whole configuration and waits for the device to report ready. It returns false when the
        /// selected entry is not a table of this chip's type, or when the save or the wait fails.
        /// </summary>
        public override bool WriteSensorTuningResult2Device(SensorTuningParams result, bool production = false)
        {
            int i = 0;

            for (i = 0; i < Configuration.CalibrationTableList.Count; i++)
            {
                CalibrationTableTC800P13 table1300 = Configuration.CalibrationTableList[i] as CalibrationTableTC800P13;

                if (result.ScanFrequency == table1300.Frequency.DefaultScanDiv10)
                {
                    break;
                }
            }
            if (i == Configuration.CalibrationTableList.Count)
            {
                i = Configuration.DefaultFreqIndex;
            }

            CalibrationTableTC800P13 table = Configuration.CalibrationTableList[i] as CalibrationTableTC800P13;

            if (table != null)
            {
                //frequency
                table.Frequency.DefaultScanDiv10 = result.ScanFrequency;

                //offset
                for (int j = 0; j < table.Channels.Count; j++)
                {
                    // result.ChannelOffsetList must hold at least as many entries as the table has
                    // channels; any extra entries are ignored.
                    table.Channels[j].Offset = result.ChannelOffsetList[j];
                }

                //drive phase delay
                table.DrivePhaseDelay0 = result.DrivePhaseDelay1;
                // Reverse of the shift in GetSensorTuningParams: parameter 1 goes into table slot
                // 0 and parameter 4 into slot 3.
                table.DrivePhaseDelay1 = result.DrivePhaseDelay2;
                table.DrivePhaseDelay2 = result.DrivePhaseDelay3;
                table.DrivePhaseDelay3 = result.DrivePhaseDelay4;

                //correlation phase delay
                table.CorPhaseDelay0 = result.CorrelatorDelay1;
                table.CorPhaseDelay1 = result.CorrelatorDelay2;
                table.CorPhaseDelay2 = result.CorrelatorDelay3;
                table.CorPhaseDelay3 = result.CorrelatorDelay4;

                //correlation phase delay B
                table.CorPhaseDelayB0 = result.CorrelatorDelayB1;
                table.CorPhaseDelayB1 = result.CorrelatorDelayB2;
                table.CorPhaseDelayB2 = result.CorrelatorDelayB3;
                table.CorPhaseDelayB3 = result.CorrelatorDelayB4;

                //offset phase delay
                table.OffsetPhaseDelay0 = result.OffsetPhaseDelay1;
                table.OffsetPhaseDelay1 = result.OffsetPhaseDelay2;

                //mutual phase delay
                table.MutualOffsetSplitPhaseDelay = result.MutualOffsetSplitPhaseDelay;

                // The touch configuration carries its own copy of the default frequency. Writing
                // into the default table also updates that copy, keeping both equal in the saved
                // image.
                if (i == Configuration.DefaultFreqIndex)
                {
                    Configuration.TouchConfig.Frequency.DefaultScanDiv10 = table.Frequency.DefaultScanDiv10;
                }
                // Always saves and waits, unlike the Write methods that take a bReset flag; the
                // production argument does not change this path.
                return SaveConfigurationAndWaitForReady(true);
            }
            return false;
        }

        /// <summary>
        /// Copies the in-memory touch configuration into the caller's object. Nothing is read from
        /// the device, so the result reflects the last CreateConfiguration or write. A null
        /// argument returns false without refreshing button decoding.
        /// </summary>
        public override bool ReadTouchConfig(TouchConfigBase touchConfig = null)
        {
            bool rslt = false;

            if (touchConfig != null)
            {
                touchConfig.Clone(Configuration.TouchConfig);
                UpdateButtonDecodeVariables();
                rslt = true;
            }

            return rslt;
        }

        /// <summary>
        /// Same pattern as ReadTouchConfig, for the private configuration. Like every Read method
        /// here, it also refreshes button decoding on success.
        /// </summary>
        public override bool ReadPrivateConfig(PrivateConfigBase privateConfig = null)
        {
            bool rslt = false;

            if (privateConfig != null)
            {
                privateConfig.Clone(Configuration.PrivateConfig);
                UpdateButtonDecodeVariables();
                rslt = true;
            }

            return rslt;
        }

        /// <summary>
        /// Copies the table at the device's selected index, not the default one.
        /// TouchDevice.SelectedFreqIndex must be below the table count for the list lookup to
        /// succeed.
        /// </summary>
        public override bool ReadCalibrationTable(CalibrationTableBase calibrationTable = null)
        {
            bool rslt = false;

            if (calibrationTable != null)
            {
                calibrationTable.Clone(Configuration.CalibrationTableList[TouchDevice.SelectedFreqIndex]);
                UpdateButtonDecodeVariables();
                rslt = true;
            }

            return rslt;
        }

        /// <summary>
        /// The finger and stylus lookup tables for X and Y are all read the same way, each from its
        /// own slot in Configuration.
        /// </summary>
        public override bool ReadLookupTableX(LinearizationLookUpTableBase lookupTableX = null)
        {
            bool rslt = false;

            if (lookupTableX != null)
            {
                lookupTableX.Clone(Configuration.LookupTableX);
                UpdateButtonDecodeVariables();
                rslt = true;
            }

            return rslt;
        }

        public override bool ReadLookupTableY(LinearizationLookUpTableBase lookupTableY = null)
        {
            bool rslt = false;

            if (lookupTableY != null)
            {
                lookupTableY.Clone(Configuration.LookupTableY);
                UpdateButtonDecodeVariables();
                rslt = true;
            }

            return rslt;
        }

        public override bool ReadStylusLookupTableX(LinearizationLookUpTableBase stylusLookupTableX = null)
        {
            bool rslt = false;

            if (stylusLookupTableX != null)
            {
                stylusLookupTableX.Clone(Configuration.StylusLookupTableX);
                UpdateButtonDecodeVariables();
                rslt = true;
            }

            return rslt;
        }

        public override bool ReadStylusLookupTableY(LinearizationLookUpTableBase stylusLookupTableY = null)
        {
            bool rslt = false;

            if (stylusLookupTableY != null)
            {
                stylusLookupTableY.Clone(Configuration.StylusLookupTableY);
                UpdateButtonDecodeVariables();
                rslt = true;
            }

            return rslt;
        }

        /// <summary>
        /// Copies the whole in-memory configuration into config: default index, touch and private
        /// configurations, every calibration table, a separate copy of the selected table, and the
        /// four lookup tables. If config's table list differs in length from the in-memory one, it
        /// is first rebuilt with empty tables sized by _txCount and _rxCount. A null list is left
        /// null and skipped.
        /// </summary>
        public override bool ReadConfigAll(IConfiguration config = null)
        {
            bool rslt = false;

            if (config != null)
            {
                config.DefaultFreqIndex = Configuration.DefaultFreqIndex;
                config.TouchConfig.Clone(Configuration.TouchConfig);
                config.PrivateConfig.Clone(Configuration.PrivateConfig);

                if ((config.CalibrationTableList != null) && (Configuration.CalibrationTableList.Count != config.CalibrationTableList.Count))
                {
                    config.CalibrationTableList.Clear();

                    // The rebuild uses NumOfConfig as the length, so the cloning loop below relies
                    // on NumOfConfig matching the in-memory list's count. For example, with 3
                    // in-memory tables and a caller list of 1, the caller ends up with 3 tables.
                    for (int i = 0; i < NumOfConfig; i++)
                    {
                        CalibrationTableTC800P13 table = new CalibrationTableTC800P13();
                        table.MaxChannelCount = _rxCount;
                        table.SignalPeakTable.TableTxCount = _txCount;
                        table.SignalPeakTable.TableRxCount = _rxCount;
                        // Init is called only after the channel count and peak table sizes are
                        // set, the same order used everywhere tables are built in this class.
                        table.Init();
                        config.CalibrationTableList.Add(table);
                    }
                }

                if (config.CalibrationTableList != null)
                {
                    for (int i = 0; i < config.CalibrationTableList.Count; i++)
                    {
                        config.CalibrationTableList[i].Clone(Configuration.CalibrationTableList[i]);
                    }
                }

                // config.CalibrationTable receives its own copy of the table at
                // TouchDevice.SelectedFreqIndex, in addition to that table's entry in the list.
                config.CalibrationTable.Clone(Configuration.CalibrationTableList[TouchDevice.SelectedFreqIndex]);

                config.LookupTableX.Clone(Configuration.LookupTableX);
                config.LookupTableY.Clone(Configuration.LookupTableY);
                config.StylusLookupTableX.Clone(Configuration.StylusLookupTableX);
                config.StylusLookupTableY.Clone(Configuration.StylusLookupTableY);
                UpdateButtonDecodeVariables();
                rslt = true;
            }

            return rslt;
        }

        /// <summary>
        /// Pushes the in-memory configuration to the device and blocks until the device signals
        /// ready or 10 seconds pass. With bSave false it only reports success, which lets
        /// WriteConfigAll update every part in memory first and then write once.
        /// </summary>
        private bool SaveConfigurationAndWaitForReady(bool bSave)
        {
            if (bSave == false)
            {
                return true;
            }

            bool rslt = false;

            // The ready event is reset before writing, so a signal left over from an earlier event
            // cannot satisfy the wait for this save.
            TouchDevice.SystemReadyEvent.Reset();

            if (SaveConfiguration())
            {
                // Only a successful SaveConfiguration starts the wait; a failed write returns
                // false at once. A timeout after 10000 ms also returns false, even though the data
                // was already sent.
                rslt = TouchDevice.SystemReadyEvent.WaitOne(10000);
            }

            return rslt;
        }

        /// <summary>
        /// Replaces the in-memory touch configuration with touchConfig, and bReset decides whether
        /// it is written to the device now. A null argument returns false and changes nothing.
        /// </summary>
        public override bool WriteTouchConfig(TouchConfigBase touchConfig, bool bReset = true)
        {
            bool rslt = false;

            if (touchConfig != null)
            {
                Configuration.TouchConfig.Clone(touchConfig);
                rslt = SaveConfigurationAndWaitForReady(bReset);
            }

            return rslt;
        }

        /// <summary>
        /// Same pattern as WriteTouchConfig, for the private configuration.
        /// </summary>
        public override bool WritePrivateConfig(PrivateConfigBase privateConfig, bool bReset = true)
        {
            bool rslt = false;

            if (privateConfig != null)
            {
                Configuration.PrivateConfig.Clone(privateConfig);
                rslt = SaveConfigurationAndWaitForReady(bReset);
            }

            return rslt;
        }

        /// <summary>
        /// Writes into the slot at TouchDevice.SelectedFreqIndex, which need not be the default
        /// slot.
        /// </summary>
        public override bool WriteCalibrationTable(CalibrationTableBase calibrationTable, bool bReset = true)
        {
            bool rslt = false;

            if (calibrationTable != null)
            {
                // When the selected slot is the default one, the touch configuration's copy of the
                // default frequency is updated too, as in WriteSensorTuningResult2Device. In that
                // case calibrationTable must be of this chip's table type.
                if (TouchDevice.SelectedFreqIndex == Configuration.DefaultFreqIndex)
                {
                    CalibrationTableTC800P13 table = calibrationTable as CalibrationTableTC800P13;
                    TouchConfigTC800P13 touchConfig = Configuration.TouchConfig as TouchConfigTC800P13;

                    //frequency
                    touchConfig.Frequency.DefaultScanDiv10 = table.Frequency.DefaultScanDiv10;
                }

                Configuration.CalibrationTableList[TouchDevice.SelectedFreqIndex].Clone(calibrationTable);
                rslt = SaveConfigurationAndWaitForReady(bReset);
            }

            return rslt;
        }

        /// <summary>
        /// Replaces every in-memory calibration table with the caller's list. When the lengths
        /// differ, it resizes the in-memory list and NumOfConfig. It also copies the default
        /// frequency from the table at DefaultFreqIndex into the touch configuration. A null or
        /// empty list returns false without changing anything.
        /// </summary>
        private bool WriteCalibrationTableList(List<CalibrationTableBase> calibrationTableList, bool bReset = true)
        {
            bool rslt = false;

            if (calibrationTableList == null || calibrationTableList.Count == 0)
            {
                return rslt;
            }

            // 重新创建calibration tables
            if (Configuration.CalibrationTableList.Count != calibrationTableList.Count)
            {
                // NumOfConfig follows the new list length, which also changes how many tables
                // SaveConfiguration writes. For example, going from 3 tables to 2 makes the saved
                // image one table shorter.
                NumOfConfig = calibrationTableList.Count;

                Configuration.CalibrationTableList.Clear();

                for (int i = 0; i < NumOfConfig; i++)
                {
                    CalibrationTableTC800P13 table = new CalibrationTableTC800P13();
                    table.MaxChannelCount = _rxCount;
                    table.SignalPeakTable.TableTxCount = _txCount;
                    table.SignalPeakTable.TableRxCount = _rxCount;
                    table.Init();
                    Configuration.CalibrationTableList.Add(table);
                }
            }

            // DefaultFreqIndex must already be valid for the new list; WriteConfigAll sets it
            // before calling here. With 2 tables, a DefaultFreqIndex of 2 is out of range for this
            // lookup.
            CalibrationTableTC800P13 headTable = calibrationTableList[Configuration.DefaultFreqIndex] as CalibrationTableTC800P13;

            TouchConfigTC800P13 touchConfig = Configuration.TouchConfig as TouchConfigTC800P13;

            //frequency
            touchConfig.Frequency.DefaultScanDiv10 = headTable.Frequency.DefaultScanDiv10;

            //copy the value
            for (int i = 0; i < NumOfConfig; i++)
            {
                // Tables are copied by position, so the caller's order decides which table lands
                // at which index.
                Configuration.CalibrationTableList[i].Clone(calibrationTableList[i]);
            }

            rslt = SaveConfigurationAndWaitForReady(bReset);

            return rslt;
        }

        /// <summary>
        /// TableType 0 selects the X table and any other value the Y table. The same rule applies
        /// to the stylus tables below.
        /// </summary>
        public override bool WriteLookupTable(LinearizationLookUpTableBase lookupTable, bool bReset = true)
        {
            bool rslt = false;

            if (lookupTable != null)
            {
                if (lookupTable.TableType == 0) //X
                {
                    Configuration.LookupTableX.Clone(lookupTable);
                }
                else
                {
                    Configuration.LookupTableY.Clone(lookupTable);
                }
                rslt = SaveConfigurationAndWaitForReady(bReset);
            }

            return rslt;
        }

        /// <summary>
        /// Same pattern as WriteLookupTable, for the stylus pair of tables.
        /// </summary>
        public override bool WriteStylusLookupTable(LinearizationLookUpTableBase stylusLookupTable, bool bReset = true)
        {
            bool rslt = false;

            if (stylusLookupTable != null)
            {
                if (stylusLookupTable.TableType == 0) //X
                {
                    Configuration.StylusLookupTableX.Clone(stylusLookupTable);
                }
                else
                {
                    Configuration.StylusLookupTableY.Clone(stylusLookupTable);
                }
                rslt = SaveConfigurationAndWaitForReady(bReset);
            }

            return rslt;
        }

        /// <summary>
        /// Writes every part of config in memory without saving, then saves once and waits, but
        /// only when all seven parts succeeded. If that final save or wait fails, the device is
        /// reloaded. config must not be null.
        /// </summary>
        public override bool WriteConfigAll(IConfiguration config, bool bReset = true)
        {
            // Set first, because WriteCalibrationTableList uses DefaultFreqIndex to choose the
            // table whose frequency is copied into the touch configuration.
            Configuration.DefaultFreqIndex = config.DefaultFreqIndex;

            // All seven writes run even if an earlier one fails. Parts that succeeded therefore
            // stay changed in memory when the method returns false without saving.
            bool rslt1 = WriteTouchConfig(config.TouchConfig, false);
            bool rslt2 = WritePrivateConfig(config.PrivateConfig, false);
            bool rslt3 = WriteCalibrationTableList(config.CalibrationTableList, false);
            bool rslt4 = WriteLookupTable(config.LookupTableX, false);
            bool rslt5 = WriteLookupTable(config.LookupTableY, false);
            bool rslt6 = WriteStylusLookupTable(config.StylusLookupTableX, false);
            bool rslt7 = WriteStylusLookupTable(config.StylusLookupTableY, false);

            bool rslt = false;

            // The nested checks together require all seven results to be true before any save is
            // attempted.
            if (rslt1)
            {
                if (rslt2)
                {
                    if (rslt3)
                    {
                        if (rslt4)
                        {
                            if (rslt5)
                            {
                                if (rslt6)
                                {
                                    if (rslt7)
                                    {
                                        // With bReset false nothing is sent: every part stays only
                                        // in memory and the result is true.
                                        rslt = SaveConfigurationAndWaitForReady(bReset);
                                        if (rslt == false)
                                        {
                                            // Runs only after an attempted save that failed or
                                            // timed out, not when one of the parts failed earlier.
                                            TouchDevice.ReloadDevice();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return rslt;
        }

        /// <summary>
        /// 从设备读取配置项
        /// </summary>
        /// <returns></returns>
        protected bool CreateConfiguration()
        {
            // Reads the device's configuration image and parses it into Configuration in place.
            // The image is a flat run of 32-bit slots in a fixed order: touch configuration,
            // private configuration, four lookup tables, then NumOfConfig calibration tables. The
            // order matches SaveConfiguration, which also writes NumOfConfig as its first slot,
            // while this reader starts directly at the touch configuration. NumOfConfig must be
            // set before the call, as InitSeq does.
            IntPtr configurationPtr = IntPtr.Zero;
            int configurationSize = 0;
            List<byte> buffer = null;

            // configurationSize comes back as a count of 32-bit words, which is why the copy below
            // takes configurationSize * 4 bytes; for example, 300 words are 1200 bytes. A null
            // pointer returns false before any table is cleared.
            TouchDevice.GetTFConfig(out configurationPtr, ref configurationSize);
            if (configurationPtr == IntPtr.Zero)
            {
                return false;
            }

            //create array of CalibrationTableList
            Configuration.CalibrationTableList.Clear();
            // The list is rebuilt with NumOfConfig fresh tables, each with _rxCount channels and a
            // signal peak table sized _txCount by _rxCount. These sizes tell the per-table loops
            // below how many slots to read.
            for (int i = 0; i < NumOfConfig; i++)
            {
                CalibrationTableTC800P13 table = new CalibrationTableTC800P13();
                table.MaxChannelCount = _rxCount;
                table.SignalPeakTable.TableTxCount = _txCount;
                table.SignalPeakTable.TableRxCount = _rxCount;
                table.Init();
                Configuration.CalibrationTableList.Add(table);
            }

            //copy the value into configuration
            byte[] tempBuffer = new byte[configurationSize * 4];
            // Copies the unmanaged image into a managed array, so parsing works only on the
            // managed copy.
            System.Runtime.InteropServices.Marshal.Copy(configurationPtr, tempBuffer, 0, configurationSize * 4);
            buffer = new List<byte>();
            buffer.AddRange(tempBuffer);

            // Each read below consumes one 32-bit slot. The ToByte and ToInt16 variants narrow the
            // value after reading, so every field takes 4 bytes whatever its type.
            ByteBufferReader stream = new ByteBufferReader(buffer);

            TouchConfigTC800P13 touchConfig = Configuration.TouchConfig as TouchConfigTC800P13;
            PrivateConfigTC800P13 privateConfig = Configuration.PrivateConfig as PrivateConfigTC800P13;
            LinearizationLookUpTableTC800P13 lookupTableX = Configuration.LookupTableX as LinearizationLookUpTableTC800P13;
            LinearizationLookUpTableTC800P13 lookupTableY = Configuration.LookupTableY as LinearizationLookUpTableTC800P13;
            LinearizationLookUpTableTC800P13 stylusLookupTableX = Configuration.StylusLookupTableX as LinearizationLookUpTableTC800P13;
            LinearizationLookUpTableTC800P13 stylusLookupTableY = Configuration.StylusLookupTableY as LinearizationLookUpTableTC800P13;

            // Batch mode is switched on for every object before any field is set, and switched off
            // again once all fields are filled. UpdateText is then called once per object.
            touchConfig.IsBatchUpdate = true;
            privateConfig.IsBatchUpdate = true;
            lookupTableX.IsBatchUpdate = true;
            lookupTableY.IsBatchUpdate = true;
            stylusLookupTableX.IsBatchUpdate = true;
            stylusLookupTableY.IsBatchUpdate = true;

            /*************TouchConfig***********/
            touchConfig.TxCount = stream.ReadInt32ToByte();
            touchConfig.RxCount = stream.ReadInt32ToByte();
            touchConfig.FrameRateActive = stream.ReadInt32ToInt16();
            touchConfig.FrameRateIdle = stream.ReadInt32ToInt16();
            touchConfig.IdleOutS16 = stream.ReadInt32ToInt16();
            touchConfig.TouchRptMode = stream.ReadInt32ToByte();
            touchConfig.MaxFinger = stream.ReadInt32ToByte();
            // The Tx and Rx arrays always take MaxTxCount and MaxRxCount slots, not the active
            // TxCount and RxCount, so the layout does not shift when fewer lines are in use. The
            // touch section spans 24 fixed slots plus those two maxima, for example 76 slots with
            // 30 Tx and 22 Rx.
            for (int i = 0; i < touchConfig.MaxTxCount; i++)
            {
                touchConfig.TxArray[i].Number = stream.ReadInt32ToInt16();
            }
            for (int i = 0; i < touchConfig.MaxRxCount; i++)
            {
                touchConfig.RxArray[i].Number = stream.ReadInt32ToInt16();
            }

            // Exactly four discrete button slots follow, matching SaveConfiguration.
            for (int i = 0; i < 4; i++)
            {
                touchConfig.DiscreteButtons[i].Number = stream.ReadInt32ToInt16();
            }
            touchConfig.Range.X = stream.ReadInt32ToInt16();
            touchConfig.Range.Y = stream.ReadInt32ToInt16();
            touchConfig.MtoFramesApplied = stream.ReadInt32();
            touchConfig.ThresholdMovement1 = stream.ReadInt32();
            touchConfig.ThresholdMovement0 = stream.ReadInt32();
            touchConfig.BaselineControl = stream.ReadInt32();
            // The touch configuration's own default frequency is read here in raw form through
            // DefaultScan. Each calibration table carries its own copy further on.
            touchConfig.Frequency.DefaultScan = stream.ReadInt32ToInt16();
            touchConfig.SensitivityThreshold.Normal = stream.ReadInt32ToInt16();
            touchConfig.SensitivityThreshold.High = stream.ReadInt32ToInt16();
            touchConfig.SplitCount = stream.ReadInt32();
            touchConfig.SplitRoute = stream.ReadInt32();
            // ManTestFrequency is stored in tenths: a slot value of 125 becomes 12.5, and
            // SaveConfiguration multiplies by 10 and rounds to turn 12.5 back into 125.
            touchConfig.ManTestFrequency = (double)stream.ReadInt32() / 10.0;
            touchConfig.EsdPixelThreshold = stream.ReadInt32();

            /*************PrivateConfig***********/
            privateConfig.TouchThresholdNegative = stream.ReadInt32();
            // The private section is 32 slots: four leading values, ten hover peak thresholds, ten
            // hover lift thresholds, then eight noise, debounce and maximum-threshold values.
            privateConfig.BaselineThresholdPositive = stream.ReadInt32();
            privateConfig.BaselineThresholdNegative = stream.ReadInt32();
            privateConfig.FingerEnergyMinimum = stream.ReadInt32ToInt16();
            privateConfig.HoverPeakThreshold0 = stream.ReadInt32();
            privateConfig.HoverPeakThreshold1 = stream.ReadInt32();
            privateConfig.HoverPeakThreshold2 = stream.ReadInt32();
            privateConfig.HoverPeakThreshold3 = stream.ReadInt32();
            privateConfig.HoverPeakThreshold4 = stream.ReadInt32();
            privateConfig.HoverPeakThreshold5 = stream.ReadInt32();
            privateConfig.HoverPeakThreshold6 = stream.ReadInt32();
            privateConfig.HoverPeakThreshold7 = stream.ReadInt32();
            privateConfig.HoverPeakThreshold8 = stream.ReadInt32();
            privateConfig.HoverPeakThreshold9 = stream.ReadInt32();

            privateConfig.HoverLiftPeakThreshold0 = stream.ReadInt32();
            privateConfig.HoverLiftPeakThreshold1 = stream.ReadInt32();
            privateConfig.HoverLiftPeakThreshold2 = stream.ReadInt32();
            privateConfig.HoverLiftPeakThreshold3 = stream.ReadInt32();
            privateConfig.HoverLiftPeakThreshold4 = stream.ReadInt32();
            privateConfig.HoverLiftPeakThreshold5 = stream.ReadInt32();
            privateConfig.HoverLiftPeakThreshold6 = stream.ReadInt32();
            privateConfig.HoverLiftPeakThreshold7 = stream.ReadInt32();
            privateConfig.HoverLiftPeakThreshold8 = stream.ReadInt32();
            privateConfig.HoverLiftPeakThreshold9 = stream.ReadInt32();
            privateConfig.NoiseThresholdMinimum = stream.ReadInt32ToInt16();
            privateConfig.NoiseThresholdMaximum = stream.ReadInt32ToInt16();
            privateConfig.ThresholdMaximum = stream.ReadInt32();
            privateConfig.DeBouncingThreshold = stream.ReadInt32ToInt16();
            privateConfig.DeBouncingFrames = stream.ReadInt32ToInt16();
            privateConfig.DebounceCleanIgnoreFrames = stream.ReadInt32();
            privateConfig.MaximumThresholdOffset = stream.ReadInt32();
            privateConfig.MaximumThresholdSlope = stream.ReadInt32();

            /**********LookupTable********/
            lookupTableX.StartValue = stream.ReadInt32ToByte();
            // Each lookup table is one start value followed by 13 entries, 14 slots in all. The
            // four tables come in the order finger X, finger Y, stylus X, stylus Y.
            for (int i = 0; i < 13; i++)
            {
                lookupTableX.Table[i].Number = stream.ReadInt32ToByte();
            }
            lookupTableY.StartValue = stream.ReadInt32ToByte();
            for (int i = 0; i < 13; i++)
            {
                lookupTableY.Table[i].Number = stream.ReadInt32ToByte();
            }
            stylusLookupTableX.StartValue = stream.ReadInt32ToByte();
            for (int i = 0; i < 13; i++)
            {
                stylusLookupTableX.Table[i].Number = stream.ReadInt32ToByte();
            }
            stylusLookupTableY.StartValue = stream.ReadInt32ToByte();
            for (int i = 0; i < 13; i++)
            {
                stylusLookupTableY.Table[i].Number = stream.ReadInt32ToByte();
            }

            /*************CalibrationTable***********/
            for (int i = 0; i < NumOfConfig; i++)
            {
                // Each table is laid out as frequency, the gains for every channel, the offsets
                // for every channel, 23 single values (phase delays, gain selects, cycles, shift
                // and peak), the signal peak table, and the smoothing shift. That is 25 fixed
                // slots plus twice the channel count plus TableSzie, for example 69 slots plus
                // TableSzie with 22 channels.
                CalibrationTableTC800P13 calibrationTable = Configuration.CalibrationTableList[i] as CalibrationTableTC800P13;
                calibrationTable.IsBatchUpdate = true;
                calibrationTable.SignalPeakTable.IsBatchUpdate = true;
                calibrationTable.Frequency.DefaultScan = stream.ReadInt32ToInt16();
                // All gains come before all offsets; gain and offset are not interleaved per
                // channel.
                for (int j = 0; j < calibrationTable.MaxChannelCount; j++)
                {
                    calibrationTable.Channels[j].Gain = stream.ReadInt32ToInt16();
                }
                for (int j = 0; j < calibrationTable.MaxChannelCount; j++)
                {
                    calibrationTable.Channels[j].Offset = stream.ReadInt32ToInt16();
                }
                calibrationTable.DrivePhaseDelay0 = stream.ReadInt32();
                calibrationTable.DrivePhaseDelay1 = stream.ReadInt32();
                calibrationTable.DrivePhaseDelay2 = stream.ReadInt32();
                calibrationTable.DrivePhaseDelay3 = stream.ReadInt32();
                calibrationTable.CorPhaseDelay0 = stream.ReadInt32();
                calibrationTable.CorPhaseDelay1 = stream.ReadInt32();
                calibrationTable.CorPhaseDelay2 = stream.ReadInt32();
                calibrationTable.CorPhaseDelay3 = stream.ReadInt32();
                calibrationTable.CorPhaseDelayB0 = stream.ReadInt32();
                calibrationTable.CorPhaseDelayB1 = stream.ReadInt32();
                calibrationTable.CorPhaseDelayB2 = stream.ReadInt32();
                calibrationTable.CorPhaseDelayB3 = stream.ReadInt32();
                calibrationTable.MutualOffsetSplitPhaseDelay = stream.ReadInt32();
                calibrationTable.OffsetPhaseDelay0 = stream.ReadInt32();
                calibrationTable.OffsetPhaseDelay1 = stream.ReadInt32();
                calibrationTable.SelfCapOffsetPhaseDelay0 = stream.ReadInt32();
                calibrationTable.SelfCapOffsetPhaseDelay1 = stream.ReadInt32();
                calibrationTable.MutualCapGSelect = stream.ReadInt32();
                calibrationTable.SelfCapGSelect = stream.ReadInt32();
                calibrationTable.MutualCapCycle = stream.ReadInt32();
                calibrationTable.SelfCapCycle = stream.ReadInt32();
                calibrationTable.SelfCapOffsetShift = stream.ReadInt32();
                calibrationTable.ActualPeak = stream.ReadInt32();
                // The peak table takes TableSzie slots, a size fixed by the Tx and Rx counts set
                // when the table was built.
                for (int j = 0; j < calibrationTable.SignalPeakTable.TableSzie; j++)
                {
                    calibrationTable.SignalPeakTable.Table[j].Number = stream.ReadInt32ToInt16();
                }
                calibrationTable.SmoothFilterShift = stream.ReadInt32();

                // Each table leaves batch mode and refreshes as soon as its own slots are read,
                // before the next table is parsed.
                calibrationTable.IsBatchUpdate = false;
                calibrationTable.SignalPeakTable.IsBatchUpdate = false;
                calibrationTable.UpdateText();
            }

            touchConfig.IsBatchUpdate = false;
            privateConfig.IsBatchUpdate = false;
            lookupTableX.IsBatchUpdate = false;
            lookupTableY.IsBatchUpdate = false;
            stylusLookupTableX.IsBatchUpdate = false;
            stylusLookupTableY.IsBatchUpdate = false;

            touchConfig.UpdateText();
            privateConfig.UpdateText();
            lookupTableX.UpdateText();
            lookupTableY.UpdateText();
            stylusLookupTableX.UpdateText();
            stylusLookupTableY.UpdateText();

            // Returns true whenever the pointer was non-null.
            return true;
        }

        /// <summary>
        /// 将配置项写入设备
        /// </summary>
        /// <returns></returns>
        protected bool SaveConfiguration()
        {
            // Builds the configuration image field by field, in the slot order CreateConfiguration
            // reads, with every value written as one 32-bit slot. It hands the image to the device
            // through SetTFConfig and reports success only for a zero return.
            ByteBufferWriter stream = new ByteBufferWriter();

            TouchConfigTC800P13 touchConfig = Configuration.TouchConfig as TouchConfigTC800P13;
            PrivateConfigTC800P13 privateConfig = Configuration.PrivateConfig as PrivateConfigTC800P13;
            LinearizationLookUpTableTC800P13 lookupTableX = Configuration.LookupTableX as LinearizationLookUpTableTC800P13;
            LinearizationLookUpTableTC800P13 lookupTableY = Configuration.LookupTableY as LinearizationLookUpTableTC800P13;
            LinearizationLookUpTableTC800P13 stylusLookupTableX = Configuration.StylusLookupTableX as LinearizationLookUpTableTC800P13;
            LinearizationLookUpTableTC800P13 stylusLookupTableY = Configuration.StylusLookupTableY as LinearizationLookUpTableTC800P13;

            // The image starts with the number of calibration tables, a slot CreateConfiguration
            // does not read.
            stream.WriteInt32(NumOfConfig);

            /*************TouchConfig***********/
            stream.WriteInt32(touchConfig.TxCount);
            stream.WriteInt32(touchConfig.RxCount);
            stream.WriteInt32(touchConfig.FrameRateActive);
            stream.WriteInt32(touchConfig.FrameRateIdle);
            stream.WriteInt32(touchConfig.IdleOutS16);
            stream.WriteInt32(touchConfig.TouchRptMode);
            stream.WriteInt32(touchConfig.MaxFinger);
            // The Tx and Rx arrays are written at their full maximum lengths, mirroring the
            // reader.
            for (int i = 0; i < touchConfig.MaxTxCount; i++)
            {
                stream.WriteInt32(touchConfig.TxArray[i].Number);
            }
            for (int i = 0; i < touchConfig.MaxRxCount; i++)
            {
                stream.WriteInt32(touchConfig.RxArray[i].Number);
            }
            for (int i = 0; i < 4; i++)
            {
                stream.WriteInt32(touchConfig.DiscreteButtons[i].Number);
            }
            stream.WriteInt32(touchConfig.Range.X);
            stream.WriteInt32(touchConfig.Range.Y);
            stream.WriteInt32(touchConfig.MtoFramesApplied);
            stream.WriteInt32(touchConfig.ThresholdMovement1);
            stream.WriteInt32(touchConfig.ThresholdMovement0);
            stream.WriteInt32(touchConfig.BaselineControl);
            stream.WriteInt32(touchConfig.Frequency.DefaultScan);
            stream.WriteInt32(touchConfig.SensitivityThreshold.Normal);
            stream.WriteInt32(touchConfig.SensitivityThreshold.High);
            stream.WriteInt32(touchConfig.SplitCount);
            stream.WriteInt32(touchConfig.SplitRoute);
            // Math.Round rounds halfway values to even by default, so 12.25 gives 122.5, which is
            // written as 122.
            stream.WriteInt32((int)Math.Round(touchConfig.ManTestFrequency * 10.0));
            stream.WriteInt32(touchConfig.EsdPixelThreshold);

            /*************PrivateConfig***********/
            stream.WriteInt32(privateConfig.TouchThresholdNegative);
            stream.WriteInt32(privateConfig.BaselineThresholdPositive);
            stream.WriteInt32(privateConfig.BaselineThresholdNegative);
            stream.WriteInt32(privateConfig.FingerEnergyMinimum);
            stream.WriteInt32(privateConfig.HoverPeakThreshold0);
            stream.WriteInt32(privateConfig.HoverPeakThreshold1);
            stream.WriteInt32(privateConfig.HoverPeakThreshold2);
            stream.WriteInt32(privateConfig.HoverPeakThreshold3);
            stream.WriteInt32(privateConfig.HoverPeakThreshold4);
            stream.WriteInt32(privateConfig.HoverPeakThreshold5);
            stream.WriteInt32(privateConfig.HoverPeakThreshold6);
            stream.WriteInt32(privateConfig.HoverPeakThreshold7);
            stream.WriteInt32(privateConfig.HoverPeakThreshold8);
            stream.WriteInt32(privateConfig.HoverPeakThreshold9);

            stream.WriteInt32(privateConfig.HoverLiftPeakThreshold0);
            stream.WriteInt32(privateConfig.HoverLiftPeakThreshold1);
            stream.WriteInt32(privateConfig.HoverLiftPeakThreshold2);
            stream.WriteInt32(privateConfig.HoverLiftPeakThreshold3);
            stream.WriteInt32(privateConfig.HoverLiftPeakThreshold4);
            stream.WriteInt32(privateConfig.HoverLiftPeakThreshold5);
            stream.WriteInt32(privateConfig.HoverLiftPeakThreshold6);
            stream.WriteInt32(privateConfig.HoverLiftPeakThreshold7);
            stream.WriteInt32(privateConfig.HoverLiftPeakThreshold8);
            stream.WriteInt32(privateConfig.HoverLiftPeakThreshold9);
            stream.WriteInt32(privateConfig.NoiseThresholdMinimum);
            stream.WriteInt32(privateConfig.NoiseThresholdMaximum);
            stream.WriteInt32(privateConfig.ThresholdMaximum);
            stream.WriteInt32(privateConfig.DeBouncingThreshold);
            stream.WriteInt32(privateConfig.DeBouncingFrames);
            stream.WriteInt32(privateConfig.DebounceCleanIgnoreFrames);
            stream.WriteInt32(privateConfig.MaximumThresholdOffset);
            stream.WriteInt32(privateConfig.MaximumThresholdSlope);

            /**********LookupTable********/
            stream.WriteInt32(lookupTableX.StartValue);
            for (int i = 0; i < 13; i++)
            {
                stream.WriteInt32(lookupTableX.Table[i].Number);
            }
            stream.WriteInt32(lookupTableY.StartValue);
            for (int i = 0; i < 13; i++)
            {
                stream.WriteInt32(lookupTableY.Table[i].Number);
            }
            stream.WriteInt32(stylusLookupTableX.StartValue);
            for (int i = 0; i < 13; i++)
            {
                stream.WriteInt32(stylusLookupTableX.Table[i].Number);
            }
            stream.WriteInt32(stylusLookupTableY.StartValue);
            for (int i = 0; i < 13; i++)
            {
                stream.WriteInt32(stylusLookupTableY.Table[i].Number);
            }

            /*************CalibrationTable***********/
            for (int i = 0; i < NumOfConfig; i++)
            {
                // Writes NumOfConfig tables from the in-memory list, so the list must hold at
                // least that many entries.
                CalibrationTableTC800P13 table = Configuration.CalibrationTableList[i] as CalibrationTableTC800P13;
                stream.WriteInt32(table.Frequency.DefaultScan);
                for (int j = 0; j < table.MaxChannelCount; j++)
                {
                    stream.WriteInt32(table.Channels[j].Gain);
                }
                for (int j = 0; j < table.MaxChannelCount; j++)
                {
                    stream.WriteInt32(table.Channels[j].Offset);
                }
                stream.WriteInt32(table.DrivePhaseDelay0);
                stream.WriteInt32(table.DrivePhaseDelay1);
                stream.WriteInt32(table.DrivePhaseDelay2);
                stream.WriteInt32(table.DrivePhaseDelay3);
                stream.WriteInt32(table.CorPhaseDelay0);
                stream.WriteInt32(table.CorPhaseDelay1);
                stream.WriteInt32(table.CorPhaseDelay2);
                stream.WriteInt32(table.CorPhaseDelay3);
                stream.WriteInt32(table.CorPhaseDelayB0);
                stream.WriteInt32(table.CorPhaseDelayB1);
                stream.WriteInt32(table.CorPhaseDelayB2);
                stream.WriteInt32(table.CorPhaseDelayB3);
                stream.WriteInt32(table.MutualOffsetSplitPhaseDelay);
                stream.WriteInt32(table.OffsetPhaseDelay0);
                stream.WriteInt32(table.OffsetPhaseDelay1);
                stream.WriteInt32(table.SelfCapOffsetPhaseDelay0);
                stream.WriteInt32(table.SelfCapOffsetPhaseDelay1);
                stream.WriteInt32(table.MutualCapGSelect);
                stream.WriteInt32(table.SelfCapGSelect);
                stream.WriteInt32(table.MutualCapCycle);
                stream.WriteInt32(table.SelfCapCycle);
                stream.WriteInt32(table.SelfCapOffsetShift);
                stream.WriteInt32(table.ActualPeak);
                for (int j = 0; j < table.SignalPeakTable.TableSzie; j++)
                {
                    stream.WriteInt32(table.SignalPeakTable.Table[j].Number);
                }
                stream.WriteInt32(table.SmoothFilterShift);
            }

            // The second argument is the buffer's byte count; a return value of 0 is the only one
            // treated as success.
            int retValue = TouchDevice.SetTFConfig(stream.Buffer.ToArray(), stream.Buffer.Count);

            // Listeners are notified even when the device rejected the write, so they see the
            // in-memory state, not necessarily the device's.
            ConfigChangedHandler(this, null);

            return retValue == 0;
        }

        /// <summary>
        /// Returns false for every cmdID without sending anything to the device.
        /// </summary>
        public override bool SendDriverCmd(int cmdID)
        {
            bool rslt = false;

            return rslt;
        }
    }
}
