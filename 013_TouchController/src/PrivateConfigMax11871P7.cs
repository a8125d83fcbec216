/*
 * Holds one touch-controller configuration block as change-notifying properties and converts it to
 * and from its byte form. Decode strips a six-byte header from the supplied list, reads the fields
 * in a fixed order, splits packed bytes and words into bit fields, and reads the checksum last.
 * Encode writes the same fields in the same order, without the header, and then appends a newly
 * computed checksum. Some of the fields it reads and writes, such as GSelect and ScanCycle, are
 * inherited from the base class. Decode, Clone and Clear set IsBatchUpdate for their whole run and
 * then call UpdateText once, while a single property change calls UpdateText directly.
 */
using Shared;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace TouchController
{
    public class PrivateConfigMax11871P7 : PrivateConfigBase
    {
        /// <summary>
        /// Both touch thresholds default to 300 and are sent as 16-bit words. Decode and Encode
        /// handle the positive one first, even though the negative field is declared first.
        /// </summary>
        private short _touchThresholdNegative = 300;
        private short _touchThresholdPositive = 300;
        /// <summary>
        /// Every property in this class has the same setter: it writes only when the value actually
        /// changes, then raises OnPropertyChanged and then UpdateText. Assigning an equal value
        /// does nothing.
        /// </summary>
        public short TouchThresholdPositive
        {
            get
            {
                return _touchThresholdPositive;
            }
            set
            {
                if (_touchThresholdPositive != value)
                {
                    _touchThresholdPositive = value;
                    OnPropertyChanged(nameof(TouchThresholdPositive));
                    UpdateText();
                }
            }
        }
        public short TouchThresholdNegative
        {
            get
            {
                return _touchThresholdNegative;
            }
            set
            {
                if (_touchThresholdNegative != value)
                {
                    _touchThresholdNegative = value;
                    OnPropertyChanged(nameof(TouchThresholdNegative));
                    UpdateText();
                }
            }
        }
        /// <summary>
        /// Sent as a full 16-bit word, directly after the two touch thresholds.
        /// </summary>
        private short _stylusDetectThreshold = 65;
        public short StylusDetectThreshold
        {
            get
            {
                return _stylusDetectThreshold;
            }
            set
            {
                if (_stylusDetectThreshold != value)
                {
                    _stylusDetectThreshold = value;
                    OnPropertyChanged(nameof(StylusDetectThreshold));
                    UpdateText();
                }
            }
        }
        /// <summary>
        /// This value is the low nibble of the first packed byte, so only 0..15 survives a round
        /// trip. With the defaults 11 and 7, that byte is (7 &lt;&lt; 4) | 11 = 0x7B.
        /// </summary>
        private byte _hoverPeakThreshold0 = 11;
        public byte HoverPeakThreshold0
        {
            get
            {
                return _hoverPeakThreshold0;
            }
            set
            {
                if (_hoverPeakThreshold0 != value)
                {
                    _hoverPeakThreshold0 = value;
                    OnPropertyChanged(nameof(HoverPeakThreshold0));
                    UpdateText();
                }
            }
        }
        /// <summary>
        /// This value is the high nibble of the first packed byte. Encode shifts it left by four
        /// bits.
        /// </summary>
        private byte _hoverPeakThreshold1 = 7;
        public byte HoverPeakThreshold1
        {
            get
            {
                return _hoverPeakThreshold1;
            }
            set
            {
                if (_hoverPeakThreshold1 != value)
                {
                    _hoverPeakThreshold1 = value;
                    OnPropertyChanged(nameof(HoverPeakThreshold1));
                    UpdateText();
                }
            }
        }
        /// <summary>
        /// This value is the low nibble of the second packed byte, so it must stay within 0..15.
        /// </summary>
        private byte _hoverPeakThreshold2 = 7;
        public byte HoverPeakThreshold2
        {
            get
            {
                return _hoverPeakThreshold2;
            }
            set
            {
                if (_hoverPeakThreshold2 != value)
                {
                    _hoverPeakThreshold2 = value;
                    OnPropertyChanged(nameof(HoverPeakThreshold2));
                    UpdateText();
                }
            }
        }
        /// <summary>
        /// This value is the high nibble of the second packed byte. Its default of 11 with
        /// HoverPeakThreshold2 at 7 gives 0xB7.
        /// </summary>
        private byte _hoverPeakThreshold3 = 11;
        public byte HoverPeakThreshold3
        {
            get
            {
                return _hoverPeakThreshold3;
            }
            set
            {
                if (_hoverPeakThreshold3 != value)
                {
                    _hoverPeakThreshold3 = value;
                    OnPropertyChanged(nameof(HoverPeakThreshold3));
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// The default of -1 has every bit set. Only one byte of this value is sent: Encode writes
        /// its low byte, so -1 becomes 0xFF. Decode fills it from a single byte, giving 0..255.
        /// </summary>
        private short _reserved07 = -1;
        /// <summary>
        /// Valid value is 0xFFFF
        /// </summary>
        public short Reserved07
        {
            get
            {
                return _reserved07;
            }
            set
            {
                if (_reserved07 != value)
                {
                    _reserved07 = value;
                    OnPropertyChanged(nameof(Reserved07));
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// This value is the low nibble of the third packed byte, which follows Reserved07 on the
        /// wire. It must stay within 0..15, or Encode lets it spill into HoverPeakThreshold4.
        /// </summary>
        private byte _hoverPeakThresholdOffset;
        public byte HoverPeakThresholdOffset
        {
            get
            {
                return _hoverPeakThresholdOffset;
            }
            set
            {
                if (_hoverPeakThresholdOffset != value)
                {
                    _hoverPeakThresholdOffset = value;
                    OnPropertyChanged(nameof(HoverPeakThresholdOffset));
                    UpdateText();
                }
            }
        }
        /// <summary>
        /// This value is the high nibble of the third packed byte. It defaults to zero.
        /// </summary>
        private byte _hoverPeakThreshold4;
        public byte HoverPeakThreshold4
        {
            get
            {
                return _hoverPeakThreshold4;
            }
            set
            {
                if (_hoverPeakThreshold4 != value)
                {
                    _hoverPeakThreshold4 = value;
                    OnPropertyChanged(nameof(HoverPeakThreshold4));
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// Like Reserved07, this value takes only one byte on the wire, even though it is held as a
        /// short.
        /// </summary>
        private short _reserved08 = -1;
        /// <summary>
        /// Valid value is 0xFF
        /// </summary>
        public short Reserved08
        {
            get
            {
                return _reserved08;
            }
            set
            {
                if (_reserved08 != value)
                {
                    _reserved08 = value;
                    OnPropertyChanged(nameof(Reserved08));
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// Sent as a single byte, right after the third packed byte and before Reserved08.
        /// </summary>
        private byte _maximumThresholdMin = 200;
        public byte MaximumThresholdMin
        {
            get
            {
                return _maximumThresholdMin;
            }
            set
            {
                if (_maximumThresholdMin != value)
                {
                    _maximumThresholdMin = value;
                    OnPropertyChanged(nameof(MaximumThresholdMin));
                    UpdateText();
                }
            }
        }
        /// <summary>
        /// Sent as a 16-bit word between the base class's ThresholdNoiseMaximum and
        /// ThresholdEdgeMaximum.
        /// </summary>
        private short _maximumThresholdMax = 1000;
        public short MaximumThresholdMax
        {
            get
            {
                return _maximumThresholdMax;
            }
            set
            {
                if (_maximumThresholdMax != value)
                {
                    _maximumThresholdMax = value;
                    OnPropertyChanged(nameof(MaximumThresholdMax));
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// Sent as a 16-bit word after the base class's MaximumBlobs and before StylusPeakMinimum.
        /// </summary>
        private short _reserved19 = 0;
        /// <summary>
        /// Valid value is 0x0
        /// </summary>
        public short Reserved19
        {
            get
            {
                return _reserved19;
            }
            set
            {
                if (_reserved19 != value)
                {
                    _reserved19 = value;
                    OnPropertyChanged(nameof(Reserved19));
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// Unsigned 16-bit word, with all bits set by default.
        /// </summary>
        private ushort _reserved2_08 = 0xffff;
        /// <summary>
        /// Valid value is 0xFFFF
        /// </summary>
        public ushort Reserved2_08
        {
            get
            {
                return _reserved2_08;
            }
            set
            {
                if (_reserved2_08 != value)
                {
                    _reserved2_08 = value;
                    OnPropertyChanged(nameof(Reserved2_08));
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// This flag is the top bit of the palm byte; Decode treats any nonzero top bit as true.
        /// </summary>
        private bool _enablePalmRejection = true;
        public bool EnablePalmRejection
        {
            get
            {
                return _enablePalmRejection;
            }
            set
            {
                if (_enablePalmRejection != value)
                {
                    _enablePalmRejection = value;
                    OnPropertyChanged(nameof(EnablePalmRejection));
                    UpdateText();
                }
            }
        }
        /// <summary>
        /// This value is the low 7 bits of the palm byte, so only 0..127 fits. The defaults of true
        /// and 30 pack to 0x80 | 0x1E = 0x9E.
        /// </summary>
        private byte _numberOfPixelsForPalm = 30;
        public byte NumberOfPixelsForPalm
        {
            get
            {
                return _numberOfPixelsForPalm;
            }
            set
            {
                if (_numberOfPixelsForPalm != value)
                {
                    _numberOfPixelsForPalm = value;
                    OnPropertyChanged(nameof(NumberOfPixelsForPalm));
                    UpdateText();
                }
            }
        }
        /// <summary>
        /// Sent as a full byte immediately before the packed palm byte.
        /// </summary>
        private byte _palmPixelThreshold = 250;
        public byte PalmPixelThreshold
        {
            get
            {
                return _palmPixelThreshold;
            }
            set
            {
                if (_palmPixelThreshold != value)
                {
                    _palmPixelThreshold = value;
                    OnPropertyChanged(nameof(PalmPixelThreshold));
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// Sent as the raw byte of this signed value. The drive delay comes before it on the wire,
        /// even though it is declared after it here.
        /// </summary>
        private sbyte _numberOfOffsetPhaseDelay;
        public sbyte NumberOfOffsetPhaseDelay
        {
            get
            {
                return _numberOfOffsetPhaseDelay;
            }
            set
            {
                if (_numberOfOffsetPhaseDelay != value)
                {
                    _numberOfOffsetPhaseDelay = value;
                    OnPropertyChanged(nameof(NumberOfOffsetPhaseDelay));
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// The default of -1 is sent as 0xFF. Decode casts the byte back to sbyte, so 0xFF returns
        /// as -1.
        /// </summary>
        private sbyte _numberOfDrivePhaseDelay = -1;
        public sbyte NumberOfDrivePhaseDelay
        {
            get
            {
                return _numberOfDrivePhaseDelay;
            }
            set
            {
                if (_numberOfDrivePhaseDelay != value)
                {
                    _numberOfDrivePhaseDelay = value;
                    OnPropertyChanged(nameof(NumberOfDrivePhaseDelay));
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// Sent as a single byte after both phase delays and before the base class's GSelect.
        /// </summary>
        private byte _offsetAmplitude = 192;
        public byte OffsetAmplitude
        {
            get
            {
                return _offsetAmplitude;
            }
            set
            {
                if (_offsetAmplitude != value)
                {
                    _offsetAmplitude = value;
                    OnPropertyChanged(nameof(OffsetAmplitude));
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// This value fills the upper 11 bits of a 16-bit word, below which sit the 5 bits of
        /// DeBouncingFrames. With frames 3, the default 80 packs to (80 &lt;&lt; 5) | 3 = 0x0A03.
        /// </summary>
        private short _baselineThresholdPositive = 80;
        public short BaselineThresholdPositive
        {
            get
            {
                return _baselineThresholdPositive;
            }
            set
            {
                if (_baselineThresholdPositive != value)
                {
                    _baselineThresholdPositive = value;
                    OnPropertyChanged(nameof(BaselineThresholdPositive));
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// This value is the low 11 bits of a 16-bit word. Decode keeps the masked bits as they
        /// are, 0..2047, so the default 200 is sent as 0x00C8 when Reserved22 is zero.
        /// </summary>
        private short _baselineThresholdNegative = 200;
        public short BaselineThresholdNegative
        {
            get
            {
                return _baselineThresholdNegative;
            }
            set
            {
                if (_baselineThresholdNegative != value)
                {
                    _baselineThresholdNegative = value;
                    OnPropertyChanged(nameof(BaselineThresholdNegative));
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// This value fills the top 5 bits of the word shared with BaselineThresholdNegative, so
        /// only 0..31 fits.
        /// </summary>
        private byte _reserved22 = 0;
        /// <summary>
        /// Valid value is 0x0
        /// </summary>
        public byte Reserved22
        {
            get
            {
                return _reserved22;
            }
            set
            {
                if (_reserved22 != value)
                {
                    _reserved22 = value;
                    OnPropertyChanged(nameof(Reserved22));
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// This value is the low 10 bits of the last data word, range 0..1023. With slope 10, the
        /// default 429 packs to (10 &lt;&lt; 10) | 429 = 0x29AD.
        /// </summary>
        private short _fingerSeparationOffset = 429;
        public short FingerSeparationOffset
        {
            get
            {
                return _fingerSeparationOffset;
            }
            set
            {
                if (_fingerSeparationOffset != value)
                {
                    _fingerSeparationOffset = value;
                    OnPropertyChanged(nameof(FingerSeparationOffset));
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// This value fills the top 6 bits of the last data word, so only 0..63 fits.
        /// </summary>
        private byte _fingerSeparationSlope = 10;
        public byte FingerSeparationSlope
        {
            get
            {
                return _fingerSeparationSlope;
            }
            set
            {
                if (_fingerSeparationSlope != value)
                {
                    _fingerSeparationSlope = value;
                    OnPropertyChanged(nameof(FingerSeparationSlope));
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// Marked XmlIgnore, so XmlSerializer skips this property. The getter casts the base field
        /// _refConfig and returns null when it holds a config of some other type. The setter
        /// compares references and raises a notification only, without calling UpdateText.
        /// </summary>
        [XmlIgnore]
        public PrivateConfigMax11871P7 RefConfig
        {
            get
            {
                return _refConfig as PrivateConfigMax11871P7;
            }
            set
            {
                if (_refConfig != value)
                {
                    _refConfig = value;
                    OnPropertyChanged(nameof(RefConfig));
                }
            }
        }

        /// <summary>
        /// The base handling runs first, then the typed reference is set. A config of another type
        /// leaves RefConfig null.
        /// </summary>
        public override void SetReference(ConfigBase config)
        {
            base.SetReference(config);
            RefConfig = config as PrivateConfigMax11871P7;
        }

        /// <summary>
        /// The caller's list is changed here, since its first six bytes are removed in place. A
        /// list shorter than six bytes makes RemoveRange throw. Any exception during reading is
        /// logged and returns false, and properties assigned before the failure keep their new
        /// values. The finally block clears IsBatchUpdate and calls UpdateText whether or not
        /// decoding succeeded.
        /// </summary>
        public override bool Decode(List<byte> buffer)
        {
            bool result = false;
            try
            {
                IsBatchUpdate = true;
                // The six bytes removed here are the header and reserved bytes. Every later read
                // depends on the reader starting at the first threshold word.
                buffer.RemoveRange(0, 6);//header - reserved(1+5)
                var reader = new ByteBufferReader(buffer);
                TouchThresholdPositive = reader.ReadInt16();
                TouchThresholdNegative = reader.ReadInt16();
                StylusDetectThreshold = reader.ReadInt16();
                // The first packed byte holds two 4-bit thresholds. For example, 0x7B gives
                // HoverPeakThreshold0 = 0xB = 11 and HoverPeakThreshold1 = 7.
                byte tmp = reader.ReadByte();
                HoverPeakThreshold0 = (byte)(tmp & 0x0f);
                HoverPeakThreshold1 = (byte)(tmp >> 4);
                tmp = reader.ReadByte();
                HoverPeakThreshold2 = (byte)(tmp & 0x0f);
                HoverPeakThreshold3 = (byte)(tmp >> 4);
                // Only one byte is read here, so Reserved07 ends up within 0..255 after decoding.
                Reserved07 = reader.ReadByte();
                tmp = reader.ReadByte();
                HoverPeakThresholdOffset = (byte)(tmp & 0x0f);
                HoverPeakThreshold4 = (byte)(tmp >> 4);
                
                // The read order below must match Encode exactly. Between the locally declared
                // fields sit inherited ones, such as the noise, edge, energy, blob and stylus
                // values.
                MaximumThresholdMin = reader.ReadByte();
                Reserved08 = reader.ReadByte();
                ThresholdNoiseMinimum = reader.ReadInt16();
                ThresholdNoiseMaximum = reader.ReadInt16();
                MaximumThresholdMax = reader.ReadInt16();
                ThresholdEdgeMaximum = reader.ReadInt16();
                FingerEnergyMinimum = reader.ReadInt16();
                MaximumBlobs = reader.ReadInt16();
                Reserved19 = reader.ReadInt16();
                StylusPeakMinimum = reader.ReadInt16();
                Reserved2_08 = reader.ReadUInt16();
                PalmPixelThreshold = reader.ReadByte();
                // The top bit is the palm-rejection flag and the low 7 bits are the pixel count.
                // For example, 0x9E gives enable = true and pixels = 30.
                tmp = reader.ReadByte();
                NumberOfPixelsForPalm = (byte)(tmp & 0x7f);
                EnablePalmRejection = (tmp >> 7) == 0 ? false : true;
                // The drive delay is read before the offset delay, and each byte is reinterpreted
                // as signed.
                NumberOfDrivePhaseDelay = (sbyte)reader.ReadByte();
                NumberOfOffsetPhaseDelay = (sbyte)reader.ReadByte();
                OffsetAmplitude = reader.ReadByte();

                GSelect = reader.ReadByte();

                // The low 2 bits are the scan-cycle mode and the remaining 14 bits are the
                // debouncing threshold. Because tmp16 is signed, the shift keeps the sign. For
                // example, 0x0145 gives ScanCycle 1 and DeBouncingThreshold 0x51 = 81.
                short tmp16 = reader.ReadInt16();
                ScanCycle = (ScanCycleMode)(byte)(tmp16 & 0x0003);
                DeBouncingThreshold = (short)(tmp16 >> 2);

                // The low 5 bits give the debouncing frame count and the upper 11 bits give the
                // positive baseline threshold. For example, 0x0A03 gives 3 frames and threshold
                // 80.
                tmp16 = reader.ReadInt16();
                DeBouncingFrames = (short)(tmp16 & 0x1f);
                BaselineThresholdPositive = (short)(tmp16 >> 5);

                // This word is read unsigned, so the shift that extracts Reserved22 brings in no
                // sign bits. The negative baseline threshold keeps only the low 11 bits.
                ushort u16 = reader.ReadUInt16();
                BaselineThresholdNegative = (short)(u16 & 0x07ff);//* 11 bit signed integer (2’s complement)
                Reserved22 = (byte)(u16 >> 11);

                // The low 10 bits give the offset and the top 6 bits give the slope. For example,
                // 0x29AD gives offset 429 and slope 10.
                u16 = reader.ReadUInt16();
                FingerSeparationOffset = (short)(u16 & 0x03ff);
                FingerSeparationSlope = (byte)(u16 >> 10);

                // The final word is the checksum, which Decode stores in CheckSum.
                CheckSum = reader.ReadUInt16();
                result = true;
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to decode PrivateConfigMax11871P7: {0}", ex.Message);
            }
            finally
            {
                IsBatchUpdate = false;
                UpdateText();
            }

            return result;
        }

        /// <summary>
        /// The output omits the six header bytes that Decode strips, and ends with a checksum
        /// computed over everything written before it. On any exception Encode logs the error and
        /// returns null, so callers must handle a null result.
        /// </summary>
        public override List<byte> Encode()
        {
            try
            {
                var writer = new ByteBufferWriter();
                writer.Write(TouchThresholdPositive);
                writer.Write(TouchThresholdNegative);
                writer.Write(StylusDetectThreshold);
                // Each pair of thresholds is packed high nibble first. Both values must stay
                // within 0..15, because a larger low value would be ORed into the high nibble.
                byte tmp = HoverPeakThreshold1;
                tmp = (byte)((tmp << 4) | HoverPeakThreshold0);
                writer.Write(tmp);
                tmp = HoverPeakThreshold3;
                tmp = (byte)((tmp << 4) | HoverPeakThreshold2);
                writer.Write(tmp);
                // Only the low byte of each reserved short is written, matching the single-byte
                // reads in Decode.
                writer.Write((byte)Reserved07);
                tmp = HoverPeakThreshold4;
                tmp = (byte)((tmp << 4) | HoverPeakThresholdOffset);
                writer.Write(tmp);
                writer.Write(MaximumThresholdMin);
                writer.Write((byte)Reserved08);
                writer.Write(ThresholdNoiseMinimum);
                writer.Write(ThresholdNoiseMaximum);
                writer.Write(MaximumThresholdMax);
                writer.Write(ThresholdEdgeMaximum);
                writer.Write(FingerEnergyMinimum);
                writer.Write(MaximumBlobs);
                writer.Write(Reserved19);
                writer.Write(StylusPeakMinimum);
                writer.Write(Reserved2_08);
                writer.Write(PalmPixelThreshold);
                // The flag becomes bit 7. NumberOfPixelsForPalm must stay below 128, or it would
                // overwrite that bit.
                tmp = (byte)(EnablePalmRejection ? 1 : 0);
                tmp = (byte)((tmp << 7) | NumberOfPixelsForPalm);
                writer.Write(tmp);
                writer.Write(NumberOfDrivePhaseDelay);
                writer.Write(NumberOfOffsetPhaseDelay);
                writer.Write(OffsetAmplitude);

                writer.Write(GSelect);

                // ScanCycle must fit in 2 bits and DeBouncingFrames in 5 bits, because they are
                // ORed in beneath the shifted value.
                short tmp16 = DeBouncingThreshold;
                tmp16 = (short)((tmp16 << 2) | (int)ScanCycle);
                writer.Write(tmp16);
                tmp16 = BaselineThresholdPositive;
                tmp16 = (short)((tmp16 << 5) | DeBouncingFrames);
                writer.Write(tmp16);
                // BaselineThresholdNegative must stay within 0..2047, because a larger or negative
                // value would set bits that belong to Reserved22.
                tmp16 = Reserved22;
                tmp16 = (short)((tmp16 << 11) | BaselineThresholdNegative);
                writer.Write(tmp16);
                // FingerSeparationOffset must stay below 1024, or it would overlap the slope bits.
                tmp16 = FingerSeparationSlope;
                tmp16 = (short)((tmp16 << 10) | FingerSeparationOffset);
                writer.Write(tmp16);

                // The checksum is computed over the bytes written so far, before it is appended,
                // so it never covers itself.
                var buffer = writer.Buffer;
                CheckSum = XMatrix.CalculateChecksum(buffer);
                writer.Write(CheckSum);
                return writer.Buffer;
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to encode PrivateConfigMax11871P7: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The base part is cloned first. Only when the source is also a PrivateConfigMax11871P7
        /// are the fields declared here copied, and the source then becomes this instance's
        /// RefConfig. For any other source type, only base.Clone takes effect. Errors are logged,
        /// and the finally block always clears IsBatchUpdate and refreshes the text.
        /// </summary>
        public override void Clone(ConfigBase config)
        {
            try
            {
                IsBatchUpdate = true;
                base.Clone(config);

                var another = config as PrivateConfigMax11871P7;
                if (another != null)
                {
                    // RefConfig is set before the field copies, so the reference is in place when
                    // the copies start raising their property notifications.
                    RefConfig = another;
                    TouchThresholdNegative = another.TouchThresholdNegative;
                    TouchThresholdPositive = another.TouchThresholdPositive;
                    StylusDetectThreshold = another.StylusDetectThreshold;
                    HoverPeakThreshold0 = another.HoverPeakThreshold0;
                    HoverPeakThreshold1 = another.HoverPeakThreshold1;
                    HoverPeakThreshold2 = another.HoverPeakThreshold2;
                    HoverPeakThreshold3 = another.HoverPeakThreshold3;
                    Reserved07 = another.Reserved07;
                    HoverPeakThresholdOffset = another.HoverPeakThresholdOffset;
                    HoverPeakThreshold4 = another.HoverPeakThreshold4;
                    Reserved08 = another.Reserved08;
                    Reserved2_08 = another.Reserved2_08;
                    MaximumThresholdMin = another.MaximumThresholdMin;
                    MaximumThresholdMax = another.MaximumThresholdMax;
                    NumberOfDrivePhaseDelay = another.NumberOfDrivePhaseDelay;
                    NumberOfOffsetPhaseDelay = another.NumberOfOffsetPhaseDelay;
                    OffsetAmplitude = another.OffsetAmplitude;
                    EnablePalmRejection = another.EnablePalmRejection;
                    NumberOfPixelsForPalm = another.NumberOfPixelsForPalm;
                    PalmPixelThreshold = another.PalmPixelThreshold;
                    BaselineThresholdPositive = another.BaselineThresholdPositive;
                    BaselineThresholdNegative = another.BaselineThresholdNegative;
                    Reserved22 = another.Reserved22;
                    FingerSeparationOffset = another.FingerSeparationOffset;
                    FingerSeparationSlope = another.FingerSeparationSlope;
                    Reserved19 = another.Reserved19;
                }
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to clone PrivateConfigMax11871P7: {0}", ex.Message);
            }
            finally
            {
                IsBatchUpdate = false;
                UpdateText();
            }
        }

        /// <summary>
        /// Every field declared here becomes zero or false. That includes the reserved fields,
        /// whose defaults are -1, 0xFFFF or 0, so a cleared instance encodes differently from a
        /// newly constructed one. The base fields are reset first by base.Clear.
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
                Reserved2_08 = 0;
                MaximumThresholdMin = 0;
                MaximumThresholdMax = 0;
                NumberOfDrivePhaseDelay = 0;
                NumberOfOffsetPhaseDelay = 0;
                OffsetAmplitude = 0;
                // Clearing the flag means the palm byte will encode with its top bit unset.
                EnablePalmRejection = false;
                NumberOfPixelsForPalm = 0;
                PalmPixelThreshold = 0;
                BaselineThresholdPositive = 0;
                BaselineThresholdNegative = 0;
                Reserved22 = 0;
                FingerSeparationOffset = 0;
                FingerSeparationSlope = 0;
                Reserved19 = 0;
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to clone PrivateConfigMax11871P7: {0}", ex.Message);
            }
            finally
            {
                IsBatchUpdate = false;
                UpdateText();
            }
        }
    }
}
