/*
 * Holds one cell of a test result grid: its text, its row index and a highlight code, each raising
 * property-change notifications through Model. Only setting Value recomputes Highlight, using the
 * text first and the index second.
 */
using System;
using Shared;

namespace TouchController
{
    public class TestResultCell : Model
    {
        private string _value;
        private int _highlight;
        private int _index;

        #region Constructors
        public TestResultCell(int index)
        {
            Index = index;
        }
        #endregion

        #region Properties
        public string Value
        {
            get { return _value; }
            // Known status strings map to fixed codes, matched case-sensitively: Passed 4, Failed
            // 5, Warning 7, Aborted 8, and N/A or Disconnected 6. Any other text falls back to the
            // row: 0 for index 0, 1 for even and 2 for odd, so "12.5" at index 3 gives 2.
            // Highlight is not recomputed if Index changes later.
            set
            {
                if (_value != value)
                {
                    _value = value;
                    if (_value == "Passed")
                    {
                        Highlight = 4;
                    }
                    else if (_value == "Failed")
                    {
                        Highlight = 5;
                    }
                    else if (_value == "Warning")
                    {
                        Highlight = 7;
                    }
                    else if (_value == "Aborted")
                    {
                        Highlight = 8;
                    }
                    else if (_value == "N/A" || _value == "Disconnected")
                    {
                        Highlight = 6;
                    }
                    else if (Index == 0)
                    {
                        Highlight = 0;
                    }
                    else if (Index % 2 == 0)
                    {
                        Highlight = 1;
                    }
                    else
                    {
                        Highlight = 2;
                    }
                    OnPropertyChanged("Value");
                }
            }
        }

        public int Index
        {
            get { return _index; }
            set
            {
                if (_index != value)
                {
                    _index = value;
                    OnPropertyChanged("Index");
                }
            }
        }

        public int Highlight
        {
            get { return _highlight; }
            set
            {
                if (_highlight != value)
                {
                    _highlight = value;
                    OnPropertyChanged("Highlight");
                }
            }
        }
        #endregion
    }
}
