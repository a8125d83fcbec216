/*
 * Holds one device's private touch-tuning settings as observable integer properties, and turns
 * them into a checksummed byte buffer to send out. Every property setter ignores an unchanged
 * value; otherwise it raises a change notification for that property and refreshes the shared text
 * through UpdateText. Encode writes the values in a fixed order, then appends a checksum computed
 * over the bytes written so far. Clone and Clear raise the inherited IsBatchUpdate flag, let the
 * base type handle its own members, assign each member of this type, and lower the flag with one
 * UpdateText call in their finally blocks. RefConfig keeps a typed view of the reference
 * configuration held in the base field _refConfig.
 */
using Shared;

namespace TouchController
{
    /// <summary>
    /// Adds these thresholds to the common private configuration; the inherited members used below
    /// (FingerEnergyMinimum, ThresholdEdgeMaximum, DeBouncingThreshold, CheckSum, IsBatchUpdate,
    /// _refConfig) come from the base type.
    /// </summary>
    public class PrivateConfigMax11945P12 : PrivateConfigBase
    {
        /// <summary>
        /// A new instance starts at 300, 80 and 200 for these three fields, while Clear later sets
        /// all three to 0, so clearing does not restore these starting values.
        /// </summary>
        private int _touchThresholdNegative = 300;
        private int _baselineThresholdPositive = 80;
        private int _baselineThresholdNegative = 200;
        /// <summary>
        /// Ten hover peak thresholds, indexed 0 to 9, all starting at 0; Encode writes them in
        /// index order.
        /// </summary>
        private int _hoverPeakThreshold0;
        private int _hoverPeakThreshold1;
        private int _hoverPeakThreshold2;
        private int _hoverPeakThreshold3;
        private int _hoverPeakThreshold4;
        private int _hoverPeakThreshold5;
        private int _hoverPeakThreshold6;
        private int _hoverPeakThreshold7;
        private int _hoverPeakThreshold8;
        private int _hoverPeakThreshold9;
        /// <summary>
        /// Ten hover lift thresholds, indexed 0 to 9, all starting at 0; in the encoded buffer they
        /// follow all ten hover peak values.
        /// </summary>
        private int _hoverLiftPeakThreshold0;
        private int _hoverLiftPeakThreshold1;
        private int _hoverLiftPeakThreshold2;
        private int _hoverLiftPeakThreshold3;
        private int _hoverLiftPeakThreshold4;
        private int _hoverLiftPeakThreshold5;
        private int _hoverLiftPeakThreshold6;
        private int _hoverLiftPeakThreshold7;
        private int _hoverLiftPeakThreshold8;
        private int _hoverLiftPeakThreshold9;
        /// <summary>
        /// The minimum and maximum noise thresholds are stored as int but go through a 16-bit cast
        /// when encoded.
        /// </summary>
        private int _noiseThresholdMinimum;
        private int _noiseThresholdMaximum;
        private int _thresholdMaximum;
        private int _debounceThreshold;
        private int _debounceIgnoreFrames;
        private int _debounceCleanIgnoreFrames;
        private int _maximumThresholdOffset;
        private int _maximumThresholdSlope;

        
        /// <summary>
        /// Setting the value it already holds (300 on a new instance) returns early, so no
        /// PropertyChanged event and no UpdateText call happen.
        /// </summary>
        public int TouchThresholdNegative
        {
            get => _touchThresholdNegative;
            set
            {
                // Comparing before assigning stops repeated notifications and text refreshes when
                // a binding or Clone writes back an equal value.
                if (_touchThresholdNegative == value)
                {
                    return;
                }
                _touchThresholdNegative = value;
                // The property name is passed as a literal string, so renaming the property
                // requires changing this string to match.
                OnPropertyChanged("TouchThresholdNegative");
                UpdateText();
            }
        }

        /// <summary>
        /// The same guard, notify, refresh pattern applies; a new instance holds 80 here.
        /// </summary>
        public int BaselineThresholdPositive
        {
            get => _baselineThresholdPositive;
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

        /// <summary>
        /// A new instance holds 200 here; Clear sets it to 0.
        /// </summary>
        public int BaselineThresholdNegative
        {
            get => _baselineThresholdNegative;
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
        //HoverPeakThreshold
        public int HoverPeakThreshold0
        {
            // HoverPeakThreshold0 to HoverPeakThreshold9 each pair a getter with a setter that
            // notifies under its own name; each index is separate and none is checked against the
            // others.
            get => _hoverPeakThreshold0;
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
            get => _hoverPeakThreshold1;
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
            get => _hoverPeakThreshold2;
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
            get => _hoverPeakThreshold3;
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
            get => _hoverPeakThreshold4;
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
            get => _hoverPeakThreshold5;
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
            get => _hoverPeakThreshold6;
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
            get => _hoverPeakThreshold7;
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
            get => _hoverPeakThreshold8;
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
            get => _hoverPeakThreshold9;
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

        //HoverLiftPeakThreshold
        public int HoverLiftPeakThreshold0
        {
            // HoverLiftPeakThreshold0 to HoverLiftPeakThreshold9 follow the same pattern, and
            // Encode writes index 0 first.
            get => _hoverLiftPeakThreshold0;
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
            get => _hoverLiftPeakThreshold1;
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
            get => _hoverLiftPeakThreshold2;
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
            get => _hoverLiftPeakThreshold3;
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
            get => _hoverLiftPeakThreshold4;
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
            get => _hoverLiftPeakThreshold5;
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
            get => _hoverLiftPeakThreshold6;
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
            get => _hoverLiftPeakThreshold7;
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
            get => _hoverLiftPeakThreshold8;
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
            get => _hoverLiftPeakThreshold9;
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

        /// <summary>
        /// Encode writes this value right after the two noise thresholds and before the inherited
        /// ThresholdEdgeMaximum.
        /// </summary>
        public int ThresholdMaximum
        {
            get => _thresholdMaximum;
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

        /// <summary>
        /// In the encoded layout this follows DebounceIgnoreFrames and comes before
        /// MaximumThresholdOffset.
        /// </summary>
        public int DebounceCleanIgnoreFrames
        {
            get => _debounceCleanIgnoreFrames;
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
        /// Encode casts this to short, so only values from -32768 to 32767 survive; for example,
        /// 40000 becomes -25536 in the buffer.
        /// </summary>
        public int NoiseThresholdMaximum
        {
            get => _noiseThresholdMaximum;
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
        /// Encode writes this before NoiseThresholdMaximum with the same short cast, so values
        /// outside the 16-bit signed range wrap.
        /// </summary>
        public int NoiseThresholdMinimum
        {
            get => _noiseThresholdMinimum;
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
        /// <summary>
        /// Clone copies this property from the source, and Clear sets it to 0.
        /// </summary>
        public int DebounceThreshold
        {
            get => _debounceThreshold;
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
        /// Encode writes this after the inherited DeBouncingThreshold.
        /// </summary>
        public int DebounceIgnoreFrames
        {
            get => _debounceIgnoreFrames;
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
        /// <summary>
        /// Encode writes this after the two debounce frame counts and before MaximumThresholdSlope.
        /// </summary>
        public int MaximumThresholdOffset
        {
            get => _maximumThresholdOffset;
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

        /// <summary>
        /// This is the last data value Encode writes, so the checksum comes directly after it.
        /// </summary>
        public int MaximumThresholdSlope
        {
            get => _maximumThresholdSlope;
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
        /// XmlIgnore keeps XML serialization from writing or reading this link, so a deserialized
        /// object has no reference until SetReference or Clone sets one.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public PrivateConfigMax11945P12 RefConfig
        {
            // Uses an as cast on the base field, so the getter returns null when the stored
            // reference is null or of another configuration type.
            get => (_refConfig as PrivateConfigMax11945P12);
            set
            {
                // Notifies only when the stored reference changes; assigning the same object again
                // has no effect, and unlike the other setters this one does not call UpdateText.
                if (_refConfig != value)
                {
                    _refConfig = value;
                    OnPropertyChanged("RefConfig");
                }
            }
        }
        /// <summary>
        /// Lets the base type record the reference first, then stores the typed view through
        /// RefConfig.
        /// </summary>
        public override void SetReference(ConfigBase config)
        {
            base.SetReference(config);
            // If config is another type or null, the cast gives null, and the setter then clears
            // _refConfig whenever it held something.
            RefConfig = (config as PrivateConfigMax11945P12);
        }

        /// <summary>
        /// This type cannot be filled from a byte buffer through Decode: it leaves every property
        /// unchanged, logs an error and always returns false.
        /// </summary>
        public override bool Decode(System.Collections.Generic.List<byte> buffer)
        {
            var result = false;
            Logger.AddError("Failed to decode PrivateConfigMax11945P12: wrong function to call");
            return result;
        }
              


        /// <summary>
        /// Builds the outgoing buffer in a fixed order; any reordering or inserted field changes
        /// the position of every later value and of the checksum.
        /// </summary>
        public override System.Collections.Generic.List<byte> Encode()
        {
            try
            {
                // A fresh writer per call means the returned buffer holds only this encoding, with
                // nothing left over from earlier calls.
                ByteBufferWriter writer = new ByteBufferWriter();
                // Fixed order: the three touch and baseline thresholds, FingerEnergyMinimum, ten
                // hover peaks, ten hover lifts, two noise limits, the maximum thresholds, debounce
                // values, offset and slope, then the checksum.
                writer.Write(TouchThresholdNegative);
                writer.Write(BaselineThresholdPositive);
                writer.Write(BaselineThresholdNegative);
                // FingerEnergyMinimum is an inherited member that Clone and Clear here do not
                // assign; it sits between BaselineThresholdNegative and HoverPeakThreshold0 in the
                // buffer.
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
                // The noise thresholds are the ones the device read fills, written as 16-bit values.
                // ThresholdEdgeMaximum and DeBouncingThreshold are base-type members, which the
                // device read fills and Clone and Clear set through the base type.
                writer.Write((short)NoiseThresholdMinimum);
                // The short cast selects the writer's 16-bit overload rather than the int one used
                // for the surrounding values.
                writer.Write((short)NoiseThresholdMaximum);
                writer.Write(ThresholdMaximum);
                // ThresholdEdgeMaximum comes from the base type and sits between ThresholdMaximum
                // and DeBouncingThreshold.
                writer.Write(ThresholdEdgeMaximum);
                writer.Write(DeBouncingThreshold);
                writer.Write(DebounceIgnoreFrames);
                writer.Write(DebounceCleanIgnoreFrames);
                writer.Write(MaximumThresholdOffset);
                writer.Write(MaximumThresholdSlope);
                // The writer's buffer is read at this point, so the checksum covers only the data
                // values and not the checksum field itself.
                var temp = writer.Buffer;
                // Storing the result in CheckSum leaves the object holding the checksum of its
                // latest successful encoding, even for callers that discard the returned list.
                CheckSum = XMatrix.CalculateChecksum(temp);
                // Appending the checksum after computing it means a receiver can recompute over
                // every byte except this trailing field and compare the two.
                writer.Write(CheckSum);
                return writer.Buffer;
            }
            catch (System.Exception ex)
            {
                // Any exception from the writer or the checksum call is logged with its message
                // only, and the method then returns null.
                Logger.AddError("Failed to encode PrivateConfigMax11945P12: {0}", ex.Message);
            }
            // Callers must handle null as the failure result, since no partial buffer is returned.
            return null;
        }

        /// <summary>
        /// Copies another configuration into this one: the base type copies its members, then each
        /// member of this type is assigned through its setter.
        /// </summary>
        public override void Clone(ConfigBase config)
        {
            try
            {
                // The flag stays raised while base.Clone and every setter below run, and the
                // finally block always lowers it.
                IsBatchUpdate = true;
                // Runs before the type check, so a source of another configuration type still
                // updates the base members while this type's values stay as they were.
                base.Clone(config);
                // The pattern match also fails on a null config, which skips the copy for this
                // type's members.
                if (config is PrivateConfigMax11945P12 temp)
                {
                    // Making the source the reference means RefConfig points at the object copied
                    // from, replacing any earlier reference.
                    RefConfig = temp;

                    TouchThresholdNegative = temp.TouchThresholdNegative;
                    BaselineThresholdPositive = temp.BaselineThresholdPositive;
                    BaselineThresholdNegative = temp.BaselineThresholdNegative;
                    HoverPeakThreshold0 = temp.HoverPeakThreshold0;
                    HoverPeakThreshold1 = temp.HoverPeakThreshold1;
                    HoverPeakThreshold2 = temp.HoverPeakThreshold2;
                    HoverPeakThreshold3 = temp.HoverPeakThreshold3;
                    HoverPeakThreshold4 = temp.HoverPeakThreshold4;
                    HoverPeakThreshold5 = temp.HoverPeakThreshold5;
                    HoverPeakThreshold6 = temp.HoverPeakThreshold6;
                    HoverPeakThreshold7 = temp.HoverPeakThreshold7;
                    HoverPeakThreshold8 = temp.HoverPeakThreshold8;
                    HoverPeakThreshold9 = temp.HoverPeakThreshold9;
                    HoverLiftPeakThreshold0 = temp.HoverLiftPeakThreshold0;
                    HoverLiftPeakThreshold1 = temp.HoverLiftPeakThreshold1;
                    HoverLiftPeakThreshold2 = temp.HoverLiftPeakThreshold2;
                    HoverLiftPeakThreshold3 = temp.HoverLiftPeakThreshold3;
                    HoverLiftPeakThreshold4 = temp.HoverLiftPeakThreshold4;
                    HoverLiftPeakThreshold5 = temp.HoverLiftPeakThreshold5;
                    HoverLiftPeakThreshold6 = temp.HoverLiftPeakThreshold6;
                    HoverLiftPeakThreshold7 = temp.HoverLiftPeakThreshold7;
                    HoverLiftPeakThreshold8 = temp.HoverLiftPeakThreshold8;
                    HoverLiftPeakThreshold9 = temp.HoverLiftPeakThreshold9;

                    // Assigning through the setters means that each member whose value differs
                    // raises its own change notification while the batch flag is set.
                    NoiseThresholdMinimum = temp.NoiseThresholdMinimum;
                    NoiseThresholdMaximum = temp.NoiseThresholdMaximum;
                    ThresholdMaximum = temp.ThresholdMaximum;
                    ThresholdEdgeMaximum = temp.ThresholdEdgeMaximum;
                    DebounceThreshold = temp.DebounceThreshold;
                    DebounceIgnoreFrames = temp.DebounceIgnoreFrames;
                    DebounceCleanIgnoreFrames = temp.DebounceCleanIgnoreFrames;
                    MaximumThresholdOffset = temp.MaximumThresholdOffset;
                    MaximumThresholdSlope = temp.MaximumThresholdSlope;
                }
            }
            catch (System.Exception ex)
            {
                Logger.AddError("Failed to clone PrivateConfigMax11945P12: {0}", ex.Message);
            }
            finally
            {
                // Lowering the flag before the single UpdateText call lets the text reflect the
                // final state, even when an exception stopped the copy part way.
                IsBatchUpdate = false;
                UpdateText();
            }
        }

        /// <summary>
        /// Resets the base members through base.Clear, then sets every member of this type that
        /// Clone copies to 0, inside the same batch flag pattern.
        /// </summary>
        public override void Clear()
        {
            try
            {
                // Raised before base.Clear so both the base reset and the assignments below run
                // with the flag set.
                IsBatchUpdate = true;
                base.Clear();

                // Zero is used here even for the three fields that a new instance starts at 300,
                // 80 and 200, so a cleared object differs from a new one.
                TouchThresholdNegative = 0;
                BaselineThresholdPositive = 0;
                BaselineThresholdNegative = 0;
                HoverPeakThreshold0 = 0;
                HoverPeakThreshold1 = 0;
                HoverPeakThreshold2 = 0;
                HoverPeakThreshold3 = 0;
                HoverPeakThreshold4 = 0;
                HoverPeakThreshold5 = 0;
                HoverPeakThreshold6 = 0;
                HoverPeakThreshold7 = 0;
                HoverPeakThreshold8 = 0;
                HoverPeakThreshold9 = 0;
                HoverLiftPeakThreshold0 = 0;
                HoverLiftPeakThreshold1 = 0;
                HoverLiftPeakThreshold2 = 0;
                HoverLiftPeakThreshold3 = 0;
                HoverLiftPeakThreshold4 = 0;
                HoverLiftPeakThreshold5 = 0;
                HoverLiftPeakThreshold6 = 0;
                HoverLiftPeakThreshold7 = 0;
                HoverLiftPeakThreshold8 = 0;
                HoverLiftPeakThreshold9 = 0;

                // ThresholdEdgeMaximum is inherited but also zeroed here after base.Clear has run.
                NoiseThresholdMinimum = 0;
                NoiseThresholdMaximum = 0;
                ThresholdMaximum = 0;
                ThresholdEdgeMaximum = 0;
                DebounceThreshold = 0;
                DebounceIgnoreFrames = 0;
                DebounceCleanIgnoreFrames = 0;
                MaximumThresholdOffset = 0;
                MaximumThresholdSlope = 0;
            }
            catch (System.Exception ex)
            {
                Logger.AddError("Failed to clone PrivateConfigMax11945P12: {0}", ex.Message);
            }
            finally
            {
                // As in Clone, the flag is lowered and the text refreshed once, whether or not any
                // assignment threw.
                IsBatchUpdate = false;
                UpdateText();
            }
        }
    }
}
