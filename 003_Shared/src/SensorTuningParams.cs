/*
 * Holds a flat set of sensor tuning values as change-notifying properties and can copy them
 * wholesale from another instance. Each property keeps a private backing field and calls
 * OnPropertyChanged, inherited from Model, with its own name only when the incoming value differs
 * from the stored one (by reference for the list). ScanFrequency is the only double and is rounded
 * to one decimal on store, and ChannelOffsetList is the only collection. Clone routes every scalar
 * through its setter and refills the list in place, so copying raises notifications just for
 * values that actually change.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared
{
    /// <summary>
    /// No constructor is declared, so every value starts at its field initializer or at zero.
    /// </summary>
    public class SensorTuningParams : Model
    {
        /// <summary>
        /// Backing fields without initializers start at 0 (0.0 for _scanFrequency); only the three
        /// _offsetPhaseDelay fields, _gSelect and _scanCycle, declared further down beside their
        /// properties, have non-zero defaults.
        /// </summary>
        private double _scanFrequency;
        /// <summary>
        /// Int16 limits every tuning value to -32768..32767; assigning a wider int needs an
        /// explicit cast at the call site, and an unchecked cast of 40000 wraps to -25536.
        /// </summary>
        private Int16 _phaseDeltaMin;
        private Int16 _phaseDeltaMax;
        private Int16 _channelOffsetValue;
        private Int16 _drivePhaseDelay;
        private Int16 _drivePhaseDelay1;
        private Int16 _drivePhaseDelay2;
        private Int16 _drivePhaseDelay3;
        private Int16 _drivePhaseDelay4;
        private Int16 _offsetAmplitude;
        private Int16 _offsetAmplitude1;
        private Int16 _offsetAmplitude2;
        private Int16 _correlatorDelay;
        private Int16 _correlatorDelay1;
        private Int16 _correlatorDelay2;
        private Int16 _correlatorDelay3;
        private Int16 _correlatorDelay4;
        private Int16 _correlatorDelayB1;
        private Int16 _correlatorDelayB2;
        private Int16 _correlatorDelayB3;
        private Int16 _correlatorDelayB4;
        private Int16 _mutualOffsetSplitPhaseDelay;
        private Int16 _gainValue;
        private Int16 _gainScale;
        private Int16 _left;
        private Int16 _right;
        private Int16 _upper;
        private Int16 _bottom;
        private Int16 _upperLeft;
        private Int16 _upperRight;
        private Int16 _bottomLeft;
        private Int16 _bottomRight;

        public double ScanFrequency 
        { 
            get { return _scanFrequency; }
            set 
            { 
                // The raw incoming value is compared with the stored rounded one, so with 12.3
                // stored, setting 12.34 passes the check, stores Math.Round(12.34, 1) = 12.3 again
                // and still raises ScanFrequency, while setting exactly 12.3 raises nothing.
                if (_scanFrequency != value)
                {
                    // Keeps one decimal place, e.g. 15.678 becomes 15.7; the default midpoint rule
                    // of Math.Round is to-even rather than away from zero.
                    _scanFrequency = Math.Round(value, 1);
                    // Every setter in this class passes its own property name as a string literal,
                    // so renaming a property means updating that literal too.
                    OnPropertyChanged("ScanFrequency");
                }
            } 
        }

        /// <summary>
        /// PhaseDeltaMin and PhaseDeltaMax are stored independently; neither setter checks the
        /// other, so nothing here keeps Min at or below Max.
        /// </summary>
        public Int16 PhaseDeltaMin
        {
            get { return _phaseDeltaMin; }
            set
            {
                if (_phaseDeltaMin != value)
                {
                    _phaseDeltaMin = value;
                    OnPropertyChanged("PhaseDeltaMin");
                }
            }
        }
        public Int16 PhaseDeltaMax
        {
            get { return _phaseDeltaMax; }
            set
            {
                if (_phaseDeltaMax != value)
                {
                    _phaseDeltaMax = value;
                    OnPropertyChanged("PhaseDeltaMax");
                }
            }
        }
        /// <summary>
        /// A single scalar kept apart from ChannelOffsetList; setting one never changes the other.
        /// </summary>
        public Int16 ChannelOffsetValue
        {
            get { return _channelOffsetValue; }
            set
            {
                if (_channelOffsetValue != value)
                {
                    _channelOffsetValue = value;
                    OnPropertyChanged("ChannelOffsetValue");
                }
            }
        }
        /// <summary>
        /// Starts as an empty list rather than null, so Clone can Clear and AddRange on a fresh
        /// instance; the setter does accept null, though.
        /// </summary>
        private List<Int16> _channelOffsetList = new List<Int16>();
        public List<Int16> ChannelOffsetList
        {
            get {return _channelOffsetList;}
            set
            {
                // Compares references, not contents: assigning a different list with equal
                // elements still raises ChannelOffsetList, while Add, Remove or Clear on the
                // current list raise nothing because the setter never runs.
                if (_channelOffsetList != value)
                {
                    // Stores the caller's list object itself, so later changes the caller makes to
                    // that list show up here too.
                    _channelOffsetList = value;
                    OnPropertyChanged("ChannelOffsetList");
                }
            }
        }
        /// <summary>
        /// DrivePhaseDelay and its numbered variants 1 to 4 are separate fields; no code here
        /// derives one from another or keeps them in step.
        /// </summary>
        public Int16 DrivePhaseDelay
        {
            get { return _drivePhaseDelay; }
            set
            {
                if (_drivePhaseDelay != value)
                {
                    _drivePhaseDelay = value;
                    OnPropertyChanged("DrivePhaseDelay");
                }
            }
        }
        public Int16 DrivePhaseDelay1
        {
            get { return _drivePhaseDelay1; }
            set
            {
                if (_drivePhaseDelay1 != value)
                {
                    _drivePhaseDelay1 = value;
                    OnPropertyChanged("DrivePhaseDelay1");
                }
            }
        }
        public Int16 DrivePhaseDelay2
        {
            get { return _drivePhaseDelay2; }
            set
            {
                if (_drivePhaseDelay2 != value)
                {
                    _drivePhaseDelay2 = value;
                    OnPropertyChanged("DrivePhaseDelay2");
                }
            }
        }
        public Int16 DrivePhaseDelay3
        {
            get { return _drivePhaseDelay3; }
            set
            {
                if (_drivePhaseDelay3 != value)
                {
                    _drivePhaseDelay3 = value;
                    OnPropertyChanged("DrivePhaseDelay3");
                }
            }
        }
        public Int16 DrivePhaseDelay4
        {
            get { return _drivePhaseDelay4; }
            set
            {
                if (_drivePhaseDelay4 != value)
                {
                    _drivePhaseDelay4 = value;
                    OnPropertyChanged("DrivePhaseDelay4");
                }
            }
        }
        /// <summary>
        /// Defaults to -16, so a freshly constructed instance already carries this value before
        /// anything is assigned.
        /// </summary>
        private Int16 _offsetPhaseDelay = -16;
        public Int16 OffsetPhaseDelay
        {
            get { return _offsetPhaseDelay; }
            set
            {
                if (_offsetPhaseDelay != value)
                {
                    _offsetPhaseDelay = value;
                    OnPropertyChanged("OffsetPhaseDelay");
                }
            }
        }
        /// <summary>
        /// OffsetPhaseDelay1 and OffsetPhaseDelay2 share the -16 default; these three are the only
        /// negative defaults in the class.
        /// </summary>
        private Int16 _offsetPhaseDelay1 = -16;
        public Int16 OffsetPhaseDelay1
        {
            get { return _offsetPhaseDelay1; }
            set
            {
                if (_offsetPhaseDelay1 != value)
                {
                    _offsetPhaseDelay1 = value;
                    OnPropertyChanged("OffsetPhaseDelay1");
                }
            }
        }
        private Int16 _offsetPhaseDelay2 = -16;
        public Int16 OffsetPhaseDelay2
        {
            get { return _offsetPhaseDelay2; }
            set
            {
                if (_offsetPhaseDelay2 != value)
                {
                    _offsetPhaseDelay2 = value;
                    OnPropertyChanged("OffsetPhaseDelay2");
                }
            }
        }
        /// <summary>
        /// The three OffsetAmplitude values start at 0, unlike the phase-delay trio above.
        /// </summary>
        public Int16 OffsetAmplitude
        {
            get { return _offsetAmplitude; }
            set
            {
                if (_offsetAmplitude != value)
                {
                    _offsetAmplitude = value;
                    OnPropertyChanged("OffsetAmplitude");
                }
            }
        }
        public Int16 OffsetAmplitude1
        {
            get { return _offsetAmplitude1; }
            set
            {
                if (_offsetAmplitude1 != value)
                {
                    _offsetAmplitude1 = value;
                    OnPropertyChanged("OffsetAmplitude1");
                }
            }
        }
        public Int16 OffsetAmplitude2
        {
            get { return _offsetAmplitude2; }
            set
            {
                if (_offsetAmplitude2 != value)
                {
                    _offsetAmplitude2 = value;
                    OnPropertyChanged("OffsetAmplitude2");
                }
            }
        }
        /// <summary>
        /// CorrelatorDelay, its variants 1 to 4 and the B1 to B4 set below make nine independent
        /// values, each with its own field and notification name.
        /// </summary>
        public Int16 CorrelatorDelay
        {
            get { return _correlatorDelay; }
            set
            {
                if (_correlatorDelay != value)
                {
                    _correlatorDelay = value;
                    OnPropertyChanged("CorrelatorDelay");
                }
            }
        }
        public Int16 CorrelatorDelay1
        {
            get { return _correlatorDelay1; }
            set
            {
                if (_correlatorDelay1 != value)
                {
                    _correlatorDelay1 = value;
                    OnPropertyChanged("CorrelatorDelay1");
                }
            }
        }
        public Int16 CorrelatorDelay2
        {
            get { return _correlatorDelay2; }
            set
            {
                if (_correlatorDelay2 != value)
                {
                    _correlatorDelay2 = value;
                    OnPropertyChanged("CorrelatorDelay2");
                }
            }
        }
        public Int16 CorrelatorDelay3
        {
            get { return _correlatorDelay3; }
            set
            {
                if (_correlatorDelay3 != value)
                {
                    _correlatorDelay3 = value;
                    OnPropertyChanged("CorrelatorDelay3");
                }
            }
        }
        public Int16 CorrelatorDelay4
        {
            get { return _correlatorDelay4; }
            set
            {
                if (_correlatorDelay4 != value)
                {
                    _correlatorDelay4 = value;
                    OnPropertyChanged("CorrelatorDelay4");
                }
            }
        }
        public Int16 CorrelatorDelayB1
        {
            get { return _correlatorDelayB1; }
            set
            {
                if (_correlatorDelayB1 != value)
                {
                    _correlatorDelayB1 = value;
                    OnPropertyChanged("CorrelatorDelayB1");
                }
            }
        }
        public Int16 CorrelatorDelayB2
        {
            get { return _correlatorDelayB2; }
            set
            {
                if (_correlatorDelayB2 != value)
                {
                    _correlatorDelayB2 = value;
                    OnPropertyChanged("CorrelatorDelayB2");
                }
            }
        }
        public Int16 CorrelatorDelayB3
        {
            get { return _correlatorDelayB3; }
            set
            {
                if (_correlatorDelayB3 != value)
                {
                    _correlatorDelayB3 = value;
                    OnPropertyChanged("CorrelatorDelayB3");
                }
            }
        }
        public Int16 CorrelatorDelayB4
        {
            get { return _correlatorDelayB4; }
            set
            {
                if (_correlatorDelayB4 != value)
                {
                    _correlatorDelayB4 = value;
                    OnPropertyChanged("CorrelatorDelayB4");
                }
            }
        }
        /// <summary>
        /// Defaults to 1, so a new instance reports GSelect = 1 without any assignment.
        /// </summary>
        private Int16 _gSelect = 1;
        public Int16 GSelect
        {
            get { return _gSelect; }
            set
            {
                if (_gSelect != value)
                {
                    _gSelect = value;
                    OnPropertyChanged("GSelect");
                }
            }
        }
        /// <summary>
        /// Defaults to 8; assigning 8 to a fresh instance raises no notification because the value
        /// is unchanged.
        /// </summary>
        private Int16 _scanCycle = 8;
        public Int16 ScanCycle
        {
            get { return _scanCycle; }
            set
            {
                if (_scanCycle != value)
                {
                    _scanCycle = value;
                    OnPropertyChanged("ScanCycle");
                }
            }
        }
        /// <summary>
        /// A separate field starting at 0, not derived from the OffsetPhaseDelay values.
        /// </summary>
        public Int16 MutualOffsetSplitPhaseDelay
        {
            get { return _mutualOffsetSplitPhaseDelay; }
            set
            {
                if (_mutualOffsetSplitPhaseDelay != value)
                {
                    _mutualOffsetSplitPhaseDelay = value;
                    OnPropertyChanged("MutualOffsetSplitPhaseDelay");
                }
            }
        }
        public Int16 GainValue
        {
            get { return _gainValue; }
            set
            {
                if (_gainValue != value)
                {
                    _gainValue = value;
                    OnPropertyChanged("GainValue");
                }
            }
        }
        public Int16 GainScale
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
        /// Left, Right, Upper, Bottom and the four corners are eight independent values; no setter
        /// checks them against each other, so Left may, for example, exceed Right.
        /// </summary>
        public Int16 Left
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
        public Int16 Right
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
        public Int16 Upper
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
        public Int16 Bottom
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
        public Int16 UpperLeft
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
        public Int16 UpperRight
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
        public Int16 BottomLeft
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
        public Int16 BottomRight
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
        /// Copy all property value from an existing sensor tuning parameters.
        /// </summary>
        /// <param name="p">sensor tuning parameters to be cloned</param>
        public void Clone(SensorTuningParams p)
        {
            // Copying onto itself returns at once; without this, the list step would Clear the
            // very list it then reads with AddRange and leave it empty.
            if (object.ReferenceEquals(this, p))
                return;

            // Each assignment goes through the public setter, so this instance raises a
            // notification for each property whose value differs from p's and stays silent for the
            // rest. A null p throws NullReferenceException on this first read. p's ScanFrequency
            // was already rounded by its own setter, so rounding again leaves it unchanged.
            ScanFrequency = p.ScanFrequency;
            PhaseDeltaMin = p.PhaseDeltaMin;
            PhaseDeltaMax = p.PhaseDeltaMax;
            ChannelOffsetValue = p.ChannelOffsetValue;
            DrivePhaseDelay = p.DrivePhaseDelay;
            DrivePhaseDelay1 = p.DrivePhaseDelay1;
            DrivePhaseDelay2 = p.DrivePhaseDelay2;
            DrivePhaseDelay3 = p.DrivePhaseDelay3;
            DrivePhaseDelay4 = p.DrivePhaseDelay4;
            OffsetPhaseDelay = p.OffsetPhaseDelay;
            OffsetPhaseDelay1 = p.OffsetPhaseDelay1;
            OffsetPhaseDelay2 = p.OffsetPhaseDelay2; 
            OffsetAmplitude = p.OffsetAmplitude;
            OffsetAmplitude1 = p.OffsetAmplitude1;
            OffsetAmplitude2 = p.OffsetAmplitude2;
            CorrelatorDelay = p.CorrelatorDelay;
            CorrelatorDelay1 = p.CorrelatorDelay1;
            CorrelatorDelay2 = p.CorrelatorDelay2;
            CorrelatorDelay3 = p.CorrelatorDelay3;
            CorrelatorDelay4 = p.CorrelatorDelay4;
            CorrelatorDelayB1 = p.CorrelatorDelayB1;
            CorrelatorDelayB2 = p.CorrelatorDelayB2;
            CorrelatorDelayB3 = p.CorrelatorDelayB3;
            CorrelatorDelayB4 = p.CorrelatorDelayB4;
            MutualOffsetSplitPhaseDelay = p.MutualOffsetSplitPhaseDelay;
            // GSelect and ScanCycle are copied like the rest, so their non-zero defaults give way
            // to p's values.
            GSelect = p.GSelect;
            ScanCycle = p.ScanCycle;
            // The list is emptied and refilled in place rather than replaced, so this instance
            // keeps its own list object and Clone raises no ChannelOffsetList notification.
            ChannelOffsetList.Clear();
            // AddRange copies p's elements, so later edits to p's list do not reach this one; if
            // p's list is null this throws ArgumentNullException after the Clear has already run.
            ChannelOffsetList.AddRange(p.ChannelOffsetList);
            // The remaining properties are copied only if the list step succeeded; an exception
            // there leaves this instance holding p's earlier values and its own later ones.
            GainValue = p.GainValue;
            GainScale = p.GainScale;
            Left = p.Left;
            Right = p.Right;
            Upper = p.Upper;
            Bottom = p.Bottom;
            UpperLeft = p.UpperLeft;
            UpperRight = p.UpperRight;
            BottomLeft = p.BottomLeft;
            // Last property copied; the caller sees the result through this instance's properties
            // and the notifications raised along the way.
            BottomRight = p.BottomRight;
        }
    }
}
