using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Shared;

namespace TouchController
{
    /// <summary>
    /// Base class for calibration table used to specify all the channels' gain and offset for the touch hardware
    /// </summary>
    public class CalibrationTableBase : ConfigBase
    {
        /// <summary>
        /// Maximum number of patches to use
        /// </summary>
        public const int MAX_PATCH = 10;

        /// <summary>
        /// Channels are built from this count when Init runs, so it must be set before Init.
        /// Changing it later does not resize Channels.
        /// </summary>
        private int _maxChannelCount = 12;

        /// <summary>
        /// Maximum number of channels allowed by hardware
        /// </summary>
        [XmlIgnore]
        public int MaxChannelCount { get { return _maxChannelCount; } set { _maxChannelCount = value; } }

        /// <summary>
        /// Initialize the configuration.  Initialize the channels to default value.
        /// </summary>
        public override void Init()
        {
            // Init replaces Channels and Patch with fresh lists. Channel numbers run 0 to
            // MaxChannelCount - 1, and patch numbers run 0 to MAX_PATCH - 1.
            var channels = new List<CalibrationChannel>();
            for(byte i = 0; i < MaxChannelCount; ++i)
            {
                channels.Add(new CalibrationChannel { Channel = i });
            }
            Channels = channels;
            var patch = new List<Shared.Channels>();
            for (byte i = 0; i < MAX_PATCH; ++i)
            {
                patch.Add(new Shared.Channels() { Channel = (byte)i });
            }
            Patch = patch;
            // The handlers attach to the objects present at this moment. A sub-object assigned
            // later through a setter gets no UpdateText handler.
            CornerReading.PropertyChanged += (o, e) => { UpdateText(); };
            EdgeReading.PropertyChanged += (o, e) => { UpdateText(); };
            foreach (var p in Patch)
            {
                p.PropertyChanged += (o, e) => { UpdateText(); };
            }
            foreach (var c in Channels)
            {
                c.PropertyChanged += (o, e) => { UpdateText();};
            }
        }

        /// <summary>
        /// This is the same value that Reset restores.
        /// </summary>
        private short _centerGainScale = 235;

        /// <summary>
        /// Center gain scale
        /// </summary>
        public short CenterGainScale { get { return _centerGainScale; } set { if (_centerGainScale == value) { return; } _centerGainScale = value; OnPropertyChanged("CenterGainScale"); UpdateText(); } }

        private short _calibDate;

        /// <summary>
        /// Calibration ID
        /// </summary>
        public short CalibId { get { return _calibId; } set { if (_calibId == value) { return; } _calibId = value; OnPropertyChanged("CalibId"); UpdateText(); } }
        private short _calibId;

        /// <summary>
        /// Calibration data version
        /// </summary>
        public short Version { get { return _version; } set { if (_version == value) { return; } _version = value; OnPropertyChanged("Version"); UpdateText(); } }
        private short _version;

        /// <summary>
        /// Calibration date
        /// </summary>
        public short CalibDate { get { return _calibDate; } set { if (_calibDate == value) { return; } _calibDate = value; OnPropertyChanged("CalibDate"); UpdateText(); } }

        private List<CalibrationChannel> _channels = new List<CalibrationChannel>();

        /// <summary>
        /// List of calibration channels
        /// </summary>
        [XmlArrayItem("Item")]
        public List<CalibrationChannel> Channels { get { return _channels; } set { if (_channels == value) { return; } _channels = value; OnPropertyChanged("Channels"); UpdateText(); } }

        private Edge _edgeReading = new Edge();

        /// <summary>
        /// Edge reading
        /// </summary>
        public Edge EdgeReading { get { return _edgeReading; } set { if (_edgeReading == value) { return; } _edgeReading = value; OnPropertyChanged("EdgeReading"); UpdateText(); } }
        private Corner _cornerReading = new Corner();

        /// <summary>
        /// Corner reading
        /// </summary>
        public Corner CornerReading { get { return _cornerReading; } set { if (_cornerReading == value) { return; } _cornerReading = value; OnPropertyChanged("CornerReading"); UpdateText(); } }
        private short _numOfPatch;

        /// <summary>
        /// Number of patches to use
        /// </summary>
        public short NumOfPatch { get { return _numOfPatch; } set { if (_numOfPatch == value) { return; } _numOfPatch = value; OnPropertyChanged("NumOfPatch"); UpdateText(); } }
        private List<Channels> _patch = new List<Channels>();

        /// <summary>
        /// Patches
        /// </summary>
        [XmlArrayItem("Item")]
        public List<Channels> Patch { get { return _patch; } set { if (_patch == value) { return; } _patch = value; OnPropertyChanged("Patch"); UpdateText(); } }

        /// <summary>
        /// Reference config
        /// </summary>
        [XmlIgnore]
        public CalibrationTableBase RefConfig { get { return _refConfig; } set { if (_refConfig != value) { _refConfig = value; OnPropertyChanged("RefConfig"); }  } }
        /// <summary>
        /// This field is shared with the RefConfig properties that derived tables declare with
        /// 'new', so every typed view sees one reference.
        /// </summary>
        protected CalibrationTableBase _refConfig = null;

        /// <summary>
        /// Decode the configuration data from buffer
        /// </summary>
        /// <param name="buffer">raw data buffer</param>
        /// <returns>true if successfully decoded raw data into configuration</returns>
        public override bool Decode(List<byte> buffer)
        {
            // The base table has no binary layout of its own, so decoding always fails here.
            return false;
        }

        /// <summary>
        /// Encode the configuration into raw binary buffer
        /// </summary>
        /// <returns>raw binary data buffer</returns>
        public override List<byte> Encode()
        {
            // The base table produces no bytes. Derived tables supply the layout.
            return null;
        }

        /// <summary>
        /// Validate the configuration data
        /// </summary>
        /// <returns>error messages, empty if the data is valid</returns>
        public override string DataValidation()
        {
            // Errors from the base validation are returned on their own, and the per-channel
            // checks are skipped.
            string error = base.DataValidation();
            if (!string.IsNullOrEmpty(error))
            {
                return "Calibration Table " + error;
            }
            StringBuilder result = new StringBuilder();
            foreach (var c in Channels)
            {
                if (!c.IsGainValid)
                {
                    result.Append("Gain value is invalid\n");
                }
            }
            // A valid offset lies in 0 to 15. Each bad channel adds one line, so two bad channels
            // give two lines of the same text.
            foreach (var c in Channels)
            {
                if (c.Offset < 0 || c.Offset >= 16)
                {
                    result.Append("Offset value is invalid\n");
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Compare configuration with text content
        /// </summary>
        /// <param name="content">content to compare with</param>
        /// <returns>true if configuration is identical to content</returns>
        public override bool Compare(string content)
        {
            // Equality depends only on the generated Text, so any field that is left out of Text
            // is ignored here.
            return (Text == content);
        }
        /// <summary>
        /// Set reference for each sub configuration
        /// </summary>
        /// <param name="config">configuration to be referenced from</param>
        public override void SetReference(ConfigBase config)
        {
            // Tables of other types are ignored without an error.
            var c = config as CalibrationTableBase;
            if (c != null)
            {
                // Indexing is by this table's counts, so the reference must have at least as many
                // channels and patches. Otherwise an index exception is thrown.
                for (int i = 0; i < Channels.Count; ++i)
                {
                    Channels[i].RefCalibrationChannel = c.Channels[i];
                }
                for(int i = 0; i < Patch.Count; ++i)
                {
                    Patch[i].RefChannel = c.Patch[i];
                }
                CornerReading.RefCorner = c.CornerReading;
                EdgeReading.RefEdge = c.EdgeReading;
                RefConfig = c;
            }
        }
        /// <summary>
        /// Clone this configuration from another one
        /// </summary>
        /// <param name="config">configuration to copy from</param>
        public override void Clone(ConfigBase config)
        {
            var c = config as CalibrationTableBase;
            if (c != null)
            {
                // RefConfig is set before the values are copied, and the sub-object clones below
                // also rely on equal list lengths.
                RefConfig = c;
                CheckSum = c.CheckSum;
                CalibDate = c.CalibDate;
                CalibId = c.CalibId;
                NumOfPatch = c.NumOfPatch;
                Version = c.Version;
                CenterGainScale = c.CenterGainScale;
                for (int i = 0; i < Patch.Count; ++i)
                {
                    Patch[i].Clone(c.Patch[i]);
                }
                for (int i = 0; i < Channels.Count; ++i)
                {
                    Channels[i].Clone(c.Channels[i]);
                }
                CornerReading.Clone(c.CornerReading);
                EdgeReading.Clone(c.EdgeReading);
            }
        }
        /// <summary>
        /// Clear the configuration data
        /// </summary>
        public override void Clear()
        {
            CalibDate = 0;
            CalibId = 0;
            NumOfPatch = 0;
            Version = 0;
            CornerReading.Clear();
            EdgeReading.Clear();
            CenterGainScale = 0;
            foreach(var p in Patch)
            {
                p.Clear();
            }
            foreach(var c in Channels)
            {
                c.Clear();
            }
            // Clear leaves the list sizes and event handlers in place and zeroes only the values.
            CheckSum = 0;
        }

        /// <summary>
        /// Reset the configuration
        /// </summary>
        public void Reset()
        {
            // Reset restores only these defaults. Gains, offsets, patches, identifiers and the
            // checksum keep their current values.
            CenterGainScale = 235;
            CornerReading.BottomLeft = 256;
            CornerReading.BottomRight = 256;
            CornerReading.UpperLeft = 256;
            CornerReading.UpperRight = 256;
            EdgeReading.Left = 256;
            EdgeReading.Right = 256;
            EdgeReading.Upper = 256;
            EdgeReading.Bottom = 256;
        }
    }
}
