/*
 * Describes a second device configuration with the same extra fields and byte layout as
 * TouchConfigMax11945P12. It is built directly on TouchConfigMax11925P11, not on that class.
 * Values live in notifying properties that rebuild Text. EncodeFunc writes the shared base fields,
 * then split count, split route, frequency in tenths and ESD threshold, then a checksum. Encode is
 * overridden so that this hidden EncodeFunc is the one called. Decoding only logs an error, and
 * validation checks only that the configuration is not empty.
 */
using Shared;

namespace TouchController
{
    public class TouchConfigTC800P13 : TouchConfigMax11925P11
    {
        private int _splitCount;
        private int _splitRoute;
        /// <summary>
        /// Kept at one decimal place by its setter, which is why EncodeFunc can multiply it by 10
        /// and get a whole number.
        /// </summary>
        private double _manTestFrequency;
        private int _esdPixelThreshold;

        public int SplitCount
        {
            get { return _splitCount; }
            set
            {
                if (_splitCount == value)
                    return;
                _splitCount = value;
                OnPropertyChanged("SplitCount");
                UpdateText();
            }
        }
        public int SplitRoute
        {
            get { return _splitRoute; }
            set
            {
                if (_splitRoute == value)
                    return;
                _splitRoute = value;
                OnPropertyChanged("SplitRoute");
                UpdateText();
            }
        }
        public double ManTestFrequency
        {
            get { return _manTestFrequency; }
            set
            {
                // The old value is compared with the unrounded input, so setting 7.04 when 7.0 is
                // stored still raises a change notification.
                if (_manTestFrequency == value)
                    return;
                _manTestFrequency = System.Math.Round(value, 1);
                OnPropertyChanged("ManTestFrequency");
                UpdateText();
            }
        }
        public int EsdPixelThreshold
        {
            get { return _esdPixelThreshold; }
            set
            {
                if (_esdPixelThreshold == value)
                    return;
                _esdPixelThreshold = value;
                OnPropertyChanged("EsdPixelThreshold");
                UpdateText();
            }
        }

        /// <summary>
        /// This hides the base RefConfig with this class's type. Setting it with a config of
        /// another type through this property is impossible, and reading returns null if base code
        /// stored some other type in _refConfig.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public new TouchConfigTC800P13 RefConfig
        {
            get { return _refConfig as TouchConfigTC800P13; }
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
        /// All channel lists and event wiring come from the base Init.
        /// </summary>
        public override void Init()
        {
            base.Init();
        }

        /// <summary>
        /// The base call sets RefConfig with its own type first, and then this line narrows it to
        /// TouchConfigTC800P13, or sets it to null.
        /// </summary>
        public override void SetReference(ConfigBase config)
        {
            base.SetReference(config);
            RefConfig = config as TouchConfigTC800P13;
        }

        /// <summary>
        /// Decoding is delegated to the base, which only records an error.
        /// </summary>
        protected new void DecodeFunc(System.Collections.Generic.List<byte> buffer)
        {
            base.DecodeFunc(buffer);
        }

        /// <summary>
        /// This returns false for every buffer.
        /// </summary>
        public override bool Decode(System.Collections.Generic.List<byte> buffer)
        {
            return base.Decode(buffer);
        }

        /// <summary>
        /// The fields up to SensitivityThreshold.High match the base layout in the same order. The
        /// four extra values follow, and the checksum comes last.
        /// </summary>
        protected new System.Collections.Generic.List<byte> EncodeFunc()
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

            for (int i = 0; i < RxArray.Count; i++)
                gen.Write((byte)RxArray[i].Number);

            for (int i = 0; i < DiscreteButtons.Count; i++)
                gen.Write(DiscreteButtons[i].Number);

            // Encode Range
            gen.Write(Range.X);
            gen.Write(Range.Y);
            gen.Write(MtoFramesApplied);
            gen.Write(ThresholdMovement0);
            gen.Write(ThresholdMovement1);
            gen.Write(BaselineControl);

            gen.Write(SensitivityThreshold.Normal);
            gen.Write(SensitivityThreshold.High);

            gen.Write(SplitCount);
            gen.Write(SplitRoute);
            // The frequency goes out as tenths in an int. For example, 3.5 becomes 35.
            gen.Write((int)System.Math.Round(ManTestFrequency * 10));
            gen.Write(EsdPixelThreshold);

            // The checksum is taken over everything written above, including the four extra
            // values, and is stored in CheckSum before being appended.
            System.Collections.Generic.List<byte> buffer = gen.Buffer;
            CheckSum = XMatrix.CalculateChecksum(buffer);
            gen.Write(CheckSum);

            return gen.Buffer;
        }

        /// <summary>
        /// EncodeFunc is hidden rather than virtual, so only this override makes Encode produce the
        /// longer layout. Exceptions are logged and yield null.
        /// </summary>
        public override System.Collections.Generic.List<byte> Encode()
        {
            try
            {
                return EncodeFunc();
            }
            catch (System.Exception ex)
            {
                Logger.AddError("Failed to encode TouchConfigTC800P13: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Shared fields are copied by the base first, then the four extra values and the typed
        /// RefConfig when config is a TouchConfigTC800P13. Any other type keeps only the base copy.
        /// </summary>
        public override void Clone(ConfigBase config)
        {
            try
            {
                IsBatchUpdate = true;
                base.Clone(config);

                var c = config as TouchConfigTC800P13;
                if (c != null)
                {
                    SplitCount = c.SplitCount;
                    SplitRoute = c.SplitRoute;
                    ManTestFrequency = c.ManTestFrequency;
                    EsdPixelThreshold = c.EsdPixelThreshold;

                    RefConfig = c;
                }
            }
            catch (System.Exception ex)
            {
                Logger.AddError("Failed to clone TouchConfigTC800P13: {0}", ex.Message);
            }
            finally
            {
                IsBatchUpdate = false;
                UpdateText();
            }
        }

        /// <summary>
        /// This clears the base values, zeroes the four extra fields, and then refreshes Text once.
        /// </summary>
        public override void Clear()
        {
            try
            {
                IsBatchUpdate = true;
                base.Clear();

                SplitCount = 0;
                SplitRoute = 0;
                ManTestFrequency = 0;
                EsdPixelThreshold = 0;
            }
            catch (System.Exception ex)
            {
                Logger.AddError("Failed to clear TouchConfigTC800P13: {0}", ex.Message);
            }
            finally
            {
                IsBatchUpdate = false;
                UpdateText();
            }
        }

        /// <summary>
        /// This applies the same emptiness test as the base: drop the last four characters of Text,
        /// blank out '0' and 'F', and see whether anything is left. The Tx/Rx MUX pairs are not
        /// checked here.
        /// </summary>
        public override string DataValidation()
        {
            var noChannel = Text.Remove(Text.Length - 4, 4).Replace('0', ' ').Replace('F', ' ').Trim();
            if (string.IsNullOrEmpty(noChannel))
                return "Touch Configuration: cannot be empty!";
            return string.Empty;
        }
    }
}
