using System;
using System.ComponentModel;
namespace Shared
{
    /// <summary>
    /// Logged Communication Type Definition
    /// </summary>
    public enum Record_Type
    {
        /// <summary>
        /// Values are fixed by explicit numbers where given; value 3 is unused because Touch is
        /// pinned to 4, so inserting a member before Touch would not shift Touch but would shift
        /// everything after RawMatrix.
        /// </summary>
        Communication = 0,
        Raw,
        RawMatrix,
        /// <summary>
        /// Touch is pinned to 4, and ProductionCommunication, Production, Screen and Binary follow
        /// as 5 to 8; adding a member after Touch renumbers every later one.
        /// </summary>
        Touch = 4,
        ProductionCommunication,
        Production,
        Screen,
        Binary,
        None = 100
    }
    /// <summary>
    /// Log message color argument definition
    /// </summary>
    public enum LogColors : byte
    {
        Black = 1,
        Blue,
        Red
    }
    /// <summary>
    /// Touch Tuner Application MessageBox Level Definition
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Normal Information
        /// </summary>
        Notification = 0,
        /// <summary>
        /// Warning Information
        /// </summary>
        Warning,
        /// <summary>
        /// Error Information
        /// </summary>
        Error,
        /// <summary>
        /// Success Information
        /// </summary>
        Success,
        /// <summary>
        /// Show Message Box
        /// </summary>
        MessageBox,
        /// <summary>
        /// Show Message Box – Modal Dialog
        /// </summary>
        MessageBoxModal,
        /// <summary>
        /// Show Error Message Box
        /// </summary>
        ErrorMessageBox,
        /// <summary>
        /// Refresh Application
        /// </summary>
        RefreshScreen
    }
    /// <summary>
    /// Log Level Definiton
    /// </summary>
    public enum LogLevels : byte
    {
        /// <summary>
        /// Overflow Log Level – filter all the logs
        /// </summary>
        One = 1,
        /// <summary>
        /// Debug Log Level
        /// </summary>
        Two,
        /// <summary>
        /// Warning Log Level
        /// </summary>
        Three,
        /// <summary>
        /// Critical Log Level
        /// </summary>
        Four
    }
    /// <summary>
    /// Chip ID supported by TouchTuner Software.
    /// </summary>
    public enum ChipID
    {
        /// <summary>
        /// MAX11871 Chip ID
        /// </summary>
        MAX11871 = 0x01,
        /// <summary>
        /// MAX11874 Chip ID
        /// </summary>
        MAX11874 = 0x02,
        /// <summary>
        /// MAX11876 Chip ID
        /// </summary>
        MAX11876 = 0x03,
        /// <summary>
        /// MAX11925 Chip ID
        /// </summary>
        MAX11925 = 0x04,
        /// <summary>
        /// MAX11936 Chip ID
        /// </summary>
        MAX11936 = 0x05,
        /// <summary>
        /// QTC800T Chip ID
        /// </summary>
        QTC800T = 0x6,
        /// <summary>
        /// QTC800S Chip ID
        /// </summary>
        QTC800S = 0x07,
        /// <summary>
        /// QTC800H Chip ID
        /// </summary>
        QTC800H = 0x08,
        /// <summary>
        /// QTC801S Chip ID
        /// </summary>
        QTC801S = 0x09,
        /// <summary>
        /// FP3.4 / FP3.3 Chip ID
        /// </summary>
        FP3_4__FP3_3 = 0x0A,
        /// <summary>
        /// MAX11947 Chip ID
        /// </summary>
        Max11947 = 0x0B,
        /// <summary>
        /// MAX11871 on protocol 8 Chip ID
        /// </summary>
        Max11871P8 = 0x0C,
        /// <summary>
        /// MAX11875 P9 M8 Chip ID
        /// </summary>
        Max11875P9M8 = 0x0D,
        /// <summary>
        /// MAX11879 P9 M4 MK Chip ID
        /// </summary>
        Max11879P9M4MK = 0x0E,
        /// <summary>
        /// Mediatek A4V Chip ID
        /// </summary>
        Mediatek_A4V = 0x0F,
        /// <summary>
        /// Mediatek F04 Chip ID
        /// </summary>
        Mediatek_F04 = 0x10,
        /// <summary>
        /// Mediatek Hi04 Chip ID
        /// </summary>
        Mediatek_Hi04 = 0x11,
        /// <summary>
        /// Mediatek Hi05 Chip ID
        /// </summary>
        Mediatek_Hi05 = 0x12,
        /// <summary>
        /// Mediatek Hi06 Chip ID
        /// </summary>
        Mediatek_Hi06 = 0x13,
        /// <summary>
        /// MTP is 0x64 (100), well above the 0x01 to 0x13 range of real chip identifiers, so a
        /// range check over chip values must exclude it.
        /// </summary>
        MTP = 0x0064,
        /// <summary>
        /// Unknown Device
        /// </summary>
        Unknown = 0xFFFF
    }
    /// <summary>
    /// Device ID supported by TouchTuner Software
    /// </summary>
    public enum DeviceID
    {
        /// <summary>
        /// The numbering runs from 0x0000 with no gaps up to 0x000B; Unknown uses 0xFFFF so it
        /// cannot collide with a real device index.
        /// </summary>
        MAX11871EP4 = 0x0000,
        MAX11871EP5 = 0x0001,
        MAX11871EP6 = 0x0002,
        MAX11871EP7 = 0x0003,
        MAX11871P4 = 0x0004,
        MAX11871P5 = 0x0005,
        MAX11871P6 = 0x0006,
        MAX11871P7 = 0x0007,
        MAX11874P8 = 0x0008,
        MAX11876P8 = 0x0009,
        MAX11874BP8 = 0x000A,
        MAX11876BP8 = 0x000B,
        Unknown = 0xFFFF
    }
    /// <summary>
    /// Protocol Version Enum
    /// </summary>
    public enum ProtocolVersion
    {
        /// <summary>
        /// P4 to P8 carry the protocol number as their value, and P11 to P13 continue at 0x0B to
        /// 0x0D, while TouchImager takes 0x0A between them; SDTTP1 and SDTTP2 sit at 100 and 101,
        /// apart from the numbered protocols.
        /// </summary>
        P4 = 0x0004,
        P5 = 0x0005,
        P6 = 0x0006,
        P7 = 0x0007,
        P8 = 0x0008,
        TouchImager = 0x000A,
        P11 = 0x0B,
        P12 = 0x0C,
        P13 = 0x0D,
        SDTTP1 = 100,
        SDTTP2 = 101,
        Unknown = 0xFFFF
    }
    /// <summary>
    /// User Level Types
    /// </summary>
    public enum USER_LEVEL
    {
        /// <summary>
        /// User Level 1 
        /// </summary>
        L1 = 0x01,
        /// <summary>
        /// User Level 2
        /// </summary>
        L2 = 0x02,
        /// <summary>
        /// User Level 3
        /// </summary>
        L3 = 0x03,
        /// <summary>
        /// User Level 9 (Internal)
        /// </summary>
        L9 = 0x09
    }
    /// <summary>
    /// User Name Types
    /// </summary>
    public enum UserName
    {
        /// <summary>
        /// Operator, Customer, FAE and Internal share their values (1, 2, 3, 9) with USER_LEVEL L1,
        /// L2, L3 and L9, so a cast between the two enums keeps the level; Invalid is 0x3E8 (1000),
        /// outside that range.
        /// </summary>
        Operator = 0x01,
        Customer,
        FAE,
        Internal = 0x09,
        Invalid = 0x3E8
    }
    /// <summary>
    /// MTP Report ID
    /// </summary>
    public enum MTPCommandID
    {
        /// <summary>
        /// Most getters are the setter value plus one (SetTouchConfig 0x01, GetTouchConfig 0x02),
        /// but the drive, correlator, G-select and offset pairs do not follow that rule
        /// (SetDrivePhaseDelay 0xdf, GetDrivePhaseDelay 0xaf).
        /// </summary>
        NoOperation = 0x00,
        SetTouchConfig = 0x01,
        GetTouchConfig = 0x02,
        SetPrivateConfig = 0x03,
        GetPrivateConfig = 0x04,
        GetSysInfo = 0x08,
        SetCalibrationData = 0x10,
        GetCalibrationData = 0x11,
        SetGain = 0x12,
        SetOffset = 0x14,
        SetPhaseDelay = 0x16,
        SetTouchReportMode = 0x18,
        GetTouchReportMode = 0x19,
        SetPowerMode = 0x20,
        GetPowerMode = 0x21,
        SetSensitivity = 0x24,
        GetSensitivity = 0x25,
        SetFrameRate = 0x26,
        GetFrameRate = 0x27,
        SetBaseline = 0x28,
        SetSmoothMode = 0x29,
        SetLookupTable = 0x30,
        GetLookupTable = 0x31,
        ResetBaseline = 0x34,
        GetFirmwareVersion = 0x40,
        SetScanFrequency = 0x41,
        GetScanFrequency = 0x42,
        SetTrackThreshold = 0x43,
        GetBestFrequency = 0x44,
        SetMoveThreshold = 0x45,
        GetMoveThreshold = 0x46,
        SetupGainScan = 0x47,
        StopScan = 0x50,
        StartScan = 0x51,
        SetGpio = 0x60,
        GetGpio = 0x61,
        SetXRAMData = 0x70,
        GetActiveFreqIndex = 0x80,
        SetFreqIndex = 0x81,
        CloseITBB = 0x83,
        GetCfgFilePath = 0x84,
        GetSystemStatus = 0xa0,
        IrChangeMode = 0xaa,
        SetCpuState = 0xc0,
        PowerChipOnOff = 0xc5,
        /// <summary>
        /// Reset (0xe9) is numerically above Reload (0xE8); members are not in value order, so do
        /// not assume ascending order when adding codes.
        /// </summary>
        Reset = 0xe9,
        Reload = 0xE8,
        /// <summary>
        /// DownloadImageFactorTable (0x46) and GetImageFactorTableChecksum (0x47) share values with
        /// GetMoveThreshold and SetupGainScan? No: GetMoveThreshold is 0x46 and SetupGainScan is
        /// 0x47, so these are duplicate values and Enum.ToString or parsing of 0x46 or 0x47 may
        /// return either name.
        /// </summary>
        DownloadImageFactorTable = 0x0046,
        GetImageFactorTableChecksum = 0x0047,
        EnterSensorTuningMode = 0xEA,
        CorruptedCommand = 0xFFFE,
        UnknownCommand = 0xFFFF,
        SetOffsetMode = 0x48,
        SetFp35ImagerTestConfig = 0x49,
        SetDrivePhaseDelay = 0xdf,
        GetDrivePhaseDelay = 0xaf,
        SetCorrelatorDelay = 0xec,
        GetCorrelatorDelay = 0xac,
        SetGSelect = 0xeb,
        GetGSelect = 0xab,
        SetOffsetPhaseDelay = 0xed,
        GetOffsetPhaseDelay = 0xad,
        SetOffsetAmplitude = 0xee,
        GetOffsetAmplitude = 0xae,
        TouchImagerInit = 0xd8,
        TouchImagerManualMode = 0xf2,
        DriveOffsetTest = 0xe0,
        DriveTest = 0xe1,
        SenseOffsetTest = 0xe2,
        SenseTest = 0xe3,
        PixelOffsetTest = 0xe4,
        PixelTest = 0xe5,
        ImagerDriveMode = 0xe6,
        ImagerSenseMode = 0xe7,
        TuneCmd = 0xef,
        TuneSetParams = 0xca,
        TuneChannelOffset = 0xcb,
        TuneDrivePhaseDelay = 0xcc,
        TuneCorrelationPhaseDelay = 0xcd,
        TuneCorrelationPhaseDelayB = 0xce,
        TuneOffsetPhaseDelay = 0xcf,
        TuneOffsetSplitPhase = 0xd1,

        /// <summary>
        /// ToggleResetPin is 0xE9E9, above one byte, so it cannot be sent as a single-byte command
        /// code like most members here.
        /// </summary>
        ToggleResetPin = 0xE9E9,

        SetRawImageStage = 0x1A,
        HSyncTest = 0x7E,
        GSMTest = 0x7F,
        HSyncTestStop = 0xC2,
        GSMTestStop = 0xC3,

        /// <summary>
        /// TCPStage is 0xF00, not 0xF0; with the 0x1000 offset its report becomes TCPStageReport
        /// 0x1F00, which is consistent with the other 0x1Fx reports.
        /// </summary>
        TCPStage = 0xF00,
        SetBridgeConfig = 0xF5,
        GetBridgeConfig = 0xF6,
        RuntimeCmd = 0xF7,
        ITBBEnableScan = 0xf8,

        CSIMCmd = 0xF9
    }
    /// <summary>
    /// MTP Report ID
    /// </summary>
    public enum MTPReportID
    {
        /// <summary>
        /// Most reports are the command code with 0x0100 added; for example GetTouchConfig 0x02
        /// gives TouchConfig 0x0102, and GetSysInfo 0x08 gives SysInfo 0x0108.
        /// </summary>
        NoReport = 0x0000,
        TouchConfig = 0x0102,
        PrivateConfig = 0x0104,
        CalibrationData = 0x0111,
        LookupTable = 0x0131,
        SysInfo = 0x0108,
        TouchReportMode = 0x0119,
        PowerMode = 0x0121,
        Sensitivity = 0x0125,
        FrameRate = 0x0127,
        BaseLine = 0x0134,
        FirmwareVersion = 0x140,
        ScanFrequency = 0x0142,
        MoveThreshold = 0x0146,

        SystemStatus = 0x01A0,
        GrioStatus = 0x0161,

        ActiveFreqIndex = 0x0180,
        CfgFilePath = 0x0184,

        /// <summary>
        /// The touch data reports use the 0x08xx block; TouchRawImageStage0 to Stage7 run from
        /// 0x0803 to 0x080A in sequence, so stage n is 0x0803 + n.
        /// </summary>
        TouchRawImage = 0x0800,
        TouchInfoBasic = 0x0801,
        TouchInfoExtended = 0x0802,

        TouchRawImageStage0 = 0x0803,
        TouchRawImageStage1 = 0x0804,
        TouchRawImageStage2 = 0x0805,
        TouchRawImageStage3 = 0x0806,
        TouchRawImageStage4 = 0x0807,
        TouchRawImageStage5 = 0x0808,
        TouchRawImageStage6 = 0x0809,
        TouchRawImageStage7 = 0x080A,
        TouchDiffRawImage = 0x080F,

        ImageFactorTableChecksum = 0x0147,
        DownloadImageFactorTableCmdChecksum = 0x0199,

        CalibIDReport = 0x01B1,

        /// <summary>
        /// Ack, InvalidCommand and the IR reports use fixed 16-bit markers that do not follow the
        /// 0x01xx command-plus-0x0100 pattern.
        /// </summary>
        Ack = 0xC05A,
        InvalidCommand = 0xBADC,

        IrRawReport = 0xEFBE,
        IrSwipeReport = 0xEEBE,
        UnknownReport = 0xFFFF,

        DrivePhaseDelay = 0x01AF,
        CorrelatorSelectDelay = 0x01AC,
        GSelect = 0x01AB,
        OffsetPhaseDelay = 0x01AD,
        OffsetAmplitude = 0x01AE,
        TouchImagerInitStatus = 0x01D8,
        /// <summary>
        /// The imager test reports add 0x8000 to the command code; DriveTest 0xe1 gives
        /// DriveTestReport 0x80E1.
        /// </summary>
        DriveOffsetReport = 0x80E0,
        DriveTestReport = 0x80E1,
        SenseOffsetReport = 0x80E2,
        SenseTestReport = 0x80E3,
        PixelOffsetReport = 0x80E4,
        PixelTestReport = 0x80E5,

        /// <summary>
        /// Tuning reports come in two tiers for each tuning command: 0x01xx for the progress report
        /// and 0x02xx for the result; TuneChannelOffset 0xcb gives ChannelOffsetReport 0x01cb and
        /// ChannelOffsetResult 0x02CB.
        /// </summary>
        ChannelOffsetReport = 0x01cb,
        DrivePhaseDelayReport = 0x01cc,
        CorrelationPhaseDelayReport = 0x01cd,
        CorrelationPhaseDelayReportB = 0x01ce,
        OffsetPhaseDelayReport = 0x01cf,
        OffsetSplitPhaseReport = 0x01d1,
        SetTuningParamsDone = 0x02CA,

        ChannelOffsetResult = 0x02CB,
        DrivePhaseDelayResult = 0x02CC,
        CorrelationPhaseDelayResult = 0x02CD,
        CorrelationPhaseDelayResultB = 0x02CE,
        OffsetPhaseDelayResult = 0x02CF,
        OffsetSplitPhaseResult = 0x02D1,

        HSyncTestReport = 0x017E,
        GSMTestReport = 0x017F,

        TCPStageReport = 0x1F00,
        /// <summary>
        /// Replies to SendTCPCmd carry an offset from this base in their first byte; offset 0 is
        /// TCPStageReport, which shares the value 0x1F00.
        /// </summary>
        CustomerReportIdStart = 0x1F00,
        SetBridgeConfigAck = 0x1F5,
        BridgeConfigReport = 0x1F6,
        RuntimeReport = 0x1F7,
        ITBBEnableScanReport = 0x1F8,
        CSIMCmdReport = 0x1F9,
        ITBBPanelRemoval = 0x1FA
    }
    /// <summary>
    /// Power Mode Type
    /// </summary>
    public enum PowerMode
    {
        Sleep = 0x00,
        Idle = 0x01,
        Active = 0x02,
        ForceActive = 0x03,
        Drive = 0x04,
        Sense = 0x05,
        Pixel = 0x06,
        SenseOffset = 0x07,
        PixelOffset = 0x08,
        /// <summary>
        /// Unknown is 0x63 (99), leaving 0x09 to 0x62 free for new modes without clashing.
        /// </summary>
        Unknown = 0x63
    }
    /// <summary>
    /// TOUCHTYPE Definition
    /// </summary>
    public enum TOUCHTYPE
    {
        Finger = 0,
        Stylus,
        Glove
    }
    /// <summary>
    /// Coordinates Structure
    /// </summary>
    public struct Touch
    {
        public int ID;
        public int X;
        public int Y;
        public int Z;
        public int InterPoints;
        public int HasOrientation;
        public int Orientation;
        public uint Major;
        public uint Minor;
        public uint TouchStatus;
        public int XReverse;
        public int YReverse;
        public TOUCHTYPE TouchType;
    }
    /// <summary>
    /// Baseline Mode Definition
    /// </summary>
    public enum BaselineMode : short
    {
        Off = 0x00,
        Fixed = 0x01,
        Automatic = 0x02,
    }
    /// <summary>
    /// Raw Mode Data
    /// </summary>
    public enum DataMode
    {
        Raw = 0x00,
        Tracking = 0x01,
        Diagnostic = 0x02
    }
    /// <summary>
    /// Touch Report Mode
    /// </summary>
    public enum TouchRptMode : byte
    {
        RawData = 0x00,
        BasicTouchInformation,
        ExtendedInformation
    }
    /// <summary>
    /// Scan Cycle Mode Definition
    /// </summary>
    public enum ScanCycleMode : byte
    {
        /// <summary>
        /// The Description text is what a binding to the display name shows; keep it in step with
        /// the cycle count when adding members.
        /// </summary>
        [Description("8 Cycles")]
        Cycles8 = 0x00,
        [Description("16 Cycles")]
        Cycles16,
        [Description("32 Cycles")]
        Cycles32,
        [Description("64 Cycles")]
        Cycles64,
    }
    /// <summary>
    /// Sensitivity Setting Smooth Mode 
    /// </summary>
    public enum SmoothingFilterMode : byte
    {
        Disable = 0x00,
        /// <summary>
        /// High maps to the low-pass filter and Low to the high-pass filter, the opposite of what
        /// the names suggest.
        /// </summary>
        High,   //low pass
        Medium,
        Low     // high pass
    }
    /// <summary>
    /// Pixel Type
    /// </summary>
    public enum PixelType
    {
        RawPixel = 0x00,
        TestPixel,
        GoodPixel,
        OverSensedPixel,
        NoTouchPixel,
    }
    /// <summary>
    /// Panel Analysis Data Definition
    /// </summary>
    public enum PanelAnalysisDataID
    {
        None,
        Drive,
        Sense,
        Pixel,
        NoDrive,
        NoSense,
        NoPixel,
        ProductionConfig
    }
    /// <summary>
    /// ObTouch Frame Type
    /// </summary>
    public enum TormeVanFrameType
    {
        /// <summary>
        /// Stage values from 0x04 to 0x100 are single bits, but Hybrid 0x14, Noise 0x1E,
        /// IdleBaseline 0x28 and IdleBaselineUpdate 0x32 are not; Hybrid 0x14 equals
        /// AfterDisplayNoiseFilterFrame | AfterPalmRejectionFrame, so these cannot be combined as
        /// flags.
        /// </summary>
        BaselineOffFrame = 0x00,
        BaselineFrame,
        AfterBaselineFrame,
        AfterDisplayNoiseFilterFrame = 0x04,
        AfterChargerNoiseFilterFrame = 0x08,
        AfterPalmRejectionFrame = 0x10,
        WaterMapImage = 0x20,
        AfterWaterRejectionBlob = 0x40,
        AfterWaterRejectionFrame = 0x80,
        Baseline2DDiffFrame = 0x100,

        Hybrid = 0x14,
        Noise = 0x1E,
        IdleBaseline = 0x28,
        IdleBaselineUpdate = 0x32,

        MultipleFrames = 0x1000,

        /// <summary>
        /// 0x2000 to 0x2007 lie above the stage bits and MultipleFrames; EnableFrameType never
        /// selects them.
        /// </summary>
        FRAME_TYPE_TOUCH = 0x2000,
        FRAME_TYPE_RAW_INFO = 0x2001,
        FRAME_TYPE_TRANSITIVE_NOISE_INFO = 0x2002,
        FRAME_TYPE_REPORT_INFO = 0x2003,
        FRAME_TYPE_CONTACT_COUNT = 0x2004,
        FLAG_PEN = 0x2005,
        FRAME_TYPE_HOVER_TOUCH = 0x2006,
        Logging = 0x2007
    }
    /// <summary>Intel Hex Record Types</summary>
    public enum IntelHexRecordTypes : byte
    {
        /// <summary>
        /// Values follow the Intel HEX record type byte, 0x00 to 0x05.
        /// </summary>
        Data = 0x00,
        EndOfFile,
        ExtendedSegmentAddress,
        StartSegmentAddress = 0x03,
        ExtendedLinearAddress = 0x04,
        StartLinearAddress
    }
    /// <summary>Origin Values</summary>
    public enum Origin
    {
        Top_Right = 0,
        Bottom_Right = 1,
        Bottom_Left = 2,
        Top_Left = 3
    }
    /// <summary>Setting to toggle special window</summary>
    public enum ToggleWindowID
    {
        None = 0x00,
        SensorMappingWindow,
        LcdTuningWindow,
        ProductionStepSetupWindow,
        GoldenPanelSynthesisWindow,
        ProductionTestWindow,
        DataCollectionWindow,
        AlgorithmTuningWindow,
        NoiseTestWindow,
        PixelTestWindow,
        OpenShortsTestWindow,
        SensitivityTestWindow,
        NoiseScanWindow,
        SensorTuningWindow,
        GainScanWindow,
        ButtonGraphWindow,
    }
    /// <summary>Attention Line Type</summary>
    public enum AttentionLine : byte
    {
        Line0,
        Line1
    }
    /// <summary>
    /// Metal Trace Compensation
    /// </summary>
    public enum MetalTraceCompensationValue : byte
    {
        /// <summary>
        /// Members are single bits, so edges can be combined with bitwise OR; Disable is 0, meaning
        /// no edge is set.
        /// </summary>
        Disable = 0x00,
        EdgeColumnStart = 0x01,
        EdgeColumnEnd = 0x02,
        EdgeRowStart = 0x04,
        EdgeRowEnd = 0x08
    }
    /// <summary>
    /// Col Mapping Sequence
    /// </summary>
    public enum ColMappingSeq
    {
        Increase = 0x00,
        Decrease
    }

    /// <summary>
    /// STATE
    /// </summary>
    public enum STATE
    {
        /// <summary>
        /// Values rise with connection progress from Disconnected to StopPlay; Unknown is -1, so
        /// any comparison such as state &gt;= Ready leaves it out.
        /// </summary>
        Unknown = -1,
        Disconnected = 0,
        USBOk,
        BridgeOK,
        Init,
        Ready,
        Play,
        StopPlay
    }

    /// <summary>
    /// Value 2 is unused; GET_USB_ID is pinned to 3 and later members count up from it, so
    /// inserting a member shifts every later value the two ends exchange.
    /// </summary>
    public enum ProductionNodeCommand
    {
        START_PRODUCTION = 0,
        STOP_PRODUCTION,
        GET_USB_ID = 3,
        SET_USB_ID,
        CLIENT_STATE,
        POWER_ONOFF_CHIP,
        PRODUCTION_LOG ,
        PRODUCTION_SUMMARY,
        SET_ALRAVIK_FILE,
        SET_ALRAVIK_FILE_NMAE,
        TEST_STEPS,
        BRIDGE_ATTACHED,
        BRIDGE_REMOVED,
        USB_DISCONNECTED,
        TEST_STATES,
        TEST_COMPLETE,
        SET_DAT_FILE,
        SET_JSON_FILE,
        TEST_CLEAR,
        EXIT = 99,
        UNKNOWN = 1000
    }

    /// <summary>
    /// Touch Fusion Command
    /// </summary>
    public enum TouchFusionCommand
    {
        /// <summary>
        /// Values start at 0x100, above the one-byte MTP command range, so they cannot be mistaken
        /// for an MTPCommandID byte.
        /// </summary>
        ResetBaseline = 0x100,
        GetYRam = 0x101,
        UpdateConfig = 0x102,
    }

    /// <summary>
    /// Drawing mode for Heat-Map
    /// </summary>
    public enum DrawingMode
    {
        [DescriptionAttribute("Not Initialized")]
        NotInitialized = 0,
        [DescriptionAttribute("Keep")]
        Keep,
        [DescriptionAttribute("Fade")]
        Fade,
        [DescriptionAttribute("Points")]
        Points,
        [DescriptionAttribute("Gesture")]
        Gesture
    }

    /// <summary>
    /// Alternative Drawing Modes
    /// </summary>
    public enum DrawingOption
    {
        Points = 0x00,
        Lines,
        Trace,
        Gesture,
        Clear
    }

    /// <summary>
    /// Firmware Flashing Options
    /// </summary>
    public enum FlashingOptions
    {
        AutomaticUpdate = 0x00,
        CheckOnly,
        ForceFlashing,
    }

    /// <summary>
    /// Communication JSON Type
    /// </summary>
    public enum CommJSONType
    {
        ProductionLog = 0,
        StartProduction,
        StopProduction,
        CloseApplication,
        RawFrame,
        TouchCoordinates,
        Unknown = 1000
    }
    
}
