/*
 * Holds an integer pair of bounds, written to XML as the Min and Max attributes. Each setter
 * raises a change notification only when the new value differs. The defaults cover the whole int
 * range, so bounds that are never set reject nothing.
 */
using System.Xml.Serialization;
using Shared;

namespace CmdControl
{
    public class RangeModel : Model
    {
        int _max = int.MaxValue;
        int _min = int.MinValue;

        [XmlAttribute("Min")]
        public int Min
        {
            get => _min;
            set
            {
                if (_min == value)
                {
                    return;
                }

                _min = value;
                OnPropertyChanged("Min");
            }
        }

        [XmlAttribute("Max")]
        public int Max
        {
            get => _max;
            set
            {
                if (_max == value)
                {
                    return;
                }

                _max = value;
                OnPropertyChanged("Max");
            }
        }
    }
}
