/*
 * Holds one touch-controller configuration as observable properties and turns it into a byte
 * buffer in a fixed field order, ending with a checksum. Each setter notifies listeners and calls
 * UpdateText, which keeps Text in step with the values. Init has to run before the channel lists
 * are used, because it creates them and wires their change events to UpdateText. Clone and Clear
 * update many fields while IsBatchUpdate is set and refresh once in finally. DataValidation and
 * Clone both use CheckChannelMapping to catch Tx/Rx pairs that cannot be active at the same time.
 * Decoding is not supported here: it only logs an error.
 */
using Shared;

namespace TouchController
{
    public class TouchConfigMax11925P11 : TouchConfigBase
    {
        private int _sensitivityLevel;
        private int _sensitivityMode;
        /// <summary>
        /// A new object starts these three fields at 1, 1 and 100, but Clear sets all of them to 0,
        /// not back to these starting values.
        /// </summary>
        private int _thresholdMovement0 = 1;
        private int _thresholdMovement1 = 1;
        private short _idleOutS16;
        private int _baselineControl;
        private int _mtoFramesApplied = 100;

        /// <summary>
        /// All setters in this class follow the same pattern. An equal value returns early, so it
        /// raises no PropertyChanged and no UpdateText. A changed value first notifies listeners
        /// and then rebuilds Text.
        /// </summary>
        public int ThresholdMovement0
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
        public int ThresholdMovement1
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
        public int BaselineControl
        {
            get { return _baselineControl; }
            set
            {
                if (_baselineControl == value)
                    return;
                _baselineControl = value;
                OnPropertyChanged("BaselineControl");
                UpdateText();
            }
        }
        public int MtoFramesApplied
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
        /// This field is a short rather than an int, and EncodeFunc passes it to Write with that
        /// type.
        /// </summary>
        public short IdleOutS16
        {
            get { return _idleOutS16; }
            set
            {
                if (_idleOutS16 == value)
                    return;
                _idleOutS16 = value;
                OnPropertyChanged("IdleOutS16");
                UpdateText();
            }
        }

        /// <summary>
        /// This hides the base RefConfig and is kept out of XML serialization. It reads and writes
        /// the shared _refConfig field, and the getter's "as" cast returns null whenever the stored
        /// reference is of another type.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public new TouchConfigMax11925P11 RefConfig
        {
            get { return _refConfig as TouchConfigMax11925P11; }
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
        /// This replaces the Tx, Rx and button lists with fresh ones. Tx and Rx entries are
        /// numbered 0 up to MaxTxCount or MaxRxCount minus one, and there are exactly four buttons.
        /// A change to any entry, or to Frequency, MetalTraceCompensation, Range or
        /// SensitivityThreshold, triggers UpdateText, so those four objects must already exist when
        /// this runs.
        /// </summary>
        public override void Init()
        {
            TxArray = new System.Collections.Generic.List<Channels>();
            for (byte i = 0; i < MaxTxCount; i++)
                TxArray.Add(new Channels {Channel = i});

            RxArray = new System.Collections.Generic.List<Channels>();
            for (byte i = 0; i < MaxRxCount; i++)
                RxArray.Add(new Channels {Channel = i});

            DiscreteButtons = new System.Collections.Generic.List<Channels>();
            for (byte i = 0; i < 4; i++)
                DiscreteButtons.Add(new Channels {Channel = i});

            foreach (var item in RxArray)
                item.PropertyChanged += (o, e) => UpdateText();
            foreach (var item in TxArray)
                item.PropertyChanged += (o, e) => UpdateText();
            foreach (var item in DiscreteButtons)
                item.PropertyChanged += (o, e) => UpdateText();
            Frequency.PropertyChanged += (o, e) => UpdateText();
            MetalTraceCompensation.PropertyChanged += (o, e) => UpdateText();
            Range.PropertyChanged += (o, e) => UpdateText();
            SensitivityThreshold.PropertyChanged += (o, e) => UpdateText();
        }

        /// <summary>
        /// If config is of any other type, the cast yields null, so RefConfig ends up null after
        /// the base call.
        /// </summary>
        public override void SetReference(ConfigBase config)
        {
            base.SetReference(config);
            RefConfig = config as TouchConfigMax11925P11;
        }

        /// <summary>
        /// This never decodes anything. It only logs an error.
        /// </summary>
        protected void DecodeFunc(System.Collections.Generic.List<byte> buffer)
        {
            Logger.AddError("Failed to decode TouchConfigMax11925P11: wrong function to call");
        }

        /// <summary>
        /// This always returns false after logging, whatever the buffer holds.
        /// </summary>
        public override bool Decode(System.Collections.Generic.List<byte> buffer)
        {
            bool retVal = false;

            Logger.AddError("Failed to decode TouchConfigMax11925P11: wrong function to call");

            return retVal;
        }

        /// <summary>
        /// Each Write appends one value in the order shown, so the byte layout is exactly the
        /// sequence of calls. The layout runs header, Tx numbers, Rx numbers, buttons, range,
        /// tuning values, sensitivity, then checksum. Reordering or inserting a call shifts every
        /// later field.
        /// </summary>
        protected System.Collections.Generic.List<byte> EncodeFunc()
        {
            // Start encoding
            ByteBufferWriter gen = new ByteBufferWriter();
            gen.Write(ConfigId);
            gen.Write(TxCount);
            gen.Write(RxCount);
            gen.Write(FrameRateActive);
            gen.Write(FrameRateIdle);
            gen.Write(IdleOutS16);
            gen.Write(TouchRptMode);
            gen.Write(MaxFinger);

            // Encode channel numbers
            for (int i = 0; i < TxArray.Count; i++)
                gen.Write((byte)TxArray[i].Number);

            // Like the Tx numbers, each Rx Number is cast to byte. In the default unchecked
            // context a value such as 300 becomes 44, while 255 stays 255, which is the value
            // CheckChannelMapping treats as unassigned.
            for (int i = 0; i < RxArray.Count; i++)
                gen.Write((byte)RxArray[i].Number);

            // There is no byte cast here, so the width of each button entry follows the type of
            // Number itself.
            for (int i = 0; i < DiscreteButtons.Count; i++)
                gen.Write(DiscreteButtons[i].Number);

            // Encode Range
            gen.Write(Range.X);
            gen.Write(Range.Y);
            // MtoFramesApplied, both movement thresholds and BaselineControl follow the range, in
            // this order.
            gen.Write(MtoFramesApplied);
            gen.Write(ThresholdMovement0);
            gen.Write(ThresholdMovement1);
            gen.Write(BaselineControl);

            gen.Write(SensitivityThreshold.Normal);
            gen.Write(SensitivityThreshold.High);

            // The checksum covers only what has been written so far. It is stored in CheckSum and
            // then appended, so any new field must be written above these lines to be covered.
            System.Collections.Generic.List<byte> buffer = gen.Buffer;
            CheckSum = XMatrix.CalculateChecksum(buffer);
            gen.Write(CheckSum);

            return gen.Buffer;
        }

        /// <summary>
        /// Any exception thrown while encoding is logged and turned into a null return, so callers
        /// must check for null.
        /// </summary>
        public override System.Collections.Generic.List<byte> Encode()
        {
            try
            {
                return EncodeFunc();
            }
            catch (System.Exception ex)
            {
                Logger.AddError("Failed to encode TouchConfigMax11925P11: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// This copies the base fields and, when config is this exact class or a subclass, copies
        /// the five extra fields too. The refresh and the channel-mapping check run in finally,
        /// even if copying threw.
        /// </summary>
        public override void Clone(ConfigBase config)
        {
            try
            {
                IsBatchUpdate = true;
                base.Clone(config);

                var c = config as TouchConfigMax11925P11;
                // If config is of another type, c is null, and only what base.Clone copied is
                // taken over.
                if (c != null)
                {
                    ThresholdMovement0 = c.ThresholdMovement0;
                    ThresholdMovement1 = c.ThresholdMovement1;
                    MtoFramesApplied = c.MtoFramesApplied;
                    BaselineControl = c.BaselineControl;
                    IdleOutS16 = c.IdleOutS16;

                    // After the copy, the source becomes this object's reference configuration.
                    RefConfig = c;
                }
            }
            catch (System.Exception ex)
            {
                Logger.AddError("Failed to clone TouchConfigMax11925P11: {0}", ex.Message);
            }
            finally
            {
                IsBatchUpdate = false;
                UpdateText();

                // The comparison is against the exact type, so the MUX check and message box run
                // only when the source is a TouchConfigMax11925P11 itself, not a subclass of it.
                if (config.GetType() == typeof(TouchConfigMax11925P11))
                {
                    var message = CheckChannelMapping();
                    if (!string.IsNullOrEmpty(message))
                        Support.ShowMessageBox(message);
                }
            }
        }

        /// <summary>
        /// This resets the base fields, then sets the five extra values to 0 under batch mode, and
        /// refreshes Text once at the end.
        /// </summary>
        public override void Clear()
        {
            try
            {
                IsBatchUpdate = true;
                base.Clear();

                ThresholdMovement0 = 0;
                ThresholdMovement1 = 0;
                MtoFramesApplied = 0;
                BaselineControl = 0;
                IdleOutS16 = 0;
            }
            catch (System.Exception ex)
            {
                Logger.AddError("Failed to clear TouchConfigMax11925P11: {0}", ex.Message);
            }
            finally
            {
                IsBatchUpdate = false;
                UpdateText();
            }
        }

        /// <summary>
        /// The last four characters of Text are dropped, and every '0' and 'F' is blanked. If
        /// nothing but spaces is left, the configuration counts as empty. For example, "00FF0F1A2B"
        /// becomes "00FF0F", which trims to "", so the empty message is returned. Text needs at
        /// least four characters here.
        /// </summary>
        public override string DataValidation()
        {
            var noChannel = Text.Remove(Text.Length - 4, 4).Replace('0', ' ').Replace('F', ' ').Trim();
            if (string.IsNullOrEmpty(noChannel))
                return "Touch Configuration: cannot be empty!";
            return CheckChannelMapping();
        }

        /// <summary>
        /// This returns an empty string when the mapping is acceptable, or one or two MUX error
        /// lines otherwise. It indexes Tx entry 17 and Rx entry 11, so TxArray needs at least 17
        /// items and RxArray at least 11.
        /// </summary>
        private string CheckChannelMapping()
        {
            string message = string.Empty;
            // Channels are numbered from 1 here, so channel 16 is index 15. An error is reported
            // only when both members of a pair are assigned, meaning neither Number is 255. For
            // example, Tx 16 set to 3 with Rx 10 set to 255 gives no error.
            if (TxArray[16 - 1].Number != 255 && RxArray[10 - 1].Number != 255)
                message = "Touch Configuration: MUX error for Tx Channel 16 and Rx Channel 10!\r\n";
            if (TxArray[17 - 1].Number != 255 && RxArray[11 - 1].Number != 255)
                message += "Touch Configuration: MUX error for Tx Channel 17 and Rx Channel 11!";

            return message;
        }
    }
}
