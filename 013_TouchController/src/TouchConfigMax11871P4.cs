/*
 * Touch configuration model for the P4 layout. It adds fields beyond TouchConfigBase and converts
 * the whole configuration to and from the device's byte buffer. Decode and Encode walk the fields
 * in the same fixed order, so the two must change together; the trailing checksum is computed over
 * all earlier bytes on encode and only stored on decode. The value setters ignore equal values and
 * otherwise raise PropertyChanged and call UpdateText, while Decode, Clone and Clear hold
 * IsBatchUpdate during their assignments and clear it in finally before a last UpdateText.
 */
namespace TouchController
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;

    using Shared;

    public class TouchConfigMax11871P4 : TouchConfigBase
    {
        /// <summary>
        /// These defaults hold until Decode, Clone or Clear replace them.
        /// </summary>
        private short _thresholdMovement = 1;

        private SmoothingFilterMode _smoothingFilterMode = SmoothingFilterMode.High;

        private byte _trackingThreshold = 42;

        private byte _reserved02;

        private AttentionLine _attentionLine;

        /// <summary>
        /// The customer object is created here so that Init can subscribe to its changes.
        /// </summary>
        private CustomerInfo _customer = new CustomerInfo();

        public override void Init()
        {
            base.Init();            

            // Changes inside the customer info refresh the text just as a direct property change
            // does.
            this.Customer.PropertyChanged += (o, e) =>
            {
                this.UpdateText();
            };
        }

        #region Touch Configuration parameters
        public short ThresholdMovement
        {
            get
            {
                return this._thresholdMovement;
            }

            set
            {
                if (this._thresholdMovement == value)
                {
                    return;
                }

                this._thresholdMovement = value;
                this.OnPropertyChanged("ThresholdMovement");
                this.UpdateText();
            }
        }

        public byte TrackingThreshold
        {
            get
            {
                return this._trackingThreshold;
            }

            set
            {
                if (this._trackingThreshold == value)
                {
                    return;
                }

                this._trackingThreshold = value;
                this.OnPropertyChanged("TrackingThreshold");
                this.UpdateText();
            }
        }
        #endregion

        #region Byte 42 & 43

        public SmoothingFilterMode SmoothingFilterMode
        {
            get
            {
                return this._smoothingFilterMode;
            }

            set
            {
                if (this._smoothingFilterMode == value)
                {
                    return;
                }

                this._smoothingFilterMode = value;
                this.OnPropertyChanged("SmoothingFilterMode");
                this.UpdateText();
            }
        }

        // The bit 7 of Byte 43
        public AttentionLine AttentionLine
        {
            get
            {
                return this._attentionLine;
            }

            set
            {
                if (this._attentionLine == value)
                {
                    return;
                }

                this._attentionLine = value;
                this.OnPropertyChanged("AttentionLine");
                this.UpdateText();
            }
        }
        #endregion

        #region Customer

        public CustomerInfo Customer
        {
            get
            {
                return this._customer;
            }

            set
            {
                if (this._customer == value)
                {
                    return;
                }

                this._customer = value;
                this.OnPropertyChanged("Customer");
                this.UpdateText();
            }
        }
        #endregion

        #region Reserved

        public byte Reserved02
        {
            get
            {
                return this._reserved02;
            }

            set
            {
                if (this._reserved02 == value)
                {
                    return;
                }

                this._reserved02 = value;
                this.OnPropertyChanged("Reserved02");
                this.UpdateText();
            }
        }
        #endregion

        /// <summary>
        /// Not serialized to XML; the getter returns null when _refConfig is not this type.
        /// </summary>
        [XmlIgnore]
        public TouchConfigMax11871P4 RefConfig
        {
            get
            {
                // Unlike the value setters, setting this raises PropertyChanged but does not call
                // UpdateText.
                return this._refConfig as TouchConfigMax11871P4;
            }

            set
            {
                if (this._refConfig != value)
                {
                    this._refConfig = value;
                    this.OnPropertyChanged("RefConfig");
                }
            }
        }

        public override bool Decode(List<byte> buffer)
        {
            bool result = false;

            try
            {
                IsBatchUpdate = true;
                // Drops the first 6 bytes ahead of the fields; this changes the list the caller
                // passed in.
                buffer.RemoveRange(0, 6);
                ByteBufferReader br = new ByteBufferReader(buffer);
                ConfigId = br.ReadInt16();
                TxCount = br.ReadByte();
                RxCount = br.ReadByte();
                FrameRateActive = br.ReadInt16();
                FrameRateIdle = br.ReadInt16();
                TouchRptMode = br.ReadByte();
                MaxFinger = br.ReadByte();

                // The array lengths come from the current TxArray, RxArray and DiscreteButtons
                // counts, not from the TxCount and RxCount just read, so the buffer must match the
                // existing sizes.
                for (int i = 0; i < this.TxArray.Count; i++)
                {
                    this.TxArray[i].Number = br.ReadByte();
                }

                for (int i = 0; i < this.RxArray.Count; i++)
                {
                    this.RxArray[i].Number = br.ReadByte();
                }

                for (int i = 0; i < this.DiscreteButtons.Count; i++)
                {
                    // Buttons take 16 bits each, while Tx and Rx entries take 8 bits.
                    this.DiscreteButtons[i].Number = br.ReadInt16();
                }

                Range.X = br.ReadInt16();
                Range.Y = br.ReadInt16();
                this.ThresholdMovement = br.ReadInt16();
                Sensitivity = br.ReadInt16();
                this.DefaultPowerMode = br.ReadByte();
                IdleOut = br.ReadByte();

                Frequency.DefaultScan = br.ReadInt16();
                Frequency.BackUp = br.ReadInt16();
                Frequency.SecondBackUp = br.ReadInt16();
                SensitivityThreshold.Normal = br.ReadInt16();
                SensitivityThreshold.High = br.ReadInt16();
                MetalTraceCompensation.Value = br.ReadByte();
                this.Reserved02 = br.ReadByte();
                this.TrackingThreshold = br.ReadByte();
                byte byte43 = br.ReadByte();

                this.SmoothingFilterMode = (SmoothingFilterMode)(byte43 & 0x7F);
                this.AttentionLine = (AttentionLine)(byte43 >> 7);

                this.Customer.Info0 = br.ReadInt16();
                this.Customer.Info1 = br.ReadInt16();
                this.Customer.Info2 = br.ReadInt16();
                this.Customer.Info3 = br.ReadInt16();
                // The checksum is stored as read and is not compared with the data.
                CheckSum = br.ReadUInt16();

                result = true;
            }
            catch (Exception ex)
            {
                // A read past the end of the buffer ends up here; fields read so far keep their
                // new values and false is returned.
                Logger.AddError("Failed to decode TouchConfigMax11871P4: {0}", ex.Message);
            }
            finally
            {
                // Runs on success and on failure, so batch mode never stays on.
                IsBatchUpdate = false;
                UpdateText();
            }

            return result;
        }

        public override List<byte> Encode()
        {
            try
            {
                ByteBufferWriter bw = new ByteBufferWriter();
                bw.Write(ConfigId);
                // Fields are written in the same order Decode reads them, but without the 6
                // leading bytes that Decode removes.
                bw.Write(TxCount);
                bw.Write(RxCount);
                bw.Write(FrameRateActive);
                bw.Write(FrameRateIdle);
                bw.Write(TouchRptMode);
                bw.Write(MaxFinger);

                for (int i = 0; i < this.TxArray.Count; i++)
                {
                    // Tx and Rx numbers are written as single bytes, while button numbers below
                    // are written at their own width.
                    bw.Write((byte)this.TxArray[i].Number);
                }

                for (int i = 0; i < this.RxArray.Count; i++)
                {
                    bw.Write((byte)this.RxArray[i].Number);
                }

                for (int i = 0; i < this.DiscreteButtons.Count; i++)
                {
                    bw.Write(this.DiscreteButtons[i].Number);
                }

                bw.Write(Range.X);
                bw.Write(Range.Y);
                bw.Write(this.ThresholdMovement);
                bw.Write(Sensitivity);
                bw.Write(this.DefaultPowerMode);
                bw.Write(IdleOut);
                bw.Write(Frequency.DefaultScan);
                bw.Write(Frequency.BackUp);
                bw.Write(Frequency.SecondBackUp);
                bw.Write(SensitivityThreshold.Normal);
                bw.Write(SensitivityThreshold.High);
                bw.Write(MetalTraceCompensation.Value);
                bw.Write(this.Reserved02);
                bw.Write(this.TrackingThreshold);
                byte byte43 = (byte)this.SmoothingFilterMode;
                byte43 = (byte)(byte43 | ((int)this.AttentionLine << 7));
                bw.Write(byte43);
                bw.Write(this.Customer.Info0);
                bw.Write(this.Customer.Info1);
                bw.Write(this.Customer.Info2);
                bw.Write(this.Customer.Info3);
                List<byte> checkBuffer = bw.Buffer;
                // The checksum covers every field written before it and is also stored in
                // CheckSum.
                CheckSum = XMatrix.CalculateChecksum(checkBuffer);
                bw.Write(CheckSum);

                return bw.Buffer;
            }
            catch (Exception ex)
            {
                // On failure null is returned instead of a buffer.
                Logger.AddError("Failed to encode TouchConfigP4: {0}", ex.Message);
                return null;
            }
        }

        public override void SetReference(ConfigBase config)
        {
            base.SetReference(config);

            var touchConfig = config as TouchConfigMax11871P4;
            if (touchConfig != null)
            {
                // The customer info is linked to the reference's customer info along with the
                // configuration itself.
                this.Customer.RefCustomerInfo = touchConfig.Customer;
                this.RefConfig = config as TouchConfigMax11871P4;
            }
        }

        public override void Clone(ConfigBase config)
        {
            try
            {
                // IsBatchUpdate stays true across the base clone and every assignment, and is
                // cleared in finally, where one UpdateText follows.
                this.IsBatchUpdate = true;
                base.Clone(config);

                var touchConfig = config as TouchConfigMax11871P4;
                if (touchConfig != null)
                {
                    this.ThresholdMovement = touchConfig.ThresholdMovement;
                    this.SmoothingFilterMode = touchConfig.SmoothingFilterMode;
                    this.TrackingThreshold = touchConfig.TrackingThreshold;
                    this.Reserved02 = touchConfig.Reserved02;
                    this.AttentionLine = touchConfig.AttentionLine;
                    this.Customer.Clone(touchConfig.Customer);
                    // Cloning also makes the source configuration this object's reference.
                    this.RefConfig = touchConfig;
                }
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to clone TouchConfigMax11871P4: {0}", ex.Message);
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

                this.ThresholdMovement = 0;
                // Clear sets every field to 0, not to the initial defaults of 1, High and 42.
                this.SmoothingFilterMode = (SmoothingFilterMode)0;
                this.TrackingThreshold = 0;
                this.Reserved02 = 0;
                this.AttentionLine = (AttentionLine)0;
                this.Customer.Clear();
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to clear TouchConfigMax11871P4: {0}", ex.Message);
            }
            finally
            {
                IsBatchUpdate = false;
                UpdateText();
            }
        }
    }
}
