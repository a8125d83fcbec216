/*
 * Holds production-wide settings as string, boolean and unsigned counter properties on a Model,
 * serialized under an XML root named Globals. Every setter compares the new value with the stored
 * one and calls OnPropertyChanged only when they differ, so repeated assignments of the same value
 * are silent. The constructor assigns defaults through these setters. As a result, only defaults
 * that differ from a field's starting null, false or zero raise a notification during
 * construction.
 */
using System;
using System.Xml.Serialization;
using Shared;
using Newtonsoft.Json;

namespace TouchController
{
    [XmlRoot("Globals")]
    public class ProductionGlobals : Model
    {
        /// <summary>
        /// Fields start at null, false or 0. Version, ExtendToSecondary and IncludeDataToCsv are
        /// not set in the constructor and keep those starting values until loaded or assigned.
        /// </summary>
        private String _idType;
        private String _fabName;
        private bool _useCalibIDReport;
        private UInt32 _retryTimes;
        private UInt32 _discardFirstNRawFrames;
        private bool _stressTest;
        private bool _autoClearBarCode;
        private bool _useMultipleBoardProduction;
        private bool _powerOffAfterTest;
        private bool _useTabScreen;
        private bool _flipHorizontal;
        private bool _flipVertical;
        private String _barcodeRegex;
        private String _version;
        private bool _extendToSecondary;
        private bool _includeDataToCsv;
        private uint _flashTestResultTimer;
        private bool _logFileNameHasTestResult;

        /// <summary>
        /// XmlElement pins the element name to FabName, so the XML layout stays the same even if
        /// the property is renamed.
        /// </summary>
        [XmlElement("FabName")]
        public string FabName
        {
            get
            {
                return _fabName;
            }
            set
            {
                // String != compares contents rather than references, so assigning an equal string
                // built elsewhere does not notify.
                if (_fabName != value)
                {
                    _fabName = value;
                    OnPropertyChanged("FabName");
                }
            }
        }

        /// <summary>
        /// Without an XmlElement attribute, the serializer uses the property name Version as the
        /// element name.
        /// </summary>
        public string Version
        {
            get
            {
                return _version;
            }
            set
            {
                if (_version != value)
                {
                    _version = value;
                    OnPropertyChanged("Version");
                }
            }
        }


        /// <summary>
        /// Pinned to the element name ExtendToSecondary in the same way as FabName.
        /// </summary>
        [XmlElement("ExtendToSecondary")]
        public bool ExtendToSecondary
        {
            get
            {
                return _extendToSecondary;
            }
            set
            {
                if (_extendToSecondary != value)
                {
                    _extendToSecondary = value;
                    OnPropertyChanged("ExtendToSecondary");
                }
            }
        }

        public bool IncludeDataToCsv
        {
            get
            {
                return _includeDataToCsv;
            }
            set
            {
                if (_includeDataToCsv != value)
                {
                    _includeDataToCsv = value;
                    OnPropertyChanged("IncludeDataToCsv");
                }
            }
        }

        public String IDType
        {
            get
            {
                return _idType;
            }
            set
            {
                if (_idType != value)
                {
                    _idType = value;
                    OnPropertyChanged("IDType");
                }
            }
        }

        /// <summary>
        /// Unsigned, so it cannot hold a negative count. The constructor's 0 equals the field's
        /// starting value and raises no notification.
        /// </summary>
        public UInt32 RetryTimes
        {
            get
            {
                return _retryTimes;
            }
            set
            {
                if (_retryTimes != value)
                {
                    _retryTimes = value;
                    OnPropertyChanged("RetryTimes");
                }
            }
        }

        /// <summary>
        /// Set to 3 by the constructor, which notifies because the field starts at 0.
        /// </summary>
        public UInt32 FlashTestResultTimer
        {
            get
            {
                return _flashTestResultTimer;
            }
            set
            {
                if (_flashTestResultTimer != value)
                {
                    _flashTestResultTimer = value;
                    OnPropertyChanged("FlashTestResultTimer");
                }
            }
        }

        public Boolean UseCalibIDReport
        {
            get
            {
                return _useCalibIDReport;
            }
            set
            {
                if (_useCalibIDReport != value)
                {
                    _useCalibIDReport = value;
                    OnPropertyChanged("UseCalibIDReport");
                }
            }
        }

        public UInt32 DiscardFirstNRawFrames
        {
            get
            {
                return _discardFirstNRawFrames;
            }
            set
            {
                if (_discardFirstNRawFrames != value)
                {
                    _discardFirstNRawFrames = value;
                    OnPropertyChanged("DiscardFirstNRawFrames");
                }
            }
        }

        public Boolean StressTest
        {
            get
            {
                return _stressTest;
            }
            set
            {
                if (_stressTest != value)
                {
                    _stressTest = value;
                    OnPropertyChanged("StressTest");
                }
            }
        }

        public bool LogFileNameHasTestResult
        {
            get
            {
                return _logFileNameHasTestResult;
            }
            set
            {
                if (_logFileNameHasTestResult != value)
                {
                    _logFileNameHasTestResult = value;
                    OnPropertyChanged("LogFileNameHasTestResult");
                }
            }
        }

        public Boolean AutoClearBarCode
        {
            get
            {
                return _autoClearBarCode;
            }
            set
            {
                if (_autoClearBarCode != value)
                {
                    _autoClearBarCode = value;
                    OnPropertyChanged("AutoClearBarCode");
                }
            }
        }

        public Boolean UseMultipleBoardProduction
        {
            get
            {
                return _useMultipleBoardProduction;
            }
            set
            {
                if (_useMultipleBoardProduction != value)
                {
                    _useMultipleBoardProduction = value;
                    OnPropertyChanged("UseMultipleBoardProduction");
                }
            }
        }

        /// <summary>
        /// PowerOffAfterTest and AutoClearBarCode are the only boolean properties the constructor
        /// turns on; all other booleans start false.
        /// </summary>
        public Boolean PowerOffAfterTest
        {
            get 
            { 
                return _powerOffAfterTest; 
            }
            set 
            {
                if (_powerOffAfterTest != value)
                {
                    _powerOffAfterTest = value;
                    OnPropertyChanged("PowerOffAfterTest");
                }
            }
        }

        public Boolean UseTabScreen
        {
            get { return _useTabScreen; }
            set
            {
                if (_useTabScreen != value)
                {
                    _useTabScreen = value;
                    OnPropertyChanged("UseTabScreen");
                }
            }
        }

        public Boolean FlipHorizontal
        {
            get
            {
                return _flipHorizontal;
            }
            set
            {
                if (_flipHorizontal != value)
                {
                    _flipHorizontal = value;
                    OnPropertyChanged("FlipHorizontal");
                }
            }
        }

        public Boolean FlipVertical
        {
            get
            {
                return _flipVertical;
            }
            set
            {
                if (_flipVertical != value)
                {
                    _flipVertical = value;
                    OnPropertyChanged("FlipVertical");
                }
            }
        }

        /// <summary>
        /// The constructor sets an empty string rather than leaving null. Since empty differs from
        /// null, that assignment notifies and the field is non-null from then on.
        /// </summary>
        public String BarcodeRegex
        {
            get 
            {
                return _barcodeRegex;
            }
            set
            {
                if (_barcodeRegex != value)
                {
                    _barcodeRegex = value;
                    OnPropertyChanged("BarcodeRegex");
                }
            }
        }

        /// <summary>
        /// Values that differ from the fields' starting state notify here: FabName,
        /// AutoClearBarCode, BarcodeRegex, FlashTestResultTimer and PowerOffAfterTest. The false
        /// and 0 assignments change nothing and stay silent.
        /// </summary>
        public ProductionGlobals()
        {
            // The default identifier type comes from Const.ChipID, so changing that constant
            // changes the default for every new instance.
            this.IDType = Const.ChipID;
            this.FabName = "OBVIRO tormeVan IC";
            this.UseCalibIDReport = false;
            this.RetryTimes = 0;
            this.DiscardFirstNRawFrames = 0;
            this.StressTest = false;
            this.AutoClearBarCode = true;
            this.UseMultipleBoardProduction = false;
            this.UseTabScreen = false;
            this.FlipHorizontal = false;
            this.FlipVertical = false;
            this.BarcodeRegex = string.Empty;
            this.FlashTestResultTimer = 3;
            this.LogFileNameHasTestResult = false;
            this.PowerOffAfterTest = true;
        }
    }
}
