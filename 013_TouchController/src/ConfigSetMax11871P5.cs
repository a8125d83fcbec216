/*
 * Holds the set of configuration parts for this chip type and serializes it as one XML document
 * rooted at Configuration: touch configuration, calibration table, private configuration, and an X
 * and a Y linearization table. The constructor runs in a fixed order. It creates the parts, tags
 * the lookup tables with TableType 0 for X and 1 for Y, calls Init on each part, then hooks every
 * part's DataChanged event to the set's DataChanged handler. Callers that only know ConfigSetBase
 * reach the same part objects through the overridden base-typed properties.
 */
using System;
using System.Xml.Serialization;

namespace TouchController
{
    [XmlRoot("Configuration")] //this name defines the root XML element name when serializing an instance of this class
    public class ConfigSetMax11871P5 : ConfigSetBase
    {
        public ConfigSetMax11871P5()
        {
            _touchConfigMax11871P5 = new TouchConfigMax11871P5();
            _calibrationTableMax11871P5 = new CalibrationTableMax11871P5();
            _privateConfigMax11871P5 = new PrivateConfigMax11871P5();
            _lookupTableXMax11871P5 = new LinearizationLookUpTableMax11871P5();
            // The axis tag must be in place before the Init calls that follow, because both lookup
            // tables share one type and differ only by this value.
            _lookupTableXMax11871P5.TableType = 0;
            _lookupTableYMax11871P5 = new LinearizationLookUpTableMax11871P5();
            _lookupTableYMax11871P5.TableType = 1;
            _touchConfigMax11871P5.Init();
            _calibrationTableMax11871P5.Init();
            _privateConfigMax11871P5.Init();
            _lookupTableXMax11871P5.Init();
            _lookupTableYMax11871P5.Init();

            // Each part raises DataChanged on its own, and all five feed the single handler of
            // this set; objects swapped in later through the setters are not subscribed here.
            _touchConfigMax11871P5.DataChanged += new EventHandler(DataChanged);
            _calibrationTableMax11871P5.DataChanged += new EventHandler(DataChanged);
            _privateConfigMax11871P5.DataChanged += new EventHandler(DataChanged);
            _lookupTableXMax11871P5.DataChanged += new EventHandler(DataChanged);
            _lookupTableYMax11871P5.DataChanged += new EventHandler(DataChanged);
        }

        //the following variables define the xml element when serializing an instance of this class
        [XmlElement("TouchConfiguration")]
        public TouchConfigMax11871P5 _touchConfigMax11871P5 { get; set; }
        [XmlElement("CalibrationTable")]
        public CalibrationTableMax11871P5 _calibrationTableMax11871P5 { get; set; }
        [XmlElement("PrivateConfiguration")]
        public PrivateConfigMax11871P5 _privateConfigMax11871P5 { get; set; }
        [XmlElement("LookUpTableX")]
        public LinearizationLookUpTableMax11871P5 _lookupTableXMax11871P5 { get; set; }
        [XmlElement("LookUpTableY")]
        public LinearizationLookUpTableMax11871P5 _lookupTableYMax11871P5 { get; set; }

        /// <summary>
        /// Marked XmlIgnore so the serializer skips this base-typed alias and writes the object
        /// only once, under the chip-typed element.
        /// </summary>
        [XmlIgnore()]
        override public TouchConfigBase TouchConfig
        {
            get { return _touchConfigMax11871P5; }
            // The as cast turns a mismatched part type into null rather than an exception.
            set { _touchConfigMax11871P5 = value as TouchConfigMax11871P5; }
        }

        [XmlIgnore()]
        override public CalibrationTableBase CalibrationTable
        {
            get { return _calibrationTableMax11871P5; }
            set { _calibrationTableMax11871P5 = value as CalibrationTableMax11871P5; }
        }

        [XmlIgnore()]
        override public PrivateConfigBase PrivateConfig
        {
            get { return _privateConfigMax11871P5; }
            set { _privateConfigMax11871P5 = value as PrivateConfigMax11871P5; }
        }

        [XmlIgnore()]
        override public LinearizationLookUpTableBase LookupTableX
        {
            get { return _lookupTableXMax11871P5; }
            set { _lookupTableXMax11871P5 = value as LinearizationLookUpTableMax11871P5; }
        }

        [XmlIgnore()]
        override public LinearizationLookUpTableBase LookupTableY
        {
            get { return _lookupTableYMax11871P5; }
            set { _lookupTableYMax11871P5 = value as LinearizationLookUpTableMax11871P5; }
        }
    }
}
