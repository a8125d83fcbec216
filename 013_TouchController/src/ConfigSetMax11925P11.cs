/*
 * Holds the configuration set for this chip type, which adds a second pair of linearization tables
 * for a stylus to the usual touch configuration, calibration table, private configuration and X/Y
 * lookup tables. The constructor fixes the size limits at 32 transmit and 20 receive lines. The
 * calibration table's channel count and signal-peak table dimensions are set to match. It then
 * creates all seven parts, tags each X/Y table pair, initializes them, and routes every
 * DataChanged event to the set's handler. UpdateFrequency copies the default scan frequency from a
 * selected calibration table into the touch configuration.
 */
using System;
using System.Xml.Serialization;

namespace TouchController
{
    [XmlRoot("Configuration")]
    public class ConfigSetMax11925P11 : ConfigSetBase
    {
        public ConfigSetMax11925P11()
        {
            // Limits are set before Init, which is called only after all seven parts exist.
            _touchConfigMax11925 = new TouchConfigMax11925P11();
            _touchConfigMax11925.MaxTxCount = 32;
            _touchConfigMax11925.MaxRxCount = 20;
            _calibrationTableMax11925 = new CalibrationTableMax11925P11();
            _calibrationTableMax11925.MaxChannelCount = 20;
            // SignalPeakTable is read straight after construction, so the
            // CalibrationTableMax11925P11 constructor must already have created it; its 32 by 20
            // size matches MaxTxCount and MaxRxCount.
            _calibrationTableMax11925.SignalPeakTable.TableTxCount = 32;
            _calibrationTableMax11925.SignalPeakTable.TableRxCount = 20;

            _privateConfigMax11925 = new PrivateConfigMax11925P11();
            _lookupTableXMax11925 = new LinearizationLookUpTableMax11925P11();
            _lookupTableXMax11925.TableType = 0;
            _lookupTableYMax11925 = new LinearizationLookUpTableMax11925P11();
            _lookupTableYMax11925.TableType = 1;

            // The stylus tables reuse the touch linearization type and are told apart only by
            // their XML element names; TableType again marks X as 0 and Y as 1.
            _stylusLookupTableXMax11925 = new LinearizationLookUpTableMax11925P11();
            _stylusLookupTableXMax11925.TableType = 0;
            _stylusLookupTableYMax11925 = new LinearizationLookUpTableMax11925P11();
            _stylusLookupTableYMax11925.TableType = 1;

            _touchConfigMax11925.Init();
            _calibrationTableMax11925.Init();
            _privateConfigMax11925.Init();
            _lookupTableXMax11925.Init();
            _lookupTableYMax11925.Init();
            _stylusLookupTableXMax11925.Init();
            _stylusLookupTableYMax11925.Init();

            // All seven parts, including both stylus tables, report changes through the single
            // DataChanged handler; parts assigned later through setters are not subscribed here.
            _touchConfigMax11925.DataChanged += new EventHandler(DataChanged);
            _calibrationTableMax11925.DataChanged += new EventHandler(DataChanged);
            _privateConfigMax11925.DataChanged += new EventHandler(DataChanged);
            _lookupTableXMax11925.DataChanged += new EventHandler(DataChanged);
            _lookupTableYMax11925.DataChanged += new EventHandler(DataChanged);
            _stylusLookupTableXMax11925.DataChanged += new EventHandler(DataChanged);
            _stylusLookupTableYMax11925.DataChanged += new EventHandler(DataChanged);
        }

        [XmlElement("TouchConfiguration")]
        public TouchConfigMax11925P11 _touchConfigMax11925 { get; set; }
        [XmlElement("CalibrationTable")]
        public CalibrationTableMax11925P11 _calibrationTableMax11925 { get; set; }
        [XmlElement("PrivateConfiguration")]
        public PrivateConfigMax11925P11 _privateConfigMax11925 { get; set; }
        [XmlElement("LookUpTableX")]
        public LinearizationLookUpTableMax11925P11 _lookupTableXMax11925 { get; set; }
        [XmlElement("LookUpTableY")]
        public LinearizationLookUpTableMax11925P11 _lookupTableYMax11925 { get; set; }
        [XmlElement("StylusLookUpTableX")]
        public LinearizationLookUpTableMax11925P11 _stylusLookupTableXMax11925 { get; set; }
        [XmlElement("StylusLookUpTableY")]
        public LinearizationLookUpTableMax11925P11 _stylusLookupTableYMax11925 { get; set; }

        /// <summary>
        /// Every base-typed override is XmlIgnore'd, so the seven parts are serialized only once,
        /// under their chip-typed elements.
        /// </summary>
        [XmlIgnore()]
        override public TouchConfigBase TouchConfig
        {
            get { return _touchConfigMax11925; }
            set { _touchConfigMax11925 = value as TouchConfigMax11925P11; }
        }

        [XmlIgnore()]
        override public CalibrationTableBase CalibrationTable
        {
            get { return _calibrationTableMax11925; }
            set { _calibrationTableMax11925 = value as CalibrationTableMax11925P11; }
        }

        [XmlIgnore()]
        override public PrivateConfigBase PrivateConfig
        {
            get { return _privateConfigMax11925; }
            set { _privateConfigMax11925 = value as PrivateConfigMax11925P11; }
        }

        [XmlIgnore()]
        override public LinearizationLookUpTableBase LookupTableX
        {
            get { return _lookupTableXMax11925; }
            set { _lookupTableXMax11925 = value as LinearizationLookUpTableMax11925P11; }
        }

        [XmlIgnore()]
        override public LinearizationLookUpTableBase LookupTableY
        {
            get { return _lookupTableYMax11925; }
            set { _lookupTableYMax11925 = value as LinearizationLookUpTableMax11925P11; }
        }

        /// <summary>
        /// The stylus overrides follow the same pattern: XML-ignored, and an as cast that stores
        /// null for a table of another type.
        /// </summary>
        [XmlIgnore()]
        override public LinearizationLookUpTableBase StylusLookupTableX
        {
            get { return _stylusLookupTableXMax11925; }
            set { _stylusLookupTableXMax11925 = value as LinearizationLookUpTableMax11925P11; }
        }

        [XmlIgnore()]
        override public LinearizationLookUpTableBase StylusLookupTableY
        {
            get { return _stylusLookupTableYMax11925; }
            set { _stylusLookupTableYMax11925 = value as LinearizationLookUpTableMax11925P11; }
        }

        /// <summary>
        /// Takes DefaultFreqIndex, picks that entry from CalibrationTableList, and copies its
        /// DefaultScanDiv10 into TouchConfig's frequency settings.
        /// </summary>
        public override void UpdateFrequency()
        {
            // Guards the index. With three calibration tables, an index of 2 selects the third
            // table, while 3 or -1 makes the method do nothing.
            if (DefaultFreqIndex >= 0 && CalibrationTableList.Count > DefaultFreqIndex)
            {
                // The entry is read through an as cast to the chip-specific table, whose Frequency
                // supplies the value copied below.
                CalibrationTableMax11925P11 calTable = CalibrationTableList[DefaultFreqIndex] as CalibrationTableMax11925P11;
                //update frequency in touch config
                TouchConfig.Frequency.DefaultScanDiv10 = calTable.Frequency.DefaultScanDiv10;
            }
        }
    }
}
