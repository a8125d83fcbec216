using System.Xml.Serialization;

namespace Shared 
{
    /// <summary>
    /// Corner class.
    /// </summary>
    public class Corner : Model
    {
        /// <summary>
        /// The upper corners both default to 347, while the bottom corners default to 255 and 280.
        /// </summary>
        short _upperLeft = 347;
        /// <summary>
        /// Gain scale upper left value.
        /// XmlIgnore removed for writing out data configuration 
        /// </summary>
        [XmlAttribute]
        public short UpperLeft 
        {
            get { return _upperLeft; }
            set
            {
                if (_upperLeft != value)
                {
                    _upperLeft = value;
                    OnPropertyChanged("UpperLeft");
                }
            }
        }

        short _upperRight = 347;
        /// <summary>
        /// Gain scale upper right value.
        /// XmlIgnore removed for writing out data configuration 
        /// </summary>
        [XmlAttribute]
        public short UpperRight 
        {
            get { return _upperRight; }
            set
            {
                if (_upperRight != value)
                {
                    _upperRight = value;
                    OnPropertyChanged("UpperRight");
                }
            }
        }

        short _bottomLeft = 255;
        /// <summary>
        /// Gain scale bottom left value.
        /// XmlIgnore removed for writing out data configuration 
        /// </summary>
        [XmlAttribute]
        public short BottomLeft 
        {
            get { return _bottomLeft; }
            set
            {
                if (_bottomLeft != value)
                {
                    _bottomLeft = value;
                    OnPropertyChanged("BottomLeft");
                }
            }
        }

        short _bottomRight = 280;
        /// <summary>
        /// Gain scale bottom right value.
        /// XmlIgnore removed for writing out data configuration 
        /// </summary>
        [XmlAttribute]
        public short BottomRight 
        {
            get { return _bottomRight; }
            set
            {
                if (_bottomRight != value)
                {
                    _bottomRight = value;
                    OnPropertyChanged("BottomRight");
                }
            }
        }

        /// <summary>
        /// Set to the source instance by Clone; excluded from XML and not reset by Clear.
        /// </summary>
        Corner _refCorner;
        [XmlIgnore]
        public Corner RefCorner
        {
            get
            {
                return _refCorner;
            }
            set
            {
                if (this._refCorner != value)
                {
                    _refCorner = value;
                    OnPropertyChanged("RefCorner");
                }
            }
        }

        /// <summary>
        /// Clone
        /// </summary>
        /// <param name="c">Corner instance</param>
        public void Clone(Corner c)
        {
            // The copy order has no effect; every property is independent and notifies on its own.
            this.BottomLeft = c.BottomLeft;
            this.BottomRight = c.BottomRight;
            this.UpperLeft = c.UpperLeft;
            this.UpperRight = c.UpperRight;
            this.RefCorner = c;
        }

        /// <summary>
        /// Clears myself and call parents in inherited class if any
        /// </summary>
        public void Clear()
        {
            // Clear sets all four corner gains to 0 and keeps RefCorner.
            this.BottomLeft = 0;
            this.BottomRight = 0;
            this.UpperLeft = 0;
            this.UpperRight = 0;
        }
    }
}
