/*
 * Gathers a chip-specific touch configuration, calibration table, private configuration and two
 * linearization lookup tables into one set that XmlSerializer writes under a Configuration root.
 * On construction, each part is created and the lookup tables get TableType 0 (X) and 1 (Y). Init
 * is then called on all five parts, and every DataChanged event is forwarded to the set's
 * DataChanged handler. The public underscore-named properties fix the XML element names. The
 * overridden properties return the same instances typed as the base classes.
 */
using System;
using System.Xml.Serialization;

namespace TouchController
{
    [XmlRoot("Configuration")]
    public class ConfigSetMax11871P6 : ConfigSetBase
    {
        public ConfigSetMax11871P6()
        {
            _touchConfigMax11871P6 = new TouchConfigMax11871P6();
            _calibrationTableMax11871P6 = new CalibrationTableMax11871P6();
            _privateConfigMax11871P6 = new PrivateConfigMax11871P6();
            _lookupTableXMax11871P6 = new LinearizationLookUpTableMax11871P6();
            // Setting TableType ahead of Init means the table already holds its X/Y tag when it
            // initializes.
            _lookupTableXMax11871P6.TableType = 0;
            _lookupTableYMax11871P6 = new LinearizationLookUpTableMax11871P6();
            _lookupTableYMax11871P6.TableType = 1;
            _touchConfigMax11871P6.Init();
            _calibrationTableMax11871P6.Init();
            _privateConfigMax11871P6.Init();
            _lookupTableXMax11871P6.Init();
            _lookupTableYMax11871P6.Init();

            // Subscriptions are made only for the instances built above; replacing a part through
            // a setter leaves the new object without this handler.
            _touchConfigMax11871P6.DataChanged += new EventHandler(DataChanged);
            _calibrationTableMax11871P6.DataChanged += new EventHandler(DataChanged);
            _privateConfigMax11871P6.DataChanged += new EventHandler(DataChanged);
            _lookupTableXMax11871P6.DataChanged += new EventHandler(DataChanged);
            _lookupTableYMax11871P6.DataChanged += new EventHandler(DataChanged);
        }

        [XmlElement("TouchConfiguration")]
        public TouchConfigMax11871P6 _touchConfigMax11871P6 { get; set; }
        [XmlElement("CalibrationTable")]
        public CalibrationTableMax11871P6 _calibrationTableMax11871P6 { get; set; }
        [XmlElement("PrivateConfiguration")]
        public PrivateConfigMax11871P6 _privateConfigMax11871P6 { get; set; }
        [XmlElement("LookUpTableX")]
        public LinearizationLookUpTableMax11871P6 _lookupTableXMax11871P6 { get; set; }
        [XmlElement("LookUpTableY")]
        public LinearizationLookUpTableMax11871P6 _lookupTableYMax11871P6 { get; set; }

        /// <summary>
        /// This base-typed alias is excluded from XML so the part appears only once, under
        /// TouchConfiguration.
        /// </summary>
        [XmlIgnore()]
        override public TouchConfigBase TouchConfig
        {
            get { return _touchConfigMax11871P6; }
            // Assigning a part of a different chip's type stores null here, since the as cast does
            // not throw.
            set { _touchConfigMax11871P6 = value as TouchConfigMax11871P6; }
        }

        [XmlIgnore()]
        override public CalibrationTableBase CalibrationTable
        {
            get { return _calibrationTableMax11871P6; }
            set { _calibrationTableMax11871P6 = value as CalibrationTableMax11871P6; }
        }

        [XmlIgnore()]
        override public PrivateConfigBase PrivateConfig
        {
            get { return _privateConfigMax11871P6; }
            set { _privateConfigMax11871P6 = value as PrivateConfigMax11871P6; }
        }

        [XmlIgnore()]
        override public LinearizationLookUpTableBase LookupTableX
        {
            get { return _lookupTableXMax11871P6; }
            set { _lookupTableXMax11871P6 = value as LinearizationLookUpTableMax11871P6; }
        }

        [XmlIgnore()]
        override public LinearizationLookUpTableBase LookupTableY
        {
            get { return _lookupTableYMax11871P6; }
            set { _lookupTableYMax11871P6 = value as LinearizationLookUpTableMax11871P6; }
        }
    }
}
