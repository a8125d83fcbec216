/*
 * Holds one calibration table and converts it to and from a fixed binary layout. Decode skips six
 * leading bytes and reads the fields in a set order into the inherited properties; Encode writes
 * the same fields in the same order and appends a checksum computed over them. Decode, Clone and
 * Clear set IsBatchUpdate while they work, then clear it in finally and call UpdateText once.
 * Reserved43, ButtonGain and Reserved44 sit in the layout between the channel offsets and
 * CenterGainScale. The channel and patch loops follow Channels.Count and Patch.Count, so Init must
 * have filled those lists first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Shared;

namespace TouchController
{
    public class CalibrationTableMax11871P6 : CalibrationTableBase
    {
        /// <summary>
        /// Like every setter here, an equal value returns early, so no change event or UpdateText
        /// call is raised.
        /// </summary>
        public short Reserved43 { get { return _reserved43; } set { if (_reserved43 == value) { return; } _reserved43 = value; OnPropertyChanged("Reserved43"); UpdateText(); } }
        private short _reserved43 = 0xff;
        public byte Reserved44 { get { return _reserved44; } set { if (_reserved44 == value) { return; } _reserved44 = value; OnPropertyChanged("Reserved44"); UpdateText(); } }
        private byte _buttonGain = 0x08;
        public byte ButtonGain { get { return _buttonGain; } set { if (_buttonGain == value) { return; } _buttonGain = value; OnPropertyChanged("ButtonGain"); UpdateText(); } }
        private byte _reserved44 = 0xff;

        /// <summary>
        /// Hides the base RefConfig with a typed view of the same _refConfig field; the getter
        /// yields null when the stored reference is another CalibrationTableBase type.
        /// </summary>
        [XmlIgnore]
        public new CalibrationTableMax11871P6 RefConfig
        {
            get { return _refConfig as CalibrationTableMax11871P6; }
            set { if (_refConfig != value) { _refConfig = value; OnPropertyChanged("RefConfig"); } }
        }

        /// <summary>
        /// Set reference for each sub configuration
        /// </summary>
        /// <param name="config">configuration to be referenced from</param>
        public override void SetReference(ConfigBase config)
        {
            base.SetReference(config);
            // Runs after base.SetReference has linked the channels, patches, corner and edge; a
            // config that is not this type makes this assign null over the reference the base just
            // stored.
            RefConfig = config as CalibrationTableMax11871P6;
        }
        public override bool Decode(List<byte> buffer)
        {
            bool success = false;
            try
            {
                IsBatchUpdate = true;
                // Removes the six bytes from the caller's own list, so the caller sees it
                // shortened; a list shorter than six throws, and the catch turns that into a false
                // return.
                buffer.RemoveRange(0, 6);
                ByteBufferReader reader = new ByteBufferReader(buffer);
                CalibId = reader.ReadInt16();
                Version = reader.ReadInt16();
                CalibDate = reader.ReadInt16();
                // Reads Channels.Count gains, then as many offsets; with the default
                // MaxChannelCount of 12 that is 24 Int16 values, and an empty Channels list reads
                // none.
                for (int i = 0; i < Channels.Count; ++i)
                {
                    Channels[i].Gain = reader.ReadInt16();
                }
                for (int i = 0; i < Channels.Count; ++i)
                {
                    Channels[i].Offset = reader.ReadInt16();
                }
                // A two-byte Reserved43 followed by single bytes ButtonGain and Reserved44; Encode
                // writes them with the same sizes.
                Reserved43 = reader.ReadInt16();
                ButtonGain = reader.ReadByte();
                Reserved44 = reader.ReadByte();
                CenterGainScale = reader.ReadInt16();
                EdgeReading.Left = reader.ReadInt16();
                EdgeReading.Right = reader.ReadInt16();
                EdgeReading.Upper = reader.ReadInt16();
                EdgeReading.Bottom = reader.ReadInt16();
                CornerReading.UpperLeft = reader.ReadInt16();
                CornerReading.UpperRight = reader.ReadInt16();
                CornerReading.BottomLeft = reader.ReadInt16();
                CornerReading.BottomRight = reader.ReadInt16();
                // NumOfPatch is only stored; the loop below reads min(MAX_PATCH, Patch.Count)
                // numbers regardless of it.
                NumOfPatch = reader.ReadInt16();
                for (int i = 0; i < MAX_PATCH && i < Patch.Count; ++i)
                {
                    Patch[i].Number = reader.ReadInt16();
                }
                // With 12 channels and 10 patches the reads total 6+24+24+6+8+8+2+20+2 = 100 bytes
                // after the six skipped.
                CheckSum = reader.ReadUInt16();
                success = true;
            }
            catch (Exception e)
            {
                // A short buffer ends up here; fields assigned before the failure keep their new
                // values and false is returned.
                Logger.AddError("Failed to decode CalibrationTableMax11871P6: {0}", e.Message);
            }
            finally
            {
                IsBatchUpdate = false;
                UpdateText();
            }
            return success;
        }
        public override List<byte> Encode()
        {
            try
            {
                // Writes no six-byte prefix, so the output is six bytes shorter than what Decode
                // expects to receive.
                ByteBufferWriter writer = new ByteBufferWriter();
                writer.Write(CalibId);
                writer.Write(Version);
                writer.Write(CalibDate);
                for (int i = 0; i < Channels.Count; ++i)
                {
                    writer.Write(Channels[i].Gain);
                }
                for (int i = 0; i < Channels.Count; ++i)
                {
                    writer.Write(Channels[i].Offset);
                }
                writer.Write(Reserved43);
                writer.Write(ButtonGain);
                writer.Write(Reserved44);
                writer.Write(CenterGainScale);
                writer.Write(EdgeReading.Left);
                writer.Write(EdgeReading.Right);
                writer.Write(EdgeReading.Upper);
                writer.Write(EdgeReading.Bottom);
                writer.Write(CornerReading.UpperLeft);
                writer.Write(CornerReading.UpperRight);
                writer.Write(CornerReading.BottomLeft);
                writer.Write(CornerReading.BottomRight);
                writer.Write(NumOfPatch);
                for (int i = 0; i < MAX_PATCH && i < Patch.Count; ++i)
                {
                    writer.Write(Patch[i].Number);
                }
                var buffer = writer.Buffer;
                // The checksum covers every byte written so far; it is stored in CheckSum and then
                // appended as the last two bytes.
                CheckSum = XMatrix.CalculateChecksum(buffer);
                writer.Write(CheckSum);
                return writer.Buffer;
            }
            catch (Exception e)
            {
                Logger.AddError("Failed to encode CalibrationTableMax11871P6: {0}", e.Message);
            }
            return null;
        }
        public override void Clone(ConfigBase config)
        {
            try
            {
                IsBatchUpdate = true;
                // base.Clone indexes the source's Channels and Patch by this table's counts, so a
                // shorter source list throws into the catch.
                base.Clone(config);
                var calibrationTable = config as CalibrationTableMax11871P6;
                if (calibrationTable != null)
                {
                    RefConfig = calibrationTable;
                    // Copied only when config is this same type; otherwise these three keep their
                    // current values.
                    Reserved43 = calibrationTable.Reserved43;
                    ButtonGain = calibrationTable.ButtonGain;
                    Reserved44 = calibrationTable.Reserved44;
                }
            }
            catch (Exception e)
            {
                Logger.AddError("Failed to clone CalibrationTableMax11871P6: {0}", e.Message);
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
                // Zeroes these three, unlike their initial values 0xff, 0x08 and 0xff; the base
                // Reset does not restore them.
                Reserved43 = 0;
                ButtonGain = 0;
                Reserved44 = 0;
            }
            catch (Exception e)
            {
                Logger.AddError("Failed to clear CalibrationTableMax11871P6: {0}", e.Message);
            }
            finally
            {
                IsBatchUpdate = false;
                UpdateText();
            }
        }
    }
}
