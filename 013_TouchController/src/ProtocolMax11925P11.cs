/*
 * Keeps a host-side cached copy of a touch controller's configuration and moves it to and from the
 * device as one block of 32-bit values. The constructor registers the reports and commands.
 * InitSeq reads the configuration count and the default frequency index, then fills the cache
 * through CreateConfiguration. The Read methods copy from the cache into caller objects without
 * querying the device. The Write methods copy caller objects into the cache and, when asked,
 * serialise everything through SaveConfiguration and wait for the device's ready event.
 * CreateConfiguration and SaveConfiguration walk the same fields in the same order, so a field
 * added or moved in one must be changed in the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared;

namespace TouchController
{
    /// <summary>
    /// All device state lives in the inherited _configuration. NumOfConfig, DefaultFreqIndex and
    /// TouchDevice.SelectedFreqIndex all index into its calibration table list, so each must stay
    /// below that list's count for the copies and the parse to work.
    /// </summary>
    public class ProtocolMax11925P11 : ProtocolBase
    {
        object _syncObject = new object();

        /// <summary>
        /// These are start values only. The constructor replaces both with the configuration's
        /// maximum Tx and Rx counts. Every calibration table built in this class takes its channel
        /// count from _rxCount and sizes its signal peak table from both counts before Init is
        /// called.
        /// </summary>
        int _txCount = 32;
        int _rxCount = 20;

        /// <summary>
        /// An ArgumentException is thrown before any report or command is registered when the chip
        /// ID is neither of the two handled here. Both accepted IDs get the same configuration set
        /// type.
        /// </summary>
        public ProtocolMax11925P11(Device device)
            : base(device)
        {
            _version = ProtocolVersion.P11;

            if (device.ChipID == ChipID.MAX11925)
            {
                _configuration = new ConfigSetMax11925P11();
            }
            else if (device.ChipID == ChipID.MAX11936)
            {
                _configuration = new ConfigSetMax11925P11();
            }
            else
            {
                throw new ArgumentException();
            }

            // These counts can only be read after the configuration set has been created, because
            // they come from its touch config.
            _txCount = _configuration.TouchConfig.MaxTxCount;
            _rxCount = _configuration.TouchConfig.MaxRxCount;

            // The subscription connects edits in the configuration to ConfigChangedHandler.
            // InitSeq and SaveConfiguration also call the handler directly, passing null.
            _configuration.ConfigChanged += ConfigChangedHandler;

            AddOrReplaceReport(new Report(MTPReportID.DrivePhaseDelay, 8, "Drive Phase Delay report"));

            AddOrReplaceCommand(new Command(MTPCommandID.TouchImagerInit, "Init Touch Imager", 0));
            AddOrReplaceCommand(new Command(MTPCommandID.TouchImagerManualMode, "Touch Imager Manual Mode", 0));

            // The fixed sizes of these reports are reused below as the payload lengths of the
            // matching Set commands. Reports given -1 as their size are passed through unchanged.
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
            AddOrReplaceReport(new Report(MTPReportID.OffsetPhaseDelayReport, -1, "Tuning Offset Phase Delay Report"));

            AddOrReplaceReport(new Report(MTPReportID.SetTuningParamsDone, -1, "Set Tuning Params Complete"));
            AddOrReplaceReport(new Report(MTPReportID.ChannelOffsetResult, -1, "Tuning Channel Offset Result"));
            AddOrReplaceReport(new Report(MTPReportID.DrivePhaseDelayResult, -1, "Tuning Drive Phase Delay Result"));
            AddOrReplaceReport(new Report(MTPReportID.CorrelationPhaseDelayResult, -1, "Tuning Correlation Phase Delay Result"));
            AddOrReplaceReport(new Report(MTPReportID.OffsetPhaseDelayResult, -1, "Tuning Offset Phase Delay Result"));

            // Must come after the report registrations, because each payload size is looked up in
            // _reports. A Set command moved above its report would look up a key that is not there
            // yet. For example, Set Touch Configuration takes its 130 bytes from the Touch
            // Configuration report.
            AddOrReplaceCommand(new Command(MTPCommandID.SetTouchConfig, "Set Touch Configuration", _reports[MTPReportID.TouchConfig].SizeInBytes));
            AddOrReplaceCommand(new Command(MTPCommandID.SetPrivateConfig, "Set Private Configuration", _reports[MTPReportID.PrivateConfig].SizeInBytes));
            AddOrReplaceCommand(new Command(MTPCommandID.SetCalibrationData, "Set Calibration Table", _reports[MTPReportID.CalibrationData].SizeInBytes));

            AddOrReplaceCommand(new Command(MTPCommandID.SetDrivePhaseDelay, "Set Drive Phase Delay", _reports[MTPReportID.DrivePhaseDelay].SizeInBytes));
            // Get commands send no payload (size 0) and pass the ID of the report registered above
            // as a further argument.
            AddOrReplaceCommand(new Command(MTPCommandID.GetDrivePhaseDelay, "Get Drive Phase Delay", 0, MTPReportID.DrivePhaseDelay));

            AddOrReplaceCommand(new Command(MTPCommandID.SetCorrelatorDelay, "Set Correlator Select Delay", _reports[MTPReportID.CorrelatorSelectDelay].SizeInBytes));
            AddOrReplaceCommand(new Command(MTPCommandID.GetCorrelatorDelay, "Get Correlator Select Delay", 0, MTPReportID.CorrelatorSelectDelay));

            AddOrReplaceCommand(new Command(MTPCommandID.SetGSelect, "Set GSelect", _reports[MTPReportID.GSelect].SizeInBytes));
            AddOrReplaceCommand(new Command(MTPCommandID.GetGSelect, "Get GSelect", 0, MTPReportID.GSelect));

            AddOrReplaceCommand(new Command(MTPCommandID.SetOffsetPhaseDelay, "Set Offset Phase Delay", _reports[MTPReportID.OffsetPhaseDelay].SizeInBytes));
            AddOrReplaceCommand(new Command(MTPCommandID.GetOffsetPhaseDelay, "Get Offset Phase Delay", 0, MTPReportID.OffsetPhaseDelay));

            AddOrReplaceCommand(new Command(MTPCommandID.SetOffsetAmplitude, "Set Offset Amplitude", _reports[MTPReportID.OffsetAmplitude].SizeInBytes));
            AddOrReplaceCommand(new Command(MTPCommandID.GetOffsetAmplitude, "Get Offset Amplitude", 0, MTPReportID.OffsetAmplitude));

            // Offset and gain are registered with a literal 40-byte payload rather than a size
            // taken from a report.
            AddOrReplaceCommand(new Command(MTPCommandID.SetOffset, "Set Offset", 40));
            AddOrReplaceCommand(new Command(MTPCommandID.SetGain, "Set Gain", 40));

            AddOrReplaceCommand(new Command(MTPCommandID.SetOffsetMode, "Set Offset Mode", 0));
            AddOrReplaceCommand(new Command(MTPCommandID.SetFp35ImagerTestConfig, "Set MAX11936 Test Config", 0));

            AddOrReplaceCommand(new Command(MTPCommandID.Reset, "Reset Device", 0, MTPReportID.SystemStatus));
            AddOrReplaceCommand(new Command(MTPCommandID.SetFreqIndex, "Set Scan Frequency Index", 2));
            AddOrReplaceCommand(new Command(MTPCommandID.GetActiveFreqIndex, "Get Default Scan Frequency Index", 0, MTPReportID.ActiveFreqIndex));
            AddOrReplaceCommand(new Command(MTPCommandID.StartScan, "Start Scan", 0));
            AddOrReplaceCommand(new Command(MTPCommandID.StopScan, "Stop Scan", 0));

            AddOrReplaceCommand(new Command(MTPCommandID.SetRawImageStage, "Set Raw Image Stage", 2));

            // Each test command carries a 2-byte payload and names the matrix report registered
            // for it above.
            AddOrReplaceCommand(new Command(MTPCommandID.DriveOffsetTest, "Drive Offset Test", 2, MTPReportID.DriveOffsetReport));
            AddOrReplaceCommand(new Command(MTPCommandID.DriveTest, "Drive Test", 2, MTPReportID.DriveTestReport));
            AddOrReplaceCommand(new Command(MTPCommandID.SenseOffsetTest, "Sense Offset Test", 2, MTPReportID.SenseOffsetReport));
            AddOrReplaceCommand(new Command(MTPCommandID.SenseTest, "Sense Test", 2, MTPReportID.SenseTestReport));
            AddOrReplaceCommand(new Command(MTPCommandID.PixelOffsetTest, "Pixel Offset Test", 2, MTPReportID.PixelOffsetReport));
            AddOrReplaceCommand(new Command(MTPCommandID.PixelTest, "Pixel Test", 2, MTPReportID.PixelTestReport));

            // Both imager mode commands name the pixel test report. Sense mode carries an 8-byte
            // payload and drive mode carries none.
            AddOrReplaceCommand(new Command(MTPCommandID.ImagerDriveMode, "Drive Mode", 0, MTPReportID.PixelTestReport));
            AddOrReplaceCommand(new Command(MTPCommandID.ImagerSenseMode, "Sense Mode", 8, MTPReportID.PixelTestReport));

            // The tuning command is registered with -1 as its size, like the variable-size reports
            // above.
            AddOrReplaceCommand(new Command(MTPCommandID.TuneCmd, "Tuning Command", -1));
            AddOrReplaceCommand(new Command(MTPCommandID.TuneSetParams, "Set Tuning Params", 20));
            AddOrReplaceCommand(new Command(MTPCommandID.TuneChannelOffset, "Tune Channel Offset", 0));
            AddOrReplaceCommand(new Command(MTPCommandID.TuneDrivePhaseDelay, "Tune Drive Phase Delay", 0));
            AddOrReplaceCommand(new Command(MTPCommandID.TuneCorrelationPhaseDelay, "Tune Correlation Phase Delay", 0));
            AddOrReplaceCommand(new Command(MTPCommandID.TuneOffsetPhaseDelay, "Tune Offset Phase Delay", 0));

            // Names the ScanFrequency report ID, which this constructor does not register.
            AddOrReplaceCommand(new Command(MTPCommandID.SetupGainScan, "Setup Gain Scan", 2, MTPReportID.ScanFrequency));   
        }

        /// <summary>
        /// Returns false in any of these cases: the base init fails, the frequency index report
        /// cannot be read, the default index is out of range, or the configuration block cannot be
        /// fetched. Any exception is logged and also gives false.
        /// </summary>
        public override bool InitSeq()
        {
            try
            {
                // The configuration is read only when the base init succeeds. The firmware version
                // read and the raw stage setting below run either way.
                bool b = base.InitSeq();
                if (b)
                {
                    List<Byte> readData = new List<byte>();
                    if (TouchDevice.SendCmd((int)MTPCommandID.GetActiveFreqIndex, null, readData))
                    {
                        // Byte 7 of the reply is taken as the number of calibration configurations
                        // and byte 6 as the default index. For example, bytes 1 and 3 give three
                        // tables with index 1 as the default. A reply shorter than 8 bytes makes
                        // the list indexer throw, which lands in the catch below.
                        NumOfConfig = readData[7];
                        _configuration.DefaultFreqIndex = readData[6];
                        // An index equal to or above the count marks failure; for example, default
                        // 3 with 3 configs fails. The block is still parsed below, so the cache is
                        // filled even though InitSeq returns false.
                        if (_configuration.DefaultFreqIndex >= NumOfConfig)
                        {
                            Logger.AddError("Init Protocol-11 failed: unable to read default configuration index");
                            b = false;
                        }

                        // CreateConfiguration rebuilds the table list from NumOfConfig, so
                        // NumOfConfig must be set above before this call.
                        if (!CreateConfiguration())
                        {
                            Logger.AddError("Init Protocol-11 failed: unable to read configuration");
                            b = false;
                        }
                        else
                        {
                            // Run once after a successful fill so that listeners see the fresh
                            // values. It is not reached when the block cannot be fetched.
                            ConfigChangedHandler(this, null);
                        }
                    }
                    else
                    {
                        Logger.AddError("Init Protocol-11 failed: unable to read configuration");
                        b = false;
                    }
                }

                // Runs even when b is false, as long as nothing above threw.
                TouchDevice.ReadFirmwareVersion();

                TouchDevice.SetRawImageStage(TouchDevice.RawStage);

                return b;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. The firmware read and the stage setting
                // are skipped when the throw happens before them.
                Logger.AddError("Init Protocol-11 failed: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Fills stParams from the cached calibration table whose DefaultScanDiv10 equals
        /// stParams.ScanFrequency, falling back to the default table when none matches. Nothing is
        /// sent to the device.
        /// </summary>
        public override void GetSensorTuningParams(SensorTuningParams stParams)
        {
            int i = 0;
            // This is a linear search; i ends at the first match or at the list count. With tables
            // at 250, 300 and 350, a ScanFrequency of 300 stops at i = 1, while 400 leaves i = 3.
            for (i = 0; i < _configuration.CalibrationTableList.Count; i++)
            {
                CalibrationTableMax11925P11 table = ((CalibrationTableMax11925P11)_configuration.CalibrationTableList[i]);
                if (stParams.ScanFrequency == table.Frequency.DefaultScanDiv10)
                {
                    break;
                }
            }

            // When nothing matches, the default table is used. In the 400 example, table
            // DefaultFreqIndex is read and stParams.ScanFrequency is then overwritten with that
            // table's value.
            if (i == _configuration.CalibrationTableList.Count)
            {
                i = _configuration.DefaultFreqIndex;
            }

            // The cast needs a CalibrationTableMax11925P11 entry. A null entry casts to null and
            // skips the copy, leaving stParams as it was.
            CalibrationTableMax11925P11 calibrationTable = ((CalibrationTableMax11925P11)_configuration.CalibrationTableList[i]);

            if (calibrationTable != null)
            {
                stParams.ScanFrequency = calibrationTable.Frequency.DefaultScanDiv10;
                // GSelect and ScanCycle are set to fixed values, not taken from the table.
                stParams.GSelect = 1;
                stParams.ScanCycle = 8;

                stParams.ChannelOffsetValue = 0;
                stParams.ChannelOffsetList.Clear();
                // The offset count is fixed at 20 rather than read from the table, so the table
                // must hold at least 20 channels. The list is cleared first so repeated calls do
                // not append.
                for (int j = 0; j < 20; j++)
                {
                    stParams.ChannelOffsetList.Add(calibrationTable.Channels[j].Offset);
                }
                // Table fields are numbered from 0 and params from 1, so DrivePhaseDelay0 goes to
                // DrivePhaseDelay1, and so on. The cast keeps only the low 16 bits, so in the
                // default unchecked context a value outside the Int16 range wraps.
                stParams.DrivePhaseDelay1 = (Int16)calibrationTable.DrivePhaseDelay0;
                stParams.DrivePhaseDelay2 = (Int16)calibrationTable.DrivePhaseDelay1;
                stParams.DrivePhaseDelay3 = (Int16)calibrationTable.DrivePhaseDelay2;
                stParams.DrivePhaseDelay4 = (Int16)calibrationTable.DrivePhaseDelay3;

                stParams.CorrelatorDelay1 = (Int16)calibrationTable.CorPhaseDelay0;
                stParams.CorrelatorDelay2 = (Int16)calibrationTable.CorPhaseDelay1;
                stParams.CorrelatorDelay3 = (Int16)calibrationTable.CorPhaseDelay2;
                stParams.CorrelatorDelay4 = (Int16)calibrationTable.CorPhaseDelay3;

                stParams.OffsetPhaseDelay1 = (Int16)calibrationTable.OffsetPhaseDelay0;
                stParams.OffsetPhaseDelay2 = (Int16)calibrationTable.OffsetPhaseDelay1;
            }
        }

        /// <summary>
        /// Stores a tuning result in the cached calibration table chosen by the same frequency
        /// match as GetSensorTuningParams. It then saves the whole configuration and waits for
        /// ready, returning that result, or false when the chosen table is null.
        /// </summary>
        public override bool WriteSensorTuningResult2Device(SensorTuningParams result, bool production = false)
        {
            int i = 0;
            for (i = 0; i < _configuration.CalibrationTableList.Count; i++)
            {
                CalibrationTableMax11925P11 table = ((CalibrationTableMax11925P11)_configuration.CalibrationTableList[i]);
                if (result.ScanFrequency == table.Frequency.DefaultScanDiv10)
                {
                    break;
                }
            }

            // When nothing matches, the default table receives the result, and its frequency is
            // replaced by result.ScanFrequency below.
            if (i == _configuration.CalibrationTableList.Count)
            {
                i = _configuration.DefaultFreqIndex;
            }

            CalibrationTableMax11925P11 calibrationTable = ((CalibrationTableMax11925P11)_configuration.CalibrationTableList[i]);

            if (calibrationTable != null)
            {
                calibrationTable.Frequency.DefaultScanDiv10 = result.ScanFrequency;
                // Runs over the table's own channel count, so result.ChannelOffsetList must hold
                // at least that many entries.
                for (int j = 0; j < calibrationTable.Channels.Count; j++)
                {
                    calibrationTable.Channels[j].Offset = result.ChannelOffsetList[j];
                }
                calibrationTable.DrivePhaseDelay0 = result.DrivePhaseDelay1;
                calibrationTable.DrivePhaseDelay1 = result.DrivePhaseDelay2;
                calibrationTable.DrivePhaseDelay2 = result.DrivePhaseDelay3;
                calibrationTable.DrivePhaseDelay3 = result.DrivePhaseDelay4;

                calibrationTable.CorPhaseDelay0 = result.CorrelatorDelay1;
                calibrationTable.CorPhaseDelay1 = result.CorrelatorDelay2;
                calibrationTable.CorPhaseDelay2 = result.CorrelatorDelay3;
                calibrationTable.CorPhaseDelay3 = result.CorrelatorDelay4;

                calibrationTable.OffsetPhaseDelay0 = result.OffsetPhaseDelay1;
                calibrationTable.OffsetPhaseDelay1 = result.OffsetPhaseDelay2;

                // Keeps the touch config's scan frequency equal to the default table's.
                // WriteCalibrationTable and WriteCalibrationTableList keep the same rule.
                if (i == _configuration.DefaultFreqIndex)
                {
                    _configuration.TouchConfig.Frequency.DefaultScanDiv10 = calibrationTable.Frequency.DefaultScanDiv10;
                }

                // Passes true, so this path always writes the block and waits for the ready event.
                return SaveConfigurationAndWaitForReady(true);
            }
            return false;
        }

        /// <summary>
        /// Copies from the cache only, so the result is whatever was last parsed or staged, not a
        /// fresh device read. A null argument gives false. The Read methods below follow the same
        /// pattern, each calling UpdateButtonDecodeVariables after the copy.
        /// </summary>
        public override bool ReadTouchConfig(TouchConfigBase touchConfig = null)
        {
            bool b = false;
            if (touchConfig != null)
            {
                touchConfig.Clone(_configuration.TouchConfig);
                UpdateButtonDecodeVariables();
                b = true;
            }
            return b;
        }

        public override bool ReadPrivateConfig(PrivateConfigBase privateConfig = null)
        {
            bool b = false;
            if (privateConfig != null)
            {
                privateConfig.Clone(_configuration.PrivateConfig);
                UpdateButtonDecodeVariables();
                b = true;
            }
            return b;
        }

        public override bool ReadCalibrationTable(CalibrationTableBase calibrationTable = null)
        {
            bool b = false;
            if (calibrationTable != null)
            {
                // Uses the table at TouchDevice.SelectedFreqIndex, which must be below the cached
                // list's count.
                calibrationTable.Clone(_configuration.CalibrationTableList[TouchDevice.SelectedFreqIndex]);
                UpdateButtonDecodeVariables();
                b = true;
            }
            return b;
        }

        public override bool ReadLookupTableX(LinearizationLookUpTableBase lookupTableX = null )
        {
            bool b = false;
            if (lookupTableX != null)
            {
                lookupTableX.Clone(_configuration.LookupTableX);
                UpdateButtonDecodeVariables();
                b = true;
            }
            return b;
        }

        public override bool ReadLookupTableY(LinearizationLookUpTableBase lookupTableY = null)
        {
            bool b = false;
            if (lookupTableY != null)
            {
                lookupTableY.Clone(_configuration.LookupTableY);
                UpdateButtonDecodeVariables();
                b = true;
            }
            return b;
        }

        public override bool ReadStylusLookupTableX(LinearizationLookUpTableBase stylusLookupTableX = null)
        {
            bool b = false;
            if (stylusLookupTableX != null)
            {
                stylusLookupTableX.Clone(_configuration.StylusLookupTableX);
                UpdateButtonDecodeVariables();
                b = true;
            }
            return b;
        }

        public override bool ReadStylusLookupTableY(LinearizationLookUpTableBase stylusLookupTableY = null)
        {
            bool b = false;
            if (stylusLookupTableY != null)
            {
                stylusLookupTableY.Clone(_configuration.StylusLookupTableY);
                UpdateButtonDecodeVariables();
                b = true;
            }
            return b;
        }

        /// <summary>
        /// Copies every cached part into config, resizing config's calibration list when the counts
        /// differ. A null config gives false and nothing is copied.
        /// </summary>
        public override bool ReadConfigAll(IConfiguration config = null)
        {
            bool b = false;
            if (config != null)
            {
                // WriteConfigAll reads this value back before writing the tables, so a
                // read-then-write round trip keeps the same default index.
                config.DefaultFreqIndex = _configuration.DefaultFreqIndex;

                config.TouchConfig.Clone(_configuration.TouchConfig);
                config.PrivateConfig.Clone(_configuration.PrivateConfig);

                //check numOfConfig
                if (config.CalibrationTableList != null && _configuration.CalibrationTableList.Count != config.CalibrationTableList.Count)
                {
                    // Replaces the caller's list with NumOfConfig fresh tables, sized from
                    // _rxCount and _txCount before Init is called. A null list skips both this
                    // step and the copy below.
                    config.CalibrationTableList.Clear();
                    for (int i = 0; i < NumOfConfig; i++)
                    {
                        CalibrationTableMax11925P11 ct = new CalibrationTableMax11925P11();
                        ct.MaxChannelCount = _rxCount;
                        ct.SignalPeakTable.TableTxCount = _txCount;
                        ct.SignalPeakTable.TableRxCount = _rxCount;
                        ct.Init();
                        config.CalibrationTableList.Add(ct);
                    }
                }

                if (config.CalibrationTableList != null)
                {
                    // Clones by the caller's count, which after a resize equals NumOfConfig. The
                    // cached list must therefore be at least that long.
                    for (int i = 0; i < config.CalibrationTableList.Count; i++)
                    {
                        config.CalibrationTableList[i].Clone(_configuration.CalibrationTableList[i]);
                    }
                }

                // The single-table view mirrors the table at SelectedFreqIndex, not the default
                // table.
                config.CalibrationTable.Clone(_configuration.CalibrationTableList[TouchDevice.SelectedFreqIndex]);

                config.LookupTableX.Clone(_configuration.LookupTableX);
                config.LookupTableY.Clone(_configuration.LookupTableY);
                config.StylusLookupTableX.Clone(_configuration.StylusLookupTableX);
                config.StylusLookupTableY.Clone(_configuration.StylusLookupTableY);

                // Called once after all parts are copied, as the single-part Read methods do after
                // their copy.
                UpdateButtonDecodeVariables();

                b = true;
            }
            return b;
        }

        /// <summary>
        /// With bSave false nothing is sent and true is returned. This lets WriteConfigAll stage
        /// several parts in the cache before doing a single save.
        /// </summary>
        private bool SaveConfigurationAndWaitForReady(bool bSave)
        {
            if (!bSave)
            {
                return true;
            }

            bool b = false;
            // The event is cleared before sending so that an earlier ready signal cannot end the
            // wait and a quick one is not lost. If the device does not signal ready within
            // 10000 ms, the save reports false even though the block was sent.
            TouchDevice.SystemReadyEvent.Reset();
            if (SaveConfiguration())
            {
                b = TouchDevice.SystemReadyEvent.WaitOne(10000);
            }
            return b;
        }

        /// <summary>
        /// Overwrites the cached touch config even when bReset is false; in that case only the
        /// cache changes and true is returned. A null argument gives false and leaves the cache
        /// untouched.
        /// </summary>
        public override bool WriteTouchConfig(TouchConfigBase touchConfig, bool bReset = true)
        {
            bool b = false;
            if (touchConfig != null)
            {
                _configuration.TouchConfig.Clone(touchConfig);

                b = SaveConfigurationAndWaitForReady(bReset);
            }
            
            return b;
        }

        /// <summary>
        /// Same pattern as WriteTouchConfig, applied to the private config.
        /// </summary>
        public override bool WritePrivateConfig(PrivateConfigBase privateConfig,bool bReset = true)
        {
            bool b = false;
            if (privateConfig != null)
            {
                _configuration.PrivateConfig.Clone(privateConfig);

                b = SaveConfigurationAndWaitForReady(bReset);
            }
            return b;
        }

        /// <summary>
        /// Replaces the cached table at SelectedFreqIndex. When that index is the default one, the
        /// touch config's scan frequency is first copied from the incoming table so both hold the
        /// same value.
        /// </summary>
        public override bool WriteCalibrationTable(CalibrationTableBase calibrationTable, bool bReset = true)
        {
            bool b = false;
            if (calibrationTable != null)
            {
                if (TouchDevice.SelectedFreqIndex == _configuration.DefaultFreqIndex)
                {
                    // Both objects must be the Max11925P11 types here, because the as-casts give
                    // null for any other type.
                    CalibrationTableMax11925P11 ct = calibrationTable as CalibrationTableMax11925P11;
                    TouchConfigMax11925P11 tc = _configuration.TouchConfig as TouchConfigMax11925P11;
                    tc.Frequency.DefaultScanDiv10 = ct.Frequency.DefaultScanDiv10;
                }

                _configuration.CalibrationTableList[TouchDevice.SelectedFreqIndex].Clone(calibrationTable);

                b = SaveConfigurationAndWaitForReady(bReset);
            }
            return b;
        }

        /// <summary>
        /// Replaces all cached tables with the given list. A null or empty list gives false without
        /// touching the cache.
        /// </summary>
        private bool WriteCalibrationTableList(List<CalibrationTableBase> calibrationTableList, bool bReset = true)
        {
            bool b = false;
            if (calibrationTableList == null || calibrationTableList.Count == 0)
            {
                return b;
            }

            // On a size change, NumOfConfig takes the new count and the cache gets freshly sized
            // tables, so the next SaveConfiguration writes that many tables. With equal counts
            // NumOfConfig is left as it is and must already match the list.
            if (_configuration.CalibrationTableList.Count != calibrationTableList.Count)
            {
                NumOfConfig = calibrationTableList.Count;
                _configuration.CalibrationTableList.Clear();
                for (int i = 0; i < NumOfConfig; i++)
                {
                    CalibrationTableMax11925P11 ct = new CalibrationTableMax11925P11();
                    ct.MaxChannelCount = _rxCount;
                    ct.SignalPeakTable.TableTxCount = _txCount;
                    ct.SignalPeakTable.TableRxCount = _rxCount;
                    ct.Init();
                    _configuration.CalibrationTableList.Add(ct);
                }
            }

            // DefaultFreqIndex must be below the incoming count; WriteConfigAll sets it before
            // calling here. For example, with 3 tables and default 1, table 1's frequency is
            // copied into the touch config.
            CalibrationTableMax11925P11 table = ((CalibrationTableMax11925P11)calibrationTableList[_configuration.DefaultFreqIndex]);
            TouchConfigMax11925P11 tokenConfig = ((TouchConfigMax11925P11)_configuration.TouchConfig);
            tokenConfig.Frequency.DefaultScanDiv10 = table.Frequency.DefaultScanDiv10;

            // Copies by NumOfConfig, which equals the incoming count after a resize.
            for (int i = 0; i < NumOfConfig; i++)
            {
                _configuration.CalibrationTableList[i].Clone(calibrationTableList[i]);
            }

            // WriteConfigAll calls this with false, so there the list is only staged.
            b = SaveConfigurationAndWaitForReady(bReset);
            
            return b;
        }

        /// <summary>
        /// The X table is chosen when TableType equals the drive type. Every other value, including
        /// an unknown one, goes to Y. With bReset false only the cache changes.
        /// </summary>
        public override bool WriteLookupTable(LinearizationLookUpTableBase lookupTable, bool bReset = true)
        {
            bool b = false;
            if (lookupTable != null)
            {
                if (lookupTable.TableType == (int)TableType.DRIVE_LOOKUP_TABLE_TYPE)
                {
                    _configuration.LookupTableX.Clone(lookupTable);
                }
                else
                {
                    _configuration.LookupTableY.Clone(lookupTable);
                }

                b = SaveConfigurationAndWaitForReady(bReset);
            }
            return b;
        }

        /// <summary>
        /// Same routing rule as WriteLookupTable, applied to the stylus tables.
        /// </summary>
        public override bool WriteStylusLookupTable(LinearizationLookUpTableBase stylusLookupTable, bool bReset = true)
        {
            bool b = false;
            if (stylusLookupTable != null)
            {
                if (stylusLookupTable.TableType == (int)TableType.DRIVE_LOOKUP_TABLE_TYPE)
                {
                    _configuration.StylusLookupTableX.Clone(stylusLookupTable);
                }
                else
                {
                    _configuration.StylusLookupTableY.Clone(stylusLookupTable);
                }

                b = SaveConfigurationAndWaitForReady(bReset);
            }
            return b;
        }

        /// <summary>
        /// Stages every part in the cache with saving turned off, then sends one block only if all
        /// seven staging steps return true. Each step runs regardless of the others. If any part is
        /// null, that step returns false and nothing is sent, but the parts staged by the other
        /// steps stay changed in the cache.
        /// </summary>
        public override bool WriteConfigAll(IConfiguration config, bool bReset = true)
        {
            // Set before WriteCalibrationTableList, which reads DefaultFreqIndex to pick the table
            // whose frequency goes into the touch config.
            _configuration.DefaultFreqIndex = config.DefaultFreqIndex;

            bool b1 = WriteTouchConfig(config.TouchConfig,false);
            bool b2 = WritePrivateConfig(config.PrivateConfig,false);
            bool b3 = WriteCalibrationTableList(config.CalibrationTableList,false);
            // Both lookup tables go through WriteLookupTable, which routes by TableType, so
            // LookupTableX must carry the drive type to land in X.
            bool b4 = WriteLookupTable(config.LookupTableX,false);
            bool b5 = WriteLookupTable(config.LookupTableY,false);
            bool b6 = WriteStylusLookupTable(config.StylusLookupTableX,false);
            bool b7 = WriteStylusLookupTable(config.StylusLookupTableY,false);

            bool ret = false;

            if (b1 && b2 && b3 && b4 && b5 && b6  && b7)
            {
                ret = SaveConfigurationAndWaitForReady(bReset);
                if(!ret)
                {
                    // Called when the save fails or the ready wait times out; ret still reports
                    // false.
                    TouchDevice.ReloadDevice();
                }
            }
            return ret;
        }

        #region device control

        /// <summary>
        /// Fills the whole cache from the device's configuration block. Returns false only when no
        /// pointer comes back; otherwise it returns true once every field has been read.
        /// </summary>
        protected bool CreateConfiguration()
        {
            IntPtr ptr = IntPtr.Zero;
            int size = 0;
            // size counts 32-bit words, because the copy below takes size * 4 bytes; a size of 100
            // copies 400 bytes.
            TouchDevice.GetTFConfig(out ptr, ref size);
            if (ptr == IntPtr.Zero)
            {
                return false;
            }

            // The list is rebuilt from NumOfConfig before parsing, so InitSeq must set NumOfConfig
            // first. Each table is sized from _rxCount and _txCount before Init, and that sizing
            // decides how many words the per-table loops read.
            _configuration.CalibrationTableList.Clear();
            for (int i = 0; i < NumOfConfig; i++)
            {
                CalibrationTableMax11925P11 ct = new CalibrationTableMax11925P11();
                ct.MaxChannelCount = _rxCount;
                ct.SignalPeakTable.TableTxCount = _txCount;
                ct.SignalPeakTable.TableRxCount = _rxCount;
                ct.Init();
                _configuration.CalibrationTableList.Add(ct);
            }

            byte[] buffer = new byte[size * 4];
            System.Runtime.InteropServices.Marshal.Copy(ptr, buffer, 0, size * 4);

            List<byte> source = new List<byte>();
            source.AddRange(buffer);

            // From here on, every field is read as one 32-bit value and narrowed where the
            // property is smaller. The order must match SaveConfiguration field for field, except
            // that this block has no leading configuration count.
            ByteBufferReader bbReader = new ByteBufferReader(source);

            TouchConfigMax11925P11 touchConfig = ((TouchConfigMax11925P11)_configuration.TouchConfig);
            PrivateConfigMax11925P11 privateConfig = ((PrivateConfigMax11925P11)_configuration.PrivateConfig);

            LinearizationLookUpTableMax11925P11 lookupTableX = ((LinearizationLookUpTableMax11925P11)_configuration.LookupTableX);
            LinearizationLookUpTableMax11925P11 lookupTableY = ((LinearizationLookUpTableMax11925P11)_configuration.LookupTableY);
            LinearizationLookUpTableMax11925P11 stylusLookupTableX = ((LinearizationLookUpTableMax11925P11)_configuration.StylusLookupTableX);
            LinearizationLookUpTableMax11925P11 stylusLookupTableY = ((LinearizationLookUpTableMax11925P11)_configuration.StylusLookupTableY);

            // Batch flags are raised on all six objects before any field is set. They are lowered
            // only after every field has been read, and then UpdateText is called once per object.
            touchConfig.IsBatchUpdate = true;
            privateConfig.IsBatchUpdate = true;
            lookupTableX.IsBatchUpdate = true;
            lookupTableY.IsBatchUpdate = true;
            stylusLookupTableX.IsBatchUpdate = true;
            stylusLookupTableY.IsBatchUpdate = true;

            // The touch config takes 16 words plus MaxTxCount plus MaxRxCount; for example, 32 Tx
            // and 20 Rx entries give 68 words.
            touchConfig.TxCount = bbReader.ReadInt32ToByte();
            touchConfig.RxCount = bbReader.ReadInt32ToByte();

            touchConfig.FrameRateActive = bbReader.ReadInt32ToInt16();
            touchConfig.FrameRateIdle = bbReader.ReadInt32ToInt16();
            touchConfig.IdleOutS16 = bbReader.ReadInt32ToInt16();
            touchConfig.TouchRptMode = bbReader.ReadInt32ToByte();
            touchConfig.MaxFinger = bbReader.ReadInt32ToByte();

            // These loops run to the maximum counts, not to the TxCount and RxCount just read, so
            // the block carries every slot.
            for (int i = 0; i < touchConfig.MaxTxCount; i++)
            {
                touchConfig.TxArray[i].Number = bbReader.ReadInt32ToInt16();
            }

            for (int i = 0; i < touchConfig.MaxRxCount; i++)
            {
                touchConfig.RxArray[i].Number = bbReader.ReadInt32ToInt16();
            }

            touchConfig.Range.X = bbReader.ReadInt32ToInt16();
            touchConfig.Range.Y = bbReader.ReadInt32ToInt16();


            touchConfig.MtoFramesApplied = bbReader.ReadInt32();
            touchConfig.ThresholdMovement1 = bbReader.ReadInt32();
            touchConfig.ThresholdMovement0 = bbReader.ReadInt32();
            touchConfig.BaselineControl = bbReader.ReadInt32();

            touchConfig.Frequency.DefaultScan = bbReader.ReadInt32ToInt16();

            touchConfig.SensitivityThreshold.Normal = bbReader.ReadInt32ToInt16();
            touchConfig.SensitivityThreshold.High = bbReader.ReadInt32ToInt16();

            // The private config is a fixed 32 words: 4 thresholds, 10 hover peak values, 10 hover
            // lift values, 3 noise and maximum values, 3 debounce values and 2 offset and slope
            // values.
            privateConfig.TouchThresholdNegative = bbReader.ReadInt32();
            privateConfig.BaselineThresholdPositive = bbReader.ReadInt32();
            privateConfig.BaselineThresholdNegative = bbReader.ReadInt32();
            privateConfig.FingerEnergyMinimum = bbReader.ReadInt32ToInt16();

            privateConfig.HoverPeakThreshold0 = bbReader.ReadInt32();
            privateConfig.HoverPeakThreshold1 = bbReader.ReadInt32();
            privateConfig.HoverPeakThreshold2 = bbReader.ReadInt32();
            privateConfig.HoverPeakThreshold3 = bbReader.ReadInt32();
            privateConfig.HoverPeakThreshold4 = bbReader.ReadInt32();
            privateConfig.HoverPeakThreshold5 = bbReader.ReadInt32();
            privateConfig.HoverPeakThreshold6 = bbReader.ReadInt32();
            privateConfig.HoverPeakThreshold7 = bbReader.ReadInt32();
            privateConfig.HoverPeakThreshold8 = bbReader.ReadInt32();
            privateConfig.HoverPeakThreshold9 = bbReader.ReadInt32();

            privateConfig.HoverLiftPeakThreshold0 = bbReader.ReadInt32();
            privateConfig.HoverLiftPeakThreshold1 = bbReader.ReadInt32();
            privateConfig.HoverLiftPeakThreshold2 = bbReader.ReadInt32();
            privateConfig.HoverLiftPeakThreshold3 = bbReader.ReadInt32();
            privateConfig.HoverLiftPeakThreshold4 = bbReader.ReadInt32();
            privateConfig.HoverLiftPeakThreshold5 = bbReader.ReadInt32();
            privateConfig.HoverLiftPeakThreshold6 = bbReader.ReadInt32();
            privateConfig.HoverLiftPeakThreshold7 = bbReader.ReadInt32();
            privateConfig.HoverLiftPeakThreshold8 = bbReader.ReadInt32();
            privateConfig.HoverLiftPeakThreshold9 = bbReader.ReadInt32();

            privateConfig.NoiseThresholdMinimum = bbReader.ReadInt32ToInt16();
            privateConfig.NoiseThresholdMaximum = bbReader.ReadInt32ToInt16();
            privateConfig.ThresholdMaximum = bbReader.ReadInt32();

            privateConfig.DeBouncingThreshold = bbReader.ReadInt32ToInt16();
            privateConfig.DeBouncingFrames = bbReader.ReadInt32ToInt16();
            privateConfig.DebounceCleanIgnoreFrames = bbReader.ReadInt32();

            privateConfig.MaximumThresholdOffset = bbReader.ReadInt32();
            privateConfig.MaximumThresholdSlope = bbReader.ReadInt32();

            // Four lookup tables follow, in the order X, Y, stylus X, stylus Y. Each is a start
            // value plus 13 entries, so 14 words per table and 56 in all.
            lookupTableX.StartValue = bbReader.ReadInt32ToByte();
            for (int i = 0; i < 13; i++)
            {
                lookupTableX.Table[i].Number = bbReader.ReadInt32ToByte();
            }

            lookupTableY.StartValue = bbReader.ReadInt32ToByte();
            for (int i = 0; i < 13; i++)
            {
                lookupTableY.Table[i].Number = bbReader.ReadInt32ToByte();
            }

            stylusLookupTableX.StartValue = bbReader.ReadInt32ToByte();
            for (int i = 0; i < 13; i++)
            {
                stylusLookupTableX.Table[i].Number = bbReader.ReadInt32ToByte();
            }

            stylusLookupTableY.StartValue = bbReader.ReadInt32ToByte();
            for (int i = 0; i < 13; i++)
            {
                stylusLookupTableY.Table[i].Number = bbReader.ReadInt32ToByte();
            }

            // One block per table, read NumOfConfig times. With 20 channels each block is 80 words
            // plus the signal peak table size: 1 frequency, 20 gains, 20 offsets, 12 phase delays,
            // 20 self offsets, 6 control words and 1 filter shift.
            for (int i = 0; i < NumOfConfig; i++)
            {
                CalibrationTableMax11925P11 ct = ((CalibrationTableMax11925P11)_configuration.CalibrationTableList[i]);
                ct.IsBatchUpdate = true;
                ct.SignalPeakTable.IsBatchUpdate = true;

                ct.Frequency.DefaultScan = bbReader.ReadInt32ToInt16();

                // The channel loops use MaxChannelCount, which was set to _rxCount when the table
                // was built.
                for (int k = 0; k < ct.MaxChannelCount; k++)
                {
                    ct.Channels[k].Gain = bbReader.ReadInt32ToInt16();
                }

                for (int k = 0; k < ct.MaxChannelCount; k++)
                {
                    ct.Channels[k].Offset = bbReader.ReadInt32ToInt16();
                }

                ct.DrivePhaseDelay0 = bbReader.ReadInt32();
                ct.DrivePhaseDelay1 = bbReader.ReadInt32();
                ct.DrivePhaseDelay2 = bbReader.ReadInt32();
                ct.DrivePhaseDelay3 = bbReader.ReadInt32();
                
                ct.CorPhaseDelay0 = bbReader.ReadInt32();
                ct.CorPhaseDelay1 = bbReader.ReadInt32();
                ct.CorPhaseDelay2 = bbReader.ReadInt32();
                ct.CorPhaseDelay3 = bbReader.ReadInt32();

                ct.OffsetPhaseDelay0 = bbReader.ReadInt32();
                ct.OffsetPhaseDelay1 = bbReader.ReadInt32();

                ct.SelfCapOffsetPhaseDelay0 = bbReader.ReadInt32();
                ct.SelfCapOffsetPhaseDelay1 = bbReader.ReadInt32();

                for (int k = 0; k < ct.MaxChannelCount; k++)
                {
                    ct.SelfChannelOffset[k].Number = bbReader.ReadInt32ToInt16();
                }

                ct.MutualCapGSelect = bbReader.ReadInt32();
                ct.SelfCapGSelect = bbReader.ReadInt32();

                ct.MutualCapCycle = bbReader.ReadInt32();
                ct.SelfCapCycle = bbReader.ReadInt32();
                ct.SelfCapOffsetShift = bbReader.ReadInt32();
                ct.ActualPeak = bbReader.ReadInt32();

                // TableSzie is read from the signal peak table, which was given _txCount and
                // _rxCount before Init.
                for (int k = 0; k < ct.SignalPeakTable.TableSzie; k++)
                {
                    ct.SignalPeakTable.Table[k].Number = bbReader.ReadInt32ToInt16();
                }
                ct.SmoothFilterShift = bbReader.ReadInt32();

                // Each table leaves batch mode and refreshes its text as soon as its own fields
                // are read, before the next table is parsed.
                ct.IsBatchUpdate = false;
                ct.SignalPeakTable.IsBatchUpdate = false;
                ct.UpdateText();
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

            return true;
        }

        /// <summary>
        /// Serialises the whole cache into one block of 32-bit values, sends it, calls
        /// ConfigChangedHandler and returns true only for error code 0.
        /// </summary>
        protected bool SaveConfiguration()
        {
            ByteBufferWriter bbWriter = new ByteBufferWriter();

            TouchConfigMax11925P11 touchConfig = ((TouchConfigMax11925P11)_configuration.TouchConfig);
            PrivateConfigMax11925P11 privateConfig = ((PrivateConfigMax11925P11)_configuration.PrivateConfig);

            LinearizationLookUpTableMax11925P11 lookupTableX = ((LinearizationLookUpTableMax11925P11)_configuration.LookupTableX);
            LinearizationLookUpTableMax11925P11 lookupTableY = ((LinearizationLookUpTableMax11925P11)_configuration.LookupTableY);
            LinearizationLookUpTableMax11925P11 stylusLookupTableX = ((LinearizationLookUpTableMax11925P11)_configuration.StylusLookupTableX);
            LinearizationLookUpTableMax11925P11 stylusLookupTableY = ((LinearizationLookUpTableMax11925P11)_configuration.StylusLookupTableY);

            // The block starts with the table count, a word CreateConfiguration does not read
            // back. Everything after it follows the parse order there.
            bbWriter.WriteInt32(NumOfConfig);

            bbWriter.WriteInt32(touchConfig.TxCount);
            bbWriter.WriteInt32(touchConfig.RxCount);

            bbWriter.WriteInt32(touchConfig.FrameRateActive);
            bbWriter.WriteInt32(touchConfig.FrameRateIdle);
            bbWriter.WriteInt32(touchConfig.IdleOutS16);
            bbWriter.WriteInt32(touchConfig.TouchRptMode);
            bbWriter.WriteInt32(touchConfig.MaxFinger);

            // All MaxTxCount and MaxRxCount slots are written, whatever the active counts are, to
            // match the parse.
            for (int i = 0; i < touchConfig.MaxTxCount; i++)
            {
                bbWriter.WriteInt32(touchConfig.TxArray[i].Number);
            }

            for (int i = 0; i < touchConfig.MaxRxCount; i++)
            {
                bbWriter.WriteInt32(touchConfig.RxArray[i].Number);
            }

            bbWriter.WriteInt32(touchConfig.Range.X);
            bbWriter.WriteInt32(touchConfig.Range.Y);


            bbWriter.WriteInt32(touchConfig.MtoFramesApplied);
            bbWriter.WriteInt32(touchConfig.ThresholdMovement1);
            bbWriter.WriteInt32(touchConfig.ThresholdMovement0);
            bbWriter.WriteInt32(touchConfig.BaselineControl);
            bbWriter.WriteInt32(touchConfig.Frequency.DefaultScan);

            bbWriter.WriteInt32(touchConfig.SensitivityThreshold.Normal);
            bbWriter.WriteInt32(touchConfig.SensitivityThreshold.High);

            bbWriter.WriteInt32(privateConfig.TouchThresholdNegative);
            bbWriter.WriteInt32(privateConfig.BaselineThresholdPositive);
            bbWriter.WriteInt32(privateConfig.BaselineThresholdNegative);
            bbWriter.WriteInt32(privateConfig.FingerEnergyMinimum);

            bbWriter.WriteInt32(privateConfig.HoverPeakThreshold0);
            bbWriter.WriteInt32(privateConfig.HoverPeakThreshold1);
            bbWriter.WriteInt32(privateConfig.HoverPeakThreshold2);
            bbWriter.WriteInt32(privateConfig.HoverPeakThreshold3);
            bbWriter.WriteInt32(privateConfig.HoverPeakThreshold4);
            bbWriter.WriteInt32(privateConfig.HoverPeakThreshold5);
            bbWriter.WriteInt32(privateConfig.HoverPeakThreshold6);
            bbWriter.WriteInt32(privateConfig.HoverPeakThreshold7);
            bbWriter.WriteInt32(privateConfig.HoverPeakThreshold8);
            bbWriter.WriteInt32(privateConfig.HoverPeakThreshold9);

            bbWriter.WriteInt32(privateConfig.HoverLiftPeakThreshold0);
            bbWriter.WriteInt32(privateConfig.HoverLiftPeakThreshold1);
            bbWriter.WriteInt32(privateConfig.HoverLiftPeakThreshold2);
            bbWriter.WriteInt32(privateConfig.HoverLiftPeakThreshold3);
            bbWriter.WriteInt32(privateConfig.HoverLiftPeakThreshold4);
            bbWriter.WriteInt32(privateConfig.HoverLiftPeakThreshold5);
            bbWriter.WriteInt32(privateConfig.HoverLiftPeakThreshold6);
            bbWriter.WriteInt32(privateConfig.HoverLiftPeakThreshold7);
            bbWriter.WriteInt32(privateConfig.HoverLiftPeakThreshold8);
            bbWriter.WriteInt32(privateConfig.HoverLiftPeakThreshold9);

            bbWriter.WriteInt32(privateConfig.NoiseThresholdMinimum);
            bbWriter.WriteInt32(privateConfig.NoiseThresholdMaximum);
            bbWriter.WriteInt32(privateConfig.ThresholdMaximum);

            bbWriter.WriteInt32(privateConfig.DeBouncingThreshold);
            bbWriter.WriteInt32(privateConfig.DeBouncingFrames);
            bbWriter.WriteInt32(privateConfig.DebounceCleanIgnoreFrames);

            bbWriter.WriteInt32(privateConfig.MaximumThresholdOffset);
            bbWriter.WriteInt32(privateConfig.MaximumThresholdSlope);

            bbWriter.WriteInt32(lookupTableX.StartValue);
            for (int i = 0; i < 13; i++)
            {
                bbWriter.WriteInt32(lookupTableX.Table[i].Number);
            }

            bbWriter.WriteInt32(lookupTableY.StartValue);
            for (int i = 0; i < 13; i++)
            {
                bbWriter.WriteInt32(lookupTableY.Table[i].Number);
            }

            bbWriter.WriteInt32(stylusLookupTableX.StartValue);
            for (int i = 0; i < 13; i++)
            {
                bbWriter.WriteInt32(stylusLookupTableX.Table[i].Number);
            }

            bbWriter.WriteInt32(stylusLookupTableY.StartValue);
            for (int i = 0; i < 13; i++)
            {
                bbWriter.WriteInt32(stylusLookupTableY.Table[i].Number);
            }

            // Writes NumOfConfig tables, so the cached list must hold at least that many.
            for (int i = 0; i < NumOfConfig; i++)
            {
                CalibrationTableMax11925P11 ct = ((CalibrationTableMax11925P11)_configuration.CalibrationTableList[i]);

                bbWriter.WriteInt32(ct.Frequency.DefaultScan);

                for (int k = 0; k < ct.MaxChannelCount; k++)
                {
                    bbWriter.WriteInt32(ct.Channels[k].Gain);
                }

                for (int k = 0; k < ct.MaxChannelCount; k++)
                {
                    bbWriter.WriteInt32(ct.Channels[k].Offset);
                }

                bbWriter.WriteInt32(ct.DrivePhaseDelay0);
                bbWriter.WriteInt32(ct.DrivePhaseDelay1);
                bbWriter.WriteInt32(ct.DrivePhaseDelay2);
                bbWriter.WriteInt32(ct.DrivePhaseDelay3);

                bbWriter.WriteInt32(ct.CorPhaseDelay0);
                bbWriter.WriteInt32(ct.CorPhaseDelay1);
                bbWriter.WriteInt32(ct.CorPhaseDelay2);
                bbWriter.WriteInt32(ct.CorPhaseDelay3);

                bbWriter.WriteInt32(ct.OffsetPhaseDelay0);
                bbWriter.WriteInt32(ct.OffsetPhaseDelay1);

                bbWriter.WriteInt32(ct.SelfCapOffsetPhaseDelay0);
                bbWriter.WriteInt32(ct.SelfCapOffsetPhaseDelay1);

                for (int k = 0; k < ct.MaxChannelCount; k++)
                {
                    bbWriter.WriteInt32(ct.SelfChannelOffset[k].Number);
                }

                bbWriter.WriteInt32(ct.MutualCapGSelect);
                bbWriter.WriteInt32(ct.SelfCapGSelect);

                bbWriter.WriteInt32(ct.MutualCapCycle);
                bbWriter.WriteInt32(ct.SelfCapCycle);
                bbWriter.WriteInt32(ct.SelfCapOffsetShift);
                bbWriter.WriteInt32(ct.ActualPeak);

                for (int k = 0; k < ct.SignalPeakTable.TableSzie; k++)
                {
                    bbWriter.WriteInt32(ct.SignalPeakTable.Table[k].Number);
                }

                bbWriter.WriteInt32(ct.SmoothFilterShift);
            }

            // Sends the finished buffer together with its element count.
            int errorCode = TouchDevice.SetTFConfig(bbWriter.Buffer.ToArray(), bbWriter.Buffer.Count);

            // Called whether or not the device accepted the block.
            ConfigChangedHandler(this, null);

            // A non-zero code gives false. SaveConfigurationAndWaitForReady then skips its wait.
            return (errorCode == 0);
        }
        #endregion device control

        /// <summary>
        /// Returns false without sending anything, for any cmdID.
        /// </summary>
        public override bool SendDriverCmd(int cmdID)
        {
            return false;
        }
    }
}
