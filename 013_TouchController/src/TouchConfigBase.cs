/*
 * Holds a touch-controller configuration (drive and sense channel counts, channel sequence lists,
 * discrete buttons, frame rates, power and frequency settings) and checks, copies, links and
 * resets it. Init builds the channel lists and subscribes their change events, and most property
 * setters raise a change notification and call UpdateText when the value actually changes.
 * ComputeImageFactorTable combines TxCount, the TxArray sequence numbers and the discrete buttons
 * with a constant integer table to build a flat image factor table and three packed drive polarity
 * matrices. It then stores a checksum. Each helper in that path reads or mutates a shared POL_RAM
 * work object in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Newtonsoft.Json;

using Shared;

namespace TouchController
{
    public class TouchConfigBase : ConfigBase
    {
        /// <summary>
        /// Number of discrete button slots; Init creates this many and ButtonData2Array reads
        /// exactly this many, so DiscreteButtons must hold at least MAX_BUTTON entries.
        /// </summary>
        public const int MAX_BUTTON = 4;
        /// <summary>
        /// Below this TxCount the image factor tables are emptied; it is also the first channel
        /// count whose vector offset CreateVector steps over.
        /// </summary>
        private const int MIN_DRIVE_CHANNEL_SUPPORTED = 10;
        /// <summary>
        /// Index of the first per-TxCount vector in IMAGE_FACTOR_TABLE_ADDRESS, and the bit
        /// position after which PolData2Array switches to the second polarity word.
        /// </summary>
        private const int IMAGE_FACTOR_TABLE_OFFSET = 15;
        /// <summary>
        /// Written into the last slot of the extra button row that ArbitraryChannelMapping appends
        /// when any discrete button is assigned.
        /// </summary>
        private const int BUTTON_CONST = 0x8000;
        /// <summary>
        /// Length of the POL1, POL2 and POL3 slot arrays in POL_RAM; WritePoldata2PolRam zeroes
        /// slots from TxCount up to this size.
        /// </summary>
        private const int POL_RAM_SIZE = 32;

        //Range
        #region Range
        [XmlIgnore]
        public int MaxTxCount
        {
            get { return _maxTxCount; }
            set { _maxTxCount = value; }
        }
        [XmlIgnore]
        public int MaxRxCount
        {
            get { return _maxRxCount; }
            set { _maxRxCount = value; }
        }

        #endregion

        /// <summary>
        /// These limits size the Tx and Rx lists in Init, bound the counts and sequence numbers in
        /// DataValidation, and set the MaxTxCount by MaxTxCount size of the image factor arrays.
        /// </summary>
        private int _maxTxCount = 20;
        private int _maxRxCount = 12;

        #region converter
        /// <summary>
        /// Replaces all three channel lists through their setters, so each assignment raises a
        /// change notification and calls UpdateText. Event handlers are attached afterwards to the
        /// objects held at that moment.
        /// </summary>
        public override void  Init()
        {
 	        #region Init Tx
            List<Channels> ChannelArray; 
            ChannelArray = new List<Channels>();
 
           // Channels are numbered 0 to MaxTxCount-1, so the default list has MaxTxCount entries,
           // which the image factor helpers index up to MaxTxCount-1.
           for (byte ch = 0; ch < MaxTxCount; ch++)
            {
                ChannelArray.Add(new Channels() { Channel = ch });
            }
           TxArray = ChannelArray;
           #endregion

            #region Init Rx
            ChannelArray = new List<Channels>();

            for (byte ch = 0; ch < MaxRxCount; ch++)
            {
                ChannelArray.Add(new Channels() { Channel = ch });
            }
            RxArray = ChannelArray;
 
            #endregion
            #region Init Discrete buttons
            ChannelArray = new List<Channels>();

            for (byte ch = 0; ch < MAX_BUTTON; ch++)
            {
                // Number -1 marks a button as unassigned. ComputeImageFactorTable and Clear rely
                // on this value, and DataValidation skips it because both of its bytes read as
                // 255.
                ChannelArray.Add(new Channels() { Channel = ch, Number = -1 });
            }
            DiscreteButtons = ChannelArray;
            #endregion

            // Any property change on a row, column, button or settings object refreshes the text
            // through UpdateText. Objects assigned later through the setters are not subscribed
            // here.
            foreach (Channels Row in RxArray)
            {
                Row.PropertyChanged += (o, e) => UpdateText();
            }

            foreach (Channels Row in TxArray)
            {
                Row.PropertyChanged += (o, e) => UpdateText();
            }

            foreach (Channels button in DiscreteButtons)
            {
                button.PropertyChanged += (o, e) => UpdateText();
            }

            Frequency.PropertyChanged += (o, e) => UpdateText();
            MetalTraceCompensation.PropertyChanged += (o, e) => UpdateText();
            Range.PropertyChanged += (o, e) => UpdateText();
            SensitivityThreshold.PropertyChanged += (o, e) => UpdateText();
        }
        #endregion

        //User Property
        #region Property

        User _currentUser;
        [XmlIgnore]
        public User CurrentUser { get { return _currentUser; } set { _currentUser = value; OnPropertyChanged("CurrentUser"); } }

        /// <summary>
        /// TxCount and RxCount are stored under the XML names RowCount and ColCount, so Tx
        /// corresponds to rows and Rx to columns in the saved file.
        /// </summary>
        [XmlElement("ColCount")]
        public byte RxCount
        {
            get { return _rxCount; }
            set
            {
                // Setting the same value again raises no notification and skips UpdateText; this
                // pattern repeats in the other scalar and list setters below.
                if (_rxCount != value)
                {
                    _rxCount = value;
                    OnPropertyChanged("RxCount");
                    UpdateText();
                }
            }
        }

        [XmlElement("RowCount")]
        public byte TxCount
        {
            get { return _txCount; }
            set
            {
                if (_txCount != value)
                {
                    _txCount = value;
                    OnPropertyChanged("TxCount");
                    UpdateText();
                }
            }

        }

        public short ConfigId
        {
            get { return _configId; }
            set
            {
                if (_configId != value)
                {
                    _configId = value;
                    OnPropertyChanged("ConfigId");
                    UpdateText();
                }
            }
        }

        public short FrameRateActive
        {
            get { return _frameRateActive; }
            set
            {
                if (_frameRateActive != value)
                {
                    _frameRateActive = value;
                    OnPropertyChanged("FrameRateActive");
                    UpdateText();
                }
            }
        }
        public short FrameRateIdle
        {
            get { return _frameRateIdle; }
            set
            {
                if (_frameRateIdle != value)
                {
                    _frameRateIdle = value;
                    OnPropertyChanged("FrameRateIdle");
                    UpdateText();
                }
            }
        }
        public byte TouchRptMode
        {
            get { return _touchRptMode; }
            set
            {
                if (_touchRptMode != value)
                {
                    _touchRptMode = value;
                    OnPropertyChanged("TouchRptMode");
                    UpdateText();
                }
            }
        }

        public byte MaxFinger
        {
            get { return _maxFinger; }
            set
            {
                if (_maxFinger != value)
                {
                    _maxFinger = value;
                    OnPropertyChanged("MaxFinger");
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// A sequence number of 255 marks a row as not connected. DataValidation skips it,
        /// ArbitraryChannelMapping leaves it out of the row order, and InsertAllNC2Pol_Data inserts
        /// a zero polarity for it.
        /// </summary>
        [XmlArray("RowSequenceNumbers"), XmlArrayItem("Row")]
        public List<Channels> TxArray
        {
            get { return _txArray; }
            set
            {
                if (_txArray != value)
                {
                    _txArray = value;
                    OnPropertyChanged("TxArray");
                    UpdateText();
                }
            }
        }

        [XmlArray("ColSequenceNumbers"), XmlArrayItem("Col")]
        public List<Channels> RxArray
        {
            get { return _rxArray; }
            set
            {
                if (_rxArray != value)
                {
                    _rxArray = value;
                    OnPropertyChanged("RxArray");
                    UpdateText();
                }
            }
        }

        [XmlIgnore]
        public ColMappingSeq ColMappingSequence
        {
            get { return _colMappingSequence; }
            set
            {
                if (_colMappingSequence != value)
                {
                    _colMappingSequence = value;
                    OnPropertyChanged("ColMappingSequence");
                }
            }

        }
        /// <summary>
        /// Each button's Number packs a drive channel in the high byte and a sense channel in the
        /// low byte; -1 means unassigned.
        /// </summary>
        [XmlArray("DiscreteButtons"), XmlArrayItem("Button")]
        public List<Channels> DiscreteButtons
        {
            get { return _discreteButtons; }
            set
            {
                if (_discreteButtons != value)
                {
                    _discreteButtons = value;
                    OnPropertyChanged("DiscreteButtons");
                    UpdateText();
                }
            }
        }

        public Range Range
        {
            get { return _range; }
            set
            {
                if (_range != value)
                {
                    _range = value;
                    OnPropertyChanged("Range");
                    UpdateText();
                }
            }
        }
        public short Sensitivity
        {
            get { return _sensitivity; }
            set
            {
                if (_sensitivity != value)
                {
                    _sensitivity = value;
                    OnPropertyChanged("Sensitivity");
                    UpdateText();
                }
            }
        }

        public byte DefaultPowerMode
        {
            get { return _defaultPowerMode; }
            set
            {
                if (_defaultPowerMode != value)
                {
                    _defaultPowerMode = value;
                    OnPropertyChanged("DefaultPowerMode");
                    UpdateText();
                }
            }
        }

        public byte IdleOut
        {
            get { return _idleOut; }
            set
            {
                if (_idleOut != value)
                {
                    _idleOut = value;
                    OnPropertyChanged("IdleOut");
                    UpdateText();
                }
            }

        }
        public TouchFrequency Frequency
        {
            get { return _frequency; }
            set
            {
                if (_frequency != value)
                {
                    _frequency = value;
                    OnPropertyChanged("Frequency");
                    UpdateText();
                }
            }
        }
        public SensitivityThreshold SensitivityThreshold
        {
            get { return _sensitivityThreshold; }
            set
            {
                if (_sensitivityThreshold != value)
                {
                    _sensitivityThreshold = value;
                    OnPropertyChanged("SensitivityThreshold");
                    UpdateText();
                }
            }
        }

        public MetalTraceCompensation MetalTraceCompensation
        {
            get { return _metalTraceCompensation; }
            set
            {
                if (_metalTraceCompensation != value)
                {
                    _metalTraceCompensation = value;
                    OnPropertyChanged("MetalTraceCompensation");
                    UpdateText();
                }
            }
        }

        /// <summary>
        /// Unlike the setters above, the flip and swap setters notify even when the value is
        /// unchanged and do not call UpdateText.
        /// </summary>
        [XmlIgnore]
        public bool FlipHorizontal
        {
            get { return _flipHorizontal; }
            set { _flipHorizontal = value;  OnPropertyChanged("FlipHorizontal"); }
        }

        [XmlIgnore]
        public bool FlipVertical
        {
            get { return _flipVertical; }
            set { _flipVertical = value;  OnPropertyChanged("FlipVertical"); }
        }

        [XmlIgnore]
        public bool SwapXY
        {
            get { return _swapXY; }
            set { _swapXY = value;  OnPropertyChanged("SwapXY"); }
        }

        /// <summary>
        /// Set by both SetReference and Clone; only notifies when a different instance is assigned.
        /// </summary>
        [XmlIgnore]
        public TouchConfigBase RefConfig
        {
            get { return _refConfig; }
            set
            {
                if (_refConfig != value)
                {
                    _refConfig = value;
                    OnPropertyChanged("RefConfig");
                }
            }
        }

        private List<Channels> _rxArray = new List<Channels>();
        private List<Channels> _txArray = new List<Channels>();
        private List<Channels> _discreteButtons = new List<Channels>();
        private TouchFrequency _frequency = new TouchFrequency();
        private MetalTraceCompensation _metalTraceCompensation = new MetalTraceCompensation();
        private Range _range = new Range();
        private SensitivityThreshold _sensitivityThreshold = new SensitivityThreshold();
        protected TouchConfigBase _refConfig;

        private short _configId = 3325;
        private byte _rxCount = 12;
        private byte _txCount = 20;
        private byte _idleOut = 20;
        private byte _maxFinger = 10;
        private byte _defaultPowerMode = 2;
        private short _frameRateActive = 120;
        private short _frameRateIdle = 30; 
        private byte _touchRptMode = 2;

        private short _sensitivity;
        private ColMappingSeq _colMappingSequence;
      
        private bool _flipHorizontal = false;
        private bool _flipVertical = false; 
        private bool _swapXY = false;


        #endregion

        #region conversion
        public override bool Decode(List<byte> buffer)
        {
            return false;
        }

        public override List<byte> Encode()
        {

            return null;
        }
        #endregion

        #region validation
        /// <summary>
        /// If the base validation reports an error, it is returned with a prefix and none of the
        /// touch checks run. Otherwise each failed check appends one line, and an empty string
        /// means every check passed.
        /// </summary>
        public override string DataValidation()
        {
            String errorMessage = base.DataValidation();
            if (!String.IsNullOrEmpty(errorMessage))
                return "Touch Configuration " + errorMessage;

            StringBuilder tempSb = new StringBuilder();

            if (TxCount > MaxTxCount) tempSb.Append("TxCount value is invalid\n");
            if (RxCount > MaxRxCount) tempSb.Append("RxCount value is invalid\n");
            // FrameRateActive and FrameRateIdle must lie in 0..120, TouchRptMode in 0..2 and
            // MaxFinger in 0..10.
            if (FrameRateActive < 0 || FrameRateActive > 120) tempSb.Append("FrameRateActive value is invalid\n");
            if (FrameRateIdle < 0 || FrameRateIdle > 120) tempSb.Append("FrameRateIdle value is invalid\n");
            if (TouchRptMode > 2) tempSb.Append("TouchRptMode value is invalid\n");
            if (MaxFinger > 0x0A) tempSb.Append("MaxFinger value is invalid\n");

            // Sequence number 255 is accepted as unconnected; any other value must lie in
            // 0..MaxTxCount-1. The loop stops at the first bad entry so the message appears only
            // once.
            for (int i = 0; i < TxArray.Count; i++)
            {
                if (TxArray[i].Number != 255)
                {
                    if (TxArray[i].Number < 0 || TxArray[i].Number >= MaxTxCount)
                    {
                        tempSb.Append("TxArray value is invalid\n");
                        break;
                    }
                }
            }

            for (int i = 0; i < RxArray.Count; i++)
            {
                if (RxArray[i].Number != 255)
                {
                    if (RxArray[i].Number < 0 || RxArray[i].Number >= MaxRxCount)
                    {
                        tempSb.Append("RxArray value is invalid\n");
                        break;
                    }
                }
            }

            for (int i = 0; i < DiscreteButtons.Count; i++)
            {
                byte Drive;
                byte Sense;

                // Splits Number into its high and low bytes, for example 0x0305 gives Drive 3 and
                // Sense 5. An unassigned -1 yields 255 for both bytes and is skipped, so only
                // buttons with both bytes below 255 are range-checked.
                Drive = (byte)(DiscreteButtons[i].Number >> 8);
                Sense = (byte)(DiscreteButtons[i].Number & 0xff);
                if ((Drive != 255) && (Sense != 255))
                {
                    if (Drive >= MaxTxCount || Sense >= MaxRxCount)
                    {
                        tempSb.Append("DiscreteButtons value is invalid\n");
                        break;
                    }
                }
            }
            // DefaultPowerMode must be 0..5.
            if (DefaultPowerMode >= 6) tempSb.Append("DefaultPowerMode value is invalid\n");

            // Each of the three scan frequencies must lie in 500..4000 inclusive.
            if ((Frequency.DefaultScan <= 499) || (Frequency.DefaultScan >= 4001)) tempSb.Append("DefaultScan value is invalid\n");
            if ((Frequency.BackUp <= 499) || (Frequency.BackUp >= 4001)) tempSb.Append("BackUp frequency value is invalid\n");
            if ((Frequency.SecondBackUp <= 499) || (Frequency.SecondBackUp >= 4001)) tempSb.Append("SecondBackUp frequency value is invalid\n");

            return tempSb.ToString();
        }

        /// <summary>
        /// Plain ordinal string equality between the Text property and the given content.
        /// </summary>
        public override bool Compare(string content)
        {
            return Text == content;
        }
        /// <summary>
        /// Links each channel, button and settings object to its counterpart at the same index in
        /// the reference. The reference lists must be at least as long as this object's lists, or
        /// the List indexer throws. Arguments that are not a TouchConfigBase are ignored.
        /// </summary>
        public override void SetReference(ConfigBase config)
        {
            TouchConfigBase refTouchConfig = config as TouchConfigBase;
            if (refTouchConfig != null)
            {

                for (int i = 0; i < RxArray.Count; i++)
                    RxArray[i].RefChannel = refTouchConfig.RxArray[i];

                for (int i = 0; i < TxArray.Count; i++)
                    TxArray[i].RefChannel = refTouchConfig.TxArray[i];

                for (int i = 0; i < DiscreteButtons.Count; i++)
                    DiscreteButtons[i].RefChannel = refTouchConfig.DiscreteButtons[i];


                Frequency.RefTouchFrequency = refTouchConfig.Frequency;
                Range.RefRange = refTouchConfig.Range;
                SensitivityThreshold.RefSensitivityThreshold = refTouchConfig.SensitivityThreshold;
                MetalTraceCompensation.RefMetalTraceCompensation = refTouchConfig.MetalTraceCompensation;
                RefConfig = refTouchConfig;

            }

        }
        #endregion

        #region clone
        /// <summary>
        /// Copies values through the public setters, so each changed value raises its notification
        /// and calls UpdateText. Channel lists are copied element by element into the existing
        /// Channels objects, which keeps the event handlers attached by Init, and the reference
        /// lists must be at least as long as these.
        /// </summary>
        public override void Clone(ConfigBase config)
        {
            TouchConfigBase refTouchConfig = config as TouchConfigBase;

            if (refTouchConfig != null)
            {
                RefConfig = refTouchConfig;

                // The checksum is copied along with the other scalars.
                CheckSum = refTouchConfig.CheckSum;
                ConfigId = refTouchConfig.ConfigId;
                RxCount = refTouchConfig.RxCount;
                TxCount = refTouchConfig.TxCount;
                IdleOut = refTouchConfig.IdleOut;
                MaxFinger = refTouchConfig.MaxFinger;
                DefaultPowerMode = refTouchConfig.DefaultPowerMode;
                FrameRateActive = refTouchConfig.FrameRateActive;
                FrameRateIdle = refTouchConfig.FrameRateIdle;
                Sensitivity = refTouchConfig.Sensitivity;
                TouchRptMode = refTouchConfig.TouchRptMode;

                // Per-element Clone keeps the existing Channels instances, so the handlers
                // attached by Init stay in place.
                for (int i = 0; i < RxArray.Count; i++)
                    RxArray[i].Clone(refTouchConfig.RxArray[i]);

                for (int i = 0; i < TxArray.Count; i++)
                    TxArray[i].Clone(refTouchConfig.TxArray[i]);

                for (int i = 0; i < DiscreteButtons.Count; i++)
                    DiscreteButtons[i].Clone(refTouchConfig.DiscreteButtons[i]);

                Frequency.Clone(refTouchConfig.Frequency);
                MetalTraceCompensation.Clone(refTouchConfig.MetalTraceCompensation);
                Range.Clone(refTouchConfig.Range);
                SensitivityThreshold.Clone(refTouchConfig.SensitivityThreshold);
            }
        }

        #endregion

        #region clear

        /// <summary>
        /// Zeroes every scalar through its setter, clears each Tx and Rx row, and resets the
        /// buttons to -1 (unassigned) instead of clearing them.
        /// </summary>
        public override void Clear()
        {
            ConfigId = 0;
            RxCount = 0;
            TxCount = 0;
            IdleOut = 0;
            MaxFinger = 0;
            DefaultPowerMode = 0;
            FrameRateActive = 0;
            FrameRateIdle = 0;
            Sensitivity = 0;
            TouchRptMode = 0;

            foreach (Channels row in RxArray)
                row.Clear();

            foreach (Channels row in TxArray)
                row.Clear();

            // Buttons go back to -1, which is the unassigned marker ComputeImageFactorTable and
            // DataValidation expect, rather than the value row.Clear would give.
            foreach (Channels button in DiscreteButtons)
            {
                button.Number = -1;
            }

            Frequency.Clear();
            MetalTraceCompensation.Clear();
            Range.Clear();
            SensitivityThreshold.Clear();
            CheckSum = 0;
        }
        #endregion

        #region Image Factor Table

        /// <summary>
        /// Checksum produced by ComputeImageFactorTable, kept apart from the value read back from
        /// the chip so the two can be compared.
        /// </summary>
        protected ushort _imageFactorTableChecksumInConfig;

        [XmlIgnore]
        public ushort ImageFactorTableChecksumInConfig
        {
            get { return _imageFactorTableChecksumInConfig; }
            set
            {
                if (_imageFactorTableChecksumInConfig != value)
                {
                    _imageFactorTableChecksumInConfig = value;
                    OnPropertyChanged("ImageFactorTableChecksumInConfig");
                }
            }
        }

        protected ushort _imageFactorTableChecksumFromChip;

        [XmlIgnore]
        public ushort ImageFactorTableChecksumFromChip
        {
            get { return _imageFactorTableChecksumFromChip; }
            set
            {
                if (_imageFactorTableChecksumFromChip != value)
                {
                    _imageFactorTableChecksumFromChip = value;
                    OnPropertyChanged("ImageFactorTableChecksumFromChip");
                }
            }
        }

        /// <summary>
        /// Each matrix is rendered by XMatrix.GetText with the format "{0,4:X4}" and a space
        /// separator, so for example 178 appears as 00B2 and 0x8000 as 8000.
        /// </summary>
        [XmlIgnore]
        public string TextDriveMatrixPOL1
        {
            get
            {
                string txtDriveMatrixPOL1 = XMatrix.GetText(_imageFactorTable.DriveMatrixPOL1, "{0,4:X4}", ' ');
                return txtDriveMatrixPOL1;
            }
        }

        [XmlIgnore]
        public string TextDriveMatrixPOL2
        {
            get
            {
                string txtDriveMatrixPOL2 = XMatrix.GetText(_imageFactorTable.DriveMatrixPOL2, "{0,4:X4}", ' ');
                return txtDriveMatrixPOL2;
            }
        }

        [XmlIgnore]
        public string TextDriveMatrixPOL3
        {
            get
            {
                string txtDriveMatrixPOL3 = XMatrix.GetText(_imageFactorTable.DriveMatrixPOL3, "{0,4:X4}", ' ');
                return txtDriveMatrixPOL3;
            }
        }
        
        [XmlIgnore]
        public string TextImageFactorTable
        {
            get
            {
                string txtImageFactorTable = XMatrix.GetText(_imageFactorTable.ImageFactorTable, "{0,4:X4}", ' ');
                return txtImageFactorTable;
            }
        }

        /// <summary>
        /// Concatenates the three polarity matrix texts and the image factor text in that order,
        /// adding no separator between them here.
        /// </summary>
        [XmlIgnore]
        public string TextImageFactorTableCombined
        {
            get
            {
                StringBuilder tText = new StringBuilder();

                tText.Append(TextDriveMatrixPOL1);
                tText.Append(TextDriveMatrixPOL2);
                tText.Append(TextDriveMatrixPOL3);
                tText.Append(TextImageFactorTable);

                return tText.ToString();
            }
        }

        
        [XmlIgnore]
        public List<List<ushort>> DriveMatrixPOL1
        {
            get
            {
                return _imageFactorTable.DriveMatrixPOL1;
            }
        }

        [XmlIgnore]
        public List<List<ushort>> DriveMatrixPOL2
        {
            get
            {
                return _imageFactorTable.DriveMatrixPOL2;
            }
        }

        [XmlIgnore]
        public List<List<ushort>> DriveMatrixPOL3
        {
            get
            {
                return _imageFactorTable.DriveMatrixPOL3;
            }
        }

        [XmlIgnore]
        public List<List<ushort>> ImageFactorTable
        {
            get
            {
                return _imageFactorTable.ImageFactorTable;
            }
        }

        [XmlIgnore]
        public List<DataRecord> DataRecords
        {
            get
            {
                UInt16 outBlockAddr;
                // A missing data block yields an empty list rather than null.
                DataBlock dataBlock = _imageFactorTable.GetDataBlock(200, out outBlockAddr);

                if (dataBlock == null)
                {
                    return new List<DataRecord>();
                }
                else
                {
                    return dataBlock.Records;
                }
            }
        }

        protected ImageFactorTableModel _imageFactorTable = new ImageFactorTableModel();

        /// <summary>
        ///  This function compute the image factor table and update to the corresponding data table.
        /// </summary>
        public void ComputeImageFactorTable()
        {
            try
            {
                bool ButtonEn = false;

                // With fewer than 10 drive channels there is no vector in the constant table, so
                // all four tables are emptied and the checksum is set to 0. The finally block
                // still raises the text notifications.
                if ((TxCount < MIN_DRIVE_CHANNEL_SUPPORTED))
                {
                    _imageFactorTable.ImageFactorTable.Clear();
                    _imageFactorTable.DriveMatrixPOL1.Clear();
                    _imageFactorTable.DriveMatrixPOL2.Clear();
                    _imageFactorTable.DriveMatrixPOL3.Clear();
                    this.ImageFactorTableChecksumInConfig = 0;
                    return;
                }

                // ButtonEn becomes true if any button holds a value other than -1; this switches
                // ArbitraryChannelMapping to the layout with an extra column and button row.
                foreach (Channels button in DiscreteButtons)
                {
                    if (button.Number != -1)
                    {
                        ButtonEn = true;
                    }
                }
                int[] temp = CreateVector(ButtonEn);
                _imageFactorTable.ImageFactorTable.Clear();

                // Slices the flat MaxTxCount*MaxTxCount array into MaxTxCount rows of MaxTxCount
                // values each. The cast to ushort wraps negative ints, for example -1 becomes
                // 0xFFFF.
                for (int i = 0; i < MaxTxCount; i++)
                {
                    List<ushort> tempList = new List<ushort>();
                    for (int j = 0; j < MaxTxCount; j++)
                    {
                        tempList.Add((ushort)temp[i * MaxTxCount + j]);
                    }
                    _imageFactorTable.ImageFactorTable.Add(tempList);
                }
                // The polarity matrices are rebuilt after the image factor table so that
                // ComputeCheckSum sees both.
                Create_POL_RAM();
                this.ImageFactorTableChecksumInConfig = _imageFactorTable.ComputeCheckSum();
            }

            catch (System.Exception ex)
            {
                // Any exception, for example an index error from a TxArray with too few connected
                // rows, leaves all four tables empty and the checksum 0, and the error is logged.
                _imageFactorTable.ImageFactorTable.Clear();
                _imageFactorTable.DriveMatrixPOL1.Clear();
                _imageFactorTable.DriveMatrixPOL2.Clear();
                _imageFactorTable.DriveMatrixPOL3.Clear();
                this.ImageFactorTableChecksumInConfig = 0;
                Logger.AddError("Failed to compute Image Factor Table: {0}", ex.Message);
            }
            finally
            {
                // Runs after success, after the early return and after failure, so bound views
                // always refresh the derived text and record properties.
                OnPropertyChanged("TextImageFactorTable");
                OnPropertyChanged("TextDriveMatrixPOL1");
                OnPropertyChanged("TextDriveMatrixPOL2");
                OnPropertyChanged("TextDriveMatrixPOL3");
                OnPropertyChanged("TextImageFactorTableCombined");
                OnPropertyChanged("DataRecords");
            }
        }

        /// <summary>
        /// Picks the TxCount-long vector for the current TxCount from IMAGE_FACTOR_TABLE_ADDRESS
        /// and expands it into the mapped flat table.
        /// </summary>
        private int[] CreateVector(bool ButtonEn)
        {
            int offset = IMAGE_FACTOR_TABLE_OFFSET;

            int[] temp = new int[MaxTxCount * MaxTxCount];
            int[] orgImageFactorTable = new int[MaxTxCount * MaxTxCount];


            // The offset starts at 15 and adds each channel count from 10 up to TxCount-1. For
            // TxCount 12 that gives 15+10+11 = 36, so entries 36..47 are read; for TxCount 10 the
            // loop breaks at once and entries 15..24 are read.
            for (int i = MIN_DRIVE_CHANNEL_SUPPORTED; i < MaxTxCount; i++)
            {
                if (i == TxCount)
                {
                    break;
                }
                offset += i;
            }
            // Only the first TxCount slots of temp are filled; the remainder stays zero.
            for (int i = 0; i < TxCount; i++)
            {
                temp[i] = IMAGE_FACTOR_TABLE_ADDRESS[offset + i];
            }
            return ArbitraryChannelMapping(temp, orgImageFactorTable, ButtonEn);
        }
        /// <summary>
        /// Builds a TxCount by TxCount table whose row i is the vector rotated left by i places.
        /// Each row is then placed at the position given by the i-th connected TxArray sequence
        /// number.
        /// </summary>
        private int[] ArbitraryChannelMapping(int[] temp, int[] orgImageFactorTable, bool ButtonEn)
        {
            int i;
            int j;
            int index = 0;
            int index2;
            int index3;
            int tempValue;
            int[] imageFactorTable = new int[MaxTxCount * MaxTxCount];

            // Each pass copies the current vector as a row and then rotates temp left by one. For
            // [a,b,c] the rows are [a,b,c], [b,c,a] and [c,a,b], and after TxCount rotations temp
            // is back in its original order.
            for (i = 0; i < TxCount; i++)
            {
                for (j = 0; j < TxCount; j++)
                {
                    orgImageFactorTable[j + index] = temp[j];
                }
                index += TxCount;
                tempValue = temp[0];
                for (j = 0; j < TxCount - 1; j++)
                {
                    temp[j] = temp[j + 1];
                }
                temp[j] = tempValue;
            }
            List<int> tempRowArry = new List<int>();

            // Collects the sequence numbers of connected rows in list order. TxArray must have
            // MaxTxCount entries, and at least TxCount of them must differ from 255, or the
            // indexing below throws.
            for (i = 0; i < MaxTxCount; i++)
            {
                if (TxArray[i].Number != 255)
                    tempRowArry.Add(TxArray[i].Number);
            }

            index = 0;
            index2 = 0;
            // With buttons each row has stride TxCount+1 and ends in a zero column, and one extra
            // row follows. For TxCount 12 the stride is 13, the extra row starts at 156, and
            // BUTTON_CONST lands at 168.
            if (ButtonEn)
            {
                for (i = 0; i < TxCount; i++)
                {
                    index = i * TxCount;
                    index2 = tempRowArry[i] * (TxCount + 1);
                    for (j = 0; j < TxCount; j++)
                    {

                        imageFactorTable[index2 + j] = orgImageFactorTable[index + j];
                    }
                    imageFactorTable[index2 + j] = 0;
                }
                // The extra row is all zeros except BUTTON_CONST in its last column.
                index2 = TxCount * (TxCount + 1);
                for (j = 0; j < TxCount; j++)
                {
                    imageFactorTable[index2 + j] = 0;
                }
                imageFactorTable[index2 + j] = BUTTON_CONST;
            }
            else
            {
                // Without buttons the stride is TxCount, so sequence number n places its row at
                // n*TxCount. ComputeImageFactorTable still slices the result in chunks of
                // MaxTxCount.
                for (i = 0; i < TxCount; i++)
                {
                    index = i * TxCount;
                    index2 = tempRowArry[i] * TxCount;
                    for (j = 0; j < TxCount; j++)
                    {

                        imageFactorTable[index2 + j] = orgImageFactorTable[index + j];
                    }
                }
            }

            return imageFactorTable;
        }
        /// <summary>
        /// Chooses two polarity words from the first 15 table entries by TxCount, expands them into
        /// one 2-bit code per channel, and packs one rotated pattern per drive row. Button codes
        /// are added after the last row, and the result is written into the three drive matrices.
        /// </summary>
        private void Create_POL_RAM()
        {
            int i;
            int j = 0;
            int dataPol0 = 0;
            int dataPol1 = 0;
            int POL_index = 0;
            // For TxCount 10..16 the counter ends at TxCount-10, selecting entries 0..6 with no
            // second word. Counts 17..20 use the pairs 7/8, 9/10, 11/12 and 13/14, and any other
            // count leaves both words at 0.
            if (TxCount < 17)
            {
                for (i = MIN_DRIVE_CHANNEL_SUPPORTED; i < 17; i++)
                {
                    if (i == TxCount)
                    {
                        break;
                    }
                    POL_index++;
                }
                dataPol0 = IMAGE_FACTOR_TABLE_ADDRESS[POL_index];
                dataPol1 = 0;
            }
            else if (TxCount == 17)
            {
                dataPol0 = IMAGE_FACTOR_TABLE_ADDRESS[7];
                dataPol1 = IMAGE_FACTOR_TABLE_ADDRESS[8];
            }
            else if (TxCount == 18)
            {
                dataPol0 = IMAGE_FACTOR_TABLE_ADDRESS[9];
                dataPol1 = IMAGE_FACTOR_TABLE_ADDRESS[10];
            }
            else if (TxCount == 19)
            {
                dataPol0 = IMAGE_FACTOR_TABLE_ADDRESS[11];
                dataPol1 = IMAGE_FACTOR_TABLE_ADDRESS[12];
            }
            else if (TxCount == 20)
            {
                dataPol0 = IMAGE_FACTOR_TABLE_ADDRESS[13];
                dataPol1 = IMAGE_FACTOR_TABLE_ADDRESS[14];
            }
            // The expanded codes start out in POL_Data; POL_Data_WithNC is the working copy that
            // gets zeros inserted for unconnected rows.
            POL_RAM polStruct = PolData2Array(dataPol0, dataPol1);

            for (i = 0; i < MaxTxCount; i++)
            {
                polStruct.POL_Data_WithNC[i] = polStruct.POL_Data[i];
            }

            // For each drive row: insert zeros for unconnected rows, pack the codes into POL1/2/3
            // at that row index, rotate the base pattern left by one and refresh the working copy.
            // Row i therefore holds the base pattern rotated by i.
            for (i = 0; i < TxCount; i++)
            {
                this.InsertAllNC2Pol_Data(polStruct);
                Array2PolRam(i, polStruct);
                RotateArray(polStruct);
                for (j = 0; j < MaxTxCount; j++)
                {
                    polStruct.POL_Data_WithNC[j] = polStruct.POL_Data[j];
                }
            }

            ButtonData2Array(polStruct);
            WritePoldata2PolRam(polStruct);
        }
        /// <summary>
        /// Turns the polarity bits into codes: bit 1 gives 1 and bit 0 gives 2, least significant
        /// bit first. For example low bits 101 give channels 0, 1 and 2 the codes 1, 2 and 1, and
        /// channels from TxCount upward get 0.
        /// </summary>
        private POL_RAM PolData2Array(int PolData0, int PolData1)
        {
            POL_RAM polStruct = new POL_RAM(MaxTxCount, MaxRxCount);

            int dataPol = PolData0;

            for (int i = 0; i < TxCount; i++)
            {
                if ((dataPol & 0x001) == 1)
                {
                    polStruct.POL_Data[i] = 1;
                }
                else
                {
                    polStruct.POL_Data[i] = 2;
                }
                dataPol = dataPol >> 1;
                // After bit 15 of the first word has been used, the second word supplies the codes
                // for channels 16 and up.
                if (i == IMAGE_FACTOR_TABLE_OFFSET)
                {
                    dataPol = PolData1;
                }
            }
            for (int i = TxCount; i < MaxTxCount; i++)
            {
                polStruct.POL_Data[i] = 0;
            }

            return polStruct;
        }

        /// <summary>
        /// Each row whose sequence number is 255 gets a zero code at its position, and later codes
        /// shift right by one, dropping the last. For example, with row 2 unconnected, [a,b,c,d]
        /// becomes [a,b,0,c].
        /// </summary>
        private void InsertAllNC2Pol_Data(POL_RAM polStruct)
        {
            for (int i = 0; i < MaxTxCount; i++)
            {
                if (TxArray[i].Number == 255)
                {
                    for (int j = MaxTxCount - 1; j > i; j--)
                    {
                        polStruct.POL_Data_WithNC[j] = polStruct.POL_Data_WithNC[j - 1];
                    }
                    polStruct.POL_Data_WithNC[i] = 0;
                }
            }

        }

        /// <summary>
        /// Packs 2-bit codes with weights 1, 4, 16 and so on: channels 0..7 go into POL1, channels
        /// 8..15 into POL2 and the rest into POL3 at slot index. For example codes [1,2,1,0,...]
        /// give 1 + 8 + 16 = 25.
        /// </summary>
        private void Array2PolRam(int index, POL_RAM polStruct)
        {
            ushort pol = 0;
            ushort index2 = 1;
            for (int i = 0; i < 8; i++)
            {
                pol += (ushort)(polStruct.POL_Data_WithNC[i] * index2);
                index2 *= 4;
            }
            polStruct.POL1[index] = pol;
            pol = 0;
            index2 = 1;
            for (int i = 8; i < 16; i++)
            {
                pol += (ushort)(polStruct.POL_Data_WithNC[i] * index2);
                index2 *= 4;
            }
            polStruct.POL2[index] = pol;
            pol = 0;
            index2 = 1;
            for (int i = 16; i < MaxTxCount; i++)
            {
                pol += (ushort)(polStruct.POL_Data_WithNC[i] * index2);
                index2 *= 4;
            }
            polStruct.POL3[index] = pol;
        }

        /// <summary>
        /// Rotates only the first TxCount codes left by one, so the zero codes beyond TxCount stay
        /// in place. It is only reached with TxCount of at least 10.
        /// </summary>
        private void RotateArray(POL_RAM polStruct)
        {
            ushort tempvalue = polStruct.POL_Data[0];
            for (int i = 0; i < TxCount - 1; i++)
            {

                polStruct.POL_Data[i] = polStruct.POL_Data[i + 1];
            }
            polStruct.POL_Data[TxCount - 1] = tempvalue;

        }
        /// <summary>
        /// Marks the drive channel of each assigned button with code 2 and every other channel with
        /// 0.
        /// </summary>
        private void ButtonData2Array(POL_RAM polStruct)
        {
            for (int i = 0; i < MaxTxCount; i++)
            {
                polStruct.Button[i] = 0;
            }
            for (int count = 0; count < MAX_BUTTON; count++)
            {
                // Number 0x0305 is masked to 0x0300 and rotated to 3, so Button[3] becomes 2. An
                // unassigned -1 becomes 0xFF00 and then 255, which matches no channel index.
                short TxNumber = DiscreteButtons[count].Number;

                if (TxNumber != 255)
                {
                    TxNumber = (short)(TxNumber & 0xFF00); /* 16bits */
                    TxNumber = (short)Rotl((ushort)TxNumber, 8);
                    for (int i = 0; i < MaxTxCount; i++)
                    {

                        if (TxNumber == i)
                        {
                            polStruct.Button[i] = 0x2;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 16-bit circular left rotation; the shift is reduced modulo 16. For example Rotl(0x0300,
        /// 8) gives 0x0003.
        /// </summary>
        private ushort Rotl(ushort value, int shift)
        {
            shift &= 0x0F;
            if (shift == 0)
            {
                return value;
            }
            else
            {
                return (ushort)((value << shift) | (value >> (16 - shift)));
            }
        }

        private void WritePoldata2PolRam(POL_RAM polStruct)
        {

            //	POL ram 
            #region POL pursue 
            for (int i = TxCount; i < POL_RAM_SIZE; i++)
            {
                // Slots from TxCount to 31 are zeroed before the button codes are written into
                // slot TxCount, the one just after the last drive row.
                polStruct.POL1[i] = 0x0;
                polStruct.POL2[i] = 0x0;
                polStruct.POL3[i] = 0x0;
            }

            // Uses the same 2-bit packing as Array2PolRam, so the button codes for channels 0..7,
            // 8..15 and 16 up land in POL1, POL2 and POL3.
            ushort pol = 0;
            ushort index = 1;
            for (int i = 0; i < 8; i++)
            {
                pol += (ushort)(polStruct.Button[i] * index);
                index *= 4;
            }
            polStruct.POL1[TxCount] = pol;
            pol = 0;
            index = 1;
            for (int i = 8; i < 16; i++)
            {
                pol += (ushort)(polStruct.Button[i] * index);
                index *= 4;
            }
            polStruct.POL2[TxCount] = pol;
            pol = 0;
            index = 1;
            for (int i = 16; i < MaxTxCount; i++)
            {
                pol += (ushort)(polStruct.Button[i] * index);
                index *= 4;
            }
            polStruct.POL3[TxCount] = pol;
            #endregion

            // The matrices are emptied before the new rows are added.
            _imageFactorTable.DriveMatrixPOL1.Clear();
            _imageFactorTable.DriveMatrixPOL2.Clear();
            _imageFactorTable.DriveMatrixPOL3.Clear();

            List<ushort> rowPOL1 = new List<ushort>();
            List<ushort> rowPOL2 = new List<ushort>();
            List<ushort> rowPOL3 = new List<ushort>();

            // Integer division sets the row count; with MaxTxCount 20 it is 32/20 = 1, so each
            // matrix receives one row holding slots 0..19.
            for (int i = 0; i < POL_RAM_SIZE / MaxTxCount; i++)
            {
                for (int j = 0; j < MaxTxCount; j++)
                {
                    rowPOL1.Add(polStruct.POL1[i * MaxTxCount + j]);
                    rowPOL2.Add(polStruct.POL2[i * MaxTxCount + j]);
                    rowPOL3.Add(polStruct.POL3[i * MaxTxCount + j]);
                }

                _imageFactorTable.DriveMatrixPOL1.Add(rowPOL1);
                _imageFactorTable.DriveMatrixPOL2.Add(rowPOL2);
                _imageFactorTable.DriveMatrixPOL3.Add(rowPOL3);
            }
        }
        #endregion

        /// <summary>
        /// Entries 0..14 are the polarity words read by Create_POL_RAM. From index 15 on,
        /// CreateVector reads consecutive segments of length 10, 11 and so on up to 20, one per
        /// TxCount. The 20-channel segment spans 160..179, the last of the 180 entries.
        /// </summary>
        private static readonly int[] IMAGE_FACTOR_TABLE_ADDRESS =
        {
                     178, 285, 457, 2233, 1253, 2509, 9333, 52873,
                     0, 50362, 0, 37812, 2, 19362, 3, -6703,
                     744, -3724, -14150, 5213, 6702, -745, 3723, -18619,
                     -5214, 0, -10923, 0, 0, 0, -10923, -10923,
                     -10923, 0, -10923, -10923, 2457, -9012, -6554, 819,
                     -5735, -4916, 5734, 819, 6553, -9012, -2458, -11469,
                     1007, -11079, -9209, 2985, -72, 791, -8705, -2554,
                     -4677, -14100, -8741, -2159, -9029, 2621, -7562, 1937,
                     -6248, -5630, 3264, 3803, 5288, -2609, -7588, -533,
                     -9060, -7785, -2674, 1272, -6452, -444, 345, -9371,
                     -5455, 601, -2289, 3600, -6442, -7734, -3088, -12163,
                     -6925, -10999, 1349, -4948, -65, -3406, 5204, 2762,
                     4433, -5333, -9574, -4948, -65, -3406, -5719, 2762,
                     -6490, -5333, -371, -6966, -5258, -2015, -10559, -7787,
                     -7961, -619, -5807, 1986, 1121, -140, -5832, -9264,
                     -1484, 1518, -6106, -5842, 792, -1141, 778, 4263,
                     2882, -5566, 3800, -6392, -3628, 1677, -7340, -4978,
                     -4593, -660, 2848, -5942, -3735, -8501, -8640, -551,
                     -3587, 651, -1421, -6233, 373, 2072, 935, -6681,
                     -7635, -3055, -6436, -6406, 266, -3368, 724, -8052,
                     -4947, 1941, -3378, -5885, -5280, 208, -1974, 1998,
                     1999, 2127, -3143, 2369, -3041, -4627, 677, -4036,
                     3620, 1440, -6384, -6464
        };

        /// <summary>
        /// Working state for Create_POL_RAM: per-channel code arrays sized by the Tx limit, and
        /// three slot arrays of POL_RAM_SIZE packed values, one per drive row plus the button slot.
        /// </summary>
        private class POL_RAM
        {
            public ushort[] POL_Data;
            public ushort[] POL_Data_WithNC;
            public ushort[] POL1;
            public ushort[] POL2;
            public ushort[] POL3;
            public ushort[] Button;

            public POL_RAM(int txCount, int rxCount)
            {
                POL_Data = new ushort[txCount];
                POL_Data_WithNC = new ushort[txCount];
                POL1 = new ushort[POL_RAM_SIZE];
                POL2 = new ushort[POL_RAM_SIZE];
                POL3 = new ushort[POL_RAM_SIZE];
                Button = new ushort[txCount];
            }
        }
    }
}
