/*
 * Holds the displayed state of one touch slot and raises property-changed notifications so that
 * bound controls refresh. The Z setter also keeps a display string in ZValue.
 */
using System.Windows;
using System.Windows.Media;

using Shared;

namespace TouchInfoControl
{
    public class SingleTouchInfoViewModel : Model
    {
        /// <summary>
        /// Defaults to white. The setter raises no change notification, so the color has to be set
        /// before a control binds to it, as TouchInfoViewModel does in its constructor.
        /// </summary>
        private Color _color = Colors.White;
        private int _x;
        private int _y;
        private int _z;
        private string _zValue;
        private string _info;
        private bool _touching;
        private string _name;
        private TOUCHTYPE _touchType;
        private bool _isShow;

        public Color Color
        {
            get { return _color; }
            set
            {
                _color = value;
            }
        }

        public int X
        {
            get { return _x; }
            set
            {
                _x = value;
                OnPropertyChanged("X");
            }
        }

        public int Y
        {
            get { return _y; }
            set
            {
                _y = value;
                OnPropertyChanged("Y");
            }
        }

        public int Z
        {
            get { return _z; }
            set
            {
                _z = value;
                // int.MaxValue is shown as "N/A". Any other value shows its number, so 35 becomes
                // "35".
                if (_z != int.MaxValue)
                {
                    _zValue = _z.ToString();
                }
                else
                {
                    _zValue = "N/A";
                }
                OnPropertyChanged("Z");
                // ZValue has no setter, so its change is announced here along with Z.
                OnPropertyChanged("ZValue");
            }
        }

        public string ZValue
        {
            get { return _zValue; }
        }

        public string Info
        {
            get { return _info; }
            set
            {
                // Only a changed value is stored and announced, so setting the same Info text
                // again causes no binding update.
                if (_info != value)
                {
                    _info = value;
                    OnPropertyChanged(("Info"));
                }
            }
        }

        /// <summary>
        /// Plain auto-property with no notification. TouchInfoViewModel sets it once to the slot
        /// index, 0 to 19.
        /// </summary>
        public int ID { get; set; }

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged("Name");
            }
        }

        public bool Touching
        {
            get { return _touching; }
            set
            {
                _touching = value;
                OnPropertyChanged("Touching");
            }
        }

        public TOUCHTYPE TouchType
        {
            get { return _touchType; }
            set
            {
                _touchType = value;
                OnPropertyChanged("TouchType");
            }
        }

        public bool IsShow
        {
            get { return _isShow; }
            set
            {
                // The equality check skips redundant notifications, because UpdateTouchList
                // assigns IsShow for every slot on each pass.
                if(_isShow != value)
                {
                    _isShow = value;
                    OnPropertyChanged("IsShow");
                }
            }
        }
    }
}
