/*
 * Holds a calibration table in the same binary layout as CalibrationTableMax11876P8, which it
 * derives from and from which it inherits Reserved43, ButtonGain and Reserved44. Init, Decode and
 * Encode are written out in full here rather than calling the parent. Clone and Clear do call the
 * parent's versions, which copy or clear the three extra fields and run their own IsBatchUpdate
 * try/finally before returning here. RefConfig is narrowed to this class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Shared;

namespace TouchController
{
    public class CalibrationTableMax11874P8 : CalibrationTableMax11876P8
    {
        /// <summary>
        /// Typed view of the shared _refConfig field; it reads null when the reference is a plain
        /// CalibrationTableMax11876P8 or any other type.
        /// </summary>
        [XmlIgnore]
        public new CalibrationTableMax11874P8 RefConfig
        {
            get { return _refConfig as CalibrationTableMax11874P8; }
            set { if (_refConfig != value) { _refConfig = value; OnPropertyChanged("RefConfig"); } }
        }
        /// <summary>
        /// Does not call base.Init. Builds MaxChannelCount channels and MAX_PATCH patches, then
        /// subscribes UpdateText to change events of each channel, each patch and the corner and
        /// edge readings; the corner and edge objects persist, so a second call adds a second
        /// handler to them.
        /// </summary>
        public override void Init()
        {
            var channels = new List<CalibrationChannel>();
            for (byte i = 0; i < MaxChannelCount; ++i)
            {
                channels.Add(new CalibrationChannel { Channel = (short)i });
            }
            // The setter raises its change event and UpdateText before the handlers below are
            // attached.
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

            // The base is CalibrationTableMax11876P8.SetReference, whose typed cast succeeds for
            // this type; this line then stores the reference through the narrower RefConfig.
            base.SetReference(config);
            RefConfig = config as CalibrationTableMax11874P8;
        }
        public override bool Decode(List<byte> buffer)
        {
            bool success = false;
            try
            {
                IsBatchUpdate = true;
                // The caller's list loses its first six bytes; fewer than six throws and Decode
                // returns false.
                buffer.RemoveRange(0, 6);
                ByteBufferReader reader = new ByteBufferReader(buffer);
                CalibId = reader.ReadInt16();
                Version = reader.ReadInt16();
                CalibDate = reader.ReadInt16();
                // Field order and sizes must match Encode below; with 12 channels, 24 Int16 values
                // are read for gains and offsets together.
                for (int i = 0; i < Channels.Count; ++i)
                {
                    Channels[i].Gain = reader.ReadInt16();
                }
                for (int i = 0; i < Channels.Count; ++i)
                {
                    Channels[i].Offset = reader.ReadInt16();
                }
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
                // Stored only; the patch loop reads min(MAX_PATCH, Patch.Count) numbers regardless
                // of this value.
                NumOfPatch = reader.ReadInt16();
                for (int i = 0; i < MAX_PATCH && i < Patch.Count; ++i)
                {
                    Patch[i].Number = reader.ReadInt16();
                }
                // The checksum is taken from the buffer as read; after a failure earlier fields
                // keep whatever was already assigned.
                CheckSum = reader.ReadUInt16();
                success = true;
            }
            catch (Exception e)
            {
                Logger.AddError("Failed to decode CalibrationTableMax11874P8: {0}", e.Message);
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
                // No six-byte prefix is written, so this output is not directly a Decode input.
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
                // Computed over all bytes written so far, kept in CheckSum, then appended last.
                CheckSum = XMatrix.CalculateChecksum(buffer);
                writer.Write(CheckSum);
                return writer.Buffer;
            }
            catch (Exception e)
            {
                Logger.AddError("Failed to encode CalibrationTableMax11874P8: {0}", e.Message);
            }
            // Any exception is logged and yields null rather than a partial buffer.
            return null;
        }
        public override void Clone(ConfigBase config)
        {
            try
            {
                IsBatchUpdate = true;
                // The base Clone is the CalibrationTableMax11876P8 version: it already copies the
                // three fields and clears IsBatchUpdate on return, so the assignments below find
                // equal values and return early.
                base.Clone(config);
                var calibrationTable = config as CalibrationTableMax11874P8;
                if (calibrationTable != null)
                {
                    RefConfig = calibrationTable;
                    Reserved43 = calibrationTable.Reserved43;
                    ButtonGain = calibrationTable.ButtonGain;
                    Reserved44 = calibrationTable.Reserved44;
                }
            }
            catch (Exception e)
            {
                Logger.AddError("Failed to clone CalibrationTableMax11874P8: {0}", e.Message);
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
                // The parent Clear already zeroes these fields and calls UpdateText, so these
                // assignments are no-ops and UpdateText runs again in the finally.
                base.Clear();
                Reserved43 = 0;
                ButtonGain = 0;
                Reserved44 = 0;
            }
            catch (Exception e)
            {
                Logger.AddError("Failed to clear CalibrationTableMax11874P8: {0}", e.Message);
            }
            finally
            {
                IsBatchUpdate = false;
                UpdateText();
            }
        }
    }
}
