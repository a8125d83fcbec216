using Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;

namespace TouchController
{
    public class ProtocolBase : Shared.Model
    {
        protected const int MIN_REPORT_SIZE_IN_BYTES = 6;
        protected const int REPORT_HEADER_SIZE_IN_BYTES = 6;
        protected const int RAW_REPORT_PIXEL_DATA_OFFSET = 0x0A;
        protected const int TOUCH_REPORT_BUTTON_DATA_OFFSET = 0x08;
        protected const int INDEX_START_OF_FINGER_ARRAYS = 0x0C;
        protected const int INDEX_START_OF_TOUCH_INFO = 0x06;
        protected const int FINGER_TOUCH_EXTENDED_STRUCTURE_SIZE = 24;
        protected const int FINGER_TOUCH_BASIC_STRUCTURE_SIZE = 8;

        protected Device _device;
        protected ProtocolVersion _version;
        protected ChipID _chipID = ChipID.Unknown;

        protected IConfiguration _configuration;

        protected readonly Dictionary<MTPCommandID, Command> _commands = new Dictionary<MTPCommandID, Command>();
        protected readonly Dictionary<MTPReportID, Report> _reports = new Dictionary<MTPReportID, Report>();
        protected Crc16 _crc16 = new Crc16();

        public ProtocolBase(Device device)
        {
            _version = ProtocolVersion.Unknown;
            
            _device = device;
            _configuration = new ConfigSetBase();
            InitReportsAndCommands();
        }

        /// <summary>
        /// The device property is used for the protocol to access the underlying device, like sending command to the device.
        /// These are generic functions supported by protocol, not specific to a device.
        /// </summary>
        public Device TouchDevice
        {
            get { return _device; }
        }

        public IConfiguration Configuration
        {
            get { return _configuration; }
            // Assigning the same reference again does nothing.
            set { if (_configuration != value) _configuration = value; }
        }

        public ProtocolVersion Version
        {
            get { return _version; }
        }

        public int NumOfConfig { get; set; }

        public ChipID ChipID
        {
            get { return _chipID; }
            set { _chipID = value; }
        }

        #region Common methods shared at different levels of class hierarchy
        /// <summary>
        /// The virtual function can be used by derived class for initialization after device has been initialized. Derived
        /// class just needs to implement this function.
        /// </summary>
        /// <returns></returns>
        public virtual bool InitSeq()
        {
            // The scan frequency is queried only on a real device outside production mode.
            if ( ! _device.IsDataBridge  && !_device.IsInProductionMode)
            {
                _device.GetScanFreq();
            }

            // The device gets this protocol's configuration only while it still holds the default
            // base type, so a configuration that was already specialised is left as it is.
            if (_device.MemoryConfiguration.GetType() == typeof(ConfigSetBase))
            {
                _device.MemoryConfiguration = Configuration;
            }

            return true;
        }

        public virtual bool ProductionInitSeq()
        {
            return true;
        }

        /// <summary>
        /// The virtual function can be used by derived class to Get Project tuning params. Derived
        /// class just needs to implement this function.
        /// </summary>
        public virtual void GetSensorTuningParams(SensorTuningParams stParams)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The virtual function can be used by derived class to Get Project tuning results. Derived
        /// class just needs to implement this function.
        /// </summary>
        public virtual bool WriteSensorTuningResult2Device(SensorTuningParams result, bool production = false)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The virtual function can be used by derived class to Copy Project tuning results into config packets. Derived
        /// class just needs to implement this function.
        /// <param name="itst">ItoStuningResult generated after ItoSTune.</param>
        /// <param name="configList">List of config packets in which the Pixel Cache Result is copied into configList's private config.</param>
        /// </summary>
        public virtual void CopySensorTuningResult(List<ConfigSubPacket> configList, SensorTuningParams result, bool production = false)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Derived classes may need to execute a few functions whenever there is a config change. To keep track of these changes,
        /// this function is registered as an event handler whenver there is a configuration change in the Configuration static
        /// class. The derived class should implement ConfigChangedHandler if it needs to keep track of config changes.
        /// </summary>
        /// <param name="sender">sender is the part of the config (such as touch config or private config).</param>
        /// <param name="e">Empty event args.</param>
        protected virtual void ConfigChangedHandler(object sender, EventArgs e)
        {
            List<byte> buffer = Configuration.TouchConfig.Encode();

            // When a calibration list exists, every entry is covered and the single
            // CalibrationTable is not.
            if (Configuration.CalibrationTableList.Count > 0)
            {
                for (int i = 0; i < Configuration.CalibrationTableList.Count; i++)
                {
                    buffer.AddRange(Configuration.CalibrationTableList[i].Encode());
                }
            }
            else
            {
                buffer.AddRange(Configuration.CalibrationTable.Encode());
            }

            buffer.AddRange(Configuration.PrivateConfig.Encode());
            buffer.AddRange(Configuration.LookupTableX.Encode());
            buffer.AddRange(Configuration.LookupTableY.Encode());

            if (Configuration.StylusLookupTableX != null)
            {
                buffer.AddRange(Configuration.StylusLookupTableX.Encode());
            }

            if (Configuration.StylusLookupTableY != null)
            {
                buffer.AddRange(Configuration.StylusLookupTableY.Encode());
            }

            // The CRC runs over touch config, the calibration tables, private config, lookup X/Y,
            // then the optional stylus tables. Changing this order changes the checksum shown for
            // the device.
            ushort checksum = _crc16.Calculate(buffer);

            // The checksum is shown as four uppercase hex digits, for example 0x1A2B as "1A2B".
            TouchDevice.ConfigCrcValue = string.Format("{0:X4}", checksum);
        }
        /// <summary>
        /// The inherited class can overload this function to build a command.
        /// </summary>
        /// <param name="cmdID">The command to be built</param>
        /// <param name="cmdData">the command data</param>
        /// <param name="expectedReportID">Respond report ID of the command, it can be used to wait for the respond.</param>
        /// <returns>the built command some inherited class may return null if it don't support this command</returns>
        public virtual List<byte> BuildCmd(int cmdID, List<short> cmdData, ref int expectedReportID)
        {
            expectedReportID = 0;

            if (Enum.IsDefined(typeof(MTPCommandID), cmdID))
            {
                MTPCommandID cid = (MTPCommandID)Enum.ToObject(typeof(MTPCommandID), cmdID);

                if (IsCommandSupported(cid))
                {
                    expectedReportID = (int)_commands[cid].ExpectedReportID;

                    if (cmdData == null)
                    {
                        // With no data, the command is sent as ID plus a zero length word.
                        return new List<short>() { (short)cmdID, (short)0 }.ToByteList();
                    }

                    // A data size of -1 allows any length. Otherwise the data must match the
                    // registered size exactly in bytes, where each short counts as 2.
                    if (_commands[cid].CommandDataSize == -1 || cmdData.Count * sizeof(short) == _commands[cid].CommandDataSize)
                    {
                        List<short> buffer = new List<short>();
                        buffer.Add((short)cmdID);
                        // The length word counts shorts, not bytes.
                        buffer.Add((short)cmdData.Count);
                        buffer.AddRange(cmdData);
                        return buffer.ToByteList();
                    }
                    else
                    {
                        throw new ApplicationException(string.Format("{0}: Invalid command data size (ID:{1} Size: {2}", _version.ToString(), cmdID, cmdData.Count * sizeof(short)));
                    }
                }
            }

            // Undefined IDs and defined but unregistered IDs both end here with the same error.
            throw new ApplicationException(string.Format("{0}: Command 0x{1:X} is not supported", _version.ToString(), cmdID));
        }

        /// <summary>
        /// This function will convert a chip ID from integer to IC part number
        /// </summary>
        /// <param name="id">the chip ID integer decoded from firmware report</param>
        /// <param name="chipID">the chip ID</param>
        public static void DecodeChipIDAndRev(int id, ref ChipID chipID, ref string chipRev)
        {
            chipID = ChipID.Unknown;
            chipRev = "?";

            switch (id)
            {
                case 0x00:      // testing...
                case 0x55:      // ICO00
                    chipID = ChipID.MAX11871;
                    chipRev = "E";
                    break;
                case 0x57:      // ICO00
                    chipID = ChipID.MAX11871;
                    chipRev = "G";
                    break;

                case 0x72:      // 1st MCU Board, version 1
                    chipID = ChipID.MAX11874;
                    chipRev = "A";
                    break;
                case 0x73:      // 2nd MCU Board, version 2
                    chipID = ChipID.MAX11874;
                    chipRev = "B";
                    break;
                case 0x74:      // 3rd MCU Board, version 3
                    chipID = ChipID.MAX11876;
                    chipRev = "A";
                    break;
                case 0x75:      // 4th MCU Board, version 4
                    chipID = ChipID.MAX11876;
                    chipRev = "B";
                    break;
                case 0x76:      // 5th MCU Board, version 5
                    chipID = ChipID.MAX11874;
                    chipRev = "C";
                    break;
                case 0x78:      // 6th MCU Board, version 6
                    chipID = ChipID.MAX11876;
                    chipRev = "C";
                    break;
                case 0xC1:      // A4 CQ MCU Board.
                    chipID = ChipID.MAX11925;
                    chipRev = "A";
                    break;
                case 0x90:      // Maul v1 MCU Board.
                    chipID = ChipID.MAX11936;
                    chipRev = "A";
                    break;
                case 0x91:      // Maul v2.a MCU Board with Y510.
                    chipID = ChipID.QTC800T;
                    chipRev = "A";
                    break;
                case 0x92:      // Maul v2.b MCU Board with Y511.
                    chipID = ChipID.QTC800T;
                    chipRev = "B";
                    break;
                case 0xa1:      // Raijin v1 MCU Board
                    chipID = ChipID.QTC800S;
                    chipRev = "A";
                    break;
                case 0xa2:      // Raijin v2 MCU Board
                    chipID = ChipID.QTC800S;
                    chipRev = "B";
                    break;
                case 0xa3:      // Raijin v3 MCU Board
                    chipID = ChipID.QTC800S;
                    chipRev = "C";
                    break;

                case 0xb1:      // Takemikazuchi 240Hz MCU Board
                    chipID = ChipID.QTC800H;
                    chipRev = "A";
                    break;
                case 0xb2:      // Takemikazuchi 240Hz MCU Board
                    chipID = ChipID.QTC800H;
                    chipRev = "B";
                    break;
                case 0xb3:      // NUC 240Hz MCU Board
                    chipID = ChipID.QTC801S;
                    chipRev = "A";
                    break;

                case 0x10:      // Data Bridge module with MPP touch
                    chipID = ChipID.MTP;
                    chipRev = "A";
                    return;

                default:
                    break;
            }
        }

        /// <summary>
        /// This function verifies if the chip ID decoded from the firmware report is what we expect in the device configuration.
        /// This is useful for firmware evaluation so that each firmware can be downloaded to multiple boards without having to change configuration.
        /// It can be used to catch configuration error, such as selecting a wrong firmware for a specific chip.
        /// </summary>
        /// <param name="id">the chip ID integer decoded from firmware report</param>
        /// <param name="chipID">the expected chip ID</param>
        /// <returns></returns>
        public static bool VerifyChipID(int id, ChipID chipID)
        {
            switch (id)
            {
                case 0x00:  // Testing ...
                case 0x55:
                    return chipID == ChipID.MAX11871;

                case 0x57:
                    return chipID == ChipID.MAX11871;

                case 0x72:
                case 0x73:
                    return chipID == ChipID.MAX11874;

                case 0x74:
                case 0x75:
                case 0x78:
                    return chipID == ChipID.MAX11876;

                case 0x76:
                    return chipID == ChipID.MAX11874;

                case 0x10:
                    return true;

                case 0xc1:      // A4 CQ MCU Board.
                    return chipID == ChipID.MAX11925;

                case 0x90:      // Maul v1 MCU Board.
                    return chipID == ChipID.MAX11936;

                case 0x91:      // Maul v2.a MCU Board with Y510.
                case 0x92:      // Maul v2.b MCU Board with Y511.
                    return chipID == ChipID.QTC800T;

                case 0xa1:      // Raijin v1 MCU Board
                case 0xa2:      // Raijin v2 MCU Board
                case 0xa3:      // Raijin v3 MCU Board
                    return chipID == ChipID.QTC800S;

                case 0xb1:
                case 0xb2:
                    return chipID == ChipID.QTC800H;
                case 0xb3:
                     return chipID == ChipID.QTC801S;

                default:
                    break;
            }

            return false;
        }

        /// <summary>
        /// This function is used to obtain the firmware's protocol version.
        /// </summary>
        /// <param name="chipID">the chip ID which indicates the chip this firmware is downloaed to. If we cannot retrieve chip ID from the firmware report, the protocol version may be misinterepreted.
        ///  It is the caller's responsibility to make sure the correct chip ID is provided.</param>
        /// <param name="protocol">The 8-bit protocol version retrieved from firmware report</param>
        /// <returns></returns>
        public virtual ProtocolVersion DecodeProtocolVersion(ChipID chipID, int protocol)
        {
            ProtocolVersion version = ProtocolVersion.Unknown;
            // Only protocol numbers 4 through 8 map directly to enum values. Anything else is
            // reported as Unknown.
            if (protocol >= 4 && protocol <= 8)
            {
                version = (ProtocolVersion)Enum.ToObject(typeof(ProtocolVersion), protocol);
            }
            return version;
        }

        /// <summary>
        /// This function decodes the chip info report from firmware: chip ID, firmware version.
        /// </summary>
        /// <param name="report">the report bytes</param>
        /// <param name="chipID">the chip ID retrieved from report</param>
        /// <param name="chipRev">the chip revision ID (letter) retrieved from report</param>
        /// <returns></returns>
        public virtual bool DecodeChipInfo(List<byte> report, ref ChipID chipID, ref string chipRev, ref FourLevelVersion firmwareVersion)
        {
            bool retValue = false;

            try
            {
                MTPReportID reportID = GetReportID(report);
                if (reportID == MTPReportID.FirmwareVersion)
                {
                    // Firmware version layout: minor at byte 6, major at byte 7, protocol at byte
                    // 8, chip ID at byte 9, and an optional little-endian build at bytes 10-11.
                    firmwareVersion.Major    = report[7];
                    firmwareVersion.Minor    = report[6];
                    firmwareVersion.Protocol = report[8];
                    // The build number is read only when the report reaches 12 bytes. Shorter
                    // reports get build 0.
                    if (report.Count >= INDEX_START_OF_FINGER_ARRAYS)
                    {
                        firmwareVersion.Build = (ushort)((report[11] << 8) + report[10]);
                        if (firmwareVersion.Build == 128 && TouchDevice.BridgeVersionString.Contains("tormeVan"))
                        {
                            TouchDevice.BridgeVersionString = "MCU Board";
                        }
                    }
                    else
                    {
                        firmwareVersion.Build = 0;
                    }

                    // Unrecognised chip bytes leave ChipIdUnknown with revision "?", but the call
                    // still returns true.
                    DecodeChipIDAndRev(report[9], ref chipID, ref chipRev);
                    retValue = true;
                }
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to decode chip info: {0}", ex.Message);
            }
            return retValue;
        }

        /// <summary>
        /// This function decodes the power mode report
        /// </summary>
        /// <param name="report">the report bytes</param>
        /// <returns></returns>
        public virtual PowerMode DecodePowerMode(List<byte> report)
        {
            PowerMode retValue = PowerMode.Unknown;
            try
            {
                MTPReportID reportID = GetReportID(report);
                if (reportID == MTPReportID.PowerMode)
                {
                    int n = report.ToInt16(6);
                    if (Enum.IsDefined(typeof(PowerMode), n))
                    {
                        retValue = (PowerMode)Enum.ToObject(typeof(PowerMode), n);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to decode Power Mode: {0}", ex.Message);
            }

            return retValue;
        }

        /// <summary>
        /// This function decodes teh scan frequency report
        /// </summary>
        /// <param name="report"></param>
        /// <returns></returns>
        public virtual double DecodeScanFrequency(List<byte> report)
        {
            double frequency = 0;
            try
            {
                MTPReportID reportID = GetReportID(report);
                if (reportID == MTPReportID.ScanFrequency)
                {
                    short freq = report.ToInt16(6);
                    // The firmware sends tenths, so for example 605 becomes 60.5.
                    frequency = (double)freq / 10.0;
                }
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to decode Scan Frequency report: {0}", ex.Message);
            }
            return frequency;
        }

        /// <summary>
        /// This function checks if the report is touch report
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public virtual bool IsTouchReport(List<byte> bytes)
        {
            MTPReportID reportID = GetReportID(bytes);
            if (reportID == MTPReportID.TouchInfoBasic || reportID == MTPReportID.TouchInfoExtended) return true;
            return false;
        }

        public virtual bool IsStatusReport(List<byte> bytes)
        {
            MTPReportID reportID = GetReportID(bytes);
            if (reportID == MTPReportID.SystemStatus) return true;
            return false;
        }

        public virtual bool IsRawReport(List<byte> bytes)
        {
            MTPReportID reportID = GetReportID(bytes);
            if (reportID == MTPReportID.TouchRawImage) return true;
            return false;
        }

	    public uint DecodeCalibrationID(DataFrame frame)
	    {
		    // Only an 8-byte calibration-ID report is decoded, taking the little-endian word at
		    // bytes 6-7. Anything else returns 300.
		    if (frame.ReportID == MTPReportID.CalibIDReport && frame.Bytes.Count == 8)
		    {
			    return ((((uint)frame.Bytes[7]) << 8) + frame.Bytes[6]);
		    }
		    return 300;
	    }

        /// <summary>
        /// This function is used to decode any report received from the device. It memorize the report bytes in a DataFrame class based on the report type.
        /// </summary>
        /// <param name="buffer">report bytes</param>
        /// <param name="frame">a frame where to save new information (potentially overwriting existing information)</param>
        /// <returns>true if the report is sucessfully decoded</returns>
        public virtual bool DecodeFrame(List<byte> buffer, DataFrame frame)
        {
            try
            {
                // The buffer is copied before decoding, and all button, self-cap and touch state
                // is reset so that nothing from an earlier frame carries over.
                frame.Bytes.Clear();
                frame.Bytes.AddRange(buffer);

                // Clear old button information.
                frame.ButtonList.Clear();
                frame.LenOfButtonList2 = 0;
                frame.NumOfButtonScan = 1;
                frame.ButtonList2.Clear();
                frame.LenOfTxSelfCap = 0;
                frame.NumOfTxScanSelfCap = 0;
                frame.SelfCapTxData.Clear();
                frame.LenOfRxSelfCap = 0;
                frame.NumOfRxScanSelfCap = 0;
                frame.SelfCapRxData.Clear();
                frame.LenOfTxSelfCapButton = 0;
                frame.NumOfTxScanSelfCapButton = 0;
                frame.SelfCapTxButton.Clear();
                frame.LenOfRxSelfCapButton = 0;
                frame.NumOfRxScanSelfCapButton = 0;
                frame.SelfCapRxButton.Clear();
                frame.LenOfButtonNoise = 0;
                frame.NumOfScanButtonNoise = 0;
                frame.ButtonNoise.Clear();

                // Clear old touch information.
                frame.NumOfTouch = 0;
                // Clear old Scan Frequency information.
                frame.ScanFreq = 0;
                // Clear old TimeStamp
                frame.TimeStamp = DateTime.MinValue;
                Touch touch;
                touch = new Touch();
                // Every slot gets one shared empty Touch, not one per slot.
                for (int i = 0; i < frame.TouchList.Count; i++)
                {
                    frame.TouchList[i] = touch;
                }
                frame.ReportID = GetReportID(buffer);
                if (frame.ReportID == MTPReportID.TouchInfoBasic || frame.ReportID == MTPReportID.TouchInfoExtended)
                {
                    frame.FrameType = DataFrame.Type.Touch;
                    return DecodeTouchReport(buffer, frame);
                }
                else if (frame.ReportID == MTPReportID.TouchRawImage ||
                         frame.ReportID == MTPReportID.TouchRawImageStage0 ||
                         frame.ReportID == MTPReportID.TouchRawImageStage1 ||
                         frame.ReportID == MTPReportID.TouchRawImageStage2 ||
                         frame.ReportID == MTPReportID.TouchRawImageStage3 ||
                         frame.ReportID == MTPReportID.TouchRawImageStage4 ||
                         frame.ReportID == MTPReportID.TouchRawImageStage5 ||
                         frame.ReportID == MTPReportID.TouchRawImageStage6 ||
                         frame.ReportID == MTPReportID.TouchRawImageStage7 ||
                         frame.ReportID == MTPReportID.TouchDiffRawImage
                    )
                {
                    frame.FrameType = DataFrame.Type.Raw;
                    bool isDiffMatrix = false;
                    // Only stage 8 is treated as a difference matrix, which is one row and one
                    // column smaller.
                    if (frame.ReportID == MTPReportID.TouchDiffRawImage)
                    {
                        isDiffMatrix = true;
                    }
                    return DecodeRawReport(buffer, frame, isDiffMatrix);
                }
                else if (frame.ReportID == MTPReportID.UnknownReport)
                {
                    frame.FrameType = DataFrame.Type.Unknown;
                    return false;
                }
                else
                {
                    frame.FrameType = DataFrame.Type.Report;
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.AddError(ex.Message);
            }
            // Any exception leaves the frame marked unknown.
            frame.ReportID = MTPReportID.UnknownReport;
            return false;
        }

        /// <summary>
        /// This function retrieves report ID from a report received from the device
        /// </summary>
        /// <param name="bytes">report bytes</param>
        /// <param name="len">length of report in bytes</param>
        /// <returns></returns>
        public virtual MTPReportID GetReportID(byte[] bytes, int len)
        {
            if (len >= MIN_REPORT_SIZE_IN_BYTES)
            {
                // Header layout in little-endian int16 words: bytes 2-3 hold the report ID, bytes
                // 4-5 hold the payload length in words. The total size must be exactly 6 header
                // bytes plus the payload. For example, a length of 2 needs 10 bytes.
                int reportID = BitConverter.ToInt16(bytes, 2);
                int lengthOfReport = BitConverter.ToInt16(bytes, 4) * 2;
                if (len == (lengthOfReport + MIN_REPORT_SIZE_IN_BYTES))
                {
                    return Report.Int2ReportID(reportID);
                }
            }
            return MTPReportID.UnknownReport;
        }

        /// <summary>
        /// This function retrieves report ID from a report received from the device
        /// </summary>
        /// <param name="bytes">report bytes</param>
        /// <returns></returns>
        public virtual MTPReportID GetReportID(List<byte> bytes)
        {
            if (bytes.Count >= MIN_REPORT_SIZE_IN_BYTES)
            {
                // Same size rule as the array overload. A buffer that is truncated or too long
                // returns RID_UNKNOWN instead of a misread ID.
                int reportID = bytes.ToInt16(2);
                int lengthOfReport = bytes.ToInt16(4) * 2;
                if (bytes.Count == (lengthOfReport + MIN_REPORT_SIZE_IN_BYTES))
                {
                    return Report.Int2ReportID(reportID);
                }
            }
            return MTPReportID.UnknownReport;
        }

        public virtual int GetXResolution()
        {
            return Configuration.TouchConfig.Range.ValueX; ;
        }

        public virtual int GetYResolution()
        {
            return Configuration.TouchConfig.Range.ValueY;
        }

        /// <summary>
        /// This function decode touch reports received from the device.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="frame"></param>
        /// <returns></returns>
        protected virtual bool DecodeTouchReport(List<byte> buffer, DataFrame frame)
        {
            int fingerStructSize = 0;
            int maxNumOfTouch = 0;
            Touch touch;
            touch = new Touch();
            
            if (frame.ReportID == MTPReportID.TouchInfoBasic)
            {
                fingerStructSize = FINGER_TOUCH_BASIC_STRUCTURE_SIZE;
            }
            else if (frame.ReportID == MTPReportID.TouchInfoExtended)
            {
                fingerStructSize = FINGER_TOUCH_EXTENDED_STRUCTURE_SIZE;
            }

            if (fingerStructSize > 0)
            {
                // The low nibble of byte 6 is the touch count, so the 20 check below can never
                // fail for a 4-bit value.
                maxNumOfTouch = buffer[6] & 0x0F;
                // The frame counter is little-endian in bytes 10-11.
                frame.FrameCount = (uint)buffer[10] + ((uint)buffer[11] << 8);
                if (maxNumOfTouch <= 20)
                {
                    frame.NumOfTouch = maxNumOfTouch;

                    for (int i = 0; i < maxNumOfTouch; i++)
                    {
                        // Finger records start at byte 12, one fixed-size record per touch. For
                        // example, the second extended touch starts at 12 + 24 = 36.
                        int startIndex = i * fingerStructSize + INDEX_START_OF_FINGER_ARRAYS;
                        touch.ID = buffer[startIndex] & 0x0F;
                        // Bits 0-12 carry the coordinate and bit 15 carries the reverse flag
                        // decoded below.
                        touch.X = (ushort)(buffer.ToInt16(startIndex + 2) & 0x1FFF);
                        touch.Y = (ushort)(buffer.ToInt16(startIndex + 4) & 0x1FFF);
                        touch.Z = buffer.ToUInt16(startIndex + 6);

                        // Decode Reverse
                        touch.XReverse = (((buffer.ToInt16(startIndex + 2) & (1 << 15)) == 0) ? 0 : 1);
                        touch.YReverse = (((buffer.ToInt16(startIndex + 4) & (1 << 15)) == 0) ? 0 : 1);

                        // Bit 6 through 7 are storing BIX status
                        // Bit 6  => 1 finger pressed 0 Finger up  (Tip switch)
                        // Bit 7  => 1 Contact detected 0  No Contact
                        touch.TouchStatus = ((uint)(buffer[6] >> 4) & 0x0f);

                        // Touch is a value type, so each slot written here keeps its own copy of
                        // the finger decoded. The touch ID indexes TouchList directly and must be
                        // within its size.
                        frame.TouchList[touch.ID] = touch;
                    }
                    
                    // The low nibble of byte 8 holds four button states, one bit each. For
                    // example, 0x5 sets buttons 0 and 2.
                    int temp = buffer[8] & 0x0F;
                    // The list is rebuilt only if it does not already have exactly four entries.
                    // Otherwise the entries are updated in place.
                    if (frame.ButtonList.Count != 4)
                    {
                        frame.ButtonList.Clear();
                        frame.ButtonList.Add(temp & 0x0001);
                        frame.ButtonList.Add((temp >> 1) & 0x0001);
                        frame.ButtonList.Add((temp >> 2) & 0x0001);
                        frame.ButtonList.Add((temp >> 3) & 0x0001);
                    }
                    else
                    {
                        frame.ButtonList[0] = temp & 0x0001;
                        frame.ButtonList[1] = (temp >> 1) & 0x0001;
                        frame.ButtonList[2] = (temp >> 2) & 0x0001;
                        frame.ButtonList[3] = (temp >> 3) & 0x0001;
                    }

                    return true;
                }
                else
                {
                    frame.ReportID = MTPReportID.UnknownReport;
                }
            }
            return false;
        }

        /// <summary>
        /// Rebuilds a tx-by-channel matrix from a frame where the firmware packed sense and drive
        /// channels into separate blocks. key1 marks sense channels and key2 marks drive channels,
        /// one bit per channel. max and min are widened, not reset, so the caller must seed them.
        /// </summary>
        protected void FillSenseMatrix(List<byte> image, List<List<Pixel>> matrix, uint key1, uint key2, int txCount, int rxCount, List<Channels> rxSeq, ref int max, ref int min)
        {
            List<int> data = new List<int>();
            for (int txI = 0; txI < txCount; txI++)
            {
                for (int rxI = 0; rxI < rxCount; rxI++)
                {
                    // Pixels are little-endian int16 values that start at byte 10 of the image,
                    // stored tx-major: the value for (tx, rx) sits at offset 10 + 2*(tx*rxCount +
                    // rx). For example, with rxCount 8, pixel (1, 2) is at 10 + 2*10 = 30.
                    int val = image.ToInt16(10 + 2 * (txI * rxCount + rxI));
                    data.Add(val);
                }
            }

            int numOfSenseCh = 0;
            int numOfDriveCh = 0;
            List<int> senseChList = new List<int>();
            List<int> driveChList = new List<int>();
            // Only the low 12 bits of each key are read as channels 0..11 in the first pass. Any
            // higher channels come from key bits 16 and up, after the skip below.
            int numOfWords = (rxCount > 12) ? 12 : rxCount;
            int stepOfWords;
            if (rxCount > 12)
            {
                // When rxCount > 12, this loop bound lets the second pass read key bits
                // 16..(rxCount+3). Those map to channels 12..rxCount-1. For example, rxCount 20
                // gives stepOfWords 24, so bits 16..23 become channels 12..19.
                stepOfWords = 16 + (rxCount - 12);
            }
            else
            {
                stepOfWords = 0;
            }

            for (int i = 0; i < numOfWords; i++)
            {
                if ((key1 & 0x00000001) != 0)
                {
                    numOfSenseCh++;
                    senseChList.Add(i);
                }
                key1 >>= 1;
                if ((key2 & 0x00000001) != 0)
                {
                    numOfDriveCh++;
                    driveChList.Add(i);
                }
                key2 >>= 1;
            }

            // This skips key bits 12..15 so the next bit read is bit 16. It only lines up when the
            // first pass consumed exactly 12 bits, which means rxCount >= 12.
            key1 >>= 4;
            key2 >>= 4;

            for (int i = 16; i < stepOfWords; i++)
            {
                if ((key1 & 0x00000001) != 0)
                {
                    numOfSenseCh++;
                    // Subtracting 4 maps key bit 16 back to channel 12, removing the 4-bit gap
                    // skipped above.
                    senseChList.Add(i - 4);
                }
                key1 >>= 1;
                if ((key2 & 0x00000001) != 0)
                {
                    numOfDriveCh++;
                    driveChList.Add(i - 4);
                }
                key2 >>= 1;
            }

            List<List<int>> recoveredMatrix = new List<List<int>>();
            for (int a = 0; a < txCount; a++)
            {
                List<int> temp = new List<int>();
                for (int b = 0; b < rxSeq.Count; b++)
                {
                    temp.Add(0);
                }
                recoveredMatrix.Add(temp);
            }

            // In the data, all sense-channel columns for every tx row come first. The
            // drive-channel columns for every tx row follow them. Each set is scattered back to
            // its channel index here.
            for (int txI = 0; txI < txCount; txI++)
            {
                for (int senseI = 0; senseI < numOfSenseCh; senseI++)
                {
                    // Index into the sense block, which holds txCount * numOfSenseCh values in row
                    // order.
                    recoveredMatrix[txI][senseChList[senseI]] = data[txI * numOfSenseCh + senseI];
                }
                for (int driveI = 0; driveI < numOfDriveCh; driveI++)
                {
                    // The drive block starts after the whole sense block, at numOfSenseCh *
                    // txCount.
                    recoveredMatrix[txI][driveChList[driveI]] = data[numOfSenseCh * txCount + txI * numOfDriveCh + driveI];
                }
            }

            for (int txI = 0; txI < txCount; txI++)
            {
                for (int rxI = 0; rxI < rxCount; rxI++)
                {
                    int value;
                    if (TouchDevice.RxOrder != null)
                    {
                        // The value is negated so it has the same sign as the other decode paths.
                        // RxOrder remaps the display column to the recovered channel.
                        value = -recoveredMatrix[txI][TouchDevice.RxOrder[rxI]];
                    }
                    else
                    {
                        value = -recoveredMatrix[txI][rxI];
                    }
                    matrix[txI][rxI].Value = value;
                    if (value > max)
                    {
                        max = value;
                    }
                    if (value < min)
                    {
                        min = value;
                    }
                }
            }
        }

	    /// <summary>
	    /// Fills matrix from the raw image and widens max/min. The matrix sets both dimensions and
	    /// must have at least one row. mode -1 is a full-frame decode with row and column
	    /// reordering. mode 0 and 1 are the dual-matrix layouts, where only rows below
	    /// subRegionHeight are read and the rest are zero.
	    /// </summary>
	    protected void FillMatrix(List<byte> image, List<List<Pixel>> matrix, int mode, int subRegionHeight, ref int max, ref int min, bool reorderDrive, bool bParseUInt16 = false)
	    {
		    int txCount = matrix.Count;
		    int rxCount = matrix[0].Count;

		    if (mode == -1)          // mode -1 == MFD mode, mode 0 == Dual Matrix mode interleaved, mode 1 == Dual Matrix mode non-interleaved
		    {
			    for (int txI = 0; txI < txCount; txI++)
			    {
				    for (int rxI = 0; rxI < rxCount; rxI++)
				    {
					    int valRx = rxI;
					    int valTx = txI;

					    if (TouchDevice.RxOrder != null)
					    {
						    valRx = TouchDevice.RxOrder[rxI];
					    }
					    else if (!TouchDevice.IsColSeqIncrease)
					    {
						    // With no explicit RxOrder, a decreasing column sequence is handled by
						    // reading columns mirrored. For example, with 10 columns, column 0
						    // reads source 9.
						    valRx = (rxCount - 1) - rxI;
					    }

					    if (TouchDevice.TxOrder != null)
					    {
						    // The TxOrder remap is applied only when the caller asks for it, even
						    // if TxOrder is set.
						    if (reorderDrive)
						    {
							    valTx = TouchDevice.TxOrder[txI];
						    }
					    }

					    int val;
					    if (!bParseUInt16)
					    {
						    val = image.ToInt16(10 + 2 * (valTx * rxCount + valRx));
					    }
					    else
					    {
                            val = image.ToUInt16(10 + 2 * (valTx * rxCount + valRx));
					    }
					    // In these two power modes the firmware reports values with the opposite
					    // sign, so they are flipped here to keep the same polarity.
					    if (TouchDevice.PowerMode == PowerMode.Drive || TouchDevice.PowerMode == PowerMode.Sense)
					    {
						    val = -val;
					    }
					    matrix[txI][rxI].Value = val;

					    if (val > max)
					    {
						    max = val;
					    }
					    if (val < min)
					    {
						    min = val;
					    }
				    }
			    }
		    }
		    else
		    {
			    int val = 0;

			    for (int driverI = 0; driverI < txCount; driverI++)
			    {
				    for (int receiverI = 0; receiverI < rxCount; receiverI++)
				    {
					    int rxI = receiverI;
					    int txI = driverI;

					    if (TouchDevice.RxOrder != null)
					    {
						    rxI = TouchDevice.RxOrder[receiverI];
					    }

					    if (TouchDevice.TxOrder != null)
					    {
						    if (reorderDrive)
						    {
							    txI = TouchDevice.TxOrder[driverI];
						    }
					    }


					    // Rows at or beyond the sub-region height carry no sensed data in this
					    // frame. They are filled with 0 and still count toward max/min.
					    if (driverI < subRegionHeight)
					    {
                            val = image.ToInt16(10 + 2 * (txI * rxCount + rxI));
					    }
					    else
					    {
						    val = 0;
					    }
					    if (mode == 0)
					    {
						    matrix[driverI][receiverI].Value = val;
					    }
					    else
					    {
						    // In non-interleaved dual-matrix mode, each source row holds two
						    // half-width regions side by side. The right half goes to the next
						    // output row. For example, with rxCount 20, column 13 lands in row
						    // 2*driverI+1, column 3.
						    int region = (receiverI >= (rxCount / 2)) ? 1 : 0;
						    int x = receiverI % (rxCount / 2);
						    // This guard drops the second region of the last source row when
						    // txCount is odd.
						    if ((2 * driverI + region) < txCount)
						    {
							    matrix[2 * driverI + region][x].Value = val;
						    }
					    }

					    if (val > max)
					    {
						    max = val;
					    }
					    if (val < min)
					    {
						    min = val;
					    }
				    }
			    }
		    }
	    }

	    /// <summary>
	    /// Expands a matrix that holds only the populated drive rows into a full TxCount-row
	    /// matrix. It places each row at its TxArray.Number position. An entry with Number 255 has
	    /// no row in matrixA and is left zero.
	    /// </summary>
	    private List<List<Pixel>> BuildDriveMatrix(List<List<Pixel>> matrixA)
	    {
		    int counter = 0;
		    List<List<int>> library = new List<List<int>>();

		    int tx = TouchDevice.Configuration.TouchConfig.TxCount;
		    int rx = TouchDevice.Configuration.TouchConfig.RxCount;
		    List<Channels> txArray = TouchDevice.Configuration.TouchConfig.TxArray;

		    // Read frame.Raw to create MFD library
		    for (int i = 0; i < txArray.Count; i++)
		    {
			    if (txArray[i].Number == 255)
			    {
				    // A placeholder keeps library indices aligned with txArray indices, so that
				    // library[i] matches txArray[i] below.
				    library.Add(null);
			    }
			    else
			    {
				    // open new driver drive vector
				    List<int> driveVector = new List<int>();

				    // read all sense values in vector
				    for (int rxI = 0; rxI < matrixA[counter].Count; rxI++)
				    {
					    driveVector.Add(matrixA[counter][rxI].Value);
				    }

				    // .. counter for frame.Raw data
				    counter++;
				    // .. add the drive vector to the library
				    library.Add(driveVector);
			    }
		    }

		    // Create matrix
		    List<List<Pixel>> matrixB = new List<List<Pixel>>();
		    for (int txI = 0; txI < tx; txI++)
		    {
			    matrixB.Add(new List<Pixel>());
			    for (int rxI = 0; rxI < rx; rxI++)
			    {
				    matrixB[txI].Add(new Pixel());
			    }
		    }

		    // read Mot full drive up in frame.MFD FW has empty slots
		    for (int i = 0; i < txArray.Count; i++)
		    {
			    if (txArray[i].Number != 255)
			    {
				    for (int j = 0; j < matrixA[0].Count; j++)
				    {
					    // txArray[i].Number is the destination row. library[i] cannot be null here
					    // because it was only null where Number is 255.
					    matrixB[txArray[i].Number][j].Value = library[i][j];
				    }

			    }
		    }

		    return matrixB;                 
    }

	    /// <summary>
	    /// This is used to decode Raw Image reports
	    /// </summary>
	    /// <param name="buffer"></param>
	    /// <param name="frame"></param>
	    /// <returns></returns>
	    protected virtual bool DecodeRawReport(List<byte> buffer, DataFrame frame, bool isDiffMatrix)
	    {
		    // All raw-stage variants, including the diff stage, are stored under the single
		    // raw-image report ID once decoding starts.
		    frame.ReportID = MTPReportID.TouchRawImage;
		    int driverCount   = Configuration.TouchConfig.TxCount;
		    int receiverCount = Configuration.TouchConfig.RxCount;
		    int max = Int32.MinValue;
		    int min = Int32.MaxValue;
		    int subRegionSensingHeight = -1;
		    int tesselationDrivers = -1;

		    if (isDiffMatrix)
		    {
			    // A difference matrix has one fewer row and one fewer column than the configured
			    // sensor.
			    driverCount--;
			    receiverCount--;
		    }

		    /** Check unexpected data received from device in Raw frame.
		    When regular transmission of Raw image report fails during touch enumeration, the device will send error 
		    report 42 (0x002A) of 240 bytes, which overflows the allocated memory for Raw status report. If we decode 
		    the "report" as raw image, errors will occur.
		    When memory block is filled up using hardcoded driverCount.receiverCount value, we check the actual 
		    size of the report being received. We find the value for end of sensing drivers, and number of tesselation drivers 
		    after the end of sensing. We find true SensorCount by their sum.
		    Finally, we call FillMatrix() with the new parameters.
		    This method is only called when we find a mismatch between the expected and received Raw image size.
		    */
		    if (buffer.Count < driverCount * receiverCount * 2 + 10)
		    {
			    // The length field at bytes 4-5 counts 16-bit words. Subtracting 2 gives the pixel
			    // count. For example, a field of 162 with 16 columns gives 160 pixels, which is 10
			    // tesselation rows.
			    int actualSensorCount = buffer.ToInt16(4) - 2;
			    // A short frame is accepted only if it holds a whole number of rows and fewer
			    // pixels than the full sensor. Anything else, such as an error report arriving in
			    // place of a frame, is rejected.
			    bool isImagerCountMatched = actualSensorCount < receiverCount * driverCount && actualSensorCount % receiverCount == 0;
			    // The top bits of the status byte give the sub-region sensing height. Setting this
			    // also turns FillMatrix away from mode -1, because this value becomes the mode
			    // argument.
			    subRegionSensingHeight = buffer[6] >> 3;
			    tesselationDrivers = actualSensorCount / receiverCount;
			    if (!isImagerCountMatched)
			    {
				    Logger.AddError("Corrupted raw frame: row count or column count mismatch (expect row count: {0}; column count: {1})", driverCount, receiverCount);
				    return false;
			    }
		    }

		    /// Mark this "RAW IMAGE" with its correct type
		    UInt16 bytePerPixel = buffer.ToUInt16(0);
		    // A value of 1 in the first word marks the frame as unsigned 16-bit pixels. Any other
		    // value is decoded as signed.
		    if (bytePerPixel == 1)
		    {
			    frame.UseUInt16 = true;
		    }
		    else
		    {
			    frame.UseUInt16 = false;
		    }
		    frame.FrameCount = buffer.ToUInt16(8);
		    frame.RawData.Status = buffer[6];

			frame.RawData.CalibrationID = buffer[7];

		    // The matrix is reallocated only when the dimensions change, so the existing Pixel
		    // objects are reused across frames of the same size.
		    if ((frame.RawData.TxCount != driverCount) || (frame.RawData.RxCount != receiverCount))
		    {
			    frame.RawData.Matrix = new List<List<Pixel>>();
			    for (int driverIndex = 0; driverIndex < driverCount; driverIndex++)
			    {
				    List<Pixel> row = new List<Pixel>();
				    for (int receiverIndex = 0; receiverIndex < receiverCount; receiverIndex++)
				    {
					    row.Add(new Pixel());
				    }
				    frame.RawData.Matrix.Add(row);
			    }
		    }

		    if (TouchDevice.ProtocolVersion < ProtocolVersion.TouchImager)
		    {
			    if (TouchDevice.PowerMode == PowerMode.Sense ||
			        TouchDevice.PowerMode == PowerMode.SenseOffset)
			    {
				    FillSenseMatrix(buffer, frame.RawData.Matrix, TouchDevice.SensePattern1, TouchDevice.SensePattern2, TouchDevice.Configuration.TouchConfig.TxCount, TouchDevice.Configuration.TouchConfig.RxCount, TouchDevice.Configuration.TouchConfig.RxArray, ref max, ref min);
			    }
			    else
			    {
				    // Drive rows are reordered only in static mutual-capacitance mode.
				    FillMatrix(buffer, frame.RawData.Matrix, subRegionSensingHeight, tesselationDrivers, ref max, ref min, (TouchDevice.PowerMode == PowerMode.Drive), false);
			    }
			    frame.RawData.MaxRawPixelValue = max;
			    frame.RawData.MinRawPixelValue = min;
		    }
		    else
		    {
			    FillMatrix(buffer, frame.RawData.Matrix, subRegionSensingHeight, tesselationDrivers, ref max, ref min, false, frame.UseUInt16);
			    frame.RawData.MaxRawPixelValue = max;
			    frame.RawData.MinRawPixelValue = min;
		    }
		
		    // Calculate NormalizedValue of each cell in frame.Raw.Matrix
		    for (int driverIndex = 0; driverIndex < driverCount; driverIndex++)
		    {
			    for (int receiverIndex = 0; receiverIndex < receiverCount; receiverIndex++)
			    {
				    int pixelValue = frame.RawData.Matrix[driverIndex][receiverIndex].Value;
				    if (TouchDevice.HeatMapDynamicRange)
				    {
					    // In addition of NormalizedValue, filter cells with value below 80 to zero.
                        if (pixelValue < 80)
					    {
						    frame.RawData.Matrix[driverIndex][receiverIndex].NormalizedValue = 0;
					    }
					    else
					    {
						    frame.RawData.Matrix[driverIndex][receiverIndex].NormalizedValue = ((double)pixelValue - (double)min) / (double)(max - min);
					    }
				    }
				    else
				    {
					    // With a fixed range, values are scaled against the device's heat-map
					    // limits and clamped to 0..1. For example, with limits 100..600, a value
					    // of 350 becomes 0.5.
					    double normalizedValue = (double)(pixelValue - TouchDevice.HeatMapMin) / (double)(TouchDevice.HeatMapMax - TouchDevice.HeatMapMin);
					    if (normalizedValue < 0) normalizedValue = 0;
					    if (normalizedValue > 1.0) normalizedValue = 1.0;
					    frame.RawData.Matrix[driverIndex][receiverIndex].NormalizedValue = normalizedValue;
				    }
			    }
		    }

		    ExtractButtonDataFromRawFrame(buffer, frame);

		    return true;
	    }
    	
	    /// <summary>
	    /// This function will extract raw frame pixel values at the offset of discrete buttons. 
	    /// </summary>
	    /// <param name="buffer"></param>
	    /// <param name="frame"></param>
	    protected virtual void ExtractButtonDataFromRawFrame(List<byte> buffer, DataFrame frame)
	    {
		    int numOfDiscreteButtons = TouchDevice.NumOfButtons;
		    int numOfDrive = Configuration.TouchConfig.TxCount;
		    int numOfSense = Configuration.TouchConfig.RxCount;
		    // When the frame is exactly the pixel area plus one 16-bit word per button, the button
		    // values are read from that trailing block in order.
		    if (buffer.Count == (10 + numOfDrive * numOfSense * 2 + numOfDiscreteButtons * 2))
		    {
			    for (int i = 0; i < numOfDiscreteButtons; i++)
			    {
				    int index = 10 + 2 * (numOfSense * numOfDrive + i);
                    frame.ButtonList.Add(buffer.ToInt16(index));
			    }
			    return;
		    }

		    // Turns out for PHX2 button reporting in raw image, DriveChannel in PHX2 Discrete Button info indicates the Sense Channel 
		    // in frame.Raw image, SenseChannel in PHX2 Discrete Button info indicates the Drive Channel from frame.Raw image
		    if (Support.IsImagerID(TouchDevice.ChipID))
		    {
			    for (int i = 0; i < numOfDiscreteButtons; i++)
			    {
				    // Bits 8-14 of the button number hold a 1-based channel, and bits 0-7 hold the
				    // other one. Subtracting 1 makes each 0-based. A channel field of 0 gives -1,
				    // which matches no array entry.
				    int targetSenseChannel = (TouchDevice.Configuration.TouchConfig.DiscreteButtons[i].Number >> 8 & 0x7F) - 1;    // Drive Channel or Button Row based on frame.Button.FrameBased
				    int targetDriveChannel = (TouchDevice.Configuration.TouchConfig.DiscreteButtons[i].Number & 0x7F) - 1;           // Sense Channel or Button Column based on frame.Button.FrameBased
				    int senseColumnInFrame = -1;
				    int driveRowInFrame = -1;

				    foreach (Channels drive in TouchDevice.Configuration.TouchConfig.TxArray)
				    {
					    if (drive.Channel == targetSenseChannel && drive.Number != 255)
					    {
						    driveRowInFrame = drive.Number;
						    break;
					    }
				    }

				    foreach (Channels sense in TouchDevice.Configuration.TouchConfig.RxArray)
				    {
					    if (sense.Channel == targetDriveChannel && sense.Number != 255)
					    {
						    senseColumnInFrame = sense.Number;
						    break;
					    }
				    }

				    // A button is added only when both channels map to a populated row and column.
				    // Otherwise it is skipped, so ButtonList can be shorter than the button count.
				    if (senseColumnInFrame >= 0 && driveRowInFrame >= 0)
				    {
					    // This reads the matrix just filled above, so button extraction must run
					    // after the raw decode.
					    frame.ButtonList.Add(frame.RawData.Matrix[driveRowInFrame][senseColumnInFrame].Value);
				    }
			    }
		    }
	    }
        #endregion
        #region Command-Report Control
        public string GetCommandDescription(int cmdID)
        {
            MTPCommandID cid = Command.Int2CmdID(cmdID);
            return GetCommandDescription(cid);
        }

        public string GetCommandDescription(MTPCommandID cmdID)
        {
            string description = "Unknown command";

            if (IsCommandSupported(cmdID))
            {
                description = _commands[cmdID].Description;
            }
            return description;
        }

        public int GetCommandSize(int cmdID)
        {
            int size = 0;
            MTPCommandID cid = Command.Int2CmdID(cmdID);

            if (IsCommandSupported(cid))
            {
                size = _commands[cid].CommandDataSize;
            }
            return size;
        }

        public bool IsCommandSupported(MTPCommandID ID)
        {
            if (_commands.ContainsKey(ID))
            {
                return true;
            }
            return false;
        }

        public string GetReportDescription(int reportID)
        {
            MTPReportID rid = Report.Int2ReportID(reportID);
            return GetReportDescription(rid);
        }

        public string GetReportDescription(MTPReportID reportID)
        {
            string description = "Unknown report";

            if (IsReportSupported(reportID))
            {
                description = _reports[reportID].Description;
            }
            return description;
        }

        public bool IsReportSupported(MTPReportID ID)
        {
            if (_reports.ContainsKey(ID))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// This function can be used by derived class to modify existing commands or add new commands
        /// </summary>
        /// <param name="cmd">The command to be added.</param>
        protected void AddOrReplaceCommand(Command cmd)
        {
            if (_commands.ContainsKey(cmd.ID))
            {
                _commands[cmd.ID] = cmd;
            }
            else
            {
                _commands.Add(cmd.ID, cmd);
            }
        }

        /// <summary>
        /// This function can be used by derived class to modify existing reports or add new reports.
        /// </summary>
        /// <param name="report">The report to be added.</param>
        protected void AddOrReplaceReport(Report report)
        {
            if (_reports.ContainsKey(report.ID))
            {
                _reports[report.ID] = report;
            }
            else
            {
                _reports.Add(report.ID, report);
            }
        }


        /// <summary>
        /// This function can be used by derived class to remove commands that are not supported by this protocol.
        /// </summary>
        /// <param name="cmd">The command to be removed.</param>
        protected void RemoveCommand(Command cmd)
        {
            if (_commands.ContainsKey(cmd.ID))
            {
                _commands.Remove(cmd.ID);
            }
        }

        /// <summary>
        /// This function can be used by derived class to remove reports that are not supported by this protocol.
        /// </summary>
        /// <param name="report">The report to be removed.</param>
        protected void RemoveReport(Report report)
        {
            if (_reports.ContainsKey(report.ID))
            {
                _reports.Remove(report.ID);
            }
        }

        /// <summary>
        /// This function is used to init valid reports and commands
        /// </summary>
        private void InitReportsAndCommands()
        {
            try
            {
                AddReport(MTPReportID.TouchConfig, 84, "Touch Configuration");
                AddReport(MTPReportID.PrivateConfig, 46, "Private Configuration");
                AddReport(MTPReportID.CalibrationData, 100, "Calibration Table");
                AddReport(MTPReportID.LookupTable, 18, "Lookup Table");
			
                AddReport(MTPReportID.TouchInfoBasic, -1, "Touch Report Basic");
                AddReport(MTPReportID.TouchInfoExtended, -1, "Touch Report Extended");
                AddReport(MTPReportID.TouchRawImage, -1, "Touch Raw Image");
                AddReport(MTPReportID.TouchRawImageStage0, -1, "Touch Raw Image Stage 0");
                AddReport(MTPReportID.TouchRawImageStage1, -1, "Touch Raw Image Stage 1");
                AddReport(MTPReportID.TouchRawImageStage2, -1, "Touch Raw Image Stage 2");
                AddReport(MTPReportID.TouchRawImageStage3, -1, "Touch Raw Image Stage 3");
                AddReport(MTPReportID.TouchRawImageStage4, -1, "Touch Raw Image Stage 4");
                AddReport(MTPReportID.TouchRawImageStage5, -1, "Touch Raw Image Stage 5");
                AddReport(MTPReportID.TouchRawImageStage6, -1, "Touch Raw Image Stage 6");
                AddReport(MTPReportID.TouchRawImageStage7, -1, "Touch Raw Image Stage 7");

                AddReport(MTPReportID.TouchReportMode, 2, "Touch Report Mode");
                AddReport(MTPReportID.PowerMode, 2, "Power Mode");
                AddReport(MTPReportID.SysInfo, 0x0C, "System Info");

                AddReport(MTPReportID.SystemStatus, 2, "System Status");
                AddReport(MTPReportID.BaseLine, 2, "Baseline");
                AddReport(MTPReportID.FirmwareVersion, 4, "Firmware Version");
                AddReport(MTPReportID.ScanFrequency, 2, "Scan Frequency");
			    AddReport(MTPReportID.CalibIDReport, 2, "Calibration ID Report");
                AddReport(MTPReportID.CfgFilePath, -1, "Configuration File Path"); //Disc_Driver: Get_Cfg_File_Path cmd.
    			AddReport(MTPReportID.InvalidCommand, 0, "Chip Received Unknown Command");

                AddCommand(MTPCommandID.EnterSensorTuningMode, "Enter Sensor Tuning Mode", 2, MTPReportID.UnknownReport);
                // Set-command sizes come from the registered report sizes, so every report must be
                // added before the commands that use it. Any exception, such as a duplicate key,
                // stops registration at that point and is only logged.
                AddCommand(MTPCommandID.SetTouchConfig, "Set Touch Configuration", _reports[MTPReportID.TouchConfig].SizeInBytes, MTPReportID.UnknownReport);
                AddCommand(MTPCommandID.GetTouchConfig, "Get Touch Configuration", 0, MTPReportID.TouchConfig);
                AddCommand(MTPCommandID.SetCalibrationData, "Set Calibration Table", _reports[MTPReportID.CalibrationData].SizeInBytes, MTPReportID.UnknownReport);
                AddCommand(MTPCommandID.GetCalibrationData, "Get Calibration Table", 0, MTPReportID.CalibrationData);
                AddCommand(MTPCommandID.SetPrivateConfig, "Set Private Configuration", _reports[MTPReportID.PrivateConfig].SizeInBytes, MTPReportID.UnknownReport);
                AddCommand(MTPCommandID.GetPrivateConfig, "Get Private Configuration", 0, MTPReportID.PrivateConfig);
                AddCommand(MTPCommandID.SetLookupTable, "Set Lookup Table", _reports[MTPReportID.LookupTable].SizeInBytes, MTPReportID.UnknownReport);
                AddCommand(MTPCommandID.GetLookupTable, "Get Lookup Table", 2, MTPReportID.LookupTable);
                AddCommand(MTPCommandID.SetScanFrequency, "Set Scan Frequency", _reports[MTPReportID.ScanFrequency].SizeInBytes, MTPReportID.UnknownReport);
                AddCommand(MTPCommandID.GetScanFrequency, "Get Scan Frequency", 0, MTPReportID.ScanFrequency);
                AddCommand(MTPCommandID.Reset, "Reset Device", 0, MTPReportID.SystemStatus);
                

                AddCommand(MTPCommandID.SetGain, "Set Gain", FINGER_TOUCH_EXTENDED_STRUCTURE_SIZE, MTPReportID.UnknownReport);
                AddCommand(MTPCommandID.SetBaseline, "Set Baseline", 2, MTPReportID.UnknownReport);
                AddCommand(MTPCommandID.ResetBaseline, "Reset Baseline", 0, MTPReportID.UnknownReport);
                AddCommand(MTPCommandID.SetOffset, "Set Offset", FINGER_TOUCH_EXTENDED_STRUCTURE_SIZE, MTPReportID.UnknownReport);
                AddCommand(MTPCommandID.SetPhaseDelay, "Set Phase Delay", 6, MTPReportID.UnknownReport);
                AddCommand(MTPCommandID.SetTrackThreshold, "Set Finger Tracking Threshold", 2, MTPReportID.UnknownReport);

			    AddCommand(MTPCommandID.SetTouchReportMode, "Set Touch Report Mode", _reports[MTPReportID.TouchReportMode].SizeInBytes, MTPReportID.UnknownReport);
                AddCommand(MTPCommandID.GetTouchReportMode, "Get Touch Report Mode", 0, MTPReportID.TouchReportMode);
                AddCommand(MTPCommandID.SetPowerMode, "Set Power Mode", -1, MTPReportID.UnknownReport);
                AddCommand(MTPCommandID.GetPowerMode, "Get Power Mode", -1, MTPReportID.PowerMode);
                AddCommand(MTPCommandID.SetSensitivity, "Set Sensitivity", 2, MTPReportID.UnknownReport);
                AddCommand(MTPCommandID.SetMoveThreshold, "Set Movement Threshold", 2, MTPReportID.UnknownReport);
                AddCommand(MTPCommandID.SetFrameRate, "Set Frame Rate", 2, MTPReportID.UnknownReport);
                AddCommand(MTPCommandID.SetSmoothMode, "Set Smooth Mode", 2, MTPReportID.UnknownReport);

                AddCommand(MTPCommandID.GetFirmwareVersion, "Get Firmware Version", 0, MTPReportID.FirmwareVersion);
                AddCommand(MTPCommandID.GetSysInfo, "Get System Info", 0, MTPReportID.SysInfo);

                AddCommand(MTPCommandID.ToggleResetPin, "Toggle Reset Pin", 0, MTPReportID.UnknownReport);
                AddCommand(MTPCommandID.SetRawImageStage, "Set Raw Image Stage", 2, MTPReportID.UnknownReport);
                AddCommand(MTPCommandID.GetCfgFilePath, "Get Configuration File Path", -1, MTPReportID.CfgFilePath); //Disc_Driver: Get_Cfg_File_Path cmd.
			    AddCommand(MTPCommandID.SetGpio, "Set MaxBridge GPIO", 4, MTPReportID.UnknownReport);

            }
            catch(Exception ex)
            {
                Logger.AddError("Init commands failed: {0}", ex.Message);
            }
        }

        private void AddReport(MTPReportID reportID, int sizeInBytes, string description)
        {
            // Dictionary.Add throws on a duplicate ID. Derived classes should use
            // AddOrReplaceReport to override an entry.
            _reports.Add(reportID, new Report(reportID, sizeInBytes, description));
        }

        private void AddCommand(MTPCommandID commandID, string description, int commandDataSize, MTPReportID reportID)
        {
            Command cmd = new Command(commandID, description, commandDataSize, reportID);
            _commands.Add(commandID, cmd);
        }
        #endregion
        #region Public functions to let UI to use generic upper layer functions to retrieve specific config packet data, update data or download data
        public virtual bool SaveBridgeConfiguration(int operatingModeFreq = 0)
        {
            throw new NotSupportedException();
        }

        protected bool WriteConfig(MTPCommandID writeCmd, List<byte> cmdData, MTPCommandID readCmd, List<byte> readCmdData, bool verify)
        {
            bool bRet = false;
            int tryCnt = 3;
            // The write is attempted up to 3 times, stopping at the first success. A failure sends
            // the same data again.
            while (tryCnt-- > 0 && !bRet)
            {
                if (TouchDevice.SendCmd((int)writeCmd, cmdData.ToInt16List(), null))
                {
                    if (verify)
                    {
                        // Waits 200 ms after the write before reading the data back for
                        // verification.
                        Thread.Sleep(200);  //Give Bridge Mode Some Time
                        List<byte> recvReport = new List<byte>();
                        if (TouchDevice.SendCmd((int)readCmd, readCmdData.ToInt16List(), recvReport))
                        {
                            // The 6-byte report header is stripped so only the payload is
                            // compared.
                            recvReport.RemoveRange(0, 6); // remove the report header since we're interested in comparing the data part of the report only.
                            List<byte> written = cmdData;
                            if (writeCmd == MTPCommandID.SetLookupTable)
                            {
                                // The lookup write data starts with the table-type word, which the
                                // read-back does not contain. It is left out of a copy, so a retry
                                // still sends the type word.
                                written = cmdData.GetRange(2, cmdData.Count - 2);
                            }
                            // The write counts as successful only if the read-back payload is
                            // byte-for-byte equal.
                            bRet = XMatrix.IsIdentical<byte>(written, recvReport);
                        }
                    }
                    else
                    {
                        bRet = true;
                    }
                }
            }
            return bRet;
        }

        protected List<byte> ReadConfig(MTPCommandID readCmd, List<byte> cmdData)
        {
            List<byte> recvReport = new List<byte>();

            // Returns null on failure. On success the full report, including its header, is
            // returned.
            if (TouchDevice.SendCmd((int)readCmd, cmdData.ToInt16List(), recvReport))
            {
                return recvReport;
            }
            else
            {
                return null;
            }
        }

        public virtual bool WriteTouchConfig(TouchConfigBase touchConfig, bool bReset = true)
        {
            bool bRet = false;
            List<byte> data = touchConfig.Encode();

            if (WriteConfig(MTPCommandID.SetTouchConfig, data, MTPCommandID.GetTouchConfig, null, true))
            {
                if (bReset)
                {
                    bRet = TouchDevice.ReloadDevice();
                }
                else
                {
                    bRet = true;
                }
            }
            return bRet;
        }

        public virtual bool WritePrivateConfig(PrivateConfigBase privateConfig, bool bReset = true)
        {
            bool bRet = false;
            List<byte> data = privateConfig.Encode();

            if (WriteConfig(MTPCommandID.SetPrivateConfig, data, MTPCommandID.GetPrivateConfig, null, true))
            {
                if (bReset)
                {
                    bRet = TouchDevice.ReloadDevice();
                }
                else
                {
                    bRet = true;
                }
            }
            return bRet;
        }

        public virtual bool WriteCalibrationTable(CalibrationTableBase calibrationTable, bool bReset = true)
        {
            bool bRet = false;
            List<byte> data = calibrationTable.Encode();

            if (WriteConfig(MTPCommandID.SetCalibrationData, data, MTPCommandID.GetCalibrationData, null, true))
            {
                if (bReset)
                {
                    bRet = TouchDevice.ReloadDevice();
                }
                else
                {
                    bRet = true;
                }
            }
            return bRet;
        }

        public virtual bool WriteLookupTable(LinearizationLookUpTableBase lookupTable, bool bReset = true)
        {
            bool bRet = false;
            // The table type goes in front of the write data and is also sent as the read
            // argument, so the read-back fetches the same table.
            List<byte> cmdData = lookupTable.TableType.ToByteList();
            List<byte> data = new List<byte>(cmdData);
            data.AddRange(lookupTable.Encode());

	        if (WriteConfig(MTPCommandID.SetLookupTable, data, MTPCommandID.GetLookupTable, cmdData, true))
	        {
		        if (bReset)
		        {
			        bRet = TouchDevice.ReloadDevice();
		        }
		        else
		        {
			        bRet = true;
		        }
	        }

            return bRet;
        }

        public virtual bool WriteStylusLookupTable(LinearizationLookUpTableBase stylusLookupTable, bool bReset = true)
        {
            return false;
        }

        public virtual bool WriteDigitalGainTable(List<List<TestPixel>> digitalGainTable, int bankIndex, bool bReset = true)
        {
            return false;
        }

        public virtual bool WriteDigitalGainTable2Config(List<ConfigSubPacket> configList, List<List<TestPixel>> digitalGainTable, int bankIndex)
        {
            return false;
        }

        /// <summary>
        /// Each part is written without a reload, then at most one reload happens at the end. The
        /// reload runs even if an earlier write failed, and any failed write makes the result
        /// false.
        /// </summary>
        public virtual bool WriteConfigAll(IConfiguration config, bool bReset = true)
        {
            bool bRetTouch = WriteTouchConfig(config.TouchConfig, false);
            bool bRetPrivate = WritePrivateConfig(config.PrivateConfig, false);
            bool bRetCalibration = WriteCalibrationTable(config.CalibrationTable, false);
            bool bRetLookupX = WriteLookupTable(config.LookupTableX, false);
            bool bRetLookupY = WriteLookupTable(config.LookupTableY, false);
            bool bRet = true;

            if (bReset)
            {
                bRet = TouchDevice.ReloadDevice();
            }

            if (bRetTouch && bRetPrivate && bRetCalibration && bRetLookupX && bRetLookupY)
            {
                return bRet;
            }
            else
            {
                return false;
            }
        }

        public virtual bool ReadTouchConfig(TouchConfigBase touchConfig = null)
        {
            bool bRet = false;
            List<byte> buffer = ReadConfig(MTPCommandID.GetTouchConfig, null);
            // The result is decoded into the live Configuration first and then copied out to the
            // caller's object if one was given.
            if (buffer != null && Configuration.TouchConfig.Decode(buffer))
            {
                if (touchConfig != null)
                {
                    touchConfig.Clone(Configuration.TouchConfig);
                }
                bRet = true;
            }

            //Once TouchConfig is read, update the button decode variables
            if (bRet)
            {
                // The button count depends on the touch config just read, so it is refreshed only
                // after a successful read.
                UpdateButtonDecodeVariables();
            }

            return bRet;
        }


        /// <summary>
        /// This function initializes variables that are used in the frame.ButtonScan packetbased row and column matrix sizes
        /// </summary>
        protected void UpdateButtonDecodeVariables_org()
        {
            List<Channels> rxArray = TouchDevice.Configuration.TouchConfig.RxArray;
            List<Channels> txArray = TouchDevice.Configuration.TouchConfig.TxArray;
            List<Channels> discreteButtons = TouchDevice.Configuration.TouchConfig.DiscreteButtons;
            List<int> buttonRows = new List<int>();
            List<int> buttonCols = new List<int>();
            int dedicatedButtonRows = 0;
            int dedicatedButtonCols = 0;
            int numOfButtons = 0;

            for (int i = 0; i < discreteButtons.Count; i++)
            {
                // A button number of -1 marks an unused slot.
                if (discreteButtons[i].Number != -1)
                {
                    buttonRows.Add(discreteButtons[i].Number >> 8);
                    buttonCols.Add(discreteButtons[i].Number & 0xff);
                    numOfButtons++;
                }
            }

            TouchDevice.NumOfButtons = numOfButtons;
            TouchDevice.ButtonRows = buttonRows;
            TouchDevice.ButtonCols = buttonCols;

            List<int> distinctButtonRows = buttonRows.Distinct().ToList();
            List<int> distinctButtonCols = buttonCols.Distinct().ToList();

            for (int i = 0; i < distinctButtonRows.Count; i++)
            {
                // A button row or column whose array entry is 255 has no position in the frame, so
                // it counts as a dedicated button line.
                if (txArray[distinctButtonRows[i]].Number == 255)
                {
                    dedicatedButtonRows++;
                }
            }

            for (int i = 0; i < distinctButtonCols.Count; i++)
            {
                if (rxArray[distinctButtonCols[i]].Number == 255)
                {
                    dedicatedButtonCols++;
                }
            }

            TouchDevice.DedicatedButtonCols = dedicatedButtonCols;
            TouchDevice.DedicatedButtonRows = dedicatedButtonRows;

            //OTB: In firmware, the pixels of button columns are appended to the end of the raw frame
            //Create Extended Col Mapping sequence here to faciliate button decoding from raw frame
            List<Channels> modRxArray = new List<Channels>();
            foreach(Channels rx in TouchDevice.Configuration.TouchConfig.RxArray)
            {
                Channels newRx = new Channels();
                newRx.Clone(rx);
                modRxArray.Add(newRx);
            }

            for (int i = 0; i < discreteButtons.Count; i++)
            {
                if (discreteButtons[i].Number != -1)
                {
                    int btnCol = discreteButtons[i].Number & 0xff;
                    // 254 marks a column as a button column in the extended mapping, separate from
                    // 255 for unmapped columns.
                    modRxArray[btnCol].Number = 254;
                }
            }

            TouchDevice.ExtendedColMappingSeq = modRxArray;

        }

        protected void UpdateButtonDecodeVariables()
        {
            List<Channels> discreteButtons = TouchDevice.Configuration.TouchConfig.DiscreteButtons;
            int numOfButtons = 0;
            for (int i = 0; i < discreteButtons.Count; i++)
            {
                // Only button slots other than -1 are counted.
                if (discreteButtons[i].Number != -1)
                {
                    numOfButtons++;
                }
            }

            TouchDevice.NumOfButtons = numOfButtons;
        }

        public virtual bool ReadPrivateConfig(PrivateConfigBase privateConfig = null)
        {
            bool bRet = false;
            List<byte> buffer = ReadConfig(MTPCommandID.GetPrivateConfig, null);
            if (buffer != null && Configuration.PrivateConfig.Decode(buffer))
            {
                if (privateConfig != null)
                {
                    privateConfig.Clone(Configuration.PrivateConfig);
                }
                bRet = true;
            }
            return bRet;
        }

        public virtual bool ReadCalibrationTable(CalibrationTableBase calibrationTable = null)
        {
            bool bRet = false;
            List<byte> buffer = ReadConfig(MTPCommandID.GetCalibrationData, null);
            if (buffer != null && Configuration.CalibrationTable.Decode(buffer))
            {
                if (calibrationTable != null)
                {
                    calibrationTable.Clone(Configuration.CalibrationTable);
                }
                bRet = true;
            }
            return bRet;
        }

        public virtual bool ReadLookupTableX(LinearizationLookUpTableBase lookupTableX = null)
        {
            bool bRet = false;
            List<byte> cmdData = Configuration.LookupTableX.TableType.ToByteList();
            List<byte> buffer = ReadConfig(MTPCommandID.GetLookupTable, cmdData);
            if (buffer != null && Configuration.LookupTableX.Decode(buffer))
            {
                if (lookupTableX != null)
                {
                    lookupTableX.Clone(Configuration.LookupTableX);
                }
                bRet = true;
            }
            return bRet;
        }

        public virtual bool ReadLookupTableY(LinearizationLookUpTableBase lookupTableY = null)
        {
            bool bRet = false;
            List<byte> cmdData = Configuration.LookupTableY.TableType.ToByteList();
            List<byte> buffer = ReadConfig(MTPCommandID.GetLookupTable, cmdData);
            if (buffer != null && Configuration.LookupTableY.Decode(buffer))
            {
                if (lookupTableY != null)
                {
                    lookupTableY.Clone(Configuration.LookupTableY);
                }
                bRet = true;
            }
            return bRet;
        }

        public virtual bool ReadStylusLookupTableX(LinearizationLookUpTableBase stylusLookupTableY = null)
        {
            return false;
        }

        public virtual bool ReadStylusLookupTableY(LinearizationLookUpTableBase stylusLookupTableY = null)
        {
            return false;
        }

        public virtual bool ReadConfigAll(IConfiguration config = null)
        {
            bool bRetTouch;
            bool bRetPrivate;
            bool bRetCalibration;
            bool bRetLookupX;
            bool bRetLookupY;

            if (config != null)
            {
                bRetTouch = ReadTouchConfig(config.TouchConfig);
                bRetPrivate = ReadPrivateConfig(config.PrivateConfig);
                bRetCalibration = ReadCalibrationTable(config.CalibrationTable);
                bRetLookupX = ReadLookupTableX(config.LookupTableX);
                bRetLookupY = ReadLookupTableY(config.LookupTableY);
            }
            else
            {
                bRetTouch = ReadTouchConfig(null);
                bRetPrivate = ReadPrivateConfig(null);
                bRetCalibration = ReadCalibrationTable(null);
                bRetLookupX = ReadLookupTableX(null);
                bRetLookupY = ReadLookupTableY(null);
            }

            if (bRetTouch && bRetPrivate && bRetCalibration && bRetLookupX && bRetLookupY)
            {
                return true;
            }
            return false;
        }

        public virtual bool SwitchToRaw()
        {
            List<short> cmdData = new List<short>();
            // A report mode of 0 selects raw reporting.
            cmdData.Add(0);

            return _device.SendCmd((int)MTPCommandID.SetTouchReportMode, cmdData);
        }

        public virtual bool SwitchToTracking()
        {
            List<short> cmdData = new List<short>();
            // Tracking restores the report mode stored in the touch configuration.
            cmdData.Add((short)Configuration.TouchConfig.TouchRptMode);

            return _device.SendCmd((int)MTPCommandID.SetTouchReportMode, cmdData);
        }

        public virtual bool SendDriverCmd(int cmdID)
        {
            throw new NotSupportedException();
        }
        #endregion
    }

}
