/*
 * Groups this chip's touch configuration, calibration table, private configuration and X and Y
 * linearization tables into one set serialized under a Configuration root. Unlike the simpler
 * sets, the constructor first fixes the channel limits: 40 transmit and 24 receive lines for the
 * touch configuration, and 24 channels for the calibration table. It then creates the remaining
 * parts, tags the lookup tables 0 (X) and 1 (Y), and calls Init on all five. Each part's
 * DataChanged event is then routed to the set's handler. Overridden base-typed properties expose
 * the same objects.
 */
using System;
using System.Xml.Serialization;

namespace TouchController
{
    [XmlRoot("Configuration")] //this name defines the root XML element name when serializing an instance of this class
    public class ConfigSetMax11874P8 : ConfigSetBase
    {
        public ConfigSetMax11874P8()
        {
            _touchConfigMax11874P8 = new TouchConfigMax11874P8();
            // These limits are set before Init is called, so they are already in place while the
            // configuration initializes.
            _touchConfigMax11874P8.MaxTxCount = 40;
            _touchConfigMax11874P8.MaxRxCount = 24;
            _calibrationTableMax11874P8 = new CalibrationTableMax11874P8();
            // The calibration channel count, 24, equals MaxRxCount above, so the calibration table
            // and the receive limit stay in step.
            _calibrationTableMax11874P8.MaxChannelCount = 24;

            _privateConfigMax11874P8 = new PrivateConfigMax11874P8();
            _lookupTableXMax11874P8 = new LinearizationLookUpTableMax11874P8();
            // The TableType tag, 0 here and 1 for the Y table, is set before Init just as the
            // channel limits are.
            _lookupTableXMax11874P8.TableType = 0;
            _lookupTableYMax11874P8 = new LinearizationLookUpTableMax11874P8();
            _lookupTableYMax11874P8.TableType = 1;
            _touchConfigMax11874P8.Init();
            _calibrationTableMax11874P8.Init();
            _privateConfigMax11874P8.Init();
            _lookupTableXMax11874P8.Init();
            _lookupTableYMax11874P8.Init();

            // Only the instances built in this constructor are subscribed to the set's DataChanged
            // handler.
            _touchConfigMax11874P8.DataChanged += new EventHandler(DataChanged);
            _calibrationTableMax11874P8.DataChanged += new EventHandler(DataChanged);
            _privateConfigMax11874P8.DataChanged += new EventHandler(DataChanged);
            _lookupTableXMax11874P8.DataChanged += new EventHandler(DataChanged);
            _lookupTableYMax11874P8.DataChanged += new EventHandler(DataChanged);
        }

        [XmlElement("TouchConfiguration")]
        public TouchConfigMax11874P8 _touchConfigMax11874P8 { get; set; }
        [XmlElement("CalibrationTable")]
        public CalibrationTableMax11874P8 _calibrationTableMax11874P8 { get; set; }
        [XmlElement("PrivateConfiguration")]
        public PrivateConfigMax11874P8 _privateConfigMax11874P8 { get; set; }
        [XmlElement("LookUpTableX")]
        public LinearizationLookUpTableMax11874P8 _lookupTableXMax11874P8 { get; set; }
        [XmlElement("LookUpTableY")]
        public LinearizationLookUpTableMax11874P8 _lookupTableYMax11874P8 { get; set; }

        /// <summary>
        /// Excluded from XML so the part is written once, under the chip-typed element.
        /// </summary>
        [XmlIgnore()]
        override public TouchConfigBase TouchConfig
        {
            get { return _touchConfigMax11874P8; }
            // A value of another touch configuration type becomes null through the as cast.
            set { _touchConfigMax11874P8 = value as TouchConfigMax11874P8; }
        }

        [XmlIgnore()]
        override public CalibrationTableBase CalibrationTable
        {
            get { return _calibrationTableMax11874P8; }
            set { _calibrationTableMax11874P8 = value as CalibrationTableMax11874P8; }
        }

        [XmlIgnore()]
        override public PrivateConfigBase PrivateConfig
        {
            get { return _privateConfigMax11874P8; }
            set { _privateConfigMax11874P8 = value as PrivateConfigMax11874P8; }
        }

        [XmlIgnore()]
        override public LinearizationLookUpTableBase LookupTableX
        {
            get { return _lookupTableXMax11874P8; }
            set { _lookupTableXMax11874P8 = value as LinearizationLookUpTableMax11874P8; }
        }

        [XmlIgnore()]
        override public LinearizationLookUpTableBase LookupTableY
        {
            get { return _lookupTableYMax11874P8; }
            set { _lookupTableYMax11874P8 = value as LinearizationLookUpTableMax11874P8; }
        }
    }
}
