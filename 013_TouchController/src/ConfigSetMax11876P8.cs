/*
 * Builds a configuration set for this chip type whose channel limits depend on which chip is being
 * simulated, and serializes it under a Configuration root. The constructor picks transmit, receive
 * and calibration-channel limits from the ChipID argument and sets them before anything is
 * initialized. It then creates the private configuration and X/Y lookup tables, calls Init on all
 * five parts, and routes their DataChanged events to the set's handler. The remaining properties
 * map the chip-typed parts to XML elements and expose them again through base-typed overrides.
 */
using System;
using System.Xml.Serialization;
using Shared;

namespace TouchController
{
    [XmlRoot("Configuration")] //this name defines the root XML element name when serializing an instance of this class
    public class ConfigSetMax11876P8 : ConfigSetBase
    {
        /// <summary>
        /// A true parameterless constructor, which XmlSerializer requires; it chains to the main
        /// constructor with MAX11876, so it gets the 40/24 limits of the default branch.
        /// </summary>
        public ConfigSetMax11876P8() : this(ChipID.MAX11876)
        {
        }

        /// <summary>
        /// The argument chooses only the size limits; every simulated chip still uses the same
        /// MAX11876P8 part classes.
        /// </summary>
        public ConfigSetMax11876P8(ChipID simulatedChip = ChipID.MAX11876)
        {
            _touchConfigMax11876P8 = new TouchConfigMax11876P8();
            _calibrationTableMax11876P8 = new CalibrationTableMax11876P8();
            // Three chip IDs share the smallest limits. For example, passing QTC800H gives
            // MaxTxCount 30, MaxRxCount 22 and 22 calibration channels.
            if( simulatedChip == ChipID.QTC800H || simulatedChip == ChipID.Max11875P9M8 || simulatedChip == ChipID.Max11879P9M4MK)
            {
                _touchConfigMax11876P8.MaxTxCount = 30;
                _touchConfigMax11876P8.MaxRxCount = 22;
                _calibrationTableMax11876P8.MaxChannelCount = 22;
            }
            else if ( simulatedChip == ChipID.Max11871P8 )
            {
                // Max11871P8 gets the largest limits: 52 transmit, 36 receive and 36 calibration
                // channels.
                _touchConfigMax11876P8.MaxTxCount = 52;
                _touchConfigMax11876P8.MaxRxCount = 36;
                _calibrationTableMax11876P8.MaxChannelCount = 36;
            }
            else
            {
                // Every other ID, including the MAX11876 default, falls through to 40 transmit, 24
                // receive and 24 channels; in each branch the channel count equals MaxRxCount.
                _touchConfigMax11876P8.MaxTxCount = 40;
                _touchConfigMax11876P8.MaxRxCount = 24;
                _calibrationTableMax11876P8.MaxChannelCount = 24;
            }

            _privateConfigMax11876P8 = new PrivateConfigMax11876P8();
            _lookupTableXMax11876P8 = new LinearizationLookUpTableMax11876P8();
            _lookupTableXMax11876P8.TableType = 0;
            _lookupTableYMax11876P8 = new LinearizationLookUpTableMax11876P8();
            _lookupTableYMax11876P8.TableType = 1;
            // Init runs only after the branch above, so the chosen limits are in place for the
            // touch configuration and calibration table when they initialize.
            _touchConfigMax11876P8.Init();
            _calibrationTableMax11876P8.Init();
            _privateConfigMax11876P8.Init();
            _lookupTableXMax11876P8.Init();
            _lookupTableYMax11876P8.Init();

            // The handler is attached only to the five objects created here.
            _touchConfigMax11876P8.DataChanged += new EventHandler(DataChanged);
            _calibrationTableMax11876P8.DataChanged += new EventHandler(DataChanged);
            _privateConfigMax11876P8.DataChanged += new EventHandler(DataChanged);
            _lookupTableXMax11876P8.DataChanged += new EventHandler(DataChanged);
            _lookupTableYMax11876P8.DataChanged += new EventHandler(DataChanged);
        }

        //the following variables define the xml element when serializing an instance of this class
        [XmlElement("TouchConfiguration")]
        public TouchConfigMax11876P8 _touchConfigMax11876P8 { get; set; }
        [XmlElement("CalibrationTable")]
        public CalibrationTableMax11876P8 _calibrationTableMax11876P8 { get; set; }
        [XmlElement("PrivateConfiguration")]
        public PrivateConfigMax11876P8 _privateConfigMax11876P8 { get; set; }
        [XmlElement("LookUpTableX")]
        public LinearizationLookUpTableMax11876P8 _lookupTableXMax11876P8 { get; set; }
        [XmlElement("LookUpTableY")]
        public LinearizationLookUpTableMax11876P8 _lookupTableYMax11876P8 { get; set; }

        /// <summary>
        /// XmlIgnore keeps this alias out of the XML, so the touch configuration is written only
        /// once.
        /// </summary>
        [XmlIgnore()]
        override public TouchConfigBase TouchConfig
        {
            get { return _touchConfigMax11876P8; }
            set { _touchConfigMax11876P8 = value as TouchConfigMax11876P8; }
        }

        [XmlIgnore()]
        override public CalibrationTableBase CalibrationTable
        {
            get { return _calibrationTableMax11876P8; }
            set { _calibrationTableMax11876P8 = value as CalibrationTableMax11876P8; }
        }

        [XmlIgnore()]
        override public PrivateConfigBase PrivateConfig
        {
            get { return _privateConfigMax11876P8; }
            set { _privateConfigMax11876P8 = value as PrivateConfigMax11876P8; }
        }

        [XmlIgnore()]
        override public LinearizationLookUpTableBase LookupTableX
        {
            get { return _lookupTableXMax11876P8; }
            set { _lookupTableXMax11876P8 = value as LinearizationLookUpTableMax11876P8; }
        }

        [XmlIgnore()]
        override public LinearizationLookUpTableBase LookupTableY
        {
            get { return _lookupTableYMax11876P8; }
            set { _lookupTableYMax11876P8 = value as LinearizationLookUpTableMax11876P8; }
        }
    }
}
