/*
 * Extends the base configuration with four more values: split count, split route, a test frequency
 * and an ESD pixel threshold. They are encoded after the base fields and before the checksum.
 * EncodeFunc is hidden rather than overridden, so Encode is overridden as well to reach the longer
 * layout. Cloning and clearing chain to the base first and then handle the extra values.
 * Validation here checks only for an empty configuration and skips the Tx/Rx mapping check.
 */
using Shared;

namespace TouchController
{
    public class TouchConfigMax11945P12 : TouchConfigMax11925P11
    {
        private int _splitCount;
        private int _splitRoute;
        /// <summary>
        /// This always holds a value rounded to one decimal place, because the setter rounds before
        /// storing it.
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
                // The equality test runs before rounding. Storing 12.3 and then setting 12.34
                // counts as a change, so it stores 12.3 again and raises the notification anyway.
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
        /// This hides the base RefConfig with this class's type and shares _refConfig with it.
        /// Reading it through a base-typed variable returns the base version instead.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public new TouchConfigMax11945P12 RefConfig
        {
            get { return _refConfig as TouchConfigMax11945P12; }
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
        /// No extra setup is needed here, because all lists come from the base Init.
        /// </summary>
        public override void Init()
        {
            base.Init();
        }

        public override void SetReference(ConfigBase config)
        {
            base.SetReference(config);
            RefConfig = config as TouchConfigMax11945P12;
        }

        /// <summary>
        /// This passes straight to the base, which only logs an error.
        /// </summary>
        protected new void DecodeFunc(System.Collections.Generic.List<byte> buffer)
        {
            base.DecodeFunc(buffer);
        }

        /// <summary>
        /// This always returns false, because the base Decode does.
        /// </summary>
        public override bool Decode(System.Collections.Generic.List<byte> buffer)
        {
            return base.Decode(buffer);
        }

        /// <summary>
        /// The layout repeats the base's byte for byte up to SensitivityThreshold.High, then
        /// appends the four extra values before the checksum. Base changes have to be mirrored here
        /// by hand.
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
            // The frequency is sent as a whole number of tenths. For example, 12.3 becomes 123,
            // and 0.05 is first stored as 0.1 by the setter and then sent as 1.
            gen.Write((int)System.Math.Round(ManTestFrequency * 10));
            gen.Write(EsdPixelThreshold);

            // Because the checksum is computed after the four extra values, it covers them as
            // well.
            System.Collections.Generic.List<byte> buffer = gen.Buffer;
            CheckSum = XMatrix.CalculateChecksum(buffer);
            gen.Write(CheckSum);

            return gen.Buffer;
        }

        /// <summary>
        /// This override is needed so that the hidden EncodeFunc of this class runs. Without it,
        /// the base Encode would call the base layout. A failure is logged and returns null.
        /// </summary>
        public override System.Collections.Generic.List<byte> Encode()
        {
            try
            {
                return EncodeFunc();
            }
            catch (System.Exception ex)
            {
                Logger.AddError("Failed to encode TouchConfigMax11945P12: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// base.Clone copies the shared fields and sets RefConfig as its base type. Here the four
        /// extra values are copied and RefConfig is set again with this class's type.
        /// </summary>
        public override void Clone(ConfigBase config)
        {
            try
            {
                IsBatchUpdate = true;
                // The base MUX check runs only when config is exactly a TouchConfigMax11925P11, so
                // cloning from this class shows no channel-mapping message.
                base.Clone(config);

                var c = config as TouchConfigMax11945P12;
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
                Logger.AddError("Failed to clone TouchConfigMax11945P12: {0}", ex.Message);
            }
            finally
            {
                IsBatchUpdate = false;
                UpdateText();
            }
        }

        /// <summary>
        /// This clears the base values first, then sets the four extra values to 0, and refreshes
        /// Text once in finally.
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
                Logger.AddError("Failed to clear TouchConfigMax11945P12: {0}", ex.Message);
            }
            finally
            {
                IsBatchUpdate = false;
                UpdateText();
            }
        }

        /// <summary>
        /// This runs the same emptiness test on Text as the base, minus its last four characters
        /// and ignoring '0' and 'F'. Unlike the base, it returns an empty string without checking
        /// the Tx/Rx channel pairs.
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
