/*
 * Holds one button or sensor reading for display: an ID, on and enabled flags, a name, a raw pixel
 * value, and the Min/Max span that turns that value into a Percentage. Each settable property
 * stores the new value and calls OnPropertyChanged from Model only when the value differs, so
 * repeated equal writes raise no notification.
 */
using System;

namespace Shared
{
    public class ButtonVisual : Model
    {
        private int _pixelValue;
        private bool _isOn;
        private int _id;
        private bool _enabled;
        private int _percentage;
        private string _name;
        private int _min;
        private int _max;
        private int _baseline;

        /// <summary>
        /// Only the ID is set here, with no notification; every other field starts at its default
        /// of zero, false or null.
        /// </summary>
        public ButtonVisual(int id)
        {
            _id = id;
        }

        public int ID
        {
            get { return _id; }
            set
            {
                if (_id != value)
                {
                    _id = value;
                    OnPropertyChanged("ID");
                }
            }
        }

        /// <summary>
        /// Percentage is recomputed only here, from the Min and Max current at the time of the
        /// write. Set Min and Max before PixelValue, because changing them afterwards does not
        /// update Percentage.
        /// </summary>
        public int PixelValue
        {
            get { return _pixelValue; }
            set
            {
                if (_pixelValue != value)
                {
                    _pixelValue = value;
                    // Rounded linear position of the value within Min..Max, with no clamping. For
                    // example, Min 100 and Max 300 with value 200 gives 100*100/200 = 50, and
                    // value 350 gives 125. A zero span, where Min equals Max, yields 0 instead of
                    // dividing by zero.
                    if (Max - Min != 0)
                        _percentage = (int) Math.Round((value - Min)*100.0/(Max - Min));
                    else
                        _percentage = 0;

                    // Both notifications are raised because Percentage has no setter and changes
                    // only as a side effect of PixelValue.
                    OnPropertyChanged("PixelValue");
                    OnPropertyChanged("Percentage");
                }
            }
        }

        public int Baseline
        {
            get { return _baseline; }
            set
            {
                if (_baseline != value)
                {
                    _baseline = value;
                    OnPropertyChanged("Baseline");
                }
            }
        }

        public int Min
        {
            get { return _min; }
            set
            {
                if (_min != value)
                {
                    _min = value;
                    OnPropertyChanged("Min");
                }
            }
        }

        public int Max
        {
            get { return _max; }
            set
            {
                if (_max != value)
                {
                    _max = value;
                    OnPropertyChanged("Max");
                }
            }
        }

        public int Percentage
        {
            get { return _percentage; }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        public bool IsOn
        {
            get { return _isOn; }
            set
            {
                if (_isOn != value)
                {
                    _isOn = value;
                    OnPropertyChanged("IsOn");
                }
            }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled != value)
                {
                    _enabled = value;
                    OnPropertyChanged("Enabled");
                }
            }
        }
    }
}
