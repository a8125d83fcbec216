/*
 * Loads, edits and saves the touch-controller configuration for NORVAVAN-family chips, and decodes
 * MTP data frames into DataFrame objects. ProtocolNORVAVAN holds the shared logic: it reads tuning
 * values and gain tables from the parsed configuration, writes tuning results back, tracks the
 * touch report mode, and decodes frames while keeping per-frame touch state in fields.
 * ProtocolSDTTP2 picks the configuration file by chip ID, loads and checks it in
 * CreateConfiguration, derives counts, resolution and firmware version from it, and writes it back
 * in SaveConfiguration. InitSeq and ReadConfigAll follow each load with SaveBridgeConfiguration,
 * which sends the bridge a reduced and cached copy of the configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

using Shared;

namespace TouchController
{
    /// <summary>
    /// Base for NORVAVAN protocols. Subclasses supply CreateConfiguration to fill
    /// Configuration.ConfigList and SaveConfiguration to persist it. The tuning and gain methods
    /// here edit that list in place and then call SaveConfiguration.
    /// </summary>
    public abstract class ProtocolNORVAVAN : ProtocolBase
    {
        /// <summary>
        /// Sensor resolutions filled by ConfigParser.ExtractResolution when the subclass loads its
        /// configuration. GetXResolution and GetYResolution hand them out swapped when SwapXY is
        /// set.
        /// </summary>
        protected int _txResolution;
        protected int _rxResolution;

        /// <summary>
        /// State of the last decoded frame, written through the ref parameters of DecodeMTPFrame.
        /// IsTouchReport and IsRawReport return it whatever bytes they are given, and _hasTouch
        /// also decides whether the next frame's count is zeroed.
        /// </summary>
        protected bool _hasTouch;
        protected bool _validFrame;
        protected ushort _frameCount;

        protected object _syncObject = new object();

        /// <summary>
        /// Grid size used to walk the gain table. These defaults stay in effect until
        /// UpdateTouchConfig reads the counts from the configuration, and they also stay if that
        /// read fails.
        /// </summary>
        protected int _txCount = 27;
        protected int _rxCount = 15;
        /// <summary>
        /// Mode last sent through BuildCmd with SetTouchReportMode. DecodeMTPFrame uses it to label
        /// each frame as a basic report or an extended touch frame.
        /// </summary>
        protected int _touchReportingMode = (int)TouchReportingMode.RPT_MODE_HYBRID;

        public ProtocolNORVAVAN(Device device)
            : base(device)
        { }

        /// <summary>
        /// calculate code from configuration table when it's changed
        /// </summary>
        protected override void ConfigChangedHandler(object sender, EventArgs e)
        {
            List<byte> temp = new List<byte>();
            byte[] encodedConfig;

            // Runs on every ConfigChanged event of the configuration set, so the published CRC
            // follows the in-memory list after each change.
            ConfigParser.EncodeConfig(out encodedConfig, Configuration.ConfigList, 0xA000);

            temp.AddRange(encodedConfig);

            ushort crc = _crc16.Calculate(temp);
            // The CRC16 of the encoded bytes is shown as four upper-case hex digits, so 0x1A2B
            // becomes "1A2B" and 0x00FF becomes "00FF".
            TouchDevice.ConfigCrcValue = string.Format("{0:X4}", crc);
        }

        #region ProtocolNORVAVAN Abstract
        protected abstract bool CreateConfiguration();

        public abstract bool SaveConfiguration();
        #endregion

        #region updates
        protected void UpdateTouchConfig()
        {
            try
            {
                // Refreshes Configuration.TouchConfig from the list and then copies the Tx/Rx
                // counts into the fields used by WriteDigitalGainTable2Config. Any exception is
                // only logged, which leaves the previous counts in place.
                ConfigParser.GetTouchConfig(Configuration);

                _txCount = Configuration.TouchConfig.TxCount;
                _rxCount = Configuration.TouchConfig.RxCount;
            }
            catch (Exception ex)
            {
                Logger.AddError("failed to update touch configuration: {0}", ex.Message);
            }
        }
        #endregion update completed

        #region ProtocolBase Virtual
        public override double DecodeScanFrequency(List<byte> report)
        {
            // The value comes from a text query to the device, not from the report argument, and
            // the query waits up to 2000 for the reply.
            string data = TouchDevice.SendMTPCmdAndWait("getAfeParams 2", 2000);
            int scanFrequency = 0;
            if (!data.Contains("error"))
            {
                // The reply is split on '=' and the integer on the right is divided by ten, so
                // "name=1234" yields 123 by integer division. A reply containing "error", one that
                // does not split into exactly two non-empty parts, or a non-integer value yields
                // 0.
                string[] splits = data.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
              
                if (splits.Length == 2 && int.TryParse(splits[1], out scanFrequency))
                {
                    scanFrequency /= 10;
                }

            }
            return scanFrequency;
        }

        public override bool WriteDigitalGainTable(List<List<TestPixel>> signalPeakTable, int bankIndex, bool bReset = true)
        {
            try
            {
                // Writes the table into the in-memory configuration and then persists it. The
                // method returns true only when both steps succeed, and otherwise logs which step
                // failed.
                if (WriteDigitalGainTable2Config(Configuration.ConfigList, signalPeakTable, bankIndex))
                {
                    if (SaveConfiguration())
                    {
                        return true;
                    }
                    else
                    {
                        Logger.AddError("Failed to save signal peaks table to device.");
                    }
                }
                else
                {
                    Logger.AddError("Failed to write signal peaks table.");
                }
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to write signal peaks table: {0}", ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Copies each pixel value as text into the gain bank chosen by bankIndex, in row-major
        /// order by Tx: item index = x + y * _rxCount, so with 15 Rx channels pixel [2][3] lands in
        /// item 33. The bank is looked up in Configuration. signalPeakTable is indexed [tx][rx] and
        /// needs at least _txCount rows of _rxCount values. A bad index or a missing bank raises an
        /// exception that is logged and returns false, possibly after part of the bank was already
        /// written.
        /// </summary>
        public override bool WriteDigitalGainTable2Config(List<ConfigSubPacket> configList, List<List<TestPixel>> signalPeakTable, int bankIndex)
        {
            bool success = false;

            try
            {
                ConfigEntry gainBank = ConfigParser.GetGainTable(Configuration, bankIndex);

                for (int y = 0; y < _txCount; ++y)
                {
                    for (int x = 0; x < _rxCount; ++x)
                    {
                        gainBank.Items[x + y * _rxCount].Value = signalPeakTable[y][x].Value.ToString();
                    }
                }

                success = true;
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to write digital gain table to configuration: {0}", ex.Message);
            }

            return success;
        }
        #endregion ProtocolBase Virtual Completed

        /// <summary>
        /// Fills stParams for stParams.ScanFrequency. It first tries the main-mode entries of the
        /// TUAR sub-packet, then, if that frequency is not the main mode, the matching bank of the
        /// IPP2 bank list. On a match, each lookup sets the four tables in one step, so only
        /// buildInPhaseDelayTable is tested.
        /// </summary>
        public override void GetSensorTuningParams(SensorTuningParams stParams)
        {
            List<ConfigSubPacket> configList = Configuration.ConfigList;
            ConfigEntry buildInPhaseDelayTable = null;
            ConfigEntry drivePhaseDelayTable = null;
            ConfigEntry correlatorPhaseDelayTable = null;
            ConfigEntry offsetPhaseDelayTable = null;
            ConfigEntry emptyBank = null;

            GetSensorTuningItems(configList, stParams.ScanFrequency, ref emptyBank, ref buildInPhaseDelayTable, ref drivePhaseDelayTable, ref correlatorPhaseDelayTable, ref offsetPhaseDelayTable);
            if (buildInPhaseDelayTable == null)
            {
                GetTSCTuningItems(configList, stParams.ScanFrequency, ref emptyBank, ref buildInPhaseDelayTable, ref drivePhaseDelayTable, ref correlatorPhaseDelayTable, ref offsetPhaseDelayTable);
            }

            // No matching frequency: the method fills 22 zero channel offsets, zero drive and
            // correlator delays and an offset phase of -16, so callers still receive a complete
            // parameter set.
            if (buildInPhaseDelayTable == null)
            {
                stParams.GSelect = (short)1;
                stParams.ScanCycle = (short)8;
                stParams.ChannelOffsetList.Clear();
                for (int i = 0; i < 22; i++)
                {
                    stParams.ChannelOffsetList.Add((short)0);
                }
                stParams.DrivePhaseDelay1 = (short)0;
                stParams.DrivePhaseDelay2 = (short)0;
                stParams.DrivePhaseDelay3 = (short)0;
                stParams.DrivePhaseDelay4 = (short)0;
                stParams.CorrelatorDelay1 = (short)0;
                stParams.CorrelatorDelay2 = (short)0;
                stParams.CorrelatorDelay3 = (short)0;
                stParams.CorrelatorDelay4 = (short)0;
                stParams.OffsetPhaseDelay1 = (short)-16;
                stParams.OffsetPhaseDelay2 = (short)-16;
                return;
            }

            stParams.GSelect = (short)1;
            stParams.ScanCycle = (short)8;
            stParams.ChannelOffsetList.Clear();
            // Exactly the first 22 channel values are read. The table must hold at least that many
            // items and every value must parse as a short; otherwise short.Parse throws out of
            // this method, since nothing here catches it.
            for (int i = 0; i < 22; i++)
            {
                stParams.ChannelOffsetList.Add(short.Parse(buildInPhaseDelayTable.Items[i].Value));
            }
            // Four drive delays, four correlator delays and two offset-phase values are read by
            // position, so each table needs at least that many items.
            stParams.DrivePhaseDelay1 = short.Parse(drivePhaseDelayTable.Items[0].Value);
            stParams.DrivePhaseDelay2 = short.Parse(drivePhaseDelayTable.Items[1].Value);
            stParams.DrivePhaseDelay3 = short.Parse(drivePhaseDelayTable.Items[2].Value);
            stParams.DrivePhaseDelay4 = short.Parse(drivePhaseDelayTable.Items[3].Value);
            stParams.CorrelatorDelay1 = short.Parse(correlatorPhaseDelayTable.Items[0].Value);
            stParams.CorrelatorDelay2 = short.Parse(correlatorPhaseDelayTable.Items[1].Value);
            stParams.CorrelatorDelay3 = short.Parse(correlatorPhaseDelayTable.Items[2].Value);
            stParams.CorrelatorDelay4 = short.Parse(correlatorPhaseDelayTable.Items[3].Value);
            stParams.OffsetPhaseDelay1 = short.Parse(offsetPhaseDelayTable.Items[0].Value);
            stParams.OffsetPhaseDelay2 = short.Parse(offsetPhaseDelayTable.Items[1].Value);
         }
        #region Sensor Tuning Support
        /// <summary>
        /// Writes a tuning result into configList as text. With production set, the target is the
        /// TUAR main-mode entries, and only when their frequency equals result.ScanFrequency;
        /// otherwise the target is the IPP2 bank with that frequency. The list is edited in place
        /// and nothing is saved here.
        /// </summary>
        public override void CopySensorTuningResult(List<ConfigSubPacket> configList, SensorTuningParams result, bool production = false)
        {
            ConfigEntry buildInPhaseDelayTable = null;
            ConfigEntry drivePhaseDelayTable = null;
            ConfigEntry correlatorPhaseDelayTable = null;
            ConfigEntry offsetPhaseDelayTable = null;
            ConfigEntry emptyBank = null;

            if (production)
            {
                GetSensorTuningItems(configList, (result).ScanFrequency, ref emptyBank, ref buildInPhaseDelayTable, ref drivePhaseDelayTable, ref correlatorPhaseDelayTable, ref offsetPhaseDelayTable);
            }
            else
            {
                GetTSCTuningItems(configList, result.ScanFrequency, ref emptyBank, ref buildInPhaseDelayTable, ref drivePhaseDelayTable, ref correlatorPhaseDelayTable, ref offsetPhaseDelayTable);
            }

            // No bank has the frequency, so a bank whose stored frequency is 0 is reused.
            // GetTSCTuningItems records the last such bank seen before a match or the end of the
            // list. GetSensorTuningItems never sets emptyBank, so in production mode a frequency
            // mismatch always ends in the exception below.
            if (buildInPhaseDelayTable == null && emptyBank != null)
            {
                buildInPhaseDelayTable = ConfigParser.GetConfigEntry(emptyBank, (uint)ConfigAddress.IPP2_BUILD_IN_CHANNEL_CAL_BASE);
                drivePhaseDelayTable = ConfigParser.GetConfigEntry(emptyBank, (uint)ConfigAddress.IPP2_DRIVE_PHASE_15_8_BASE);
                correlatorPhaseDelayTable = ConfigParser.GetConfigEntry(emptyBank, (uint)ConfigAddress.IPP2_CORRELATOR_PHASE_15_8_BASE);
                offsetPhaseDelayTable = ConfigParser.GetConfigEntry(emptyBank, (uint)ConfigAddress.IPP2_OFFSET_PHASE_5_0_BASE);
            }

            if (buildInPhaseDelayTable == null)
            {
                throw new Exception(string.Format("unable to find the frequency bank {0}kHz. You may manually enter the results to the configuration.", result.ScanFrequency));
            }

            // Writes one offset per item of the table, so result.ChannelOffsetList needs at least
            // as many values as the table has items, unlike GetSensorTuningParams, which reads a
            // fixed 22.
            for (int i = 0; i < buildInPhaseDelayTable.Items.Count; ++i)
            {
                buildInPhaseDelayTable.Items[i].Value = result.ChannelOffsetList[i].ToString();
            }

            drivePhaseDelayTable.Items[0].Value = result.DrivePhaseDelay1.ToString();
            drivePhaseDelayTable.Items[1].Value = result.DrivePhaseDelay2.ToString();
            drivePhaseDelayTable.Items[2].Value = result.DrivePhaseDelay3.ToString();
            drivePhaseDelayTable.Items[3].Value = result.DrivePhaseDelay4.ToString();

            correlatorPhaseDelayTable.Items[0].Value = result.CorrelatorDelay1.ToString();
            correlatorPhaseDelayTable.Items[1].Value = result.CorrelatorDelay2.ToString();
            correlatorPhaseDelayTable.Items[2].Value = result.CorrelatorDelay3.ToString();
            correlatorPhaseDelayTable.Items[3].Value = result.CorrelatorDelay4.ToString();

            offsetPhaseDelayTable.Items[0].Value = result.OffsetPhaseDelay1.ToString();
            offsetPhaseDelayTable.Items[1].Value = result.OffsetPhaseDelay2.ToString();
        }

        public override bool WriteSensorTuningResult2Device(SensorTuningParams result, bool production = false)
        {
            string err;
            try
            {
                // Copies the result into Configuration.ConfigList and saves it. Any failure,
                // including the missing-bank exception from CopySensorTuningResult, is logged,
                // shown in a message box and reported as false. When only the save fails, the
                // in-memory list stays changed.
                CopySensorTuningResult(Configuration.ConfigList, result, production);
                if (!SaveConfiguration())
                {
                    throw new Exception("failed to save configuration to device");
                }

                return true;
            }
            catch (Exception ex)
            {
                err = string.Format("Failed to save sensor tuning results: {0}", ex.Message);
                Logger.AddMessage(err);
                Support.ShowErrorMessageBox(err);
            }

            return false;
        }

        /// <summary>
        /// Scans each bank in the IPP2 bank list. The stored bank frequency is ten times the
        /// requested one, so a request of 150 matches a bank holding 1500. On the first match, the
        /// four tables come from that bank and the scan stops. Banks with frequency 0 seen before
        /// then are recorded in emptyBank, with the last one winning. offsetItem receives the
        /// built-in channel calibration table. Lookup or parse errors are logged, and refs not yet
        /// set keep their values.
        /// </summary>
        protected void GetTSCTuningItems(List<ConfigSubPacket> configList, double frequency, 
            ref ConfigEntry emptyBank, ref ConfigEntry offsetItem, 
            ref ConfigEntry drivePhaseDelayItem, ref ConfigEntry correlatorPhaseDelayItem, ref ConfigEntry offsetPhaseDelayItem)
        {
            try
            {
                ConfigSubPacket sp = ConfigParser.GetConfigSubpacket(configList, (uint)ConfigAddress.IPP2_BASE);
                ConfigEntry entry = ConfigParser.GetConfigEntry(sp, (uint)ConfigAddress.IPP2_BANK);
                ConfigEntry itemFrequency;

                foreach (ConfigEntry bank in entry.Items)
                {
                    itemFrequency = ConfigParser.GetConfigEntry(bank, (uint)ConfigAddress.IPP2_PULSE_FREQUENCY_2);

                    if (double.Parse(itemFrequency.Value) == 0)
                    {
                        emptyBank = bank;
                    }

                    if (double.Parse(itemFrequency.Value) == frequency * 10)
                    {
                        offsetItem = ConfigParser.GetConfigEntry(bank, (uint)ConfigAddress.IPP2_BUILD_IN_CHANNEL_CAL_BASE);
                        drivePhaseDelayItem = ConfigParser.GetConfigEntry(bank, (uint)ConfigAddress.IPP2_DRIVE_PHASE_15_8_BASE);
                        correlatorPhaseDelayItem = ConfigParser.GetConfigEntry(bank, (uint)ConfigAddress.IPP2_CORRELATOR_PHASE_15_8_BASE);
                        offsetPhaseDelayItem = ConfigParser.GetConfigEntry(bank, (uint)ConfigAddress.IPP2_OFFSET_PHASE_5_0_BASE);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.AddError("failed to get TSC tuning parameters: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Checks only the single main-mode frequency held in the TUAR sub-packet, with the same
        /// times-ten scaling. On a match it returns the four main-mode tables; otherwise the refs,
        /// emptyBank included, are untouched. Errors are logged, not thrown.
        /// </summary>
        protected void GetSensorTuningItems(List<ConfigSubPacket> configList, double frequency,
            ref ConfigEntry emptyBank, ref ConfigEntry offsetItem,
            ref ConfigEntry drivePhaseDelayItem, ref ConfigEntry correlatorPhaseDelayItem, ref ConfigEntry offsetPhaseDelayItem)
        {
            try
            {
                ConfigSubPacket ipsConfig = ConfigParser.GetConfigSubpacket(configList, (uint)ConfigAddress.TUAR_BASE);
                ConfigEntry fq = ConfigParser.GetConfigEntry(ipsConfig, (uint)ConfigAddress.IPP2_MAIN_MODE_FREQ);
                if (double.Parse(fq.Value) == frequency * 10)
                {
                    offsetItem = ConfigParser.GetConfigEntry(ipsConfig, (uint)ConfigAddress.IPP2_MAIN_MODE_BUILD_IN_CHANNEL_CAL);
                    drivePhaseDelayItem = ConfigParser.GetConfigEntry(ipsConfig, (uint)ConfigAddress.IPP2_MAIN_MODE_DRIVE_PHASE_15_8);
                    correlatorPhaseDelayItem = ConfigParser.GetConfigEntry(ipsConfig, (uint)ConfigAddress.IPP2_MAIN_MODE_CORRELATOR_PHASE_15_8);
                    offsetPhaseDelayItem = ConfigParser.GetConfigEntry(ipsConfig, (uint)ConfigAddress.IPP2_MAIN_MODE_OFFSET_PHASE_5_0);
                }
            }
            catch (Exception ex)
            {
                Logger.AddError("failed to get Sensor tuning parameters: {0}", ex.Message);
            }
        }
        #endregion

        #region ProtocolBase

        public override List<byte> BuildCmd(int cmdID, List<short> cmdData, ref int expectedReportID)
        {
            // Records the first data word of a SetTouchReportMode command before delegating, so
            // frames decoded afterwards are labelled for the new mode. An empty cmdData makes the
            // list indexer throw here.
            if (cmdID == (int)MTPCommandID.SetTouchReportMode)
            {
                _touchReportingMode = cmdData[0];
            }

            return base.BuildCmd(cmdID, cmdData, ref expectedReportID);
        }

        public override int GetXResolution()
        {
            // With SwapXY set, X reports the Tx resolution and Y the Rx resolution; otherwise it
            // is the reverse.
            if (Configuration.TouchConfig.SwapXY)
            {
                return _txResolution;
            }
            else
            {
                return _rxResolution;
            }
        }

        public override int GetYResolution()
        {
            if (Configuration.TouchConfig.SwapXY)
            {
                return _rxResolution;
            }
            else
            {
                return _txResolution;
            }
        }

        public override bool IsTouchReport(List<byte> bytes)
        {
            // Reflects the last frame decoded through the shared field; the bytes argument is not
            // examined.
            return _hasTouch;
        }

        public override bool IsRawReport(List<byte> bytes)
        {
            // True when the last DecodeMTPFrame call parsed its packets successfully, whatever
            // bytes are passed here.
            return _validFrame;
        }

        /// <summary>
        /// Decodes one MTP frame into frame. The buffer starts with a 12-byte little-endian header:
        /// an unused uint, the frame count, and the total byte count including the header; the rest
        /// goes to DataStreamParser.ParseDataPackets. The frame is reset first so no value carries
        /// over from the previous frame. width and height are filled by the parser, while
        /// validFrame and hasTouch carry state from one call to the next.
        /// </summary>
        public static bool DecodeMTPFrame(List<byte> buffer, DataFrame frame, Device touchDevice, int touchReportingMode,
                                         ref int width, ref int height, ref bool validFrame, ref bool hasTouch)
        {
            bool isValidReport = false;
            byte[] buf = buffer.ToArray();

            // Check the data length
            if (buf.Length < 12)
            {
                // A buffer shorter than the header cannot be read, so the frame and both state
                // flags are left untouched.
                Logger.AddError("Corrupted frame: data length {0}", buf.Length);
                return false;
            }

            using (MemoryStream ds = new MemoryStream(buf))
            {
                using (BinaryReader br = new BinaryReader(ds))
                {
                    br.ReadUInt32();
                    uint frameCount = br.ReadUInt32();

                    int dataByteCount = br.ReadInt32();

                    // The declared count includes the header, so a 40-byte buffer declaring 40
                    // passes and 28 bytes are offered to the parser. A buffer shorter than the
                    // declared count is rejected before the frame is modified.
                    if (buf.Length < dataByteCount)
                    {
                        Logger.AddError("Corrupted frame: expected {0} bytes, actual {1} bytes", dataByteCount, buf.Length);
                        return false;
                    }

                    // frame.Bytes keeps the whole buffer, header included.
                    frame.Bytes.Clear();
                    frame.Bytes.AddRange(buffer);

                    frame.TimeStamp = DateTime.MinValue;

                    // Existing touch slots are overwritten with a default Touch rather than
                    // removed, so the list keeps its length across frames.
                    Touch initTouch = new Touch();
                    for (int i = 0; i < frame.TouchList.Count; i++)
                    {
                        frame.TouchList[i] = initTouch;
                    }

                    frame.ButtonList.Clear();

                    // The force sensors are rebuilt as five ButtonVisual items numbered 1 to 5
                    // whenever the list does not hold exactly five; then all five values are
                    // marked invalid.
                    if (!(frame.ForceSensorList.Count == 5))
                    {
                        frame.ForceSensorList.Clear();
                        for (int i = 1; i <= 5; i++)
                        {
                            frame.ForceSensorList.Add(new ButtonVisual(i));
                        }
                    }
                    frame.ForceSensorList[0].PixelValue = -1; //reset force value to "invalid" before decoding each frame
                    frame.ForceSensorList[1].PixelValue = -1;
                    frame.ForceSensorList[2].PixelValue = -1;
                    frame.ForceSensorList[3].PixelValue = -1;
                    frame.ForceSensorList[4].PixelValue = -1;

                    frame.FrameType = DataFrame.Type.Unknown;
                    frame.DropFrame = false;

                    // The parser receives the device's frame type and the horizontal and vertical
                    // flip settings from its touch config.
                    isValidReport = DataStreamParser.ParseDataPackets(frameCount, br,
                                                                dataByteCount - 12, frame,
                                                                ref width,
                                                                ref height,
                                                                touchDevice.TormeVanFrameType,
                                                                touchDevice.Configuration.TouchConfig.FlipHorizontal,
                                                                touchDevice.Configuration.TouchConfig.FlipVertical);
                    if (isValidReport)
                    {
                        validFrame = true;
                        // Universal mode is labelled a basic report; any other mode, hybrid
                        // included, becomes an extended touch frame.
                        if (touchReportingMode == (int)TouchReportingMode.RPT_MODE_UNIVERSAL)
                        {
                            frame.ReportID = MTPReportID.TouchInfoBasic;
                            frame.FrameType = DataFrame.Type.Report;//without Force
                        }
                        else
                        {
                            frame.ReportID = MTPReportID.TouchInfoExtended;
                            frame.FrameType = DataFrame.Type.Touch;

                            //in case data bridge is not attached
                            if (!touchDevice.IsDataBridge && !hasTouch)
                            {
                                // hasTouch still holds the previous frame's result here, so
                                // without a data bridge a frame that follows a touchless frame
                                // gets frame count 0.
                                frame.FrameCount = 0;
                            }

                            // This is the only place hasTouch changes, so universal-mode and
                            // invalid frames keep the last extended frame's value.
                            hasTouch = frame.NumOfTouch > 0;
                        }
                    }
                    else
                    {
                        // A failed parse clears validFrame, but by this point the frame has
                        // already been reset and its Bytes hold the new buffer.
                        validFrame = false;
                    }
                }
            }
                
            return isValidReport;
        }

        public override bool ReadConfigAll(IConfiguration config = null)
        {
            bool success = false;

            // Reloads through CreateConfiguration and, when a target is given, clones the new list
            // into it. A failed load leaves config unchanged and returns false.
            if (CreateConfiguration())
            {
                if (config != null)
                {
                    config.CloneConfigList(Configuration.ConfigList, true);
                }

                success = true;
            }

            return success;
        }

        /// <summary>
        /// Save configuration to cfg file
        /// </summary>
        public override bool WriteConfigAll(IConfiguration config, bool bReset = true)
        {
            // Replaces the protocol's list with a clone of config's list and then persists it
            // through SaveConfiguration.
            Configuration.CloneConfigList(config.ConfigList, true);
            return SaveConfiguration();
        }
        #endregion

        /// <summary>
        /// Sub-packet and entry IDs of the NORVAVAN configuration. TUAR entries live in the
        /// Algorithm sub-packet 0xC100 (swap/flip 0x10A-0x10C, Tx/Rx count 0x100/0x101 as
        /// ConfigParser reads them, chip ID after the firmware version entries 0 and 1); IPP2
        /// entries live in the TSC sub-packet 0xE100, whose bank list 0x100 holds each bank's
        /// frequency in entry 0x30108. AKS entries are offsets ORed onto AKS_BASE.
        /// </summary>
        public enum ConfigAddress : uint
        {
            TUAR_BASE = 0xC100,
            TUAR_CHIP_ID = 0x0002,
            TUAR_TX_COUNT = 0x0100,
            TUAR_RX_COUNT = 0x0101,
            TUAR_SWAP_XY = 0x010A,
            TUAR_FLIP_HORIZONTAL = 0x010B,
            TUAR_FLIP_VERTICAL = 0x010C,
            TUAR_UID = 0x0200,
            TUAR_LARGE_CROSS_TOUCH = 0x0201,
            TUAR_SUPPRESS_MAJOR = 0x0202,
            TUAR_PRES_MAJOR = 0x0203,
            TUAR_SUPPRESS_REMOVE = 0x0204,
            TUAR_POSSIBLE_X = 0x0205,
            TUAR_POSSIBLE_Y = 0x0206,
            TUAR_MOTION_L = 0x0207,
            TUAR_MOTION_H = 0x0208,
            TUAR_PERSIST_COUNT = 0x0209,
            TUAR_HISTORY_COUNT = 0x020A,
            TUAR_JITTER_FILTER = 0x020B,
            TUAR_FILTER_COEF = 0x020C,
            TUAR_MAX_TOUCHES = 0x020D,
            TUAR_TOUCH_SIZE_LIMIT = 0x020E,
            TUAR_EDGE_CORRECTION_X = 0x020F,
            TUAR_EDGE_CORRECTION_Y = 0x0210,

            /// <summary>
            /// These main-mode ids are looked up in the TUAR sub-packet 0xC100 by
            /// GetSensorTuningItems and SaveBridgeConfiguration, even though they carry the IPP2
            /// prefix.
            /// </summary>
            IPP2_MAIN_MODE_FREQ = 0x0300,
            IPP2_MAIN_MODE_SEL_SCAN_VECT = 0x0301,
            IPP2_MAIN_MODE_SCAN_CYCLE_LENGTH = 0x0302,
            IPP2_MAIN_MODE_GAIN_SELECT = 0x0303,
            IPP2_MAIN_MODE_BUILD_IN_CHANNEL_CAL = 0x0304,
            IPP2_MAIN_MODE_DRIVE_PHASE_15_8 = 0x0305,
            IPP2_MAIN_MODE_CORRELATOR_PHASE_15_8 = 0x0306,
            IPP2_MAIN_MODE_DRIVE_PHASE_7_0 = 0x0307,
            IPP2_MAIN_MODE_CORRELATOR_PHASE_7_0 = 0x0308,
            IPP2_MAIN_MODE_OFFSET_PHASE_5_0 = 0x0309,
            IPP2_MAIN_MODE_OFFSET_PHASE_11_6 = 0x030A,
            IPP2_MAIN_MODE_SCAN_RESOLUTION = 0x030B,

            AKS_BASE = 0x0400,
            AKS_MODE2 = 0x00,
            AKS_SHAP_DISTANCE = 0x01,
            AKS_PEAK_AREA = 0x02,
            AKS_DV_RATIO_VERTICAL = 0x03,
            AKS_DV_RATIO_DIAGONAL = 0x04,
            AKS_AREA_TOUCH = 0x05,
            AKS_AREA_TOUCH_MOVE = 0x06,

            IPP2_BASE = 0xE100,
            IPP2_UID = 0x0000,
            IPP2_CHIP_ID = 0x0001,
            IPP2_TX_RESOLUTION = 0x0002,
            IPP2_RX_RESOLUTION = 0x0003,
            IPP2_OUTPUT_VALUE_TABLE = 0x0004,
            IPP2_NOISE_LOW = 0x0005,
            IPP2_NOISE_MEDIUM = 0x0006,
            IPP2_NOISE_HIGH = 0x0007,
            IPP2_THRESHOLD_LOW = 0x0008,
            IPP2_THRESHOLD_HIGH = 0x0009,
            IPP2_NLD_RATIO = 0x000A,
            IPP2_NLD_SLOPE_UPWARD = 0x000B,
            IPP2_NLD_SLOPE_DOWNWARD = 0x000C,
            IPP2_BANK = 0x0100,
            /// <summary>
            /// The bank-level ids below are looked up inside each bank entry rather than in the
            /// sub-packet. The frequency entry holds ten times the frequency in the unit that
            /// callers pass.
            /// </summary>
            IPP2_PULSE_FREQUENCY_2 = 0x30108,
            IPP2_BUILD_IN_CHANNEL_CAL_BASE = 0x30200,
            IPP2_DRIVE_PHASE_15_8_BASE = 0x30201,
            IPP2_CORRELATOR_PHASE_15_8_BASE = 0x30202,
            IPP2_OFFSET_PHASE_5_0_BASE = 0x30203,
        }

        /// <summary>
        /// Modes sent as the first word of the set-touch-report-mode command; universal frames
        /// carry buttons, hybrid frames carry touches.
        /// </summary>
        public enum TouchReportingMode
        {
            RPT_MODE_HYBRID = 0,
            RPT_MODE_UNIVERSAL = 1,
        }
    }

    /// <summary>
    /// Protocol for the QTC800H, QTC800S, QTC800T and QTC801S chips. The configuration comes from a
    /// .dat file named after the chip in the entry assembly's folder.
    /// </summary>
    public class ProtocolSDTTP2 : ProtocolNORVAVAN
    {
        private Device _touchDevice;
        /// <summary>
        /// Encoded bridge configuration cached for the bank index in _bridgeOperatingMode; a null
        /// value or an index of -1 forces a rebuild on the next SaveBridgeConfiguration call.
        /// </summary>
        private byte[] _bridgeData = null;
        /// <summary>
        /// Full path of the configuration file read by CreateConfiguration and overwritten by
        /// SaveConfiguration; the constructor sets it from the chip ID.
        /// </summary>
        public string CfgFileName
        {
            get;
            set;
        }
        private int _bridgeOperatingMode = -1;

        public ProtocolSDTTP2(Device device) : base(device)
        {
            _version = ProtocolVersion.SDTTP2;
            _touchDevice = device;
            ChipID = device.ChipID;
            // Any other chip ID is rejected with ArgumentException, so the switch below always
            // sets CfgFileName.
            if (!(device.ChipID == ChipID.QTC800H || device.ChipID == ChipID.QTC800S || device.ChipID == ChipID.QTC800T || device.ChipID == ChipID.QTC801S))
            {
                throw new ArgumentException();
            }

            // Files are resolved next to the entry assembly, not the current working directory.
            string appPath = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);

            switch (device.ChipID)
            {
                case ChipID.QTC800S:
                    CfgFileName = Path.Combine(appPath, "QTC800S.dat");
                    break;
                case ChipID.QTC801S:
                    CfgFileName = Path.Combine(appPath, "QTC801S.dat");
                    break;
                case ChipID.QTC800T:
                    CfgFileName = Path.Combine(appPath, "QTC800T.dat");
                    break;
                case ChipID.QTC800H:
                    CfgFileName = Path.Combine(appPath, "QTC800H.dat");
                    break;
            }

            _configuration = new ConfigSetSDTTP2();

            AddOrReplaceReport(new Report(MTPReportID.TCPStageReport, 4, "Set Stage Mask Report"));
            AddOrReplaceReport(new Report(MTPReportID.BridgeConfigReport, -1, "Bridge Configuration"));
            AddOrReplaceReport(new Report(MTPReportID.RuntimeReport, -1, "Runtime Command Response"));
            AddOrReplaceReport(new Report(MTPReportID.ITBBPanelRemoval, 2, "Panel Removal"));

            // Get-type commands name the report expected in reply: GetBridgeConfig expects
            // BridgeConfigReport, RuntimeCmd expects RuntimeReport, and Reset and Reload expect
            // SystemStatus.
            AddOrReplaceCommand(new Command(MTPCommandID.TCPStage, "Set Stage Mask", 4, 0));
            AddOrReplaceCommand(new Command(MTPCommandID.SetBridgeConfig, "Set Bridge Configuration", -1, 0));
            AddOrReplaceCommand(new Command(MTPCommandID.GetBridgeConfig, "Get Bridge Configuration", 0, MTPReportID.BridgeConfigReport));
            AddOrReplaceCommand(new Command(MTPCommandID.RuntimeCmd, "Send runtime command to bridge", 0, MTPReportID.RuntimeReport));
            AddOrReplaceCommand(new Command(MTPCommandID.Reset, "Reset Device", 0, MTPReportID.SystemStatus));
            AddOrReplaceCommand(new Command(MTPCommandID.Reload, "Reset iTBB", 0, MTPReportID.SystemStatus));

            // From here on, every ConfigChanged event of the set recomputes
            // TouchDevice.ConfigCrcValue.
            _configuration.ConfigChanged += ConfigChangedHandler;
        }

        public override bool InitSeq()
        {
            //read configuration
            bool success = false;
            try
            {
                // The file is reloaded unless the device is in production mode and a list is
                // already loaded, in which case the existing list is kept.
                if(Configuration.ConfigList == null || !_touchDevice.IsInProductionMode)
                {
                    success = CreateConfiguration();
                }
                else
                {
                    success = true;
                }

                if (!success)
                {
                    Logger.AddError("Protocol initialization failed: unable to read configuration");
                }
                else
                {
                    // Pushing the bridge configuration is required: a failure throws, is logged,
                    // makes InitSeq return false and skips base.InitSeq.
                    if (!SaveBridgeConfiguration())
                    {
                        throw new Exception("failed to write configuration to tormeVan bridge");
                    }

                    if (!TouchDevice.IsDataBridge)
                    {
                        // Without a data bridge, frame type 4 is disabled when AlgoFrameMask is 0;
                        // otherwise the mask is applied as the stage mask.
                        if (TouchDevice.AlgoFrameMask == 0)
                        {
                            TouchDevice.EnableFrameType(4, false);
                        }
                        else
                        {
                            TouchDevice.SetStageMask(TouchDevice.AlgoFrameMask);
                        }
                    }
                }

                // base.InitSeq also runs when the load failed; only an exception skips it.
                base.InitSeq();
            }
            catch (Exception ex)
            {
                success = false;
                Logger.AddError("Protocol initialization failed: {0}", ex.Message);
            }

            return success;
        }

        public override bool DecodeFrame(List<byte> buffer, DataFrame frame)
        {
            // Routes a raw buffer by its first two bytes. A buffer whose second byte is 17 and
            // whose first byte equals Count/2 - 1 (9 for 20 bytes) is a TBB log: it is decoded by
            // the base class but reported as false. A buffer starting 0, 1 is a bridge log.
            // Anything else is an MTP frame: a 10-byte prefix is removed from the caller's list
            // and the rest goes to DecodeMTPFrame, so a valid frame needs at least 22 bytes.
            int width = 0;
            int height = 0;

            //"TBB Log" handling
            if (buffer[1] == 17 && buffer[0] == buffer.Count / 2 - 1)
            {
                base.DecodeFrame(buffer, frame);
                return false;
            }

            //"Bridge Log" and "rBridge Log" handling
            if (buffer[0] == 0 && buffer[1] == 1)
            {
                bool success = base.DecodeFrame(buffer, frame);
                // Buttons decoded from a bridge log are appended to ButtonList2, whose length is
                // stored in LenOfButtonList2, and ButtonList is emptied.
                if (frame.ButtonList.Count > 0)
                {
                    frame.ButtonList2.AddRange(frame.ButtonList);
                    frame.LenOfButtonList2 = frame.ButtonList2.Count;
                    frame.ButtonList.Clear();
                }
                return success;
            }

            //touch/force/stylus object are decoded here.
            buffer.RemoveRange(0, 10);
            // _validFrame and _hasTouch are passed by ref, so this decode updates the state read
            // by IsRawReport and IsTouchReport.
            return DecodeMTPFrame(buffer, frame, TouchDevice, _touchReportingMode, ref width, ref height, ref _validFrame, ref _hasTouch);
        }

        bool OpenNORVAVANConfigFile(string fileName, out List<ConfigSubPacket> config)
        {
            // Reads the whole file and parses it. Any parse result other than Error is accepted,
            // so the method returns true or throws, never false. The extra sub-packet from
            // DecodeConfig is discarded, and a missing file throws from File.OpenRead.
            using (FileStream fs = File.OpenRead(fileName))
            using (BinaryReader br = new BinaryReader(fs))
            {
                byte[] overallBuffer = br.ReadBytes((int)br.BaseStream.Length);

                ConfigSubPacket extra;
                if (ParseResult.Error != ConfigParser.DecodeConfig(overallBuffer, out config, out extra))
                {
                    return true;
                }
                else
                {
                    throw new Exception("corrupted configuration file");
                }
            }
        }

        public override bool SaveBridgeConfiguration(int operatingModeFreq = 0)
        {
            int i;
            ConfigEntry entry;

            // Sends the bridge a reduced configuration for one bank. operatingModeFreq is read as
            // a bank index when it is smaller than the bank count; otherwise it is a frequency
            // whose times-ten text must equal a bank's stored value. With 4 banks, 2 selects bank
            // 2, while 150 selects the bank holding "1500". With no match, the method returns
            // false without sending. The default 0 selects bank 0 whenever at least one bank
            // exists.
            int operatingModeIndex = -1;
            ConfigSubPacket cpOpratingMode = ConfigParser.GetConfigSubpacket(Configuration.ConfigList, (uint)ConfigAddress.IPP2_BASE);
            entry = ConfigParser.GetConfigEntry(cpOpratingMode, (uint)ConfigAddress.IPP2_BANK);
            if (operatingModeFreq < entry.Items.Count)
            {
                operatingModeIndex = operatingModeFreq;
            }
            else
            {
                for (i = 0; i < entry.Items.Count; i++)
                {
                    ConfigEntry tmp = ConfigParser.GetConfigEntry(entry.Items[i], (uint)ConfigAddress.IPP2_PULSE_FREQUENCY_2);
                    if (tmp.Value == (operatingModeFreq * 10).ToString())
                    {
                        operatingModeIndex = i;
                        break;
                    }
                }
            }

            if(operatingModeIndex < 0)
            {
                return false;
            }

            // The encoded data is rebuilt only when the bank index differs from the cached one or
            // nothing is cached; otherwise the cached bytes are resent. SaveConfiguration resets
            // the index so the next call rebuilds.
            if(_bridgeOperatingMode != operatingModeIndex || _bridgeData == null)
            {
                _bridgeOperatingMode = operatingModeIndex;
                List<ConfigSubPacket> cfglist = new List<ConfigSubPacket>();
                //adding protocol parameters subpacket to simplify bridge firmware
                ConfigSubPacket cpIpps = new ConfigSubPacket();
                // The IPP2 sub-packet carries the global IPP2 entries in a fixed order, followed
                // by the bank list.
                cpIpps.uID = (uint)ConfigAddress.IPP2_BASE;
                cpIpps.Entries = new List<ConfigEntry>();

                entry = ConfigParser.GetConfigEntry(cpOpratingMode, (uint)ConfigAddress.IPP2_UID);
                cpIpps.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpOpratingMode, (uint)ConfigAddress.IPP2_CHIP_ID);
                cpIpps.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpOpratingMode, (uint)ConfigAddress.IPP2_TX_RESOLUTION);
                cpIpps.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpOpratingMode, (uint)ConfigAddress.IPP2_RX_RESOLUTION);
                cpIpps.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpOpratingMode, (uint)ConfigAddress.IPP2_OUTPUT_VALUE_TABLE);
                cpIpps.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpOpratingMode, (uint)ConfigAddress.IPP2_NOISE_LOW);
                cpIpps.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpOpratingMode, (uint)ConfigAddress.IPP2_NOISE_MEDIUM);
                cpIpps.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpOpratingMode, (uint)ConfigAddress.IPP2_NOISE_HIGH);
                cpIpps.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpOpratingMode, (uint)ConfigAddress.IPP2_THRESHOLD_LOW);
                cpIpps.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpOpratingMode, (uint)ConfigAddress.IPP2_THRESHOLD_HIGH);
                cpIpps.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpOpratingMode, (uint)ConfigAddress.IPP2_NLD_RATIO);
                cpIpps.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpOpratingMode, (uint)ConfigAddress.IPP2_NLD_SLOPE_UPWARD);
                cpIpps.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpOpratingMode, (uint)ConfigAddress.IPP2_NLD_SLOPE_DOWNWARD);
                cpIpps.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpOpratingMode, (uint)ConfigAddress.IPP2_BANK);
                // The bank list is cloned and reduced to the selected bank, so the bridge sees a
                // one-item list whose single bank is the chosen operating mode.
                ConfigEntry newEntry = entry.Clone();
                ConfigEntry opmBank = newEntry.Items[operatingModeIndex];
                newEntry.Items.Clear();
                newEntry.Items.Add(opmBank);
                cpIpps.Entries.Add(newEntry);


                //adding touch parameters subpacket to simplify bridge firmware
                ConfigSubPacket cpTUAR = new ConfigSubPacket();
                // The TUAR sub-packet mixes touch entries with the main-mode entries, which the
                // full configuration keeps in the same sub-packet 0xC100. Entries are added in
                // this fixed order.
                cpTUAR.uID = (uint)ConfigAddress.TUAR_BASE;
                cpTUAR.Entries = new List<ConfigEntry>();
                ConfigSubPacket cpTouchCfg = ConfigParser.GetConfigSubpacket(Configuration.ConfigList, (uint)ConfigAddress.TUAR_BASE);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.TUAR_UID);
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.TUAR_UID);
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.TUAR_SWAP_XY);
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.TUAR_TX_COUNT);
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.TUAR_RX_COUNT);
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.TUAR_CHIP_ID);
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.TUAR_FLIP_HORIZONTAL);
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.TUAR_FLIP_VERTICAL);
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.TUAR_LARGE_CROSS_TOUCH);
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.TUAR_SUPPRESS_MAJOR);
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.TUAR_PRES_MAJOR);
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.TUAR_SUPPRESS_REMOVE);
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.TUAR_POSSIBLE_X);
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.TUAR_POSSIBLE_Y);
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.TUAR_MOTION_L);
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.TUAR_MOTION_H);
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.TUAR_PERSIST_COUNT);
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.TUAR_HISTORY_COUNT);
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.IPP2_MAIN_MODE_FREQ);
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.IPP2_MAIN_MODE_SEL_SCAN_VECT);
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.IPP2_MAIN_MODE_SCAN_CYCLE_LENGTH);
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.IPP2_MAIN_MODE_GAIN_SELECT);
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.IPP2_MAIN_MODE_BUILD_IN_CHANNEL_CAL);
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.IPP2_MAIN_MODE_DRIVE_PHASE_15_8);
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.IPP2_MAIN_MODE_CORRELATOR_PHASE_15_8);
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.IPP2_MAIN_MODE_DRIVE_PHASE_7_0);
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.IPP2_MAIN_MODE_CORRELATOR_PHASE_7_0);
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.IPP2_MAIN_MODE_OFFSET_PHASE_5_0);
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.IPP2_MAIN_MODE_OFFSET_PHASE_11_6);
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.IPP2_MAIN_MODE_SCAN_RESOLUTION);
                cpTUAR.Entries.Add(entry);

                // The jitter filter and filter coefficient come from the production settings when
                // present; otherwise a two-byte entry holding 5 or 0 respectively is created in
                // sub-packet 0xC100.
                entry = ConfigParser.GetProductionConfigEntry(cpTouchCfg, (uint)ConfigAddress.TUAR_JITTER_FILTER);
                if (entry == null)
                {
                    entry = new ConfigEntry((uint)ConfigAddress.TUAR_JITTER_FILTER, cpTouchCfg.uID, BitConverter.GetBytes((ushort)5), false, 255, false);
                }
                cpTUAR.Entries.Add(entry);

                entry = ConfigParser.GetProductionConfigEntry(cpTouchCfg, (uint)ConfigAddress.TUAR_FILTER_COEF);
                if (entry == null)
                {
                    entry = new ConfigEntry((uint)ConfigAddress.TUAR_FILTER_COEF, cpTouchCfg.uID, BitConverter.GetBytes((ushort)0), false, 255, false);
                }
                cpTUAR.Entries.Add(entry);

                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.TUAR_MAX_TOUCHES);
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.TUAR_TOUCH_SIZE_LIMIT);
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.TUAR_EDGE_CORRECTION_X);
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.TUAR_EDGE_CORRECTION_Y);
                cpTUAR.Entries.Add(entry);

                //while in NORVAVAN, AKS parameters are in touch packet
                //when SDTTP2 is implemented, that becomes default
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.AKS_BASE | (int)ConfigAddress.AKS_MODE2);
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.AKS_BASE | (int)ConfigAddress.AKS_SHAP_DISTANCE);
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.AKS_BASE | (int)ConfigAddress.AKS_PEAK_AREA);
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.AKS_BASE | (int)ConfigAddress.AKS_DV_RATIO_VERTICAL);//shouldn't affect
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.AKS_BASE | (int)ConfigAddress.AKS_DV_RATIO_DIAGONAL);//shouldn't affect
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.AKS_BASE | (int)ConfigAddress.AKS_AREA_TOUCH);
                cpTUAR.Entries.Add(entry);
                entry = ConfigParser.GetConfigEntry(cpTouchCfg, (uint)ConfigAddress.AKS_BASE | (int)ConfigAddress.AKS_AREA_TOUCH_MOVE);
                cpTUAR.Entries.Add(entry);



                // The two sub-packets are encoded in this order into _bridgeData, with the same
                // 0xA000 argument that the file save uses.
                cfglist.Add(cpIpps);
                cfglist.Add(cpTUAR);

                ConfigParser.EncodeConfig(out _bridgeData, cfglist, 0xA000);
            }

            // The send happens on every call, whether the data is cached or rebuilt, and its
            // result is the method's result.
            return TouchDevice.SetTormeVanBridgeConfig(_bridgeData);
        }

        #region Sensor Tuning Support
        protected override bool CreateConfiguration()
        {
            // Loads CfgFileName and accepts it only when the chip ID stored in the TUAR sub-packet
            // passes VerifyChipID for the connected device. Any exception, including a chip
            // mismatch or a corrupted file, is logged and returns false.
            try
            {
                List<ConfigSubPacket> configList;
                if (OpenNORVAVANConfigFile(CfgFileName, out configList))
                {
                    ConfigSubPacket cp = ConfigParser.GetConfigSubpacket(configList, (uint)ConfigAddress.TUAR_BASE);
                    ConfigEntry entry = ConfigParser.GetConfigEntry(cp, (uint)ConfigAddress.TUAR_CHIP_ID);
                    if (!VerifyChipID(int.Parse(entry.Value), _touchDevice.ChipID))
                    {
                        // The message prints the file's chip ID as at least two hex digits beside
                        // the device's chip enum name.
                        string errorMessage = string.Format("configuration file {0} [TSC 0x{1:X2}] is not compatible with connected device {2}.", CfgFileName, int.Parse(entry.Value), _touchDevice.ChipID.ToString());
                        throw new Exception(errorMessage);
                    }
                    // The new list is assigned before the derived state is refreshed, because each
                    // following step reads Configuration: Tx/Rx counts, button decoding,
                    // production settings, resolution fields and then firmware version. A failure
                    // after this point leaves the new list in place.
                    Configuration.ConfigList = configList;

                    //updateTouch configuration
                    UpdateTouchConfig();
                    UpdateButtonDecodeVariables();

                    //Update production instance in IConfiguration
                    Configuration.Production = AlravikProject.CreateProductionConfigFromConfigList(Configuration);

                    //read resolution from configuration;
                    ConfigParser.ExtractResolution(Configuration.ConfigList, out _txResolution, out _rxResolution);

                    //read firmware version from configuration
                    int firmwareMajor;
                    int firmwareMinor;
                    ConfigParser.ExtractFirmwareVersion(Configuration.ConfigList, out firmwareMajor, out firmwareMinor);
                    // Only major and minor come from the configuration; the remaining levels keep
                    // FourLevelVersion's defaults.
                    FourLevelVersion fwv = new FourLevelVersion();
                    fwv.Major = (ushort)firmwareMajor;
                    fwv.Minor = (ushort)firmwareMinor;
                    TouchDevice.SetFirmwareVersion(fwv);

                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.AddError("Read configuration failed: {0}", ex.Message);
            }

            return false;
        }

        /// <summary>
        /// save configuration to the configuration file
        /// </summary>
        public override bool SaveConfiguration()
        {
            // Invalidates the bridge cache, rebuilds the meta sub-packet inside the list, and
            // overwrites CfgFileName with the encoded list; FileMode.Create truncates an existing
            // file. The cache is invalidated even when a later step fails.
            try
            {
                _bridgeOperatingMode = -1;//force build bridge config data
                ConfigParser.BuildMetaSubPacket(Configuration.ConfigList);

                using (BinaryWriter bw = new BinaryWriter(new FileStream(CfgFileName, FileMode.Create)))
                {
                    byte[] config;
                    ConfigParser.EncodeConfig(out config, Configuration.ConfigList, 0xA000);
                    bw.Write(config);
                }

                // If the device is ready, command 233 is sent with a 2000 wait and its result
                // becomes the method's result; otherwise the file write alone counts as success.
                if (_touchDevice.IsDeviceReady)
                {
                    return _touchDevice.SendCmd(233, 2000);
                }
                else
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.AddError("Write configuration failed: {0}", ex.Message);
            }

            return false;
        }

        public override bool ReadConfigAll(IConfiguration config = null)
        {
            bool success = false;

            try
            {
                // Adds a bridge push to the base reload, and either failure is logged and returns
                // false. When only the push fails, the configuration is already reloaded and
                // cloned into config.
                if (!base.ReadConfigAll(config))
                {
                    throw new Exception("unable to read configuration file");
                }

                // The push uses the default argument 0, which selects bank 0.
                if (!SaveBridgeConfiguration())
                {
                    throw new Exception("failed to write configuration to tormeVan bridge");
                }
                success = true;
            }
            catch (Exception ex)
            {
                Logger.AddError("Read configuration failed: {0}", ex.Message);
            }

            return success;
        }
        #endregion
    }
}
