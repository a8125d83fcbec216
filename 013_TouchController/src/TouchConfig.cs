/*
 * Defines two chip-specific configuration sets, each serialized under one "Configuration" XML
 * root. Each constructor builds its seven components in a fixed order: create them with the chip's
 * channel limits, call Init on each, then subscribe to each component's DataChanged. The
 * chip-typed properties carry the XML element names. The base-typed overrides are XmlIgnore'd and
 * cast on assignment, so each component is written once. UpdateFrequency copies the default scan
 * setting from the chosen calibration entry into the touch configuration.
 */
using System.Xml.Serialization;

using Shared;

namespace TouchController
{
    [XmlRoot("Configuration")]
    public class ConfigSetTC800P13 : ConfigSetBase
    {
        public ConfigSetTC800P13()
        {
            // This chip's limits are 30 Tx by 22 Rx. The calibration channel limit and the signal
            // peak grid counts below use the same numbers, a 30 × 22 = 660-cell grid.
            _touchConfigTC800 = new TouchConfigTC800P13() { MaxTxCount = 30, MaxRxCount = 22 };
            _calibrationTableTC800 = new CalibrationTableTC800P13();
            _calibrationTableTC800.MaxChannelCount = 22;
            // Assigned before the Init calls below; for a PixelLookUpTableBase, changing a count
            // does not resize a grid that has already been built.
            _calibrationTableTC800.SignalPeakTable.TableTxCount = 30;
            _calibrationTableTC800.SignalPeakTable.TableRxCount = 22;
            _privateConfigTC800 = new PrivateConfigTC800P13();
            // The X and Y tables differ only in TableType, 0 and 1. The stylus tables form a
            // second, independent X/Y pair of the same class.
            _lookupTableXTC800 = new LinearizationLookUpTableTC800P13() { TableType = LinearizationLookUpTableBase.X_EDGE_CORRECTION_TABLE };
            _lookupTableYTC800 = new LinearizationLookUpTableTC800P13() { TableType = LinearizationLookUpTableBase.Y_EDGE_CORRECTION_TABLE };
            _stylusLookupTableXTC800 = new LinearizationLookUpTableTC800P13() { TableType = LinearizationLookUpTableBase.X_EDGE_CORRECTION_TABLE };
            _stylusLookupTableYTC800 = new LinearizationLookUpTableTC800P13() { TableType = LinearizationLookUpTableBase.Y_EDGE_CORRECTION_TABLE };

            _touchConfigTC800.Init();
            _calibrationTableTC800.Init();
            _privateConfigTC800.Init();
            _lookupTableXTC800.Init();
            _lookupTableYTC800.Init();
            _stylusLookupTableXTC800.Init();
            _stylusLookupTableYTC800.Init();

            // Subscriptions follow all the Init calls, so events raised while the components are
            // built come before the set is listening. After this, all seven components report
            // through the same handler.
            _touchConfigTC800.DataChanged += DataChanged;
            _calibrationTableTC800.DataChanged += DataChanged;
            _privateConfigTC800.DataChanged += DataChanged;
            _lookupTableXTC800.DataChanged += DataChanged;
            _lookupTableYTC800.DataChanged += DataChanged;
            _stylusLookupTableXTC800.DataChanged += DataChanged;
            _stylusLookupTableYTC800.DataChanged += DataChanged;
        }

        /// <summary>
        /// XmlSerializer writes these public properties under the element names given here. On
        /// reading, it runs the constructor and then assigns these properties, so components read
        /// from XML replace the instances built above, and the constructor's subscriptions stay on
        /// the replaced instances.
        /// </summary>
        [XmlElement("TouchConfiguration")]
        public TouchConfigTC800P13 _touchConfigTC800 { get; set; }

        [XmlElement("CalibrationTable")]
        public CalibrationTableTC800P13 _calibrationTableTC800 { get; set; }

        [XmlElement("PrivateConfiguration")]
        public PrivateConfigTC800P13 _privateConfigTC800 { get; set; }

        [XmlElement("LookUpTableX")]
        public LinearizationLookUpTableTC800P13 _lookupTableXTC800 { get; set; }

        [XmlElement("LookUpTableY")]
        public LinearizationLookUpTableTC800P13 _lookupTableYTC800 { get; set; }

        [XmlElement("StylusLookUpTableX")]
        public LinearizationLookUpTableTC800P13 _stylusLookupTableXTC800 { get; set; }

        [XmlElement("StylusLookUpTableY")]
        public LinearizationLookUpTableTC800P13 _stylusLookupTableYTC800 { get; set; }

        /// <summary>
        /// Base-typed view of the same component, ignored by XML so it is not written twice.
        /// Because of the as cast, assigning a component of another class stores null.
        /// </summary>
        [XmlIgnore]
        public override TouchConfigBase TouchConfig { get { return _touchConfigTC800; } set { _touchConfigTC800 = value as TouchConfigTC800P13; } }

        [XmlIgnore]
        public override CalibrationTableBase CalibrationTable { get { return _calibrationTableTC800; } set { _calibrationTableTC800 = value as CalibrationTableTC800P13; } }

        [XmlIgnore]
        public override PrivateConfigBase PrivateConfig { get { return _privateConfigTC800; } set { _privateConfigTC800 = value as PrivateConfigTC800P13; } }

        /// <summary>
        /// The four lookup-table views follow the same pattern: a LinearizationLookUpTableBase of a
        /// different chip class is stored as null.
        /// </summary>
        [XmlIgnore]
        public override LinearizationLookUpTableBase LookupTableX { get { return _lookupTableXTC800; } set { _lookupTableXTC800 = value as LinearizationLookUpTableTC800P13; } }

        [XmlIgnore]
        public override LinearizationLookUpTableBase LookupTableY { get { return _lookupTableYTC800; } set { _lookupTableYTC800 = value as LinearizationLookUpTableTC800P13; } }

        [XmlIgnore]
        public override LinearizationLookUpTableBase StylusLookupTableX { get { return _stylusLookupTableXTC800; } set { _stylusLookupTableXTC800 = value as LinearizationLookUpTableTC800P13; } }

        [XmlIgnore]
        public override LinearizationLookUpTableBase StylusLookupTableY { get { return _stylusLookupTableYTC800; } set { _stylusLookupTableYTC800 = value as LinearizationLookUpTableTC800P13; } }

        /// <summary>
        /// Acts only when DefaultFreqIndex lies inside CalibrationTableList. With three entries,
        /// index 2 copies from the third entry, while 3 or -1 change nothing.
        /// </summary>
        public override void UpdateFrequency()
        {
            if (DefaultFreqIndex >= 0 && CalibrationTableList.Count > DefaultFreqIndex)
            {
                CalibrationTableTC800P13 calibration = CalibrationTableList[DefaultFreqIndex] as CalibrationTableTC800P13;
                TouchConfig.Frequency.DefaultScanDiv10 = calibration.Frequency.DefaultScanDiv10;
            }
        }
    }
    [XmlRoot("Configuration")]
    public class ConfigSetMax11945P12 : ConfigSetBase
    {
        public ConfigSetMax11945P12()
        {
            // Same construction sequence with 52 Tx by 36 Rx. The calibration channel limit is 36,
            // and the signal peak grid is set to 52 by 36, or 1872 cells.
            _touchConfigMax11945 = new TouchConfigMax11945P12() { MaxTxCount = 52, MaxRxCount = 36 };
            _calibrationTableMax11945 = new CalibrationTableMax11945P12();
            _calibrationTableMax11945.MaxChannelCount = 36;
            _calibrationTableMax11945.SignalPeakTable.TableTxCount = 52;
            _calibrationTableMax11945.SignalPeakTable.TableRxCount = 36;
            _privateConfigMax11945 = new PrivateConfigMax11945P12();
            _lookupTableXMax11945 = new LinearizationLookUpTableMax11945P12() { TableType = LinearizationLookUpTableBase.X_EDGE_CORRECTION_TABLE };
            _lookupTableYMax11945 = new LinearizationLookUpTableMax11945P12() { TableType = LinearizationLookUpTableBase.Y_EDGE_CORRECTION_TABLE };
            _stylusLookupTableXMax11945 = new LinearizationLookUpTableMax11945P12() { TableType = LinearizationLookUpTableBase.X_EDGE_CORRECTION_TABLE };
            _stylusLookupTableYMax11945 = new LinearizationLookUpTableMax11945P12() { TableType = LinearizationLookUpTableBase.Y_EDGE_CORRECTION_TABLE };

            _touchConfigMax11945.Init();
            _calibrationTableMax11945.Init();
            _privateConfigMax11945.Init();
            _lookupTableXMax11945.Init();
            _lookupTableYMax11945.Init();
            _stylusLookupTableXMax11945.Init();
            _stylusLookupTableYMax11945.Init();

            _touchConfigMax11945.DataChanged += DataChanged;
            _calibrationTableMax11945.DataChanged += DataChanged;
            _privateConfigMax11945.DataChanged += DataChanged;
            _lookupTableXMax11945.DataChanged += DataChanged;
            _lookupTableYMax11945.DataChanged += DataChanged;
            _stylusLookupTableXMax11945.DataChanged += DataChanged;
            _stylusLookupTableYMax11945.DataChanged += DataChanged;
        }

        /// <summary>
        /// Element names match the TC800P13 set, so both chips share one XML layout and differ only
        /// in the component classes.
        /// </summary>
        [XmlElement("TouchConfiguration")]
        public TouchConfigMax11945P12 _touchConfigMax11945 { get; set; }

        [XmlElement("CalibrationTable")]
        public CalibrationTableMax11945P12 _calibrationTableMax11945 { get; set; }

        [XmlElement("PrivateConfiguration")]
        public PrivateConfigMax11945P12 _privateConfigMax11945 { get; set; }

        [XmlElement("LookUpTableX")]
        public LinearizationLookUpTableMax11945P12 _lookupTableXMax11945 { get; set; }

        [XmlElement("LookUpTableY")]
        public LinearizationLookUpTableMax11945P12 _lookupTableYMax11945 { get; set; }

        [XmlElement("StylusLookUpTableX")]
        public LinearizationLookUpTableMax11945P12 _stylusLookupTableXMax11945 { get; set; }

        [XmlElement("StylusLookUpTableY")]
        public LinearizationLookUpTableMax11945P12 _stylusLookupTableYMax11945 { get; set; }

        /// <summary>
        /// As in the other set, these casts store null for a component that is not of this chip's
        /// class.
        /// </summary>
        [XmlIgnore]
        public override TouchConfigBase TouchConfig { get { return _touchConfigMax11945; } set { _touchConfigMax11945 = value as TouchConfigMax11945P12; } }

        [XmlIgnore]
        public override CalibrationTableBase CalibrationTable { get { return _calibrationTableMax11945; } set { _calibrationTableMax11945 = value as CalibrationTableMax11945P12; } }

        [XmlIgnore]
        public override PrivateConfigBase PrivateConfig { get { return _privateConfigMax11945; } set { _privateConfigMax11945 = value as PrivateConfigMax11945P12; } }

        [XmlIgnore]
        public override LinearizationLookUpTableBase LookupTableX { get { return _lookupTableXMax11945; } set { _lookupTableXMax11945 = value as LinearizationLookUpTableMax11945P12; } }

        [XmlIgnore]
        public override LinearizationLookUpTableBase LookupTableY { get { return _lookupTableYMax11945; } set { _lookupTableYMax11945 = value as LinearizationLookUpTableMax11945P12; } }

        [XmlIgnore]
        public override LinearizationLookUpTableBase StylusLookupTableX { get { return _stylusLookupTableXMax11945; } set { _stylusLookupTableXMax11945 = value as LinearizationLookUpTableMax11945P12; } }

        [XmlIgnore]
        public override LinearizationLookUpTableBase StylusLookupTableY { get { return _stylusLookupTableYMax11945; } set { _stylusLookupTableYMax11945 = value as LinearizationLookUpTableMax11945P12; } }

        /// <summary>
        /// Same rule as the TC800P13 version, reading the entry as a CalibrationTableMax11945P12.
        /// </summary>
        public override void UpdateFrequency()
        {
            if (DefaultFreqIndex >= 0 && CalibrationTableList.Count > DefaultFreqIndex)
            {
                CalibrationTableMax11945P12 calibration = CalibrationTableList[DefaultFreqIndex] as CalibrationTableMax11945P12;
                TouchConfig.Frequency.DefaultScanDiv10 = calibration.Frequency.DefaultScanDiv10;
            }
        }
    }
}
