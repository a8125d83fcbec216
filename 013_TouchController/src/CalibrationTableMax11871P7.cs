/*
 * Reads and writes a touch-controller calibration table laid out as 16-bit fields, with one word
 * after Reserved43 split into two single bytes, ButtonGain then Reserved44. Decode removes a
 * six-byte header from the list it is given and reads fields in the same order Encode writes them.
 * Encode appends a checksum calculated over the preceding bytes. Decode, Clone and Clear set
 * IsBatchUpdate during bulk assignment, then reset it and call UpdateText once in finally, even
 * after a logged failure. RefConfig is assigned by both SetReference and Clone.
 */
using Shared;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
// ReSharper disable MemberCanBePrivate.Global

namespace TouchController
{
    /// <summary>
    /// Adds a 16-bit reserved word and two single-byte fields to CalibrationTableBase; in the
    /// binary layout they sit after the channel offsets.
    /// </summary>
    public class CalibrationTableMax11871P7 : CalibrationTableBase
    {
        /// <summary>
        /// Declared apart from its property but used the same way: 8 on a new instance, 0 after
        /// Clear, and overwritten by Decode and Clone.
        /// </summary>
        private byte _buttonGain = 8;
        /// <summary>
        /// Starts at 0xFF, but Clear sets it to 0, so cleared and new tables differ here.
        /// </summary>
        short _reserved43 = 0xFF;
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

        /// <summary>
        /// One byte wide, so 0xFF is its maximum; Clear sets it to 0.
        /// </summary>
        byte _reserved44 = 0xFF;
        public byte Reserved44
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
        /// Setting the current value again returns early; a new value triggers the change
        /// notification and then UpdateText.
        /// </summary>
        public byte ButtonGain
        {
            get => _buttonGain;
            set
            {
                if (_buttonGain == value)
                {
                    return;
                }
                _buttonGain = value;
                OnPropertyChanged(nameof(ButtonGain));
                UpdateText();
            }
        }

        /// <summary>
        /// Typed access to the shared _refConfig field, null when that field holds another class;
        /// it is excluded from XML serialization and compared by reference on set.
        /// </summary>
        [XmlIgnore]
        public CalibrationTableMax11871P7 RefConfig
        {
            get => _refConfig as CalibrationTableMax11871P7;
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
        /// Lets the base store the reference first, then sets RefConfig, which becomes null when
        /// config is not this class.
        /// </summary>
        public override void SetReference(ConfigBase config)
        {
            base.SetReference(config);
            RefConfig = config as CalibrationTableMax11871P7;
        }

        /// <summary>
        /// Returns true only if all fields through the checksum were read without an exception; on
        /// failure it logs, returns false, and keeps any properties already assigned.
        /// </summary>
        public override bool Decode(List<byte> buffer)
        {
            var success = false;
            try
            {
                IsBatchUpdate = true;
                //Remove Header
                buffer.RemoveRange(0, 6);
                // The caller's list lost its first six bytes in place; a list shorter than that
                // makes RemoveRange throw, and the method returns false.
                var rdr = new ByteBufferReader(buffer);

                CalibId = rdr.ReadInt16();
                Version = rdr.ReadInt16();
                CalibDate = rdr.ReadInt16();
                // Gains
                for (int i = 0; i < Channels.Count; i++)
                {
                    // Gains for every channel come before any offset, so the read count follows
                    // Channels.Count: four channels give four gains, then four offsets.
                    Channels[i].Gain = rdr.ReadInt16();
                }
                // Offsets
                for (int i = 0; i < Channels.Count; i++)
                {
                    Channels[i].Offset = rdr.ReadInt16();
                }
                // Reserved43
                Reserved43 = rdr.ReadInt16();
                // Each of these two is read as a single byte, together taking the two bytes after
                // Reserved43; changing their width moves every later field.
                ButtonGain = rdr.ReadByte();
                // Reserved44
                Reserved44 = rdr.ReadByte();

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
                // At most ten patch numbers, or fewer if Patch is shorter; NumOfPatch is read but
                // does not limit the loop.
                for (var i = 0; i < 10 && i < Patch.Count; i++)
                {
                    Patch[i].Number = rdr.ReadInt16();
                }

                CheckSum = rdr.ReadUInt16();
                success = true;
            }
            catch (Exception e)
            {
                Logger.AddError("Failed to decode CalibrationTableMax11871P7: {0}", e.Message);
            }
            finally
            {
                IsBatchUpdate = false;
                UpdateText();
            }
            return success;
        }

        /// <summary>
        /// Writes Decode's field order without the header; on any exception it logs and returns
        /// null, so callers must test for null.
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
                // Written as single bytes to stay aligned with Decode's reads.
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
                for (var i = 0; i < 10 && i < Patch.Count; i++)
                {
                    writer.Write(Patch[i].Number);
                }

                var buffer = writer.Buffer;
                // Covers only the bytes written before it and is calculated before being appended;
                // CheckSum is updated as part of encoding.
                CheckSum = XMatrix.CalculateChecksum(buffer);

                writer.Write(CheckSum);
                return writer.Buffer;
            }
            catch (Exception e)
            {
                Logger.AddError("Failed to encode CalibrationTableMax11871P7: {0}", e.Message);
            }
            return null;
        }

        /// <summary>
        /// Copies base fields, then, only for a source of this same class, copies the three extra
        /// fields and makes the source RefConfig; other types get only the base copy.
        /// </summary>
        public override void Clone(ConfigBase config)
        {
            try
            {
                IsBatchUpdate = true;
                base.Clone(config);
                var cfg = config as CalibrationTableMax11871P7;
                if (cfg != null)
                {
                    RefConfig = cfg;
                    Reserved43 = cfg.Reserved43;
                    ButtonGain = cfg.ButtonGain;
                    Reserved44 = cfg.Reserved44;
                }
            }
            catch (Exception e)
            {
                Logger.AddError("Failed to clone CalibrationTableMax11871P7: {0}", e.Message);
            }
            finally
            {
                IsBatchUpdate = false;
                UpdateText();
            }
        }

        /// <summary>
        /// Clears the base, then zeroes all three extra fields, which differs from their 0xFF and 8
        /// starting values.
        /// </summary>
        public override void Clear()
        {
            try
            {
                IsBatchUpdate = true;
                base.Clear();
                Reserved43 = 0;
                ButtonGain = 0;
                Reserved44 = 0;
            }
            catch (Exception e)
            {
                Logger.AddError("Failed to clear CalibrationTableMax11871P7: {0}", e.Message);
            }
            finally
            {
                IsBatchUpdate = false;
                UpdateText();
            }
        }
    }
}
