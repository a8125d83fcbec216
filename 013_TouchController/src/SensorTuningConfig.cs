/*
 * Holds a set of bindable tuning settings whose XML element names match the property names. Each
 * setter stores its value and reports it through the base class OnPropertyChanged. A few setters
 * clamp the value first, and most skip a value that has not changed. Defaults come from the field
 * initializers, since the constructor does nothing. The separate OptionChanged event fires only
 * when a caller invokes FireOptionChangedEvent, never from a setter.
 */
using System;
using System.Windows;
using Newtonsoft.Json;
using Shared;


namespace TouchController
{
	public class SensorTuningConfig : Model
	{
	    public SensorTuningConfig()
	    {
	    }
	    
	    /// <summary>
	    /// Backing flags for the three transfer options; like any bool field, they start false.
	    /// </summary>
	    private bool _beforeTuningPcToChip;
	    private bool _afterTuningResultsToPc;
	    private bool _afterTuningResultToChip;



        /// <summary>
        /// No setter raises this event, so listeners hear about option changes only when
        /// FireOptionChangedEvent is called.
        /// </summary>
        public event EventHandler OptionChanged;

        public void FireOptionChangedEvent()
        {
            // Passes null instead of an EventArgs instance, so handlers must not read the args;
            // the null check skips the call when nobody has subscribed.
            if (OptionChanged != null) OptionChanged(this, null);
        }

        [System.Xml.Serialization.XmlElement("MinValue")]
        public int MinValue
        {
            get { return _minValue; }
            // Stores and notifies on every assignment, even an unchanged value, and nothing checks
            // MinValue against MaxValue.
            set
            {
                _minValue = value;
                OnPropertyChanged("MinValue");
            }
        }
        [System.Xml.Serialization.XmlElement("MaxValue")]
        public int MaxValue
        {
            get { return _maxValue; }
            set
            {
                _maxValue = value;
                OnPropertyChanged("MaxValue");
            }
        }

        [System.Xml.Serialization.XmlElement("ScanFreqStep")]
        public int ScanFreqStep
        {
            get { return _scanFreqStep; }
            set
            {
                _scanFreqStep = value;
                OnPropertyChanged("ScanFreqStep");
            }
        }

        [System.Xml.Serialization.XmlElement("ScanFreqStarts")]
        public int ScanFreqStarts
        {
            get { return _scanFreqStarts; }
            set
            {
                //should be <= 400 KHz
                if (value > 400) value = 400;

                _scanFreqStarts = value;
                OnPropertyChanged("ScanFreqStarts");
            }
        }

        [System.Xml.Serialization.XmlElement("ScanFreqEnds")]
        public int ScanFreqEnds
        {
            get { return _scanFreqEnds; }
            set
            {
                //>= 50KHz
                if (value < 50) value = 50;

                _scanFreqEnds = value;
                OnPropertyChanged("ScanFreqEnds");
            }
        }

        [System.Xml.Serialization.XmlElement("DriveSignalAmplitudeMin")]
        public int DriveSignalAmplitudeMin
        {
            get { return _driveSignalAmplitudeMin; }
            set
            {
                // An equal value returns early, so a repeated assignment raises no notification.
                if (_driveSignalAmplitudeMin == value) return;

                _driveSignalAmplitudeMin = value;
                OnPropertyChanged("DriveSignalAmplitudeMin");
            }
        }
        [System.Xml.Serialization.XmlElement("DriveSignalAmplitudeMax")]
        public int DriveSignalAmplitudeMax
        {
            get { return _driveSignalAmplitudeMax; }
            set
            {
                if (_driveSignalAmplitudeMax == value) return;

                _driveSignalAmplitudeMax = value;
                OnPropertyChanged("DriveSignalAmplitudeMax");
            }
        }

        [System.Xml.Serialization.XmlElement("BeforeTuningPcToChip")]
        public bool BeforeTuningPcToChip
        {
            get { return _beforeTuningPcToChip; }
            set
            {
                if (_beforeTuningPcToChip == value) return;

                _beforeTuningPcToChip = value;
                OnPropertyChanged("BeforeTuningPcToChip");
            }
        }

        [System.Xml.Serialization.XmlElement("AfterTuningResultsToPc")]
        public bool AfterTuningResultsToPc
        {
            get { return _afterTuningResultsToPc; }
            set
            {
                if (_afterTuningResultsToPc == value) return;

                _afterTuningResultsToPc = value;
                OnPropertyChanged("AfterTuningResultsToPc");
            }
        }

        [System.Xml.Serialization.XmlElement("AfterTuningResultToChip")]
        public bool AfterTuningResultToChip
        {
            get { return _afterTuningResultToChip; }
            set
            {
                if (_afterTuningResultToChip == value) return;

                _afterTuningResultToChip = value;
                OnPropertyChanged("AfterTuningResultToChip");
            }
        }

        [System.Xml.Serialization.XmlElement("LowTouchThreshold")]
        public int LowTouchThreshold
        {
            get { return _lowTouchThreshold; }
            set
            {
                if (_lowTouchThreshold == value) return;

                _lowTouchThreshold = value;
                OnPropertyChanged("LowTouchThreshold");
            }
        }

        [System.Xml.Serialization.XmlElement("HighTouchThreshold")]
        public int HighTouchThreshold
        {
            get { return _highTouchThreshold; }
            set
            {
                // The early return compares the requested value, not the adjusted one, so
                // assigning 800 again after it became 1001 reruns the clamp and notifies again.
                if (_highTouchThreshold == value) return;
                _highTouchThreshold = value;
                // Ordering is enforced only here, against whatever LowTouchThreshold holds at this
                // moment, so the order in which the two are assigned matters, and raising
                // LowTouchThreshold later does not move this value. Example: with low at 1000,
                // assigning 800 or 1000 stores 1001.
                if (_highTouchThreshold <= _lowTouchThreshold)
                {
                    _highTouchThreshold = _lowTouchThreshold + 1;
                }
                OnPropertyChanged("HighTouchThreshold");
            }
        }
        

	    /// <summary>
	    /// The defaults keep the high threshold 1000 above the low one, and the scan end starts at
	    /// its own floor of 50.
	    /// </summary>
	    private int _highTouchThreshold = 2000;
	    private int _lowTouchThreshold = 1000;
	    private int _scanFreqEnds = 50;
	    private int _scanFreqStarts = 120;
	    private int _scanFreqStep = 10;
	    private int _driveSignalAmplitudeMax = 100;
	    private int _driveSignalAmplitudeMin = -100;
	    private int _maxValue = 3;
	    private int _minValue = -3;
	}
}
