/*
 * Keeps the five configuration parts for this chip type together and maps them to XML under a
 * Configuration root: touch configuration, calibration table, private configuration and the X and
 * Y lookup tables. The constructor creates the parts and gives the lookup tables TableType 0 and
 * 1. It then initializes all five parts and connects each one's DataChanged event to the set's
 * DataChanged handler, in that order. Base-typed overrides let generic code read and replace the
 * parts without knowing the concrete chip types.
 */
using System;
using System.Xml.Serialization;

namespace TouchController
{
    [XmlRoot("Configuration")]
    public class ConfigSetMax11871P7 : ConfigSetBase
    {
        public ConfigSetMax11871P7()
        {
            _touchConfigMax11871P7 = new TouchConfigMax11871P7();
            _calibrationTableMax11871P7 = new CalibrationTableMax11871P7();
            _privateConfigMax11871P7 = new PrivateConfigMax11871P7();
            _lookupTableXMax11871P7 = new LinearizationLookUpTableMax11871P7();
            // The X/Y tag is written before Init runs on the table a few lines below.
            _lookupTableXMax11871P7.TableType = 0;
            _lookupTableYMax11871P7 = new LinearizationLookUpTableMax11871P7();
            _lookupTableYMax11871P7.TableType = 1;
            _touchConfigMax11871P7.Init();
            _calibrationTableMax11871P7.Init();
            _privateConfigMax11871P7.Init();
            _lookupTableXMax11871P7.Init();
            _lookupTableYMax11871P7.Init();

            // Change notifications from every part are funnelled into one handler; only the
            // objects made in this constructor are connected.
            _touchConfigMax11871P7.DataChanged += new EventHandler(DataChanged);
            _calibrationTableMax11871P7.DataChanged += new EventHandler(DataChanged);
            _privateConfigMax11871P7.DataChanged += new EventHandler(DataChanged);
            _lookupTableXMax11871P7.DataChanged += new EventHandler(DataChanged);
            _lookupTableYMax11871P7.DataChanged += new EventHandler(DataChanged);
        }

        [XmlElement("TouchConfiguration")]
        public TouchConfigMax11871P7 _touchConfigMax11871P7 { get; set; }
        [XmlElement("CalibrationTable")]
        public CalibrationTableMax11871P7 _calibrationTableMax11871P7 { get; set; }
        [XmlElement("PrivateConfiguration")]
        public PrivateConfigMax11871P7 _privateConfigMax11871P7 { get; set; }
        [XmlElement("LookUpTableX")]
        public LinearizationLookUpTableMax11871P7 _lookupTableXMax11871P7 { get; set; }
        [XmlElement("LookUpTableY")]
        public LinearizationLookUpTableMax11871P7 _lookupTableYMax11871P7 { get; set; }

        /// <summary>
        /// XmlIgnore stops the serializer from emitting this property, so the touch configuration
        /// is stored only once, under its named element.
        /// </summary>
        [XmlIgnore()]
        override public TouchConfigBase TouchConfig
        {
            get { return _touchConfigMax11871P7; }
            // The as cast yields null for a touch configuration of another type instead of raising
            // an error.
            set { _touchConfigMax11871P7 = value as TouchConfigMax11871P7; }
        }

        [XmlIgnore()]
        override public CalibrationTableBase CalibrationTable
        {
            get { return _calibrationTableMax11871P7; }
            set { _calibrationTableMax11871P7 = value as CalibrationTableMax11871P7; }
        }

        [XmlIgnore()]
        override public PrivateConfigBase PrivateConfig
        {
            get { return _privateConfigMax11871P7; }
            set { _privateConfigMax11871P7 = value as PrivateConfigMax11871P7; }
        }

        [XmlIgnore()]
        override public LinearizationLookUpTableBase LookupTableX
        {
            get { return _lookupTableXMax11871P7; }
            set { _lookupTableXMax11871P7 = value as LinearizationLookUpTableMax11871P7; }
        }

        [XmlIgnore()]
        override public LinearizationLookUpTableBase LookupTableY
        {
            get { return _lookupTableYMax11871P7; }
            set { _lookupTableYMax11871P7 = value as LinearizationLookUpTableMax11871P7; }
        }
    }
}
