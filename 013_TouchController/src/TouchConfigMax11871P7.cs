/*
 * Converts one touch-controller configuration between its typed properties and the flat byte
 * layout used for the chip or flash over I2C, in both directions. Decode strips a six-byte header,
 * reads each field in a fixed order and unpacks two bytes that each hold two fields. Encode writes
 * the same fields in the same order, packs the shared bytes and appends a checksum. Decode, Clone
 * and Clear share one pattern: set IsBatchUpdate, detach the Tx row handlers, assign everything,
 * then recompute the image factor table, reattach the handlers and refresh the text once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Shared;
using System.Xml.Serialization;

namespace TouchController
{
    /// <summary>
    /// Adds the chip-specific fields on top of TouchConfigBase and keeps the image factor table in
    /// step with the Tx and discrete button rows.
    /// </summary>
    public class TouchConfigMax11871P7 : TouchConfigBase
    {
        /// <summary>
        /// Init() includes hooking up PropertyChanged handler for Channels properties
        /// </summary>
        public override void Init()
        {
            base.Init();

            // Hook up PropertyChanged for channels changed
            foreach (var myTx in TxArray)
            {
                // After this, any change to a row's Number rebuilds the image factor table through
                // RowPropertyChanged.
                myTx.PropertyChanged += RowPropertyChanged;
            }

            // Hook up PropertyChanged for discrete buttons changed
            foreach (var dButton in DiscreteButtons)
            {
                dButton.PropertyChanged += RowPropertyChanged;
            }
        }

        /// <summary>
        /// Event handler for property changed ("Number") or chip
        /// factory data will be recomputed / re-imaged
        /// </summary>
        private void RowPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the "Number" property triggers a rebuild; changes to any other row property are
            // ignored here.
            if (e.PropertyName == "Number")
            {
                ComputeImageFactorTable();
            }
        }

        /// <summary>
        /// The calculated image factor table model
        /// </summary>
        [XmlIgnore]
        public ImageFactorTableModel ImageFactorTableModel
        {
            get { return _imageFactorTable; }
        }

        /// <summary>
        /// Each property below follows one pattern: assigning the current value returns at once
        /// with no event and no text refresh; any other value raises PropertyChanged and then calls
        /// UpdateText.
        /// </summary>
        public byte ThresholdMovement0
        {
            get { return _thresholdMovement0; }
            set
            {
                if (_thresholdMovement0 == value)
                    return;
                _thresholdMovement0 = value;
                OnPropertyChanged("ThresholdMovement0");
                UpdateText();
            }
        }
        /// <summary>
        /// The initializers are the values a new instance starts with; Clear sets these fields to 0
        /// instead of back to these values.
        /// </summary>
        private byte _thresholdMovement0 = 1;

        public byte ThresholdMovement1
        {
            get { return _thresholdMovement1; }
            set
            {
                if (_thresholdMovement1 == value)
                    return;
                _thresholdMovement1 = value;
                OnPropertyChanged("ThresholdMovement1");
                UpdateText();
            }
        }
        /// <summary>
        /// Stored as a full byte, but Encode keeps only its low 4 bits in the high nibble of a
        /// shared byte, so only 0 to 15 survive a round trip.
        /// </summary>
        private byte _thresholdMovement1 = 1;

        public byte MtoFramesApplied
        {
            get { return _mtoFramesApplied; }
            set
            {
                if (_mtoFramesApplied == value)
                    return;
                _mtoFramesApplied = value;
                OnPropertyChanged("MtoFramesApplied");
                UpdateText();
            }
        }
        /// <summary>
        /// Shares a byte with ThresholdMovement1 and occupies its low nibble, so Encode keeps only
        /// bits 0 to 3 of this value.
        /// </summary>
        private byte _mtoFramesApplied = 100;

        public byte FreqRatio
        {
            get { return _freqRatio; }
            set
            {
                if (_freqRatio == value)
                    return;
                _freqRatio = value;
                OnPropertyChanged("FreqRatio");
                UpdateText();
            }
        }
        /// <summary>
        /// Occupies the low 2 bits of the byte it shares with FrequencyHopNoiseThreshold.
        /// </summary>
        private byte _freqRatio = 1;

        public byte TrackingThreshold
        {
            get { return _trackingThreshold; }
            set
            {
                if (_trackingThreshold == value)
                    return;
                _trackingThreshold = value;
                OnPropertyChanged("TrackingThreshold");
                UpdateText();
            }
        }
        private byte _trackingThreshold = 33;

        public byte FrequencyHopNoiseThreshold
        {
            get { return _frequencyHopNoiseThreshold; }
            set
            {
                if (_frequencyHopNoiseThreshold == value)
                    return;
                _frequencyHopNoiseThreshold = value;
                OnPropertyChanged("FrequencyHopNoiseThreshold");
                UpdateText();
            }
        }
        /// <summary>
        /// Occupies bits 2 to 7 of the byte shared with FreqRatio, so Decode yields 0 to 63.
        /// </summary>
        private byte _frequencyHopNoiseThreshold = 1;

        public byte FrequencyHopInterval
        {
            get { return _frequencyHopInterval; }
            set
            {
                if (_frequencyHopInterval == value)
                    return;
                _frequencyHopInterval = value;
                OnPropertyChanged("FrequencyHopInterval");
                UpdateText();
            }
        }
        private byte _frequencyHopInterval = 100;

        public Int16 ButtonsPressedThreshold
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
        /// <summary>
        /// The two button thresholds are Int16 values and take two bytes each in the layout.
        /// </summary>
        private Int16 _buttonsPressedThreshold = 900;

        public Int16 ButtonsReleaseThreshold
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
        private Int16 _buttonsReleaseThreshold = 400;

        public Int16 CustomerInfo0
        {
            get { return _customerInfo0; }
            set
            {
                if (_customerInfo0 == value)
                    return;
                _customerInfo0 = value;
                OnPropertyChanged("CustomerInfo0");
                UpdateText();
            }
        }
        /// <summary>
        /// Clear sets both CustomerInfo fields to 0, not to this -1.
        /// </summary>
        private Int16 _customerInfo0 = -1;

        public Int16 CustomerInfo1
        {
            get { return _customerInfo1; }
            set
            {
                if (_customerInfo1 == value)
                    return;
                _customerInfo1 = value;
                OnPropertyChanged("CustomerInfo1");
                UpdateText();
            }
        }
        private Int16 _customerInfo1 = -1;

        /// <summary>
        /// Save off reference to configuration so non-serialized data, such as
        /// image factor table, can be processed in conjunction with configuration
        /// contents.
        /// </summary>
        [XmlIgnore]
        public TouchConfigMax11871P7 RefConfig
        {
            // Returns null when the stored reference is not a TouchConfigMax11871P7.
            get { return _refConfig as TouchConfigMax11871P7; }
            set
            {
                // The casts to object force a reference comparison, so a new event is raised only
                // when a different instance is assigned.
                if ((object)_refConfig != (object)value)
                {
                    _refConfig = value;
                    OnPropertyChanged("RefConfig");
                }
            }
        }

        /// <summary>
        /// Save off reference of the TouchConfig.
        /// </summary>
        public override void SetReference(ConfigBase config)
        {
            base.SetReference(config);
            // A config of any other type leaves RefConfig null after the base class has stored its
            // own reference.
            RefConfig = config as TouchConfigMax11871P7;
        }

        /// <summary>
        /// Decode from I2C chip/flash layout to byte/value fields
        /// </summary>
        public override bool Decode(List<byte> buffer)
        {
            bool success = false;
            try
            {
                // Set for the whole bulk assignment and cleared in the finally block before the
                // single UpdateText call.
                IsBatchUpdate = true;

                // Events are not needed during decoding updates saving a bunch of events being processed.
                for (int i = 0; i < TxArray.Count; i++)
                {
                    // Detaching these handlers keeps each Tx Number assignment below from
                    // rebuilding the image factor table; one rebuild is done in the finally block
                    // instead.
                    TxArray[i].PropertyChanged -= RowPropertyChanged;
                }

                // Remove I2C offset/length info
                buffer.RemoveRange(0, 6);

                // Decode config contents
                var br = new ByteBufferReader(buffer);
                // The read order must match the write order in Encode exactly; moving a field in
                // one method and not the other shifts every later field.
                ConfigId = br.ReadInt16();
                TxCount = br.ReadByte();
                RxCount = br.ReadByte();
                FrameRateActive = br.ReadInt16();
                FrameRateIdle = br.ReadInt16();
                TouchRptMode = br.ReadByte();
                MaxFinger = br.ReadByte();
                // The loop counts come from the existing TxArray, RxArray and DiscreteButtons
                // sizes, not from the TxCount and RxCount just read, so the arrays must already
                // match the buffer.
                for (var i = 0; i < TxArray.Count; i++)
                {
                    TxArray[i].Number = br.ReadByte();
                }
                for (var i = 0; i < RxArray.Count; i++)
                {
                    RxArray[i].Number = br.ReadByte();
                }
                for (var i = 0; i < DiscreteButtons.Count; i++)
                {
                    DiscreteButtons[i].Number = br.ReadInt16();
                }
                Range.X = br.ReadInt16();
                Range.Y = br.ReadInt16();

                // There is a bit-level mask in a shared byte with ThresholdMovement1 and MtoFramesApplied
                var val = br.ReadByte();
                // The low nibble goes to MtoFramesApplied and the high nibble to
                // ThresholdMovement1; for example 0x3A gives MtoFramesApplied 10 and
                // ThresholdMovement1 3.
                MtoFramesApplied = (byte)(val & 0x0F);
                ThresholdMovement1 = (byte)((val >> 4) & 0x0F);

                ThresholdMovement0 = br.ReadByte();
                Sensitivity = br.ReadInt16();
                DefaultPowerMode = br.ReadByte();
                IdleOut = br.ReadByte();
                Frequency.DefaultScan = br.ReadInt16();
                Frequency.BackUp = br.ReadInt16();
                Frequency.SecondBackUp = br.ReadInt16();
                SensitivityThreshold.Normal = br.ReadInt16();
                SensitivityThreshold.High = br.ReadInt16();
                MetalTraceCompensation.Value = br.ReadByte();

                // There is a bit-level mask in a shared byte with FreqRatio and FrequencyHopNoiseThreshold
                val = br.ReadByte();
                // Bits 0 and 1 go to FreqRatio and bits 2 to 7 to FrequencyHopNoiseThreshold; for
                // example 0xD6 gives FreqRatio 2 and FrequencyHopNoiseThreshold 0x35 (53).
                FreqRatio = (byte)(val & 0x03);
                FrequencyHopNoiseThreshold = (byte)((val >> 2) & 0x03F);

                TrackingThreshold = br.ReadByte();
                FrequencyHopInterval = br.ReadByte();
                ButtonsPressedThreshold = br.ReadInt16();
                ButtonsReleaseThreshold = br.ReadInt16();
                CustomerInfo0 = br.ReadInt16();
                CustomerInfo1 = br.ReadInt16();
                // The checksum is stored as read; Decode does not compare it with a computed
                // value.
                CheckSum = br.ReadUInt16();

                success = true;
            }
            catch (Exception ex)
            {
                // A read past the end of the buffer, or any other exception, lands here; fields
                // already assigned keep their new values and success stays false.
                Logger.AddError("Failed to decode TouchConfigMax11871P7: {0}", ex.Message);
            }
            finally
            {
                // Enable events back up again.
                ComputeImageFactorTable();

                // The image factor table was rebuilt once just above from whatever was decoded,
                // even after a failure, and only then are the Tx handlers attached again.
                for (int i = 0; i < TxArray.Count; i++)
                {
                    TxArray[i].PropertyChanged += RowPropertyChanged;
                }
                IsBatchUpdate = false;
                // One text refresh covers all the fields set during the batch.
                UpdateText();
            }
            return success;
        }

        /// <summary>
        /// Encode from value fields to I2C chip/flash layout
        /// </summary>
        public override List<byte> Encode()
        {
            try
            {
                // Encode config contents into I2C chip/flash layout
                var bw = new ByteBufferWriter();
                // Fields are written in the same order Decode reads them, starting at ConfigId;
                // the six header bytes that Decode removes are not produced here.
                bw.Write(ConfigId);
                bw.Write(TxCount);
                bw.Write(RxCount);
                bw.Write(FrameRateActive);
                bw.Write(FrameRateIdle);
                bw.Write(TouchRptMode);
                bw.Write(MaxFinger);
                for (var i = 0; i < TxArray.Count; i++)
                {
                    // Tx and Rx numbers take one byte each through this cast, while discrete
                    // button numbers are written as they are and read back as Int16 by Decode.
                    bw.Write((byte)TxArray[i].Number);
                }
                for (var i = 0; i < RxArray.Count; i++)
                {
                    bw.Write((byte)RxArray[i].Number);
                }
                for (var i = 0; i < DiscreteButtons.Count; i++)
                {
                    bw.Write(DiscreteButtons[i].Number);
                }
                bw.Write(Range.X);
                bw.Write(Range.Y);

                // There is a bit-level mask in a shared byte with ThresholdMovement1 and MtoFramesApplied
                var val = (byte)(((ThresholdMovement1 & 0x0F) << 4) | (MtoFramesApplied & 0x0F));
                // ThresholdMovement1 goes in the high nibble and MtoFramesApplied in the low
                // nibble; for example 3 and 10 pack to 0x3A, the reverse of the Decode example.
                bw.Write(val);

                bw.Write(ThresholdMovement0);
                bw.Write(Sensitivity);
                bw.Write(DefaultPowerMode);
                bw.Write(IdleOut);
                bw.Write(Frequency.DefaultScan);
                bw.Write(Frequency.BackUp);
                bw.Write(Frequency.SecondBackUp);
                bw.Write(SensitivityThreshold.Normal);
                bw.Write(SensitivityThreshold.High);
                bw.Write(MetalTraceCompensation.Value);

                // There is a bit-level mask in a shared byte with FreqRatio and FrequencyHopNoiseThreshold
                val = (byte)((FrequencyHopNoiseThreshold << 2) | FreqRatio);
                // No masks are applied to this byte, so FreqRatio must already fit in 2 bits and
                // FrequencyHopNoiseThreshold in 6 bits for Decode to read back the same values.
                bw.Write(val);

                bw.Write(TrackingThreshold);
                bw.Write(FrequencyHopInterval);
                bw.Write(ButtonsPressedThreshold);
                bw.Write(ButtonsReleaseThreshold);
                bw.Write(CustomerInfo0);
                bw.Write(CustomerInfo1);

                // Calculate CheckSum and append
                var buffer8 = bw.Buffer;
                // The checksum covers every byte written so far. It is stored in CheckSum and then
                // appended as the last field, so it does not cover itself.
                CheckSum = XMatrix.CalculateChecksum(buffer8);
                bw.Write(CheckSum);

                return bw.Buffer;
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to encode TouchConfigMax11871P7: {0}", ex.Message);
                // Callers get null rather than a partial buffer when encoding fails.
                return null;
            }
        }

        /// <summary>
        /// Clone a value matching config 
        /// </summary>
        public override void Clone(ConfigBase config)
        {
            try
            {
                // Same batch pattern as Decode: handlers are detached here and reattached in the
                // finally block.
                IsBatchUpdate = true;

                // Events are not needed during decoding updates saving a bunch of events being processed.
                for (int i = 0; i < TxArray.Count; i++)
                {
                    TxArray[i].PropertyChanged -= RowPropertyChanged;
                }

                // The base class copies the shared fields first, and the chip-specific fields are
                // then copied over them.
                base.Clone(config);

                // Clone specific fields of the indicated config
                var p = config as TouchConfigMax11871P7;
                // A config of another type contributes only what base.Clone copies; these fields
                // and RefConfig stay unchanged.
                if (p != null)
                {
                    // Each assignment goes through its setter, so only the fields that differ
                    // raise PropertyChanged.
                    ThresholdMovement0 = p.ThresholdMovement0;
                    ThresholdMovement1 = p.ThresholdMovement1;
                    MtoFramesApplied = p.MtoFramesApplied;
                    FreqRatio = p.FreqRatio;
                    TrackingThreshold = p.TrackingThreshold;
                    FrequencyHopNoiseThreshold = p.FrequencyHopNoiseThreshold;
                    FrequencyHopInterval = p.FrequencyHopInterval;
                    ButtonsPressedThreshold = p.ButtonsPressedThreshold;
                    ButtonsReleaseThreshold = p.ButtonsReleaseThreshold;
                    CustomerInfo0 = p.CustomerInfo0;
                    CustomerInfo1 = p.CustomerInfo1;
                    // The chip's image factor table checksum is carried over along with the
                    // settings, and RefConfig then keeps the source instance for data that is not
                    // serialized.
                    ImageFactorTableChecksumFromChip = p.ImageFactorTableChecksumFromChip;

                    // Save off a reference to the config for non-serialized needs
                    RefConfig = p;
                }

            }
            catch (Exception ex)
            {
                // On failure the fields copied so far stay in place, and the finally block still
                // rebuilds the table and reattaches the handlers.
                Logger.AddError("Failed to clone TouchConfigMax11871P7: {0}", ex.Message);
            }
            finally
            {
                // Enable events back up again.
                ComputeImageFactorTable();

                // The table is rebuilt once before the handlers return, whether or not the clone
                // succeeded.
                for (int i = 0; i < TxArray.Count; i++)
                {
                    TxArray[i].PropertyChanged += RowPropertyChanged;
                }
                IsBatchUpdate = false;
                UpdateText();
            }
        }

        /// <summary>
        /// Clears all the values, including the value fields in the base class
        /// </summary>
        public override void Clear()
        {
            try
            {
                // Clear uses the same batch pattern, so zeroing the fields raises no per-row table
                // rebuilds.
                IsBatchUpdate = true;

                // Events are not needed during decoding updates saving a bunch of events being processed.
                for (int i = 0; i < TxArray.Count; i++)
                {
                    TxArray[i].PropertyChanged -= RowPropertyChanged;
                }

                // The base fields are cleared first, then the chip-specific fields below.
                base.Clear();

                // Every chip-specific field becomes 0, including the CustomerInfo fields that
                // start at -1 and the fields that start at 100.
                ThresholdMovement0 = 0;
                ThresholdMovement1 = 0;
                MtoFramesApplied = 0;
                FreqRatio = 0;
                TrackingThreshold = 0;
                FrequencyHopNoiseThreshold = 0;
                FrequencyHopInterval = 0;
                ButtonsPressedThreshold = 0;
                ButtonsReleaseThreshold = 0;
                CustomerInfo0 = 0;
                CustomerInfo1 = 0;
            }
            catch (Exception ex)
            {
                // An exception leaves the fields cleared up to that point; no state is rolled
                // back.
                Logger.AddError("Failed to clear TouchConfigMax11871P7: {0}", ex.Message);
            }
            finally
            {
                // Enable events back up again.
                ComputeImageFactorTable();

                // The table was rebuilt just above from the cleared values before the Tx handlers
                // are attached again.
                for (int i = 0; i < TxArray.Count; i++)
                {
                    TxArray[i].PropertyChanged += RowPropertyChanged;
                }
                IsBatchUpdate = false;
                // A single text refresh shows the cleared state once the batch flag is off.
                UpdateText();
            }
        }

    }
}
