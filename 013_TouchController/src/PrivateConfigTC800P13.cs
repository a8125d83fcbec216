/*
 * Extends the shared private configuration with int thresholds for one controller model. These
 * cover touch and baseline limits, ten hover peak and ten hover lift peak levels, noise, maximum
 * and debounce settings, and a maximum-threshold offset and slope. Every setter skips unchanged
 * values and otherwise notifies and calls UpdateText. Clone and Clear set IsBatchUpdate, run the
 * base step, write the extra values, and then reset the flag and call UpdateText once in a finally
 * block. Encode packs selected inherited and local values in a fixed order and appends a checksum,
 * while Decode only logs an error and reports failure.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Shared;

namespace TouchController
{
    public class PrivateConfigTC800P13 : PrivateConfigBase
    {
        /// <summary>
        /// Only these three start nonzero; every other int field starts at 0, and Clear sets all of
        /// them, these included, to 0 rather than back to 300, 80 and 200.
        /// </summary>
        int _touchThresholdNegative = 300;
        int _baselineThresholdPositive = 80;
        int _baselineThresholdNegative = 200;
        /// <summary>
        /// The ten hover peak levels, indexed 0 to 9, are written by Encode in index order directly
        /// after FingerEnergyMinimum.
        /// </summary>
        int _hoverPeakThreshold0;
        int _hoverPeakThreshold1;
        int _hoverPeakThreshold2;
        int _hoverPeakThreshold3;
        int _hoverPeakThreshold4;
        int _hoverPeakThreshold5;
        int _hoverPeakThreshold6;
        int _hoverPeakThreshold7;
        int _hoverPeakThreshold8;
        int _hoverPeakThreshold9;
        /// <summary>
        /// The ten hover lift peak levels follow the hover peak levels in Encode, again in index
        /// order.
        /// </summary>
        int _hoverLiftPeakThreshold0;
        int _hoverLiftPeakThreshold1;
        int _hoverLiftPeakThreshold2;
        int _hoverLiftPeakThreshold3;
        int _hoverLiftPeakThreshold4;
        int _hoverLiftPeakThreshold5;
        int _hoverLiftPeakThreshold6;
        int _hoverLiftPeakThreshold7;
        int _hoverLiftPeakThreshold8;
        int _hoverLiftPeakThreshold9;

        /// <summary>
        /// These int fields sit beside similar short fields in the base class. Encode takes the
        /// noise minimum and maximum from these, and the debounce threshold from the base
        /// DeBouncingThreshold.
        /// </summary>
        int _noiseThresholdMinimum;
        int _noiseThresholdMaximum;
        /// <summary>
        /// Encoded right after the two noise values and before the inherited ThresholdEdgeMaximum.
        /// </summary>
        int _thresholdMaximum;
        /// <summary>
        /// Cloned and cleared like the others but never read by Encode, so changing only this value
        /// leaves the encoded bytes as they were.
        /// </summary>
        int _debounceThreshold;
        int _debounceIgnoreFrames;
        int _debounceCleanIgnoreFrames;

        /// <summary>
        /// Written last before the checksum, offset first and then slope.
        /// </summary>
        int _maximumThresholdOffset;
        int _maximumThresholdSlope;

        /// <summary>
        /// TouchThresholdNegative is the first value Encode writes, so it sits at the start of the
        /// encoded buffer.
        /// </summary>
        public int TouchThresholdNegative
        {
            get { return _touchThresholdNegative; }
            set
            {
                if (_touchThresholdNegative == value)
                {
                    return;
                }
                _touchThresholdNegative = value;
                OnPropertyChanged("TouchThresholdNegative");
                UpdateText();
            }
        }

        public int BaselineThresholdPositive
        {
            get { return _baselineThresholdPositive; }
            set
            {
                if (_baselineThresholdPositive == value)
                {
                    return;
                }
                _baselineThresholdPositive = value;
                OnPropertyChanged("BaselineThresholdPositive");
                UpdateText();
            }
        }

        public int BaselineThresholdNegative
        {
            get { return _baselineThresholdNegative; }
            set
            {
                if (_baselineThresholdNegative == value)
                {
                    return;
                }
                _baselineThresholdNegative = value;
                OnPropertyChanged("BaselineThresholdNegative");
                UpdateText();
            }
        }

        public int HoverPeakThreshold0
        {
            get { return _hoverPeakThreshold0; }
            set
            {
                if (_hoverPeakThreshold0 == value)
                {
                    return;
                }
                _hoverPeakThreshold0 = value;
                OnPropertyChanged("HoverPeakThreshold0");
                UpdateText();
            }
        }

        public int HoverPeakThreshold1
        {
            get { return _hoverPeakThreshold1; }
            set
            {
                if (_hoverPeakThreshold1 == value)
                {
                    return;
                }
                _hoverPeakThreshold1 = value;
                OnPropertyChanged("HoverPeakThreshold1");
                UpdateText();
            }
        }

        public int HoverPeakThreshold2
        {
            get { return _hoverPeakThreshold2; }
            set
            {
                if (_hoverPeakThreshold2 == value)
                {
                    return;
                }
                _hoverPeakThreshold2 = value;
                OnPropertyChanged("HoverPeakThreshold2");
                UpdateText();
            }
        }

        public int HoverPeakThreshold3
        {
            get { return _hoverPeakThreshold3; }
            set
            {
                if (_hoverPeakThreshold3 == value)
                {
                    return;
                }
                _hoverPeakThreshold3 = value;
                OnPropertyChanged("HoverPeakThreshold3");
                UpdateText();
            }
        }

        public int HoverPeakThreshold4
        {
            get { return _hoverPeakThreshold4; }
            set
            {
                if (_hoverPeakThreshold4 == value)
                {
                    return;
                }
                _hoverPeakThreshold4 = value;
                OnPropertyChanged("HoverPeakThreshold4");
                UpdateText();
            }
        }

        public int HoverPeakThreshold5
        {
            get { return _hoverPeakThreshold5; }
            set
            {
                if (_hoverPeakThreshold5 == value)
                {
                    return;
                }
                _hoverPeakThreshold5 = value;
                OnPropertyChanged("HoverPeakThreshold5");
                UpdateText();
            }
        }

        public int HoverPeakThreshold6
        {
            get { return _hoverPeakThreshold6; }
            set
            {
                if (_hoverPeakThreshold6 == value)
                {
                    return;
                }
                _hoverPeakThreshold6 = value;
                OnPropertyChanged("HoverPeakThreshold6");
                UpdateText();
            }
        }

        public int HoverPeakThreshold7
        {
            get { return _hoverPeakThreshold7; }
            set
            {
                if (_hoverPeakThreshold7 == value)
                {
                    return;
                }
                _hoverPeakThreshold7 = value;
                OnPropertyChanged("HoverPeakThreshold7");
                UpdateText();
            }
        }

        public int HoverPeakThreshold8
        {
            get { return _hoverPeakThreshold8; }
            set
            {
                if (_hoverPeakThreshold8 == value)
                {
                    return;
                }
                _hoverPeakThreshold8 = value;
                OnPropertyChanged("HoverPeakThreshold8");
                UpdateText();
            }
        }

        public int HoverPeakThreshold9
        {
            get { return _hoverPeakThreshold9; }
            set
            {
                if (_hoverPeakThreshold9 == value)
                {
                    return;
                }
                _hoverPeakThreshold9 = value;
                OnPropertyChanged("HoverPeakThreshold9");
                UpdateText();
            }
        }

        public int HoverLiftPeakThreshold0
        {
            get { return _hoverLiftPeakThreshold0; }
            set
            {
                if (_hoverLiftPeakThreshold0 == value)
                {
                    return;
                }
                _hoverLiftPeakThreshold0 = value;
                OnPropertyChanged("HoverLiftPeakThreshold0");
                UpdateText();
            }
        }

        public int HoverLiftPeakThreshold1
        {
            get { return _hoverLiftPeakThreshold1; }
            set
            {
                if (_hoverLiftPeakThreshold1 == value)
                {
                    return;
                }
                _hoverLiftPeakThreshold1 = value;
                OnPropertyChanged("HoverLiftPeakThreshold1");
                UpdateText();
            }
        }

        public int HoverLiftPeakThreshold2
        {
            get { return _hoverLiftPeakThreshold2; }
            set
            {
                if (_hoverLiftPeakThreshold2 == value)
                {
                    return;
                }
                _hoverLiftPeakThreshold2 = value;
                OnPropertyChanged("HoverLiftPeakThreshold2");
                UpdateText();
            }
        }

        public int HoverLiftPeakThreshold3
        {
            get { return _hoverLiftPeakThreshold3; }
            set
            {
                if (_hoverLiftPeakThreshold3 == value)
                {
                    return;
                }
                _hoverLiftPeakThreshold3 = value;
                OnPropertyChanged("HoverLiftPeakThreshold3");
                UpdateText();
            }
        }

        public int HoverLiftPeakThreshold4
        {
            get { return _hoverLiftPeakThreshold4; }
            set
            {
                if (_hoverLiftPeakThreshold4 == value)
                {
                    return;
                }
                _hoverLiftPeakThreshold4 = value;
                OnPropertyChanged("HoverLiftPeakThreshold4");
                UpdateText();
            }
        }

        public int HoverLiftPeakThreshold5
        {
            get { return _hoverLiftPeakThreshold5; }
            set
            {
                if (_hoverLiftPeakThreshold5 == value)
                {
                    return;
                }
                _hoverLiftPeakThreshold5 = value;
                OnPropertyChanged("HoverLiftPeakThreshold5");
                UpdateText();
            }
        }

        public int HoverLiftPeakThreshold6
        {
            get { return _hoverLiftPeakThreshold6; }
            set
            {
                if (_hoverLiftPeakThreshold6 == value)
                {
                    return;
                }
                _hoverLiftPeakThreshold6 = value;
                OnPropertyChanged("HoverLiftPeakThreshold6");
                UpdateText();
            }
        }

        public int HoverLiftPeakThreshold7
        {
            get { return _hoverLiftPeakThreshold7; }
            set
            {
                if (_hoverLiftPeakThreshold7 == value)
                {
                    return;
                }
                _hoverLiftPeakThreshold7 = value;
                OnPropertyChanged("HoverLiftPeakThreshold7");
                UpdateText();
            }
        }

        public int HoverLiftPeakThreshold8
        {
            get { return _hoverLiftPeakThreshold8; }
            set
            {
                if (_hoverLiftPeakThreshold8 == value)
                {
                    return;
                }
                _hoverLiftPeakThreshold8 = value;
                OnPropertyChanged("HoverLiftPeakThreshold8");
                UpdateText();
            }
        }

        public int HoverLiftPeakThreshold9
        {
            get { return _hoverLiftPeakThreshold9; }
            set
            {
                if (_hoverLiftPeakThreshold9 == value)
                {
                    return;
                }
                _hoverLiftPeakThreshold9 = value;
                OnPropertyChanged("HoverLiftPeakThreshold9");
                UpdateText();
            }
        }

        public int ThresholdMaximum
        {
            get { return _thresholdMaximum; }
            set
            {
                if (_thresholdMaximum == value)
                {
                    return;
                }
                _thresholdMaximum = value;
                OnPropertyChanged("ThresholdMaximum");
                UpdateText();
            }
        }

        public int DebounceCleanIgnoreFrames
        {
            get { return _debounceCleanIgnoreFrames; }
            set
            {
                if (_debounceCleanIgnoreFrames == value)
                {
                    return;
                }
                _debounceCleanIgnoreFrames = value;
                OnPropertyChanged("DebounceCleanIgnoreFrames");
                UpdateText();
            }
        }

        /// <summary>
        /// Distinct from the inherited ThresholdNoiseMaximum: Encode reads only this one, and Clone
        /// copies the two independently, so they can hold different values.
        /// </summary>
        public int NoiseThresholdMaximum
        {
            get { return _noiseThresholdMaximum; }
            set
            {
                if (_noiseThresholdMaximum == value)
                {
                    return;
                }
                _noiseThresholdMaximum = value;
                OnPropertyChanged("NoiseThresholdMaximum");
                UpdateText();
            }
        }

        /// <summary>
        /// Distinct from the inherited ThresholdNoiseMinimum; this is the value Encode writes,
        /// narrowed to 16 bits.
        /// </summary>
        public int NoiseThresholdMinimum
        {
            get { return _noiseThresholdMinimum; }
            set
            {
                if (_noiseThresholdMinimum == value)
                {
                    return;
                }
                _noiseThresholdMinimum = value;
                OnPropertyChanged("NoiseThresholdMinimum");
                UpdateText();
            }
        }

        public int DebounceThreshold
        {
            get { return _debounceThreshold; }
            set
            {
                if (_debounceThreshold == value)
                {
                    return;
                }
                _debounceThreshold = value;
                OnPropertyChanged("DebounceThreshold");
                UpdateText();
            }
        }

        /// <summary>
        /// Encoded right after the inherited DeBouncingThreshold and before
        /// DebounceCleanIgnoreFrames.
        /// </summary>
        public int DebounceIgnoreFrames
        {
            get { return _debounceIgnoreFrames; }
            set
            {
                if (_debounceIgnoreFrames == value)
                {
                    return;
                }
                _debounceIgnoreFrames = value;
                OnPropertyChanged("DebounceIgnoreFrames");
                UpdateText();
            }
        }

        public int MaximumThresholdOffset
        {
            get { return _maximumThresholdOffset; }
            set
            {
                if (_maximumThresholdOffset == value)
                {
                    return;
                }
                _maximumThresholdOffset = value;
                OnPropertyChanged("MaximumThresholdOffset");
                UpdateText();
            }
        }

        public int MaximumThresholdSlope
        {
            get { return _maximumThresholdSlope; }
            set
            {
                if (_maximumThresholdSlope == value)
                {
                    return;
                }
                _maximumThresholdSlope = value;
                OnPropertyChanged("MaximumThresholdSlope");
                UpdateText();
            }
        }

        /// <summary>
        /// Hides the base RefConfig by name while sharing _refConfig. The getter returns null when
        /// the stored reference is a PrivateConfigBase of another type. Code holding a
        /// PrivateConfigBase-typed variable still reaches the base property.
        /// </summary>
        [XmlIgnore]
        public new PrivateConfigTC800P13 RefConfig
        {
            get { return _refConfig as PrivateConfigTC800P13; }
            set
            {
                if (!ReferenceEquals(_refConfig, value))
                {
                    _refConfig = value;
                    OnPropertyChanged("RefConfig");
                }
            }
        }

        public override void SetReference(ConfigBase config)
        {
            // The base step runs first, then the typed one. For a PrivateConfigTC800P13 both store
            // the same reference, so the second call changes nothing. For another
            // PrivateConfigBase the base stores it and the second call replaces it with null, so
            // the net result is no reference.
            base.SetReference(config);
            RefConfig = config as PrivateConfigTC800P13; 
        }

        public override bool Decode(List<Byte> buffer)
        {
            // Always logs an error and returns false, leaving every value unchanged; this type is
            // not filled through Decode.
            var ret = false;
            Logger.AddError("Failed to decode PrivateConfigTC800P13: wrong function to call");
            return ret;
        }

        public override List<Byte> Encode()
        {
            try
            {
                // The write order below is the byte layout; moving, adding or removing a line
                // shifts every later value and changes the checksum.
                var writer = new ByteBufferWriter();
                writer.Write(TouchThresholdNegative);
                writer.Write(BaselineThresholdPositive);
                writer.Write(BaselineThresholdNegative);
                // FingerEnergyMinimum, ThresholdEdgeMaximum and DeBouncingThreshold are inherited
                // short values, unlike the int properties of this class; the static type of each
                // argument decides which Write overload handles it.
                writer.Write(FingerEnergyMinimum);
                writer.Write(HoverPeakThreshold0);
                writer.Write(HoverPeakThreshold1);
                writer.Write(HoverPeakThreshold2);
                writer.Write(HoverPeakThreshold3);
                writer.Write(HoverPeakThreshold4);
                writer.Write(HoverPeakThreshold5);
                writer.Write(HoverPeakThreshold6);
                writer.Write(HoverPeakThreshold7);
                writer.Write(HoverPeakThreshold8);
                writer.Write(HoverPeakThreshold9);
                writer.Write(HoverLiftPeakThreshold0);
                writer.Write(HoverLiftPeakThreshold1);
                writer.Write(HoverLiftPeakThreshold2);
                writer.Write(HoverLiftPeakThreshold3);
                writer.Write(HoverLiftPeakThreshold4);
                writer.Write(HoverLiftPeakThreshold5);
                writer.Write(HoverLiftPeakThreshold6);
                writer.Write(HoverLiftPeakThreshold7);
                writer.Write(HoverLiftPeakThreshold8);
                writer.Write(HoverLiftPeakThreshold9);
                // Noise minimum and maximum come from NoiseThresholdMinimum and
                // NoiseThresholdMaximum, which the device read fills, written as 16-bit values.
                writer.Write((short)NoiseThresholdMinimum);
                // In the default unchecked context each cast keeps only the low 16 bits, so 70000
                // is written as 4464; under checked arithmetic it would throw instead, and Encode
                // would return null.
                writer.Write((short)NoiseThresholdMaximum);
                writer.Write(ThresholdMaximum);
                writer.Write(ThresholdEdgeMaximum);
                writer.Write(DeBouncingThreshold);
                writer.Write(DebounceIgnoreFrames);
                writer.Write(DebounceCleanIgnoreFrames);
                writer.Write(MaximumThresholdOffset);
                writer.Write(MaximumThresholdSlope);

                // The checksum is taken over everything written so far, so it covers the fields
                // but not itself, and it is then appended as the last value; CheckSum on this
                // object is updated as a side effect.
                var buffer = writer.Buffer;
                CheckSum = XMatrix.CalculateChecksum(buffer);
                writer.Write(CheckSum);

                return writer.Buffer;
            }
            catch (Exception ex)
            {
                // Any exception from the writer or the checksum ends in a logged error and a null
                // result, so callers have to check for null before using the bytes.
                Logger.AddError("Failed to encode PrivateConfigTC800P13: {0}", ex.Message);
                return null;
            }

        }

        public override void Clone(ConfigBase config)
        {
            try
            {
                // Set before base.Clone so the base setters also run under the batch flag. The
                // finally block clears it and calls UpdateText once, even when copying throws
                // partway through.
                IsBatchUpdate = true;
                base.Clone(config);

                // If config is a PrivateConfigBase of another type, base.Clone has already copied
                // the base values and stored the reference, and the values below stay as they
                // were; null or an unrelated type changes nothing.
                var ts = config as PrivateConfigTC800P13;

                if (null != ts)
                {
                    // This is the same reference base.Clone already stored, so the assignment
                    // raises no second change event.
                    RefConfig = ts;

                    // Clone Public Property
                    TouchThresholdNegative = ts.TouchThresholdNegative;
                    BaselineThresholdPositive = ts.BaselineThresholdPositive;
                    BaselineThresholdNegative = ts.BaselineThresholdNegative;
                    HoverPeakThreshold0 = ts.HoverPeakThreshold0;
                    HoverPeakThreshold1 = ts.HoverPeakThreshold1;
                    HoverPeakThreshold2 = ts.HoverPeakThreshold2;
                    HoverPeakThreshold3 = ts.HoverPeakThreshold3;
                    HoverPeakThreshold4 = ts.HoverPeakThreshold4;
                    HoverPeakThreshold5 = ts.HoverPeakThreshold5;
                    HoverPeakThreshold6 = ts.HoverPeakThreshold6;
                    HoverPeakThreshold7 = ts.HoverPeakThreshold7;
                    HoverPeakThreshold8 = ts.HoverPeakThreshold8;
                    HoverPeakThreshold9 = ts.HoverPeakThreshold9;
                    HoverLiftPeakThreshold0 = ts.HoverLiftPeakThreshold0;
                    HoverLiftPeakThreshold1 = ts.HoverLiftPeakThreshold1;
                    HoverLiftPeakThreshold2 = ts.HoverLiftPeakThreshold2;
                    HoverLiftPeakThreshold3 = ts.HoverLiftPeakThreshold3;
                    HoverLiftPeakThreshold4 = ts.HoverLiftPeakThreshold4;
                    HoverLiftPeakThreshold5 = ts.HoverLiftPeakThreshold5;
                    HoverLiftPeakThreshold6 = ts.HoverLiftPeakThreshold6;
                    HoverLiftPeakThreshold7 = ts.HoverLiftPeakThreshold7;
                    HoverLiftPeakThreshold8 = ts.HoverLiftPeakThreshold8;
                    HoverLiftPeakThreshold9 = ts.HoverLiftPeakThreshold9;
                    NoiseThresholdMinimum = ts.NoiseThresholdMinimum;
                    NoiseThresholdMaximum = ts.NoiseThresholdMaximum;
                    ThresholdMaximum = ts.ThresholdMaximum;
                    // Already copied by base.Clone, so this second assignment finds an equal value
                    // and returns early.
                    ThresholdEdgeMaximum = ts.ThresholdEdgeMaximum;
                    // Copies this class's DebounceThreshold; the inherited DeBouncingThreshold,
                    // the one Encode writes, was already copied by base.Clone.
                    DebounceThreshold = ts.DebounceThreshold;
                    DebounceIgnoreFrames = ts.DebounceIgnoreFrames;
                    DebounceCleanIgnoreFrames = ts.DebounceCleanIgnoreFrames;
                    MaximumThresholdOffset = ts.MaximumThresholdOffset;
                    MaximumThresholdSlope = ts.MaximumThresholdSlope;
                }
            }
            catch (Exception e)
            {
                Logger.AddError("Failed to clone PrivateConfigTC800P13: {0}", e.Message);
            }
            finally
            {
                IsBatchUpdate = false;
                UpdateText();
            }
        }

        public override void Clear()
        {
            try
            {
                // As in Clone, the flag spans base.Clear as well, and UpdateText runs once in the
                // finally block after all values are zeroed.
                IsBatchUpdate = true;
                // Zeroes the inherited values and the checksum and sets the scan cycle to Cycles8
                // before the local values are zeroed.
                base.Clear();

                // The three values that start nonzero also go to 0 here; RefConfig is not touched.
                TouchThresholdNegative = (0);
                BaselineThresholdPositive = (0);
                BaselineThresholdNegative = (0);
                HoverPeakThreshold0 = (0);
                HoverPeakThreshold1 = (0);
                HoverPeakThreshold2 = (0);
                HoverPeakThreshold3 = (0);
                HoverPeakThreshold4 = (0);
                HoverPeakThreshold5 = (0);
                HoverPeakThreshold6 = (0);
                HoverPeakThreshold7 = (0);
                HoverPeakThreshold8 = (0);
                HoverPeakThreshold9 = (0);
                HoverLiftPeakThreshold0 = (0);
                HoverLiftPeakThreshold1 = (0);
                HoverLiftPeakThreshold2 = (0);
                HoverLiftPeakThreshold3 = (0);
                HoverLiftPeakThreshold4 = (0);
                HoverLiftPeakThreshold5 = (0);
                HoverLiftPeakThreshold6 = (0);
                HoverLiftPeakThreshold7 = (0);
                HoverLiftPeakThreshold8 = (0);
                HoverLiftPeakThreshold9 = (0);
                NoiseThresholdMinimum = (0);
                NoiseThresholdMaximum = (0);
                ThresholdMaximum = (0);
                // Already zeroed by base.Clear, so this assignment returns early.
                ThresholdEdgeMaximum = (0);
                DebounceThreshold = (0);
                DebounceIgnoreFrames = (0);
                DebounceCleanIgnoreFrames = (0);
                MaximumThresholdOffset = (0);
                MaximumThresholdSlope = (0);
            }
            catch (Exception e)
            {
                Logger.AddError("Failed to clone PrivateConfigTC800P13: {0}", e.Message);
            }
            finally
            {
                IsBatchUpdate = false;
                UpdateText();
            }
        }
    }
}
