/*
 * Drives a QTC800T touch device over the P12 protocol: it registers the report and command
 * catalogue, loads the device's whole configuration as one flat buffer of 32-bit words, keeps it
 * in a Configuration object and writes it back in the same form. InitSeq must run first, because
 * it reads the table count and the default frequency index from the device. CreateConfiguration
 * then parses the buffer into touch, private, lookup and per-frequency calibration tables. The
 * Read methods copy from that in-memory image rather than querying the device. The Write methods
 * change the image and, unless told not to, push all of it through SaveConfiguration and wait for
 * the device to signal ready. CreateConfiguration and SaveConfiguration must walk the fields in
 * the same order, because the buffer carries no field names or lengths.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Shared;

namespace TouchController
{
    // Max
    public class ProtocolMax11945P12 : ProtocolBase
    {
        private Object _syncObject = new Object();
        /// <summary>
        /// Tx and Rx counts used to size every calibration table built in this class. The
        /// constructor replaces these initial values with the configuration's MaxTxCount and
        /// MaxRxCount before any table is created.
        /// </summary>
        private int _txCount = 52;
        private int _rxCount = 36;

        /// <summary>
        /// Only a QTC800T chip gets a configuration set. Any other chip id throws ArgumentException
        /// before any report or command is registered.
        /// </summary>
        public ProtocolMax11945P12(Device device)
            : base(device)
        {
            _version = ProtocolVersion.P12;
            // Infomation
            if (device.ChipID == ChipID.QTC800T)
            {
                _configuration = new ConfigSetMax11945P12();
            }
            else
            {
                throw new System.ArgumentException();
            }
            
            // Taken from the configuration set, so the tables built later by CreateConfiguration,
            // ReadConfigAll and WriteCalibrationTableList match the sizes that set declares.
            _txCount = _configuration.TouchConfig.MaxTxCount;
            _rxCount = _configuration.TouchConfig.MaxRxCount;

            // ConfigChangedHandler is also called directly after the configuration is loaded in
            // InitSeq and after every SaveConfiguration, not only when this event fires.
            _configuration.ConfigChanged += this.ConfigChangedHandler;
            // Report

            AddOrReplaceReport(new Report(MTPReportID.DrivePhaseDelay, 8, "Drive Phase Delay report"));

            AddOrReplaceCommand(new Command(MTPCommandID.TouchImagerInit, "Init Touch Imager"));
            AddOrReplaceCommand(new Command(MTPCommandID.TouchImagerManualMode, "Touch Imager Manual Mode"));
            // Each Report pairs an id with a size in bytes and a display name. The set commands
            // further down read these sizes back through _reports, so a report must be registered
            // before any command that looks up its size.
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
            // Command

            AddOrReplaceCommand(new Command(MTPCommandID.SetTouchConfig, "Set Touch Configuration", _reports[MTPReportID.TouchConfig].SizeInBytes));
            // Each set command's payload size is copied from its matching report, so
            // SetPrivateConfig carries 68 bytes and SetCalibrationData carries 148. Changing a
            // report size above changes the command size with it.
            AddOrReplaceCommand(new Command(MTPCommandID.SetPrivateConfig, "Set Private Configuration", _reports[MTPReportID.PrivateConfig].SizeInBytes));
            AddOrReplaceCommand(new Command(MTPCommandID.SetCalibrationData, "Set Calibration Table", _reports[MTPReportID.CalibrationData].SizeInBytes));
            AddOrReplaceCommand(new Command(MTPCommandID.SetDrivePhaseDelay, "Set Drive Phase Delay", _reports[MTPReportID.DrivePhaseDelay].SizeInBytes));
            // Get commands send no payload (size 0) and name the report id expected in reply. For
            // example, GetDrivePhaseDelay is answered with the 8-byte DrivePhaseDelay report.
            AddOrReplaceCommand(new Command(MTPCommandID.GetDrivePhaseDelay, "Get Drive Phase Delay", 0, MTPReportID.DrivePhaseDelay));
            AddOrReplaceCommand(new Command(MTPCommandID.SetCorrelatorDelay, "Set Correlator Select Delay", _reports[MTPReportID.CorrelatorSelectDelay].SizeInBytes));
            AddOrReplaceCommand(new Command(MTPCommandID.GetCorrelatorDelay, "Get Correlator Select Delay", 0, MTPReportID.CorrelatorSelectDelay));
            AddOrReplaceCommand(new Command(MTPCommandID.SetGSelect, "Set GSelect", _reports[MTPReportID.GSelect].SizeInBytes));
            AddOrReplaceCommand(new Command(MTPCommandID.GetGSelect, "Get GSelect", 0, MTPReportID.GSelect));
            AddOrReplaceCommand(new Command(MTPCommandID.SetOffsetPhaseDelay, "Set Offset Phase Delay", _reports[MTPReportID.OffsetPhaseDelay].SizeInBytes));
            AddOrReplaceCommand(new Command(MTPCommandID.GetOffsetPhaseDelay, "Get Offset Phase Delay", 0, MTPReportID.OffsetPhaseDelay));
            AddOrReplaceCommand(new Command(MTPCommandID.SetOffsetAmplitude, "Set Offset Amplitude", _reports[MTPReportID.OffsetAmplitude].SizeInBytes));
            AddOrReplaceCommand(new Command(MTPCommandID.GetOffsetAmplitude, "Get Offset Amplitude", 0, MTPReportID.OffsetAmplitude));
            // SetOffset and SetGain use a literal 72-byte payload rather than a size taken from a
            // registered report.
            AddOrReplaceCommand(new Command(MTPCommandID.SetOffset, "Set Offset", 72));
            AddOrReplaceCommand(new Command(MTPCommandID.SetGain, "Set Gain", 72));
            AddOrReplaceCommand(new Command(MTPCommandID.SetOffsetMode, "Set Offset Mode"));
            // Reset sends no payload and expects a SystemStatus report in reply.
            AddOrReplaceCommand(new Command(MTPCommandID.Reset, "Reset Device", 0, MTPReportID.SystemStatus));
            AddOrReplaceCommand(new Command(MTPCommandID.SetFreqIndex, "Set Scan Frequency Index", 2));
            AddOrReplaceCommand(new Command(MTPCommandID.GetActiveFreqIndex, "Get Default Scan Frequency Index", 0, MTPReportID.ActiveFreqIndex));
            AddOrReplaceCommand(new Command(MTPCommandID.StartScan, "Start Scan", 0));
            AddOrReplaceCommand(new Command(MTPCommandID.StopScan, "Stop Scan"));
            AddOrReplaceCommand(new Command(MTPCommandID.SetRawImageStage, "Set Raw Image Stage", 2));
            // Each of the six matrix tests sends a 2-byte parameter and is paired with its own
            // offset or test report.
            AddOrReplaceCommand(new Command(MTPCommandID.DriveOffsetTest, "Drive Offset Test", 2, MTPReportID.DriveOffsetReport));
            AddOrReplaceCommand(new Command(MTPCommandID.DriveTest, "Drive Test", 2, MTPReportID.DriveTestReport));
            AddOrReplaceCommand(new Command(MTPCommandID.SenseOffsetTest, "Sense Offset Test", 2, MTPReportID.SenseOffsetReport));
            AddOrReplaceCommand(new Command(MTPCommandID.SenseTest, "Sense Test", 2, MTPReportID.SenseTestReport));
            AddOrReplaceCommand(new Command(MTPCommandID.PixelOffsetTest, "Pixel Offset Test", 2, MTPReportID.PixelOffsetReport));
            AddOrReplaceCommand(new Command(MTPCommandID.PixelTest, "Pixel Test", 2, MTPReportID.PixelTestReport));
            // ImagerDriveMode and ImagerSenseMode both name PixelTestReport as their reply. Sense
            // mode carries 8 bytes and drive mode carries none.
            AddOrReplaceCommand(new Command(MTPCommandID.ImagerDriveMode, "Drive Mode", 0, MTPReportID.PixelTestReport));
            AddOrReplaceCommand(new Command(MTPCommandID.ImagerSenseMode, "Sense Mode", 8, MTPReportID.PixelTestReport));
            AddOrReplaceCommand(new Command(MTPCommandID.TuneCmd, "Tuning command", -1));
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
            // SetupGainScan sends 2 bytes and expects a ScanFrequency report in reply.
            AddOrReplaceCommand(new Command(MTPCommandID.SetupGainScan, "Setup Gain Scan", 2, MTPReportID.ScanFrequency));

        }

        /// <summary>
        /// Runs the base init, then asks the device for its active frequency index. The reply
        /// supplies both the number of stored configurations and the default index, and
        /// CreateConfiguration needs both before it can size the calibration table list.
        /// </summary>
        public override bool InitSeq()
        {
            try
            {
                bool result = base.InitSeq();
                if (result)
                {
                    List<byte> data = new List<byte>();
                    // The command sends no payload and waits up to 2000 ms. The reply bytes are
                    // appended to data.
                    if (TouchDevice.SendCmd((int)MTPCommandID.GetActiveFreqIndex, (List<short>)null, data, 2000))
                    {  
                        // Byte 7 is the table count and byte 6 is the default index. For example,
                        // data[6] = 2 with data[7] = 4 passes the check below, while data[6] = 4
                        // with data[7] = 4 fails, since valid indices run from 0 to 3.
                        NumOfConfig = data[7];  // the number of pre-generated configurations
                        Configuration.DefaultFreqIndex = data[6];
                        if (Configuration.DefaultFreqIndex >= NumOfConfig)
                        {
                            // A bad index only marks the result false; the configuration is still
                            // parsed below.
                            Logger.AddError("Init Protocol-12 failed: unable to read default configuration index");
                            result = false;
                        }

                        // Get Configuration from device
                        if (!CreateConfiguration())
                        {
                            // Reached when GetTFConfig hands back a null pointer. On success the
                            // else branch calls ConfigChangedHandler directly, because
                            // CreateConfiguration fills the tables with notifications blocked.
                            Logger.AddError("Init Protocol-12 failed: unable to read configuration");
                            result = false;
                        }
                        else
                        {
                            // Update status of configuration setting
                            ConfigChangedHandler(this, null);
                        }
                    }
                    else
                    {
                        Logger.AddError("Init Protocol-12 failed: unable to read configuration");
                        result = false;
                    }
                }
                // Firmware version and raw image stage are applied whether or not the steps above
                // succeeded, as long as nothing threw.
                TouchDevice.ReadFirmwareVersion();
                TouchDevice.SetRawImageStage(TouchDevice.RawStage);
                return result;
            }
            catch (Exception e)
            {
                // Any exception, such as a reply shorter than eight bytes making data[7] throw,
                // ends init with false instead of propagating.
                Logger.AddError("Init Protocol-12 failed: {0}",e.Message);
                return false;
            }
        }

        // Tune Sensor Params
        // Get
        public override void GetSensorTuningParams(SensorTuningParams stParams)
        {
            // Looks for the calibration table whose DefaultScanDiv10 equals the requested
            // ScanFrequency. When none matches, the loop leaves i equal to Count and the default
            // table is used. Example: tables at 120, 150 and 180 with DefaultFreqIndex 1 and a
            // request for 160 give i = 3, then i = 1, and ScanFrequency is rewritten to 150.
            int i = 0;
            for (i = 0; i < Configuration.CalibrationTableList.Count; i++)
            {
                CalibrationTableMax11945P12 calTbl = Configuration.CalibrationTableList[i] as CalibrationTableMax11945P12;
                if(stParams.ScanFrequency == calTbl.Frequency.DefaultScanDiv10)
                    break;
                    
            }
            if(i == Configuration.CalibrationTableList.Count)
                i = Configuration.DefaultFreqIndex;
            CalibrationTableMax11945P12 calibrationTable = Configuration.CalibrationTableList[i] as CalibrationTableMax11945P12;
            if (calibrationTable != null)
            {
                stParams.ScanFrequency = (Int16)calibrationTable.Frequency.DefaultScanDiv10;
                // GSelect, ScanCycle and ChannelOffsetValue are fixed values here, not read from
                // the table.
                stParams.GSelect = 1;
                stParams.ScanCycle = 8;
                stParams.ChannelOffsetValue = 0;
                stParams.ChannelOffsetList.Clear();
                // Copies the offsets of channels 0 to 35 only. The count is fixed in this loop
                // rather than taken from Channels.Count.
                for (int j = 0; j < 36; j++)
                {
                    stParams.ChannelOffsetList.Add(calibrationTable.Channels[j].Offset);
                }
                // Table fields numbered from 0 map to tuning fields numbered from 1, so
                // DrivePhaseDelay0 becomes DrivePhaseDelay1. WriteSensorTuningResult2Device
                // applies the same mapping in reverse.
                stParams.DrivePhaseDelay1 = (Int16)calibrationTable.DrivePhaseDelay0;
                stParams.DrivePhaseDelay2 = (Int16)calibrationTable.DrivePhaseDelay1;
                stParams.DrivePhaseDelay3 = (Int16)calibrationTable.DrivePhaseDelay2;
                stParams.DrivePhaseDelay4 = (Int16)calibrationTable.DrivePhaseDelay3;
                stParams.CorrelatorDelay1 = (Int16)calibrationTable.CorPhaseDelay0;
                stParams.CorrelatorDelay2 = (Int16)calibrationTable.CorPhaseDelay1;
                stParams.CorrelatorDelay3 = (Int16)calibrationTable.CorPhaseDelay2;
                stParams.CorrelatorDelay4 = (Int16)calibrationTable.CorPhaseDelay3;
                stParams.CorrelatorDelayB1 = (Int16)calibrationTable.CorPhaseDelayB0;
                stParams.CorrelatorDelayB2 = (Int16)calibrationTable.CorPhaseDelayB1;
                stParams.CorrelatorDelayB3 = (Int16)calibrationTable.CorPhaseDelayB2;
                stParams.CorrelatorDelayB4 = (Int16)calibrationTable.CorPhaseDelayB3;
                stParams.OffsetPhaseDelay1 = (Int16)calibrationTable.OffsetPhaseDelay0;
                stParams.OffsetPhaseDelay2 = (Int16)calibrationTable.OffsetPhaseDelay1;
                stParams.MutualOffsetSplitPhaseDelay = (Int16)calibrationTable.MutualOffsetSplitPhaseDelay;
            }
        }
        // Set
        public override bool WriteSensorTuningResult2Device(SensorTuningParams result, bool production = false)
        {
            // Chooses the target table the same way as GetSensorTuningParams: an exact match on
            // DefaultScanDiv10, otherwise the default index.
            int i = 0;
            for (i = 0; i < Configuration.CalibrationTableList.Count; i++)
            {
                CalibrationTableMax11945P12 calTbl = Configuration.CalibrationTableList[i] as CalibrationTableMax11945P12;
                if(result.ScanFrequency == calTbl.Frequency.DefaultScanDiv10)
                    break;
                           
            }
            if(i == Configuration.CalibrationTableList.Count)
                i = Configuration.DefaultFreqIndex;
            CalibrationTableMax11945P12 calibrationTable = Configuration.CalibrationTableList[i] as CalibrationTableMax11945P12;
            if (calibrationTable != null)
            {
                calibrationTable.Frequency.DefaultScanDiv10 = result.ScanFrequency;
                // Walks every channel of the table, so result.ChannelOffsetList must hold at least
                // Channels.Count entries or the indexing throws.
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
                calibrationTable.CorPhaseDelayB0 = result.CorrelatorDelayB1;
                calibrationTable.CorPhaseDelayB1 = result.CorrelatorDelayB2;
                calibrationTable.CorPhaseDelayB2 = result.CorrelatorDelayB3;
                calibrationTable.CorPhaseDelayB3 = result.CorrelatorDelayB4;
                calibrationTable.OffsetPhaseDelay0 = result.OffsetPhaseDelay1;
                calibrationTable.OffsetPhaseDelay1 = result.OffsetPhaseDelay2;
                calibrationTable.MutualOffsetSplitPhaseDelay = result.MutualOffsetSplitPhaseDelay;
                // The touch config's default scan frequency mirrors the table at the default
                // index. WriteCalibrationTable and WriteCalibrationTableList keep the same
                // pairing.
                if (i == Configuration.DefaultFreqIndex)
                {
                    Configuration.TouchConfig.Frequency.DefaultScanDiv10 = calibrationTable.Frequency.DefaultScanDiv10;
                }
                // Always saves and waits for ready here, whatever production is set to. The result
                // is true only if the device confirms within the wait.
                return this.SaveConfigurationAndWaitForReady(true);                
            }
            // Reached when the chosen entry is not a CalibrationTableMax11945P12 instance, in
            // which case nothing is changed or saved.
            return false;
        }

        #region ReadTouchConfig
        /// <summary>
        /// Copies the cached touch config into the caller's object; nothing is read from the
        /// device. The values are those loaded by CreateConfiguration plus any later writes. A null
        /// argument returns false with no side effects.
        /// </summary>
        public override bool ReadTouchConfig(TouchConfigBase touchConfig = null)
        {
            bool result = false;
            if (touchConfig != null)
            {
                touchConfig.Clone(Configuration.TouchConfig);
                this.UpdateButtonDecodeVariables();
                result = true;
            }
            return result;
        }
        #endregion

        #region ReadPrivateConfig
        /// <summary>
        /// Same pattern as ReadTouchConfig for the private configuration: null gives false,
        /// otherwise the caller receives a copy of the cached object.
        /// </summary>
        public override bool ReadPrivateConfig(PrivateConfigBase privateConfig = null)
        {
            bool result = false;
            if (privateConfig != null)
            {
                privateConfig.Clone(Configuration.PrivateConfig);
                this.UpdateButtonDecodeVariables();
                result = true;
            }
            return result;
        }
        #endregion

        #region ReadCalibrationTable
        /// <summary>
        /// Copies the table at TouchDevice.SelectedFreqIndex, not the one at the default index, so
        /// the result tracks whichever frequency the device has selected.
        /// </summary>
        public override bool ReadCalibrationTable(CalibrationTableBase calibrationTable = null)
        {
            bool result = false;
            if (calibrationTable != null)
            {
                calibrationTable.Clone(Configuration.CalibrationTableList[TouchDevice.SelectedFreqIndex]);
                this.UpdateButtonDecodeVariables();
                result = true;
            }
            return result;
        }
        #endregion

        #region ReadLookupTableX
        /// <summary>
        /// Copies the cached X linearization table; a null argument yields false.
        /// </summary>
        public override bool ReadLookupTableX(LinearizationLookUpTableBase lookupTableX = null)
        {
            bool result = false;
            if (lookupTableX != null)
            {
                lookupTableX.Clone(Configuration.LookupTableX);
                this.UpdateButtonDecodeVariables();
                result = true;
            }
            return result;
        }
        #endregion

        #region ReadLookupTableY
        /// <summary>
        /// Copies the cached Y linearization table; a null argument yields false.
        /// </summary>
        public override bool ReadLookupTableY(LinearizationLookUpTableBase lookupTableY = null)
        {
            bool result = false;
            if (lookupTableY != null)
            {
                lookupTableY.Clone(Configuration.LookupTableY);
                this.UpdateButtonDecodeVariables();
                result = true;
            }
            return result;
        }
        #endregion

        #region ReadStylusLookupTableX
        /// <summary>
        /// Copies the cached stylus X table; a null argument yields false.
        /// </summary>
        public override bool ReadStylusLookupTableX(LinearizationLookUpTableBase stylusLookupTableX = null)
        {
            bool result = false;
            if (stylusLookupTableX != null)
            {
                stylusLookupTableX.Clone(Configuration.StylusLookupTableX);
                this.UpdateButtonDecodeVariables();
                result = true;
            }
            return result;
        }
        #endregion

        #region ReadStylusLookupTableY
        /// <summary>
        /// Copies the cached stylus Y table; a null argument yields false.
        /// </summary>
        public override bool ReadStylusLookupTableY(LinearizationLookUpTableBase stylusLookupTableY = null)
        {
            bool result = false;
            if (stylusLookupTableY != null)
            {
                stylusLookupTableY.Clone(Configuration.StylusLookupTableY);
                this.UpdateButtonDecodeVariables();
                result = true;
            }
            return result;
        }
        #endregion

        #region ReadConfigAll
        /// <summary>
        /// Fills a caller-supplied configuration from the cache. The caller's calibration list is
        /// rebuilt only when its length differs from the cached list. New tables are sized from
        /// _rxCount and _txCount, and Init runs before Clone overwrites them.
        /// </summary>
        public override bool ReadConfigAll(IConfiguration config = null)
        {
            bool result = false;
            if (config != null)
            {
                config.DefaultFreqIndex = this.Configuration.DefaultFreqIndex;
                config.TouchConfig.Clone(Configuration.TouchConfig);
                config.PrivateConfig.Clone(Configuration.PrivateConfig);
                if (config.CalibrationTableList != null)
                {
                    if (Configuration.CalibrationTableList.Count != config.CalibrationTableList.Count)
                    {
                        config.CalibrationTableList.Clear();
                        // The rebuilt length comes from NumOfConfig. The clone loop below then
                        // indexes the cached list by the caller's count, so that count must not
                        // exceed the cached list's length.
                        for (int i = 0; i < NumOfConfig; i++)
                        {
                            CalibrationTableMax11945P12 table = new CalibrationTableMax11945P12();
                            table.MaxChannelCount = this._rxCount;
                            table.SignalPeakTable.TableTxCount = this._txCount;
                            table.SignalPeakTable.TableRxCount = this._rxCount;
                            table.Init();
                            config.CalibrationTableList.Add(table);
                        }
                    }
                }
                if (config.CalibrationTableList != null)
                {
                    for (int i = 0; i < config.CalibrationTableList.Count; i++)
                    {
                        config.CalibrationTableList[i].Clone(this.Configuration.CalibrationTableList[i]);
                    }
                }
                // CalibrationTable on the target receives the table at SelectedFreqIndex,
                // separately from the full list copied above.
                config.CalibrationTable.Clone(Configuration.CalibrationTableList[TouchDevice.SelectedFreqIndex]);
                config.LookupTableX.Clone(Configuration.LookupTableX);
                config.LookupTableY.Clone(Configuration.LookupTableY);
                config.StylusLookupTableX.Clone(Configuration.StylusLookupTableX);
                config.StylusLookupTableY.Clone(Configuration.StylusLookupTableY);

                this.UpdateButtonDecodeVariables();
                result = true;
            }
            return result;
        }
        #endregion

        /// <summary>
        /// With bSave false it returns true and sends nothing, which lets WriteConfigAll stage
        /// several sections and save once. Otherwise the ready event is reset before the save, so a
        /// signal left over from earlier cannot satisfy the wait. The method returns true only if
        /// SaveConfiguration succeeds and the event is signalled within 10000 ms.
        /// </summary>
        private bool SaveConfigurationAndWaitForReady(bool bSave)
        {
            if (!bSave)
                return true;
            bool result = false;
            TouchDevice.SystemReadyEvent.Reset();
            if (this.SaveConfiguration())
                result = TouchDevice.SystemReadyEvent.WaitOne(10000);
            return result;
        }

        /// <summary>
        /// Replaces the cached touch config. With bReset false the change stays in memory and true
        /// is returned. With bReset true the whole configuration image is sent, not just the touch
        /// section.
        /// </summary>
        public override bool WriteTouchConfig(TouchConfigBase touchConfig, bool bReset = true)
        {
            bool result = false;
            if (touchConfig != null)
            {
                Configuration.TouchConfig.Clone(touchConfig);
                result = this.SaveConfigurationAndWaitForReady(bReset);
            }

            return result;
        }

        /// <summary>
        /// Same flow as WriteTouchConfig for the private configuration; any save it triggers sends
        /// every section.
        /// </summary>
        public override bool WritePrivateConfig(PrivateConfigBase privateConfig, bool bReset = true)
        {
            bool result = false;
            if (privateConfig != null)
            {
                Configuration.PrivateConfig.Clone(privateConfig);
                result = this.SaveConfigurationAndWaitForReady(bReset);
            }
            return result;
        }

        /// <summary>
        /// Writes into the slot at SelectedFreqIndex. When that slot is the default one, its
        /// DefaultScanDiv10 is first copied into the touch config so the two stay in step.
        /// </summary>
        public override bool WriteCalibrationTable(CalibrationTableBase calibrationTable, bool bReset = true)
        {
            bool result = false;
            if (calibrationTable != null)
            {
                if (TouchDevice.SelectedFreqIndex == Configuration.DefaultFreqIndex)
                {
                    CalibrationTableMax11945P12 myCalTbl = (calibrationTable as CalibrationTableMax11945P12);
                    TouchConfigMax11945P12 touchConfigMax11945P12 = Configuration.TouchConfig as TouchConfigMax11945P12;                    
                    touchConfigMax11945P12.Frequency.DefaultScanDiv10 = myCalTbl.Frequency.DefaultScanDiv10;
                }
                Configuration.CalibrationTableList[TouchDevice.SelectedFreqIndex].Clone(calibrationTable);
                result = this.SaveConfigurationAndWaitForReady(bReset);
            }
            return result;
        }

        /// <summary>
        /// Returns false for a null or empty list without touching the cache. A list of a different
        /// length resizes both the cache and NumOfConfig to match, so the table count sent on the
        /// next save follows the caller's list.
        /// </summary>
        private bool WriteCalibrationTableList(List<CalibrationTableBase> calibrationTableList, bool bReset = true)
        {
            bool result = false;
            if ((calibrationTableList == null) || (calibrationTableList.Count == 0))
                return result;
            if (Configuration.CalibrationTableList.Count != calibrationTableList.Count)
            {
                NumOfConfig = calibrationTableList.Count;
                Configuration.CalibrationTableList.Clear();
                for (int i = 0; i < NumOfConfig; i++)
                {
                    CalibrationTableMax11945P12 table = new CalibrationTableMax11945P12();
                    table.MaxChannelCount = this._rxCount;
                    table.SignalPeakTable.TableTxCount = this._txCount;
                    table.SignalPeakTable.TableRxCount = this._rxCount;
                    table.Init();
                    Configuration.CalibrationTableList.Add(table);
                }
            }
            // Indexed by Configuration.DefaultFreqIndex, which WriteConfigAll sets before calling
            // here; an index at or past the caller's list length throws. Example: with three
            // tables and default index 1, table 1's frequency is copied into the touch config.
            CalibrationTableMax11945P12 calTbl = calibrationTableList[Configuration.DefaultFreqIndex] as CalibrationTableMax11945P12;
            TouchConfigMax11945P12 touchConfigMax11945P12 = Configuration.TouchConfig as TouchConfigMax11945P12;            
            touchConfigMax11945P12.Frequency.DefaultScanDiv10 = calTbl.Frequency.DefaultScanDiv10;
            // Apply new values
            for (int i = 0; i < NumOfConfig; i++)
            {
                // Copies NumOfConfig entries. When the lengths already matched, NumOfConfig must
                // not exceed the caller's list length.
                Configuration.CalibrationTableList[i].Clone(calibrationTableList[i]);
            }
            result = this.SaveConfigurationAndWaitForReady(bReset);
            return result;
        }

        /// <summary>
        /// TableType picks the target: DRIVE_LOOKUP_TABLE_TYPE goes to the X table and any other
        /// value goes to Y, so WriteConfigAll can send both tables through this one method.
        /// </summary>
        public override bool WriteLookupTable(LinearizationLookUpTableBase lookupTable, bool bReset = true)
        {
            bool result = false;
            if (lookupTable != null)
            {
                if (lookupTable.TableType == (int)TableType.DRIVE_LOOKUP_TABLE_TYPE)
                    Configuration.LookupTableX.Clone(lookupTable);
                else
                    Configuration.LookupTableY.Clone(lookupTable);
                result = this.SaveConfigurationAndWaitForReady(bReset);
            }
            return result;
        }

        /// <summary>
        /// Same routing as WriteLookupTable, applied to the stylus X and Y tables.
        /// </summary>
        public override bool WriteStylusLookupTable(LinearizationLookUpTableBase stylusLookupTable, bool bReset = true)
        {
            bool result = false;
            if (stylusLookupTable != null)
            {
                if (stylusLookupTable.TableType == (int)TableType.DRIVE_LOOKUP_TABLE_TYPE)
                    Configuration.StylusLookupTableX.Clone(stylusLookupTable);
                else
                    Configuration.StylusLookupTableY.Clone(stylusLookupTable);
                result = this.SaveConfigurationAndWaitForReady(bReset);
            }
            return result;
        }

        /// <summary>
        /// Stages every section in the cache with saving turned off, then sends one combined save
        /// only if all seven stages succeeded. DefaultFreqIndex is set first because
        /// WriteCalibrationTableList reads it to choose which table's frequency goes into the touch
        /// config. Any null section makes its stage return false, and then nothing is saved.
        /// </summary>
        public override bool WriteConfigAll(IConfiguration config, bool bReset = true)
        {
            Configuration.DefaultFreqIndex = config.DefaultFreqIndex;
            bool touchConfigResult = WriteTouchConfig(config.TouchConfig, false);
            bool privateConfigResult = WritePrivateConfig(config.PrivateConfig, false);
            bool caliTblResult = WriteCalibrationTableList(config.CalibrationTableList, false);
            bool xResult = WriteLookupTable(config.LookupTableX, false);
            bool yResult = WriteLookupTable(config.LookupTableY, false);

            bool stylusXResult = WriteStylusLookupTable(config.StylusLookupTableX, false);
            bool stylusYResult = WriteStylusLookupTable(config.StylusLookupTableY, false);
            bool result = false;

            if (touchConfigResult && privateConfigResult && caliTblResult && xResult && yResult
                && stylusXResult && stylusYResult)
            {
                result = this.SaveConfigurationAndWaitForReady(bReset);
                if (!result)
                {
                    // When the combined save fails or times out, the device is reloaded. A failed
                    // stage skips both the save and the reload, leaving the staged values in the
                    // cache.
                    TouchDevice.ReloadDevice();
                }
            }            
            return result;
        }
        /// <summary>
        /// Fetches the device's configuration image as a native pointer plus a count of 32-bit
        /// words, then parses it into the cached objects in a fixed order. Every field occupies one
        /// 32-bit word even when stored narrower; ReadInt32ToByte and ReadInt32ToInt16 narrow the
        /// value as it is read. The table list is rebuilt from NumOfConfig, which InitSeq must set
        /// before this runs.
        /// </summary>
        protected bool CreateConfiguration()
        {
            IntPtr deviceConfig;
            int count = 0;
            List<byte> buffer = null;
            TouchDevice.GetTFConfig(out deviceConfig, ref count);
            // A null pointer leaves the cached configuration untouched and reports failure.
            if (deviceConfig == IntPtr.Zero)
                return false;
            Configuration.CalibrationTableList.Clear();
            // Create calibration table
            for (int i = 0; i < NumOfConfig; i++)
            {
                CalibrationTableMax11945P12 table = new CalibrationTableMax11945P12();
                table.MaxChannelCount = this._rxCount;
                table.SignalPeakTable.TableTxCount = this._txCount;
                table.SignalPeakTable.TableRxCount = this._rxCount;
                table.Init();
                Configuration.CalibrationTableList.Add(table);
            }
            // count is in 32-bit words, so the byte copy is four times larger; for example, a
            // count of 500 copies 2000 bytes.
            byte[] content = new byte[count * 4];
            System.Runtime.InteropServices.Marshal.Copy(deviceConfig, content, 0, count * 4);
            buffer = new List<byte>();
            buffer.AddRange(content);
            ByteBufferReader bufferReader = new ByteBufferReader(buffer);
            TouchConfigMax11945P12 touchConfig = Configuration.TouchConfig as TouchConfigMax11945P12;
            PrivateConfigMax11945P12 privateConfig = Configuration.PrivateConfig as PrivateConfigMax11945P12;
            LinearizationLookUpTableMax11945P12 lookup_x = Configuration.LookupTableX as LinearizationLookUpTableMax11945P12;
            LinearizationLookUpTableMax11945P12 lookup_y = Configuration.LookupTableY as LinearizationLookUpTableMax11945P12;
            LinearizationLookUpTableMax11945P12 stylusLook_x = Configuration.StylusLookupTableX as LinearizationLookUpTableMax11945P12;
            LinearizationLookUpTableMax11945P12 stylusLook_y = Configuration.StylusLookupTableY as LinearizationLookUpTableMax11945P12;

            // Block notifications during batch update TouchController tables and members
            touchConfig.IsBatchUpdate = true; // Block notifications during batch update
            privateConfig.IsBatchUpdate = true;
            lookup_x.IsBatchUpdate = true;
            lookup_y.IsBatchUpdate = true;
            stylusLook_x.IsBatchUpdate = true;
            stylusLook_y.IsBatchUpdate = true;
            // Parsing starts with TxCount. No leading table count is read from this image; the
            // number of calibration blocks parsed below comes from NumOfConfig.
            touchConfig.TxCount = bufferReader.ReadInt32ToByte();
            touchConfig.RxCount = bufferReader.ReadInt32ToByte();
            touchConfig.FrameRateActive = bufferReader.ReadInt32ToInt16();
            touchConfig.FrameRateIdle = bufferReader.ReadInt32ToInt16();
            touchConfig.IdleOutS16 = bufferReader.ReadInt32ToInt16();
            touchConfig.TouchRptMode = bufferReader.ReadInt32ToByte();
            touchConfig.MaxFinger = bufferReader.ReadInt32ToByte();
            // The Tx and Rx arrays take MaxTxCount and MaxRxCount words, not the TxCount and
            // RxCount just read. The touch section is 24 fixed words plus those two counts, so
            // with 52 and 36 it is 112 words.
            for (int i = 0; i < touchConfig.MaxTxCount; i++)
            {
                touchConfig.TxArray[i].Number = bufferReader.ReadInt32ToInt16();
            }
            for (int i = 0; i < touchConfig.MaxRxCount; i++)
            {
                touchConfig.RxArray[i].Number = bufferReader.ReadInt32ToInt16();
            }
            for (int i = 0; i < 4; i++)
            {
                touchConfig.DiscreteButtons[i].Number = bufferReader.ReadInt32ToInt16();
            }
            touchConfig.Range.X = bufferReader.ReadInt32ToInt16();
            touchConfig.Range.Y = bufferReader.ReadInt32ToInt16();
            touchConfig.MtoFramesApplied = bufferReader.ReadInt32();
            touchConfig.ThresholdMovement1 = bufferReader.ReadInt32();
            touchConfig.ThresholdMovement0 = bufferReader.ReadInt32();

            touchConfig.BaselineControl = bufferReader.ReadInt32();
            // The frequency is read into DefaultScan, while the tuning and calibration writers in
            // this class compare and copy DefaultScanDiv10.
            touchConfig.Frequency.DefaultScan = bufferReader.ReadInt32ToInt16();      
            touchConfig.SensitivityThreshold.Normal = bufferReader.ReadInt32ToInt16();
            touchConfig.SensitivityThreshold.High = bufferReader.ReadInt32ToInt16();
            touchConfig.SplitCount = bufferReader.ReadInt32();
            touchConfig.SplitRoute = bufferReader.ReadInt32();
            // Stored in tenths: a word of 123 becomes 12.3, and SaveConfiguration multiplies by 10
            // and rounds back to 123.
            touchConfig.ManTestFrequency = (double)bufferReader.ReadInt32() / 10.0;
            touchConfig.EsdPixelThreshold = bufferReader.ReadInt32();


            //1st part of private configuration
            privateConfig.TouchThresholdNegative = bufferReader.ReadInt32();
            // The private section is 32 words: four leading values, ten hover peak thresholds, ten
            // hover lift thresholds and eight closing values.
            privateConfig.BaselineThresholdPositive = bufferReader.ReadInt32();
            privateConfig.BaselineThresholdNegative = bufferReader.ReadInt32();
            privateConfig.FingerEnergyMinimum = bufferReader.ReadInt32ToInt16();
            privateConfig.HoverPeakThreshold0 = bufferReader.ReadInt32();
            privateConfig.HoverPeakThreshold1 = bufferReader.ReadInt32();
            privateConfig.HoverPeakThreshold2 = bufferReader.ReadInt32();
            privateConfig.HoverPeakThreshold3 = bufferReader.ReadInt32();
            privateConfig.HoverPeakThreshold4 = bufferReader.ReadInt32();
            privateConfig.HoverPeakThreshold5 = bufferReader.ReadInt32();
            privateConfig.HoverPeakThreshold6 = bufferReader.ReadInt32();
            privateConfig.HoverPeakThreshold7 = bufferReader.ReadInt32();
            privateConfig.HoverPeakThreshold8 = bufferReader.ReadInt32();
            privateConfig.HoverPeakThreshold9 = bufferReader.ReadInt32();
            privateConfig.HoverLiftPeakThreshold0 = bufferReader.ReadInt32();
            privateConfig.HoverLiftPeakThreshold1 = bufferReader.ReadInt32();
            privateConfig.HoverLiftPeakThreshold2 = bufferReader.ReadInt32();
            privateConfig.HoverLiftPeakThreshold3 = bufferReader.ReadInt32();
            privateConfig.HoverLiftPeakThreshold4 = bufferReader.ReadInt32();
            privateConfig.HoverLiftPeakThreshold5 = bufferReader.ReadInt32();
            privateConfig.HoverLiftPeakThreshold6 = bufferReader.ReadInt32();
            privateConfig.HoverLiftPeakThreshold7 = bufferReader.ReadInt32();
            privateConfig.HoverLiftPeakThreshold8 = bufferReader.ReadInt32();
            privateConfig.HoverLiftPeakThreshold9 = bufferReader.ReadInt32();
            privateConfig.NoiseThresholdMinimum = bufferReader.ReadInt32ToInt16();
            privateConfig.NoiseThresholdMaximum = bufferReader.ReadInt32ToInt16();
            privateConfig.ThresholdMaximum = bufferReader.ReadInt32();
            privateConfig.DeBouncingThreshold = bufferReader.ReadInt32ToInt16();
            privateConfig.DeBouncingFrames = bufferReader.ReadInt32ToInt16();
            privateConfig.DebounceCleanIgnoreFrames = bufferReader.ReadInt32();
            privateConfig.MaximumThresholdOffset = bufferReader.ReadInt32();
            privateConfig.MaximumThresholdSlope = bufferReader.ReadInt32();
            // Each lookup table is a start value plus 13 entries, 14 words per table and 56 for
            // all four. They are read in the order X, Y, stylus X, stylus Y.
            lookup_x.StartValue = bufferReader.ReadInt32ToByte();
            for (int i = 0; i < 13; i++)
            {
                lookup_x.Table[i].Number = bufferReader.ReadInt32ToByte();
            }
            lookup_y.StartValue = bufferReader.ReadInt32ToByte();
            for (int i = 0; i < 13; i++)
            {
                lookup_y.Table[i].Number = bufferReader.ReadInt32ToByte();
            }
            stylusLook_x.StartValue = bufferReader.ReadInt32ToByte();
            for (int i = 0; i < 13; i++)
            {
                stylusLook_x.Table[i].Number = bufferReader.ReadInt32ToByte();
            }
            stylusLook_y.StartValue = bufferReader.ReadInt32ToByte();
            for (int i = 0; i < 13; i++)
            {
                stylusLook_y.Table[i].Number = bufferReader.ReadInt32ToByte();
            }
            // One block per calibration table, in list order: 25 fixed words plus three
            // per-channel arrays and the signal peak table. Example: with MaxChannelCount 36 and a
            // signal peak table of P entries, each block is 133 + P words.
            for (int i = 0; i < NumOfConfig; i++)
            {
                CalibrationTableMax11945P12 calibrationTable = Configuration.CalibrationTableList[i] as CalibrationTableMax11945P12;
                calibrationTable.IsBatchUpdate = true; // Block notifications during batch update
                calibrationTable.SignalPeakTable.IsBatchUpdate = true;
                calibrationTable.Frequency.DefaultScan = bufferReader.ReadInt32ToInt16();
                for (int j = 0; j < calibrationTable.MaxChannelCount; j++)
                {
                    calibrationTable.Channels[j].Gain = bufferReader.ReadInt32ToInt16();
                }
                for (int j = 0; j < calibrationTable.MaxChannelCount; j++)
                {
                    calibrationTable.Channels[j].Offset = bufferReader.ReadInt32ToInt16();
                }
                calibrationTable.DrivePhaseDelay0 = bufferReader.ReadInt32();
                calibrationTable.DrivePhaseDelay1 = bufferReader.ReadInt32();
                calibrationTable.DrivePhaseDelay2 = bufferReader.ReadInt32();
                calibrationTable.DrivePhaseDelay3 = bufferReader.ReadInt32();
                calibrationTable.CorPhaseDelay0 = bufferReader.ReadInt32();
                calibrationTable.CorPhaseDelay1 = bufferReader.ReadInt32();
                calibrationTable.CorPhaseDelay2 = bufferReader.ReadInt32();
                calibrationTable.CorPhaseDelay3 = bufferReader.ReadInt32();
                calibrationTable.CorPhaseDelayB0 = bufferReader.ReadInt32();
                calibrationTable.CorPhaseDelayB1 = bufferReader.ReadInt32();
                calibrationTable.CorPhaseDelayB2 = bufferReader.ReadInt32();
                calibrationTable.CorPhaseDelayB3 = bufferReader.ReadInt32();
                // MutualOffsetSplitPhaseDelay comes before OffsetPhaseDelay0 in the image, and
                // SaveConfiguration repeats that order.
                calibrationTable.MutualOffsetSplitPhaseDelay = bufferReader.ReadInt32();
                calibrationTable.OffsetPhaseDelay0 = bufferReader.ReadInt32();
                calibrationTable.OffsetPhaseDelay1 = bufferReader.ReadInt32();
                calibrationTable.SelfCapOffsetPhaseDelay0 = bufferReader.ReadInt32();
                calibrationTable.SelfCapOffsetPhaseDelay1 = bufferReader.ReadInt32();
                for (int j = 0; j < calibrationTable.MaxChannelCount; j++)
                {
                    calibrationTable.SelfChannelOffset[j].Number = bufferReader.ReadInt32ToInt16();
                }
                calibrationTable.MutualCapGSelect = bufferReader.ReadInt32();
                calibrationTable.SelfCapGSelect = bufferReader.ReadInt32();
                calibrationTable.MutualCapCycle = bufferReader.ReadInt32();
                calibrationTable.SelfCapCycle = bufferReader.ReadInt32();
                calibrationTable.SelfCapOffsetShift = bufferReader.ReadInt32();
                calibrationTable.ActualPeak = bufferReader.ReadInt32();
                for (int j = 0; j < calibrationTable.SignalPeakTable.TableSzie; j++)
                {
                    calibrationTable.SignalPeakTable.Table[j].Number = bufferReader.ReadInt32ToInt16();
                }
                calibrationTable.SmoothFilterShift = bufferReader.ReadInt32();
                // Notifications resume per table, and UpdateText runs once after the whole block
                // is loaded.
                calibrationTable.IsBatchUpdate = false; // can generate notifications
                calibrationTable.SignalPeakTable.IsBatchUpdate = false;
                calibrationTable.UpdateText();
            }

            // The shared sections resume notifications only after every calibration block is
            // parsed, then each refreshes its text once.
            touchConfig.IsBatchUpdate = false; // can generate notifications
            privateConfig.IsBatchUpdate = false;
            lookup_x.IsBatchUpdate = false;
            lookup_y.IsBatchUpdate = false;
            stylusLook_x.IsBatchUpdate = false;
            stylusLook_y.IsBatchUpdate = false;
            touchConfig.UpdateText();
            privateConfig.UpdateText();
            lookup_x.UpdateText();
            lookup_y.UpdateText();
            stylusLook_x.UpdateText();
            stylusLook_y.UpdateText();
            return true;
        }
        /// <summary>
        /// Serialises the cached configuration into 32-bit words in the layout CreateConfiguration
        /// reads, prefixed by NumOfConfig, and hands the buffer to SetTFConfig. Narrow fields such
        /// as bytes and shorts are widened to a full word each. A return code of 0 counts as
        /// success.
        /// </summary>
        protected bool SaveConfiguration()
        {
            // Create buffer
            ByteBufferWriter bufferWriter = new ByteBufferWriter();
            TouchConfigMax11945P12 touchConfig = Configuration.TouchConfig as TouchConfigMax11945P12;
            PrivateConfigMax11945P12 privateConfig = Configuration.PrivateConfig as PrivateConfigMax11945P12;
            LinearizationLookUpTableMax11945P12 lookup_x = Configuration.LookupTableX as LinearizationLookUpTableMax11945P12;
            LinearizationLookUpTableMax11945P12 lookup_y = Configuration.LookupTableY as LinearizationLookUpTableMax11945P12;
            LinearizationLookUpTableMax11945P12 stylusLook_x = Configuration.StylusLookupTableX as LinearizationLookUpTableMax11945P12;
            LinearizationLookUpTableMax11945P12 stylusLook_y = Configuration.StylusLookupTableY as LinearizationLookUpTableMax11945P12;
            // This leading word gives the number of calibration blocks that follow, so it must
            // equal the number of tables written by the loop at the end.
            bufferWriter.WriteInt32(NumOfConfig);
            bufferWriter.WriteInt32(touchConfig.TxCount);
            bufferWriter.WriteInt32(touchConfig.RxCount);
            bufferWriter.WriteInt32(touchConfig.FrameRateActive);
            bufferWriter.WriteInt32(touchConfig.FrameRateIdle);
            bufferWriter.WriteInt32(touchConfig.IdleOutS16);
            bufferWriter.WriteInt32(touchConfig.TouchRptMode);
            bufferWriter.WriteInt32(touchConfig.MaxFinger);
            // Array lengths use MaxTxCount and MaxRxCount to match the read side word for word.
            for (int i = 0; i < touchConfig.MaxTxCount; i++)
            {
                bufferWriter.WriteInt32(touchConfig.TxArray[i].Number);
            }
            for (int i = 0; i < touchConfig.MaxRxCount; i++)
            {
                bufferWriter.WriteInt32(touchConfig.RxArray[i].Number);
            }
            for (int i = 0; i < 4; i++)
            {
                bufferWriter.WriteInt32(touchConfig.DiscreteButtons[i].Number);
            }
            bufferWriter.WriteInt32(touchConfig.Range.X);
            bufferWriter.WriteInt32(touchConfig.Range.Y);
            bufferWriter.WriteInt32(touchConfig.MtoFramesApplied);
            bufferWriter.WriteInt32(touchConfig.ThresholdMovement1);
            bufferWriter.WriteInt32(touchConfig.ThresholdMovement0);
            bufferWriter.WriteInt32(touchConfig.BaselineControl);
            bufferWriter.WriteInt32(touchConfig.Frequency.DefaultScan);
            bufferWriter.WriteInt32(touchConfig.SensitivityThreshold.Normal);
            bufferWriter.WriteInt32(touchConfig.SensitivityThreshold.High);
            bufferWriter.WriteInt32(touchConfig.SplitCount);
            bufferWriter.WriteInt32(touchConfig.SplitRoute);
            // Math.Round uses banker's rounding by default, so a product exactly halfway is
            // rounded to the even integer; a ManTestFrequency of 12.25 gives 122.5 and is written
            // as 122.
            bufferWriter.WriteInt32((int)Math.Round(touchConfig.ManTestFrequency * 10.0));
            bufferWriter.WriteInt32(touchConfig.EsdPixelThreshold);
            // 1st part of private configuration
            bufferWriter.WriteInt32(privateConfig.TouchThresholdNegative);
            // The private section follows straight after the touch section, with no separator or
            // length word.
            bufferWriter.WriteInt32(privateConfig.BaselineThresholdPositive);
            bufferWriter.WriteInt32(privateConfig.BaselineThresholdNegative);
            bufferWriter.WriteInt32(privateConfig.FingerEnergyMinimum);
            bufferWriter.WriteInt32(privateConfig.HoverPeakThreshold0);
            bufferWriter.WriteInt32(privateConfig.HoverPeakThreshold1);
            bufferWriter.WriteInt32(privateConfig.HoverPeakThreshold2);
            bufferWriter.WriteInt32(privateConfig.HoverPeakThreshold3);
            bufferWriter.WriteInt32(privateConfig.HoverPeakThreshold4);
            bufferWriter.WriteInt32(privateConfig.HoverPeakThreshold5);
            bufferWriter.WriteInt32(privateConfig.HoverPeakThreshold6);
            bufferWriter.WriteInt32(privateConfig.HoverPeakThreshold7);
            bufferWriter.WriteInt32(privateConfig.HoverPeakThreshold8);
            bufferWriter.WriteInt32(privateConfig.HoverPeakThreshold9);
            bufferWriter.WriteInt32(privateConfig.HoverLiftPeakThreshold0);
            bufferWriter.WriteInt32(privateConfig.HoverLiftPeakThreshold1);
            bufferWriter.WriteInt32(privateConfig.HoverLiftPeakThreshold2);
            bufferWriter.WriteInt32(privateConfig.HoverLiftPeakThreshold3);
            bufferWriter.WriteInt32(privateConfig.HoverLiftPeakThreshold4);
            bufferWriter.WriteInt32(privateConfig.HoverLiftPeakThreshold5);
            bufferWriter.WriteInt32(privateConfig.HoverLiftPeakThreshold6);
            bufferWriter.WriteInt32(privateConfig.HoverLiftPeakThreshold7);
            bufferWriter.WriteInt32(privateConfig.HoverLiftPeakThreshold8);
            bufferWriter.WriteInt32(privateConfig.HoverLiftPeakThreshold9);
            bufferWriter.WriteInt32(privateConfig.NoiseThresholdMinimum);
            bufferWriter.WriteInt32(privateConfig.NoiseThresholdMaximum);
            bufferWriter.WriteInt32(privateConfig.ThresholdMaximum);
            bufferWriter.WriteInt32(privateConfig.DeBouncingThreshold);
            bufferWriter.WriteInt32(privateConfig.DeBouncingFrames);
            bufferWriter.WriteInt32(privateConfig.DebounceCleanIgnoreFrames);
            bufferWriter.WriteInt32(privateConfig.MaximumThresholdOffset);
            bufferWriter.WriteInt32(privateConfig.MaximumThresholdSlope);
            // Lookup tables go out in the same X, Y, stylus X, stylus Y order used when reading.
            bufferWriter.WriteInt32(lookup_x.StartValue);
            for (int i = 0; i < 13; i++)
                bufferWriter.WriteInt32(lookup_x.Table[i].Number);
            bufferWriter.WriteInt32(lookup_y.StartValue);
            for (int i = 0; i < 13; i++)
                bufferWriter.WriteInt32(lookup_y.Table[i].Number);
            bufferWriter.WriteInt32(stylusLook_x.StartValue);
            for (int i = 0; i < 13; i++) 
                bufferWriter.WriteInt32(stylusLook_x.Table[i].Number);
            bufferWriter.WriteInt32(stylusLook_y.StartValue);
            for (int i = 0; i < 13; i++)
                bufferWriter.WriteInt32(stylusLook_y.Table[i].Number);
            // Blocks are written for indices 0 to NumOfConfig - 1 of the cached list, so that list
            // must hold at least NumOfConfig tables.
            for (int i = 0; i < NumOfConfig; i++)
            {
                CalibrationTableMax11945P12 calibrationTable = Configuration.CalibrationTableList[i] as CalibrationTableMax11945P12;
                bufferWriter.WriteInt32(calibrationTable.Frequency.DefaultScan);
                for (int j = 0; j < calibrationTable.MaxChannelCount; j++)
                {
                    bufferWriter.WriteInt32(calibrationTable.Channels[j].Gain);
                }
                for (int j = 0; j < calibrationTable.MaxChannelCount; j++)
                {
                    bufferWriter.WriteInt32(calibrationTable.Channels[j].Offset);
                }
                bufferWriter.WriteInt32(calibrationTable.DrivePhaseDelay0);
                bufferWriter.WriteInt32(calibrationTable.DrivePhaseDelay1);
                bufferWriter.WriteInt32(calibrationTable.DrivePhaseDelay2);
                bufferWriter.WriteInt32(calibrationTable.DrivePhaseDelay3);
                bufferWriter.WriteInt32(calibrationTable.CorPhaseDelay0);
                bufferWriter.WriteInt32(calibrationTable.CorPhaseDelay1);
                bufferWriter.WriteInt32(calibrationTable.CorPhaseDelay2);
                bufferWriter.WriteInt32(calibrationTable.CorPhaseDelay3);
                bufferWriter.WriteInt32(calibrationTable.CorPhaseDelayB0);
                bufferWriter.WriteInt32(calibrationTable.CorPhaseDelayB1);
                bufferWriter.WriteInt32(calibrationTable.CorPhaseDelayB2);
                bufferWriter.WriteInt32(calibrationTable.CorPhaseDelayB3);
                bufferWriter.WriteInt32(calibrationTable.MutualOffsetSplitPhaseDelay);
                bufferWriter.WriteInt32(calibrationTable.OffsetPhaseDelay0);
                bufferWriter.WriteInt32(calibrationTable.OffsetPhaseDelay1);
                bufferWriter.WriteInt32(calibrationTable.SelfCapOffsetPhaseDelay0);
                bufferWriter.WriteInt32(calibrationTable.SelfCapOffsetPhaseDelay1);
                for (int j = 0; j < calibrationTable.MaxChannelCount; j++)
                {
                    bufferWriter.WriteInt32(calibrationTable.SelfChannelOffset[j].Number);
                }
                bufferWriter.WriteInt32(calibrationTable.MutualCapGSelect);
                bufferWriter.WriteInt32(calibrationTable.SelfCapGSelect);
                bufferWriter.WriteInt32(calibrationTable.MutualCapCycle);
                bufferWriter.WriteInt32(calibrationTable.SelfCapCycle);
                bufferWriter.WriteInt32(calibrationTable.SelfCapOffsetShift);
                bufferWriter.WriteInt32(calibrationTable.ActualPeak);
                for (int j = 0; j < calibrationTable.SignalPeakTable.TableSzie; j++)
                {
                    bufferWriter.WriteInt32(calibrationTable.SignalPeakTable.Table[j].Number);
                }
                bufferWriter.WriteInt32(calibrationTable.SmoothFilterShift);
            }

            // The device's return code is kept for the result. ConfigChangedHandler runs
            // afterwards whether or not the device accepted the buffer.
            int ret = TouchDevice.SetTFConfig(bufferWriter.Buffer.ToArray(), bufferWriter.Buffer.Count);
            
            // Updata status of configuration setting
            ConfigChangedHandler(this, null);

            return ret == 0;
        }

        /// <summary>
        /// Sends nothing and reports false for every cmdID.
        /// </summary>
        public override bool SendDriverCmd(int cmdID)
        {
            bool ret = false;

            return ret;
        }
    }
}
