/*
 * Carries one decoded frame as event arguments. It holds the report ID and kind, a touch list,
 * bytes, button and force-sensor lists, self-capacitance lists with their lengths and scan counts,
 * and fifteen RawReport images. The constructor allocates every list and RawReport up front, and
 * no setter other than RawData's replaces them, so references taken from the getters stay valid.
 * Clear resets a frame in place for reuse. Clone fills a fresh frame's own collections with copied
 * contents. Nothing here validates counts against list sizes.
 */
using System;
using System.Collections.Generic;

namespace Shared
{
    public class DataFrame : EventArgs
    {
        /// <summary>
        /// A new frame reads Touch, the enum default (0), because the constructor never sets
        /// _frameType; Clear sets it to Unknown instead.
        /// </summary>
        public enum Type
        {
            Touch = 0,
            Raw = 1,
            Report = 2,
            Unknown = 3
        }

        private MTPReportID _reportID;
        private List<Touch> _touchList;
        /// <summary>
        /// Kept separately from _touchList.Count, so a new frame has 20 touch slots but a
        /// NumOfTouch of 0.
        /// </summary>
        private int _numOfTouch;
        private List<byte> _bytes;
        private List<int> _buttonList;
        private List<ButtonVisual> _forceSensorList;
        private DateTime _timeStamp;
        private Type _frameType;
        private uint _frameCount;
        private bool _dropFrame;
        private uint _scanFreq;
        private RawReport _rawData;
        private RawReport _baselineFrame;
        private RawReport _baselineOffFrame;
        private RawReport _afterBaselineFrame;
        private RawReport _afterDisplayNoiseFilterFrame;
        private RawReport _afterChargerNoiseFilterFrame;
        private RawReport _afterPalmRejectionFrame;
        private RawReport _waterMapImage;
        private RawReport _afterWaterRejectionBlob;
        private RawReport _afterWaterRejectionFrame;
        private RawReport _hybridFrame;
        private RawReport _noiseFrame;
        private RawReport _idleBaselineFrame;
        private RawReport _idleBaselineUpdateFrame;
        private RawReport _baseline2DDiffFrame;
        /// <summary>
        /// Fields not assigned in the constructor, such as _lenOfButtonList2, _numOfButtonScan,
        /// _scanFreq and _timeStamp, start at their type defaults: 0, or DateTime.MinValue for the
        /// time stamp.
        /// </summary>
        private List<int> _selfCapTxData;
        private List<int> _selfCapRxData;
        private List<int> _buttonList2;
        private int _lenOfTxSelfCap;
        private int _lenOfRxSelfCap;
        private int _lenOfButtonList2;
        private int _numOfTxScanSelfCap;
        private int _numOfRxScanSelfCap;
        private int _numOfButtonScan;
        private List<int> _selfCapTxButton;
        private List<int> _selfCapRxButton;
        private List<int> _buttonNoise;
        private int _lenOfTxSelfCapButton;
        private int _numOfTxScanSelfCapButton;
        private int _lenOfRxSelfCapButton;
        private int _numOfRxScanSelfCapButton;
        private int _lenOfButtonNoise;
        private int _numOfScanButtonNoise;

        /// <summary>
        /// Zeroes the counters explicitly and allocates every list and RawReport, so no getter
        /// returns null unless RawData is later assigned null.
        /// </summary>
        public DataFrame()
        {
            _reportID = MTPReportID.NoReport;
            _numOfTouch = 0;
            _lenOfTxSelfCap = 0;
            _lenOfRxSelfCap = 0;
            _numOfTxScanSelfCap = 0;
            _numOfRxScanSelfCap = 0;
            _lenOfTxSelfCapButton = 0;
            _numOfTxScanSelfCapButton = 0;
            _lenOfRxSelfCapButton = 0;
            _numOfRxScanSelfCapButton = 0;
            _lenOfButtonNoise = 0;
            _numOfScanButtonNoise = 0;
            _bytes = new List<byte>();
            // Capacity and contents are both 20. The loop adds default(Touch) entries so indexes 0
            // to 19 can be written through the indexer at once. Clear later empties this list and
            // does not restore the slots.
            _touchList = new List<Touch>(20);
            for (int i = 0; i < 20; i++) _touchList.Add(default(Touch));
            _rawData = new RawReport();
            _baselineOffFrame = new RawReport();
            _baselineFrame = new RawReport();
            _afterBaselineFrame = new RawReport();
            _afterDisplayNoiseFilterFrame = new RawReport();
            _afterChargerNoiseFilterFrame = new RawReport();
            _afterPalmRejectionFrame = new RawReport();
            _waterMapImage = new RawReport();
            _afterWaterRejectionBlob = new RawReport();
            _afterWaterRejectionFrame = new RawReport();
            _hybridFrame = new RawReport();
            _noiseFrame = new RawReport();
            _idleBaselineFrame = new RawReport();
            _idleBaselineUpdateFrame = new RawReport();
            _baseline2DDiffFrame = new RawReport();
            _buttonList = new List<int>();
            _buttonList2 = new List<int>();
            _forceSensorList = new List<ButtonVisual>();
            _selfCapTxData = new List<int>();
            _selfCapRxData = new List<int>();
            _selfCapTxButton = new List<int>();
            _selfCapRxButton = new List<int>();
            _buttonNoise = new List<int>();
        }

        /// <summary>
        /// The initializer writes into the RawReport the constructor already created rather than a
        /// new one. MaxRawPixelValue is seeded with int.MinValue and MinRawPixelValue with
        /// int.MaxValue, so any first value compared is above the max seed and below the min seed.
        /// </summary>
        public static DataFrame CreateEmptyRawDataFrame()
        {
            return new DataFrame
            {
                FrameType = Type.Raw,
                ReportID = MTPReportID.TouchRawImage,
                RawData = {MaxRawPixelValue = int.MinValue, MinRawPixelValue = int.MaxValue}
            };
        }

        /// <summary>
        /// The scalar setters in this class only compare and store; DataFrame raises no change
        /// notifications, unlike ButtonVisual and Pixel.
        /// </summary>
        public uint ScanFreq
        {
            get { return _scanFreq; }
            set
            {
                if (_scanFreq != value)
                {
                    _scanFreq = value;
                }
            }
        }

        public bool DropFrame
        {
            get { return _dropFrame; }
            set
            {
                if (_dropFrame != value)
                {
                    _dropFrame = value;
                }
            }
        }

        public int NumOfTouch
        {
            get { return _numOfTouch; }
            set
            {
                if (_numOfTouch != value)
                {
                    _numOfTouch = value;
                }
            }
        }

        public uint FrameCount
        {
            get { return _frameCount; }
            set
            {
                if (_frameCount != value)
                {
                    _frameCount = value;
                }
            }
        }

        public MTPReportID ReportID
        {
            get { return _reportID; }
            set
            {
                if (_reportID != value)
                {
                    _reportID = value;
                }
            }
        }

        /// <summary>
        /// The setter copies the items of value into the existing list instead of replacing the
        /// reference, so a list obtained earlier from the getter remains the frame's live list.
        /// Every List setter below works the same way, and a null value makes AddRange throw
        /// ArgumentNullException.
        /// </summary>
        public List<Touch> TouchList
        {
            get { return _touchList; }
            set
            {
                _touchList.Clear();
                _touchList.AddRange(value);
            }
        }

        /// <summary>
        /// This is the only RawReport with a setter. Assigning it swaps the reference, so the frame
        /// then shares that RawReport with whoever supplied it, and Clear and Clone act on that
        /// instance.
        /// </summary>
        public RawReport RawData
        {
            get { return _rawData; }
            set { _rawData = value; }
        }

        /// <summary>
        /// The other images are get-only, so callers fill the RawReport instances the constructor
        /// created.
        /// </summary>
        public RawReport BaselineFrame { get { return _baselineFrame; } }
        public RawReport BaselineOffFrame { get { return _baselineOffFrame; } }
        public RawReport AfterBaselineFrame { get { return _afterBaselineFrame; } }
        public RawReport AfterDisplayNoiseFilterFrame { get { return _afterDisplayNoiseFilterFrame; } }
        public RawReport AfterChargerNoiseFilterFrame { get { return _afterChargerNoiseFilterFrame; } }
        public RawReport AfterPalmRejectionFrame { get { return _afterPalmRejectionFrame; } }
        public RawReport WaterMapImage { get { return _waterMapImage; } }
        public RawReport AfterWaterRejectionBlob { get { return _afterWaterRejectionBlob; } }
        public RawReport AfterWaterRejectionFrame { get { return _afterWaterRejectionFrame; } }
        public RawReport Baseline2DDiffFrame { get { return _baseline2DDiffFrame; } }
        public RawReport HybridFrame { get { return _hybridFrame; } }
        public RawReport NoiseFrame { get { return _noiseFrame; } }
        public RawReport IdleBaselineFrame { get { return _idleBaselineFrame; } }
        public RawReport IdleBaselineUpdateFrame { get { return _idleBaselineUpdateFrame; } }

        public List<byte> Bytes
        {
            get { return _bytes; }
            set
            {
                _bytes.Clear();
                _bytes.AddRange(value);
            }
        }

        public Type FrameType
        {
            get { return _frameType; }
            set
            {
                if (_frameType != value)
                {
                    _frameType = value;
                }
            }
        }

        public List<int> ButtonList
        {
            get { return _buttonList; }
            set
            {
                _buttonList.Clear();
                _buttonList.AddRange(value);
            }
        }

        public List<int> ButtonList2
        {
            get { return _buttonList2; }
            set
            {
                _buttonList2.Clear();
                _buttonList2.AddRange(value);
            }
        }

        public List<int> SelfCapTxData
        {
            get { return _selfCapTxData; }
            set
            {
                _selfCapTxData.Clear();
                _selfCapTxData.AddRange(value);
            }
        }

        public List<int> SelfCapRxData
        {
            get { return _selfCapRxData; }
            set
            {
                _selfCapRxData.Clear();
                _selfCapRxData.AddRange(value);
            }
        }

        public List<int> SelfCapTxButton
        {
            get { return _selfCapTxButton; }
            set
            {
                _selfCapTxButton.Clear();
                _selfCapTxButton.AddRange(value);
            }
        }

        public List<int> ButtonNoise
        {
            get { return _buttonNoise; }
            set
            {
                _buttonNoise.Clear();
                _buttonNoise.AddRange(value);
            }
        }

        public List<int> SelfCapRxButton
        {
            get { return _selfCapRxButton; }
            set
            {
                _selfCapRxButton.Clear();
                _selfCapRxButton.AddRange(value);
            }
        }

        /// <summary>
        /// The length and scan-count properties are plain ints set by the caller. Nothing keeps
        /// LenOfTxSelfCap, for example, in step with SelfCapTxData.Count, so readers must choose
        /// which one bounds a loop.
        /// </summary>
        public int LenOfTxSelfCap
        {
            get { return _lenOfTxSelfCap; }
            set
            {
                if (_lenOfTxSelfCap != value)
                {
                    _lenOfTxSelfCap = value;
                }
            }
        }

        public int LenOfRxSelfCap
        {
            get { return _lenOfRxSelfCap; }
            set
            {
                if (_lenOfRxSelfCap != value)
                {
                    _lenOfRxSelfCap = value;
                }
            }
        }

        public int LenOfTxSelfCapButton
        {
            get { return _lenOfTxSelfCapButton; }
            set
            {
                if (_lenOfTxSelfCapButton != value)
                {
                    _lenOfTxSelfCapButton = value;
                }
            }
        }

        public int LenOfRxSelfCapButton
        {
            get { return _lenOfRxSelfCapButton; }
            set
            {
                if (_lenOfRxSelfCapButton != value)
                {
                    _lenOfRxSelfCapButton = value;
                }
            }
        }

        public int LenOfButtonNoise
        {
            get { return _lenOfButtonNoise; }
            set
            {
                if (_lenOfButtonNoise != value)
                {
                    _lenOfButtonNoise = value;
                }
            }
        }

        public int LenOfButtonList2
        {
            get { return _lenOfButtonList2; }
            set
            {
                if (_lenOfButtonList2 != value)
                {
                    _lenOfButtonList2 = value;
                }
            }
        }

        public int NumOfTxScanSelfCap
        {
            get { return _numOfTxScanSelfCap; }
            set
            {
                if (_numOfTxScanSelfCap != value)
                {
                    _numOfTxScanSelfCap = value;
                }
            }
        }

        public int NumOfRxScanSelfCap
        {
            get { return _numOfRxScanSelfCap; }
            set
            {
                if (_numOfRxScanSelfCap != value)
                {
                    _numOfRxScanSelfCap = value;
                }
            }
        }

        public int NumOfTxScanSelfCapButton
        {
            get { return _numOfTxScanSelfCapButton; }
            set
            {
                if (_numOfTxScanSelfCapButton != value)
                {
                    _numOfTxScanSelfCapButton = value;
                }
            }
        }

        public int NumOfRxScanSelfCapButton
        {
            get { return _numOfRxScanSelfCapButton; }
            set
            {
                if (_numOfRxScanSelfCapButton != value)
                {
                    _numOfRxScanSelfCapButton = value;
                }
            }
        }

        public int NumOfScanButtonNoise
        {
            get { return _numOfScanButtonNoise; }
            set
            {
                if (_numOfScanButtonNoise != value)
                {
                    _numOfScanButtonNoise = value;
                }
            }
        }

        public int NumOfButtonScan
        {
            get { return _numOfButtonScan; }
            set
            {
                if (_numOfButtonScan != value)
                {
                    _numOfButtonScan = value;
                }
            }
        }

        /// <summary>
        /// The setter copies references, so the frame holds the same ButtonVisual objects as the
        /// supplied list.
        /// </summary>
        public List<ButtonVisual> ForceSensorList
        {
            get { return _forceSensorList; }
            set
            {
                _forceSensorList.Clear();
                _forceSensorList.AddRange(value);
            }
        }

        /// <summary>
        /// Neither the constructor nor Clear sets this, so it reads DateTime.MinValue on a new
        /// frame and keeps its previous value after Clear.
        /// </summary>
        public DateTime TimeStamp
        {
            get { return _timeStamp; }
            set
            {
                if (_timeStamp != value)
                {
                    _timeStamp = value;
                }
            }
        }

        /// <summary>
        /// These auto-properties fall outside the reset and copy logic: Clear leaves them as they
        /// are, and Clone does not copy them, so a clone holds 0, 0 and false.
        /// </summary>
        public int RangeX { get; set; }
        public int RangeY { get; set; }
        public bool UseUInt16 { get; set; }

        /// <summary>
        /// Resets the frame in place through the setters and each collection's own Clear, so no
        /// list or RawReport instance is replaced. Afterwards TouchList is empty rather than
        /// holding 20 slots.
        /// </summary>
        public void Clear()
        {
            ReportID = MTPReportID.NoReport;
            FrameType = Type.Unknown;
            NumOfTouch = 0;
            DropFrame = false;
            ScanFreq = 0;
            TouchList.Clear();
            Bytes.Clear();
            ButtonList.Clear();
            ButtonList2.Clear();
            ForceSensorList.Clear();
            FrameCount = 0;
            LenOfTxSelfCap = 0;
            LenOfRxSelfCap = 0;
            LenOfButtonList2 = 0;
            NumOfTxScanSelfCap = 0;
            NumOfRxScanSelfCap = 0;
            NumOfButtonScan = 0;
            LenOfTxSelfCapButton = 0;
            LenOfRxSelfCapButton = 0;
            LenOfButtonNoise = 0;
            NumOfTxScanSelfCapButton = 0;
            NumOfRxScanSelfCapButton = 0;
            NumOfScanButtonNoise = 0;

            // Clears whatever instance RawData currently refers to, which may be one assigned from
            // outside rather than the constructor's own.
            RawData.Clear();

            BaselineOffFrame.Clear();
            BaselineFrame.Clear();
            AfterBaselineFrame.Clear();
            AfterDisplayNoiseFilterFrame.Clear();
            AfterChargerNoiseFilterFrame.Clear();
            AfterPalmRejectionFrame.Clear();
            WaterMapImage.Clear();
            AfterWaterRejectionBlob.Clear();
            AfterWaterRejectionFrame.Clear();
            HybridFrame.Clear();
            NoiseFrame.Clear();
            IdleBaselineFrame.Clear();
            IdleBaselineUpdateFrame.Clear();
            Baseline2DDiffFrame.Clear();

            SelfCapTxData.Clear();
            SelfCapRxData.Clear();
            SelfCapTxButton.Clear();
            SelfCapRxButton.Clear();
            ButtonNoise.Clear();
        }

        /// <summary>
        /// Builds a new frame and copies state into its pre-allocated collections. The int and byte
        /// lists become separate copies. ForceSensorList receives the same ButtonVisual objects, so
        /// changing a sensor through either frame shows in both.
        /// </summary>
        public DataFrame Clone()
        {
            DataFrame clone = new DataFrame();
            clone.ReportID = ReportID;
            clone.FrameType = FrameType;
            clone.NumOfTouch = NumOfTouch;
            clone.DropFrame = DropFrame;
            clone.ScanFreq = ScanFreq;
            // This goes through the TouchList setter, which first clears the new frame's 20
            // default slots, so the clone's TouchList holds exactly the source's entries.
            clone.TouchList = TouchList;
            // The remaining lists use AddRange directly, which gives the same result because a new
            // frame's lists start empty.
            clone.Bytes.AddRange(Bytes);
            clone.ButtonList.AddRange(ButtonList);
            clone.ButtonList2.AddRange(ButtonList2);
            clone.ForceSensorList.AddRange(ForceSensorList);

            clone.SelfCapTxData.AddRange(SelfCapTxData);
            clone.SelfCapRxData.AddRange(SelfCapRxData);
            clone.TimeStamp = TimeStamp;
            clone.FrameCount = FrameCount;

            clone.LenOfTxSelfCap = LenOfTxSelfCap;
            clone.LenOfRxSelfCap = LenOfRxSelfCap;
            clone.LenOfButtonList2 = LenOfButtonList2;
            clone.NumOfTxScanSelfCap = NumOfTxScanSelfCap;
            clone.NumOfRxScanSelfCap = NumOfRxScanSelfCap;
            clone.NumOfButtonScan = NumOfButtonScan;

            clone.SelfCapTxButton.AddRange(SelfCapTxButton);
            clone.SelfCapRxButton.AddRange(SelfCapRxButton);
            clone.ButtonNoise.AddRange(ButtonNoise);

            clone.LenOfTxSelfCapButton = LenOfTxSelfCapButton;
            clone.LenOfRxSelfCapButton = LenOfRxSelfCapButton;
            clone.LenOfButtonNoise = LenOfButtonNoise;
            clone.NumOfTxScanSelfCapButton = NumOfTxScanSelfCapButton;
            clone.NumOfRxScanSelfCapButton = NumOfRxScanSelfCapButton;
            clone.NumOfScanButtonNoise = NumOfScanButtonNoise;

            // Each RawReport is filled through its Clone(source) method into the clone's own
            // instance, so the two frames hold distinct RawReport objects.
            clone.RawData.Clone(RawData);
            clone.BaselineOffFrame.Clone(BaselineOffFrame);
            clone.BaselineFrame.Clone(BaselineFrame);
            clone.AfterBaselineFrame.Clone(AfterBaselineFrame);
            clone.AfterDisplayNoiseFilterFrame.Clone(AfterDisplayNoiseFilterFrame);
            clone.AfterChargerNoiseFilterFrame.Clone(AfterChargerNoiseFilterFrame);
            clone.AfterPalmRejectionFrame.Clone(AfterPalmRejectionFrame);
            clone.WaterMapImage.Clone(WaterMapImage);
            clone.AfterWaterRejectionBlob.Clone(AfterWaterRejectionBlob);
            clone.AfterWaterRejectionFrame.Clone(AfterWaterRejectionFrame);
            clone.HybridFrame.Clone(HybridFrame);
            clone.NoiseFrame.Clone(NoiseFrame);
            clone.IdleBaselineFrame.Clone(IdleBaselineFrame);
            clone.IdleBaselineUpdateFrame.Clone(IdleBaselineUpdateFrame);
            clone.Baseline2DDiffFrame.Clone(Baseline2DDiffFrame);

            return clone;
        }
    }
}
