/*
 * Holds one complete configuration set: a touch configuration, a calibration table, a private
 * configuration and X and Y linearization lookup tables, serialized under a Configuration root
 * element. The constructor creates each part, marks the two lookup tables as X (TableType 0) and Y
 * (TableType 1), calls Init on every part, and routes each part's DataChanged event to the set's
 * own DataChanged handler. The chip-typed properties name the XML elements. The base-typed
 * overrides give code working through ConfigSetBase access to the same objects.
 */
using System;
using System.Xml.Serialization;

namespace TouchController
{
    [XmlRoot("Configuration")]
    public class ConfigSetMax11871P4 : ConfigSetBase
    {
        public ConfigSetMax11871P4()
        {
            _touchConfigMax11871P4 = new TouchConfigMax11871P4();
            _calibrationTableMax11871P4 = new CalibrationTableMax11871P4();
            _privateConfigMax11871P4 = new PrivateConfigMax11871P4();
            _lookupTableXMax11871P4 = new LinearizationLookUpTableMax11871P4();
            // TableType is assigned before Init is called below, so each table's axis is already
            // set when it initializes.
            _lookupTableXMax11871P4.TableType = 0;
            _lookupTableYMax11871P4 = new LinearizationLookUpTableMax11871P4();
            _lookupTableYMax11871P4.TableType = 1;
            _touchConfigMax11871P4.Init();
            _calibrationTableMax11871P4.Init();
            _privateConfigMax11871P4.Init();
            _lookupTableXMax11871P4.Init();
            _lookupTableYMax11871P4.Init();
            // Only the five objects created here are subscribed; an object assigned later through
            // a property setter gets no handler from this class.
            _touchConfigMax11871P4.DataChanged += new EventHandler(DataChanged);
            _calibrationTableMax11871P4.DataChanged += new EventHandler(DataChanged);
            _privateConfigMax11871P4.DataChanged += new EventHandler(DataChanged);
            _lookupTableXMax11871P4.DataChanged += new EventHandler(DataChanged);
            _lookupTableYMax11871P4.DataChanged += new EventHandler(DataChanged);
        }

        [XmlElement("TouchConfiguration")]
        public TouchConfigMax11871P4 _touchConfigMax11871P4 { get; set; }
        [XmlElement("CalibrationTable")]
        public CalibrationTableMax11871P4 _calibrationTableMax11871P4 { get; set; }
        [XmlElement("PrivateConfiguration")]
        public PrivateConfigMax11871P4 _privateConfigMax11871P4 { get; set; }
        [XmlElement("LookUpTableX")]
        public LinearizationLookUpTableMax11871P4 _lookupTableXMax11871P4 { get; set; }
        [XmlElement("LookUpTableY")]
        public LinearizationLookUpTableMax11871P4 _lookupTableYMax11871P4 { get; set; }

        /// <summary>
        /// XmlIgnore keeps this base-typed view out of the XML, so each part is written only once,
        /// under its chip-typed TouchConfiguration element.
        /// </summary>
        [XmlIgnore()]
        override public TouchConfigBase TouchConfig
        {
            get { return _touchConfigMax11871P4; }
            // Because of the as cast, a value of any other touch configuration type is stored as
            // null instead of throwing.
            set { _touchConfigMax11871P4 = value as TouchConfigMax11871P4; }
        }

        [XmlIgnore()]
        override public CalibrationTableBase CalibrationTable
        {
            get { return _calibrationTableMax11871P4; }
            set { _calibrationTableMax11871P4 = value as CalibrationTableMax11871P4; }
        }

        [XmlIgnore()]
        override public PrivateConfigBase PrivateConfig
        {
            get { return _privateConfigMax11871P4; }
            set { _privateConfigMax11871P4 = value as PrivateConfigMax11871P4; }
        }

        [XmlIgnore()]
        override public LinearizationLookUpTableBase LookupTableX
        {
            get { return _lookupTableXMax11871P4; }
            set { _lookupTableXMax11871P4 = value as LinearizationLookUpTableMax11871P4; }
        }

        [XmlIgnore()]
        override public LinearizationLookUpTableBase LookupTableY
        {
            get { return _lookupTableYMax11871P4; }
            set { _lookupTableYMax11871P4 = value as LinearizationLookUpTableMax11871P4; }
        }
    }
}
