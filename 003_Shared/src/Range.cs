using System;
using System.Xml.Serialization;

namespace Shared
{
    /// <summary>
    /// Range class.
    /// </summary>
    public class Range : Model
    {
        /// <summary>
        /// Bit 15 of X and Y holds the reversed flag, and the low 15 bits hold the range, so the
        /// range runs from 0 to 32767.
        /// </summary>
        const ushort POS15 = 15;    // bit position for X/Y range reversed flag
        /// <summary>
        /// As a ushort this equals 0x8000; as a short it is the sign bit, so a reversed range reads
        /// as a negative X or Y.
        /// </summary>
        const ushort BIT15 = 1 << 15;

        /// <summary>
        /// Return a nonzero value if a bit is set or zero when it is not.
        /// </summary>
        /// <param name="number">value to be checked</param>
        /// <param name="x">bit position to be checked</param>
        /// <returns>the masked bit value</returns>
        private static int CheckBit(int number, int x)
        {
            // The result is the masked bit itself, for example 0x8000 for bit 15, not 1, so
            // callers test it against zero.
            return number & (1 << x);
        }

        /// <summary>
        /// This method set a bit at specific bit position. LSB is bit position 0.
        /// </summary>
        /// <param name="number">value</param>
        /// <param name="x">bit position to be set</param>
        /// <returns>The value with updated bit.</returns>
        public static int SetBit(int number, int x)
        {
            return number | (1 << x);
        }

        /// <summary>
        /// This method clear a bit at specific bit position. LSB is bit position 0.
        /// </summary>
        /// <param name="number">value</param>
        /// <param name="x">bit position to be cleared</param>
        /// <returns>The value with updated bit.</returns>
        public static int ClearBit(int number, int x)
        {
            return number & ~(1 << x);
        }

        /// <summary>
        /// The defaults are 1080 and 1930, both with bit 15 clear, so a new range is not reversed.
        /// </summary>
        short _x = 1080;
        /// <summary>
        /// X range
        /// XmlIgnore removed for data configuration request/response
        /// </summary>
        [XmlAttribute]
        public short X
        {
            get { return this._x; }
            set
            {
                if (_x != value)
                {
                    _x = value;
                    OnPropertyChanged("X");

                    // IsReversedX and ValueX are both read from X, so any change to X has to
                    // re-announce them.
                    OnPropertyChanged("IsReversedX");
                    OnPropertyChanged("ValueX");
                }
            }
        }

        short _y = 1930;
        /// <summary>
        /// Y range
        /// XmlIgnore removed for data configuration request/response
        /// </summary>
        [XmlAttribute]
        public short Y
        {
            get { return this._y; }
            set
            {
                if (_y != value)
                {
                    _y = value;
                    OnPropertyChanged("Y");

                    OnPropertyChanged("IsReversedY");
                    OnPropertyChanged("ValueY");
                }
            }
        }

        /// <summary>
        /// XRange reversed property
        /// </summary>
        [XmlIgnore]
        public bool IsReversedX
        {
            get
            {
                // CheckBit widens X to int with sign extension, but bit 15 keeps its place, so the
                // test still holds; for example X = -31688 (0x8438) is reversed with a value of
                // 1080.
                return (CheckBit(X, POS15) > 0) ? true : false;
            }
            set
            {
                // The casts back to short keep the same 16 bits; for example SetBit(1080, 15)
                // gives 33848, which stored in a short is -31688.
                if (value)
                    X = (short)SetBit(X, POS15);
                else
                    X = (short)ClearBit(X, POS15);
            }
        }

        /// <summary>
        /// YRange reversed property
        /// </summary>
        [XmlIgnore]
        public bool IsReversedY
        {
            get
            {
                return (CheckBit(Y, POS15) > 0) ? true : false;
            }
            set
            {
                if (value)
                    Y = (short)SetBit(Y, POS15);
                else
                    Y = (short)ClearBit(Y, POS15);
            }
        }

        /// <summary>
        /// range x value
        /// </summary>
        [XmlIgnore]
        public ushort ValueX
        {
            get
            {
                // Masking off bit 15 returns the range alone; for X = -31688 this gives 1080.
                return (ushort)(X & ~BIT15);
            }
            set
            {
                // The current reversed flag is kept, and only the low 15 bits of the new value are
                // used; bit 15 of the input is overwritten either way.
                if (IsReversedX)
                    X = (short)(value | BIT15);
                else
                    X = (short)(value & ~BIT15);
            }
        }

        /// <summary>
        /// range Y value
        /// </summary>
        [XmlIgnore]
        public ushort ValueY
        {
            get
            {
                return (ushort)(Y & ~BIT15);
            }
            set
            {
                if (IsReversedY)
                    Y = (short)(value | BIT15);
                else
                    Y = (short)(value & ~BIT15);
            }
        }

        /// <summary>
        /// Holds the instance copied from; it is not serialized and Clear leaves it as is.
        /// </summary>
        Range _refRange;
        [XmlIgnore]
        public Range RefRange
        {
            get
            {
                return _refRange;
            }
            set
            {
                if (this._refRange != value)
                {
                    _refRange = value;
                    OnPropertyChanged("RefRange");
                }
            }
        }

        /// <summary>
        /// Clone
        /// </summary>
        /// <param name="r">Range instance</param>
        public void Clone(Range r)
        {
            // Copying X and Y raw brings the reversed flags along with the ranges.
            this.X = r.X;
            this.Y = r.Y;
            this.RefRange = r;
        }

        /// <summary>
        /// Clears myself and call parents in inherited class if any
        /// </summary>
        public void Clear()
        {
            // Zero clears the range and the reversed flag together.
            this.X = 0;
            this.Y = 0;
        }

    }
}
