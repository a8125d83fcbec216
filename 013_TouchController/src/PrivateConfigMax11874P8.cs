/*
 * Converts a private touch-controller configuration block between a byte list and typed
 * properties, extending PrivateConfigMax11876P8. Decode strips a six-byte prefix, reads the fields
 * in a fixed order and splits packed nibbles and bit fields. Encode writes the same fields in the
 * same order, repacks them and appends a checksum computed over the bytes already written. Clone
 * and Clear copy or zero the fields after the base class has done its part. Decode, Clone and
 * Clear keep IsBatchUpdate true while they assign, and their finally blocks reset it and call
 * UpdateText, even after an error.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Shared;

namespace TouchController
{
    /// <summary>
    /// Decode and Encode share this field layout, so adding or moving a field means changing both
    /// at the same point in the sequence, and usually Clone and Clear as well.
    /// </summary>
    public class PrivateConfigMax11874P8 : PrivateConfigMax11876P8
    {
        /// <summary>
        /// Hides the base RefConfig with a typed view of the shared _refConfig. The getter yields
        /// null when the stored reference is not of this type. The setter raises a change
        /// notification only when the reference actually changes.
        /// </summary>
        [XmlIgnore()]
        public new PrivateConfigMax11874P8 RefConfig
        {
            get { return _refConfig as PrivateConfigMax11874P8; }
            set
            {
                if (_refConfig != value)
                {
                    _refConfig = value;

                    OnPropertyChanged("RefConfig"); 
                }
            }
        }

        /// <summary>
        /// Runs the base logic first, then stores the typed reference. If config is not of this
        /// type, the cast gives null, so _refConfig ends up null whatever the base stored there.
        /// </summary>
        public override void SetReference(ConfigBase config)
        {
            base.SetReference(config);

            RefConfig = config as PrivateConfigMax11874P8; 
        }

        /// <summary>
        /// Returns true only when every field was read. On any exception it logs and returns false,
        /// and fields assigned before the failure keep their new values. The caller's list is
        /// changed in place, because its first six bytes are removed; a list shorter than six bytes
        /// makes RemoveRange throw, which lands in the catch.
        /// </summary>
        public override bool Decode(List<byte> buffer)
        {
            bool rtn = false;
            try
            {
                IsBatchUpdate = true;

                // remove key and length bytes
                buffer.RemoveRange(0, 6);

                // The read order from here on must match the write order in Encode exactly, since
                // nothing marks where one field ends and the next begins.
                ByteBufferReader buf = new ByteBufferReader(buffer);

                TouchThresholdPositive = buf.ReadInt16();
                TouchThresholdNegative = buf.ReadInt16();
                StylusDetectThreshold = buf.ReadInt16();

                // One byte carries two 4-bit values, low nibble first: 0x5A gives
                // HoverPeakThreshold0 = 10 and HoverPeakThreshold1 = 5.
                byte val8 = buf.ReadByte();
                HoverPeakThreshold0 = (byte)((byte)(val8 >> 0) & 0x0f);       // bit 11:8
                HoverPeakThreshold1 = (byte)((byte)(val8 >> 4) & 0x0f);       // bit 15:12

                val8 = buf.ReadByte();
                HoverPeakThreshold2 = (byte)((byte)(val8 >> 0) & 0x0f);       // bit 19:16
                HoverPeakThreshold3 = (byte)((byte)(val8 >> 4) & 0x0f);       // bit 23:20

                // Reserved07 sits between the second and third packed hover bytes, and Encode
                // keeps the same slot.
                Reserved07 = buf.ReadByte();

                val8 = buf.ReadByte();
                HoverPeakThresholdOffset = (byte)((byte)(val8 >> 0) & 0x0f);  // bit 27:24
                HoverPeakThreshold4 = (byte)((byte)(val8 >> 4) & 0x0f);       // bit 31:28

                // MaximumThresholdMin is a single byte, while MaximumThresholdMax further down is
                // 16-bit; these widths must match Encode.
                MaximumThresholdMin = buf.ReadByte();
                Reserved08 = buf.ReadByte();

                ThresholdNoiseMinimum = buf.ReadInt16();
                ThresholdNoiseMaximum = buf.ReadInt16();
                MaximumThresholdMax = buf.ReadInt16();
                ThresholdEdgeMaximum = buf.ReadInt16();
                FingerEnergyMinimum = buf.ReadInt16();
                MaximumBlobs = buf.ReadInt16();
                SignalPeak = buf.ReadInt16();
                StylusPeakMinimum = buf.ReadInt16();

                GripSuppressionY = buf.ReadByte();
                GripSuppressionX = buf.ReadByte();
                PalmPixelThreshold = buf.ReadByte();

                val8 = buf.ReadByte();
                // The low seven bits are the pixel count and bit 7 is the enable flag: 0x85 gives
                // NumberOfPixelsForPalm = 5 with palm rejection enabled.
                NumberOfPixelsForPalm = (byte)((byte)(val8 >> 0) & 0x7f);     // bit 6: 0
                EnablePalmRejection = (((byte)(val8 >> 7) & 0x01) == 0 ? false : true);

                // Phase delays and reserved bytes are reinterpreted as signed, so a raw 0xFF reads
                // as -1.
                DrivePhaseDelay1 = (sbyte)buf.ReadByte();
                DrivePhaseDelay2 = (sbyte)buf.ReadByte();
                DrivePhaseDelay3 = (sbyte)buf.ReadByte();
                ReservedByte1 = (sbyte)buf.ReadByte();
                OffsetPhaseDelay1 = (sbyte)buf.ReadByte();
                OffsetPhaseDelay2 = (sbyte)buf.ReadByte();
                OffsetAmplitude1 = buf.ReadByte();
                OffsetAmplitude2 = buf.ReadByte();
                ReservedByte2 = (sbyte)buf.ReadByte();
                GSelect = buf.ReadByte();
                CorrelatorDelay = buf.ReadByte();
                ReservedByte3 = (sbyte)buf.ReadByte();

                // Bits 1:0 select the scan cycle and the remaining bits form the debouncing
                // threshold: 0x0035 (53) gives ScanCycle 1 and DeBouncingThreshold 13.
                Int16 val16 = buf.ReadInt16();
                ScanCycle = (ScanCycleMode)((byte)(val16 >> 0) & 0x3);        // bit 1:0
                DeBouncingThreshold = (Int16)(val16 >> 2);                    // bit 15:2

                // 0x0123 (291) gives DeBouncingFrames = 3 (0x23 & 0x1F) and
                // BaselineThresholdPositive = 9 (291 >> 5).
                val16 = buf.ReadInt16();
                DeBouncingFrames = (Int16)((byte)(val16 >> 0) & 0x1f);        // bit 4:0
                BaselineThresholdPositive = (Int16)(val16 >> 5);              // bit 15:5

                // Read unsigned, so the shift brings in zeros and Reserved22 stays within 0..31:
                // 0x0805 gives BaselineThresholdNegative = 5 and Reserved22 = 1.
                UInt16 valu16 = buf.ReadUInt16();
                BaselineThresholdNegative = (Int16)(valu16 & 0x7ff);          // bit 10:0 
                Reserved22 = (byte)(valu16 >> 11);                                // bit 15:11

                // Ten bits of offset and six of slope: 0x0C10 (3088) gives FingerSeparationOffset
                // = 16 (3088 & 0x3FF) and FingerSeparationSlope = 3 (3088 >> 10).
                valu16 = buf.ReadUInt16();
                FingerSeparationOffset = (Int16)(valu16 & 0x3ff);             // bit 9:0
                FingerSeparationSlope = (byte)(valu16 >> 10);                  // bit 15:10

                ReservedWord1 = buf.ReadInt16();
                ReservedWord2 = buf.ReadInt16();
                ReservedWord3 = buf.ReadInt16();
                ReservedWord4 = buf.ReadInt16();
                ReservedWord5 = buf.ReadInt16();
                ReservedWord6 = buf.ReadInt16();
                ReservedWord7 = buf.ReadInt16();

                // The trailing checksum is stored as read; Encode recomputes it from the fields
                // rather than reusing this value.
                CheckSum = buf.ReadUInt16();

                rtn = true;
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to decode PrivateConfigMax11874P8: {0}", ex.Message);
            }
            finally
            {
                // Runs on success and failure alike, so the batch flag is not left set and the
                // text is refreshed even after a partial decode.
                IsBatchUpdate = false;
                UpdateText();
            }

            return rtn;
        }

        /// <summary>
        /// Produces the block without the six leading bytes that Decode removes, ending with the
        /// checksum. Returns null instead of the partly written buffer if any step throws, so
        /// callers must check for null.
        /// </summary>
        public override List<byte> Encode()
        {
            try
            {
                // write data to memory buffer and update the checksum
                ByteBufferWriter buf = new ByteBufferWriter();

                buf.Write(TouchThresholdPositive);
                buf.Write(TouchThresholdNegative);
                buf.Write(StylusDetectThreshold);

                // HoverPeakThreshold1 goes into the high nibble and HoverPeakThreshold0 into the
                // low one, mirroring Decode: 5 and 10 give 0x5A. Each value must lie in 0..15 for
                // Decode to give it back unchanged.
                byte val8 = HoverPeakThreshold1;
                val8 = (byte)((byte)(val8 << 4) | HoverPeakThreshold0);  // bit 11:8  - bit 15:12                
                buf.Write(val8);
                val8 = HoverPeakThreshold3;
                val8 = (byte)((byte)(val8 << 4) | HoverPeakThreshold2);  // bit 19:16 - bit 23:20                
                buf.Write(val8);

                // Reserved07 keeps its slot between the second and third packed bytes so the
                // offsets line up with Decode.
                buf.Write((byte)Reserved07);
                val8 = HoverPeakThreshold4;
                val8 = (byte)((byte)(val8 << 4) | HoverPeakThresholdOffset);  // bit 27:24 - bit 31:28                
                buf.Write(val8);

                buf.Write((byte)MaximumThresholdMin);
                buf.Write((byte)Reserved08);

                buf.Write((Int16)ThresholdNoiseMinimum);
                buf.Write((Int16)ThresholdNoiseMaximum);
                buf.Write((Int16)MaximumThresholdMax);
                buf.Write((Int16)ThresholdEdgeMaximum);
                buf.Write((Int16)FingerEnergyMinimum);
                buf.Write((Int16)MaximumBlobs);
                buf.Write((Int16)SignalPeak);
                buf.Write((Int16)StylusPeakMinimum);
                buf.Write((byte)GripSuppressionY);
                buf.Write((byte)GripSuppressionX);
                buf.Write((byte)PalmPixelThreshold);

                // The flag becomes bit 7 and the count fills bits 6:0: enabled with 5 pixels
                // writes 0x85. The count must stay below 128 to leave the flag bit alone.
                val8 = (byte)(EnablePalmRejection ? 1 : 0);
                val8 = (byte)((byte)(val8 << 7) | NumberOfPixelsForPalm);  // bit 7 - bit 6:0              
                buf.Write(val8);

                buf.Write((sbyte)DrivePhaseDelay1);
                buf.Write((sbyte)DrivePhaseDelay2);
                buf.Write((sbyte)DrivePhaseDelay3);
                buf.Write((sbyte)ReservedByte1);
                buf.Write((sbyte)OffsetPhaseDelay1);
                buf.Write((sbyte)OffsetPhaseDelay2);
                buf.Write((byte)OffsetAmplitude1);
                buf.Write((byte)OffsetAmplitude2);
                buf.Write((sbyte)ReservedByte2);
                buf.Write((byte)GSelect);
                buf.Write((byte)CorrelatorDelay);
                buf.Write((sbyte)ReservedByte3);

                // DeBouncingThreshold 13 and ScanCycle 1 give (13 << 2) | 1 = 53 = 0x0035, the
                // same value Decode splits back.
                Int16 val16 = DeBouncingThreshold;
                val16 = (Int16)((Int16)(val16 << 2) | (byte)ScanCycle);       // bit 15:2 - bit 1:0
                buf.Write(val16);

                // BaselineThresholdPositive 9 and DeBouncingFrames 3 give (9 << 5) | 3 = 291.
                // Frames must fit in five bits to keep out of the threshold bits.
                val16 = BaselineThresholdPositive;
                val16 = (Int16)((Int16)(val16 << 5) | DeBouncingFrames);      // bit 15:5 - bit 4:0                  
                buf.Write(val16);

                // Reserved22 1 and BaselineThresholdNegative 5 give (1 << 11) | 5 = 0x0805. The
                // negative threshold must fit in 11 bits (0..2047).
                val16 = Reserved22;
                val16 = (Int16)((Int16)(val16 << 11) | BaselineThresholdNegative); // bit 15:11 - bit 10:0                  
                buf.Write(val16);

                // Slope 3 and offset 16 give (3 << 10) | 16 = 3088 = 0x0C10. The offset must stay
                // in 0..1023.
                val16 = FingerSeparationSlope;
                val16 = (Int16)((Int16)(val16 << 10) | FingerSeparationOffset); // bit 15:10 - bit 9:0                  
                buf.Write(val16);

                buf.Write(ReservedWord1);
                buf.Write(ReservedWord2);
                buf.Write(ReservedWord3);
                buf.Write(ReservedWord4);
                buf.Write(ReservedWord5);
                buf.Write(ReservedWord6);
                buf.Write(ReservedWord7);

                // The checksum is computed before it is appended, so it covers every byte written
                // so far, which is every field except the checksum itself.
                List<byte> data = buf.Buffer;

                // CheckSum is updated on the object as a side effect, so after a successful Encode
                // it matches the bytes just produced.
                CheckSum = XMatrix.CalculateChecksum(data);
                buf.Write(CheckSum);

                return buf.Buffer;
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to encode PrivateConfigMax11874P8: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Runs base.Clone first. Then, only when config is also of this type, it points RefConfig
        /// at the source and copies this class's fields. For any other type only the base copy
        /// happens. Errors are logged and not rethrown.
        /// </summary>
        public override void Clone(ConfigBase config)
        {
            try
            {
                // Set before base.Clone so the base copy and the field copies below run inside one
                // batch, closed by the single UpdateText in finally.
                IsBatchUpdate = true;

                base.Clone(config);

                PrivateConfigMax11874P8 copyCfg = config as PrivateConfigMax11874P8;
                if (copyCfg != null)
                {
                    RefConfig = copyCfg;

                    TouchThresholdNegative = copyCfg.TouchThresholdNegative;
                    TouchThresholdPositive = copyCfg.TouchThresholdPositive;
                    StylusDetectThreshold = copyCfg.StylusDetectThreshold;
                    HoverPeakThreshold0 = copyCfg.HoverPeakThreshold0;
                    HoverPeakThreshold1 = copyCfg.HoverPeakThreshold1;
                    HoverPeakThreshold2 = copyCfg.HoverPeakThreshold2;
                    HoverPeakThreshold3 = copyCfg.HoverPeakThreshold3;
                    Reserved07 = copyCfg.Reserved07;
                    HoverPeakThresholdOffset = copyCfg.HoverPeakThresholdOffset;
                    HoverPeakThreshold4 = copyCfg.HoverPeakThreshold4;
                    Reserved08 = copyCfg.Reserved08;
                    GripSuppressionX = copyCfg.GripSuppressionX;
                    GripSuppressionY = copyCfg.GripSuppressionY;
                    MaximumThresholdMin = copyCfg.MaximumThresholdMin;
                    MaximumThresholdMax = copyCfg.MaximumThresholdMax;
                    DrivePhaseDelay1 = copyCfg.DrivePhaseDelay1;
                    DrivePhaseDelay2 = copyCfg.DrivePhaseDelay2;
                    DrivePhaseDelay3 = copyCfg.DrivePhaseDelay3;
                    ReservedByte1 = copyCfg.ReservedByte1;
                    OffsetPhaseDelay1 = copyCfg.OffsetPhaseDelay1;
                    OffsetPhaseDelay2 = copyCfg.OffsetPhaseDelay2;
                    OffsetAmplitude1 = copyCfg.OffsetAmplitude1;
                    OffsetAmplitude2 = copyCfg.OffsetAmplitude2;
                    ReservedByte2 = copyCfg.ReservedByte2;
                    CorrelatorDelay = copyCfg.CorrelatorDelay;
                    ReservedByte3 = copyCfg.ReservedByte3;
                    EnablePalmRejection = copyCfg.EnablePalmRejection;
                    NumberOfPixelsForPalm = copyCfg.NumberOfPixelsForPalm;
                    PalmPixelThreshold = copyCfg.PalmPixelThreshold;
                    BaselineThresholdPositive = copyCfg.BaselineThresholdPositive;
                    BaselineThresholdNegative = copyCfg.BaselineThresholdNegative;
                    Reserved22 = copyCfg.Reserved22;
                    FingerSeparationOffset = copyCfg.FingerSeparationOffset;
                    FingerSeparationSlope = copyCfg.FingerSeparationSlope;
                    SignalPeak = copyCfg.SignalPeak;
                    ReservedWord1 = copyCfg.ReservedWord1;
                    ReservedWord2 = copyCfg.ReservedWord2;
                    ReservedWord3 = copyCfg.ReservedWord3;
                    ReservedWord4 = copyCfg.ReservedWord4;
                    ReservedWord5 = copyCfg.ReservedWord5;
                    ReservedWord6 = copyCfg.ReservedWord6;
                    ReservedWord7 = copyCfg.ReservedWord7;
                }
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to clone PrivateConfigMax11874P8: {0}", ex.Message);
            }
            finally
            {
                IsBatchUpdate = false;
                UpdateText();
            }
        }

        /// <summary>
        /// Zeros this class's fields after base.Clear, with the same batch and error handling as
        /// Clone. EnablePalmRejection becomes false, which Encode writes as a cleared bit 7 in the
        /// palm byte.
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
                Logger.AddError("Failed to clone PrivateConfigMax11874P8: {0}", ex.Message);
            }
            finally
            {
                IsBatchUpdate = false;
                UpdateText();
            }
        }
    }
}
