/*
 * Reads and writes one touch-controller calibration table as a flat run of 16-bit fields. It holds
 * the fields of CalibrationTableBase plus two reserved words of its own. Decode strips a six-byte
 * header from the received list and reads fields in exactly the order Encode writes them, so the
 * two methods must change together. Encode appends a checksum computed over everything written
 * before it. Decode, Clone and Clear all set IsBatchUpdate to false and call UpdateText in their
 * finally block, whether or not the work failed.
 */
using Shared;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
// ReSharper disable MemberCanBePrivate.Global

namespace TouchController
{
    /// <summary>
    /// Adds two reserved 16-bit words to the base table's fields; in the binary layout they sit
    /// between the channel offsets and the center gain scale.
    /// </summary>
    public class CalibrationTableMax11871P4 : CalibrationTableBase
    {
        public override void Init()
        {
            base.Init();
        }

        /// <summary>
        /// Starts at 0xFF on a new instance, but Clear sets it to 0, so a cleared table and a
        /// freshly built one encode different values here; Reserved44 below follows the same rule.
        /// </summary>
        short _reserved43 = 0xFF;
        /// <summary>
        /// Assigning the value already held returns early with no notification; any other value
        /// raises the change notification first and then calls UpdateText.
        /// </summary>
        public short Reserved43
        {
            get => _reserved43;
            set
            {
                if (_reserved43 == value)
                {
                    return;
                }
                _reserved43 = value;
                OnPropertyChanged(nameof(Reserved43));
                UpdateText();
            }
        }

        short _reserved44 = 0xFF;
        public short Reserved44
        {
            get => _reserved44;
            set
            {
                if (_reserved44 == value)
                {
                    return;
                }
                _reserved44 = value;
                OnPropertyChanged(nameof(Reserved44));
                UpdateText();
            }
        }

        /// <summary>
        /// Typed view of the shared _refConfig field; the getter yields null when the stored
        /// reference is not this class, and XmlIgnore keeps the link out of XML serialization. The
        /// setter compares by reference, so an equal but distinct table still counts as a change.
        /// </summary>
        [XmlIgnore]
        public CalibrationTableMax11871P4 RefConfig
        {
            get => _refConfig as CalibrationTableMax11871P4;
            set
            {
                if (!ReferenceEquals(_refConfig, value))
                {
                    _refConfig = value;
                    OnPropertyChanged(nameof(RefConfig));
                }
            }
        }

        /// <summary>
        /// Returns true only when every field through the checksum was read without an exception.
        /// On failure it logs the message and returns false, and properties assigned before the
        /// failure keep their new values.
        /// </summary>
        public override bool Decode(List<byte> buffer)
        {
            var success = false;
            try
            {
                IsBatchUpdate = false;
                //Remove Header
                buffer.RemoveRange(0, 6);
                // The six header bytes were removed from the caller's own list, so the list passed
                // in is shorter afterwards; a list under six bytes makes RemoveRange throw, which
                // ends in the catch with a false result.
                var rdr = new ByteBufferReader(buffer);

                CalibId = rdr.ReadInt16();
                Version = rdr.ReadInt16();
                CalibDate = rdr.ReadInt16();
                // Gains
                for (var i = 0; i < Channels.Count; i++)
                {
                    // All gains come first, then all offsets, so how many values are consumed
                    // depends on Channels.Count: with 16 channels that is 16 gains, then 16
                    // offsets.
                    Channels[i].Gain = rdr.ReadInt16();
                }
                // Offsets
                for (var i = 0; i < Channels.Count; i++)
                {
                    Channels[i].Offset = rdr.ReadInt16();
                }
                // Reserved43
                Reserved43 = rdr.ReadInt16();
                // Reserved44
                Reserved44 = rdr.ReadInt16();

                CenterGainScale = rdr.ReadInt16();
                EdgeReading.Left = rdr.ReadInt16();
                EdgeReading.Right = rdr.ReadInt16();
                EdgeReading.Upper = rdr.ReadInt16();
                EdgeReading.Bottom = rdr.ReadInt16();

                CornerReading.UpperLeft = rdr.ReadInt16();
                CornerReading.UpperRight = rdr.ReadInt16();
                CornerReading.BottomLeft = rdr.ReadInt16();
                CornerReading.BottomRight = rdr.ReadInt16();

                NumOfPatch = rdr.ReadInt16();
                // At most ten patch numbers are read, fewer if Patch holds fewer entries.
                // NumOfPatch, read just before, does not bound this loop: with NumOfPatch = 3 and
                // ten patches, all ten values are still consumed.
                for (var i = 0; i < 10 && i < Patch.Count; i++)
                {
                    Patch[i].Number = rdr.ReadInt16();
                }

                CheckSum = rdr.ReadUInt16();
                success = true;
            }
            catch (Exception e)
            {
                Logger.AddError("Failed to decode CalibrationTableMax11871P4: {0}", e.Message);
            }
            finally
            {
                IsBatchUpdate = false;
                UpdateText();
            }
            return success;
        }

        /// <summary>
        /// Writes the same sequence Decode reads, but without the six-byte header. It returns null
        /// instead of throwing when anything fails, so callers must check for null.
        /// </summary>
        public override List<byte> Encode()
        {
            try
            {
                var writer = new ByteBufferWriter();

                writer.Write(CalibId);
                writer.Write(Version);
                writer.Write(CalibDate);

                // Gains
                for (var i = 0; i < Channels.Count; i++)
                {
                    writer.Write(Channels[i].Gain);
                }

                // Offsets
                for (var i = 0; i < Channels.Count; i++)
                {
                    writer.Write(Channels[i].Offset);
                }
                writer.Write(Reserved43);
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
                for (var i = 0; i < 10 && i < Patch.Count; i++)
                {
                    writer.Write(Patch[i].Number);
                }

                var buffer = writer.Buffer;
                // The checksum covers all bytes written so far and is calculated before being
                // appended, so it never includes itself; encoding also updates the CheckSum
                // property as a side effect.
                CheckSum = XMatrix.CalculateChecksum(buffer);

                writer.Write(CheckSum);
                return writer.Buffer;
            }
            catch (Exception e)
            {
                Logger.AddError("Failed to encode CalibrationTableMax11871P4: {0}", e.Message);
            }
            return null;
        }

        public override void SetReference(ConfigBase config)
        {
            base.SetReference(config);
        }

        /// <summary>
        /// Copies the base fields first. Only when the source is this same class does it also copy
        /// both reserved words and make the source the reference table; any other ConfigBase gets
        /// only the base copy.
        /// </summary>
        public override void Clone(ConfigBase config)
        {
            try
            {
                IsBatchUpdate = true;
                base.Clone(config);
                if (config is CalibrationTableMax11871P4 cfg)
                {
                    RefConfig = cfg;
                    Reserved43 = cfg.Reserved43;
                    Reserved44 = cfg.Reserved44;
                }
            }
            catch (Exception e)
            {
                Logger.AddError("Failed to clone CalibrationTableMax11871P4: {0}", e.Message);
            }
            finally
            {
                IsBatchUpdate = false;
                UpdateText();
            }
        }

        /// <summary>
        /// Clears the base fields and sets both reserved words to 0 rather than back to their 0xFF
        /// starting value.
        /// </summary>
        public override void Clear()
        {
            try
            {
                IsBatchUpdate = true;
                base.Clear();
                Reserved43 = 0;
                Reserved44 = 0;
            }
            catch (Exception e)
            {
                Logger.AddError("Failed to clear CalibrationTableMax11871P4: {0}", e.Message);
            }
            finally
            {
                IsBatchUpdate = false;
                UpdateText();
            }
        }
    }
}
