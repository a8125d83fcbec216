/*
 * Holds one controller configuration block as typed, change-notifying properties and converts it
 * to and from a raw byte list. Decode strips a six-byte prefix, reads the rest field by field and
 * splits packed bytes and words into separate values. Encode writes the same fields in the same
 * order, repacks the bit fields and appends a checksum over everything written before it. Clone
 * copies every property from another instance and Clear zeroes them. Decode, Clone and Clear raise
 * IsBatchUpdate while assigning, then reset it and call UpdateText once in a finally block, so a
 * bulk change ends in one refresh even on failure.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using Shared;

namespace TouchController
{
    /// <summary>
    /// Every value property below follows one pattern: an assignment equal to the stored value is
    /// ignored; otherwise the value is stored, OnPropertyChanged is raised with the property name
    /// as a string, and UpdateText runs. The string must be edited together with any rename. The
    /// byte layout is fixed by the read order in Decode and the write order in Encode, not by the
    /// order of the properties here.
    /// </summary>
    public class PrivateConfigMax11876P8 : PrivateConfigBase
    {
        #region Properties
        /// <summary>
        /// Encode writes this as two bytes through a UInt16 cast, so the Int16 keeps its
        /// two's-complement bit pattern; for example -300 goes out as 0xFED4.
        /// </summary>
        public Int16 TouchThresholdPositive
        {
            get { return _touchThresholdPositive; }
            set
            {
                if (_touchThresholdPositive != value)
                {
                    _touchThresholdPositive = value;
                    OnPropertyChanged("TouchThresholdPositive");
                    UpdateText();
                }
            }
        }

        public Int16 TouchThresholdNegative
        {
            get { return _touchThresholdNegative; }
            set
            {
                if (_touchThresholdNegative != value)
                {
                    _touchThresholdNegative = value;
                    OnPropertyChanged("TouchThresholdNegative");
                    UpdateText();
                }
            }
        }

        public Int16 StylusDetectThreshold
        {
            get { return _stylusDetectThreshold; }
            set
            {
                if (_stylusDetectThreshold != value)
                {
                    _stylusDetectThreshold = value;
                    OnPropertyChanged("StylusDetectThreshold");
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// Stored in the low four bits of a shared byte, with HoverPeakThreshold1 in the high four.
        /// Decode masks with 0x0F, so a decoded value is 0..15. Encode ORs this value in without
        /// masking, so keep it within 0..15 before encoding.
        /// </summary>
        public Byte HoverPeakThreshold0
        {
            get { return _hoverPeakThreshold0; }
            set
            {
                if (_hoverPeakThreshold0 != value)
                {
                    _hoverPeakThreshold0 = value;
                    OnPropertyChanged("HoverPeakThreshold0");
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// High nibble of the byte shared with HoverPeakThreshold0. Encode shifts it left by four
        /// inside a Byte cast, so only its low four bits survive. The defaults 7 and 11 pack as (7
        /// &lt;&lt; 4) | 11 = 0x7B.
        /// </summary>
        public Byte HoverPeakThreshold1
        {
            get { return _hoverPeakThreshold1; }
            set
            {
                if (_hoverPeakThreshold1 != value)
                {
                    _hoverPeakThreshold1 = value;
                    OnPropertyChanged("HoverPeakThreshold1");
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// Shares a byte with HoverPeakThreshold3 in the same way: this value in the low nibble,
        /// that one in the high nibble. The defaults 7 and 11 pack as (11 &lt;&lt; 4) | 7 = 0xB7.
        /// </summary>
        public Byte HoverPeakThreshold2
        {
            get { return _hoverPeakThreshold2; }
            set
            {
                if (_hoverPeakThreshold2 != value)
                {
                    _hoverPeakThreshold2 = value;
                    OnPropertyChanged("HoverPeakThreshold2");
                    UpdateText();
                }
            }
        }

        public Byte HoverPeakThreshold3
        {
            get { return _hoverPeakThreshold3; }
            set
            {
                if (_hoverPeakThreshold3 != value)
                {
                    _hoverPeakThreshold3 = value;
                    OnPropertyChanged("HoverPeakThreshold3");
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// An Int16 that occupies a single byte. Decode reads one unsigned byte into it, so after
        /// decoding it holds 0..255. Encode writes only its low byte, so the initial -1 goes out as
        /// 0xFF and decodes back as 255.
        /// </summary>
        public Int16 Reserved07
        {
            get { return _reserved07; }
            set
            {
                if (_reserved07 != value)
                {
                    _reserved07 = value;
                    OnPropertyChanged("Reserved07");
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// Low nibble of the byte whose high nibble is HoverPeakThreshold4. Like the other nibbles
        /// it decodes to 0..15, and it must stay in that range for Encode.
        /// </summary>
        public Byte HoverPeakThresholdOffset
        {
            get { return _hoverPeakThresholdOffset; }
            set
            {
                if (_hoverPeakThresholdOffset != value)
                {
                    _hoverPeakThresholdOffset = value;
                    OnPropertyChanged("HoverPeakThresholdOffset");
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// High nibble of the byte shared with HoverPeakThresholdOffset. It is written after
        /// Reserved07 and before MaximumThresholdMin.
        /// </summary>
        public Byte HoverPeakThreshold4
        {
            get { return _hoverPeakThreshold4; }
            set
            {
                if (_hoverPeakThreshold4 != value)
                {
                    _hoverPeakThreshold4 = value;
                    OnPropertyChanged("HoverPeakThreshold4");
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// Like Reserved07, this occupies one byte on the wire despite its Int16 type, so the
        /// initial -1 is written as 0xFF.
        /// </summary>
        public Int16 Reserved08
        {
            get { return _reserved08; }
            set
            {
                if (_reserved08 != value)
                {
                    _reserved08 = value;
                    OnPropertyChanged("Reserved08");
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// A single byte (0..255), while MaximumThresholdMax is a two-byte Int16 at a later
        /// position in the layout.
        /// </summary>
        public Byte MaximumThresholdMin
        {
            get { return _maximumThresholdMin; }
            set
            {
                if (_maximumThresholdMin != value)
                {
                    _maximumThresholdMin = value;
                    OnPropertyChanged("MaximumThresholdMin");
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// Two bytes. It sits between ThresholdNoiseMaximum and ThresholdEdgeMaximum in both Decode
        /// and Encode.
        /// </summary>
        public Int16 MaximumThresholdMax
        {
            get { return _maximumThresholdMax; }
            set
            {
                if (_maximumThresholdMax != value)
                {
                    _maximumThresholdMax = value;
                    OnPropertyChanged("MaximumThresholdMax");
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// Two bytes, read between MaximumBlobs and StylusPeakMinimum. Its field has no
        /// initializer, so a new instance starts at 0.
        /// </summary>
        public Int16 SignalPeak
        {
            get { return _signalPeak; }
            set
            {
                if (_signalPeak != value)
                {
                    _signalPeak = value;
                    OnPropertyChanged("SignalPeak");
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// One byte. On the wire it follows GripSuppressionY, not the other way round.
        /// </summary>
        public Byte GripSuppressionX
        {
            get { return _gripSuppressionX; }
            set
            {
                if (_gripSuppressionX != value)
                {
                    _gripSuppressionX = value;
                    OnPropertyChanged("GripSuppressionX");
                    UpdateText();
                }
            }
        }

        public Byte GripSuppressionY
        {
            get { return _gripSuppressionY; }
            set
            {
                if (_gripSuppressionY != value)
                {
                    _gripSuppressionY = value;
                    OnPropertyChanged("GripSuppressionY");
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// Bit 7 of the byte whose lower seven bits hold NumberOfPixelsForPalm. Decode treats a set
        /// top bit as true, and Encode writes true as 1 &lt;&lt; 7.
        /// </summary>
        public Boolean EnablePalmRejection
        {
            get { return _enablePalmRejection; }
            set
            {
                if (_enablePalmRejection != value)
                {
                    _enablePalmRejection = value;
                    OnPropertyChanged("EnablePalmRejection");
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// Decode masks with 0x7F, so it holds 0..127. Encode ORs it in unmasked, so a value of 128
        /// or more would also set bit 7, which is the palm-rejection flag. Keep it at or below 127.
        /// </summary>
        public Byte NumberOfPixelsForPalm
        {
            get { return _numberOfPixelsForPalm; }
            set
            {
                if (_numberOfPixelsForPalm != value)
                {
                    _numberOfPixelsForPalm = value;
                    OnPropertyChanged("NumberOfPixelsForPalm");
                    UpdateText();
                }
            }
        }

        public Byte PalmPixelThreshold
        {
            get { return _palmPixelThreshold; }
            set
            {
                if (_palmPixelThreshold != value)
                {
                    _palmPixelThreshold = value;
                    OnPropertyChanged("PalmPixelThreshold");
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// A signed value carried in one raw byte. Decode casts the byte to SByte, so 0xFF becomes
        /// -1. Encode casts back to Byte, so the initial -1 is written as 0xFF.
        /// </summary>
        public SByte DrivePhaseDelay1
        {
            get { return _drivePhaseDelay1; }
            set
            {
                if (_drivePhaseDelay1 != value)
                {
                    _drivePhaseDelay1 = value;
                    OnPropertyChanged("DrivePhaseDelay1");
                    UpdateText();
                }
            }
        }

        public SByte DrivePhaseDelay2
        {
            get { return _drivePhaseDelay2; }
            set
            {
                if (_drivePhaseDelay2 != value)
                {
                    _drivePhaseDelay2 = value;
                    OnPropertyChanged("DrivePhaseDelay2");
                    UpdateText();
                }
            }
        }

        public SByte DrivePhaseDelay3
        {
            get { return _drivePhaseDelay3; }
            set
            {
                if (_drivePhaseDelay3 != value)
                {
                    _drivePhaseDelay3 = value;
                    OnPropertyChanged("DrivePhaseDelay3");
                    UpdateText();
                }
            }
        }

        public SByte ReservedByte1
        {
            get { return _reservedByte1; }
            set
            {
                if (_reservedByte1 != value)
                {
                    _reservedByte1 = value;
                    OnPropertyChanged("ReservedByte1");
                    UpdateText();
                }
            }
        }

        public SByte OffsetPhaseDelay1
        {
            get { return _offsetPhaseDelay1; }
            set
            {
                if (_offsetPhaseDelay1 != value)
                {
                    _offsetPhaseDelay1 = value;
                    OnPropertyChanged("OffsetPhaseDelay1");
                    UpdateText();
                }
            }
        }

        public SByte OffsetPhaseDelay2
        {
            get { return _offsetPhaseDelay2; }
            set
            {
                if (_offsetPhaseDelay2 != value)
                {
                    _offsetPhaseDelay2 = value;
                    OnPropertyChanged("OffsetPhaseDelay2");
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// An unsigned single byte. The initial 192 is 0xC0 on the wire.
        /// </summary>
        public Byte OffsetAmplitude1
        {
            get { return _offsetAmplitude1; }
            set
            {
                if (_offsetAmplitude1 != value)
                {
                    _offsetAmplitude1 = value;
                    OnPropertyChanged("OffsetAmplitude1");
                    UpdateText();
                }
            }
        }

        public Byte OffsetAmplitude2
        {
            get { return _offsetAmplitude2; }
            set
            {
                if (_offsetAmplitude2 != value)
                {
                    _offsetAmplitude2 = value;
                    OnPropertyChanged("OffsetAmplitude2");
                    UpdateText();
                }
            }
        }

        public SByte ReservedByte2
        {
            get { return _reservedByte2; }
            set
            {
                if (_reservedByte2 != value)
                {
                    _reservedByte2 = value;
                    OnPropertyChanged("ReservedByte2");
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// One byte, written between GSelect and ReservedByte3.
        /// </summary>
        public Byte CorrelatorDelay
        {
            get { return _correlatorDelay; }
            set
            {
                if (_correlatorDelay != value)
                {
                    _correlatorDelay = value;
                    OnPropertyChanged("CorrelatorDelay");
                    UpdateText();
                }
            }
        }

        public SByte ReservedByte3
        {
            get { return _reservedByte3; }
            set
            {
                if (_reservedByte3 != value)
                {
                    _reservedByte3 = value;
                    OnPropertyChanged("ReservedByte3");
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// The upper eleven bits of a 16-bit word whose low five bits are DeBouncingFrames. Decode
        /// shifts a signed Int16, so a word with its top bit set gives a negative value; for
        /// example 0xFFE0 decodes to -1. The decoded range is -1024..1023.
        /// </summary>
        public Int16 BaselineThresholdPositive
        {
            get { return _baselineThresholdPositive; }
            set
            {
                if (_baselineThresholdPositive != value)
                {
                    _baselineThresholdPositive = value;
                    OnPropertyChanged("BaselineThresholdPositive");
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// The low eleven bits of an unsigned word whose top five bits are Reserved22, so it
        /// decodes to 0..2047. Encode ORs it in unmasked, so it must stay in that range to leave
        /// Reserved22 intact.
        /// </summary>
        public Int16 BaselineThresholdNegative
        {
            get { return _baselineThresholdNegative; }
            set
            {
                if (_baselineThresholdNegative != value)
                {
                    _baselineThresholdNegative = value;
                    OnPropertyChanged("BaselineThresholdNegative");
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// Holds the top five bits of the word shared with BaselineThresholdNegative, so it decodes
        /// to 0..31.
        /// </summary>
        public Byte Reserved22
        {
            get { return _reserved22; }
            set
            {
                if (_reserved22 != value)
                {
                    _reserved22 = value;
                    OnPropertyChanged("Reserved22");
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// The low ten bits (0..1023) of a word whose top six bits are FingerSeparationSlope
        /// (0..63). The defaults 429 and 10 pack as (10 &lt;&lt; 10) | 429 = 0x29AD.
        /// </summary>
        public Int16 FingerSeparationOffset
        {
            get { return _fingerSeparationOffset; }
            set
            {
                if (_fingerSeparationOffset != value)
                {
                    _fingerSeparationOffset = value;
                    OnPropertyChanged("FingerSeparationOffset");
                    UpdateText();
                }
            }
        }

        public Byte FingerSeparationSlope
        {
            get { return _fingerSeparationSlope; }
            set
            {
                if (_fingerSeparationSlope != value)
                {
                    _fingerSeparationSlope = value;
                    OnPropertyChanged("FingerSeparationSlope");
                    UpdateText();
                }
            }
        }

        public Int16 ReservedWord1
        {
            get { return _reservedWord1; }
            set
            {
                if (_reservedWord1 != value)
                {
                    _reservedWord1 = value;
                    OnPropertyChanged("ReservedWord1");
                    UpdateText();
                }
            }
        }

        public Int16 ReservedWord2
        {
            get { return _reservedWord2; }
            set
            {
                if (_reservedWord2 != value)
                {
                    _reservedWord2 = value;
                    OnPropertyChanged("ReservedWord2");
                    UpdateText();
                }
            }
        }

        public Int16 ReservedWord3
        {
            get { return _reservedWord3; }
            set
            {
                if (_reservedWord3 != value)
                {
                    _reservedWord3 = value;
                    OnPropertyChanged("ReservedWord3");
                    UpdateText();
                }
            }
        }

        public Int16 ReservedWord4
        {
            get { return _reservedWord4; }
            set
            {
                if (_reservedWord4 != value)
                {
                    _reservedWord4 = value;
                    OnPropertyChanged("ReservedWord4");
                    UpdateText();
                }
            }
        }

        public Int16 ReservedWord5
        {
            get { return _reservedWord5; }
            set
            {
                if (_reservedWord5 != value)
                {
                    _reservedWord5 = value;
                    OnPropertyChanged("ReservedWord5");
                    UpdateText();
                }
            }
        }

        public Int16 ReservedWord6
        {
            get { return _reservedWord6; }
            set
            {
                if (_reservedWord6 != value)
                {
                    _reservedWord6 = value;
                    OnPropertyChanged("ReservedWord6");
                    UpdateText();
                }
            }
        }

        public Int16 ReservedWord7
        {
            get { return _reservedWord7; }
            set
            {
                if (_reservedWord7 != value)
                {
                    _reservedWord7 = value;
                    OnPropertyChanged("ReservedWord7");
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// XmlIgnore keeps this out of XmlSerializer output, so the reference is not saved or
        /// restored with the other properties. The getter casts with as and returns null if the
        /// stored object is another type. Unlike the value properties, the setter does not call
        /// UpdateText.
        /// </summary>
        [XmlIgnore]
        public PrivateConfigMax11876P8 RefConfig
        {
            get { return _refConfig as PrivateConfigMax11876P8; }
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

        #region Methods
        /// <summary>
        /// After the base call, RefConfig mirrors the given config. A config of any other type sets
        /// RefConfig to null through the as-cast.
        /// </summary>
        public override void SetReference(ConfigBase config)
        {
            base.SetReference(config);
            RefConfig = config as PrivateConfigMax11876P8;
        }

        /// <summary>
        /// Returns true only when every field through the trailing checksum was read without an
        /// exception. The trailing checksum is copied into CheckSum as read. The caller's list is
        /// modified, because its first six bytes are removed before reading. On failure the error
        /// is logged, and any fields read before the exception keep their new values.
        /// </summary>
        public override bool Decode(List<Byte> buffer)
        {
            var result = false;

            try
            {
                // Set before the first assignment so that the many setter calls below run in batch
                // mode until the finally block clears it.
                IsBatchUpdate = true;

                /* remove header and size fields */
                buffer.RemoveRange(0, 6);

                // Remove the six-byte prefix. RemoveRange throws when the list has fewer than six
                // bytes, and that exception is caught below, so Decode returns false.
                var reader = new ByteBufferReader(buffer);
                var tempByte = (Byte)0;

                TouchThresholdPositive = reader.ReadInt16();
                TouchThresholdNegative = reader.ReadInt16();
                StylusDetectThreshold = reader.ReadInt16();

                // Low nibble to HoverPeakThreshold0, high nibble to HoverPeakThreshold1. A Byte
                // shifted right gives 0..15 with no sign bits; for example 0x7B yields 11 and 7.
                tempByte = reader.ReadByte();
                HoverPeakThreshold0 = (Byte)((tempByte & 0x0F));
                HoverPeakThreshold1 = (Byte)((tempByte >> 4));

                tempByte = reader.ReadByte();
                HoverPeakThreshold2 = (Byte)((tempByte & 0x0F));
                HoverPeakThreshold3 = (Byte)((tempByte >> 4));

                // Only one byte is read here, although the property is an Int16.
                Reserved07 = reader.ReadByte();

                tempByte = reader.ReadByte();
                HoverPeakThresholdOffset = (Byte)((tempByte & 0x0F));
                HoverPeakThreshold4 = (Byte)((tempByte >> 4));

                // These two are one byte each, read as unsigned.
                MaximumThresholdMin = reader.ReadByte();
                Reserved08 = reader.ReadByte();

                // Two-byte values for members not declared in this class are interleaved with this
                // class's own fields, so the layout spans both. Their read order must match Encode
                // exactly.
                ThresholdNoiseMinimum = reader.ReadInt16();
                ThresholdNoiseMaximum = reader.ReadInt16();
                MaximumThresholdMax = reader.ReadInt16();
                ThresholdEdgeMaximum = reader.ReadInt16();
                FingerEnergyMinimum = reader.ReadInt16();
                MaximumBlobs = reader.ReadInt16();
                SignalPeak = reader.ReadInt16();
                StylusPeakMinimum = reader.ReadInt16();
                // Y is read before X, and Encode writes them in the same order. Swapping only one
                // side would exchange the two values.
                GripSuppressionY = reader.ReadByte();
                GripSuppressionX = reader.ReadByte();
                PalmPixelThreshold = reader.ReadByte();

                // Splits a flag byte; for example 0x9E gives NumberOfPixelsForPalm = 30 and
                // EnablePalmRejection = true.
                tempByte = reader.ReadByte();
                NumberOfPixelsForPalm = (Byte)((tempByte & 0x7F));
                EnablePalmRejection = (((Byte)(tempByte >> 7)) == 0) ? false : true;
                // The Byte-to-SByte casts reinterpret the bit pattern, so bytes 0x80..0xFF become
                // -128..-1.
                DrivePhaseDelay1 = (SByte)reader.ReadByte();
                DrivePhaseDelay2 = (SByte)reader.ReadByte();
                DrivePhaseDelay3 = (SByte)reader.ReadByte();
                ReservedByte1 = (SByte)reader.ReadByte();
                OffsetPhaseDelay1 = (SByte)reader.ReadByte();
                OffsetPhaseDelay2 = (SByte)reader.ReadByte();
                OffsetAmplitude1 = reader.ReadByte();
                OffsetAmplitude2 = reader.ReadByte();
                ReservedByte2 = (SByte)reader.ReadByte();
                // GSelect is a member declared outside this class. It is one byte between
                // ReservedByte2 and CorrelatorDelay.
                GSelect = reader.ReadByte();
                CorrelatorDelay = reader.ReadByte();
                ReservedByte3 = (SByte)reader.ReadByte();

                Int16 tempShort = 0;

                // The low two bits select ScanCycle and the upper fourteen bits are
                // DeBouncingThreshold. For example the word 0x0191 (401) gives ScanCycle value 1
                // and DeBouncingThreshold 100. Because tempShort is signed, a set top bit makes
                // the threshold negative.
                tempShort = reader.ReadInt16();
                ScanCycle = (ScanCycleMode)((Byte)(tempShort & 0x0003));
                DeBouncingThreshold = (Int16)(tempShort >> 2);

                // DeBouncingFrames is the low five bits (0..31). For example 0x0A03 gives 3 frames
                // and BaselineThresholdPositive 80.
                tempShort = reader.ReadInt16();
                DeBouncingFrames = (Int16)(tempShort & 0x1F);
                BaselineThresholdPositive = (Int16)(tempShort >> 5);

                UInt16 tempWord = 0;

                // Read as UInt16 so that the right shift fills with zeros; Reserved22 is therefore
                // 0..31 and never negative. With BaselineThresholdNegative 200 and Reserved22 0,
                // the word is 0x00C8.
                tempWord = reader.ReadUInt16();
                BaselineThresholdNegative = (Int16)(tempWord & 0x07FF);
                Reserved22 = (Byte)(tempWord >> 11);

                // For example 0x29AD splits into FingerSeparationOffset 429 (0x1AD) and
                // FingerSeparationSlope 10.
                tempWord = reader.ReadUInt16();
                FingerSeparationOffset = (Int16)(tempWord & 0x3FF);
                FingerSeparationSlope = (Byte)(tempWord >> 10);

                // Seven plain reserved words complete the block before the checksum.
                ReservedWord1 = reader.ReadInt16();
                ReservedWord2 = reader.ReadInt16();
                ReservedWord3 = reader.ReadInt16();
                ReservedWord4 = reader.ReadInt16();
                ReservedWord5 = reader.ReadInt16();
                ReservedWord6 = reader.ReadInt16();
                ReservedWord7 = reader.ReadInt16();

                // The final two bytes. Reading past the end of the data here throws and leaves
                // result false.
                CheckSum = reader.ReadUInt16();

                // Set only after the last read, so any exception above leaves the method returning
                // false.
                result = true;
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to decode PrivateConfigMax11876P8: {0}", ex.Message);
            }
            finally
            {
                // Runs on success and failure alike, so batch mode never stays on and the text is
                // refreshed once.
                IsBatchUpdate = false;
                UpdateText();
            }

            return result;
        }

        /// <summary>
        /// Produces the payload without the six-byte prefix that Decode strips, followed by a
        /// two-byte checksum. As a side effect it overwrites CheckSum. If an exception occurs, it
        /// logs the error and returns null, so callers must check for null.
        /// </summary>
        public override List<Byte> Encode()
        {
            try
            {
                var temp = (Byte)0x00;
                var writer = new ByteBufferWriter();

                // Casting to UInt16 selects the two-byte Write overload. In the default unchecked
                // context an Int16 cast keeps its bits, so -1 is written as 0xFFFF.
                writer.Write((UInt16)TouchThresholdPositive);
                writer.Write((UInt16)TouchThresholdNegative);
                writer.Write((UInt16)StylusDetectThreshold);

                // The high nibble is placed first and the low nibble is ORed in, mirroring the
                // split in Decode.
                temp = (Byte)HoverPeakThreshold1;
                temp = (Byte)((temp << 4) | HoverPeakThreshold0);
                writer.Write(temp);

                temp = (Byte)HoverPeakThreshold3;
                temp = (Byte)((temp << 4) | HoverPeakThreshold2);
                writer.Write(temp);

                // A Byte cast keeps only the low eight bits, so -1 becomes 0xFF and 300 would
                // become 44.
                writer.Write((Byte)Reserved07);

                temp = (Byte)HoverPeakThreshold4;
                temp = (Byte)((temp << 4) | HoverPeakThresholdOffset);
                writer.Write(temp);

                // Byte-typed values use the one-byte Write overload, so no cast is needed.
                writer.Write(MaximumThresholdMin);
                writer.Write((Byte)Reserved08);
                writer.Write((UInt16)ThresholdNoiseMinimum);
                writer.Write((UInt16)ThresholdNoiseMaximum);
                writer.Write((UInt16)MaximumThresholdMax);
                writer.Write((UInt16)ThresholdEdgeMaximum);
                writer.Write((UInt16)FingerEnergyMinimum);
                writer.Write((UInt16)MaximumBlobs);
                writer.Write((UInt16)SignalPeak);
                writer.Write((UInt16)StylusPeakMinimum);
                // Y before X, matching the order Decode reads them.
                writer.Write(GripSuppressionY);
                writer.Write(GripSuppressionX);
                writer.Write(PalmPixelThreshold);

                // The flag goes into bit 7 and the pixel count into bits 0..6; true and 30 give (1
                // << 7) | 30 = 0x9E.
                temp = (Byte)((EnablePalmRejection == true) ? 1 : 0);
                temp = (Byte)((Byte)(temp << 7) | NumberOfPixelsForPalm);
                writer.Write(temp);

                writer.Write((Byte)DrivePhaseDelay1);
                writer.Write((Byte)DrivePhaseDelay2);
                writer.Write((Byte)DrivePhaseDelay3);
                writer.Write((Byte)ReservedByte1);
                writer.Write((Byte)OffsetPhaseDelay1);
                writer.Write((Byte)OffsetPhaseDelay2);
                writer.Write(OffsetAmplitude1);
                writer.Write(OffsetAmplitude2);
                writer.Write((Byte)ReservedByte2);
                writer.Write(GSelect);
                writer.Write(CorrelatorDelay);
                writer.Write((Byte)ReservedByte3);
                // DeBouncingThreshold is shifted left by two and ScanCycle is ORed into the low
                // bits without a mask, so its numeric value must stay within 0..3. Threshold 100
                // with mode 1 gives 401 (0x0191).
                UInt16 temp16 = (UInt16)(DeBouncingThreshold);
                temp16 = (UInt16)((UInt16)(temp16 << 2) | (byte)ScanCycle);
                writer.Write(temp16);

                // After the shift, the cast to UInt16 drops bits above sixteen, so only the low
                // eleven bits of BaselineThresholdPositive survive. For example 80 with 3 frames
                // gives 0x0A03.
                temp16 = (UInt16)((UInt16)BaselineThresholdPositive << 5);
                temp16 = (UInt16)(temp16 | (UInt16)DeBouncingFrames);
                writer.Write(temp16);

                // Only the low five bits of Reserved22 fit above bit 11. BaselineThresholdNegative
                // is ORed into the lower eleven bits.
                temp16 = (UInt16)((UInt16)Reserved22 << 11);
                temp16 = (UInt16)(temp16 | (UInt16)BaselineThresholdNegative);
                writer.Write(temp16);

                // Slope 10 and offset 429 give (10 << 10) | 429 = 0x29AD.
                temp16 = (UInt16)((UInt16)FingerSeparationSlope << 10);
                temp16 = (UInt16)(temp16 | (UInt16)FingerSeparationOffset);
                writer.Write(temp16);

                writer.Write((UInt16)ReservedWord1);
                writer.Write((UInt16)ReservedWord2);
                writer.Write((UInt16)ReservedWord3);
                writer.Write((UInt16)ReservedWord4);
                writer.Write((UInt16)ReservedWord5);
                writer.Write((UInt16)ReservedWord6);
                writer.Write((UInt16)ReservedWord7);

                // The checksum covers every byte written so far but not itself, and it is appended
                // as the last two bytes.
                var buffer = writer.Buffer;
                CheckSum = XMatrix.CalculateChecksum(buffer);
                writer.Write(CheckSum);

                return writer.Buffer;
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to encode PrivateConfigMax11876P8: {0}", ex.Message);
            }

            // Reached only after an exception has been logged.
            return null;
        }

        /// <summary>
        /// When config is of this type, RefConfig is pointed at it and every property declared here
        /// is copied through its setter. For null or another type, nothing beyond base.Clone
        /// happens here. Members such as GSelect and ScanCycle are not assigned in this method.
        /// </summary>
        public override void Clone(ConfigBase config)
        {
            try
            {
                IsBatchUpdate = true;
                base.Clone(config);
                var temp = config as PrivateConfigMax11876P8;

                if (temp != null)
                {
                    // After cloning, the source instance also becomes this object's reference
                    // config.
                    RefConfig = temp;

                    TouchThresholdNegative = temp.TouchThresholdNegative;
                    TouchThresholdPositive = temp.TouchThresholdPositive;
                    StylusDetectThreshold = temp.StylusDetectThreshold;
                    HoverPeakThreshold0 = temp.HoverPeakThreshold0;
                    HoverPeakThreshold1 = temp.HoverPeakThreshold1;
                    HoverPeakThreshold2 = temp.HoverPeakThreshold2;
                    HoverPeakThreshold3 = temp.HoverPeakThreshold3;
                    Reserved07 = temp.Reserved07;
                    HoverPeakThresholdOffset = temp.HoverPeakThresholdOffset;
                    HoverPeakThreshold4 = temp.HoverPeakThreshold4;
                    Reserved08 = temp.Reserved08;
                    GripSuppressionX = temp.GripSuppressionX;
                    GripSuppressionY = temp.GripSuppressionY;
                    MaximumThresholdMin = temp.MaximumThresholdMin;
                    MaximumThresholdMax = temp.MaximumThresholdMax;
                    DrivePhaseDelay1 = temp.DrivePhaseDelay1;
                    DrivePhaseDelay2 = temp.DrivePhaseDelay2;
                    DrivePhaseDelay3 = temp.DrivePhaseDelay3;
                    ReservedByte1 = temp.ReservedByte1;
                    OffsetPhaseDelay1 = temp.OffsetPhaseDelay1;
                    OffsetPhaseDelay2 = temp.OffsetPhaseDelay2;
                    OffsetAmplitude1 = temp.OffsetAmplitude1;
                    OffsetAmplitude2 = temp.OffsetAmplitude2;
                    ReservedByte2 = temp.ReservedByte2;
                    CorrelatorDelay = temp.CorrelatorDelay;
                    ReservedByte3 = temp.ReservedByte3;
                    EnablePalmRejection = temp.EnablePalmRejection;
                    NumberOfPixelsForPalm = temp.NumberOfPixelsForPalm;
                    PalmPixelThreshold = temp.PalmPixelThreshold;
                    BaselineThresholdPositive = temp.BaselineThresholdPositive;
                    BaselineThresholdNegative = temp.BaselineThresholdNegative;
                    Reserved22 = temp.Reserved22;
                    FingerSeparationOffset = temp.FingerSeparationOffset;
                    FingerSeparationSlope = temp.FingerSeparationSlope;
                    SignalPeak = temp.SignalPeak;
                    ReservedWord1 = temp.ReservedWord1;
                    ReservedWord2 = temp.ReservedWord2;
                    ReservedWord3 = temp.ReservedWord3;
                    ReservedWord4 = temp.ReservedWord4;
                    ReservedWord5 = temp.ReservedWord5;
                    ReservedWord6 = temp.ReservedWord6;
                    ReservedWord7 = temp.ReservedWord7;
                }
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to clone PrivateConfigMax11876P8: {0}", ex.Message);
            }
            finally
            {
                IsBatchUpdate = false;
                UpdateText();
            }
        }

        /// <summary>
        /// Sets every property declared here to zero or false, not to the field initializers. A
        /// cleared instance therefore differs from a new one; for example the reserved words become
        /// 0 instead of -1, and OffsetAmplitude1 becomes 0 instead of 192.
        /// </summary>
        public override void Clear()
        {
            try
            {
                IsBatchUpdate = true;
                base.Clear();

                TouchThresholdNegative = 0;
                TouchThresholdPositive = 0;
                StylusDetectThreshold = 0;
                HoverPeakThreshold0 = 0;
                HoverPeakThreshold1 = 0;
                HoverPeakThreshold2 = 0;
                HoverPeakThreshold3 = 0;
                Reserved07 = 0;
                HoverPeakThresholdOffset = 0;
                HoverPeakThreshold4 = 0;
                Reserved08 = 0;
                GripSuppressionX = 0;
                GripSuppressionY = 0;
                MaximumThresholdMin = 0;
                MaximumThresholdMax = 0;
                DrivePhaseDelay1 = 0;
                DrivePhaseDelay2 = 0;
                DrivePhaseDelay3 = 0;
                ReservedByte1 = 0;
                OffsetPhaseDelay1 = 0;
                OffsetPhaseDelay2 = 0;
                OffsetAmplitude1 = 0;
                OffsetAmplitude2 = 0;
                ReservedByte2 = 0;
                CorrelatorDelay = 0;
                ReservedByte3 = 0;
                EnablePalmRejection = false;
                NumberOfPixelsForPalm = 0;
                PalmPixelThreshold = 0;
                BaselineThresholdPositive = 0;
                BaselineThresholdNegative = 0;
                Reserved22 = 0;
                FingerSeparationOffset = 0;
                FingerSeparationSlope = 0;
                SignalPeak = 0;
                ReservedWord1 = 0;
                ReservedWord2 = 0;
                ReservedWord3 = 0;
                ReservedWord4 = 0;
                ReservedWord5 = 0;
                ReservedWord6 = 0;
                ReservedWord7 = 0;
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to clone PrivateConfigMax11876P8: {0}", ex.Message);
            }
            finally
            {
                IsBatchUpdate = false;
                UpdateText();
            }
        }
        #endregion

        #region Fields
        /// <summary>
        /// Initial values of a new instance, kept until Decode, Clone or a setter changes them.
        /// Clear does not restore them.
        /// </summary>
        private Int16 _touchThresholdNegative = 300;
        private Int16 _touchThresholdPositive = 300;
        private Int16 _stylusDetectThreshold = 65;
        private Byte _hoverPeakThreshold0 = 11;
        private Byte _hoverPeakThreshold1 = 7;
        private Byte _hoverPeakThreshold2 = 7;
        private Byte _hoverPeakThreshold3 = 11;
        /// <summary>
        /// A reserved value of -1 encodes as all-ones bytes: 0xFF for the one-byte slots and 0xFFFF
        /// for the word slots.
        /// </summary>
        private Int16 _reserved07 = (Int16)(-1);
        private Byte _hoverPeakThresholdOffset;
        private Byte _hoverPeakThreshold4;
        private Int16 _reserved08 = (Int16)(-1);
        private Byte _gripSuppressionX = 20;
        private Byte _gripSuppressionY = 20;
        private Byte _maximumThresholdMin = 200;
        private Int16 _maximumThresholdMax = 1000;
        private SByte _drivePhaseDelay1 = (SByte)(-1);
        private SByte _drivePhaseDelay2 = (SByte)(-1);
        private SByte _drivePhaseDelay3 = (SByte)(-1);
        private SByte _reservedByte1 = (SByte)(-1);
        private SByte _offsetPhaseDelay1;
        private SByte _offsetPhaseDelay2;
        /// <summary>
        /// The initial value of 192 is 0xC0 as a raw byte.
        /// </summary>
        private Byte _offsetAmplitude1 = 192;
        private Byte _offsetAmplitude2 = 192;
        private SByte _reservedByte2 = (SByte)(-1);
        private Byte _correlatorDelay;
        private SByte _reservedByte3 = (SByte)(-1);
        private Boolean _enablePalmRejection = true;
        private Byte _numberOfPixelsForPalm = 30;
        private Byte _palmPixelThreshold = 250;
        private Int16 _baselineThresholdPositive = 80;
        private Int16 _baselineThresholdNegative = 200;
        private Byte _reserved22;
        /// <summary>
        /// These defaults pack into the word 0x29AD, and together they fill all sixteen bits of
        /// that word.
        /// </summary>
        private Int16 _fingerSeparationOffset = 429;
        private Byte _fingerSeparationSlope = 10;

        private Int16 _reservedWord1 = (Int16)(-1);
        private Int16 _reservedWord2 = (Int16)(-1);
        private Int16 _reservedWord3 = (Int16)(-1);
        private Int16 _reservedWord4 = (Int16)(-1);
        private Int16 _reservedWord5 = (Int16)(-1);
        private Int16 _reservedWord6 = (Int16)(-1);
        private Int16 _reservedWord7 = (Int16)(-1);
        /// <summary>
        /// Has no initializer, so a new instance starts at 0.
        /// </summary>
        private Int16 _signalPeak;
        #endregion
    }
}
