/*
 * Holds one touch-controller calibration table's settings and turns them into a checksummed byte
 * block. Each setting is a property whose setter returns early on an equal value; otherwise it
 * raises PropertyChanged and calls UpdateText. Init also hooks the child objects' PropertyChanged
 * to UpdateText, so an edit made anywhere refreshes the text. Init must run before Encode, Clone
 * or Clear, because those walk the channel lists it builds. Clone and Clear set IsBatchUpdate for
 * their whole run and finish with one UpdateText call, while Decode always reports failure.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Shared;

namespace TouchController
{
    /// <summary>
    /// Base layout for CalibrationTableMax11945P12 and CalibrationTableTC800P13. Both reuse its
    /// Init, DataValidation, Decode, Clone and Clear, but each writes its own full Encode layout.
    /// </summary>
    public class CalibrationTableMax11925P11 : CalibrationTableBase
    {
        #region Fields

        /// <summary>
        /// Created here rather than left null, because Init subscribes to its PropertyChanged and
        /// Encode reads its DefaultScan.
        /// </summary>
        private TouchFrequency _frequency = new TouchFrequency();

        public TouchFrequency Frequency
        {
            get { return _frequency; }
            set 
            { 
                // An equal value returns early, so assigning the same object again raises no event
                // and rebuilds no text.
                if (_frequency == value) return;
                
                _frequency = value;
                OnPropertyChanged("Frequency");
                UpdateText();
            }
        }

        /// <summary>
        /// Starts empty. Init replaces it with one entry per channel, and Encode writes one value
        /// per entry, so this section of the output stays empty until Init runs.
        /// </summary>
        private List<Channels> _selfChannelOffset = new List<Channels>();

        /// <summary>
        /// Init calls the table's own Init, and Encode writes every entry of its Table.
        /// </summary>
        private PixelLookUpTableP11 _signalPeakTable = new PixelLookUpTableP11();

        public PixelLookUpTableP11 SignalPeakTable
        {
            get { return _signalPeakTable; }
            set
            {
                if (_signalPeakTable == value) return;
                _signalPeakTable = value;
                OnPropertyChanged("SignalPeakTable");
                UpdateText();
            }
        }

        /// <summary>
        /// Every int setting below has the same setter shape: an unchanged value returns at once,
        /// and a new one raises PropertyChanged with the property's name and calls UpdateText. The
        /// names are hand-written strings, so renaming a property means renaming its string too.
        /// </summary>
        private int _drivePhaseDelay0;
        public int DrivePhaseDelay0
        {
            get { return _drivePhaseDelay0; }
            set
            {
                if (_drivePhaseDelay0 == value) return;
                _drivePhaseDelay0 = value;
                OnPropertyChanged("DrivePhaseDelay0");
                UpdateText();
            }
        }

        private int _drivePhaseDelay1;
        public int DrivePhaseDelay1
        {
            get { return _drivePhaseDelay1; }
            set
            {
                if (_drivePhaseDelay1 == value) return;
                _drivePhaseDelay1 = value;
                OnPropertyChanged("DrivePhaseDelay1");
                UpdateText();
            }
        }

        private int _drivePhaseDelay2;
        public int DrivePhaseDelay2
        {
            get { return _drivePhaseDelay2; }
            set
            {
                if (_drivePhaseDelay2 == value) return;
                _drivePhaseDelay2 = value;
                OnPropertyChanged("DrivePhaseDelay2");
                UpdateText();
            }
        }

        private int _drivePhaseDelay3;
        public int DrivePhaseDelay3
        {
            get { return _drivePhaseDelay3; }
            set
            {
                if (_drivePhaseDelay3 == value) return;
                _drivePhaseDelay3 = value;
                OnPropertyChanged("DrivePhaseDelay3");
                UpdateText();
            }
        }

        private int _corPhaseDelay0;
        public int CorPhaseDelay0
        {
            get { return _corPhaseDelay0; }
            set
            {
                if (_corPhaseDelay0 == value) return;
                _corPhaseDelay0 = value;
                OnPropertyChanged("CorPhaseDelay0");
                UpdateText();
            }
        }

        private int _corPhaseDelay1;
        public int CorPhaseDelay1
        {
            get { return _corPhaseDelay1; }
            set
            {
                if (_corPhaseDelay1 == value) return;
                _corPhaseDelay1 = value;
                OnPropertyChanged("CorPhaseDelay1");
                UpdateText();
            }
        }

        private int _corPhaseDelay2;
        public int CorPhaseDelay2
        {
            get { return _corPhaseDelay2; }
            set
            {
                if (_corPhaseDelay2 == value) return;
                _corPhaseDelay2 = value;
                OnPropertyChanged("CorPhaseDelay2");
                UpdateText();
            }
        }

        private int _corPhaseDelay3;
        public int CorPhaseDelay3
        {
            get { return _corPhaseDelay3; }
            set
            {
                if (_corPhaseDelay3 == value) return;
                _corPhaseDelay3 = value;
                OnPropertyChanged("CorPhaseDelay3");
                UpdateText();
            }
        }

        private int _offsetPhaseDelay0;
        public int OffsetPhaseDelay0
        {
            get { return _offsetPhaseDelay0; }
            set
            {
                if (_offsetPhaseDelay0 == value) return;
                _offsetPhaseDelay0 = value;
                OnPropertyChanged("OffsetPhaseDelay0");
                UpdateText();
            }
        }

        private int _offsetPhaseDelay1;
        public int OffsetPhaseDelay1
        {
            get { return _offsetPhaseDelay1; }
            set
            {
                if (_offsetPhaseDelay1 == value) return;
                _offsetPhaseDelay1 = value;
                OnPropertyChanged("OffsetPhaseDelay1");
                UpdateText();
            }
        }

        private int _selfCapOffsetPhaseDelay0;
        public int SelfCapOffsetPhaseDelay0
        {
            get { return _selfCapOffsetPhaseDelay0; }
            set
            {
                if (_selfCapOffsetPhaseDelay0 == value) return;
                _selfCapOffsetPhaseDelay0 = value;
                OnPropertyChanged("SelfCapOffsetPhaseDelay0");
                UpdateText();
            }
        }

        private int _selfCapOffsetPhaseDelay1;
        public int SelfCapOffsetPhaseDelay1
        {
            get { return _selfCapOffsetPhaseDelay1; }
            set
            {
                if (_selfCapOffsetPhaseDelay1 == value) return;
                _selfCapOffsetPhaseDelay1 = value;
                OnPropertyChanged("SelfCapOffsetPhaseDelay1");
                UpdateText();
            }
        }

        private int _mutualCapGSelect;
        public int MutualCapGSelect
        {
            get { return _mutualCapGSelect; }
            set
            {
                if (_mutualCapGSelect == value) return;
                _mutualCapGSelect = value;
                OnPropertyChanged("MutualCapGSelect");
                UpdateText();
            }
        }

        private int _selfCapGSelect;
        public int SelfCapGSelect
        {
            get { return _selfCapGSelect; }
            set
            {
                if (_selfCapGSelect == value) return;
                _selfCapGSelect = value;
                OnPropertyChanged("SelfCapGSelect");
                UpdateText();
            }
        }

        private int _mutualCapCycle;
        public int MutualCapCycle
        {
            get { return _mutualCapCycle; }
            set
            {
                if (_mutualCapCycle == value) return;
                _mutualCapCycle = value;
                OnPropertyChanged("MutualCapCycle");
                UpdateText();
            }
        }

        private int _selfCapCycle;
        public int SelfCapCycle
        {
            get { return _selfCapCycle; }
            set
            {
                if (_selfCapCycle == value) return;
                _selfCapCycle = value;
                OnPropertyChanged("SelfCapCycle");
                UpdateText();
            }
        }

        private int _selfCapOffsetShift;
        public int SelfCapOffsetShift
        {
            get { return _selfCapOffsetShift; }
            set
            {
                if (_selfCapOffsetShift == value) return;
                _selfCapOffsetShift = value;
                OnPropertyChanged("SelfCapOffsetShift");
                UpdateText();
            }
        }

        private int _actualPeak;
        public int ActualPeak
        {
            get { return _actualPeak; }
            set
            {
                if (_actualPeak == value) return;
                _actualPeak = value;
                OnPropertyChanged("ActualPeak");
                UpdateText();
            }
        }

        /// <summary>
        /// XmlArrayItem names each list element Item when the table is serialized to XML.
        /// </summary>
        [XmlArrayItem("Item")]
        public List<Channels> SelfChannelOffset
        {
            get { return _selfChannelOffset; }
            set
            {
                if (_selfChannelOffset == value) return;
                _selfChannelOffset = value;
                OnPropertyChanged("SelfChannelOffset");
                UpdateText();
            }
        }

        private int _smoothFilterShift;
        public int SmoothFilterShift
        {
            get { return _smoothFilterShift; }
            set
            {
                if (_smoothFilterShift == value) return;
                _smoothFilterShift = value;
                OnPropertyChanged("SmoothFilterShift");
                UpdateText();
            }
        }

        /// <summary>
        /// XmlIgnore keeps the reference out of XML serialization. The getter casts the shared
        /// _refConfig with as, so a reference of any other type reads as null.
        /// </summary>
        [XmlIgnore]
        public CalibrationTableMax11925P11 RefConfig
        {
            get { return _refConfig as CalibrationTableMax11925P11; }
            set
            {
                // Raises PropertyChanged only when the reference changes, and unlike the setting
                // properties it does not call UpdateText.
                if (_refConfig != value)
                {
                    _refConfig = value;
                    OnPropertyChanged("RefConfig");
                }
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Builds the channel lists and wires change notification. Each call makes new lists and
        /// adds another handler to the same Frequency, CornerReading, EdgeReading and
        /// SignalPeakTable objects, so calling it twice stacks handlers on those objects.
        /// </summary>
        public override void Init()
        {
            List<Channels> listSelfChannelOffset = new List<Channels>();
            // The counter is a byte, so MaxChannelCount must be at most 255 or the counter wraps
            // before reaching it. With MaxChannelCount 4 this gives entries for channels 0, 1, 2
            // and 3.
            for (byte i = 0; i < MaxChannelCount; i++)
            {
                listSelfChannelOffset.Add(new Channels() { Channel = i });
            }
            // Assigning through the property rather than the field raises PropertyChanged and
            // rebuilds the text.
            SelfChannelOffset = listSelfChannelOffset;
            {
                List<CalibrationChannel> channels = new List<CalibrationChannel>();
                {
                    for (byte i = 0; i < MaxChannelCount; i++)
                        channels.Add(new CalibrationChannel() { Channel = (Int16)i });

                    // Channels gets the same count as SelfChannelOffset, which Clear relies on
                    // when it bounds a SelfChannelOffset loop by Channels.Count.
                    Channels = channels;
                    {
                        List<Channels> patch = new List<Channels>();
                        {
                            // The patch list always has ten entries, numbered 0 to 9, whatever
                            // MaxChannelCount is.
                            for (byte i = 0; i < 10; i++)
                                patch.Add(new Channels() { Channel = i });

                            Patch = patch;
                        }
                    }

                    // Changes inside these child objects do not pass through this class's setters,
                    // so these handlers are what keep the text current when a child property
                    // changes.
                    Frequency.PropertyChanged += (o, e) => { UpdateText(); };
                    CornerReading.PropertyChanged += (o, e) => { UpdateText(); };
                    EdgeReading.PropertyChanged += (o, e) => { UpdateText(); };
                    foreach (var reading in Patch)
                    {
                        // Handlers go only to the entries present now; entries in a list assigned
                        // later get none from these loops.
                        var cur = reading;
                        cur.PropertyChanged += (o, e) => { UpdateText(); };
                    }
                    foreach (var channel in Channels)
                    {
                        var cur = channel;
                        cur.PropertyChanged += (o, e) => { UpdateText(); };
                    }
                    // The handler is attached after SignalPeakTable.Init, so change events raised
                    // during that Init do not reach UpdateText.
                    SignalPeakTable.Init();
                    SignalPeakTable.PropertyChanged += (o, e) => { UpdateText(); };
                }
            }
        }

        /// <summary>
        /// Rejects a table whose text, after its last four characters are dropped, holds nothing
        /// but '0', upper-case 'F' and white space. A lower-case 'f' counts as data. Text must hold
        /// at least four characters, because Remove with a negative start index throws.
        /// </summary>
        public override string DataValidation()
        {
            // For example, "00FF0012AB" loses "12AB" and leaves "00FF00", which becomes all spaces
            // and trims to empty, so the error is returned. "0A0F12AB" leaves "A" and passes.
            string data = (Text.Remove(Text.Length - 4, 4).Replace('0', ' ').Replace('F', ' ')).Trim();
            if (String.IsNullOrEmpty(data))
            {
                return "Calibration Table cannot be empty!";
            }
            // An empty string means the data passed; any other value is the error message.
            return String.Empty;
        }
        
        /// <summary>
        /// base.SetReference runs first, and then RefConfig is set to the cast reference. A config
        /// of another type sets _refConfig to null.
        /// </summary>
        public override void SetReference(ConfigBase config)
        {
            base.SetReference(config);
            RefConfig = config as CalibrationTableMax11925P11;
        }

        /// <summary>
        /// Always logs an error and returns false. The derived tables forward their Decode here, so
        /// none of the three classes decodes a buffer.
        /// </summary>
        public override bool Decode(List<byte> buffer)
        {
            bool status = false;
            Logger.AddError("Failed to decode CalibrationTableMax11925P11: wrong function to call");
            return status;
        }

        /// <summary>
        /// Writes the settings in a fixed order that defines the byte layout, appends a checksum of
        /// everything written before it, and returns the buffer, or null if any step throws.
        /// Inserting, removing or reordering a Write shifts every value after it.
        /// </summary>
        public override List<byte> Encode()
        {
            try
            {
                ByteBufferWriter buffer = new ByteBufferWriter();

                buffer.Write(CalibId);
                buffer.Write(Version);
                buffer.Write(CalibDate);
                // Only DefaultScan from Frequency goes into the block.
                buffer.Write(Frequency.DefaultScan);

                // All gains come first and all offsets follow in a second pass, so with three
                // channels the order is G0 G1 G2 O0 O1 O2 rather than interleaved.
                for (int i = 0; i < Channels.Count; i++)
                {
                    buffer.Write(Channels[i].Gain);
                }

                for (int i = 0; i < Channels.Count; i++)
                {
                    buffer.Write(Channels[i].Offset);
                }

                buffer.Write(DrivePhaseDelay0);
                buffer.Write(DrivePhaseDelay1);
                buffer.Write(DrivePhaseDelay2);
                buffer.Write(DrivePhaseDelay3);
                buffer.Write(CorPhaseDelay0);
                buffer.Write(CorPhaseDelay1);
                buffer.Write(CorPhaseDelay2);
                buffer.Write(CorPhaseDelay3);
                buffer.Write(OffsetPhaseDelay0);
                buffer.Write(OffsetPhaseDelay1);
                buffer.Write(SelfCapOffsetPhaseDelay0);
                buffer.Write(SelfCapOffsetPhaseDelay1);

                // One value per SelfChannelOffset entry. Before Init that list is empty, so
                // nothing is written here.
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
                // Every entry of the signal peak table is written, so its length sets how many
                // values follow ActualPeak.
                for (int i = 0; i < SignalPeakTable.Table.Count; i++)
                {
                    buffer.Write(SignalPeakTable.Table[i].Number);
                }
                buffer.Write(SmoothFilterShift);

                List<byte> values = buffer.Buffer;

                // The checksum is computed over the bytes written so far and stored in CheckSum
                // before it is appended, so it covers the whole block except itself.
                CheckSum = XMatrix.CalculateChecksum(values);
                buffer.Write(CheckSum);

                return buffer.Buffer;
            }
            catch (Exception ex)
            {
                // The caller learns of the failure only through the null return; the message goes
                // to the log.
                Logger.AddError("Failed to encode CalibrationTableMax11925P11: {0}", ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Copies another table's settings into this instance after base.Clone. The model-specific
        /// values are copied only when config is this type or derives from it; otherwise only the
        /// base part is copied.
        /// </summary>
        public override void Clone(ConfigBase config)
        {
            try
            {
                // IsBatchUpdate stays set until the finally block, which clears it and calls
                // UpdateText once even if copying throws partway. Values copied before an
                // exception stay in place.
                this.IsBatchUpdate = true;
                base.Clone(config);

                CalibrationTableMax11925P11 temp = config as CalibrationTableMax11925P11;

                if (temp != null)
                {
                    // The source table also becomes this table's reference.
                    RefConfig = temp;

                    // Frequency and SignalPeakTable copy into the objects already held rather than
                    // replacing them, so the handlers Init attached to them stay in use.
                    Frequency.Clone(temp.Frequency);
                    DrivePhaseDelay0 = temp.DrivePhaseDelay0;
                    DrivePhaseDelay1 = temp.DrivePhaseDelay1;
                    DrivePhaseDelay2 = temp.DrivePhaseDelay2;
                    DrivePhaseDelay3 = temp.DrivePhaseDelay3;
                    CorPhaseDelay0 = temp.CorPhaseDelay0;
                    CorPhaseDelay1 = temp.CorPhaseDelay1;
                    CorPhaseDelay2 = temp.CorPhaseDelay2;
                    CorPhaseDelay3 = temp.CorPhaseDelay3;
                    OffsetPhaseDelay0 = temp.OffsetPhaseDelay0;
                    OffsetPhaseDelay1 = temp.OffsetPhaseDelay1;
                    SelfCapOffsetPhaseDelay0 = temp.SelfCapOffsetPhaseDelay0;
                    SelfCapOffsetPhaseDelay1 = temp.SelfCapOffsetPhaseDelay1;

                    // The source list is indexed by this list's count, so the source must hold at
                    // least as many entries. Values are copied into this list's own elements.
                    for (int i = 0; i < SelfChannelOffset.Count; i++)
                    {
                        SelfChannelOffset[i].Channel = temp.SelfChannelOffset[i].Channel;
                        SelfChannelOffset[i].Number = temp.SelfChannelOffset[i].Number;
                    }

                    MutualCapGSelect = temp.MutualCapGSelect;
                    SelfCapGSelect = temp.SelfCapGSelect;
                    MutualCapCycle = temp.MutualCapCycle;
                    SelfCapCycle = temp.SelfCapCycle;
                    SelfCapOffsetShift = temp.SelfCapOffsetShift;
                    ActualPeak = temp.ActualPeak;
                    SignalPeakTable.Clone(temp.SignalPeakTable);
                    SmoothFilterShift = temp.SmoothFilterShift;
                }
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to clone CalibrationTableMax11925P11: {0}", ex.Message);
            }
            finally
            {
                this.IsBatchUpdate = false;
                UpdateText();
            }
        }

        /// <summary>
        /// Runs base.Clear, then resets every model-specific value to zero or to the child objects'
        /// cleared state, bracketed by IsBatchUpdate like Clone.
        /// </summary>
        public override void Clear()
        {
            try
            {
                this.IsBatchUpdate = true;
                base.Clear();

                Frequency.Clear();
                DrivePhaseDelay0 = 0;
                DrivePhaseDelay1 = 0;
                DrivePhaseDelay2 = 0;
                DrivePhaseDelay3 = 0;
                CorPhaseDelay0 = 0;
                CorPhaseDelay1 = 0;
                CorPhaseDelay2 = 0;
                CorPhaseDelay3 = 0;
                OffsetPhaseDelay0 = 0;
                OffsetPhaseDelay1 = 0;
                SelfCapOffsetPhaseDelay0 = 0;
                SelfCapOffsetPhaseDelay1 = 0;

                // The loop is bounded by Channels.Count but indexes SelfChannelOffset, so
                // SelfChannelOffset must hold at least as many entries as Channels; Init gives
                // both MaxChannelCount. Only Number is zeroed, and each entry keeps its Channel.
                for (int i = 0; i < Channels.Count; i++)
                {
                    SelfChannelOffset[i].Number = 0;
                }

                MutualCapGSelect = 0;
                SelfCapGSelect = 0;
                MutualCapCycle = 0;
                SelfCapCycle = 0;
                SelfCapOffsetShift = 0;
                ActualPeak = 0;
                SignalPeakTable.Clear();
                SmoothFilterShift = 0;
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to clear CalibrationTableMax11925P11: {0}", ex.Message);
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
