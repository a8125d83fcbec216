/*
 * Holds the noise test step's settings on a TestConfig, serialized under an XML root named
 * NoiseTestModel. The constructor seeds the description, sequence number, timeout, sample count
 * and threshold, and both setters skip storing and notifying when the new value equals the stored
 * one.
 */
using System;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Shared;

namespace TouchController
{
    [XmlRoot("NoiseTestModel")]
    public class NoiseTestConfig : TestConfig
    {
        private double _absoluteThreshold = 30.0;
        private int _sampleCount = 50;

        public NoiseTestConfig()
        {
            this.Description = "Noise Test";
            this.SequenceNumber = 3;
            this.SampleCount = 50;
            this.TimeoutPeriod = 10000;
            this.AbsoluteThreshold = 30.0;
        }

        public double AbsoluteThreshold
        {
            get
            {
                return _absoluteThreshold;
            }
            set
            {
                if (_absoluteThreshold != value)
                {
                    // Stored rounded to two decimals with the default midpoint-to-even rule, so
                    // 0.125 is kept as 0.12.
                    _absoluteThreshold = Math.Round(value, 2);
                    this.OnPropertyChanged("AbsoluteThreshold");
                }
            }
        }

        public int SampleCount
        {
            get
            {
                return _sampleCount;
            }
            set
            {
                if (_sampleCount != value)
                {
                    _sampleCount = value;

                    // Counts of zero or less are replaced by 1, so setting -3 stores 1 and the
                    // count never drops below 1.
                    _sampleCount = _sampleCount > 0 ? _sampleCount : 1;

                    this.OnPropertyChanged("SampleCount");
                }
            }
        }
    }
}
