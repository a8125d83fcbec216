/*
 * Holds a touch controller's private tuning parameters as properties that notify on change, and
 * converts them to and from a fixed binary block. Decode strips a 6-byte header from the caller's
 * list and reads the fields in a fixed order. It unpacks four bit-packed words, the last two as
 * unsigned values with unsigned sub-fields. Encode writes the same fields in the same order,
 * rebuilds those words and appends a checksum over everything written before it. Members such as
 * ThresholdNoiseMinimum, ScanCycle, GSelect and CheckSum come from the base class. Decode, Clone
 * and Clear run with IsBatchUpdate set, then clear it in a finally block and call UpdateText once.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Shared;
using TouchController;

namespace TouchController
{
    public class PrivateConfigMax11871P5 : PrivateConfigBase
    {
        #region Fields

        /// <summary>
        /// Initializers are the values a new instance holds before Decode or Clone. Clear sets
        /// every one of these fields to zero rather than back to these values.
        /// </summary>
        private sbyte _numberOfDrivePhaseDelay = -1;
        private byte _offsetAmplitude = 192;
        private short _touchThresholdNegative = 1100;
        private short _touchThresholdPositive = 300;
        private short _stylusDetectThreshold = 65;
        private ushort _hoverAspectRatio = 20;
        /// <summary>
        /// Unsigned because the default 40000 is above the short maximum of 32767.
        /// </summary>
        private ushort _palmDetectionThreshold = 40000;
        private short _reserved06;
        private short _reserved07;
        private short _reserved08;
        private short _maximumThreshold;
        /// <summary>
        /// Filled from the upper 11 bits of the second packed word with sign extension, so Decode
        /// yields -1024..1023.
        /// </summary>
        private short _baselineThresholdPositive;
        /// <summary>
        /// Filled from the low 11 bits of an unsigned word, so Decode yields 0..2047 and never a
        /// negative value.
        /// </summary>
        private short _baselineThresholdNegative;
        /// <summary>
        /// Filled from the top 5 bits of the third packed word, range 0..31.
        /// </summary>
        private byte _reserved22;
        /// <summary>
        /// Filled from the low 10 bits of the fourth packed word, range 0..1023.
        /// </summary>
        private short _fingerSeparationOffset;
        /// <summary>
        /// Filled from the top 6 bits of the fourth packed word, range 0..63.
        /// </summary>
        private byte _fingerSeparationSlope;
        private sbyte _numberOfOffsetPhaseDelay;
        private short _reserved19;

        #endregion

        #region Properties

        public short Reserved19
        {
            get { return _reserved19; }
            set
            {
                // Setters return early on an unchanged value. Otherwise they store it, notify
                // under the property's name and call UpdateText. The string must match the
                // property name for listeners to see the change.
                if (_reserved19 == value)
                    return;

                _reserved19 = value;
                OnPropertyChanged("Reserved19");
                UpdateText();
            }
        }

        public sbyte NumberOfOffsetPhaseDelay
        {
            get { return _numberOfOffsetPhaseDelay; }
            set
            {
                if (_numberOfOffsetPhaseDelay == value)
                    return;

                _numberOfOffsetPhaseDelay = value;
                OnPropertyChanged("NumberOfOffsetPhaseDelay");
                UpdateText();
            }
        }

        public sbyte NumberOfDrivePhaseDelay
        {
            get { return _numberOfDrivePhaseDelay; }
            set
            {
                if (_numberOfDrivePhaseDelay == value)
                    return;

                _numberOfDrivePhaseDelay = value;
                OnPropertyChanged("NumberOfDrivePhaseDelay");
                UpdateText();
            }
        }

        public byte OffsetAmplitude
        {
            get { return _offsetAmplitude; }
            set
            {
                if (_offsetAmplitude == value)
                    return;

                _offsetAmplitude = value;
                OnPropertyChanged("OffsetAmplitude");
                UpdateText();
            }
        }

        public short TouchThresholdPositive
        {
            get { return _touchThresholdPositive; }
            set
            {
                if (_touchThresholdPositive == value)
                    return;

                _touchThresholdPositive = value;
                OnPropertyChanged("TouchThresholdPositive");
                UpdateText();
            }
        }

        public short TouchThresholdNegative
        {
            get { return _touchThresholdNegative; }
            set
            {
                // This setter has no equality check, so assigning the current value still notifies
                // and calls UpdateText.
                _touchThresholdNegative = value;
                OnPropertyChanged("TouchThresholdNegative");
                UpdateText();
            }
        }

        public short StylusDetectThreshold
        {
            get { return _stylusDetectThreshold; }
            set
            {
                if (_stylusDetectThreshold == value)
                    return;

                _stylusDetectThreshold = value;
                OnPropertyChanged("StylusDetectThreshold");
                UpdateText();
            }
        }

        public short Reserved06
        {
            get { return _reserved06; }
            set
            {
                if (_reserved06 == value)
                    return;

                _reserved06 = value;
                OnPropertyChanged("Reserved06");
                UpdateText();
            }
        }

        public short Reserved07
        {
            get { return _reserved07; }
            set
            {
                if (_reserved07 == value)
                    return;

                _reserved07 = value;
                OnPropertyChanged("Reserved07");
                UpdateText();
            }
        }

        public short Reserved08
        {
            get { return _reserved08; }
            set
            {
                if (_reserved08 == value)
                    return;

                _reserved08 = value;
                OnPropertyChanged("Reserved08");
                UpdateText();
            }
        }

        public short MaximumThreshold
        {
            get { return _maximumThreshold; }
            set
            {
                if (_maximumThreshold == value)
                    return;

                _maximumThreshold = value;
                OnPropertyChanged("MaximumThreshold");
                UpdateText();
            }
        }

        public ushort HoverAspectRatio
        {
            get { return _hoverAspectRatio; }
            set
            {
                if (_hoverAspectRatio == value)
                    return;

                _hoverAspectRatio = value;
                OnPropertyChanged("HoverAspectRatio");
                UpdateText();
            }
        }

        public ushort PalmDetectionThreshold
        {
            get { return _palmDetectionThreshold; }
            set
            {
                if (_palmDetectionThreshold == value)
                    return;

                _palmDetectionThreshold = value;
                OnPropertyChanged("PalmDetectionThreshold");
                UpdateText();
            }
        }

        public short BaselineThresholdPositive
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

        public short BaselineThresholdNegative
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

        public byte Reserved22
        {
            get { return _reserved22; }
            set
            {
                if (_reserved22 == value)
                    return;

                _reserved22 = value;
                OnPropertyChanged("Reserved22");
                UpdateText();
            }
        }

        public short FingerSeparationOffset
        {
            get { return _fingerSeparationOffset; }
            set
            {
                if (_fingerSeparationOffset == value)
                    return;

                _fingerSeparationOffset = value;
                OnPropertyChanged("FingerSeparationOffset");
                UpdateText();
            }
        }

        public byte FingerSeparationSlope
        {
            get { return _fingerSeparationSlope; }
            set
            {
                if (_fingerSeparationSlope == value)
                    return;

                _fingerSeparationSlope = value;
                OnPropertyChanged("FingerSeparationSlope");
                UpdateText();
            }
        }

        [XmlIgnore]
        public PrivateConfigMax11871P5 RefConfig
        {
            // The cast returns null when the base reference holds a configuration of another type.
            // XmlIgnore keeps the back-link out of XML serialization. The setter compares by
            // reference and does not call UpdateText.
            get { return _refConfig as PrivateConfigMax11871P5; }
            set
            {
                if (_refConfig != value)
                {
                    _refConfig = value;
                    OnPropertyChanged("RefConfig");
                }
            }
        }

        #endregion

        #region ConfigBase Methods

        public override void SetReference(ConfigBase config)
        {
            // Runs the base logic first. If config is not a PrivateConfigMax11871P5, the cast
            // gives null and RefConfig writes null into _refConfig.
            base.SetReference(config);
            RefConfig = config as PrivateConfigMax11871P5;
        }

        public override bool Decode(List<byte> buffer)
        {
            var success = false;
            try
            {
                // Cleared in finally, so an exception during a read cannot leave the object in
                // batch mode.
                IsBatchUpdate = true;

                // remove header
                buffer.RemoveRange(0, 6);

                // RemoveRange above modifies the caller's list in place, and a list shorter than 6
                // bytes throws there. After the header the reader consumes fourteen 16-bit values,
                // two unsigned 16-bit values, four single bytes, four packed 16-bit words and the
                // checksum. On any exception Decode logs the error and returns false, but fields
                // already assigned keep their new values.
                var reader = new ByteBufferReader(buffer);
                #region Read Fields
                TouchThresholdPositive = reader.ReadInt16();
                TouchThresholdNegative = reader.ReadInt16();
                StylusDetectThreshold = reader.ReadInt16();
                Reserved06 = reader.ReadInt16();
                Reserved07 = reader.ReadInt16();
                Reserved08 = reader.ReadInt16();
                ThresholdNoiseMinimum = reader.ReadInt16();
                ThresholdNoiseMaximum = reader.ReadInt16();
                MaximumThreshold = reader.ReadInt16();
                ThresholdEdgeMaximum = reader.ReadInt16();
                FingerEnergyMinimum = reader.ReadInt16();
                MaximumBlobs = reader.ReadInt16();
                Reserved19 = reader.ReadInt16();
                StylusPeakMinimum = reader.ReadInt16();
                HoverAspectRatio = reader.ReadUInt16();
                PalmDetectionThreshold = reader.ReadUInt16();
                // The raw byte is reinterpreted as signed, so 255 becomes -1.
                NumberOfDrivePhaseDelay = (sbyte)reader.ReadByte();
                NumberOfOffsetPhaseDelay = (sbyte)reader.ReadByte();
                OffsetAmplitude = reader.ReadByte();
                GSelect = reader.ReadByte();
                short shortVal = reader.ReadInt16();
                // The low 2 bits give ScanCycle. The other 14 bits, shifted with sign extension,
                // give DeBouncingThreshold. Example: 41 gives ScanCycle 1 and threshold 10.
                ScanCycle = (ScanCycleMode)(shortVal & 3);
                DeBouncingThreshold = (short)(shortVal >> 2);
                shortVal = reader.ReadInt16();
                // The low 5 bits give DeBouncingFrames and the sign-extended upper 11 bits give
                // BaselineThresholdPositive. Example: 67 gives 3 frames and baseline 2. For -29
                // the mask still gives 3 frames, because -29 = -32 + 3, and the shift gives
                // baseline -1.
                DeBouncingFrames = (short)(shortVal & 31);
                BaselineThresholdPositive = (short)(shortVal >> 5);
                // Read unsigned, so the shift below brings in zeros rather than sign bits.
                // Example: 6149 gives BaselineThresholdNegative 6149 & 2047 = 5 and Reserved22
                // 6149 >> 11 = 3.
                ushort ushortVal = reader.ReadUInt16();
                BaselineThresholdNegative = (short)(ushortVal & 2047);
                Reserved22 = (byte)(ushortVal >> 11);
                // Example: 3077 gives FingerSeparationOffset 3077 & 1023 = 5 and
                // FingerSeparationSlope 3077 >> 10 = 3.
                ushortVal = reader.ReadUInt16();
                FingerSeparationOffset = (short)(ushortVal & 1023);
                FingerSeparationSlope = (byte)(ushortVal >> 10);
                // CheckSum takes the stored value; Decode does not recompute it.
                CheckSum = reader.ReadUInt16();

                // Set only after every read has completed without throwing.
                success = true;
                #endregion
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to decode PrivateConfigMax11871P5: {0}", ex.Message);
            }
            finally
            {
                IsBatchUpdate = false;
                // Runs on both success and failure, so the text is refreshed even after a partial
                // decode.
                UpdateText();
            }

            return success;
        }

        public override List<byte> Encode()
        {
            try
            {
                // Fields are written in exactly the order Decode reads them, without the 6-byte
                // header, so any change to the order must be made in both places.
                var writer = new ByteBufferWriter();
                #region Write Fields
                writer.Write(TouchThresholdPositive);
                writer.Write(TouchThresholdNegative);
                writer.Write(StylusDetectThreshold);
                writer.Write(Reserved06);
                writer.Write(Reserved07);
                writer.Write(Reserved08);
                writer.Write(ThresholdNoiseMinimum);
                writer.Write(ThresholdNoiseMaximum);
                writer.Write(MaximumThreshold);
                writer.Write(ThresholdEdgeMaximum);
                writer.Write(FingerEnergyMinimum);
                writer.Write(MaximumBlobs);
                writer.Write((short)Reserved19);
                writer.Write(StylusPeakMinimum);
                writer.Write(HoverAspectRatio);
                writer.Write(PalmDetectionThreshold);
                writer.Write(NumberOfDrivePhaseDelay);
                writer.Write(NumberOfOffsetPhaseDelay);
                writer.Write(OffsetAmplitude);
                writer.Write(GSelect);
                short shortVal = DeBouncingThreshold;
                // Example: threshold 10 with ScanCycle 1 gives (10 << 2) | 1 = 41. The threshold
                // survives a round trip only within -8192..8191, and ScanCycle is not masked, so
                // it must stay within 0..3.
                shortVal = (short)((short)(shortVal << 2) | (int)ScanCycle);
                writer.Write(shortVal);
                shortVal = BaselineThresholdPositive;
                // Example: baseline 2 with 3 frames gives (2 << 5) | 3 = 67. The baseline survives
                // a round trip only within -1024..1023, and DeBouncingFrames must stay within
                // 0..31 or it overwrites the baseline bits.
                shortVal = (short)((short)(shortVal << 5) | (int)DeBouncingFrames);
                writer.Write(shortVal);
                shortVal = Reserved22;
                // Example: Reserved22 3 with BaselineThresholdNegative 5 gives (3 << 11) | 5 =
                // 6149. The low field is OR'd as an int without a mask, so a negative value would
                // set every upper bit. It must stay within 0..2047, and Reserved22 within 0..31.
                shortVal = (short)((short)(shortVal << 11) | (int)BaselineThresholdNegative);
                writer.Write(shortVal);
                shortVal = FingerSeparationSlope;
                // Example: slope 3 with offset 5 gives (3 << 10) | 5 = 3077. A slope of 32 or more
                // makes the short negative, but the bit pattern matches what Decode reads back as
                // unsigned, so slopes up to 63 survive the round trip. The offset must stay within
                // 0..1023.
                shortVal = (short)((short)(shortVal << 10) | (int)FingerSeparationOffset);
                writer.Write(shortVal);
                var buffer = writer.Buffer;
                // The checksum covers every byte written so far and is appended last. Computing it
                // also overwrites the CheckSum property.
                CheckSum = XMatrix.CalculateChecksum(buffer);
                writer.Write(CheckSum);
                #endregion

                return writer.Buffer;
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to encode PrivateConfigMax11871P5: {0}", ex.Message);
            }

            // Reached only after an exception has been logged, so callers must handle a null
            // result.
            return null;
        }

        public override void Clone(ConfigBase config)
        {
            try
            {
                IsBatchUpdate = true;
                // Base fields are copied first. The fields below are copied only when config is a
                // PrivateConfigMax11871P5; otherwise they and RefConfig stay unchanged.
                base.Clone(config);

                var refConfig = config as PrivateConfigMax11871P5;
                if (refConfig != null)
                {
                    // The copy keeps a reference back to the source it was cloned from.
                    RefConfig = refConfig;

                    #region Copy Fields
                    NumberOfDrivePhaseDelay = refConfig.NumberOfDrivePhaseDelay;
                    NumberOfOffsetPhaseDelay = refConfig.NumberOfOffsetPhaseDelay;
                    Reserved19 = refConfig.Reserved19;
                    OffsetAmplitude = refConfig.OffsetAmplitude;
                    TouchThresholdNegative = refConfig.TouchThresholdNegative;
                    TouchThresholdPositive = refConfig.TouchThresholdPositive;
                    StylusDetectThreshold = refConfig.StylusDetectThreshold;
                    Reserved06 = refConfig.Reserved06;
                    Reserved07 = refConfig.Reserved07;
                    Reserved08 = refConfig.Reserved08;
                    HoverAspectRatio = refConfig.HoverAspectRatio;
                    MaximumThreshold = refConfig.MaximumThreshold;
                    PalmDetectionThreshold = refConfig.PalmDetectionThreshold;
                    BaselineThresholdPositive = refConfig.BaselineThresholdPositive;
                    BaselineThresholdNegative = refConfig.BaselineThresholdNegative;
                    Reserved22 = refConfig.Reserved22;
                    FingerSeparationOffset = refConfig.FingerSeparationOffset;
                    FingerSeparationSlope = refConfig.FingerSeparationSlope;
                    #endregion
                }
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to clone PrivateConfigMax11871P5: {0}", ex.Message);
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
                IsBatchUpdate = true;
                base.Clear();


                #region Init Fields
                // Zeroes every local field. A cleared instance therefore differs from a new one,
                // whose initializers set values such as -1, 192, 300 and 40000.
                NumberOfDrivePhaseDelay = 0;
                NumberOfOffsetPhaseDelay = 0;
                Reserved19 = 0;
                OffsetAmplitude = 0;
                TouchThresholdNegative = 0;
                TouchThresholdPositive = 0;
                StylusDetectThreshold = 0;
                Reserved06 = 0;
                Reserved07 = 0;
                Reserved08 = 0;
                HoverAspectRatio = 0;
                MaximumThreshold = 0;
                PalmDetectionThreshold = 0;
                BaselineThresholdPositive = 0;
                BaselineThresholdNegative = 0;
                Reserved22 = 0;
                FingerSeparationOffset = 0;
                FingerSeparationSlope = 0;
                #endregion
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to clear PrivateConfigMax11871P5: {0}", ex.Message);
            }
            finally
            {
                IsBatchUpdate = false;
                UpdateText();
            }
        }

        #endregion
    }
}
