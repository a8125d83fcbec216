/*
 * Holds one touch-controller project (chip ID, protocol version, kit, firmware header, a
 * chip-specific configuration set that carries the production test settings, and sensor tuning)
 * and loads and saves it. OpenAlravik reads binary and JSON config files into an SDTTP1
 * configuration list and opens any other file as a System.IO.Packaging package, whose parts are
 * decrypted where needed and deserialized, with the kit's chip and protocol choosing the
 * configuration type. Tool results are written into the live objects, after which the project is
 * either marked dirty or saved at once with UpdateConfigControl raised. Saving serializes the
 * objects into the *Xml strings and writes each string into its package part.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.IO.Packaging;
using Shared;
using System.Xml.Serialization;
using System.ComponentModel;

namespace TouchController
{
    using System.Windows;

    /// <summary>
    /// Every notifying setter below goes through Model.OnPropertyChanged. Most setters compare
    /// against the stored field first, so bindings are told only of real changes; IsDirty and
    /// FileName notify on every assignment.
    /// </summary>
    public class AlravikProject : Model
    {
        /// <summary>
        /// The open project package, kept open between OpenAlravik and later saves so SaveAlravik
        /// can write parts back into it. OpenAlravik, SaveAlravikAs and CloseAlravik close the
        /// previous one before replacing or dropping it. Opening a binary or JSON file leaves it
        /// untouched, because those formats are rewritten whole.
        /// </summary>
        private Package _package;
        /// <summary>
        /// Besides the ChipID setter, OpenNORVAVANConfigFile and OpenJSONFile write this field
        /// directly by ref through DecodeChipIDAndRev, so that change raises no ChipID
        /// notification.
        /// </summary>
        private ChipID _chipID;
        private ProtocolVersion _protocolVersion;
        private Kit _kit;
        private FLH _flh;
        private IConfiguration _configuration;
        private SensorTuningConfig _sensorTuning;
        /// <summary>
        /// Also the target path of SaveAlravik, which fails if the file does not exist, so a
        /// project needs a file name before its first plain save. ClearAll and CloseAlravik reset
        /// it to empty.
        /// </summary>
        private string _fileName = string.Empty;
        /// <summary>
        /// Read and written only through IsDirty, so the FileNameWithDirtyFlag notification follows
        /// every change.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// Filled by CreateEditableSectionlist from both constructors, so it is never null after
        /// construction.
        /// </summary>
        private List<string> _editableSections;

        #region properties
        /// <summary>
        /// True for every chip ID except QTC800H, Unknown included.
        /// </summary>
        public bool HasDriveMode
        {
            get
            {
                return this.ChipID != ChipID.QTC800H ? true : false;
            }
        }
        public bool IsFake { get; set; }
        /// <summary>
        /// The setter raises FileNameWithDirtyFlag rather than IsDirty, because the window title
        /// shows the flag through that string. Tool writes, handlers and CloneConfig set it; the
        /// save, open and close paths clear it.
        /// </summary>
        public bool IsDirty
        {
            get
            {
                return _dirty;
            }
            set
            {
                _dirty = value;
                this.OnPropertyChanged("FileNameWithDirtyFlag");
            }
        }
        public List<string> EditableSection
        {
            get
            {
                return _editableSections;
            }
        }
        /// <summary>
        /// Raises both FileName and FileNameWithDirtyFlag, because the flagged name is derived from
        /// this value.
        /// </summary>
        public string FileName
        {
            get
            {
                return _fileName;
            }
            set
            {
                _fileName = value;
                OnPropertyChanged("FileName");
                OnPropertyChanged("FileNameWithDirtyFlag");
            }
        }
        /// <summary>
        /// Appends a star while there are unsaved changes, e.g. "Panel" becomes "Panel*" when
        /// IsDirty is true.
        /// </summary>
        public string FileNameWithDirtyFlag
        {
            get
            {
                if (this.IsDirty)
                {
                    return FileName + "*";
                }
                else
                {
                    return FileName;
                }
                
            }
        }
        /// <summary>
        /// Together with ProtocolVersion this selects the concrete configuration type on create,
        /// load and save, and the branch used when tuning or gain results are written back.
        /// </summary>
        public ChipID ChipID
        {
            get
            {
                return _chipID;
            }
            set
            {
                if (this._chipID != value)
                {
                    this._chipID = value;
                    this.OnPropertyChanged("ChipID");
                }
            }
        }
        /// <summary>
        /// Reads the revision from the attached firmware header; binary and JSON opens never set
        /// Flh, so for those projects this returns "Unknown" unless firmware is attached later.
        /// </summary>
        public string ChipRev
        {
            get
            {
                if (Flh != null)
                {
                    return Flh.GetChipRev();
                }
                return "Unknown";

            }
        }
        public ProtocolVersion ProtocolVersion
        {
            get
            {
                return _protocolVersion;
            }
            set
            {
                if (this._protocolVersion != value)
                {
                    this._protocolVersion = value;
                    this.OnPropertyChanged("ProtocolVersion");
                }
            }
        }
        public Kit Kit
        {
            get
            {
                return _kit;
            }
            set
            {
                if (this._kit != value)
                {
                    this._kit = value;
                    this.OnPropertyChanged("Kit");
                }
            }
        }
        /// <summary>
        /// The parsed firmware header; AttachFLH sets it together with FLHXml so the two match when
        /// the package is next saved.
        /// </summary>
        public FLH Flh
        {
            get
            {
                return _flh;
            }
            set
            {
                if (this._flh != value)
                {
                    this._flh = value;
                    this.OnPropertyChanged("Flh");
                }
            }
        }
        /// <summary>
        /// Its concrete type depends on the chip and protocol pair, and the production settings
        /// live inside it, so replacing it also replaces what Production returns.
        /// </summary>
        public IConfiguration Configuration
        {
            get
            {
                return _configuration;
            }
            set
            {
                if (this._configuration != value)
                {
                    this._configuration = value;
                    this.OnPropertyChanged("Configuration");
                }
            }
        }
        /// <summary>
        /// A proxy for Configuration.Production. With no configuration the getter returns null and
        /// the setter does nothing, so every load path assigns Configuration before Production.
        /// </summary>
        public ProductionConfig Production
        {
            get
            {            
                if (this.Configuration != null)
                {
                    return Configuration.Production;
                }
                return null;          
            }
            set
            {
                if (Configuration != null)
                {
                    if (this.Configuration.Production != value)
                    {
                        this.Configuration.Production = value;
                        this.OnPropertyChanged("Production");
                    }
                }
            }
        }
        public SensorTuningConfig SensorTuning
        {
            get
            {
                return _sensorTuning;
            }
            set
            {
                if (this._sensorTuning != value)
                {
                    this._sensorTuning = value;
                    this.OnPropertyChanged("SensorTuning");
                }
            }
        }

        /// <summary>
        /// Combines the enum names, e.g. "MAX11876 P8".
        /// </summary>
        public string DeviceName
        {
            get
            {
                return string.Format("{0} {1}", this.ChipID, this.ProtocolVersion);
            }
        }
        /// <summary>
        /// The *Xml properties are serialized copies of each section. OpenAlravik fills them from
        /// the package parts, SavePackage refreshes them from the objects before writing, and
        /// CloneEditableSection builds its copy from these strings rather than from the live
        /// objects.
        /// </summary>
        public string KitXml { get; set; }
        public string FLHXml { get; set; }
        public string ConfigurationXml { get; set; }
        public string PostProcessingXml { get; set; }
        public string ProductionXml { get; set; }
        public string OptionsXml { get; set; }
        public string SensorTuningXml { get; set; }
        
        #endregion

        /// <summary>
        /// Starts with UNKNOWN chip and protocol and no kit or configuration, ready for OpenAlravik.
        /// </summary>
        public AlravikProject()
        {
            // ChipID and ProtocolVersion stay Unknown until OpenAlravik reads a kit or a config
            // file; no configuration, kit or production exists yet.
            this.ChipID = ChipID.Unknown;
            this.ProtocolVersion = ProtocolVersion.Unknown;

            CreateEditableSectionlist();
        }

        /// <summary>
        /// Builds a fresh project for the chip and protocol pair: a kit describing them, default
        /// sensor tuning, and the matching empty configuration set. No file name or package is set,
        /// so SaveAlravikAs has to run before SaveAlravik.
        /// </summary>
        public AlravikProject(ChipID chipID, ProtocolVersion protocol, bool fake = false)
        {
            this.IsFake = fake;
            CreateEditableSectionlist();

            this.ChipID = chipID;
            this.ProtocolVersion = protocol;
            //---create kit -----
            {
                this.Kit = new Kit();
                this.Kit.Desc = String.Format("New ALRAVIK project for {0}. protocol {1}", chipID, protocol);
                this.Kit.ChipId = chipID.ToString();
                this.Kit.ProtocolV = protocol.ToString();
            }

            //---create sensorTuning -----
            {
                SensorTuning = new SensorTuningConfig();
            }
     
            // The chain is a run of independent checks, and each pair appears in at most one of
            // them; a pair that no check matches leaves Configuration null.
            if (protocol == ProtocolVersion.P4 && chipID == ChipID.MAX11871)
            {
                Configuration = new ConfigSetMax11871P4();
            }
            if (protocol == ProtocolVersion.P5 && chipID == ChipID.MAX11871)
            {
                Configuration = new ConfigSetMax11871P5();

            }
            if (protocol == ProtocolVersion.P6 && chipID == ChipID.MAX11871)
            {
                Configuration = new ConfigSetMax11871P6();
            }
            if (protocol == ProtocolVersion.P7 && chipID == ChipID.MAX11871)
            {
                Configuration = new ConfigSetMax11871P7();

            }
            if (protocol == ProtocolVersion.P8 && chipID == ChipID.MAX11874)
            {
                Configuration = new ConfigSetMax11874P8();
            }
            if (protocol == ProtocolVersion.P8 && chipID == ChipID.MAX11876)
            {
                // ConfigSetMax11876P8 takes the chip ID because QTC800H with P8 builds the same
                // set further down.
                Configuration = new ConfigSetMax11876P8(ChipID.MAX11876);
            }
            if (protocol == ProtocolVersion.P11 && chipID == ChipID.MAX11925)
            {
                Configuration = new ConfigSetMax11925P11();
            }
            if (protocol == ProtocolVersion.P12 && chipID == ChipID.QTC800T)
            {
                // QTC800T is paired with the 11945 P12 set, just as GetDeviceInfoFromKit maps a
                // kit chip string "MAX11945" to QTC800T.
                Configuration = new ConfigSetMax11945P12();
            }
            if (protocol == ProtocolVersion.P13)
            {
                if (chipID == ChipID.QTC800S || chipID == ChipID.QTC801S)
                {
                    // QTC800S and QTC801S share the TC800 P13 set; other chips with P13 get no
                    // configuration here.
                    Configuration = new ConfigSetTC800P13();
                }
            }

            if (protocol == ProtocolVersion.P8 && chipID == ChipID.QTC800H)
            {
                Configuration = new ConfigSetMax11876P8(ChipID.QTC800H);
            }

            // NORVAVAN protocols pick their configuration by protocol alone, whatever the chip.
            if (protocol == ProtocolVersion.SDTTP1)
            {
                Configuration = new ConfigSetSDTTP1();
            }

            if(protocol == ProtocolVersion.SDTTP2)
            {
                Configuration = new ConfigSetSDTTP2();
            }
        }

        /// <summary>
        /// Raised with null event args whenever the configuration changes underneath the UI: after
        /// tuning or gain results are saved, after production settings are copied, and from
        /// UpdateConfigUI.
        /// </summary>
        public event EventHandler UpdateConfigControl;

        /// <summary>
        /// Stores a sensor tuning result and saves it to file at once. Older chips (MAX11871 P4 to
        /// P7, MAX11874 and MAX11876 P8, QTC800H P8) take the scan frequency into TouchConfig and
        /// the phase settings into PrivateConfig. Chips with a calibration table list (MAX11925
        /// P11, QTC800T P12, QTC800S/801S P13) update the list entry at index. Configuration and
        /// FileName must already be set, because every branch reads the configuration and
        /// SaveAlravik needs an existing file.
        /// </summary>
        public void WriteSensorTuningResult(SensorTuningParams result, int index = 0, bool isDefaultIndex = false)
        {
            // save result to memory
            for (int i = 0; i < this._configuration.CalibrationTable.Channels.Count; i++)
            {
                // Every channel first gets the same offset; the table-list branches below then
                // give each channel its own value from ChannelOffsetList.
                this._configuration.CalibrationTable.Channels[i].Offset = result.ChannelOffsetValue;
            }
            if (this.ChipID == ChipID.MAX11871)
            {
                if (this._protocolVersion == ProtocolVersion.P4)
                {
                    // Writes the scan frequency into the touch configuration itself, because these
                    // protocols have no per-frequency calibration tables.
                    this._configuration.TouchConfig.Frequency.DefaultScanDiv10 = result.ScanFrequency;
                    // The as-cast yields null when PrivateConfig is of another type, and then the
                    // phase settings are skipped without an error.
                    PrivateConfigMax11871P4 privateConfig = this._configuration.PrivateConfig as PrivateConfigMax11871P4;
                    if (privateConfig != null)
                    {
                        // The casts narrow the result values to the field widths of the private
                        // configuration, sbyte for delays and byte for amplitude, so the tuning
                        // values must already fit those ranges.
                        privateConfig.NumberOfDrivePhaseDelay = (sbyte)result.DrivePhaseDelay;
                        privateConfig.NumberOfOffsetPhaseDelay = (sbyte)result.OffsetPhaseDelay;
                        privateConfig.OffsetAmplitude = (byte)result.OffsetAmplitude;
                    }
                }
                // P5, P6 and P7 repeat the P4 steps; only the private configuration type differs.
                if (this._protocolVersion == ProtocolVersion.P5)
                {
                    this._configuration.TouchConfig.Frequency.DefaultScanDiv10 = result.ScanFrequency;
                    PrivateConfigMax11871P5 privateConfig = this._configuration.PrivateConfig as PrivateConfigMax11871P5;
                    if (privateConfig != null)
                    {
                        privateConfig.NumberOfDrivePhaseDelay = (sbyte)result.DrivePhaseDelay;
                        privateConfig.NumberOfOffsetPhaseDelay = (sbyte)result.OffsetPhaseDelay;
                        privateConfig.OffsetAmplitude = (byte)result.OffsetAmplitude;
                    }
                }
                if (this._protocolVersion == ProtocolVersion.P6)
                {
                    this._configuration.TouchConfig.Frequency.DefaultScanDiv10 = result.ScanFrequency;
                    PrivateConfigMax11871P6 privateConfig = this._configuration.PrivateConfig as PrivateConfigMax11871P6;
                    if (privateConfig != null)
                    {
                        privateConfig.NumberOfDrivePhaseDelay = (sbyte)result.DrivePhaseDelay;
                        privateConfig.NumberOfOffsetPhaseDelay = (sbyte)result.OffsetPhaseDelay;
                        privateConfig.OffsetAmplitude = (byte)result.OffsetAmplitude;
                    }
                }
                if (this._protocolVersion == ProtocolVersion.P7)
                {
                    this._configuration.TouchConfig.Frequency.DefaultScanDiv10 = result.ScanFrequency;
                    PrivateConfigMax11871P7 privateConfig = this._configuration.PrivateConfig as PrivateConfigMax11871P7;
                    if (privateConfig != null)
                    {
                        privateConfig.NumberOfDrivePhaseDelay = (sbyte)result.DrivePhaseDelay;
                        privateConfig.NumberOfOffsetPhaseDelay = (sbyte)result.OffsetPhaseDelay;
                        privateConfig.OffsetAmplitude = (byte)result.OffsetAmplitude;
                    }
                }
            }
            if (this.ChipID == ChipID.MAX11874 && this._protocolVersion == ProtocolVersion.P8)
            {
                this._configuration.TouchConfig.Frequency.DefaultScanDiv10 = result.ScanFrequency;
                PrivateConfigMax11874P8 privateConfig = this._configuration.PrivateConfig as PrivateConfigMax11874P8;
                if (privateConfig != null)
                {
                    // Three drive delays, two offset delays, two amplitudes and one correlator
                    // delay are copied field for field with the same numbering as the result.
                    privateConfig.DrivePhaseDelay1 = (sbyte)result.DrivePhaseDelay1;
                    privateConfig.DrivePhaseDelay2 = (sbyte)result.DrivePhaseDelay2;
                    privateConfig.DrivePhaseDelay3 = (sbyte)result.DrivePhaseDelay3;
                    privateConfig.OffsetPhaseDelay1 = (sbyte)result.OffsetPhaseDelay1;
                    privateConfig.OffsetPhaseDelay2 = (sbyte)result.OffsetPhaseDelay2;
                    privateConfig.OffsetAmplitude1 = (byte)result.OffsetAmplitude1;
                    privateConfig.OffsetAmplitude2 = (byte)result.OffsetAmplitude2;
                    privateConfig.CorrelatorDelay = (byte)result.CorrelatorDelay;
                }
            }
            if (this.ChipID == ChipID.MAX11876 && this._protocolVersion == ProtocolVersion.P8)
            {
                this._configuration.TouchConfig.Frequency.DefaultScanDiv10 = result.ScanFrequency;
                PrivateConfigMax11876P8 privateConfig = this._configuration.PrivateConfig as PrivateConfigMax11876P8;
                if (privateConfig != null)
                {
                    privateConfig.DrivePhaseDelay1 = (sbyte)result.DrivePhaseDelay1;
                    privateConfig.DrivePhaseDelay2 = (sbyte)result.DrivePhaseDelay2;
                    privateConfig.DrivePhaseDelay3 = (sbyte)result.DrivePhaseDelay3;
                    privateConfig.OffsetPhaseDelay1 = (sbyte)result.OffsetPhaseDelay1;
                    privateConfig.OffsetPhaseDelay2 = (sbyte)result.OffsetPhaseDelay2;
                    privateConfig.OffsetAmplitude1 = (byte)result.OffsetAmplitude1;
                    privateConfig.OffsetAmplitude2 = (byte)result.OffsetAmplitude2;
                    privateConfig.CorrelatorDelay = (byte)result.CorrelatorDelay;
                }

            }
            if(this.ChipID == ChipID.MAX11925 && this._protocolVersion == ProtocolVersion.P11)
            {
                // The working table is the configuration's current CalibrationTable; if it is not
                // of this type the branch writes nothing.
                CalibrationTableMax11925P11 table = this.Configuration.CalibrationTable as CalibrationTableMax11925P11;
                if (table != null)
                {
                    // Loads the stored list entry into the working table first, so every field the
                    // tuning does not set keeps its saved value; index must address an existing
                    // entry here.
                    table.Clone(this.Configuration.CalibrationTableList[index]);
                    table.Frequency.DefaultScanDiv10 = result.ScanFrequency;
                    for (int i = 0; i < table.Channels.Count; i++)
                    {
                        // ChannelOffsetList must hold at least as many values as the table has
                        // channels.
                        table.Channels[i].Offset = result.ChannelOffsetList[i];
                    }
                    // Result fields count from 1 and table fields from 0, so DrivePhaseDelay1 goes
                    // to DrivePhaseDelay0, CorrelatorDelay4 to CorPhaseDelay3, and so on.
                    table.DrivePhaseDelay0 = result.DrivePhaseDelay1;
                    table.DrivePhaseDelay1 = result.DrivePhaseDelay2;
                    table.DrivePhaseDelay2 = result.DrivePhaseDelay3;
                    table.DrivePhaseDelay3 = result.DrivePhaseDelay4;
                    table.CorPhaseDelay0 = result.CorrelatorDelay1;
                    table.CorPhaseDelay1 = result.CorrelatorDelay2;
                    table.CorPhaseDelay2 = result.CorrelatorDelay3;
                    table.CorPhaseDelay3 = result.CorrelatorDelay4;
                    table.OffsetPhaseDelay0 = result.OffsetPhaseDelay1;
                    table.OffsetPhaseDelay1 = result.OffsetPhaseDelay2;

                    // Copies the finished working table back into its slot in the list, which is
                    // what the saved file holds.
                    if (index >= 0 && index < Configuration.CalibrationTableList.Count)
                    {
                        Configuration.CalibrationTableList[index].Clone(table);
                    }
                    // Only the table marked as the default one also drives the global default scan
                    // frequency.
                    if (isDefaultIndex)
                    {
                        Configuration.TouchConfig.Frequency.DefaultScanDiv10 = table.Frequency.DefaultScanDiv10;
                    }
                }
            }

            if (this.ChipID == ChipID.QTC800T && this._protocolVersion == ProtocolVersion.P12)
            {
                // Same steps as the MAX11925 branch, plus a second bank of correlator delays (the
                // B fields) and the mutual offset split delay.
                CalibrationTableMax11945P12 table = this.Configuration.CalibrationTable as CalibrationTableMax11945P12;
                if (table != null)
                {
                    table.Clone(this.Configuration.CalibrationTableList[index]);
                    table.Frequency.DefaultScanDiv10 = result.ScanFrequency;
                    for (int i = 0; i < table.Channels.Count; i++)
                    {
                        table.Channels[i].Offset = result.ChannelOffsetList[i];
                    }
                    table.DrivePhaseDelay0 = result.DrivePhaseDelay1;
                    table.DrivePhaseDelay1 = result.DrivePhaseDelay2;
                    table.DrivePhaseDelay2 = result.DrivePhaseDelay3;
                    table.DrivePhaseDelay3 = result.DrivePhaseDelay4;
                    table.CorPhaseDelay0 = result.CorrelatorDelay1;
                    table.CorPhaseDelay1 = result.CorrelatorDelay2;
                    table.CorPhaseDelay2 = result.CorrelatorDelay3;
                    table.CorPhaseDelay3 = result.CorrelatorDelay4;
                    table.CorPhaseDelayB0 = result.CorrelatorDelayB1;
                    table.CorPhaseDelayB1 = result.CorrelatorDelayB2;
                    table.CorPhaseDelayB2 = result.CorrelatorDelayB3;
                    table.CorPhaseDelayB3 = result.CorrelatorDelayB4;
                    table.OffsetPhaseDelay0 = result.OffsetPhaseDelay1;
                    table.OffsetPhaseDelay1 = result.OffsetPhaseDelay2;
                    table.MutualOffsetSplitPhaseDelay = result.MutualOffsetSplitPhaseDelay;

                    if (index >= 0 && index < Configuration.CalibrationTableList.Count)
                    {
                        Configuration.CalibrationTableList[index].Clone(table);
                    }
                    if (isDefaultIndex)
                    {
                        Configuration.TouchConfig.Frequency.DefaultScanDiv10 = table.Frequency.DefaultScanDiv10;
                    }
                }
            }

            if (this.ChipID == ChipID.QTC800S || this.ChipID == ChipID.QTC801S)
            {
                if (this.ProtocolVersion == ProtocolVersion.P13)
                {
                    // Same field mapping as the QTC800T P12 branch, for the TC800 P13 table type.
                    CalibrationTableTC800P13 table = this.Configuration.CalibrationTable as CalibrationTableTC800P13;
                    if (table != null)
                    {
                        table.Clone(this.Configuration.CalibrationTableList[index]);
                        table.Frequency.DefaultScanDiv10 = result.ScanFrequency;
                        for (int i = 0; i < table.Channels.Count; i++)
                        {
                            table.Channels[i].Offset = result.ChannelOffsetList[i];
                        }
                        table.DrivePhaseDelay0 = result.DrivePhaseDelay1;
                        table.DrivePhaseDelay1 = result.DrivePhaseDelay2;
                        table.DrivePhaseDelay2 = result.DrivePhaseDelay3;
                        table.DrivePhaseDelay3 = result.DrivePhaseDelay4;
                        table.CorPhaseDelay0 = result.CorrelatorDelay1;
                        table.CorPhaseDelay1 = result.CorrelatorDelay2;
                        table.CorPhaseDelay2 = result.CorrelatorDelay3;
                        table.CorPhaseDelay3 = result.CorrelatorDelay4;
                        table.CorPhaseDelayB0 = result.CorrelatorDelayB1;
                        table.CorPhaseDelayB1 = result.CorrelatorDelayB2;
                        table.CorPhaseDelayB2 = result.CorrelatorDelayB3;
                        table.CorPhaseDelayB3 = result.CorrelatorDelayB4;
                        table.OffsetPhaseDelay0 = result.OffsetPhaseDelay1;
                        table.OffsetPhaseDelay1 = result.OffsetPhaseDelay2;
                        table.MutualOffsetSplitPhaseDelay = result.MutualOffsetSplitPhaseDelay;

                        if (index >= 0 && index < Configuration.CalibrationTableList.Count)
                        {
                            Configuration.CalibrationTableList[index].Clone(table);
                        }
                        if (isDefaultIndex)
                        {
                            Configuration.TouchConfig.Frequency.DefaultScanDiv10 = table.Frequency.DefaultScanDiv10;
                        }
                    }
                }
            }

            if (this.ChipID == ChipID.QTC800H && this._protocolVersion == ProtocolVersion.P8)
            {
                // QTC800H uses the MAX11876 P8 private configuration layout, so it shares that
                // branch's field mapping.
                this._configuration.TouchConfig.Frequency.DefaultScanDiv10 = result.ScanFrequency;
                PrivateConfigMax11876P8 privateConfig = this._configuration.PrivateConfig as PrivateConfigMax11876P8;
                if (privateConfig != null)
                {
                    privateConfig.DrivePhaseDelay1 = (sbyte)result.DrivePhaseDelay1;
                    privateConfig.DrivePhaseDelay2 = (sbyte)result.DrivePhaseDelay2;
                    privateConfig.DrivePhaseDelay3 = (sbyte)result.DrivePhaseDelay3;
                    privateConfig.OffsetPhaseDelay1 = (sbyte)result.OffsetPhaseDelay1;
                    privateConfig.OffsetPhaseDelay2 = (sbyte)result.OffsetPhaseDelay2;
                    privateConfig.OffsetAmplitude1 = (byte)result.OffsetAmplitude1;
                    privateConfig.OffsetAmplitude2 = (byte)result.OffsetAmplitude2;
                    privateConfig.CorrelatorDelay = (byte)result.CorrelatorDelay;
                }
            }

            // save to ALRAVIK file
            SaveAlravik();
            // Raised after the save so listeners read the values as they now stand on disk.
            if (UpdateConfigControl != null)
            {
                UpdateConfigControl(this, null);
            }
        }

        /// <summary>
        /// Writes a gain matrix into the gain table entry of the config list for one bank. Cells
        /// are stored row-major by transmit line as text: with RxCount 20, cell tx 2, rx 3 goes to
        /// item 2*20+3 = 43. Returns false and logs when anything throws, for example a missing
        /// table or a matrix smaller than TxCount by RxCount.
        /// </summary>
        private bool WriteDigitalGainTable2ConfigList(List<List<TestPixel>> signalPeakTable, int bankIndex)
        {
            bool bRet = false;
            try
            {
                ConfigEntry configEntry = ConfigParser.GetGainTable(this.Configuration, bankIndex);
                for (int tx = 0; tx < Configuration.TouchConfig.TxCount; ++tx)
                {
                    for (int rx = 0; rx < Configuration.TouchConfig.RxCount; ++rx)
                    {
                        configEntry.Items[rx + tx * Configuration.TouchConfig.RxCount].Value = signalPeakTable[tx][rx].Value.ToString();
                    }
                }
                bRet = true;
            }
            catch(Exception e)
            {
                Logger.AddError("Failed to write digital gain table to configuration: {0}", e.Message);
            }
            return bRet;
        }

        /// <summary>
        /// Stores a digital gain matrix for the calibration table at index and saves the file.
        /// SDTTP-style protocols write into the config list; table-list chips write into the signal
        /// peak table of that list entry; every other chip gets an error message and nothing is
        /// saved.
        /// </summary>
        public void WriteDigitalGainResult(List<List<TestPixel>> gainMatrix, int index)
        {
            try
            {
                // NORVAVAN-protocol projects keep gain values in the config list rather than in
                // calibration tables, so they take a separate path.
                if (Support.IsNORVAVANProtocol(this.ProtocolVersion))
                {
                    this.WriteDigitalGainTable2ConfigList(gainMatrix, index);
                    this.SaveAlravik();
                    if (UpdateConfigControl != null)
                    {
                        UpdateConfigControl(this, null);
                    }
                }
                else
                {
                    // The variable has the 11925 table type, yet the 11945 and TC800 table casts
                    // are assigned to it, which the compiler allows only because those types
                    // derive from it; they share the SignalPeakTable layout.
                    CalibrationTableMax11925P11 table_11925 = null;
                    if (this.ChipID == ChipID.MAX11925 && this._protocolVersion == ProtocolVersion.P11)
                    {
                        table_11925 = this.Configuration.CalibrationTableList[index] as CalibrationTableMax11925P11;
                    }
                    else if (this.ChipID == ChipID.QTC800T && this._protocolVersion == ProtocolVersion.P12)
                    {
                        table_11925 = this.Configuration.CalibrationTableList[index] as CalibrationTableMax11945P12;
                    }
                    else if (this.ChipID == ChipID.QTC800S || this.ChipID == ChipID.QTC801S)
                    {
                        if (this.ProtocolVersion == ProtocolVersion.P13)
                        {
                            table_11925 = this.Configuration.CalibrationTableList[index] as CalibrationTableTC800P13;
                        }
                    }
                    if (table_11925 != null)
                    {
                        for (int tx = 0; tx < Configuration.TouchConfig.TxCount; ++tx)
                        {
                            for (int rx = 0; rx < Configuration.TouchConfig.RxCount; ++rx)
                            {
                                // Uses the same row-major layout as the config-list path; Number
                                // is a short, so each gain value is cast down to 16 bits.
                                table_11925.SignalPeakTable.Table[tx * Configuration.TouchConfig.RxCount + rx].Number = (short)gainMatrix[tx][rx].Value;
                            }
                        }
                        // Cells past the panel size up to the table capacity are zeroed, e.g. a 30
                        // by 22 panel fills cells 0 to 659 and clears the rest.
                        for (int i = Configuration.TouchConfig.TxCount * Configuration.TouchConfig.RxCount; i < table_11925.SignalPeakTable.TableSzie; ++i)
                        {
                            table_11925.SignalPeakTable.Table[i].Number = 0;
                        }
                        this.SaveAlravik();
                        if (UpdateConfigControl != null)
                        {
                            UpdateConfigControl(this, null);
                        }
                    }
                    else
                    {
                        // Reached for chips without a table list, or when the list entry is not of
                        // the expected type; the user sees the message and nothing is written.
                        const string NOT_SUPPORTED = "The feature is not supported for the connected device.";
                        Logger.AddError(NOT_SUPPORTED);
                        Support.ShowErrorMessageBox(NOT_SUPPORTED);
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and not rethrown, so callers cannot tell from this method
                // whether the save happened.
                Logger.AddError("Failed to save gain values to ALRAVIK: {0}", e.Message);
            }
        }

        /// <summary>
        /// Builds a detached project from the *Xml strings rather than the live objects, so edits
        /// not yet serialized by a save are not in the copy. The configuration and the file are not
        /// carried over.
        /// </summary>
        public AlravikProject CloneEditableSection()
        {
            AlravikProject alravik = new AlravikProject();
            alravik.ProtocolVersion = this.ProtocolVersion;
            alravik.ChipID = this.ChipID;
            alravik.KitXml = this.KitXml;
            alravik.SensorTuningXml = this.SensorTuningXml;
            alravik.ProductionXml = this.ProductionXml;

            alravik.Kit = XFile.ReadFromXmlString<Kit>(this.KitXml);
            alravik.SensorTuning = XFile.ReadFromXmlString<SensorTuningConfig>(this.SensorTuningXml);
            alravik.Production = XFile.ReadFromXmlString<ProductionConfig>(this.ProductionXml);
            
            return alravik;
        }
        /// <summary>
        /// Takes the editable sections back from a copy made by CloneEditableSection. The
        /// production change handler is detached from the old production before the swap and
        /// attached to the new one, so only the current settings mark the project dirty.
        /// </summary>
        public void CopyEditableSection(AlravikProject alravik)
        {
            this.ProtocolVersion = alravik.ProtocolVersion;
            this.ChipID = alravik.ChipID;
            this.Kit = alravik.Kit;
            this.SensorTuning = alravik.SensorTuning;
            RemoveProductionChangeEvent();
            this.Production = alravik.Production;
            AddProductionChangeEvent();
            GC.Collect();
        }
        /// <summary>
        /// The fixed section names exposed through EditableSection; both constructors call this.
        /// </summary>
        private void CreateEditableSectionlist()
        {
            _editableSections = new List<string>();
            _editableSections.Add("Description");
            _editableSections.Add("Panel");
            _editableSections.Add("Firmware");
            _editableSections.Add("SensorTuning");
            _editableSections.Add("Production");
        }
        /// <summary>
        /// Deserializes ConfigurationXml into the type chosen by ChipID, then protocol, and sets
        /// the channel limits of that chip. The limits are assigned after loading, so they override
        /// whatever the XML held, e.g. MAX11871 gets 20 transmit lines, 12 receive lines and 12
        /// calibration channels. ChipID and ProtocolVersion must be set first, as
        /// GetDeviceInfoFromKit does in OpenAlravik.
        /// </summary>
        private void CreateConfigFromXml()
        {
            if (this.ChipID == ChipID.MAX11871)
            {
                if (this.ProtocolVersion == ProtocolVersion.P4)
                {
                    Configuration = XFile.ReadFromXmlString<ConfigSetMax11871P4>(ConfigurationXml);
                }

                if (this.ProtocolVersion == ProtocolVersion.P5)
                {
                    this.Configuration = XFile.ReadFromXmlString<ConfigSetMax11871P5>(this.ConfigurationXml);
                }

                if (this.ProtocolVersion == ProtocolVersion.P6)
                {
                    this.Configuration = XFile.ReadFromXmlString<ConfigSetMax11871P6>(this.ConfigurationXml);
                    if (this.Configuration != null)
                    {
                        TouchConfigMax11871P6 touchConfig = this.Configuration.TouchConfig as TouchConfigMax11871P6;
                        // P6 and P7 touch configurations derive their image factor table after
                        // loading, so it matches the loaded settings.
                        touchConfig.ComputeImageFactorTable();
                    }
                }

                if (this.ProtocolVersion == ProtocolVersion.P7)
                {
                    this.Configuration = XFile.ReadFromXmlString<ConfigSetMax11871P7>(this.ConfigurationXml);
                    if (this.Configuration != null)
                    {
                        TouchConfigMax11871P7 touchConfig = this.Configuration.TouchConfig as TouchConfigMax11871P7;
                        touchConfig.ComputeImageFactorTable();
                    }
                }

                if (this.Configuration != null)
                {
                    this.Configuration.TouchConfig.MaxTxCount = 20;
                    this.Configuration.TouchConfig.MaxRxCount = 12;
                    this.Configuration.CalibrationTable.MaxChannelCount = 12;
                }


            }
            else if (this.ChipID == ChipID.MAX11874)
            {
                if (this.ProtocolVersion == ProtocolVersion.P8)
                {
                    this.Configuration = XFile.ReadFromXmlString<ConfigSetMax11874P8>(this.ConfigurationXml);
                }

                if (this.Configuration != null)
                {
                    this.Configuration.TouchConfig.MaxTxCount = 40;
                    this.Configuration.TouchConfig.MaxRxCount = 24;
                    this.Configuration.CalibrationTable.MaxChannelCount = 24;
                }
            }
            else if (this.ChipID == ChipID.MAX11876)
            {
                if (this.ProtocolVersion == ProtocolVersion.P8)
                {
                    this.Configuration = XFile.ReadFromXmlString<ConfigSetMax11876P8>(this.ConfigurationXml);
                }

                if (this.Configuration != null)
                {
                    this.Configuration.TouchConfig.MaxTxCount = 40;
                    this.Configuration.TouchConfig.MaxRxCount = 24;
                    this.Configuration.CalibrationTable.MaxChannelCount = 24;
                }
            }
            else if (this.ChipID == ChipID.MAX11925)
            {
                if (this.ProtocolVersion == ProtocolVersion.P11)
                {
                    this.Configuration = XFile.ReadFromXmlString<ConfigSetMax11925P11>(this.ConfigurationXml);
                }

                if (this.Configuration != null)
                {
                    this.Configuration.TouchConfig.MaxTxCount = 32;
                    this.Configuration.TouchConfig.MaxRxCount = 20;
                    this.Configuration.CalibrationTable.MaxChannelCount = 20;
                }
            }
            else if(this.ChipID == ChipID.MAX11936)
            {
                // MAX11936 with TouchImager loads the MAX11925 P11 set type, but with the larger
                // 40 by 24 limits.
                if (this.ProtocolVersion == ProtocolVersion.TouchImager)
                {
                    this.Configuration = XFile.ReadFromXmlString<ConfigSetMax11925P11>(this.ConfigurationXml);
                }

                if (this.Configuration != null)
                {
                    this.Configuration.TouchConfig.MaxTxCount = 40;
                    this.Configuration.TouchConfig.MaxRxCount = 24;
                    this.Configuration.CalibrationTable.MaxChannelCount = 24;
                }
            }
            else if (this.ChipID == ChipID.QTC800T)
            {
                if (this.ProtocolVersion == ProtocolVersion.P12)
                {
                    this.Configuration = XFile.ReadFromXmlString<ConfigSetMax11945P12>(this.ConfigurationXml);
                }

                if (this.Configuration != null)
                {
                    this.Configuration.TouchConfig.MaxTxCount = 52;
                    this.Configuration.TouchConfig.MaxRxCount = 36;
                    this.Configuration.CalibrationTable.MaxChannelCount = 36;
                }
            }
            else if (this.ChipID == ChipID.QTC800S || this.ChipID == ChipID.QTC801S)
            {
                if (this.ProtocolVersion == ProtocolVersion.P13)
                {
                    this.Configuration = XFile.ReadFromXmlString<ConfigSetTC800P13>(this.ConfigurationXml);
                }

                if (this.Configuration != null)
                {
                    this.Configuration.TouchConfig.MaxTxCount = 30;
                    this.Configuration.TouchConfig.MaxRxCount = 22;
                    this.Configuration.CalibrationTable.MaxChannelCount = 22;
                }
            }
            else if (this.ChipID == ChipID.QTC800H)
            {
                if (this.ProtocolVersion == ProtocolVersion.P8)
                {
                    this.Configuration = XFile.ReadFromXmlString<ConfigSetMax11876P8>(this.ConfigurationXml);
                }

                if (this.Configuration != null)
                {
                    this.Configuration.TouchConfig.MaxTxCount = 30;
                    this.Configuration.TouchConfig.MaxRxCount = 22;
                    this.Configuration.CalibrationTable.MaxChannelCount = 22;
                }
            }

            // Apply Saved Lookuptable Setting
            {
                // Rebuilds the text form of the lookup tables from the loaded values; the stylus
                // tables exist only for some configuration types and are skipped when null.
                if (this.Configuration != null)
                {
                    Configuration.LookupTableX.UpdateText();
                    Configuration.LookupTableY.UpdateText();
                    if (Configuration.StylusLookupTableX != null)
                    {
                        Configuration.StylusLookupTableX.UpdateText();
                    }
                    if (Configuration.StylusLookupTableY != null)
                    {
                        Configuration.StylusLookupTableY.UpdateText();
                    }
                    
                }
            }
        }

        /// <summary>
        /// The mirror of CreateConfigFromXml: serializes Configuration as the type matching the
        /// chip and protocol pair. For a pair no check matches, ConfigurationXml keeps its previous
        /// text.
        /// </summary>
        private void CreateConfigXml()
        {
            if (this.ChipID == ChipID.MAX11871)
            {
                if (this.ProtocolVersion == ProtocolVersion.P4)
                {
                    this.ConfigurationXml = XFile.SaveToXmlString<ConfigSetMax11871P4>(this.Configuration as ConfigSetMax11871P4);
                }

                if (this.ProtocolVersion == ProtocolVersion.P5)
                {
                    this.ConfigurationXml = XFile.SaveToXmlString<ConfigSetMax11871P5>(this.Configuration as ConfigSetMax11871P5);
                }

                if (this.ProtocolVersion == ProtocolVersion.P6)
                {
                    this.ConfigurationXml = XFile.SaveToXmlString<ConfigSetMax11871P6>(this.Configuration as ConfigSetMax11871P6);
                }

                if (this.ProtocolVersion == ProtocolVersion.P7)
                {
                    this.ConfigurationXml = XFile.SaveToXmlString<ConfigSetMax11871P7>(this.Configuration as ConfigSetMax11871P7);
                }
            }
            if (this.ChipID == ChipID.MAX11874 && this.ProtocolVersion == ProtocolVersion.P8)
            {
                this.ConfigurationXml = XFile.SaveToXmlString<ConfigSetMax11874P8>(this.Configuration as ConfigSetMax11874P8);
            }
            if (this.ChipID == ChipID.MAX11876 && this.ProtocolVersion == ProtocolVersion.P8)
            {
                this.ConfigurationXml = XFile.SaveToXmlString<ConfigSetMax11876P8>(this.Configuration as ConfigSetMax11876P8);
            }
            if (this.ChipID == ChipID.MAX11925 && this.ProtocolVersion == ProtocolVersion.P11)
            {
                this.ConfigurationXml = XFile.SaveToXmlString<ConfigSetMax11925P11>(this.Configuration as ConfigSetMax11925P11);
            }
            // MAX11936 with TouchImager is saved as the MAX11925 P11 set type, the same type it
            // was loaded as.
            if (this.ChipID == ChipID.MAX11936 && this.ProtocolVersion == ProtocolVersion.TouchImager)
            {
                this.ConfigurationXml = XFile.SaveToXmlString<ConfigSetMax11925P11>(this.Configuration as ConfigSetMax11925P11);
            }
            if (this.ChipID == ChipID.QTC800T && this.ProtocolVersion == ProtocolVersion.P12)
            {
                this.ConfigurationXml = XFile.SaveToXmlString<ConfigSetMax11945P12>(this.Configuration as ConfigSetMax11945P12);
            }
            if (this.ChipID == ChipID.QTC800S || this.ChipID == ChipID.QTC801S)
            {
                if (this.ProtocolVersion == ProtocolVersion.P13)
                {
                    this.ConfigurationXml = XFile.SaveToXmlString<ConfigSetTC800P13>(this.Configuration as ConfigSetTC800P13);
                }
            }

            if (this.ChipID == ChipID.QTC800H && this.ProtocolVersion == ProtocolVersion.P8)
            {
                this.ConfigurationXml = XFile.SaveToXmlString<ConfigSetMax11876P8>(this.Configuration as ConfigSetMax11876P8);
            }
        }
        /// <summary>
        /// Derives ChipID and ProtocolVersion from the kit strings. The chip string is uppercased
        /// with spaces removed and the protocol uppercased and trimmed, so "qtc 800t" matches
        /// QTC800T and " p8 " matches P8. Anything unrecognized becomes Unknown; with no kit both
        /// values are left as they were.
        /// </summary>
        private void GetDeviceInfoFromKit()
        {
            if (this.Kit == null)
            {
                return;
            }
            string chip = this.Kit.ChipId.ToUpper().Replace(" ", string.Empty);
            string protocol = this.Kit.ProtocolV.ToUpper().Trim();
            string desc = this.Kit.Desc.ToUpper();
            switch (chip)
            {
                case "MAX11871":
                    this.ChipID = ChipID.MAX11871;
                    break;
                case "MAX11874":
                    this.ChipID = ChipID.MAX11874;
                    break;
                case "MAX11876":
                    this.ChipID = ChipID.MAX11876;
                    break;
                case "MAX11936":
                    this.ChipID = ChipID.MAX11936;
                    break;
                // Several spellings map to one chip ID: "HI01" and "MAX11925" give MAX11925,
                // "MAX11945" gives QTC800T and "TC800" gives QTC800S.
                case "HI01":
                case "MAX11925":
                    this.ChipID = ChipID.MAX11925;
                    break;
                case "MAX11945":
                case "QTC800T":
                    this.ChipID = ChipID.QTC800T;
                    break;
                case "TC800":
                case "QTC800S":
                    this.ChipID = ChipID.QTC800S;
                    break;
                case "QTC801S":
                    this.ChipID = ChipID.QTC801S;
                    break;
                case "QTC800H":
                    this.ChipID = ChipID.QTC800H;
                    break;
                default:
                    this.ChipID = ChipID.Unknown;
                    break;
            }

            if (protocol == "P6")
            {
                this.ProtocolVersion = ProtocolVersion.P6;
            }
            else if (protocol == "P5")
            {
                this.ProtocolVersion = ProtocolVersion.P5;
            }
            else if (protocol == "P4")
            {
                this.ProtocolVersion = ProtocolVersion.P4;
            }
            else if (protocol == "P7")
            {
                this.ProtocolVersion = ProtocolVersion.P7;
            }
            else if (protocol == "P8")
            {
                this.ProtocolVersion = ProtocolVersion.P8;
            }
            else if (protocol == "P11")
            {
                this.ProtocolVersion = ProtocolVersion.P11;
            }
            else if (protocol == "P12")
            {
                this.ProtocolVersion = ProtocolVersion.P12;
            }
            else if (protocol == "P13")
            {
                this.ProtocolVersion = ProtocolVersion.P13;
            }
            else if (protocol == "TOUCHIMAGER" || protocol == "HI01A")
            {
                this.ProtocolVersion = ProtocolVersion.TouchImager;
            }
            else
            {
                this.ProtocolVersion = ProtocolVersion.Unknown;
            }
        }
        /// <summary>
        /// Attached to Production.TestSettingChanged by AddProductionChangeEvent, so any production
        /// test edit marks the project dirty.
        /// </summary>
        public void ProductionChangedHandler(object sender, EventArgs e)
        {
            this.IsDirty = true;
        }
        /// <summary>
        /// Lets a caller make the UI reload the configuration without saving.
        /// </summary>
        public void UpdateConfigUI()
        {
            if (UpdateConfigControl != null)
            {
                UpdateConfigControl(this, null);
            }
        }
        /// <summary>
        /// Copies the open package part by part into a new package at path and returns it still
        /// open, so the caller owns and must close it. Returns null when path is the current file
        /// or an existing read-only file, or when a top-level relationship points at a part that
        /// does not exist.
        /// </summary>
        public Package CopyCurrentTo(string path)
        {
            if (path == this.FileName)
            {
                return null;
            }
            if (File.Exists(path))
            {
                if ((File.GetAttributes(path) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    Support.ShowErrorMessageBox("File already exists.");
                    return null;
                }
            }

            Package clone = CreatePackage(path);

            _package.GetParts();
            var relationshipCollection = _package.GetRelationships();
            foreach (PackageRelationship packageRelationship in relationshipCollection)
            {
                //
                // clone relationship.
                //
                PackageRelationship newPackageRelationship;
                // A relationship already present in the new package under the same ID is reused
                // instead of being created twice.
                if (clone.RelationshipExists(packageRelationship.Id))
                {
                    newPackageRelationship = packageRelationship;
                }
                else
                {
                    newPackageRelationship = clone.CreateRelationship(
                        packageRelationship.TargetUri,
                        packageRelationship.TargetMode,
                        packageRelationship.RelationshipType);
                }

                PackagePart original = null;
                if ( _package.PartExists(packageRelationship.TargetUri))
                {
                    original = _package.GetPart(packageRelationship.TargetUri);
                }
                // One dangling relationship abandons the whole copy.
                if (original == null)
                {
                    return null;
                }

                //
                // clone part.
                //

                PackagePart newPackagePart;
                if (clone.PartExists(original.Uri))
                {
                    newPackagePart = clone.GetPart(original.Uri);
                }
                else
                {
                    // A new part keeps the source URI and content type, so relationship targets
                    // stay valid in the copy.
                    newPackagePart = clone.CreatePart(original.Uri, original.ContentType);
                }
                // write content into clone part from original.
                XFile.CopyStream(original.GetStream(), newPackagePart.GetStream());


                //
                // clone firmware version.
                //
                try
                {
                    // get source version.
                    PackageRelationshipCollection relationships = original.GetRelationshipsByType(@"http://www.fenvotix.com/TalvoTo/relationships/firmwareToInfo");
                    // Only the first firmware-info relationship of each part is followed, and its
                    // target part is copied as well.
                    PackageRelationship packageRelationShip = relationships.FirstOrDefault();
                    if (packageRelationShip != null)
                    {

                        //
                        // clone relationship.
                        //
                        if (newPackagePart.RelationshipExists(packageRelationShip.Id))
                        {
                            newPackageRelationship = packageRelationShip;
                        }
                        else
                        {
                            newPackageRelationship = newPackagePart.CreateRelationship(
                                packageRelationShip.TargetUri,
                                packageRelationShip.TargetMode,
                                packageRelationShip.RelationshipType);
                        }

                        PackagePart part = null;
                        if (_package.PartExists(newPackageRelationship.TargetUri))
                        {
                            part = _package.GetPart(newPackageRelationship.TargetUri);
                        }
                        
                        
                        if (clone.PartExists(part.Uri))
                        {
                            newPackagePart = clone.GetPart(part.Uri);
                        }
                        else
                        {
                            newPackagePart = clone.CreatePart(part.Uri, part.ContentType);
                        }
                        // write content into clone part from original.
                        XFile.CopyStream(part.GetStream(), newPackagePart.GetStream());
                    }
                }
                catch (Exception exep)
                {
                    // Errors while copying the firmware-info part are logged and the loop goes on
                    // with the next relationship.
                    Logger.AddError("Copy ALRAVIK file failed: {0}", exep.Message);
                }
            }

            return clone;
        }

        /// <summary>
        /// Writes the project back to FileName in the format that file already has. The read-only
        /// bit is cleared first so the write can replace the file. Binary and JSON files are
        /// rebuilt whole from the config list; any other file is written into the open package.
        /// IsDirty is cleared only when no exception escaped.
        /// </summary>
        public void SaveAlravik()
        {
            // GetAttributes throws for a missing file, so this method needs FileName to name an
            // existing file.
            File.SetAttributes(this.FileName, File.GetAttributes(this.FileName) & ~FileAttributes.ReadOnly);

            if (Support.IsNORVAVANCfgFile(this.FileName))
            {
                // The meta sub-packet is rebuilt from the current list before encoding, so it
                // describes the list as saved.
                ConfigParser.BuildMetaSubPacket(this.Configuration.ConfigList);
                using (BinaryWriter bw = new BinaryWriter(new FileStream(this.FileName, FileMode.Create)))
                {
                    byte[] data;
                    // The same size argument is passed from SaveAlravik and from SaveAlravikAs. Keep the
                    // two calls in step.
                    ConfigParser.EncodeConfig(out data, this.Configuration.ConfigList, 40960u);
                    bw.Write(data);
                }
                // After encoding, the touch configuration and production settings are derived
                // again from the list, so the UI shows what the file now holds.
                this.UpdateTouchConfig();
                this.Production = AlravikProject.CreateProductionConfigFromConfigList(this.Configuration);
            }
            else if (Support.IsJSONFile(this.FileName))
            {
                ConfigParser.BuildMetaSubPacket(this.Configuration.ConfigList);
                ConfigParser.SaveJSONFile(this.Configuration.ConfigList, this.FileName);
                this.UpdateTouchConfig();
                this.Production = AlravikProject.CreateProductionConfigFromConfigList(this.Configuration);
            }
            else
            {
                // With no open package, SavePackage throws ArgumentNullException, which reaches
                // the caller.
                this.SavePackage(this._package);
            }
            this.IsDirty = false;
        }
        /// <summary>
        /// Saves to a new path in the format implied by that path and makes it the current file.
        /// For a package path, a new package is created, written, and replaces the open one, which
        /// is closed. Binary and JSON saves keep the open package as it is. FileName changes last,
        /// so a failed save leaves the old name in place.
        /// </summary>
        public void SaveAlravikAs(string file)
        {
            if (Support.IsNORVAVANCfgFile(file))
            {
                ConfigParser.BuildMetaSubPacket(this.Configuration.ConfigList);
                using (BinaryWriter bw = new BinaryWriter(new FileStream(file, FileMode.Create)))
                {
                    byte[] data;
                    ConfigParser.EncodeConfig(out data, this.Configuration.ConfigList, 40960u);
                    bw.Write(data);
                }
                this.UpdateTouchConfig();
                this.Production = AlravikProject.CreateProductionConfigFromConfigList(this.Configuration);
            }
            else if (Support.IsJSONFile(file))
            {
                ConfigParser.BuildMetaSubPacket(this.Configuration.ConfigList);
                ConfigParser.SaveJSONFile(this.Configuration.ConfigList, file);
                this.UpdateTouchConfig();
                this.Production = AlravikProject.CreateProductionConfigFromConfigList(this.Configuration);
            }
            else
            {
                Package package = this.CreatePackage(file);
                this.SavePackage(package);
                if (_package != null)
                {
                    _package.Close();
                }
                _package = package;
            }
            this.IsDirty = false;
            this.FileName = file;
        }

        /// <summary>
        /// Fills Configuration.TouchConfig from the config list; failures are only logged, so open
        /// and save carry on with whatever touch values remain.
        /// </summary>
        private void UpdateTouchConfig()
        {
            //load touchConfig from configList
            try
            {
                ConfigParser.GetTouchConfig(this.Configuration);
            }
            catch (Exception e)
            {
                Logger.AddError("failed to update touch configuration: {0}", e.Message);
            }
        }

        /// <summary>
        /// Opens a binary config file. The whole file is read in one call, and the int cast on the
        /// length limits it to files under 2 GB. Any decode result other than Error is accepted;
        /// Error throws, which OpenAlravik turns into a failed open. Returns true whenever it does
        /// not throw.
        /// </summary>
        private bool OpenNORVAVANConfigFile(string fileName)
        {
            using (FileStream fs = File.OpenRead(fileName))
            {
                using (BinaryReader br = new BinaryReader(fs))
                {
                    byte[] data = br.ReadBytes((int)br.BaseStream.Length);
                    ConfigSubPacket metaPacket;
                    List<ConfigSubPacket> configList;
                    if (ParseResult.Error != ConfigParser.DecodeConfig(data, out configList, out metaPacket))
                    {
                        // update chiipID
                        {
                            try
                            {
                                // The chip ID is decoded from an integer stored in the version
                                // sub-packet; a missing packet or an unparsable value is swallowed
                                // and the chip ID keeps its previous value.
                                ConfigSubPacket configSubPacket = ConfigParser.GetConfigSubpacket(configList, (uint)ConfigSubpacketId.VersionPacketId);
                                ConfigEntry configEntry = ConfigParser.GetConfigEntry(configSubPacket, (uint)ConfigEntryId.FWFlashPageSizePacketId);
                                string revision = string.Empty;
                                ProtocolBase.DecodeChipIDAndRev(int.Parse(configEntry.Value), ref this._chipID, ref revision);
                            }
                            catch
                            {
                                ;
                            }
                        }

                        // Binary config files are always opened as NORVAVAN P1, whatever their
                        // content.
                        this.ProtocolVersion = Shared.ProtocolVersion.SDTTP1;
                        // Configuration is set before Production, because the Production setter
                        // does nothing without a configuration.
                        this.Configuration = new ConfigSetSDTTP1();
                        this.Configuration.ConfigList = configList;
                        this.UpdateTouchConfig();
                        this.Production = AlravikProject.CreateProductionConfigFromConfigList(this.Configuration);
                        this.FileName = fileName;
                    }
                    else
                    {
                        throw new Exception("corrupted configuration file");
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Same result as the binary path but from a JSON file. Here the chip ID is decoded after
        /// the production settings are built, which is fine because deriving touch and production
        /// data does not read ChipID.
        /// </summary>
        private bool OpenJSONFile(string fileName)
        {
            // JSON files are opened as NORVAVAN P1 too. The config list is cloned into a fresh set
            // before the touch and production data are derived from it.
            this.ProtocolVersion = Shared.ProtocolVersion.SDTTP1;
            this.Configuration = new ConfigSetSDTTP1();
            this.Configuration.CloneConfigList(ConfigParser.LoadJSONFile(fileName), true);
            this.UpdateTouchConfig();
            this.Production = AlravikProject.CreateProductionConfigFromConfigList(this.Configuration);
            this.FileName = fileName;
            // update chiipID
            {
                try
                {
                    ConfigSubPacket configSubPacket = ConfigParser.GetConfigSubpacket(this.Configuration.ConfigList, (uint)ConfigSubpacketId.VersionPacketId);
                    ConfigEntry configEntry = ConfigParser.GetConfigEntry(configSubPacket, (uint)ConfigEntryId.FWFlashPageSizePacketId);
                    string revision = string.Empty;
                    ProtocolBase.DecodeChipIDAndRev(int.Parse(configEntry.Value), ref this._chipID, ref revision);
                }
                catch
                {
                    ;
                }
            }
            return true;
        }
        /// <summary>
        /// With a config list, the settings are written into the list and Production is rebuilt
        /// from it, so the UI shows only what the list accepted; without one, Production becomes a
        /// deep copy of the argument. Configuration must not be null.
        /// </summary>
        public void CopyProductionConfig(ProductionConfig production)
        {
            if (this.Configuration.ConfigList != null)
            {
                AlravikProject.SetProductionConfig2ConfigList(this.Configuration, production);
                // update GUI with config
                this.Production = AlravikProject.CreateProductionConfigFromConfigList(this.Configuration);
            }
            else
            {
                this.Production = AlravikProject.CloneProductionConfig(production);
            }

            if (UpdateConfigControl != null)
            {
                UpdateConfigUI();
            }
        }
        /// <summary>
        /// Deep-copies the settings with an XML round trip; null or an empty serialization returns
        /// null. The copy is a fresh object, so its property change handlers are hooked up again.
        /// </summary>
        public static ProductionConfig CloneProductionConfig(ProductionConfig productionConfig)
        {
            ProductionConfig ret = null;
            if (productionConfig != null)
            {
                string productionConfigXml = XFile.SaveToXmlString(productionConfig);
                if (!string.IsNullOrEmpty(productionConfigXml))
                {
                    ret = XFile.ReadFromXmlString<ProductionConfig>(productionConfigXml);
                    // hook up with handler
                    ret.HookPropertyChangedHandler();
                }
            }
            return ret;
        }
        /// <summary>
        /// Builds production settings from a config list. The matrix readers size their output from
        /// TouchConfig, so UpdateTouchConfig must run first, as every caller here does. A missing
        /// list returns null, and any parse error also returns null without logging.
        /// </summary>
        public static ProductionConfig CreateProductionConfigFromConfigList(IConfiguration configSource)
        {
            ProductionConfig ret = null;
            if (configSource.ConfigList != null)
            {
                ret = new ProductionConfig();
                ret.Init();
                try
                {
                    ConfigParser.GetTestGlobals(configSource.ConfigList, ret);
                    ConfigParser.GetConnectionTestParams(configSource.ConfigList, ret);
                    ConfigParser.GetNoiseTestParams(configSource.ConfigList, ret);
                    ConfigParser.GetOpenShortsTestParams(configSource.ConfigList, ret, configSource.TouchConfig.TxCount, configSource.TouchConfig.RxCount);
                    ConfigParser.GetPixelTestParams(configSource.ConfigList, ret, configSource.TouchConfig.TxCount, configSource.TouchConfig.RxCount);
                    ConfigParser.GetSensitivityTestParams(configSource.ConfigList, ret, configSource.TouchConfig.TxCount, configSource.TouchConfig.RxCount);
                }
                catch (System.Exception e)
                {
                    ret = null;
                }
            }
            return ret;
        }
        /// <summary>
        /// The inverse of CreateProductionConfigFromConfigList: writes each group of test settings
        /// into the list using the touch configuration's dimensions. Does nothing when the list or
        /// the settings are null; errors are logged, not thrown.
        /// </summary>
        public static void SetProductionConfig2ConfigList(IConfiguration configDest, ProductionConfig production)
        {
            try
            {
                if (configDest.ConfigList != null && production != null)
                {
                    ConfigParser.SetTestGlobals(configDest.ConfigList, production);
                    ConfigParser.SetConnectionTestParams(configDest.ConfigList, production);
                    ConfigParser.SetNoiseTestParams(configDest.ConfigList, production);
                    ConfigParser.SetOpenShortsTestParams(configDest.ConfigList, production, configDest.TouchConfig.TxCount, configDest.TouchConfig.RxCount);
                    ConfigParser.SetPixelTestParams(configDest.ConfigList, production, configDest.TouchConfig.TxCount, configDest.TouchConfig.RxCount);
                    ConfigParser.SetSensitivityTestParams(configDest.ConfigList, production, configDest.TouchConfig.TxCount, configDest.TouchConfig.RxCount);
                }
            }
            catch (Exception e)
            {
                Logger.AddError("Failed to set production configuration: {0}", e.Message);
            }
        }

        /// <summary>
        /// Opens a project file and replaces the current project. Newline characters are trimmed
        /// from both ends of the path first, e.g. a pasted path ending in a line break. For
        /// packages the order matters: the kit must be parsed before GetDeviceInfoFromKit, which
        /// must run before CreateConfigFromXml, which must run before CreateProductionFromXml. On
        /// any failure the state is cleared, the package closed and the exception rethrown.
        /// </summary>
        public bool OpenAlravik(string fileName)
        {
            try
            {
                fileName = fileName.Trim(Environment.NewLine.ToCharArray());
                if (!File.Exists(fileName))
                {
                    throw new Exception(string.Format("{0} file does not exist", fileName));
                }

                if (Support.IsNORVAVANCfgFile(fileName))
                {
                    this.OpenNORVAVANConfigFile(fileName);
                }
                else if (Support.IsJSONFile(fileName))
                {
                    this.OpenJSONFile(fileName);
                }
                else
                {
                    Package oldPackage = this._package;
                    // OpenPackage returns null when the file cannot be opened; the first
                    // ReadString then throws ArgumentNullException, which the catch below handles.
                    this._package = OpenPackage(fileName);

                    // ClearAll runs only when a package was already open, and it also empties
                    // FileName, which is why FileName is assigned after it.
                    if (oldPackage != null)
                    {
                        oldPackage.Close();
                        this.ClearAll();
                    }

                    this.FileName = fileName;

                    this.KitXml = this.ReadKitString(this._package);
                    this.FLHXml = this.ReadFirmwareFileString(this._package);
                    this.ConfigurationXml = this.ReadConfigurationString(this._package);
                    this.ProductionXml = this.ReadProductionString(this._package);
                    this.SensorTuningXml = this.ReadSensorTuningString(this._package);

                    this.Kit = XFile.ReadFromXmlString<Kit>(this.KitXml);
                    this.Flh = XFile.ReadFromXmlString<FLH>(this.FLHXml);
                    this.GetDeviceInfoFromKit();
                    this.CreateConfigFromXml();
                    this.CreateProductionFromXml();

                    // SensorTuning for Touch Imager devices
                    if (!string.IsNullOrEmpty(this.SensorTuningXml))
                    {
                        this.SensorTuning = XFile.ReadFromXmlString<SensorTuningConfig>(this.SensorTuningXml);
                    }
                    
                    // A missing or unreadable sensor tuning part is replaced by defaults, and the
                    // defaults are serialized at once so the next save writes that part.
                    if (this.SensorTuning == null)
                    {
                        string message = string.Format("Invalid or missing SensorTuning settings in the project file. Using defaults instead.");
                        Logger.AddMessage(message);
                        Support.ShowWarning(message);
                        this.SensorTuning = new SensorTuningConfig();
                        this.SensorTuningXml = XFile.SaveToXmlString<SensorTuningConfig>(this.SensorTuning);
                    }

                    // Changes to the tuning options mark the project dirty.
                    this.SensorTuning.OptionChanged += new EventHandler(SensorTuning_OptionChanged);

                    // Kit and Production are checked only after the sections are parsed; either
                    // missing fails the whole open.
                    if (this.Kit == null)
                    {
                        throw new Exception("invalid Kit settings");
                    }
                    if (this.Production == null)
                    {
                        throw new Exception("invalid Production settings");
                    }
                    // Hack for Touch Imager
                    if (this.Flh == null && !Support.IsImagerID(this.ChipID))
                    {
                        // A missing firmware header is logged but does not stop the open, and for
                        // imager chip IDs it is not logged at all.
                        Logger.AddError("FLH is not attached with ALRAVIK file");
                    }
                }

                // Runs for all three file kinds, so the production matrices match the panel size
                // whichever way the project was opened.
                if (this.Production != null)
                {
                    this.VerifyProductionMatrix();
                }
            }
            catch (Exception e)
            {
                this.ClearAll();
                if (this._package != null)
                {
                    this._package.Close();
                }
                throw e;
            }
            return true;
        }

        /// <summary>
        /// Replaces each production matrix whose row or column count does not match the panel with
        /// a default, written through its text property. Ignore and pattern matrices default to 0,
        /// uniformity to 1, open/shorts tolerance to 0.12, pixel tolerance to 400, and button lists
        /// to four values of 100. Pixel golden-diff and tolerance matrices are one smaller in both
        /// directions, e.g. a 30 by 22 panel gives 29 by 21. ProductionXml is refreshed after most
        /// resets so the string matches the object.
        /// </summary>
        public void VerifyProductionMatrix()
        {
            if (this.Production.OpenShortsTestConfig.ScaleMatrix.Count != this.Configuration.TouchConfig.TxCount ||
                this.Production.OpenShortsTestConfig.ScaleMatrix[0].Count != this.Configuration.TouchConfig.RxCount)
            {
                this.Production.OpenShortsTestConfig.ScaleMatrix = new List<List<double>>();
                for (int tx = 0; tx < this.Configuration.TouchConfig.TxCount; ++tx)
                {
                    List<double> row = new List<double>();
                    for (int rx = 0; rx < this.Configuration.TouchConfig.RxCount; ++rx)
                    {
                        row.Add(1.0);
                    }
                    this.Production.OpenShortsTestConfig.ScaleMatrix.Add(row);
                }
                this.Production.OpenShortsTestConfig.ScaleMatrix = XMatrix.GetDoubleMatrix(this.Production.OpenShortsTestConfig.ScaleMatrixText, ',');
                this.ProductionXml = XFile.SaveToXmlString<ProductionConfig>(this.Production);
            }

            if (this.Production.OpenShortsTestConfig.IgnoreMatrix.Count != this.Configuration.TouchConfig.TxCount ||
                this.Production.OpenShortsTestConfig.IgnoreMatrix[0].Count != this.Configuration.TouchConfig.RxCount)
            {
                // Each row is comma-separated with a trailing separator and CRLF, e.g. 2 by 3
                // gives "0, 0, 0, \r\n0, 0, 0, \r\n".
                StringBuilder str = new StringBuilder();
                for (int tx = 0; tx < this.Configuration.TouchConfig.TxCount; ++tx)
                {
                    for (int rx = 0; rx < this.Configuration.TouchConfig.RxCount; ++rx)
                    {
                        str.Append("0, ");
                    }
                    str.Append("\r\n");
                }
                this.Production.OpenShortsTestConfig.IgnoreMatrixText = str.ToString();
                this.ProductionXml = XFile.SaveToXmlString<ProductionConfig>(this.Production);

            }

            if (this.Production.OpenShortsTestConfig.Thresholds.Drive.UniformityMatrix.Count != this.Configuration.TouchConfig.TxCount ||
                this.Production.OpenShortsTestConfig.Thresholds.Drive.UniformityMatrix[0].Count != this.Configuration.TouchConfig.RxCount)
            {
                StringBuilder str = new StringBuilder();
                for (int tx = 0; tx < this.Configuration.TouchConfig.TxCount; ++tx)
                {
                    for (int rx = 0; rx < this.Configuration.TouchConfig.RxCount; ++rx)
                    {
                        str.Append("1, ");
                    }
                    str.Append("\r\n");
                }
                this.Production.OpenShortsTestConfig.Thresholds.Drive.UniformityMatrixText = str.ToString();
                this.ProductionXml = XFile.SaveToXmlString<ProductionConfig>(this.Production);

            }
            if (this.Production.OpenShortsTestConfig.Thresholds.Sense.UniformityMatrix.Count != this.Configuration.TouchConfig.TxCount ||
                this.Production.OpenShortsTestConfig.Thresholds.Sense.UniformityMatrix[0].Count != this.Configuration.TouchConfig.RxCount)
            {
                StringBuilder str = new StringBuilder();
                for (int tx = 0; tx < this.Configuration.TouchConfig.TxCount; ++tx)
                {
                    for (int rx = 0; rx < this.Configuration.TouchConfig.RxCount; ++rx)
                    {
                        str.Append("1, ");
                    }
                    str.Append("\r\n");
                }
                this.Production.OpenShortsTestConfig.Thresholds.Sense.UniformityMatrixText = str.ToString();
                this.ProductionXml = XFile.SaveToXmlString<ProductionConfig>(this.Production);

            }
            if (this.Production.OpenShortsTestConfig.Thresholds.Drive.ToleranceMatrix.Count != this.Configuration.TouchConfig.TxCount ||
                this.Production.OpenShortsTestConfig.Thresholds.Drive.ToleranceMatrix[0].Count != this.Configuration.TouchConfig.RxCount)
            {
                StringBuilder str = new StringBuilder();
                for (int tx = 0; tx < this.Configuration.TouchConfig.TxCount; ++tx)
                {
                    for (int rx = 0; rx < this.Configuration.TouchConfig.RxCount; ++rx)
                    {
                        str.Append("0.12, ");
                    }
                    str.Append("\r\n");
                }
                this.Production.OpenShortsTestConfig.Thresholds.Drive.ToleranceMatrixText = str.ToString();
                this.ProductionXml = XFile.SaveToXmlString<ProductionConfig>(this.Production);

            }
            if (this.Production.OpenShortsTestConfig.Thresholds.Sense.ToleranceMatrix.Count != this.Configuration.TouchConfig.TxCount ||
                this.Production.OpenShortsTestConfig.Thresholds.Sense.ToleranceMatrix[0].Count != this.Configuration.TouchConfig.RxCount)
            {
                StringBuilder str = new StringBuilder();
                for (int tx = 0; tx < this.Configuration.TouchConfig.TxCount; ++tx)
                {
                    for (int rx = 0; rx < this.Configuration.TouchConfig.RxCount; ++rx)
                    {
                        str.Append("0.12, ");
                    }
                    str.Append("\r\n");
                }
                this.Production.OpenShortsTestConfig.Thresholds.Sense.ToleranceMatrixText = str.ToString();
                this.ProductionXml = XFile.SaveToXmlString<ProductionConfig>(this.Production);

            }
            // Button lists are fixed at four entries whatever the panel size.
            if (this.Production.OpenShortsTestConfig.Thresholds.Drive.ButtonTolerance.Count != 4)
            {
                StringBuilder str = new StringBuilder();
                for (int i = 0; i < 4; ++i)
                {
                    str.Append("100, ");
                }
                this.Production.OpenShortsTestConfig.Thresholds.Drive.ButtonToleranceText = str.ToString();
                this.ProductionXml = XFile.SaveToXmlString<ProductionConfig>(this.Production);
            }
            if (this.Production.OpenShortsTestConfig.Thresholds.Drive.ButtonGoldenValues.Count != 4)
            {
                StringBuilder str = new StringBuilder();
                for (int i = 0; i < 4; ++i)
                {
                    str.Append("100, ");
                }
                this.Production.OpenShortsTestConfig.Thresholds.Drive.ButtonGoldenValuesText = str.ToString();
                this.ProductionXml = XFile.SaveToXmlString<ProductionConfig>(this.Production);
            }
            if (this.Production.OpenShortsTestConfig.Thresholds.Sense.ButtonTolerance.Count != 4)
            {
                StringBuilder str = new StringBuilder();
                for (int i = 0; i < 4; ++i)
                {
                    str.Append("100, ");
                }
                this.Production.OpenShortsTestConfig.Thresholds.Sense.ButtonToleranceText = str.ToString();
                this.ProductionXml = XFile.SaveToXmlString<ProductionConfig>(this.Production);
            }
            if (this.Production.OpenShortsTestConfig.Thresholds.Sense.ButtonGoldenValues.Count != 4)
            {
                StringBuilder str = new StringBuilder();
                for (int i = 0; i < 4; ++i)
                {
                    str.Append("100, ");
                }
                this.Production.OpenShortsTestConfig.Thresholds.Sense.ButtonGoldenValuesText = str.ToString();
                this.ProductionXml = XFile.SaveToXmlString<ProductionConfig>(this.Production);
            }
            if (this.Production.PixelTestConfig.IgnoreMatrix.Count != this.Configuration.TouchConfig.TxCount ||
               this.Production.PixelTestConfig.IgnoreMatrix[0].Count != this.Configuration.TouchConfig.RxCount)
            {
                StringBuilder str = new StringBuilder();
                for (int tx = 0; tx < this.Configuration.TouchConfig.TxCount; ++tx)
                {
                    for (int rx = 0; rx < this.Configuration.TouchConfig.RxCount; ++rx)
                    {
                        str.Append("0, ");
                    }
                    str.Append("\r\n");
                }
                this.Production.PixelTestConfig.IgnoreMatrixText = str.ToString();
                this.ProductionXml = XFile.SaveToXmlString<ProductionConfig>(this.Production);

            }
            if (this.Production.PixelTestConfig.GoldenDiffMatrix.Count != this.Configuration.TouchConfig.TxCount - 1 ||
                this.Production.PixelTestConfig.GoldenDiffMatrix[0].Count != this.Configuration.TouchConfig.RxCount - 1)
            {
                StringBuilder str = new StringBuilder();
                for (int tx = 0; tx < this.Configuration.TouchConfig.TxCount - 1; ++tx)
                {
                    for (int rx = 0; rx < this.Configuration.TouchConfig.RxCount - 1; ++rx)
                    {
                        str.Append("1, ");
                    }
                    str.Append("\r\n");
                }
                this.Production.PixelTestConfig.GoldenDiffMatrixText = str.ToString();
                this.ProductionXml = XFile.SaveToXmlString<ProductionConfig>(this.Production);
            }
            if (this.Production.PixelTestConfig.ToleranceMatrix.Count != this.Configuration.TouchConfig.TxCount - 1 ||
                this.Production.PixelTestConfig.ToleranceMatrix[0].Count != this.Configuration.TouchConfig.RxCount - 1)
            {
                StringBuilder str = new StringBuilder();
                for (int tx = 0; tx < this.Configuration.TouchConfig.TxCount - 1; ++tx)
                {
                    for (int rx = 0; rx < this.Configuration.TouchConfig.RxCount - 1; ++rx)
                    {
                        str.Append("400, ");
                    }
                    str.Append("\r\n");
                }
                this.Production.PixelTestConfig.ToleranceMatrixText = str.ToString();
            }
            if (this.Production.PixelTestConfig.ButtonTolerance.Count != 4)
            {
                StringBuilder str = new StringBuilder();
                for (int i = 0; i < 4; ++i)
                {
                    str.Append("100, ");
                }
                this.Production.PixelTestConfig.ButtonToleranceText = str.ToString();
                this.ProductionXml = XFile.SaveToXmlString<ProductionConfig>(this.Production);
            }
            if (this.Production.PixelTestConfig.ButtonGoldenValues.Count != 4)
            {
                StringBuilder str = new StringBuilder();
                for (int i = 0; i < 4; ++i)
                {
                    str.Append("100, ");
                }
                this.Production.PixelTestConfig.ButtonGoldenValuesText = str.ToString();
                this.ProductionXml = XFile.SaveToXmlString<ProductionConfig>(this.Production);
            }
            if (this.Production.SensitivityTestConfig.PatternMatrix.Count != this.Configuration.TouchConfig.TxCount ||
                this.Production.SensitivityTestConfig.PatternMatrix[0].Count != this.Configuration.TouchConfig.RxCount)
            {
                StringBuilder str = new StringBuilder();
                for (int tx = 0; tx < this.Configuration.TouchConfig.TxCount; ++tx)
                {
                    for (int rx = 0; rx < this.Configuration.TouchConfig.RxCount; ++rx)
                    {
                        str.Append("0, ");
                    }
                    str.Append("\r\n");
                }
                this.Production.SensitivityTestConfig.PatternMatrixText = str.ToString();
                this.ProductionXml = XFile.SaveToXmlString<ProductionConfig>(this.Production);

            }

        }

        /// <summary>
        /// Stores a measured drive uniformity matrix, its ignore matrix and optional button values,
        /// both in the config list (when present) and in the production text fields (when present).
        /// Rows take their width from the first row, so the matrices must be rectangular. The
        /// project is only marked dirty; nothing is written to disk.
        /// </summary>
        public void SaveDriveUniformityMatrix(List<List<double>> matrix, List<List<TestPixel>> ignoreMatrix, bool enableIgnoreMatrix, List<double> buttonList)
        {
            try
            {
                if(this.Configuration.ConfigList != null)
                {
                    ConfigParser.SetOpenShortsDriveUniformityMatrix(this.Configuration.ConfigList, matrix);
                    if (buttonList != null)
                    {
                        ConfigParser.SetOpenShortsDriveButton(this.Configuration.ConfigList, buttonList);
                    }
                    // Drive and sense saves write the same open/shorts ignore matrix, so the last
                    // one saved wins.
                    ConfigParser.SetOpenShortsIgnoreMatrix(this.Configuration.ConfigList, ignoreMatrix, enableIgnoreMatrix);
                }

                if (this.Production != null)
                {
                    StringBuilder str = new StringBuilder();
                    for (int row = 0; row < matrix.Count; ++row)
                    {
                        for (int col = 0; col < matrix[0].Count; ++col)
                        {
                            str.AppendFormat("{0}, ", matrix[row][col].ToString());
                        }
                        str.Append("\r\n");
                    }
                    this.Production.OpenShortsTestConfig.Thresholds.Drive.UniformityMatrixText = str.ToString();

                    str.Clear();
                    for (int row = 0; row < ignoreMatrix.Count; ++row)
                    {
                        for (int col = 0; col < ignoreMatrix[0].Count; ++col)
                        {
                            str.AppendFormat("{0}, ", ignoreMatrix[row][col].Value);
                        }
                        str.Append("\r\n");
                    }
                    this.Production.OpenShortsTestConfig.IgnoreMatrixText = str.ToString();
                    this.Production.OpenShortsTestConfig.EnableIgnoreMatrix = enableIgnoreMatrix;

                    if (buttonList != null)
                    {
                        str.Clear();
                        for (int i = 0; i < buttonList.Count; ++i)
                        {
                            str.AppendFormat("{0}, ", buttonList[i]);
                        }
                        this.Production.OpenShortsTestConfig.Thresholds.Drive.ButtonGoldenValuesText = str.ToString();
                    }
                    
                }
                this.IsDirty = true;
            }
            catch(Exception e)
            {
                Logger.AddError("Failed to save drive uniformity: {0}", e.Message);
            }
        }
        /// <summary>
        /// Same as SaveDriveUniformityMatrix but for the sense uniformity matrix and sense button
        /// values.
        /// </summary>
        public void SaveSenseUniformityMatrix(List<List<double>> matrix, List<List<TestPixel>> ignoreMatrix, bool enableIgnoreMatrix, List<double> buttonList)
        {
            try
            {
                if (this.Configuration.ConfigList != null)
                {
                    ConfigParser.SetOpenShortsSenseUniformityMatrix(this.Configuration.ConfigList, matrix);
                    if (buttonList != null)
                    {
                        ConfigParser.SetOpenShortsSenseButton(this.Configuration.ConfigList, buttonList);
                    }
                    ConfigParser.SetOpenShortsIgnoreMatrix(this.Configuration.ConfigList, ignoreMatrix, enableIgnoreMatrix);
                }

                if (this.Production != null)
                {
                    StringBuilder str = new StringBuilder();
                    for (int row = 0; row < matrix.Count; ++row)
                    {
                        for (int col = 0; col < matrix[0].Count; ++col)
                        {
                            str.AppendFormat("{0}, ", matrix[row][col].ToString());
                        }
                        str.Append("\r\n");
                    }

                    this.Production.OpenShortsTestConfig.Thresholds.Sense.UniformityMatrixText = str.ToString();

                    str.Clear();
                    for (int row = 0; row < ignoreMatrix.Count; ++row)
                    {
                        for (int col = 0; col < ignoreMatrix[0].Count; ++col)
                        {
                            str.AppendFormat("{0}, ", ignoreMatrix[row][col].Value);
                        }
                        str.Append("\r\n");
                    }

                    this.Production.OpenShortsTestConfig.IgnoreMatrixText = str.ToString();
                    this.Production.OpenShortsTestConfig.EnableIgnoreMatrix = enableIgnoreMatrix;

                    if(buttonList != null)
                    {
                        str.Clear();
                        for (int i = 0; i < buttonList.Count; ++i)
                        {
                            str.AppendFormat("{0}, ", buttonList[i]);
                        }
                        this.Production.OpenShortsTestConfig.Thresholds.Sense.ButtonGoldenValuesText = str.ToString();
                    }
                    
                }
                this.IsDirty = true;
            }
            catch (Exception e)
            {
                Logger.AddError("Failed to save sense uniformity: {0}", e.Message);
            }
        }
        /// <summary>
        /// Stores the pixel average-difference matrix and optional button values into the config
        /// list and the production text fields, then marks the project dirty without saving.
        /// </summary>
        public void SavePixelAvgDiffMatrix(List<List<double>> matrix, List<double> buttonList)
        {
            try
            {
                if (this.Configuration.ConfigList != null)
                {
                    ConfigParser.SetPixelDiffMatrix(this.Configuration.ConfigList, matrix);
                    if(buttonList != null)
                    {
                        ConfigParser.SePixelButton(this.Configuration.ConfigList, buttonList);
                    }
                }
                if (this.Production != null)
                {
                    StringBuilder str = new StringBuilder();
                    for (int row = 0; row < matrix.Count; ++row)
                    {
                        for (int col = 0; col < matrix[0].Count; ++col)
                        {
                            str.AppendFormat("{0}, ", matrix[row][col].ToString());
                        }
                        str.Append("\r\n");
                    }

                    this.Production.PixelTestConfig.GoldenDiffMatrixText = str.ToString();

                    if (buttonList != null)
                    {
                        str.Clear();
                        for (int i = 0; i < buttonList.Count; ++i)
                        {
                            str.AppendFormat("{0}, ", buttonList[i]);
                        }
                        this.Production.PixelTestConfig.ButtonGoldenValuesText = str.ToString();
                    }
                }
                this.IsDirty = true;
            }
            catch (Exception e)
            {
                Logger.AddError("Failed to pixel diff matrix: {0}", e.Message);
            }
        }
        /// <summary>
        /// Deserializes ProductionXml and creates every missing test section with defaults, so
        /// later code can use each section without null checks. If any section had to be created,
        /// ProductionXml is rewritten so the string matches the object. Production is read back
        /// through Configuration, so CreateConfigFromXml must have built a configuration first.
        /// </summary>
        private void CreateProductionFromXml()
        {
            bool bNeedSave = false;
            this.Production = XFile.ReadFromXmlString<ProductionConfig>(this.ProductionXml);
            {
                if (this.Production.Globals == null)
                {
                    this.Production.Globals = new ProductionGlobals();
                    bNeedSave = true;
                }
                if (this.Production.ConnectionTestConfig == null)
                {
                    this.Production.ConnectionTestConfig = new ConnectionTestConfig();
                    bNeedSave = true;
                }
                if (this.Production.FlashingTestConfig == null)
                {
                    this.Production.FlashingTestConfig = new FlashingTestConfig();
                    bNeedSave = true;
                }
                if (this.Production.NoiseTestConfig == null)
                {
                    this.Production.NoiseTestConfig = new NoiseTestConfig();
                    bNeedSave = true;
                }
                if (this.Production.OpenShortsTestConfig == null)
                {
                    this.Production.OpenShortsTestConfig = new OpenShortsTestConfig();
                    bNeedSave = true;
                }
                if (this.Production.PixelTestConfig == null)
                {
                    this.Production.PixelTestConfig = new PixelTestConfig();
                    bNeedSave = true;
                }
                if (this.Production.ResetTestConfig == null)
                {
                    this.Production.ResetTestConfig = new ResetTestConfig();
                    bNeedSave = true;
                }
                if (this.Production.HSyncTestConfig == null)
                {
                    this.Production.HSyncTestConfig = new HSyncTestConfig();
                    bNeedSave = true;
                }
                if (this.Production.GSMTestConfig == null)
                {
                    this.Production.GSMTestConfig = new GSMTestConfig();
                    bNeedSave = true;
                }
                if (this.Production.SensitivityTestConfig == null)
                {
                    this.Production.SensitivityTestConfig = new SensitivityTestConfig();
                    bNeedSave = true;
                }
            }
            // hook handler with the new production instance
            this.Production.HookPropertyChangedHandler();
            // Hooks the dirty handler onto the newly loaded production object.
            AddProductionChangeEvent();
            if (bNeedSave)
            {
                this.ProductionXml = XFile.SaveToXmlString<ProductionConfig>(this.Production);
            }
        }
        private void SensorTuning_OptionChanged(object sender, EventArgs e)
        {
            IsDirty = true;
        }
        /// <summary>
        /// Paired with RemoveProductionChangeEvent. Removing a newly created delegate for the same
        /// method and target still detaches the one added here, because delegates compare by method
        /// and target.
        /// </summary>
        private void AddProductionChangeEvent()
        {
            if (this.Production != null)
            {
                this.Production.TestSettingChanged += new EventHandler(this.ProductionChangedHandler);
            }
        }
        private void RemoveProductionChangeEvent()
        {
            if (this.Production != null)
            {
                this.Production.TestSettingChanged -= new EventHandler(this.ProductionChangedHandler);
            }
        }
        /// <summary>
        /// Releases the file and its package, but the kit, configuration and other sections stay in
        /// memory until ClearAll or the next open.
        /// </summary>
        public void CloseAlravik()
        {
            this.IsDirty = false;
            this.FileName = string.Empty;
            if (this._package != null)
            {
                this._package.Close();
                this._package = null;
            }
        }

        /// <summary>
        /// True only when both kit and firmware header exist and the protocol derived from the
        /// header version equals the kit's protocol string, ignoring case, e.g. P8 from the header
        /// and "p8" in the kit.
        /// </summary>
        public bool SanityCheck()
        {
            bool bResult = false;

            if (this.Kit != null && this.Flh != null)
            {
                ProtocolVersion ver = Shared.FLH.GetProtocolVersion(this.Flh.Version);
                if(ver.ToString().ToUpper() == this.Kit.ProtocolV.ToUpper())
                {
                    bResult = true;
                }
            }
            return bResult;
        }
        /// <summary>
        /// NORVAVAN configurations copy their whole config list. Other configurations copy each block
        /// separately.
        /// </summary>
        public void CloneConfig(IConfiguration configSet)
        {
            // The type checks are made on this project's configuration; configSet is expected to
            // be of the same type.
            if(this.Configuration is ConfigSetSDTTP1 || this.Configuration is ConfigSetSDTTP2)
            {
                this.Configuration.CloneConfigList(configSet.ConfigList, true);
            }
            else
            {
                this.Configuration.TouchConfig.Clone(configSet.TouchConfig);
                this.Configuration.CalibrationTable.Clone(configSet.CalibrationTable);
                this.Configuration.PrivateConfig.Clone(configSet.PrivateConfig);
                this.Configuration.LookupTableX.Clone(configSet.LookupTableX);
                this.Configuration.LookupTableY.Clone(configSet.LookupTableY);

                // Table-list configurations also copy the default frequency index, the stylus
                // lookup tables and the whole calibration table list.
                if (configSet is ConfigSetMax11925P11)
                {
                    this.Configuration.DefaultFreqIndex = configSet.DefaultFreqIndex;
                    this.Configuration.StylusLookupTableX.Clone(configSet.StylusLookupTableX);
                    this.Configuration.StylusLookupTableY.Clone(configSet.StylusLookupTableY);

                    this.Configuration.CalibrationTableList.Clear();
                    for (int i = 0; i < configSet.CalibrationTableList.Count; ++i)
                    {
                        // Each table is sized before Init and Clone so its storage fits the chip:
                        // 20 channels and a 32 by 20 signal peak table here, matching the MAX11925
                        // limits set in CreateConfigFromXml.
                        CalibrationTableMax11925P11 table =  new CalibrationTableMax11925P11();
                        table.MaxChannelCount = 20;
                        table.SignalPeakTable.TableTxCount = 32;
                        table.SignalPeakTable.TableRxCount = 20;

                        table.Init();
                        table.Clone(configSet.CalibrationTableList[i]);
                        this.Configuration.CalibrationTableList.Add(table);
                    }
                }

                if (configSet is ConfigSetMax11945P12)
                {
                    this.Configuration.DefaultFreqIndex = configSet.DefaultFreqIndex;
                    this.Configuration.StylusLookupTableX.Clone(configSet.StylusLookupTableX);
                    this.Configuration.StylusLookupTableY.Clone(configSet.StylusLookupTableY);

                    this.Configuration.CalibrationTableList.Clear();
                    for (int i = 0; i < configSet.CalibrationTableList.Count; ++i)
                    {
                        CalibrationTableMax11945P12 table = new CalibrationTableMax11945P12();
                        // 36 channels and a 52 by 36 signal peak table, matching the QTC800T
                        // limits.
                        table.MaxChannelCount = 36;
                        table.SignalPeakTable.TableTxCount = 52;
                        table.SignalPeakTable.TableRxCount = 36;

                        table.Init();
                        table.Clone(configSet.CalibrationTableList[i]);
                        this.Configuration.CalibrationTableList.Add(table);
                    }
                }

                if (configSet is ConfigSetTC800P13)
                {
                    this.Configuration.DefaultFreqIndex = configSet.DefaultFreqIndex;
                    this.Configuration.StylusLookupTableX.Clone(configSet.StylusLookupTableX);
                    this.Configuration.StylusLookupTableY.Clone(configSet.StylusLookupTableY);

                    this.Configuration.CalibrationTableList.Clear();
                    for (int i = 0; i < configSet.CalibrationTableList.Count; ++i)
                    {
                        CalibrationTableTC800P13 table = new CalibrationTableTC800P13();
                        // 22 channels and a 30 by 22 signal peak table, matching the QTC800S and
                        // QTC801S limits.
                        table.MaxChannelCount = 22;
                        table.SignalPeakTable.TableTxCount = 30;
                        table.SignalPeakTable.TableRxCount = 22;

                        table.Init();
                        table.Clone(configSet.CalibrationTableList[i]);
                        this.Configuration.CalibrationTableList.Add(table);
                    }
                }
            }
            // The project is marked dirty but not saved.
            this.IsDirty = true;
        }

        /// <summary>
        /// Loads a firmware header file and attaches it when its header protocol is valid and both
        /// its target chip and protocol version match the project. Each rejection shows a message
        /// box and returns false. On success only the in-memory copies change; the next SavePackage
        /// writes them into the package.
        /// </summary>
        public bool AttachFLH(string fileName)
        {
            bool bRet = false;

            try
            {
                using (StreamReader sr = new StreamReader(fileName))
                {
                    string flhXml = sr.ReadToEnd();
                    Shared.FLH flh = Shared.FLH.ReadFromXmlString(flhXml);
                    string error = string.Empty;
                    if (!Shared.FLH.CheckProtocolInHeader(flh, ref error))
                    {
                        Support.ShowErrorMessageBox(error);
                    }
                    else
                    {
                        ChipID id = Shared.FLH.GetChipID(flh.Part);
                        if (id != this.ChipID)
                        {
                            string errorMsg = string.Format("tormeVan Studio cannot attached this firmware: firmware targets to different device({0})!", id.ToString());
                            Support.ShowErrorMessageBox(errorMsg);
                        }
                        else if (Shared.FLH.GetProtocolVersion(flh.Version) != this.ProtocolVersion)
                        {
                            const string errorMsg = "tormeVan Studio cannot attach this firmware: protocol mismatch between firmware and ALRAVIK file!";
                            Support.ShowErrorMessageBox(errorMsg);
                        }
                        else
                        {
                            // The raw text is kept alongside the parsed header.
                            this.FLHXml = flhXml;
                            this.Flh = flh;
                            bRet = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                string message = string.Format("Failed to attach the firmware: {0}!", e.Message);
                Support.ShowErrorMessageBox(message);
                Logger.AddError(message);
            }

            return bRet;
        }
        
        /// <summary>
        /// Writes every section of the project into package. Missing production and sensor tuning
        /// objects are created first and the production matrices checked, then all objects are
        /// serialized into the *Xml strings and those strings written to their parts. Kit.ChipId is
        /// overwritten from ChipID so the saved kit matches the project. Any failure is logged and
        /// rethrown, a null package as ArgumentNullException.
        /// </summary>
        public void SavePackage(Package package)
        {
            try
            {
                if (package != null)
                {
                    this.Kit.ChipId = this.ChipID.ToString();

                    if (this.Production == null)
                    {
                        this.Production = new ProductionConfig();
                        this.Production.Init();
                    }
                    this.VerifyProductionMatrix();

                    if (this.SensorTuning == null)
                    {
                        this.SensorTuning = new SensorTuningConfig();
                    }

                    this.KitXml = XFile.SaveToXmlString<Kit>(this.Kit);
                    this.FLHXml = XFile.SaveToXmlString<FLH>(this.Flh);
                    this.ProductionXml = XFile.SaveToXmlString<ProductionConfig>(this.Production);
                    this.SensorTuningXml = XFile.SaveToXmlString<SensorTuningConfig>(this.SensorTuning);

                    // The configuration is serialized separately because its concrete type depends
                    // on the chip and protocol pair.
                    this.CreateConfigXml();

                    this.SaveKit(this.KitXml, package);
                    this.SaveFirmware(this.FLHXml, package);
                    this.SaveConfiguration(this.ConfigurationXml, package);
                    this.SaveProduction(this.ProductionXml, package);
                    this.SaveSensorTuning(this.SensorTuningXml, package);
                }
                else
                {
                    throw new ArgumentNullException("package");
                }
            }
            catch (Exception e)
            {
                Logger.AddError("Failed to save alravik: {0}", e.Message);
                throw;
            }
        }

        /// <summary>
        /// Resets identity, sections and serialized strings to an empty project. Sensor tuning is
        /// not cleared here.
        /// </summary>
        public void ClearAll()
        {
            this.IsDirty = false;
            this.KitXml = string.Empty;
            this.FLHXml = string.Empty;
            this.ConfigurationXml = string.Empty;
            this.PostProcessingXml = string.Empty;
            this.ProductionXml = string.Empty;
            this.OptionsXml = string.Empty;
            this.FileName = string.Empty;
            this.SensorTuningXml = string.Empty;

            this.ChipID = ChipID.Unknown;
            this.ProtocolVersion = ProtocolVersion.Unknown;
            this.Kit = null;
            this.Flh = null;
            this.Configuration = null;
            this.Production = null;
            RemoveProductionChangeEvent();
        }
        /// <summary>
        /// Opens an existing package for reading and writing. A read-only file is first given
        /// Normal attributes, which clears all other attributes too. Returns null after logging
        /// when opening fails.
        /// </summary>
        public Package OpenPackage(string packagePathName)
        {
            Package package = null;
            packagePathName = packagePathName.Trim(Environment.NewLine.ToCharArray());
            if (File.Exists(packagePathName) &&
                (File.GetAttributes(packagePathName) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                File.SetAttributes(packagePathName, FileAttributes.Normal);
            }

            try
            {
                package = Package.Open(packagePathName, FileMode.Open, FileAccess.ReadWrite);
            }
            catch (Exception e)
            {
                Logger.AddError("Failed to open a AlravikProject File: {0}", e.Message);
            }
            return package;
        }
        /// <summary>
        /// Creates a package at the path, overwriting any existing file because of FileMode.Create,
        /// and stamps its creation time and title. The title is the file name without extension,
        /// and Save later builds part names from it. Returns null after logging on failure.
        /// </summary>
        public Package CreatePackage(string packagePathName)
        {
            Package package = null;
            packagePathName = packagePathName.Trim(Environment.NewLine.ToCharArray());
            if (File.Exists(packagePathName) &&
                (File.GetAttributes(packagePathName) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                File.SetAttributes(packagePathName, FileAttributes.Normal);
            }

            try
            {
                package = System.IO.Packaging.Package.Open(packagePathName, FileMode.Create);
                package.PackageProperties.Created = Watch.Now;
                package.PackageProperties.Title = Path.GetFileNameWithoutExtension(packagePathName);
            }
            catch (Exception e)
            {
                Logger.AddError("Failed to create a AlravikProject File: {0}", e.Message);
            }
            return package;
        }
        /// <summary>
        /// Tries an exclusive read open; any IOException reports the file as locked.
        /// FileNotFoundException derives from IOException, so a missing file also yields true.
        /// </summary>
        public bool IsFileLocked(string fullFilePath)
        {
            bool IsFileLocked = false;
            try
            {
                FileStream fs = File.Open(fullFilePath, FileMode.Open, FileAccess.Read, FileShare.None);
                if (fs != null)
                {
                    fs.Close();
                }
            }
            catch (IOException ex)
            {
                Logger.AddError("Check for IsFilelocked for {0} and success", ex.Message);
                IsFileLocked = true;

            }
            return IsFileLocked;
        }
        /// <summary>
        /// Returns the text of the first part linked by relationshipType, or an empty string when
        /// there is none. Firmware text is returned as stored; every other part goes through
        /// AlravikEncryption.Decrypt, and text that was not encrypted comes back unchanged.
        /// </summary>
        public string ReadString(Package package, string relationshipType)
        {
            Stream stream = this.ReadStream(package, relationshipType);
            string xml = string.Empty;
            if (stream != null)
            {
                using (StreamReader sr = new StreamReader(stream))
                {
                    xml = sr.ReadToEnd();
                }
            }

            if(relationshipType == @"http://www.fenvotix.com/TalvoTo/relationships/firmware")
            {
                return xml;
            }

            string plainXml = null;
            bool encrypted;
            AlravikEncryption.Decrypt(xml, out plainXml, out encrypted);
            if (!encrypted)
            {
                return xml;
            }
            else
            {
                return plainXml;
            }
        }
        /// <summary>
        /// Writes xml into the part linked by relationshipType, encrypting everything except
        /// firmware. An existing part is truncated and rewritten; otherwise a new part is created
        /// and linked, its name built from the package title with spaces replaced by underscores,
        /// e.g. title "Demo Board" gives "Demo_Board-Production.xml". The package is then stamped
        /// and flushed; failures are logged and rethrown.
        /// </summary>
        public void Save(string xml, Package package, string relationshipType)
        {
            try
            {
                if (relationshipType != @"http://www.fenvotix.com/TalvoTo/relationships/firmware")
                {
                    xml = AlravikEncryption.Encrypt(xml);
                }

                PackageRelationshipCollection relationships = package.GetRelationshipsByType(relationshipType);
                PackageRelationship packageRelationShip = relationships.FirstOrDefault();

                if (packageRelationShip != null)
                {
                    PackagePart packagePart = package.GetPart(packageRelationShip.TargetUri);

                    using (Stream stream = packagePart.GetStream(FileMode.Create, FileAccess.Write))
                    {
                        using (StreamWriter sw = new StreamWriter(stream))
                        {
                            sw.Write(xml);
                        }
                    }
                }
                else
                {
                    string projectName = string.IsNullOrWhiteSpace(package.PackageProperties.Title) ? "project" : package.PackageProperties.Title.Replace(' ', '_');

                    switch (relationshipType)
                    {
                        case @"http://www.fenvotix.com/TalvoTo/relationships/kit":
                            string kittFilename = string.Format("{0}.kit", projectName);
                            this.AddKitToPackage(xml, kittFilename, package);
                            break;

                        case @"http://www.fenvotix.com/TalvoTo/relationships/configuration":
                            string configFilename = string.Format("{0}-Configuration.xml", projectName);
                            this.AddConfigurationToPackage(xml, configFilename, package);
                            break;

                        case @"http://www.fenvotix.com/TalvoTo/relationships/configurationList":
                            string configListFilename = string.Format("{0}-ConfigurationList.xml", projectName);
                            this.AddConfigurationListToPackage(xml, configListFilename, package);
                            break;

                        case @"http://www.fenvotix.com/TalvoTo/relationships/command":
                            string commandFilename = string.Format("{0}-Commands.xml", projectName);
                            this.AddCommandToPackage(xml, commandFilename, package);
                            break;

                        case @"http://www.fenvotix.com/TalvoTo/relationships/postprocessing":
                            string postProcessingFilename = string.Format("{0}-PostProcessing.xml", projectName);
                            this.AddPostProcessingToPackage(xml, postProcessingFilename, package);
                            break;

                        case @"http://www.fenvotix.com/TalvoTo/relationships/production":
                            string productionFilename = string.Format("{0}-Production.xml", projectName);
                            this.AddProdcutionToPackage(xml, productionFilename, package);
                            break;

                        case @"http://www.fenvotix.com/TalvoTo/relationships/sensortuning":
                            string sensorTuningFilename = string.Format("{0}-SensorTuning.xml", projectName);
                            this.AddSensorTuningToPackage(xml, sensorTuningFilename, package);
                            break;

                        case @"http://www.fenvotix.com/TalvoTo/relationships/options":
                            string optionsFilename = string.Format("{0}-Options.xml", projectName);
                            this.AddOptionsToPackage(xml, optionsFilename, package);
                            break;

                        case @"http://www.fenvotix.com/TalvoTo/relationships/features":
                            string featuresFilename = string.Format("{0}-Features.xml", projectName);
                            this.AddFeaturesToPackage(xml, featuresFilename, package);
                            break;

                        case @"http://www.fenvotix.com/TalvoTo/relationships/seal":
                            string sealFilename = string.Format("{0}-Seal.xml", projectName);
                            this.AddSealToPackage(xml, sealFilename, package);
                            break;

                        case @"http://www.fenvotix.com/TalvoTo/relationships/mxmversion":
                            this.AddAlravikVersionToPackage(xml, package);
                            break;

                        case @"http://www.fenvotix.com/TalvoTo/relationships/firmware":
                            string flhName = projectName;
                            if (flhName.Contains(' '))
                            {
                                flhName = flhName.Replace(" ", "-");
                            }
                            string flhFilename = string.Format("{0}-Firmware.flh", flhName);
                            this.AddFirmwareToPackage(xml, flhFilename, package);
                            break;
                    }
                }

                package.PackageProperties.Modified = Watch.Now;
                package.Flush();
            }
            catch (Exception e)
            {
                Logger.AddError("Failed to read a AlravikProject File: {0}", e.Message);
                throw;
            }
        }
        /// <summary>
        /// Copies a firmware file into the package under "/firmwares/" with spaces in the name
        /// turned into dashes, e.g. "fw v2.hex" becomes "fw-v2.hex". An existing part of that name
        /// is reused, but a new firmware relationship is added on every call, and readers take the
        /// first one whose part exists. Null or blank arguments throw.
        /// </summary>
        public void AddHexToPackage(string path, Package package)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentNullException("path");
            }

            if (package == null)
            {
                throw new ArgumentNullException("package");
            }

            try
            {
                string sPartPath = Path.GetFileName(path);
                if (sPartPath.Contains(' '))
                {
                    sPartPath = sPartPath.Replace(" ", "-");
                }

                Uri uri = new Uri(string.Format("/firmwares/{0}", sPartPath), UriKind.Relative);
                PackagePart part = package.PartExists(uri) ? package.GetPart(uri) : package.CreatePart(uri, "application/octet-stream");

                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    XFile.CopyStream(stream, part.GetStream());
                }

                package.CreateRelationship(part.Uri, TargetMode.Internal, @"http://www.fenvotix.com/TalvoTo/relationships/firmware");
                package.PackageProperties.Modified = Watch.Now;
            }
            catch (Exception e)
            {
                Logger.AddError("Failed to read a AlravikProject File: {0}", e.Message);
                throw;
            }
            finally
            {
                if (package != null)
                {
                    package.Flush();
                }
            }
        }
        /// <summary>
        /// Copies the firmware part into target. target is flushed and closed in every case, so the
        /// caller must not use it afterwards.
        /// </summary>
        public void ExportFirmware(Stream target, Package package)
        {
            try
            {
                Stream stream = this.ReadStream(package, @"http://www.fenvotix.com/TalvoTo/relationships/firmware");
                XFile.CopyStream(stream, target);
            }
            catch (Exception e)
            {
                Logger.AddError("Failed to read a AlravikProject File: {0}", e.Message);
                throw;
            }
            finally
            {
                if (target != null)
                {
                    target.Flush();
                    target.Close();
                }
            }
        }
        /// <summary>
        /// Returns the stream of the first relationship of the given type whose target part exists,
        /// or null when none does. The caller owns the returned stream; ReadString disposes it
        /// through its StreamReader.
        /// </summary>
        private Stream ReadStream(Package package, string relationshipType)
        {
            if (package == null)
            {
                throw new ArgumentNullException("package");
            }

            Stream stream = null;

            try
            {
                PackageRelationshipCollection relationships = package.GetRelationshipsByType(relationshipType);
                for (int count = 0; count < relationships.Count(); ++count)
                {
                    PackageRelationship packageRelationShip = relationships.ElementAtOrDefault(count);
                    if (packageRelationShip != null && package.PartExists(packageRelationShip.TargetUri))
                    {
                        PackagePart packagePart = package.GetPart(packageRelationShip.TargetUri);
                        stream = packagePart.GetStream();
                        // Get the one and only package part of this type and break because we only want one.
                        break;
                    }
                }
            }
            catch (System.Exception ex)
            {
                throw;
            }

            return stream;

        }
        /// <summary>
        /// Creates one text part and its package-level relationship. baseUri is a format string
        /// filled with objectFileName, e.g. "/kits/{0}" and "Demo.kit" give "/kits/Demo.kit"; fixed
        /// URIs with no placeholder ignore the name. If the part already exists the call logs and
        /// returns without adding a relationship. The relationship is created only after the
        /// content is written, and the package is flushed whether or not an error occurred.
        /// </summary>
        private void AddToPackage(string xml, string objectFileName, string baseUri, string relationshipType, string partName, Package package)
        {
            try
            {
                Uri uri = new Uri(string.Format(baseUri, objectFileName), UriKind.Relative);
                if (package.PartExists(uri))
                {
                    Logger.AddError("The {0} part with {1} name already exists", partName, objectFileName);
                    return;
                }

                // Create a new part.
                PackagePart part;
                try
                {
                    part = package.CreatePart(uri, "text/xml");
                    using (Stream stream = part.GetStream(FileMode.Create, FileAccess.Write))
                    {
                        using (StreamWriter sw = new StreamWriter(stream))
                        {
                            sw.Write(xml);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.AddError("Failed to create {0} Part: {1}", partName, e.Message);
                    throw;
                }

                package.CreateRelationship(part.Uri, TargetMode.Internal, relationshipType);

            }
            catch (Exception e)
            {
                Logger.AddError("Failed to add package part: {0}", e.Message);
                throw;
            }
            finally
            {
                if (package != null)
                {
                    package.Flush();
                }
            }
        }

        /// <summary>
        /// Each reader fixes one relationship type for ReadString; OpenAlravik uses the kit,
        /// firmware, configuration, production and sensor tuning readers.
        /// </summary>
        public string ReadKitString(Package package)
        {
            return this.ReadString(package, @"http://www.fenvotix.com/TalvoTo/relationships/kit");
        }
        public string ReadCommandString(Package package)
        {
            return this.ReadString(package, @"http://www.fenvotix.com/TalvoTo/relationships/command");
        }
        public string ReadOptionsString(Package package)
        {
            return this.ReadString(package, @"http://www.fenvotix.com/TalvoTo/relationships/options");
        }
        public string ReadFeaturesString(Package package)
        {
            return this.ReadString(package, @"http://www.fenvotix.com/TalvoTo/relationships/features");
        }
        public string ReadSealString(Package package)
        {
            return this.ReadString(package, @"http://www.fenvotix.com/TalvoTo/relationships/seal");
        }
        public string ReadConfigurationString(Package package)
        {
            return this.ReadString(package, @"http://www.fenvotix.com/TalvoTo/relationships/configuration");
        }

        public string ReadConfigurationListString(Package package)
        {
            return this.ReadString(package, @"http://www.fenvotix.com/TalvoTo/relationships/configurationList");
        }
        public string ReadPostProcessingString(Package package)
        {
            return this.ReadString(package, @"http://www.fenvotix.com/TalvoTo/relationships/postprocessing");
        }
        public string ReadProductionString(Package package)
        {
            return this.ReadString(package, @"http://www.fenvotix.com/TalvoTo/relationships/production");
        }
        public string ReadSensorTuningString(Package package)
        {
            return this.ReadString(package, @"http://www.fenvotix.com/TalvoTo/relationships/sensortuning");
        }
        public string ReadFirmwareFileString(Package package)
        {
            return this.ReadString(package, @"http://www.fenvotix.com/TalvoTo/relationships/firmware");
        }

        /// <summary>
        /// Each saver fixes one relationship type for Save; SavePackage uses the kit, firmware,
        /// configuration, production and sensor tuning savers.
        /// </summary>
        public void SaveKit(string xml, Package package)
        {
            this.Save(xml, package, @"http://www.fenvotix.com/TalvoTo/relationships/kit");
        }
        public void SaveCommand(string xml, Package package)
        {
            this.Save(xml, package, @"http://www.fenvotix.com/TalvoTo/relationships/command");
        }
        public void SaveConfiguration(string xml, Package package)
        {
            this.Save(xml, package, @"http://www.fenvotix.com/TalvoTo/relationships/configuration");
        }
        public void SaveConfigurationList(string xml, Package package)
        {
            this.Save(xml, package, @"http://www.fenvotix.com/TalvoTo/relationships/configurationList");
        }
        public void SavePostProcessing(string xml, Package package)
        {
            this.Save(xml, package, @"http://www.fenvotix.com/TalvoTo/relationships/postprocessing");
        }
        public void SaveSensorTuning(string xml, Package package)
        {
            this.Save(xml, package, @"http://www.fenvotix.com/TalvoTo/relationships/sensortuning");
        }
        public void SaveProduction(string xml, Package package)
        {
            this.Save(xml, package, @"http://www.fenvotix.com/TalvoTo/relationships/production");
        }
        public void SaveOptions(string xml, Package package)
        {
            this.Save(xml, package, @"http://www.fenvotix.com/TalvoTo/relationships/options");
        }
        public void SaveFeatures(string xml, Package package)
        {
            this.Save(xml, package, @"http://www.fenvotix.com/TalvoTo/relationships/features");
        }
        public void SaveFirmware(string xml, Package package)
        {
            this.Save(xml, package, @"http://www.fenvotix.com/TalvoTo/relationships/firmware");
        }
        public void SaveSeal(string xml, Package package)
        {
            this.Save(xml, package, @"http://www.fenvotix.com/TalvoTo/relationships/seal");
        }
        public void SaveConversion(string xml, Package package)
        {
            this.Save(xml, package, @"http://www.fenvotix.com/TalvoTo/relationships/conversion");
        }

        /// <summary>
        /// The Add* helpers map each relationship type to its folder in the package; Save calls
        /// them when no part of that type exists yet.
        /// </summary>
        public void AddKitToPackage(string xml, string name, Package package)
        {
            this.AddToPackage(xml, name, "/kits/{0}", @"http://www.fenvotix.com/TalvoTo/relationships/kit", "Kit", package);
        }
        public void AddCommandToPackage(string xml, string name, Package package)
        {
            this.AddToPackage(xml, name, "/commands/{0}", @"http://www.fenvotix.com/TalvoTo/relationships/command", "Command", package);
        }
        public void AddConfigurationToPackage(string xml, string name, Package package)
        {
            this.AddToPackage(xml, name, "/configurations/{0}", @"http://www.fenvotix.com/TalvoTo/relationships/configuration", "Configuration", package);
        }
        public void AddConfigurationListToPackage(string xml, string name, Package package)
        {
            this.AddToPackage(xml, name, "/configurationList/{0}", @"http://www.fenvotix.com/TalvoTo/relationships/configurationList", "ConfigurationList", package);
        }
        private void AddPostProcessingToPackage(string xml, string name, Package package)
        {
            this.AddToPackage(xml, name, "/postprocessings/{0}", @"http://www.fenvotix.com/TalvoTo/relationships/postprocessing", "PostProcessing", package);
        }
        private void AddProdcutionToPackage(string xml, string name, Package package)
        {
            this.AddToPackage(xml, name, "/production/{0}", @"http://www.fenvotix.com/TalvoTo/relationships/production", "Production", package);
        }
        private void AddSensorTuningToPackage(string xml, string name, Package package)
        {
            this.AddToPackage(xml, name, "/sensortuning/{0}", @"http://www.fenvotix.com/TalvoTo/relationships/sensortuning", "SensorTuning", package);
        }
        public void AddOptionsToPackage(string xml, string name, Package package)
        {
            this.AddToPackage(xml, name, "/options/{0}", @"http://www.fenvotix.com/TalvoTo/relationships/options", "Options", package);
        }
        public void AddFeaturesToPackage(string xml, string name, Package package)
        {
            this.AddToPackage(xml, name, "/features/{0}", @"http://www.fenvotix.com/TalvoTo/relationships/features", "Features", package);
        }
        public void AddSealToPackage(string xml, string name, Package package)
        {
            this.AddToPackage(xml, name, "/seal/{0}", @"http://www.fenvotix.com/TalvoTo/relationships/seal", "Seal", package);
        }
        /// <summary>
        /// The conversion and version parts have fixed URIs, so the name argument has no effect on
        /// them.
        /// </summary>
        public void AddConversionToPackage(string xml, string name, Package package)
        {
            this.AddToPackage(xml, name, "/Conversion.xml", @"http://www.fenvotix.com/TalvoTo/relationships/conversion", "Conversion", package);
        }
        public void AddAlravikVersionToPackage(string xml, Package package)
        {
            this.AddToPackage(xml, string.Empty, "/Version.xml", @"http://www.fenvotix.com/TalvoTo/relationships/mxmversion", "AlravikVersion", package);
        }
        public void AddFirmwareToPackage(string xml, string name, Package package)
        {
            this.AddToPackage(xml, name, "/firmwares/{0}", @"http://www.fenvotix.com/TalvoTo/relationships/firmware", "Firmware", package);
        }

    }
}
