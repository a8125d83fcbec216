/*
 * Holds a touch controller's private tuning parameters as properties that notify on change, and
 * converts them to and from a fixed binary block. Decode strips a 6-byte header from the caller's
 * list, then reads the fields in a fixed order and unpacks two bit-packed words. Encode writes the
 * same fields in the same order, repacks those words and appends a checksum computed over
 * everything written before it. Members not declared here, such as ThresholdNoiseMinimum,
 * ScanCycle, GSelect and CheckSum, come from the base class and are read and written alongside the
 * local fields. Decode, Clone and Clear set IsBatchUpdate while they run, then clear it in a
 * finally block and call UpdateText once.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Shared;
using TouchController;

namespace TouchController
{
    public class PrivateConfigMax11871P4 : PrivateConfigBase
    {
        #region Fields

        /// <summary>
        /// Initializers are the values a new instance holds before Decode or Clone. Clear sets
        /// every one of these fields to zero rather than back to these values.
        /// </summary>
        private sbyte _numberOfDrivePhaseDelay = -1;
        private byte _offsetAmplitude = 192;
        private short _buttonsPressedThreshold = -200;
        private short _buttonsReleaseThreshold = -75;
        private short _buttonsThreshold = -100;
        private short _dspThreadNegativeThreshold = 1100;
        private short _dspThreadPositiveThreshold = 300;
        private short _dspThreadStylusThreshold = 65;
        private ushort _hoverAspectRatio = 20;
        /// <summary>
        /// Unsigned because the default 40000 is above the short maximum of 32767.
        /// </summary>
        private ushort _palmDetectionThreshold = 40000;
        /// <summary>
        /// Reserved2 is filled from the upper 11 bits of the second packed word, so Decode leaves
        /// it in -1024..1023.
        /// </summary>
        private short _reserved2;
        private short _reserved3;
        private short _reserved4;
        private short _maximumThreshold;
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
                // under the property's name and call UpdateText. The name string must match the
                // property for listeners to see the change.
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

        public short DspThreadPositiveThreshold
        {
            get { return _dspThreadPositiveThreshold; }
            set
            {
                if (_dspThreadPositiveThreshold == value)
                    return;

                _dspThreadPositiveThreshold = value;
                OnPropertyChanged("DspThreadPositiveThreshold");
                UpdateText();
            }
        }

        public short DspThreadNegativeThreshold
        {
            get { return _dspThreadNegativeThreshold; }
            set
            {
                // This setter has no equality check, so assigning the current value still notifies
                // and calls UpdateText.
                _dspThreadNegativeThreshold = value;
                OnPropertyChanged("DspThreadNegativeThreshold");
                UpdateText();
            }
        }

        public short DspThreadStylusThreshold
        {
            get { return _dspThreadStylusThreshold; }
            set
            {
                if (_dspThreadStylusThreshold == value)
                    return;

                _dspThreadStylusThreshold = value;
                OnPropertyChanged("DspThreadStylusThreshold");
                UpdateText();
            }
        }

        public short ButtonsPressedThreshold
        {
            get { return _buttonsPressedThreshold; }
            set
            {
                if (_buttonsPressedThreshold == value)
                    return;

                _buttonsPressedThreshold = value;
                OnPropertyChanged("ButtonsPressedThreshold");
                UpdateText();
            }
        }

        public short ButtonsThreshold
        {
            get { return _buttonsThreshold; }
            set
            {
                if (_buttonsThreshold == value)
                    return;

                _buttonsThreshold = value;
                OnPropertyChanged("ButtonsThreshold");
                UpdateText();
            }
        }

        public short ButtonsReleaseThreshold
        {
            get { return _buttonsReleaseThreshold; }
            set
            {
                if (_buttonsReleaseThreshold == value)
                    return;

                _buttonsReleaseThreshold = value;
                OnPropertyChanged("ButtonsReleaseThreshold");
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

        public short Reserved2
        {
            get { return _reserved2; }
            set
            {
                if (_reserved2 == value)
                    return;

                _reserved2 = value;
                OnPropertyChanged("Reserved2");
                UpdateText();
            }
        }

        public short Reserved3
        {
            get { return _reserved3; }
            set
            {
                if (_reserved3 == value)
                    return;

                _reserved3 = value;
                OnPropertyChanged("Reserved3");
                UpdateText();
            }
        }

        public short Reserved4
        {
            get { return _reserved4; }
            set
            {
                if (_reserved4 == value)
                    return;

                _reserved4 = value;
                OnPropertyChanged("Reserved4");
                UpdateText();
            }
        }

        [XmlIgnore]
        public PrivateConfigMax11871P4 RefConfig
        {
            // The cast returns null when the base reference holds a configuration of another type.
            // XmlIgnore keeps this back-link out of XML serialization. The setter compares by
            // reference and, unlike the value setters, does not call UpdateText.
            get { return _refConfig as PrivateConfigMax11871P4; }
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
            // The base logic runs first. If config is not a PrivateConfigMax11871P4, the cast
            // below gives null and RefConfig then writes null into _refConfig.
            base.SetReference(config);
            RefConfig = config as PrivateConfigMax11871P4;
        }

        public override bool Decode(List<byte> buffer)
        {
            var success = false;
            try
            {
                // Cleared in the finally block, so an exception during a read cannot leave the
                // object in batch mode.
                IsBatchUpdate = true;

                // remove header
                buffer.RemoveRange(0, 6);

                // RemoveRange above modifies the caller's list in place, and a list shorter than 6
                // bytes throws there. After the header the reader consumes fourteen 16-bit values,
                // two unsigned 16-bit values, four single bytes, four more 16-bit words and the
                // checksum. Any exception is logged and Decode returns false, but fields assigned
                // before the failure keep their new values.
                var reader = new ByteBufferReader(buffer);
                #region Read Fields
                DspThreadPositiveThreshold = reader.ReadInt16();
                DspThreadNegativeThreshold = reader.ReadInt16();
                DspThreadStylusThreshold = reader.ReadInt16();
                ButtonsPressedThreshold = reader.ReadInt16();
                ButtonsThreshold = reader.ReadInt16();
                ButtonsReleaseThreshold = reader.ReadInt16();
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
                // The raw byte is reinterpreted as signed, so 255 becomes -1 and 128 becomes -128.
                NumberOfDrivePhaseDelay = (sbyte)reader.ReadByte();
                NumberOfOffsetPhaseDelay = (sbyte)reader.ReadByte();
                OffsetAmplitude = reader.ReadByte();
                GSelect = reader.ReadByte();
                short shortVal = reader.ReadInt16();
                // The low 2 bits give ScanCycle. The other 14 bits, shifted with sign extension,
                // give DeBouncingThreshold. Example: 41 (binary 101001) gives ScanCycle 1 and
                // threshold 10, and -3 gives ScanCycle 1 and threshold -1.
                ScanCycle = (ScanCycleMode)(shortVal & 3);
                DeBouncingThreshold = (short)(shortVal >> 2);
                shortVal = reader.ReadInt16();
                // The low 5 bits give DeBouncingFrames (0..31). The upper 11 bits, sign-extended,
                // give Reserved2. Example: 67 gives 3 frames and Reserved2 2.
                DeBouncingFrames = (short)(shortVal & 31);
                Reserved2 = (short)(shortVal >> 5);
                Reserved3 = reader.ReadInt16();
                Reserved4 = reader.ReadInt16();
                // CheckSum takes the stored value; Decode does not recompute it.
                CheckSum = reader.ReadUInt16();

                // Set only after every read has completed without throwing.
                success = true;
                #endregion
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to decode PrivateConfigMax11871P4: {0}", ex.Message);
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
                writer.Write(DspThreadPositiveThreshold);
                writer.Write(DspThreadNegativeThreshold);
                writer.Write(DspThreadStylusThreshold);
                writer.Write(ButtonsPressedThreshold);
                writer.Write(ButtonsThreshold);
                writer.Write(ButtonsReleaseThreshold);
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
                // Packs DeBouncingThreshold above the 2-bit ScanCycle. Example: threshold 10 with
                // ScanCycle 1 gives (10 << 2) | 1 = 41. The shift is truncated to 16 bits, so the
                // threshold survives a round trip only within -8192..8191. ScanCycle is OR'd
                // without a mask and must stay within 0..3.
                shortVal = (short)((short)(shortVal << 2) | (int)ScanCycle);
                writer.Write(shortVal);
                shortVal = Reserved2;
                // Puts Reserved2 above the 5-bit DeBouncingFrames: Reserved2 2 with 3 frames gives
                // (2 << 5) | 3 = 67. DeBouncingFrames is not masked, so any value outside 0..31
                // overwrites Reserved2's bits.
                shortVal = (short)((short)(shortVal << 5) | DeBouncingFrames);
                writer.Write(shortVal);
                writer.Write(Reserved3);
                writer.Write(Reserved4);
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
                Logger.AddError("Failed to encode PrivateConfigMax11871P4: {0}", ex.Message);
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
                // PrivateConfigMax11871P4; otherwise they and RefConfig are left unchanged.
                base.Clone(config);

                var refConfig = config as PrivateConfigMax11871P4;
                if (refConfig != null)
                {
                    // The copy keeps a reference back to the source it was cloned from.
                    RefConfig = refConfig;

                    #region Copy Fields
                    NumberOfDrivePhaseDelay = refConfig.NumberOfDrivePhaseDelay;
                    NumberOfOffsetPhaseDelay = refConfig.NumberOfOffsetPhaseDelay;
                    Reserved19 = refConfig.Reserved19;
                    OffsetAmplitude = refConfig.OffsetAmplitude;
                    ButtonsPressedThreshold = refConfig.ButtonsPressedThreshold;
                    ButtonsReleaseThreshold = refConfig.ButtonsReleaseThreshold;
                    ButtonsThreshold = refConfig.ButtonsThreshold;
                    DspThreadNegativeThreshold = refConfig.DspThreadNegativeThreshold;
                    DspThreadPositiveThreshold = refConfig.DspThreadPositiveThreshold;
                    DspThreadStylusThreshold = refConfig.DspThreadStylusThreshold;
                    HoverAspectRatio = refConfig.HoverAspectRatio;
                    MaximumThreshold = refConfig.MaximumThreshold;
                    PalmDetectionThreshold = refConfig.PalmDetectionThreshold;
                    Reserved2 = refConfig.Reserved2;
                    Reserved3 = refConfig.Reserved3;
                    Reserved4 = refConfig.Reserved4;
                    #endregion
                }
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to clone PrivateConfigMax11871P4: {0}", ex.Message);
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
                // whose initializers set values such as -1, 192 and 40000.
                NumberOfDrivePhaseDelay = 0;
                NumberOfOffsetPhaseDelay = 0;
                Reserved19 = 0;
                OffsetAmplitude = 0;
                ButtonsPressedThreshold = 0;
                ButtonsReleaseThreshold = 0;
                ButtonsThreshold = 0;
                DspThreadNegativeThreshold = 0;
                DspThreadPositiveThreshold = 0;
                DspThreadStylusThreshold = 0;
                HoverAspectRatio = 0;
                MaximumThreshold = 0;
                PalmDetectionThreshold = 0;
                Reserved2 = 0;
                Reserved3 = 0;
                Reserved4 = 0;
                #endregion
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to clear PrivateConfigMax11871P4: {0}", ex.Message);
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
