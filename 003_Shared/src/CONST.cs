/*
 * Gathers the program's fixed values in one place: relationship-type URI strings, part path
 * templates, packet and sub-packet identifiers, TX/RX channel count pairs, firmware version
 * addresses, timeouts and waits, file dialog filters and extensions, log locations and sizes, and
 * wizard page indices. Most members are compile-time constants, which C# copies into every
 * assembly that reads them, so changing one requires rebuilding those callers. The few public
 * static fields near the end are read at run time instead, and any code can reassign them.
 */
using System;

namespace Shared
{
    /// <summary>
    /// Holds only constants, static fields and the nested RelationshipType class; it has no
    /// instance members, so an instance would carry no state.
    /// </summary>
    public class Const
    {
        /// <summary>
        /// Nested so each relationship string is reached as Const.RelationshipType plus its name;
        /// the values differ only in their last path segment, and those segments are case-sensitive
        /// literals such as configurationList and firmwareToInfo.
        /// </summary>
        public class RelationshipType
        {
            // Relationship Types
            public const string PackageToKit = "http://www.welrevex-ic.com/TalvoTo/relationships/kit";
            public const string PackageToCommand = "http://www.welrevex-ic.com/TalvoTo/relationships/command";
            public const string PackageToConfiguration = "http://www.welrevex-ic.com/TalvoTo/relationships/configuration";
            public const string PackageToConfigurationList = "http://www.welrevex-ic.com/TalvoTo/relationships/configurationList";
            public const string PackageToPostProcessing = "http://www.welrevex-ic.com/TalvoTo/relationships/postprocessing";
            public const string PackageToFirmware = "http://www.welrevex-ic.com/TalvoTo/relationships/firmware";
            /// <summary>
            /// The field name and the last URI segment differ here: the field is AlravikVersion
            /// while the string ends in mxmversion.
            /// </summary>
            public const string PackageToAlravikVersion = "http://www.welrevex-ic.com/TalvoTo/relationships/mxmversion";
            public const string PackageToSensorTuning = "http://www.welrevex-ic.com/TalvoTo/relationships/sensortuning";
            public const string PackageToProduction = "http://www.welrevex-ic.com/TalvoTo/relationships/production";
            public const string PackageToOptions = "http://www.welrevex-ic.com/TalvoTo/relationships/options";
            public const string PackageToFeatures = "http://www.welrevex-ic.com/TalvoTo/relationships/features";
            public const string PackageToSeal = "http://www.welrevex-ic.com/TalvoTo/relationships/seal";
            public const string PackageToConversion = "http://www.welrevex-ic.com/TalvoTo/relationships/conversion";
            public const string KitToComment = "http://www.welrevex-ic.com/TalvoTo/relationships/kitToComment";
            public const string KitToInfo = "http://www.welrevex-ic.com/TalvoTo/relationships/kitToInfo";
            public const string FirmwareToComment = "http://www.welrevex-ic.com/TalvoTo/relationships/firmwareToComment";
            public const string FirmwareToInfo = "http://www.welrevex-ic.com/TalvoTo/relationships/firmwareToInfo";
        }

        public const int SUCCESS = 0;
        public const int Shift = 0;

        public const uint InvalidCalibrationID = 300;

        public const string IPCServerName = "tts";
        public const int IPCBufferSize = 60;

        public const string ProductionString = "/PRODUCTION";
        public const string LicenseString = "/LICENSE";

        /// <summary>
        /// Both equal 10000, the same number as WriteConfigWaitTime below, whose own comment gives
        /// it in ms.
        /// </summary>
        public const int ErrorMessageTime = 10000;
        public const int SensorTuningAvgTimeout = 10000;

        // Touch icon size
        public const int DefaultTouchIconSize = 18;
        public const int DefaultTouchIconSizeFactor = 300;

        /// <summary>
        /// Three periods for different views: 30 for drawing, 60 for 3D and 200 for the matrix; as
        /// periods, a larger number means a slower refresh.
        /// </summary>
        public const int ScreenRefreshPeriodForDrawing = 30;
        public const int ScreenRefreshPeriodFor3D = 60;
        public const int ScreenRefreshPeriodForMatrix = 200;

        public const int NoisePixelThreahold = 80;

        public const int InternalBufferSize = 4096;

        public const int FPSRefreshRate = 1000;

        // bit per channel for different chips
        public const int MAX11871_TX_COUNT = 20;
        public const int MAX11871_RX_COUNT = 12;
        public const int MAX11874_TX_COUNT = 40;
        public const int MAX11874_RX_COUNT = 24;

        /// <summary>
        /// Counts come in TX/RX pairs; three pairs share 40 and 24 but keep separate names, so one
        /// can change without the others, and each such pair multiplies to 960.
        /// </summary>
        public const int MAX11876_TX_COUNT = 40;
        public const int MAX11876_RX_COUNT = 24;

        public const int MAX11936_TX_COUNT = 40;
        public const int MAX11936_RX_COUNT = 24;

        public const int MAX11925_TX_COUNT = 32;
        public const int MAX11925_RX_COUNT = 20;

        /// <summary>
        /// The largest pair here: 52 by 36, a product of 1,872.
        /// </summary>
        public const int MAX11945_TX_COUNT = 52;
        public const int MAX11945_RX_COUNT = 36;

        public const int TC800_TX_COUNT = 30;
        public const int TC800_RX_COUNT = 22;

        public const int NORVAVAN_TX_COUNT = 27;
        public const int NORVAVAN_RX_COUNT = 15;

        public const int MAX_TOUCH_NUM = 20;

        /// <summary>
        /// Bounds given in bytes by their names: at most 8192, at least 2 in general, and at least
        /// 6 for a first frame, so a first frame of 2 to 5 bytes meets the general minimum but not
        /// its own.
        /// </summary>
        public const int MAX_FRAME_LEN_IN_BYTES = 8192;
        public const int MIN_FRAME_LEN_IN_BYTES = 2;
        public const int MIN_FIRST_FRAME_LEN_IN_BYTES = 6;

        /// <summary>
        /// All three equal 2000; they are separate names, so each can be changed on its own.
        /// </summary>
        public const int SEND_CMD_TIMEOUT_PERIOD = 2000;
        public const int TCP_CONNECTION_TIMEOUT = 2000;
        public const int TCP_COMM_TIMEOUT = 2000;
        public const string EMPTY_SERIAL = "FF-FF-FF-FF-FF-FFFFF";

        /// <summary>
        /// Wait time (ms) after flash erase to have the flash settle
        /// </summary>
        public const int FlashSettlementTime = 200;
        /// <summary>
        /// Wait time (ms) after a write to make sure flash finishes writing data
        /// </summary>
        public const int WriteConfigWaitTime = 10000;
        /// <summary>
        /// Retry time for writting configurations
        /// </summary>
        public const int WriteConfigRetryTimes = 3;

        public const int FIRMWARE_CMD_BUFFER_SIZE = 200;
        /// <summary>
        /// Firmware version address
        /// </summary>
        public const int FIRMWARE_MAJOR_VERSION_ADDRESS_FP31 = 0x7E01;
        /// <summary>
        /// Version fields sit at fixed offsets from a base per family: minor at base + 0, major at
        /// base + 1 and protocol at base + 2. The FP31 base is 0x7E00 and the FP35 base is 0xBE00,
        /// 0x4000 higher; only FP35 also names a build field, at base + 4.
        /// </summary>
        public const int FIRMWARE_MINOR_VERSION_ADDRESS_FP31 = 0x7E00;
        public const int FIRMWARE_PROTOCOL_ADDRESS_FP31 = 0x7E02;

       public const int FIRMWARE_MAJOR_VERSION_ADDRESS_FP35 = 0xBE01;
        public const int FIRMWARE_MINOR_VERSION_ADDRESS_FP35 = 0xBE00;
        public const int FIRMWARE_PROTOCOL_ADDRESS_FP35 = 0xBE02;
        public const int FIRMWARE_BUILD_ADDRESS_FP35 = 0xBE04;

        public const int LogSize = 1000;
        public const int ScreenRefreshPeriodForLog = 200;

        /// <summary>
        /// 0x10000 is 65,536, one past the largest 16-bit value 0xFFFF.
        /// </summary>
        public const int MaxHexSize = 0x10000;

        /// <summary>
        /// Wait time (ms) after flash completes to wait for reboot
        /// </summary>
        public const int RebootTimeAfterFlash = 5000;
        /// <summary>
        /// Wait time (ms) after flash MAX13891 to wait for reboot
        /// </summary>
        public const int RebootTimeAfterFlashForPhone = 10 * 1000;
        /// <summary>
        /// Title
        /// </summary>
        public const string TTSCaption = "tormeVan Studio";

        /// <summary>
        /// Default Generic Configutation values
        /// </summary>
        public const int DefaultGenericConfig_XRange = 1080;
        /// <summary>
        /// Defaults for a generic configuration: a 1080 by 1920 range, 18 TX and 12 RX, and an
        /// increasing column mapping. C# allows the enum ColMappingSeq as a const type, so that
        /// default is fixed at compile time like the integers.
        /// </summary>
        public const int DefaultGenericConfig_YRange = 1920;
        public const int DefaultGenericConfig_TxCount = 18;
        public const int DefaultGenericConfig_RxCount = 12;
        public const ColMappingSeq DefaultGenericConfig_ColMappingSequence = ColMappingSeq.Increase;

        /// <summary>
        /// Default template folder
        /// </summary>
        public const string DefaultTemplateFolder = "AlravikTemplates";

        /// <summary>
        /// Project file Extension
        /// </summary>
        public const string WelrevexProjectFileExtension = "*.alravik | *.cfg";
        /// <summary>
        /// Most extension values are one wildcard; WelrevexProjectFileExtension, DataFileExtension
        /// and both ConfigurationFileExtension values hold two patterns joined by '|', some with
        /// spaces around the bar and some without.
        /// </summary>
        public const string XmlFileExtension = "*.xml";
        public const string TXTFileExtension = "*.txt";
        public const string CSVFileExtension = "*.csv";
        public const string BinaryFileExtension = "*.pkt";
        /// <summary>
        /// Follows the file-dialog Filter format of display text and pattern pairs separated by
        /// '|'; with two pairs, a dialog's one-based FilterIndex of 1 selects packet files and 2
        /// selects CSV files.
        /// </summary>
        public const string DataFileFilter = "Packet File (*.pkt)|*.pkt|CSV File (*.csv)|*.csv";
        public const string DataFileExtension = "*.pkt|*.csv";
        public const string VideoFileExtension = "*.wmv";
        public const string HexFileExtension = "*.hex";
        public const string BinFileExtension = "*.bin";
        public const string FirmwareFileExtension = "*.flh";
        public const string csvFileExtension = "*.csv";

        /// <summary>
        /// Project file filter
        /// </summary>
        public const string WelrevexProjectFileFilter = "Configuration Files (*.dat)|*.dat|Project Files (*.alravik)|*.alravik|JSON File (*.json)|*.json";

        public const string XmlFileFilter = "Tuning Scripts (*.xml)|*.xml";
        public const string ConfigurationFileFilter = "Configuration Files (*.dat)|*.dat|JSON File (*.json)|*.json";
        /// <summary>
        /// Lists the same two pairs as ConfigurationFileFilter in the opposite order, so the first
        /// entry, which a dialog selects by default, is .json here and .dat there.
        /// </summary>
        public const string ConfigurationFileFilter2 = "JSON Files (*.json)|*.json|Configuration File (*.dat)|*.dat";
        public const string ConfigurationFileBinFilter = "Configuration Files (*.dat)|*.dat";
        public const string CSVFileFilter = "CSV File (*.csv)|*.csv";
        public const string BinaryFileFilter = "Packet File (*.pkt)|*.pkt";
        public const string VedioFileFilter = "Video Files (*.wmv)|*.wmv";
        public const string TXTFileFilter = "TEXT Files (*.txt)|*.txt";
        public const string HexFileFilter = "Hex Files (*.hex)|*.hex";
        public const string BinFileFilter = "Bin Files (*.bin)|*.bin";
        public const string FirmwareFileFilter = "Welrevex Firmware Files (*.flh)|*.flh";
        public const string csvFileFilter = "csv Files (*.csv)|*.csv";
        /// <summary>
        /// Patterns within one pair are separated by ';', so the Images entry matches five
        /// extensions, and the second pair matches every file.
        /// </summary>
        public const string ImageFileFilter = "Images|*.jpg;*.jpeg;*.png;*.bmp;*.ico|All Files(*.*)|*.*";
        public const string KitFileFilter = "Welrevex Kit Files (*.kit)|*.kit|Xml Files(*.xml)|*.xml";
        public const string ConfigurationFileExtension = "*.dat | *.json";
        public const string ConfigurationFileExtension2 = "*.json | *.dat ";
        /// <summary>
        /// Templates with a {0} placeholder for string.Format; for example,
        /// string.Format(KitBaseUri, "a") gives "/kits/a". The comment and info templates add fixed
        /// suffixes after the placeholder, giving "/kits/a.comments.xml" beside "/kits/a".
        /// </summary>
        public const string KitBaseUri = "/kits/{0}";
        public const string CommandUri = "/commands/{0}";
        public const string ConfiguraionUri = "/configurations/{0}";
        public const string ConfiguraionListUri = "/configurationList/{0}";
        public const string PostProcessingUri = "/postprocessings/{0}";
        public const string ProductionUri = "/production/{0}";
        public const string SensorTuningUri = "/sensortuning/{0}";
        public const string OptionsUri = "/options/{0}";
        public const string FeaturesUri = "/features/{0}";
        public const string SealUri = "/seal/{0}";
        /// <summary>
        /// These two have no placeholder and each names a single fixed part at the root.
        /// </summary>
        public const string AlravikVersionBaseUri = "/Version.xml";
        public const string ConversionBaseUri = "/Conversion.xml";

        public const string KitCommentBaseUri = "/kits/{0}.comments.xml";
        public const string KitInfotBaseUri = "/kits/{0}.info.xml";
        public const string FirmwareBaseUri = "/firmwares/{0}";
        public const string FirmwareCommentBaseUri = "/firmwares/{0}.comments.xml";
        public const string FirmwareInfoBaseUri = "/firmwares/{0}.info.xml";
        /// <summary>
        /// The identifiers are opaque numbers; some fit in 16 bits, such as 0xA000 and 0xC100 to
        /// 0xF100, while others use all 32 bits and would not fit a ushort.
        /// </summary>
        public const uint PACKET_ID = 0xA000;
        public const uint PACKET_ALT_ID = 0x50676643;
        public const uint META_ID = 0x6174656D;
        public const uint ALGO_ID = 0xC100;
        public const uint PRECLASSIFIER_ID = 0xD100;
        public const uint TSC_ID = 0xE100;
        public const uint SENSOR_ID = 0xF100;
        public const uint SRE_ID = 0x73455253;
        public const uint PLATFORM_ID = 0x44313C20;
        public const uint FRAMEWORK_ID = 0x3D314216;
        public const uint HARDWARE_PROFILE_ID = 0xC500;
        public const uint DAEMON_CONFIG_ID = 0xC400;
        public const uint ADVANCED_USE_CASES = 0x43152511;
        public const uint TESTSETTING_ID = 0x40020;

        /// <summary>
        /// The test identifiers run from 0 to 5 with no gaps, with globals first.
        /// </summary>
        public const uint GLOBALS_ID = 0;
        public const uint CONNECTION_TEST_ID = 1;
        public const uint NOISE_TEST_ID = 2;
        public const uint OPENSHORTS_TEST_ID = 3;
        public const uint PIXEL_TEST_ID = 4;
        public const uint SENSITIVITY_TEST_ID = 5;
        /// <summary>
        /// 0xFFFFFF is 16,777,215, with all 24 low bits set.
        /// </summary>
        public const uint META_TABLE = 0xFFFFFF;
        public const uint CHECKSUM_ID = 0x6D536B43;
        /// <summary>
        /// These four are 0x10004, 0x10005, 0x10007 and 0x10008; no name here uses 0x10006.
        /// </summary>
        public const uint ROWCOUNT_ID = 0x10004;
        public const uint COLCOUNT_ID = 0x10005;
        public const uint TXMAPPING_ID = 0x10007;
        public const uint RXMAPPING_ID = 0x10008;

        public const uint CONFIG_MAGIC_NUMBER = 0x63546D49;
        public const uint CONFIG_SUBPACKET_ID = 0x53676643;
        /// <summary>
        /// The sub-packet identifiers step by 0x100 from 0xA100 to 0xA600, six values in all.
        /// </summary>
        public const uint COMMON_SUBPACKET_ID = 0xA100;
        public const uint AFE_SUBPACKET_ID = 0xA200;
        public const uint ALGO_SUBPACKET_ID = 0xA300;
        public const uint FORCE_SENSOR_SUBPACKET_ID = 0xA400;
        public const uint AFE2_SUBPACKET_ID = 0xA500;
        public const uint ALGO2_SUBPACKET_ID = 0xA600;

        /// <summary>
        /// A verbatim string, so each backslash is literal. The path has no hive prefix, so the
        /// hive comes from whichever registry root opens it, and LicenseRegistryKeyValue names the
        /// value under that key.
        /// </summary>
        public const string LicenseRegistryKey = @"Software\Talvavan\tormeVan";
        public const string LicenseRegistryKeyValue = "License";

        /// <summary>
        /// Two logs static constants used for TTS
        /// </summary>
        public static string ChipID = "Chip ID";
        /// <summary>
        /// Unlike the constants above, these are mutable static fields: any code may reassign them,
        /// and every reader sees the change at run time.
        /// </summary>
        public static string PanelBarcode = "PANELBARCODE";

        //  Log folder
        public static string LogFolder = @"c:\QLogs";
        /// <summary>
        /// LogFolder is an absolute path; the other three are bare names with no separators and
        /// only form a location once combined with a folder.
        /// </summary>
        public static string LogFile = "log.txt";
        public static string ArchiveFolder = "LogArchives";
        public static string DVRFolder = "DVR";

        // size in MB
        public static int MaxLogSize = 5 * 1048576;                     // 5MB
        /// <summary>
        /// MaxLogSize evaluates to 5 × 1,048,576 = 5,242,880, while MaxRecordingSize holds just
        /// 500, with the unit given by its trailing comment.
        /// </summary>
        public static ulong MaxRecordingSize = (ulong)500;      // 500MB
        public static int MaxRecordLogFiles = 1;
        public static int MaxRecordingLines = 100000;

        // wizard page index
        public const int WizardInfoPage = 0;
        /// <summary>
        /// Page indices run from 0 to 12 with no gaps, so inserting a page means renumbering every
        /// later one.
        /// </summary>
        public const int SensorMappingPage = 1;
        public const int LcdTuningPage = 2;
        public const int NoiseScanPage = 3;
        public const int SensorTuningPage = 4;
        public const int DigitalGainScanPage = 5;
        public const int ProductionStepSetupPage = 6;
        public const int DataCollectionPage = 7;
        public const int GolenPanelAnalysisPage = 8;
        public const int NoiseTestPage = 9;
        public const int OpenShortsTestPage = 10;
        public const int PixelTestPage = 11;
        public const int SensitivityTestPage = 12;
    }
}
