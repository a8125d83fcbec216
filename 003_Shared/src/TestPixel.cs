/*
 * Holds one cell of a test result or threshold matrix as a bindable object. Each property setter
 * compares the new value with its backing field and calls Model.OnPropertyChanged with the
 * property's name, so bound views refresh only on real changes. The change event comes from Model
 * and is not serialized, so a serialized pixel keeps its values but loses its listeners. Clone
 * copies another pixel's state through the same setters, so copying raises one notice for each
 * field that differs.
 */
using System;

namespace Shared
{
    /// <summary>
    /// One cell of a test result or threshold matrix. Setters raise change notices only when the
    /// value actually changes. Hightlight is a colour code set by the tests (0 means none).
    /// </summary>
    [Serializable]
    public class TestPixel : Model
    {
        private int _value;
        private double _threshold;
        private int _hightlight;
        /// <summary>
        /// Starts as an empty string, so a new pixel never shows null; Info becomes null only if
        /// null is assigned.
        /// </summary>
        private string _info = string.Empty;
        private int _row;
        private int _col;
        private int _tx;
        private int _rx;
        // Max and Min start inverted, so the first sample compared replaces both.
        private int _max = int.MinValue;
        private int _min = int.MaxValue;
        /// <summary>
        /// Stored as given: nothing in this class derives it from Max and Min.
        /// </summary>
        private int _peak2Peak;

        public int Value
        {
            get { return _value; }
            set
            {
                if (_value != value)
                {
                    _value = value;
                    // The name is a literal, so renaming the property means changing this text
                    // too, or listeners keyed on the new name get no notice.
                    OnPropertyChanged("Value");
                }
            }
        }

        public double Threshold
        {
            get { return _threshold; }
            set
            {
                // With doubles, NaN never equals itself, so assigning NaN raises a notice even
                // when Threshold is already NaN.
                if (_threshold != value)
                {
                    _threshold = value;
                    OnPropertyChanged("Threshold");
                }
            }
        }

        public int Hightlight
        {
            get { return _hightlight; }
            set
            {
                if (_hightlight != value)
                {
                    _hightlight = value;
                    OnPropertyChanged("Hightlight");
                }
            }
        }

        public string Info
        {
            get { return _info; }
            set
            {
                // String != compares content, so an equal string from another instance raises no
                // notice.
                if (_info != value)
                {
                    _info = value;
                    OnPropertyChanged("Info");
                }
            }
        }

        public int Row
        {
            get { return _row; }
            set
            {
                if (_row != value)
                {
                    _row = value;
                    OnPropertyChanged("Row");
                }
            }
        }

        public int Col
        {
            get { return _col; }
            set
            {
                if (_col != value)
                {
                    _col = value;
                    OnPropertyChanged("Col");
                }
            }
        }

        public int Tx
        {
            get { return _tx; }
            set
            {
                if (_tx != value)
                {
                    _tx = value;
                    OnPropertyChanged("Tx");
                }
            }
        }

        public int Rx
        {
            get { return _rx; }
            set
            {
                if (_rx != value)
                {
                    _rx = value;
                    OnPropertyChanged("Rx");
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

        public int Peak2Peak
        {
            get { return _peak2Peak; }
            set
            {
                if (_peak2Peak != value)
                {
                    _peak2Peak = value;
                    OnPropertyChanged("Peak2Peak");
                }
            }
        }

        /// <summary>
        /// Copies the other pixel's values into this one. A null argument throws.
        /// </summary>
        public void Clone(TestPixel pixel)
        {
            // Each assignment notifies on its own, so a listener reacting to Value may still see
            // this pixel's old Threshold and other fields.
            Value = pixel.Value;
            Threshold = pixel.Threshold;
            Hightlight = pixel.Hightlight;
            Info = pixel.Info;
            Row = pixel.Row;
            Col = pixel.Col;
            Tx = pixel.Tx;
            Rx = pixel.Rx;
            // Max and Min are copied raw, so a source that never took a sample passes on
            // int.MinValue and int.MaxValue.
            Max = pixel.Max;
            Min = pixel.Min;
            Peak2Peak = pixel.Peak2Peak;
        }
    }
}
