using System.Xml.Serialization;


namespace Shared
{
    /// <summary>
    /// Sensitivity Threshold class.
    /// </summary>
    public class SensitivityThreshold : Model
    {
        /// <summary>
        /// Defaults are 200 for High and 800 for Normal; no ordering between the two is enforced.
        /// </summary>
        short _high = 200;
        /// <summary>
        /// high threshold value.
        /// XmlIgnore removed for data configuration request/response
        /// </summary>
        [XmlAttribute]
        public short High
        {
            get { return _high; }
            set
            {
                if (_high != value)
                {
                    _high = value;
                    OnPropertyChanged("High");
                }
            }
        }

        short _normal = 800;
        /// <summary>
        ///  normal threshold value.
        ///  XmlIgnore removed for data configuration request/response
        /// </summary>
        [XmlAttribute]
        public short Normal
        {
            get { return _normal; }
            set
            {
                if (_normal != value)
                {
                    _normal = value;
                    OnPropertyChanged("Normal");
                }
            }
        }

        /// <summary>
        /// Set by Clone to the source instance; not serialized and not reset by Clear.
        /// </summary>
        SensitivityThreshold _refSensitivityThreshold;
        [XmlIgnore]
        public SensitivityThreshold RefSensitivityThreshold
        {
            get
            {
                return _refSensitivityThreshold;
            }
            set
            {
                if (this._refSensitivityThreshold != value)
                {
                    _refSensitivityThreshold = value;
                    OnPropertyChanged("RefSensitivityThreshold");
                }
            }
        }

        /// <summary>
        /// Clone
        /// </summary>
        /// <param name="s">SensitivityThreshold instance</param>
        public void Clone(SensitivityThreshold s)
        {
            // Each assignment goes through its setter, so only the values that differ raise change
            // events.
            this.High = s.High;
            this.Normal = s.Normal;
            this.RefSensitivityThreshold = s;
        }

        /// <summary>
        /// Clears myself and call parents in inherited class if any
        /// </summary>
        public void Clear()
        {
            // Clear zeroes both thresholds and leaves RefSensitivityThreshold untouched.
            this.High = 0;
            this.Normal = 0;
        }
    }
}
