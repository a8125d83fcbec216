/*
 * Extends the Max11925P11 table with MutualOffsetSplitPhaseDelay and a second group of four
 * CorPhaseDelay values, B0 to B3, each using the same change-and-refresh setter as the base
 * settings. Init, DataValidation and Decode forward to the base, so Decode still always fails.
 * Encode writes the whole layout itself with the new values placed inside it, while Clone and
 * Clear run the base version first and then handle the five added values.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Shared;

namespace TouchController
{
    /// <summary>
    /// Inherits the base channel lists, child objects and settings unchanged; only the five values
    /// below and the byte layout differ.
    /// </summary>
    public class CalibrationTableMax11945P12 : CalibrationTableMax11925P11
    {
        #region Fields

        /// <summary>
        /// Like the base settings, each added setter returns early on an equal value and otherwise
        /// raises PropertyChanged and calls UpdateText.
        /// </summary>
        private int _mutualOffsetSplitPhaseDelay;
        public int MutualOffsetSplitPhaseDelay
        {
            get { return _mutualOffsetSplitPhaseDelay; }
            set
            {
                if (_mutualOffsetSplitPhaseDelay == value) return;
                _mutualOffsetSplitPhaseDelay = value;
                
                OnPropertyChanged("MutualOffsetSplitPhaseDelay");
                UpdateText();
            }
        }

        private int _corPhaseDelayB0;
        public int CorPhaseDelayB0
        {
            get { return _corPhaseDelayB0; }
            set
            {
                if (_corPhaseDelayB0 == value) return;
                _corPhaseDelayB0 = value;
                OnPropertyChanged("CorPhaseDelayB0");
                UpdateText();
            }
        }

        private int _corPhaseDelayB1;
        public int CorPhaseDelayB1
        {
            get { return _corPhaseDelayB1; }
            set
            {
                if (_corPhaseDelayB1 == value) return;
                _corPhaseDelayB1 = value;
                OnPropertyChanged("CorPhaseDelayB1");
                UpdateText();
            }
        }

        private int _corPhaseDelayB2;
        public int CorPhaseDelayB2
        {
            get { return _corPhaseDelayB2; }
            set
            {
                if (_corPhaseDelayB2 == value) return;
                _corPhaseDelayB2 = value;
                OnPropertyChanged("CorPhaseDelayB2");
                UpdateText();
            }
        }

        private int _corPhaseDelayB3;
        public int CorPhaseDelayB3
        {
            get { return _corPhaseDelayB3; }
            set
            {
                if (_corPhaseDelayB3 == value) return;
                _corPhaseDelayB3 = value;
                OnPropertyChanged("CorPhaseDelayB3");
                UpdateText();
            }
        }

        /// <summary>
        /// Declared over the base RefConfig with this class's type. Both properties read and write
        /// the same _refConfig, so a reference of a base-only type reads as null here.
        /// </summary>
        [XmlIgnore]
        public CalibrationTableMax11945P12 RefConfig
        {
            get { return _refConfig as CalibrationTableMax11945P12; }
            set
            {
                if (_refConfig != value)
                {
                    _refConfig = value;
                    OnPropertyChanged("RefConfig");
                }
            }
        }

        #endregion

        #region Public methods
        public override void Init()
        {
            base.Init();
        }

        public override string DataValidation()
        {
            return base.DataValidation();
        }

        public override void SetReference(ConfigBase config)
        {
            base.SetReference(config);
            // Both this assignment and the one inside base.SetReference write _refConfig, and this
            // later one wins. A config that is a plain CalibrationTableMax11925P11 therefore
            // leaves _refConfig null.
            RefConfig = config as CalibrationTableMax11945P12;
        }

        /// <summary>
        /// Forwards to the base, which always logs an error and returns false.
        /// </summary>
        public override bool Decode(List<byte> buffer)
        {
            return base.Decode(buffer);
        }

        /// <summary>
        /// Builds the full block without calling the base Encode, so a change to the shared part of
        /// the layout has to be made in each class.
        /// </summary>
        public override List<byte> Encode()
        {
            try
            {
                ByteBufferWriter buffer = new ByteBufferWriter();

                buffer.Write(CalibId);
                buffer.Write(Version);
                buffer.Write(CalibDate);
                buffer.Write(Frequency.DefaultScan);

                for (int i = 0; i < Channels.Count; i++)
                {
                    buffer.Write(Channels[i].Gain);
                }

                for (int i = 0; i < Channels.Count; i++)
                {
                    buffer.Write(Channels[i].Offset);
                }

                // The split delay sits between the channel offsets and DrivePhaseDelay0. Together
                // with the four B delays, it is the only difference from the base layout.
                buffer.Write(MutualOffsetSplitPhaseDelay);
                buffer.Write(DrivePhaseDelay0);
                buffer.Write(DrivePhaseDelay1);
                buffer.Write(DrivePhaseDelay2);
                buffer.Write(DrivePhaseDelay3);
                buffer.Write(CorPhaseDelay0);
                buffer.Write(CorPhaseDelay1);
                buffer.Write(CorPhaseDelay2);
                buffer.Write(CorPhaseDelay3);
                // The B delays follow CorPhaseDelay3 directly and come before OffsetPhaseDelay0.
                buffer.Write(CorPhaseDelayB0);
                buffer.Write(CorPhaseDelayB1);
                buffer.Write(CorPhaseDelayB2);
                buffer.Write(CorPhaseDelayB3);
                buffer.Write(OffsetPhaseDelay0);
                buffer.Write(OffsetPhaseDelay1);
                buffer.Write(SelfCapOffsetPhaseDelay0);
                buffer.Write(SelfCapOffsetPhaseDelay1);

                for (int i = 0; i < SelfChannelOffset.Count; i++)
                {
                    buffer.Write(SelfChannelOffset[i].Number);
                }

                buffer.Write(MutualCapGSelect);
                buffer.Write(SelfCapGSelect);
                buffer.Write(MutualCapCycle);
                buffer.Write(SelfCapCycle);
                buffer.Write(SelfCapOffsetShift);
                buffer.Write(ActualPeak);
                for (int i = 0; i < SignalPeakTable.Table.Count; i++)
                {
                    buffer.Write(SignalPeakTable.Table[i].Number);
                }
                buffer.Write(SmoothFilterShift);

                List<byte> values = buffer.Buffer;

                // The checksum covers every byte written above, including the five added values.
                CheckSum = XMatrix.CalculateChecksum(values);
                buffer.Write(CheckSum);

                return buffer.Buffer;
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to encode CalibrationTableMax11945P12: {0}", ex.Message);
            }
            return null;
        }

        /// <summary>
        /// base.Clone copies the shared settings, and its own finally already clears IsBatchUpdate
        /// and calls UpdateText. The five assignments here therefore run with IsBatchUpdate false,
        /// and this method's finally clears it again and rebuilds the text once more.
        /// </summary>
        public override void Clone(ConfigBase config)
        {
            try
            {
                this.IsBatchUpdate = true;
                base.Clone(config);

                CalibrationTableMax11945P12 temp = config as CalibrationTableMax11945P12;

                // A config of another type still has its shared settings copied by base.Clone;
                // only the added values are skipped.
                if (temp != null)
                {
                    RefConfig = temp;

                    CorPhaseDelayB0 = temp.CorPhaseDelayB0;
                    CorPhaseDelayB1 = temp.CorPhaseDelayB1;
                    CorPhaseDelayB2 = temp.CorPhaseDelayB2;
                    CorPhaseDelayB3 = temp.CorPhaseDelayB3;
                    MutualOffsetSplitPhaseDelay = temp.MutualOffsetSplitPhaseDelay;
                }
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to clone CalibrationTableMax11945P12: {0}", ex.Message);
            }
            finally
            {
                this.IsBatchUpdate = false;
                UpdateText();
            }
        }

        /// <summary>
        /// Follows the same order as Clone: base.Clear resets the shared values and leaves
        /// IsBatchUpdate false before the five added values are zeroed.
        /// </summary>
        public override void Clear()
        {
            try
            {
                this.IsBatchUpdate = true;
                base.Clear();

                CorPhaseDelayB0 = 0;
                CorPhaseDelayB1 = 0;
                CorPhaseDelayB2 = 0;
                CorPhaseDelayB3 = 0;
                MutualOffsetSplitPhaseDelay = 0;
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to clear CalibrationTableMax11945P12: {0}", ex.Message);
            }
            finally
            {
                this.IsBatchUpdate = false;
                UpdateText();
            }
        }
        #endregion
    }
}
