/*
 * Holds one controller's private configuration block as bindable properties and converts it to and
 * from the device byte layout. Decode drops a 6-byte prefix and then reads fields in a fixed
 * order, unpacking nibbles and bit fields. Encode writes the same order with the same packing and
 * appends a checksum over everything before it, so the two sequences must always change together.
 * Inherited members such as ThresholdNoiseMinimum and CheckSum travel through the same layout.
 * Decode, Clone and Clear set IsBatchUpdate around their bulk assignments and call UpdateText once
 * in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace TouchController
{
    using Shared;

    public class PrivateConfigMax11871P6 : PrivateConfigBase
    {
        /// <summary>
        /// The field initializers are the values of a new instance. Clear sets these fields to zero
        /// or false instead, so a cleared object differs from a freshly built one:
        /// NumberOfDrivePhaseDelay is -1 when new and 0 when cleared.
        /// </summary>
        private sbyte _numberOfDrivePhaseDelay = -1;
        private sbyte _numberOfOffsetPhaseDelay;
        private short _reserved19;
        private byte _offsetAmplitude = 192;
        private short _touchThresholdNegative = 300;
        private short _touchThresholdPositive = 300;
        private short _stylusDetectThreshold = 65;
        private byte _hoverPeakThreshold0 = 11;
        private byte _hoverPeakThreshold1 = 7;
        private byte _hoverPeakThreshold2 = 7;
        private byte _hoverPeakThreshold3 = 11;
        /// <summary>
        /// Reserved07 is a short but travels as a single byte, so only its low 8 bits survive a
        /// round trip: the default -1 is written as 0xFF and decodes back as 255.
        /// </summary>
        private short _reserved07 = -1;
        private byte _hoverEnergyThreshold0 = 3;
        private byte _hoverEnergyThreshold1 = 3;
        private short _reserved08 = -1;
        private short _reserved15;
        /// <summary>
        /// 0xFFFF sets all 16 bits. The value is written as an unsigned 16-bit field and read back
        /// with ReadUInt16.
        /// </summary>
        private ushort _reserved2_08 = 0xFFFF;
        /// <summary>
        /// EnablePalmRejection and NumberOfPixelsForPalm share one byte: the flag is the top bit
        /// and the count is the low 7 bits.
        /// </summary>
        private bool _enablePalmRejection = true;
        private byte _numberOfPixelsForPalm = 30;
        private byte _palmPixelThreshold = 250;
        private short _baselineThresholdPositive = 80;
        private short _baselineThresholdNegative = 200;
        private byte _reserved22;
        /// <summary>
        /// FingerSeparationOffset and FingerSeparationSlope share one 16-bit word, with 10 bits for
        /// the offset and 6 for the slope; the defaults 429 and 10 pack to 0x29AD.
        /// </summary>
        private short _fingerSeparationOffset = 429;
        private byte _fingerSeparationSlope = 10;

        /// <summary>
        /// reserved 19
        /// </summary>
        public short Reserved19
        {
            get 
            {
                return this._reserved19; 
            }
            // Returning early on an equal value keeps OnPropertyChanged and UpdateText from
            // running for assignments that change nothing; most setters here follow this pattern.
            set
            {
                if (this._reserved19 == value)
                {
                    return;
                }
                this._reserved19 = value;
                this.OnPropertyChanged("Reserved19");
                this.UpdateText();
            }
        }

        public sbyte NumberOfOffsetPhaseDelay
        {
            get
            {
                return this._numberOfOffsetPhaseDelay;
            }
            set
            {
                if (this._numberOfOffsetPhaseDelay == value)
                {
                    return;
                }
                this._numberOfOffsetPhaseDelay = value;
                this.OnPropertyChanged("NumberOfOffsetPhaseDelay");
                this.UpdateText();
            }
        }

        public sbyte NumberOfDrivePhaseDelay
        {
            get
            {
                return this._numberOfDrivePhaseDelay;
            }
            set
            {
                if (this._numberOfDrivePhaseDelay == value)
                {
                    return;
                }
                this._numberOfDrivePhaseDelay = value;
                this.OnPropertyChanged("NumberOfDrivePhaseDelay");
                this.UpdateText();
            }
        }

        /// <summary>
        /// Number of amplitude offset for scan detection.
        /// </summary>
        public byte OffsetAmplitude
        {
            get
            {
                return this._offsetAmplitude;
            }
            set
            {
                if (this._offsetAmplitude == value)
                {
                    return;
                }
                this._offsetAmplitude = value;
                this.OnPropertyChanged("OffsetAmplitude");
                this.UpdateText();
            }
        }

        public short TouchThresholdPositive
        {
            get
            {
                return this._touchThresholdPositive;
            }
            set
            {
                if (this._touchThresholdPositive == value)
                {
                    return;
                }
                this._touchThresholdPositive = value;
                this.OnPropertyChanged("TouchThresholdPositive");
                this.UpdateText();
            }
        }

        /// <summary>
        /// Touch negative detection threshold.
        /// reserved with value 0xFFFF on ROS 0.6 and older.
        /// </summary>
        public short TouchThresholdNegative
        {
            get
            {
                return this._touchThresholdNegative;
            }
            // This setter has no equality check, so assigning the current value still raises the
            // notification and reruns UpdateText.
            set
            {
                this._touchThresholdNegative = value;
                this.OnPropertyChanged("TouchThresholdNegative");
                this.UpdateText();
            }
        }

        /// <summary>
        /// value 0xFF indicates disabled stylus detect.
        /// </summary>
        public short StylusDetectThreshold
        {
            get
            {
                return this._stylusDetectThreshold;
            }
            set
            {
                if (this._stylusDetectThreshold == value)
                {
                    return;
                }
                this._stylusDetectThreshold = value;
                this.OnPropertyChanged("StylusDetectThreshold");
                this.UpdateText();
            }
        }

        /// <summary>
        /// Hover peak threshols 0.
        /// </summary>
        public byte HoverPeakThreshold0
        {
            get
            {
                return this._hoverPeakThreshold0;
            }
            // Only 0..15 survives encoding. Encode ORs this value into the low nibble without
            // masking, so a larger value spills into the nibble that decodes as
            // HoverPeakThreshold1.
            set
            {
                if (this._hoverPeakThreshold0 == value)
                {
                    return;
                }
                this._hoverPeakThreshold0 = value;
                this.OnPropertyChanged("HoverPeakThreshold0");
                this.UpdateText();
            }
        }

        /// <summary>
        /// Hover peak threshols 1.
        /// </summary>
        public byte HoverPeakThreshold1
        {
            get
            {
                return this._hoverPeakThreshold1;
            }
            // Encode shifts this value into the high nibble and casts to byte, so bits above the
            // fourth are lost: 20 is written as 0x4 and reads back as 4.
            set
            {
                if (this._hoverPeakThreshold1 == value)
                {
                    return;
                }
                this._hoverPeakThreshold1 = value;
                this.OnPropertyChanged("HoverPeakThreshold1");
                this.UpdateText();
            }
        }

        /// <summary>
        /// Hover peak threshols 2.
        /// </summary>
        public byte HoverPeakThreshold2
        {
            get
            {
                return this._hoverPeakThreshold2;
            }
            // Packed the same way as HoverPeakThreshold0, in the low nibble of the second hover
            // byte, so it must stay within 0..15.
            set
            {
                if (this._hoverPeakThreshold2 == value)
                {
                    return;
                }
                this._hoverPeakThreshold2 = value;
                this.OnPropertyChanged("HoverPeakThreshold2");
                this.UpdateText();
            }
        }

        /// <summary>
        /// Hover peak threshols 3.
        /// </summary>
        public byte HoverPeakThreshold3
        {
            get
            {
                return this._hoverPeakThreshold3;
            }
            // Occupies the high nibble of the second hover byte; values above 15 lose their upper
            // bits in the byte cast.
            set
            {
                if (this._hoverPeakThreshold3 == value)
                {
                    return;
                }
                this._hoverPeakThreshold3 = value;
                this.OnPropertyChanged("HoverPeakThreshold3");
                this.UpdateText();
            }
        }

        /// <summary>
        /// Reserved value for old firmware (ROS 0.6 and older)
        /// </summary>
        public short Reserved07
        {
            get
            {
                return this._reserved07;
            }
            set
            {
                if (this._reserved07 == value)
                {
                    return;
                }
                this._reserved07 = value;
                this.OnPropertyChanged("Reserved07");
                this.UpdateText();
            }
        }

        public byte HoverEnergyThreshold0
        {
            get
            {
                return this._hoverEnergyThreshold0;
            }
            // Shares one byte with HoverEnergyThreshold1 using the same low/high nibble packing as
            // the peak thresholds, so both must stay within 0..15.
            set
            {
                if (this._hoverEnergyThreshold0 == value)
                {
                    return;
                }
                this._hoverEnergyThreshold0 = value;
                this.OnPropertyChanged("HoverEnergyThreshold0");
                this.UpdateText();
            }
        }

        public byte HoverEnergyThreshold1
        {
            get
            {
                return this._hoverEnergyThreshold1;
            }
            set
            {
                if (this._hoverEnergyThreshold1 == value)
                {
                    return;
                }
                this._hoverEnergyThreshold1 = value;
                this.OnPropertyChanged("HoverEnergyThreshold1");
                this.UpdateText();
            }
        }

        /// <summary>
        /// Reserved value for old firmware (ROS 0.6 and older)
        /// </summary>
        public short Reserved08
        {
            get
            {
                return this._reserved08;
            }
            set
            {
                if (this._reserved08 == value)
                {
                    return;
                }
                this._reserved08 = value;
                this.OnPropertyChanged("Reserved08");
                this.UpdateText();
            }
        }

        /// <summary>
        /// reserved 15
        /// </summary>
        public short Reserved15
        {
            get
            {
                return this._reserved15;
            }
            set
            {
                if (this._reserved15 == value)
                {
                    return;
                }
                this._reserved15 = value;
                this.OnPropertyChanged("Reserved15");
                this.UpdateText();
            }
        }

        /// <summary>
        /// reserved2_08
        /// </summary>
        public ushort Reserved2_08
        {
            get
            {
                return this._reserved2_08;
            }
            set
            {
                if (this._reserved2_08 == value)
                {
                    return;
                }
                this._reserved2_08 = value;
                this.OnPropertyChanged("Reserved2_08");
                this.UpdateText();
            }
        }

        public bool EnablePalmRejection
        {
            get
            {
                return this._enablePalmRejection;
            }
            set
            {
                if (this._enablePalmRejection == value)
                {
                    return;
                }
                this._enablePalmRejection = value;
                this.OnPropertyChanged("EnablePalmRejection");
                this.UpdateText();
            }
        }

        /// <summary>
        /// Must stay within 0..127. Encode ORs it under the flag bit, so a value with its top bit
        /// set, such as 200, decodes as 72 with palm rejection turned on.
        /// </summary>
        public byte NumberOfPixelsForPalm
        {
            get
            {
                return this._numberOfPixelsForPalm;
            }
            set
            {
                if (this._numberOfPixelsForPalm == value)
                {
                    return;
                }
                this._numberOfPixelsForPalm = value;
                this.OnPropertyChanged("NumberOfPixelsForPalm");
                this.UpdateText();
            }
        }

        public byte PalmPixelThreshold
        {
            get
            {
                return this._palmPixelThreshold;
            }
            set
            {
                if (this._palmPixelThreshold == value)
                {
                    return;
                }
                this._palmPixelThreshold = value;
                this.OnPropertyChanged("PalmPixelThreshold");
                this.UpdateText();
            }
        }

        /// <summary>
        /// Baseline threshold positive, this also enables the Baseline Value Charge Protection Enhancement function.
        /// </summary>
        public short BaselineThresholdPositive
        {
            get
            {
                return this._baselineThresholdPositive;
            }
            // Encode shifts this value left by 5 inside a 16-bit word, so only -1024..1023
            // round-trips. Decode restores it with an arithmetic shift, which keeps its sign.
            set
            {
                if (this._baselineThresholdPositive == value)
                {
                    return;
                }
                this._baselineThresholdPositive = value;
                this.OnPropertyChanged("BaselineThresholdPositive");
                this.UpdateText();
            }
        }

        /// <summary>
        /// Baseline threshold Nagative, 
        /// reserved with value 0xFFFF on ROS 0.6 and older.
        /// </summary>
        public short BaselineThresholdNegative
        {
            get
            {
                return this._baselineThresholdNegative;
            }
            // Stored in the low 11 bits and masked with 0x7FF on decode, so only 0..2047
            // round-trips. A negative value would also set the upper bits, which then decode as
            // Reserved22 = 31.
            set
            {
                if (this._baselineThresholdNegative == value)
                {
                    return;
                }
                this._baselineThresholdNegative = value;
                this.OnPropertyChanged("BaselineThresholdNegative");
                this.UpdateText();
            }
        }

        /// <summary>
        /// reserved 22
        /// </summary>
        public byte Reserved22
        {
            get
            {
                return this._reserved22; 
            }
            // Takes the top 5 bits of the word it shares with BaselineThresholdNegative, so only
            // 0..31 is kept.
            set
            {
                if (this._reserved22 == value)
                {
                    return;
                }
                this._reserved22 = value;
                this.OnPropertyChanged("Reserved22");
                this.UpdateText();
            }
        }

        /// <summary>
        /// Finger separation offset, set to 0 will turn off the multitouch finger separation check(firmware R0.5 or above).
        /// </summary>
        public short FingerSeparationOffset
        {
            get
            {
                return this._fingerSeparationOffset;
            }
            // Only 0..1023 fits the 10 bits this value gets. Encode ORs it unmasked, so larger
            // values bleed into the slope bits.
            set
            {
                if (this._fingerSeparationOffset == value)
                {
                    return;
                }
                this._fingerSeparationOffset = value;
                this.OnPropertyChanged("FingerSeparationOffset");
                this.UpdateText();
            }
        }

        /// <summary>
        /// Finger separation slope, set to 0 will turn off the multitouch finger separation check(firmware R0.5 or above).
        /// </summary>
        public byte FingerSeparationSlope
        {
            get
            {
                return this._fingerSeparationSlope;
            }
            // Gets the top 6 bits, so only 0..63 is kept; 64 shifted left by 10 overflows the
            // short and encodes as 0.
            set
            {
                if (this._fingerSeparationSlope == value)
                {
                    return;
                }
                this._fingerSeparationSlope = value;
                this.OnPropertyChanged("FingerSeparationSlope");
                this.UpdateText();
            }
        }

        /// <summary>
        /// Refenced by other controller instance.
        /// </summary>
        [XmlIgnore]
        public PrivateConfigMax11871P6 RefConfig
        {
            // The getter casts the base's _refConfig field and yields null when that field holds a
            // different config type.
            get
            {
                return this._refConfig as PrivateConfigMax11871P6;
            }
            set
            {
                if (this._refConfig != value)
                {
                    this._refConfig = value;
                    this.OnPropertyChanged("RefConfig");
                }
            }
        }

        /// <summary>
        /// Stores the reference through the base first and then through RefConfig, so the typed
        /// property raises its own notification. A config of another type assigns null, which also
        /// clears _refConfig when it held anything.
        /// </summary>
        public override void SetReference(ConfigBase config)
        {
            base.SetReference(config);
            this.RefConfig = config as PrivateConfigMax11871P6;
        }

        /// <summary>
        /// Changes the caller's list: the first 6 bytes are removed before reading and stay removed
        /// even if decoding fails later. RemoveRange throws on a list shorter than 6. Any exception
        /// is logged, fields already read keep their new values, and false is returned.
        /// </summary>
        public override bool Decode(List<byte> buffer)
        {
            bool isSuccess = false;

            try
            {
                this.IsBatchUpdate = true;

                //remove the first 6 bytes
                buffer.RemoveRange(0, 6);

                //create the read buffer from the buffer
                var reader = new ByteBufferReader(buffer);

                this.TouchThresholdPositive = reader.ReadInt16();
                this.TouchThresholdNegative = reader.ReadInt16();
                this.StylusDetectThreshold = reader.ReadInt16();

                // Each hover byte holds two 4-bit values, low nibble first: 0x7B gives
                // HoverPeakThreshold0 = 11 and HoverPeakThreshold1 = 7, which are the defaults.
                byte value = reader.ReadByte();
                this.HoverPeakThreshold0 = (byte)((value & 0xF));
                this.HoverPeakThreshold1 = (byte)((value >> 4) & 0xF);

                value = reader.ReadByte();
                this.HoverPeakThreshold2 = (byte)((value & 0xF));
                this.HoverPeakThreshold3 = (byte)((value >> 4) & 0xF);

                value = reader.ReadByte();
                this.HoverEnergyThreshold0 = (byte)((value & 0xF));
                this.HoverEnergyThreshold1 = (byte)((value >> 4) & 0xF);

                // Only one byte is read for this short property, so it comes back within 0..255.
                this.Reserved07 = reader.ReadByte();
                this.Reserved08 = reader.ReadInt16();

                // These inherited fields sit between the reserved words, so their position must
                // match the order Encode writes them in.
                this.ThresholdNoiseMinimum = reader.ReadInt16();
                this.ThresholdNoiseMaximum = reader.ReadInt16();
                this.Reserved15 = reader.ReadInt16();
                this.ThresholdEdgeMaximum = reader.ReadInt16();
                this.FingerEnergyMinimum = reader.ReadInt16();
                this.MaximumBlobs = reader.ReadInt16();

                this.Reserved19 = reader.ReadInt16();

                this.StylusPeakMinimum = reader.ReadInt16();
                this.Reserved2_08 = reader.ReadUInt16();

                this.PalmPixelThreshold = reader.ReadByte();
                value = reader.ReadByte();
                // Shifting left and then right through a byte cast clears the top bit: 0x9E
                // becomes 0x3C and then 0x1E, giving 30 pixels, and its top bit 1 turns palm
                // rejection on.
                this.NumberOfPixelsForPalm = (byte)((byte)(value << 1) >> 1); //take the lower 7 bits
                this.EnablePalmRejection = (byte)(value >> 7) == 0 ? false : true; //take the MSB

                // Casting the raw byte to sbyte maps 0xFF to -1, the default of
                // NumberOfDrivePhaseDelay.
                this.NumberOfDrivePhaseDelay = (sbyte)reader.ReadByte();

                this.NumberOfOffsetPhaseDelay = (sbyte)reader.ReadByte();
                this.OffsetAmplitude = reader.ReadByte();
                this.GSelect = reader.ReadByte();

                // The low 2 bits select ScanCycle. The right shift on the signed word is
                // arithmetic, so DeBouncingThreshold keeps its sign.
                short value2 = reader.ReadInt16();
                this.ScanCycle = (ScanCycleMode)(byte)(value2 & 0x3);
                this.DeBouncingThreshold = (short)(value2 >> 2);

                // The low 5 bits give DeBouncingFrames (0..31); the upper 11 signed bits give
                // BaselineThresholdPositive.
                value2 = reader.ReadInt16();
                this.DeBouncingFrames = (short)(value2 & 0x1F);
                this.BaselineThresholdPositive = (short)(value2 >> 5);

                // The word is read unsigned so the right shift fills with zeros, which makes
                // Reserved22 come out as 0..31.
                var value1 = reader.ReadUInt16();
                this.BaselineThresholdNegative = (short)((value1) & 0x7FF);
                this.Reserved22 = (byte)((value1) >> 11);

                // 0x29AD splits into an offset of 0x1AD = 429 and a slope of 10.
                value1 = reader.ReadUInt16();
                this.FingerSeparationOffset = (short)(value1 & 0x3FF);
                this.FingerSeparationSlope = (byte)(value1 >> 10);

                // The checksum is stored as read; Decode does not compare it with the bytes it
                // just decoded.
                this.CheckSum = reader.ReadUInt16();

                isSuccess = true;
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to decode PrivateConfigMax11871P6: {0}", ex.Message);
            }
            finally
            {
                // Runs even after a failed decode, so batch mode never stays on and the text is
                // refreshed once from whatever values were set.
                this.IsBatchUpdate = false;
                this.UpdateText();
            }
            return isSuccess;
        }

        /// <summary>
        /// Writes the layout Decode reads after its 6-byte prefix, without those 6 bytes, and ends
        /// with a checksum. Returns null if any write fails.
        /// </summary>
        public override List<byte> Encode()
        {
            try
            {
                var writer = new ByteBufferWriter();

                writer.Write(this.TouchThresholdPositive);
                writer.Write(this.TouchThresholdNegative);
                writer.Write(this.StylusDetectThreshold);

                // Puts HoverPeakThreshold1 in the high nibble and HoverPeakThreshold0 in the low
                // one, mirroring Decode; neither value is masked.
                byte value = this.HoverPeakThreshold1;
                value = (byte)((value << 4) | this.HoverPeakThreshold0);
                writer.Write(value);

                value = this.HoverPeakThreshold3;
                value = (byte)((value << 4) | this.HoverPeakThreshold2);
                writer.Write(value);

                value = this.HoverEnergyThreshold1;
                value = (byte)((value << 4) | this.HoverEnergyThreshold0);
                writer.Write(value);

                // The cast keeps only the low byte of Reserved07, matching the single byte Decode
                // reads.
                writer.Write((byte)this.Reserved07);
                writer.Write(this.Reserved08);
                writer.Write(this.ThresholdNoiseMinimum);
                writer.Write(this.ThresholdNoiseMaximum);
                writer.Write(this.Reserved15);
                writer.Write(this.ThresholdEdgeMaximum);
                writer.Write(this.FingerEnergyMinimum);
                writer.Write(this.MaximumBlobs);

                writer.Write(this.Reserved19);

                writer.Write(this.StylusPeakMinimum);
                writer.Write(this.Reserved2_08);
                writer.Write(this.PalmPixelThreshold);

                // The flag goes to bit 7 with the count below it: true with 30 gives 0x80 | 0x1E =
                // 0x9E.
                value = this.EnablePalmRejection ? (byte)1 : (byte)0;
                value = (byte)((byte)(value << 7) | this.NumberOfPixelsForPalm);
                writer.Write(value);

                writer.Write(this.NumberOfDrivePhaseDelay);
                writer.Write(this.NumberOfOffsetPhaseDelay);
                writer.Write(this.OffsetAmplitude);
                writer.Write(this.GSelect);

                // Shifts DeBouncingThreshold left by 2 and puts ScanCycle in the low bits.
                // ScanCycle must stay within 0..3 and the threshold within the 14 signed bits
                // left, -8192..8191.
                short value1 = this.DeBouncingThreshold;
                value1 = (short)((short)(value1 << 2) | (int)this.ScanCycle);
                writer.Write(value1);

                // DeBouncingFrames fills the low 5 bits unmasked, so a frame count above 31 would
                // alter the decoded BaselineThresholdPositive.
                value1 = this.BaselineThresholdPositive;
                value1 = (short)((short)(value1 << 5) | this.DeBouncingFrames);
                writer.Write(value1);

                // Reserved22 goes in the top 5 bits above the 11-bit BaselineThresholdNegative,
                // the reverse of Decode's mask and shift.
                value1 = this.Reserved22;
                value1 = (short)((short)(value1 << 11) | this.BaselineThresholdNegative);
                writer.Write(value1);

                // With the default slope 10 and offset 429, (10 << 10) | 429 gives 0x29AD.
                value1 = this.FingerSeparationSlope;
                value1 = (short)((short)(value1 << 10) | this.FingerSeparationOffset);
                writer.Write(value1);

                //the buffer after write
                List<byte> buffer = writer.Buffer;

                //calculate the check sum
                this.CheckSum = XMatrix.CalculateChecksum(buffer);

                // The checksum covers only the bytes written before it and is then appended.
                // Encode therefore also overwrites CheckSum on this instance.
                writer.Write(this.CheckSum);

                return writer.Buffer;
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to encode PrivateConfigMax11871P6: {0}", ex.Message);

                return null;
            }
        }

        /// <summary>
        /// base.Clone copies the inherited part first. If config is not of this type, nothing
        /// further is copied and RefConfig keeps its previous value; otherwise the source becomes
        /// RefConfig and each field declared here is copied from it.
        /// </summary>
        public override void Clone(ConfigBase config)
        {
            try
            {
                this.IsBatchUpdate = true;

                base.Clone(config);

                var source = config as PrivateConfigMax11871P6;
                if (source != null)
                {
                    this.RefConfig = source;

                    this.NumberOfDrivePhaseDelay = source.NumberOfDrivePhaseDelay;
                    this.NumberOfOffsetPhaseDelay = source.NumberOfOffsetPhaseDelay;
                    this.Reserved19 = source.Reserved19;

                    this.OffsetAmplitude = source.OffsetAmplitude;
                    this.TouchThresholdNegative = source.TouchThresholdNegative;
                    this.TouchThresholdPositive = source.TouchThresholdPositive;

                    this.StylusDetectThreshold = source.StylusDetectThreshold;
                    this.Reserved07 = source.Reserved07;
                    this.Reserved08 = source.Reserved08;
                    this.Reserved15 = source.Reserved15;

                    this.BaselineThresholdPositive = source.BaselineThresholdPositive;
                    this.BaselineThresholdNegative = source.BaselineThresholdNegative;
                    this.Reserved22 = source.Reserved22;

                    this.FingerSeparationOffset = source.FingerSeparationOffset;
                    this.FingerSeparationSlope = source.FingerSeparationSlope;

                    //add field for ROS >= 0.8
                    this.HoverPeakThreshold0 = source.HoverPeakThreshold0;
                    this.HoverPeakThreshold1 = source.HoverPeakThreshold1;
                    this.HoverPeakThreshold2 = source.HoverPeakThreshold2;
                    this.HoverPeakThreshold3 = source.HoverPeakThreshold3;

                    this.HoverEnergyThreshold0 = source.HoverEnergyThreshold0;
                    this.HoverEnergyThreshold1 = source.HoverEnergyThreshold1;

                    this.Reserved2_08 = source.Reserved2_08;
                    this.EnablePalmRejection = source.EnablePalmRejection;
                    this.NumberOfPixelsForPalm = source._numberOfPixelsForPalm;

                    this.PalmPixelThreshold = source.PalmPixelThreshold;
                }
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to clone PrivateConfigMax11871P6: {0}", ex.Message);
            }
            finally
            {
                this.IsBatchUpdate = false;
                this.UpdateText();
            }
        }

        /// <summary>
        /// After base.Clear, sets each field declared here to zero or false, which differs from a
        /// new instance's defaults. Batch mode again defers UpdateText to a single call in finally.
        /// </summary>
        public override void Clear()
        {
            try
            {
                this.IsBatchUpdate = true;

                base.Clear();

                this.NumberOfDrivePhaseDelay = 0;
                this.NumberOfOffsetPhaseDelay = 0;
                this.Reserved19 = 0;

                this.OffsetAmplitude = 0;
                this.TouchThresholdNegative = 0;
                this.TouchThresholdPositive = 0;
                this.StylusDetectThreshold = 0;
                this.Reserved07 = 0;
                this.Reserved08 = 0;
                this.Reserved15 = 0;

                this.BaselineThresholdPositive = 0;
                this.BaselineThresholdNegative = 0;
                this.Reserved22 = 0;

                this.FingerSeparationOffset = 0;
                this.FingerSeparationSlope = 0;

                this.HoverPeakThreshold0 = 0;
                this.HoverPeakThreshold1 = 0;
                this.HoverPeakThreshold2 = 0;
                this.HoverPeakThreshold3 = 0;

                this.HoverEnergyThreshold0 = 0;
                this.HoverEnergyThreshold1 = 0;

                this.Reserved2_08 = 0;
                this.EnablePalmRejection = false;
                this.NumberOfPixelsForPalm = 0;

                this.PalmPixelThreshold = 0;
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to clone PrivateConfigMax11871P6: {0}", ex.Message);
            }
            finally
            {
                this.IsBatchUpdate = false;
                this.UpdateText();
            }
        }
    }
}
