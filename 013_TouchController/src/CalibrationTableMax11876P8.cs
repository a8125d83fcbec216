/*
 * Holds a calibration table and converts it to and from a fixed binary layout. Decode drops six
 * leading bytes and reads header fields, per-channel gains and offsets, Reserved43, ButtonGain,
 * Reserved44, CenterGainScale, edge and corner readings, NumOfPatch and patch numbers, then a
 * checksum; Encode writes the same sequence and appends a checksum it computes. Init fills
 * Channels and Patch and wires their change events to UpdateText, and the codec loops depend on it
 * having run. Decode, Clone and Clear set IsBatchUpdate during their work and clear it in finally
 * before one UpdateText call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Shared;

namespace TouchController
{
    public class CalibrationTableMax11876P8 : CalibrationTableBase
    {
        /// <summary>
        /// An equal value returns early, so no change event or UpdateText is raised.
        /// </summary>
        public short Reserved43 { get { return _reserved43; } set { if (_reserved43 == value) { return; } _reserved43 = value; OnPropertyChanged("Reserved43"); UpdateText(); } }
        /// <summary>
        /// 255 here equals the 0xff used for Reserved44; Clear sets both to 0.
        /// </summary>
        private short _reserved43 = 255;
        public byte Reserved44 { get { return _reserved44; } set { if (_reserved44 == value) { return; } _reserved44 = value; OnPropertyChanged("Reserved44"); UpdateText(); } }
        private byte _buttonGain = 0x08;
        public byte ButtonGain { get { return _buttonGain; } set { if (_buttonGain == value) { return; } _buttonGain = value; OnPropertyChanged("ButtonGain"); UpdateText(); } }
        private byte _reserved44 = 0xff;

        /// <summary>
        /// Hides the base RefConfig with a typed view over the same _refConfig field; it yields
        /// null when the reference is another table type.
        /// </summary>
        [XmlIgnore]
        public new CalibrationTableMax11876P8 RefConfig
        {
            get { return _refConfig as CalibrationTableMax11876P8; }
            set { if (_refConfig != value) { _refConfig = value; OnPropertyChanged("RefConfig"); } }
        }
        /// <summary>
        /// Replaces base.Init with the same steps: MaxChannelCount channels numbered from 0,
        /// MAX_PATCH patches, and an UpdateText handler on every channel, every patch and the
        /// corner and edge readings.
        /// </summary>
        public override void Init()
        {
            var channels = new List<CalibrationChannel>();
            for (byte i = 0; i < MaxChannelCount; ++i)
            {
                channels.Add(new CalibrationChannel { Channel = (short)i });
            }
            // The setter raises its change event before the handlers below exist.
            Channels = channels;
            var patch = new List<Shared.Channels>();
            for (byte i = 0; i < MAX_PATCH; ++i)
            {
                patch.Add(new Shared.Channels() { Channel = (byte)i });
            }
            Patch = patch;
            CornerReading.PropertyChanged += (o, e) => { UpdateText(); };
            EdgeReading.PropertyChanged += (o, e) => { UpdateText(); };
            foreach (var p in Patch)
            {
                p.PropertyChanged += (o, e) => { UpdateText(); };
            }
            foreach (var c in Channels)
            {
                c.PropertyChanged += (o, e) => { UpdateText(); };
            }
        }

        /// <summary>
        /// Set reference for each sub configuration
        /// </summary>
        /// <param name="config">configuration to be referenced from</param>
        public override void SetReference(ConfigBase config)
        {

            base.SetReference(config);
            // A config that is not this type, or a subclass of it, makes this store null over the
            // reference base.SetReference just set.
            RefConfig = config as CalibrationTableMax11876P8;
        }
        public override bool Decode(List<byte> buffer)
        {
            bool success = false;
            try
            {
                IsBatchUpdate = true;
                // Shortens the caller's list in place; fewer than six bytes throws and Decode
                // returns false.
                buffer.RemoveRange(0, 6);
                ByteBufferReader reader = new ByteBufferReader(buffer);
                CalibId = reader.ReadInt16();
                Version = reader.ReadInt16();
                CalibDate = reader.ReadInt16();
                // One Int16 per channel for gains, then one per channel for offsets; with 12
                // channels that is 48 bytes.
                for (int i = 0; i < Channels.Count; ++i)
                {
                    Channels[i].Gain = reader.ReadInt16();
                }
                for (int i = 0; i < Channels.Count; ++i)
                {
                    Channels[i].Offset = reader.ReadInt16();
                }
                // A two-byte Reserved43, then single bytes ButtonGain and Reserved44, sizes Encode
                // must match.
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
                // Stored only; the loop below reads min(MAX_PATCH, Patch.Count) numbers whatever
                // its value.
                NumOfPatch = reader.ReadInt16();
                for (int i = 0; i < MAX_PATCH && i < Patch.Count; ++i)
                {
                    Patch[i].Number = reader.ReadInt16();
                }
                // With 12 channels and 10 patches, Decode reads 100 bytes after the six it
                // skipped, ending with this checksum.
                CheckSum = reader.ReadUInt16();
                success = true;
            }
            catch (Exception e)
            {
                // Fields assigned before the failure keep their new values; the finally still
                // clears the batch flag and refreshes Text.
                Logger.AddError("Failed to decode CalibrationTableMax11876P8: {0}", e.Message);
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
                // Writes no six-byte prefix, so the output is shorter than Decode's expected
                // input.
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
                // Covers every byte written so far; CheckSum is updated, then appended as the
                // final field.
                CheckSum = XMatrix.CalculateChecksum(buffer);
                writer.Write(CheckSum);
                return writer.Buffer;
            }
            catch (Exception e)
            {
                Logger.AddError("Failed to encode CalibrationTableMax11876P8: {0}", e.Message);
            }
            // Reached only after a logged exception.
            return null;
        }
        public override void Clone(ConfigBase config)
        {
            try
            {
                IsBatchUpdate = true;
                // base.Clone copies the shared fields and indexes the source's Channels and Patch
                // by this table's counts, so a shorter source list throws into the catch.
                base.Clone(config);
                var calibrationTable = config as CalibrationTableMax11876P8;
                if (calibrationTable != null)
                {
                    RefConfig = calibrationTable;
                    // Copied only when config is this type or a subclass.
                    Reserved43 = calibrationTable.Reserved43;
                    ButtonGain = calibrationTable.ButtonGain;
                    Reserved44 = calibrationTable.Reserved44;
                }
            }
            catch (Exception e)
            {
                Logger.AddError("Failed to clone CalibrationTableMax11876P8: {0}", e.Message);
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
                // Zeroes these three, unlike their initial values 255, 0x08 and 0xff.
                base.Clear();
                Reserved43 = 0;
                ButtonGain = 0;
                Reserved44 = 0;
            }
            catch (Exception e)
            {
                Logger.AddError("Failed to clear CalibrationTableMax11876P8: {0}", e.Message);
            }
            finally
            {
                IsBatchUpdate = false;
                UpdateText();
            }
        }
    }
}
