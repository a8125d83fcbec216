using System.Xml.Serialization;

namespace Shared 
{
    /// <summary>
    /// Edge class.
    /// </summary>
    public class Edge : Model
    {
        /// <summary>
        /// Defaults differ per side: bottom 209, left 319, right 318, upper 263.
        /// </summary>
        short _bottom = 209;
        /// <summary>
        /// Gain scale bottom edge value.
        /// XmlIgnore removed for writing out data configuration 
        /// </summary>
        [XmlAttribute]
        public short Bottom 
        {
            get { return _bottom; }
            set
            {
                if (_bottom != value)
                {
                    _bottom = value;
                    OnPropertyChanged("Bottom");
                }
            }
        }

        short _left = 319;
        /// <summary>
        /// Gain scale left edge value.
        /// XmlIgnore removed for writing out data configuration 
        /// </summary>
        [XmlAttribute]
        public short Left 
        {
            get { return _left; }
            set
            {
                if (_left != value)
                {
                    _left = value;
                    OnPropertyChanged("Left");
                }
            }
        }

        short _right = 318;
        /// <summary>
        /// Gain scale right edge value.
        /// XmlIgnore removed for writing out data configuration 
        /// </summary>
        [XmlAttribute]
        public short Right 
        {
            get { return _right; }
            set
            {
                if (_right != value)
                {
                    _right = value;
                    OnPropertyChanged("Right");
                }
            }
        }

        short _upper = 263;
        /// <summary>
        /// Gain scale up edge value.
        /// XmlIgnore removed for writing out data configuration 
        /// </summary>
        [XmlAttribute]
        public short Upper 
        {
            get { return _upper; }
            set
            {
                if (_upper != value)
                {
                    _upper = value;
                    OnPropertyChanged("Upper");
                }
            }
        }

        /// <summary>
        /// Points at the source of the last Clone; not serialized and kept by Clear.
        /// </summary>
        Edge _refEdge;
        [XmlIgnore]
        public Edge RefEdge
        {
            get
            {
                return _refEdge;
            }
            set
            {
                if (this._refEdge != value)
                {
                    _refEdge = value;
                    OnPropertyChanged("RefEdge");
                }
            }
        }

        /// <summary>
        /// Clone
        /// </summary>
        /// <param name="e">Edge instance</param>
        public void Clone(Edge e)
        {
            // Each setter raises its event only when the copied value is different.
            this.Bottom = e.Bottom;
            this.Left = e.Left;
            this.Right = e.Right;
            this.Upper = e.Upper;
            this.RefEdge = e;
        }

        /// <summary>
        /// Clears myself and call parents in inherited class if any
        /// </summary>
        public void Clear()
        {
            // Clear zeroes all four edge gains and leaves RefEdge in place.
            this.Bottom = 0;
            this.Left = 0;
            this.Right = 0;
            this.Upper = 0;
        }
    }
}
