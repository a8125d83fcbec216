/*
 * Holds the P6 touch configuration: the base touch settings plus movement and tracking thresholds,
 * a frequency ratio, button press and release thresholds, two customer words and two reserved
 * fields. It also keeps an image factor table in step with the channel numbering. Decode reads a
 * device report into these properties in a fixed order, and Encode writes them back in the same
 * order with a checksum appended, so the two must change together. Any change to a Tx row's or
 * discrete button's Number recomputes the table. Decode, Clone and Clear set IsBatchUpdate and
 * detach the Tx row handlers; in finally they recompute the table once, reattach the handlers and
 * refresh the text.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Shared;
using Newtonsoft.Json.Linq;
using System.Xml.Serialization;
using System.ComponentModel;

namespace TouchController
{
    public class TouchConfigMax11871P6 : TouchConfigBase
    {
        public override void Init()
        {
            base.Init();
            // Rows are subscribed here, so Init has to run before Number edits can keep the image
            // factor table current.
            foreach (Channels cn in TxArray)
            {
                cn.PropertyChanged += RowPropertyChanged;
            }

            foreach (Channels cn in DiscreteButtons)
            {
                cn.PropertyChanged += RowPropertyChanged;
            }
        }

        void RowPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Number edits matter; other row properties leave the table alone.
            if (e.PropertyName == "Number")
            {
                ComputeImageFactorTable();
            }
        }

        /// <summary>
        /// Defaults hold until Decode, Clone or Clear assigns the fields; Clear sets each of them
        /// to 0 rather than back to these values.
        /// </summary>
        private short _thresholdMovement = 1;
        private byte _freqRatio = 1;
        private byte _trackingThreshold = 0x21;
        private byte _reserved02 = 0x3F;
        private byte _reserved03 = 0xFF;
        private short _buttonsPressedThreshold = 0x384;
        private short _buttonsReleaseThreshold = 0x190;
        private short _customerInfo0 = -1;
        private short _customerInfo1 = -1;

        /// <summary>
        /// Read-only and excluded from XML serialization; the table is refreshed through
        /// ComputeImageFactorTable rather than assigned.
        /// </summary>
        [XmlIgnore()]
        public ImageFactorTableModel ImageFactorTableModel { get { return _imageFactorTable; } }
        public short ThresholdMovement
        {
            get
            {
                return _thresholdMovement;
            }
            set
            {
                // Each setter in this class acts only on a real change: assigning the current
                // value raises no PropertyChanged and skips UpdateText.
                if (_thresholdMovement != value)
                {
                    _thresholdMovement = value;
                    OnPropertyChanged("ThresholdMovement");
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// Only the low two bits survive a device round trip: Encode ORs this value under
        /// Reserved02 shifted left by two, and Decode masks with 0x03. A value above 3 would spill
        /// into the Reserved02 bits.
        /// </summary>
        public byte FreqRatio
        {
            get
            {
                return _freqRatio;
            }
            set
            {
                if (_freqRatio != value)
                {
                    _freqRatio = value;
                    OnPropertyChanged("FreqRatio");
                    UpdateText();
                }
            }
        }

        public byte TrackingThreshold
        {
            get
            {
                return _trackingThreshold;
            }
            set
            {
                if (_trackingThreshold != value)
                {
                    _trackingThreshold = value;
                    OnPropertyChanged("TrackingThreshold");
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// Holds the upper six bits of the byte shared with FreqRatio. Encode's byte shift drops
        /// anything above bit 5; for example, 0x40 encodes as 0.
        /// </summary>
        public byte Reserved02
        {
            get
            {
                return _reserved02;
            }
            set
            {
                if (_reserved02 != value)
                {
                    _reserved02 = value;
                    OnPropertyChanged("Reserved02");
                    UpdateText();
                }
            }
        }

        public byte Reserved03
        {
            get
            {
                return _reserved03;
            }
            set
            {
                if (_reserved03 != value)
                {
                    _reserved03 = value;
                    OnPropertyChanged("Reserved03");
                    UpdateText();
                }
            }
        }

        public short ButtonsPressedThreshold
        {
            get
            {
                return _buttonsPressedThreshold;
            }
            set
            {
                if (_buttonsPressedThreshold != value)
                {
                    _buttonsPressedThreshold = value;
                    OnPropertyChanged("ButtonsPressedThreshold");
                    UpdateText();
                }
            }
        }

        public short ButtonsReleaseThreshold
        {
            get
            {
                return _buttonsReleaseThreshold;
            }
            set
            {
                if (_buttonsReleaseThreshold != value)
                {
                    _buttonsReleaseThreshold = value;
                    OnPropertyChanged("ButtonsReleaseThreshold");
                    UpdateText();
                }
            }
        }

        public short CustomerInfo0
        {
            get
            {
                return _customerInfo0;
            }
            set
            {
                if (_customerInfo0 != value)
                {
                    _customerInfo0 = value;
                    OnPropertyChanged("CustomerInfo0");
                    UpdateText();
                }
            }
        }

        public short CustomerInfo1
        {
            get
            {
                return _customerInfo1;
            }
            set
            {
                if (_customerInfo1 != value)
                {
                    _customerInfo1 = value;
                    OnPropertyChanged("CustomerInfo1");
                    UpdateText();
                }
            }
        }
        
        /// <summary>
        /// Typed view of the reference configuration, excluded from XML; the getter returns null
        /// when the stored reference is not the P6 type.
        /// </summary>
        [XmlIgnore()]
        public TouchConfigMax11871P6 RefConfig
        {
            get
            {
                return _refConfig as TouchConfigMax11871P6;
            }
            set
            {
                if (_refConfig != value)
                {
                    _refConfig = value;
                    OnPropertyChanged("RefConfig");
                }
            }
        }

        public override void SetReference(ConfigBase config)
        {
            // After the base call, the typed setter stores config (or null when it is not the P6
            // type) and raises PropertyChanged only if that differs from the current reference.
            base.SetReference(config);
            RefConfig = config as TouchConfigMax11871P6;
        }

        public override bool Decode(List<byte> buffer)
        {
            bool bRet = false;

            try
            {
                // Batch mode plus detached Tx handlers keep each of the many Number assignments
                // from recomputing the table; the finally block undoes both. Discrete button
                // handlers stay attached.
                IsBatchUpdate = true;
                for (int i = 0; i < TxArray.Count; i++)
                {
                    TxArray[i].PropertyChanged -= RowPropertyChanged;
                }

                // The first six bytes precede the payload and are removed from the caller's list
                // itself, so this call changes the buffer it is given.
                buffer.RemoveRange(0, 6);
                ByteBufferReader reader = new ByteBufferReader(buffer);

                // Field order and widths here must mirror Encode exactly. The loops use the
                // arrays' current Counts, so those sizes decide how many channel bytes are
                // consumed.
                ConfigId = reader.ReadInt16();

                TxCount = reader.ReadByte();
                RxCount = reader.ReadByte();
                FrameRateActive = reader.ReadInt16();
                FrameRateIdle = reader.ReadInt16();
                TouchRptMode = reader.ReadByte();
                MaxFinger = reader.ReadByte();
                // Tx and Rx numbers take one byte each; discrete button numbers take two.
                for (int i = 0; i < TxArray.Count; i++)
                {
                    TxArray[i].Number = reader.ReadByte();
                }
                for (int i = 0; i < RxArray.Count; i++)
                {
                    RxArray[i].Number = reader.ReadByte();
                }
                for (int i = 0; i < DiscreteButtons.Count; i++)
                {
                    DiscreteButtons[i].Number = reader.ReadInt16();
                }

                Range.X = reader.ReadInt16();
                Range.Y = reader.ReadInt16();
                
                ThresholdMovement = (short)reader.ReadInt16();
                Sensitivity = (short)reader.ReadInt16();

                DefaultPowerMode = reader.ReadByte();
                IdleOut = reader.ReadByte();

                Frequency.DefaultScan = (short)reader.ReadInt16();
                Frequency.BackUp = (short)reader.ReadInt16();
                Frequency.SecondBackUp = (short)reader.ReadInt16();

                SensitivityThreshold.Normal = (short)reader.ReadInt16();
                SensitivityThreshold.High = (short)reader.ReadInt16();

                MetalTraceCompensation.Value = reader.ReadByte();
                // One byte carries two fields: the low two bits are FreqRatio and the next six are
                // Reserved02. For example, 0xFD gives FreqRatio 1 and Reserved02 0x3F.
                Byte val = reader.ReadByte();
                FreqRatio = (byte)(val & 0x03);
                Reserved02 = (byte)((val >> 0x02) & 0x3F);
                TrackingThreshold = reader.ReadByte();
                Reserved03 = reader.ReadByte();

                ButtonsPressedThreshold = (short)reader.ReadInt16();
                ButtonsReleaseThreshold = (short)reader.ReadInt16();

                CustomerInfo0 = (short)reader.ReadInt16();
                CustomerInfo1 = (short)reader.ReadInt16();

                CheckSum = reader.ReadUInt16();

                bRet = true;
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to decode TouchConfigMax11871P6: {0}", ex.Message);
            }
            finally
            {
                // Runs even when reading fails part way, so the table and text reflect whatever
                // values were decoded and the handlers are restored. Since -= had removed the Init
                // subscription, += brings each Tx row back to one subscription.
                ComputeImageFactorTable();

                for (int i = 0; i < TxArray.Count; i++)
                {
                    TxArray[i].PropertyChanged += RowPropertyChanged;
                }

                IsBatchUpdate = false;
                UpdateText();
            }

            return bRet;
        }

        public override List<Byte> Encode()
        {
            try
            {
                ByteBufferWriter wStream = new ByteBufferWriter();
                wStream.Write(ConfigId);
                wStream.Write(TxCount);
                wStream.Write(RxCount);
                wStream.Write(FrameRateActive);
                wStream.Write(FrameRateIdle);
                wStream.Write(TouchRptMode);
                wStream.Write(MaxFinger);
                for (int i = 0; i < TxArray.Count; i++)
                {
                    // Tx and Rx numbers are cast to byte, so values above 255 keep only their low
                    // eight bits, matching the one-byte fields Decode reads.
                    wStream.Write((byte)TxArray[i].Number);
                }
                for (int i = 0; i < RxArray.Count; i++)
                {
                    wStream.Write((byte)RxArray[i].Number);
                }
                for (int i = 0; i < DiscreteButtons.Count; i++)
                {
                    wStream.Write(DiscreteButtons[i].Number);
                }
                wStream.Write(Range.X);
                wStream.Write(Range.Y);
                wStream.Write(ThresholdMovement);
                wStream.Write(Sensitivity);
                wStream.Write(DefaultPowerMode);
                wStream.Write(IdleOut);
                wStream.Write(Frequency.DefaultScan);
                wStream.Write(Frequency.BackUp);
                wStream.Write(Frequency.SecondBackUp);
                wStream.Write(SensitivityThreshold.Normal);
                wStream.Write(SensitivityThreshold.High);
                wStream.Write(MetalTraceCompensation.Value);
                Byte val = Reserved02;
                // Packs Reserved02 into the upper six bits and FreqRatio into the low two; the
                // defaults 0x3F and 1 give (0x3F << 2) | 1 = 0xFD.
                val = (byte)((val<<2) | FreqRatio);
                wStream.Write(val);
                wStream.Write(TrackingThreshold);
                wStream.Write(Reserved03);

                wStream.Write(ButtonsPressedThreshold);
                wStream.Write(ButtonsReleaseThreshold);

                wStream.Write(CustomerInfo0);
                wStream.Write(CustomerInfo1);

                List<Byte> buffer = wStream.Buffer;
                // The checksum covers every byte written so far and is saved to CheckSum before
                // being appended as the final field.
                CheckSum = XMatrix.CalculateChecksum(buffer);
                wStream.Write(CheckSum);

                return wStream.Buffer;
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to encode TouchConfigMax11871P6: {0}", ex.Message);
                // Callers get null rather than an exception when encoding fails, so they have to
                // check for it.
                return null;
            } 
        }

        public override void Clone(ConfigBase config)
        {
            try
            {
                IsBatchUpdate = true;
                for (int i = 0; i < TxArray.Count; i++)
                {
                    TxArray[i].PropertyChanged -= this.RowPropertyChanged;
                }

                // The base copies the shared settings. P6 fields, the chip checksum and the
                // reference are copied only when the source is also the P6 type, and in that case
                // the source becomes RefConfig.
                base.Clone(config);
                TouchConfigMax11871P6 conf = config as TouchConfigMax11871P6;

                if (conf != null)
                {
                    ThresholdMovement = conf.ThresholdMovement;
                    FreqRatio = conf.FreqRatio;
                    TrackingThreshold = conf.TrackingThreshold;
                    Reserved02 = conf.Reserved02;
                    Reserved03 = conf.Reserved03;
                    ButtonsPressedThreshold = conf.ButtonsPressedThreshold;
                    ButtonsReleaseThreshold = conf.ButtonsReleaseThreshold;
                    CustomerInfo0 = conf.CustomerInfo0;
                    CustomerInfo1 = conf.CustomerInfo1;

                    ImageFactorTableChecksumFromChip = conf.ImageFactorTableChecksumFromChip;

                    RefConfig = conf;
                }
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to clone TouchConfigMax11871P6: {0}", ex.Message);
            }
            finally
            {
                ComputeImageFactorTable();

                for (int i = 0; i < TxArray.Count; i++)
                {
                    TxArray[i].PropertyChanged += this.RowPropertyChanged;
                }

                IsBatchUpdate = false;
                UpdateText();
            }
        }


        public override void Clear()
        {
            try
            {
                IsBatchUpdate = true;
                for (int i = 0; i < TxArray.Count; i++)
                {
                    TxArray[i].PropertyChanged -= this.RowPropertyChanged;
                }

                // Besides the base reset, only the P6 fields that follow are zeroed; the chip
                // checksum and RefConfig are not touched here.
                base.Clear();

                ThresholdMovement = 0;
                TrackingThreshold = 0;
                Reserved02 = 0;
                Reserved03 = 0;
                ButtonsPressedThreshold = 0;
                ButtonsReleaseThreshold = 0;
                CustomerInfo0 = 0;
                CustomerInfo1 = 0;
                FreqRatio = 0;
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to clear TouchConfigMax11871P6: {0}", ex.Message);
            }
            finally
            {
                ComputeImageFactorTable();

                for (int i = 0; i < TxArray.Count; i++)
                {
                    TxArray[i].PropertyChanged += this.RowPropertyChanged;
                }

                IsBatchUpdate = false;
                UpdateText();
            }
        }
    }
}
