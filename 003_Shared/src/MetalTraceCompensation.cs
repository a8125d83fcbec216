/*
 * Stores metal trace compensation as one byte and exposes four edge flags plus a disabled switch
 * as views onto its bits. Each flag reads and writes its bit through HasBit and SetBit, which go
 * through the Value setter, so any change raises notifications for Value and all five derived
 * properties. Value has no Xml attribute, so XmlSerializer writes it as a child element while the
 * flags go out as attributes. Clone copies the byte and keeps the source as its reference.
 */
using System.Xml.Serialization;

namespace Shared
{
    /// <summary>
    /// MetalTraceCompensation class.
    /// </summary>
    public class MetalTraceCompensation : Model
    {
        /// <summary>
        /// Column Start checked property.
        /// XmlIgnore removed for writing out data configuration 
        /// </summary>
        [XmlAttribute]
        public bool IsEnabledEdgeColumnStart
        {
            get
            {
                return HasBit(MetalTraceCompensationValue.EdgeColumnStart);
            }
            set
            {
                // Compares through the getter, so setting a flag to its current state does nothing
                // and raises no event.
                if (IsEnabledEdgeColumnStart == value) return;

                SetBit(MetalTraceCompensationValue.EdgeColumnStart, value);
                // SetBit has already raised this name through Value; this line raises it a second
                // time.
                OnPropertyChanged("IsEnabledEdgeColumnStart");
            }
        }

        /// <summary>
        /// Column End checked property.
        /// XmlIgnore removed for writing out data configuration 
        /// </summary>
        [XmlAttribute]
        public bool IsEnabledEdgeColumnEnd
        {
            get
            {
                return HasBit(MetalTraceCompensationValue.EdgeColumnEnd);
            }
            set
            {
                if (IsEnabledEdgeColumnEnd == value) return;

                SetBit(MetalTraceCompensationValue.EdgeColumnEnd, value);
                OnPropertyChanged("IsEnabledEdgeColumnEnd");
            }
        }

        /// <summary>
        /// Row Start checked property.
        /// XmlIgnore removed for writing out data configuration 
        /// </summary>
        [XmlAttribute]
        public bool IsEnabledEdgeRowStart
        {
            get
            {
                return HasBit(MetalTraceCompensationValue.EdgeRowStart);
            }
            set
            {
                if (IsEnabledEdgeRowStart == value) return;

                SetBit(MetalTraceCompensationValue.EdgeRowStart, value);
                OnPropertyChanged("IsEnabledEdgeRowStart");
            }
        }

        /// <summary>
        /// Row End checked property.
        /// XmlIgnore removed for writing out data configuration 
        /// </summary>
        [XmlAttribute]
        public bool IsEnabledEdgeRowEnd
        {
            get
            {
                return HasBit(MetalTraceCompensationValue.EdgeRowEnd);
            }
            set
            {
                if (IsEnabledEdgeRowEnd == value) return;

                SetBit(MetalTraceCompensationValue.EdgeRowEnd, value);
                OnPropertyChanged("IsEnabledEdgeRowEnd");
            }
        }

        /// <summary>
        ///  Disabled checked property.
        /// </summary>
        [XmlIgnore]
        public bool IsDisabled
        {
            get
            {
                // Any set bit, including bits outside the four flags, counts as enabled; only zero
                // means disabled.
                return (Value == 0) ? true : false;
            }
            set
            {
                if (IsDisabled == value) return;

                // Enabling writes 15, which sets the low four bits and clears any higher ones;
                // disabling writes 0.
                Value = (value) ? (byte)0 : (byte)15;
                OnPropertyChanged("IsDisabled");
            }
        }

        /// <summary>
        /// Starts at 8, a single set bit, so a new instance is not disabled.
        /// </summary>
        byte _value = 8;
        public byte Value
        {
            get
            {
                return this._value;
            }
            set
            {
                if (_value == value) return;

                _value = value;
                OnPropertyChanged("Value");
                // Every flag is derived from this byte, so all of them are announced again on any
                // change, even when their own bit stayed the same.
                OnPropertyChanged("IsEnabledEdgeColumnStart");
                OnPropertyChanged("IsEnabledEdgeColumnEnd");
                OnPropertyChanged("IsEnabledEdgeRowStart");
                OnPropertyChanged("IsEnabledEdgeRowEnd");
                OnPropertyChanged("IsDisabled");
            }
        }

        private bool HasBit(MetalTraceCompensationValue bit)
        {
            // Any nonzero masked result is true; for example, Value 12 masked with 4 gives 4,
            // which is true, and masked with 1 gives 0, which is false.
            return (Value & (byte)bit) > 0;
        }

        private void SetBit(MetalTraceCompensationValue bit, bool bitValue)
        {
            byte bitByte = (byte)bit;
            if (bitValue)
            {
                Value |= bitByte;
            }
            else
            {
                // The ~ operator promotes the byte to int, so the result is cast back; for
                // example, clearing 4 from 12 gives 8.
                Value &= (byte)(~bitByte);
            }
        }

        MetalTraceCompensation _refMetalTraceCompensation;
        [XmlIgnore]
        public MetalTraceCompensation RefMetalTraceCompensation
        {
            get
            {
                return _refMetalTraceCompensation;
            }
            set
            {
                if (this._refMetalTraceCompensation != value)
                {
                    _refMetalTraceCompensation = value;
                    OnPropertyChanged("RefMetalTraceCompensation");
                }
            }
        }

        /// <summary>
        /// Clone
        /// </summary>
        /// <param name="m">MetalTraceCompensation instance</param>
        public void Clone(MetalTraceCompensation m)
        {
            this.Value = m.Value;
            // Stores the source itself, not a copy, so later edits to the source show through this
            // reference.
            this.RefMetalTraceCompensation = m;
        }

        /// <summary>
        /// Clears myself and call parents in inherited class if any
        /// </summary>
        public void Clear()
        {
            // Zero clears every bit, which also makes IsDisabled true.
            this.Value = 0; 
        }
    }
}
