/*
 * Holds one set of numeric touch-tuning parameters as change-notifying properties, and can
 * serialize them into a byte list, copy them from another instance, or zero them. Every property
 * setter returns early when the value is unchanged; otherwise it stores the value, raises a
 * property-changed notification and calls UpdateText. Encode writes the values in one fixed order
 * and ends with a checksum calculated over the bytes written before it. Clone and Clear set
 * IsBatchUpdate before their run of setter calls and reset it in a finally block, which then calls
 * UpdateText once. Decode does not read anything: it always logs an error and returns false.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Shared;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace TouchController
{
    /// <summary>
    /// A configuration type whose public int properties feed Encode, Clone and Clear; any property
    /// added here must also be added to those three methods in a matching position.
    /// </summary>
    public class PrivateConfigMax11925P11 : PrivateConfigBase
    {
        /// <summary>
        /// Only these three fields have non-zero initial values (300, 80 and 200); Clear sets them
        /// to 0, not back to these values.
        /// </summary>
        private int _touchThresholdNegative = 300; 
        private int _baselineThresholdPositive = 80;
        private int _baselineThresholdNegative = 200;
        /// <summary>
        /// Ten per-index hover peak thresholds, starting at 0 until set or cloned; Encode writes
        /// them in ascending index order.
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
        /// Ten per-index hover lift thresholds, written by Encode right after the ten hover peak
        /// values in the same ascending order.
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
        /// The two noise limits are stored as int but Encode narrows them to short, so only values
        /// from -32768 to 32767 survive the round trip unchanged.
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
        /// Every property in this class follows the same setter pattern: an unchanged value returns
        /// early with no notification and no UpdateText call, so assigning the same number
        /// repeatedly has no side effects.
        /// </summary>
        public int TouchThresholdNegative
        {
            get { return _touchThresholdNegative; }
            set
            {
                if (_touchThresholdNegative == value)
                    return;

                // The field is stored before OnPropertyChanged runs, so handlers that read the
                // property already see the new value.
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
                    return;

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
                    return;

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
                    return;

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
                    return;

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
                    return;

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
                    return;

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
                    return;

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
                    return;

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
                    return;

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
                    return;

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
                    return;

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
                    return;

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
                    return;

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
                    return;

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
                    return;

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
                    return;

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
                    return;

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
                    return;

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
                    return;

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
                    return;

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
                    return;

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
                    return;

                _hoverLiftPeakThreshold9 = value;
                OnPropertyChanged("HoverLiftPeakThreshold9");
                UpdateText();
            }
        }

        /// <summary>
        /// ThresholdMaximum is encoded after the two short noise values and before
        /// ThresholdEdgeMaximum.
        /// </summary>
        public int ThresholdMaximum
        {
            get { return _thresholdMaximum; }
            set
            {
                if (_thresholdMaximum == value)
                    return;

                _thresholdMaximum = value;
                OnPropertyChanged("ThresholdMaximum");
                UpdateText();
            }
        }

        /// <summary>
        /// DebounceCleanIgnoreFrames is declared here out of encode order; in the byte layout it
        /// follows DebounceIgnoreFrames.
        /// </summary>
        public int DebounceCleanIgnoreFrames
        {
            get { return _debounceCleanIgnoreFrames; }
            set
            {
                if (_debounceCleanIgnoreFrames == value)
                    return;

                _debounceCleanIgnoreFrames = value;
                OnPropertyChanged("DebounceCleanIgnoreFrames");
                UpdateText();
            }
        }

        public int NoiseThresholdMaximum
        {
            get { return _noiseThresholdMaximum; }
            set
            {
                if (_noiseThresholdMaximum == value)
                    return;

                _noiseThresholdMaximum = value;
                OnPropertyChanged("NoiseThresholdMaximum");
                UpdateText();
            }
        }

        public int NoiseThresholdMinimum
        {
            get { return _noiseThresholdMinimum; }
            set
            {
                if (_noiseThresholdMinimum == value)
                    return;

                _noiseThresholdMinimum = value;
                OnPropertyChanged("NoiseThresholdMinimum");
                UpdateText();
            }
        }

        /// <summary>
        /// Clone copies and Clear zeroes this property, but Encode writes the DeBouncingThreshold
        /// property in its slot instead.
        /// </summary>
        public int DebounceThreshold
        {
            get { return _debounceThreshold; }
            set
            {
                if (_debounceThreshold == value)
                    return;

                _debounceThreshold = value;
                OnPropertyChanged("DebounceThreshold");
                UpdateText();
            }
        }

        public int DebounceIgnoreFrames
        {
            get { return _debounceIgnoreFrames; }
            set
            {
                if (_debounceIgnoreFrames == value)
                    return;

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
                    return;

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
                    return;

                _maximumThresholdSlope = value;
                OnPropertyChanged("MaximumThresholdSlope");
                UpdateText();
            }
        }

        /// <summary>
        /// XmlIgnore keeps the reference link out of XML serialization; it is rebuilt at run time
        /// through SetReference or Clone.
        /// </summary>
        [XmlIgnore]
        public PrivateConfigMax11925P11 RefConfig
        {
            // The 'as' cast returns null when the stored reference is some other config type, so
            // callers must allow for a null RefConfig.
            get { return _refConfig as PrivateConfigMax11925P11; }
            set
            {
                // Only an actual change of reference raises the RefConfig notification; this
                // setter does not call UpdateText.
                if (_refConfig != value)
                {
                    _refConfig = value;
                    OnPropertyChanged("RefConfig");
                }
            }
        }

        /// <summary>
        /// The base implementation runs first, and then the typed reference is set from the same
        /// object.
        /// </summary>
        public override void SetReference(ConfigBase config)
        {
            base.SetReference(config);

            // When config is not a PrivateConfigMax11925P11, or is null, the 'as' cast makes
            // RefConfig null.
            RefConfig = config as PrivateConfigMax11925P11;
        }
        
        /// <summary>
        /// No bytes are read and no property changes: every call logs the same error and returns
        /// false, so callers checking the result always see failure for this type.
        /// </summary>
        public override bool Decode(List<byte> buffer)
        {

            bool res = false;
            Logger.AddError("Failed to decode PrivateConfigMax11925P11: wrong function to call");

            return res;
        }

        /// <summary>
        /// The byte layout is positional with no field tags, so any reader must consume the values
        /// in exactly this order. On any exception the error is logged and null is returned instead
        /// of a partial buffer.
        /// </summary>
        public override List<byte> Encode()
        {
            try
            {

                // A fresh writer is used on every call, so repeated Encode calls do not accumulate
                // bytes from earlier runs.
                ByteBufferWriter udfb = new ByteBufferWriter();
                udfb.Write(TouchThresholdNegative);
                udfb.Write(BaselineThresholdPositive);
                udfb.Write(BaselineThresholdNegative);
                // FingerEnergyMinimum goes between the baseline thresholds and the hover peaks,
                // although this class neither copies it in Clone nor clears it in Clear.
                udfb.Write(FingerEnergyMinimum);
                udfb.Write(HoverPeakThreshold0);
                udfb.Write(HoverPeakThreshold1);
                udfb.Write(HoverPeakThreshold2);
                udfb.Write(HoverPeakThreshold3);
                udfb.Write(HoverPeakThreshold4);
                udfb.Write(HoverPeakThreshold5);
                udfb.Write(HoverPeakThreshold6);
                udfb.Write(HoverPeakThreshold7);
                udfb.Write(HoverPeakThreshold8);
                udfb.Write(HoverPeakThreshold9);
                udfb.Write(HoverLiftPeakThreshold0);
                udfb.Write(HoverLiftPeakThreshold1);
                udfb.Write(HoverLiftPeakThreshold2);
                udfb.Write(HoverLiftPeakThreshold3);
                udfb.Write(HoverLiftPeakThreshold4);
                udfb.Write(HoverLiftPeakThreshold5);
                udfb.Write(HoverLiftPeakThreshold6);
                udfb.Write(HoverLiftPeakThreshold7);
                udfb.Write(HoverLiftPeakThreshold8);
                udfb.Write(HoverLiftPeakThreshold9);
                // The short casts select the short overload of Write and are unchecked, so
                // out-of-range values wrap; for example, 70000 becomes 70000 - 65536 = 4464.
                udfb.Write((short)NoiseThresholdMinimum);
                udfb.Write((short)NoiseThresholdMaximum);
                udfb.Write(ThresholdMaximum);
                udfb.Write(ThresholdEdgeMaximum);
                // This slot takes DeBouncingThreshold, not the DebounceThreshold property that
                // Clone and Clear handle.
                udfb.Write(DeBouncingThreshold);
                udfb.Write(DebounceIgnoreFrames);
                udfb.Write(DebounceCleanIgnoreFrames);
                udfb.Write(MaximumThresholdOffset);
                udfb.Write(MaximumThresholdSlope);

                // The checksum is calculated over every value written so far, before the checksum
                // itself is appended, so it covers the payload and not its own bytes.
                List<byte> locBuffer = udfb.Buffer;
                // The result is also stored in the CheckSum property, which therefore holds the
                // checksum of the most recent successful encode.
                CheckSum = XMatrix.CalculateChecksum(locBuffer);
                // Appending the checksum last puts it at the tail of the buffer that is returned.
                udfb.Write(CheckSum);

                return udfb.Buffer;
            }
            catch (Exception err)
            {
                // Only the exception message is logged; the stack trace is lost, and the method
                // falls through to return null.
                Logger.AddError("Failed to encode PrivateConfigMax11925P11: {0}", err.Message);
            }

            // Reached only after an exception, so a null result tells the caller that encoding
            // failed.
            return null;
        }

        /// <summary>
        /// Copies every value from another instance of this type onto this one. The shared base
        /// state is copied first, and the finally block always resets the batch flag and refreshes
        /// the text, even after an exception.
        /// </summary>
        public override void Clone(ConfigBase config)
        {
            try
            {
                // The batch flag is set before any setter runs, because each setter calls
                // UpdateText and the copy makes many setter calls in a row.
                IsBatchUpdate = true;

                // The base copy runs even when config is not this type; in that case only the base
                // state changes and the typed fields keep their current values.
                base.Clone(config);

                PrivateConfigMax11925P11 refConfig = config as PrivateConfigMax11925P11;
                if (refConfig != null)
                {
                    // The source object becomes this instance's reference, so Clone both copies
                    // the values and links the two objects.
                    RefConfig = refConfig;
                    // Each assignment goes through the property setter, so only the values that
                    // differ raise a change notification.
                    TouchThresholdNegative = refConfig.TouchThresholdNegative;
                    BaselineThresholdPositive = refConfig.BaselineThresholdPositive;
                    BaselineThresholdNegative = refConfig.BaselineThresholdNegative;
                    HoverPeakThreshold0 = refConfig.HoverPeakThreshold0;
                    HoverPeakThreshold1 = refConfig.HoverPeakThreshold1;
                    HoverPeakThreshold2 = refConfig.HoverPeakThreshold2;
                    HoverPeakThreshold3 = refConfig.HoverPeakThreshold3;
                    HoverPeakThreshold4 = refConfig.HoverPeakThreshold4;
                    HoverPeakThreshold5 = refConfig.HoverPeakThreshold5;
                    HoverPeakThreshold6 = refConfig.HoverPeakThreshold6;
                    HoverPeakThreshold7 = refConfig.HoverPeakThreshold7;
                    HoverPeakThreshold8 = refConfig.HoverPeakThreshold8;
                    HoverPeakThreshold9 = refConfig.HoverPeakThreshold9;
                    HoverLiftPeakThreshold0 = refConfig.HoverLiftPeakThreshold0;
                    HoverLiftPeakThreshold1 = refConfig.HoverLiftPeakThreshold1;
                    HoverLiftPeakThreshold2 = refConfig.HoverLiftPeakThreshold2;
                    HoverLiftPeakThreshold3 = refConfig.HoverLiftPeakThreshold3;
                    HoverLiftPeakThreshold4 = refConfig.HoverLiftPeakThreshold4;
                    HoverLiftPeakThreshold5 = refConfig.HoverLiftPeakThreshold5;
                    HoverLiftPeakThreshold6 = refConfig.HoverLiftPeakThreshold6;
                    HoverLiftPeakThreshold7 = refConfig.HoverLiftPeakThreshold7;
                    HoverLiftPeakThreshold8 = refConfig.HoverLiftPeakThreshold8;
                    HoverLiftPeakThreshold9 = refConfig.HoverLiftPeakThreshold9;
                    NoiseThresholdMinimum = refConfig.NoiseThresholdMinimum;
                    NoiseThresholdMaximum = refConfig.NoiseThresholdMaximum;
                    ThresholdMaximum = refConfig.ThresholdMaximum;
                    // ThresholdEdgeMaximum is copied here although this class does not declare its
                    // backing field.
                    ThresholdEdgeMaximum = refConfig.ThresholdEdgeMaximum;
                    DebounceThreshold = refConfig.DebounceThreshold;
                    DebounceIgnoreFrames = refConfig.DebounceIgnoreFrames;
                    DebounceCleanIgnoreFrames = refConfig.DebounceCleanIgnoreFrames;
                    MaximumThresholdOffset = refConfig.MaximumThresholdOffset;
                    MaximumThresholdSlope = refConfig.MaximumThresholdSlope;
                }
            }
            catch (Exception err)
            {
                // A failure part-way through leaves the fields copied before it changed and the
                // rest untouched; nothing is rolled back.
                Logger.AddError("Failed to clone PrivateConfigMax11925P11: {0}", err.Message);
            }
            finally
            {
                // The flag is reset before UpdateText, so the final refresh runs with batch mode
                // off and reflects every value copied.
                IsBatchUpdate = false;
                UpdateText();
            }
        }

        /// <summary>
        /// Zeroes every property of this type after the base reset, using the same batch-flag
        /// pattern as Clone. The result is all zeros, not the initial field values.
        /// </summary>
        public override void Clear()
        {
            try
            {
                // The flag stays set across the base reset and all the setter calls that follow;
                // the finally block turns it off again.
                IsBatchUpdate = true;

                // The base state is reset first, and this type's properties are zeroed afterwards.
                base.Clear();
                // This gives 0 rather than the initial 300, and the same holds for the two
                // baseline thresholds, whose initial values are 80 and 200.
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
                // Notifications are raised only for properties that were non-zero, since the
                // setters return early when the value is already 0.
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
            catch (Exception err)
            {
                // Only the exception message is logged, and any properties zeroed before the
                // failure stay at 0.
                Logger.AddError("Failed to clone PrivateConfigMax11925P11: {0}", err.Message);
            }
            finally
            {
                // This runs on both success and failure, so the object never stays in batch mode
                // and its text is refreshed once.
                IsBatchUpdate = false;
                UpdateText();
            }
        }
    }
}
