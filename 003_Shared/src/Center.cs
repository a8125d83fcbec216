using System.Xml.Serialization;

namespace Shared 
{
    /// <summary>
    /// Center class.
    /// </summary>
    public class Center : Model
    {
        /// <summary>
        /// FullScale starts at 0 while GainScale starts at 235.
        /// </summary>
        short _fullScale;
        /// <summary>
        /// center full scale value.
        /// XmlIgnore removed for writing out data configuration 
        /// </summary>
        [XmlAttribute]
        public short FullScale 
        {
            get { return _fullScale; }
            set
            {
                if (_fullScale != value)
                {
                    _fullScale = value;
                    OnPropertyChanged("FullScale");
                }
            }
        }

        short _gainScale = 235;
        /// <summary>
        /// center gain scale.
        /// XmlIgnore removed for writing out data configuration 
        /// </summary>
        [XmlAttribute]
        public short GainScale 
        {
            get { return _gainScale; }
            set
            {
                if (_gainScale != value)
                {
                    _gainScale = value;
                    OnPropertyChanged("GainScale");
                }
            }
        }

        /// <summary>
        /// Points at the instance last cloned from; it is not written to XML.
        /// </summary>
        Center _refCenter;
        [XmlIgnore]
        public Center RefCenter
        {
            get
            {
                return _refCenter;
            }
            set
            {
                if (this._refCenter != value)
                {
                    _refCenter = value;
                    OnPropertyChanged("RefCenter");
                }
            }
        }

        /// <summary>
        /// Clone
        /// </summary>
        /// <param name="c">Center instance</param>
        public void Clone(Center c)
        {
            // Values go through the setters, so events fire only for fields that actually change.
            this.FullScale = c.FullScale;
            this.GainScale = c.GainScale;
            this.RefCenter = c;
        }

        /// <summary>
        /// Clears myself and call parents in inherited class if any
        /// </summary>
        public void Clear()
        {
            // Clear zeroes both values but leaves RefCenter unchanged.
            this.FullScale = 0;
            this.GainScale = 0;
        }
    }
}
