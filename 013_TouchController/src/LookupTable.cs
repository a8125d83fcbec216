/*
 * Holds a touch controller's edge-correction lookup table, made of a start value and one byte per
 * channel, and moves it between this model, a device byte buffer and a reference copy. Decode
 * drops a six-byte prefix and then reads the start value, one byte per channel and a 16-bit
 * checksum. Encode writes the same body and appends a checksum computed over it. Decode, Clone and
 * Clear set IsBatchUpdate while they write and call UpdateText once at the end. Table stays empty
 * until Init fills and hooks it. The chip-specific subclasses add only a RefConfig typed to their
 * own class.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;

using Shared;

namespace TouchController
{
    /// <summary>
    /// Touch linearization lookup table base
    /// </summary>
    public class LinearizationLookUpTableBase : ConfigBase
    {
        /// <summary>
        /// Shared storage for the reference table: each subclass's typed RefConfig reads and writes
        /// this same field, so the base and subclass properties see one value.
        /// </summary>
        protected LinearizationLookUpTableBase _refConfig = null;

        /// <summary>
        /// Number of channels Init creates. With one byte each, Decode consumes 6 + 1 + 13 + 2 = 22
        /// bytes, and Encode's body before the checksum is 1 + 13 = 14 bytes.
        /// </summary>
        public const int MAX_TABLE = 13;

        /// <summary>
        /// A LinearizationLookUpTable contains one and only one X Edge correction table
        /// A LinearizationLookUpTable contains one and only one Y Edge correction table 
        /// </summary>
        public const short X_EDGE_CORRECTION_TABLE = 0;
        public const short Y_EDGE_CORRECTION_TABLE = 1;

        /// <summary>
        /// Assigns the new list first and subscribes afterwards, because the Table setter replaces
        /// the list. Calling Init again creates fresh channels; the old ones keep their handlers
        /// but are no longer in Table.
        /// </summary>
        public override void Init()
        {
            List<Channels> tempList = new List<Channels>();
            for (byte i = 0; i < MAX_TABLE; i++)
            {
                tempList.Add(new Channels { Channel = i });
            }
            Table = tempList;
            foreach (Channels channel in Table)
            {
				// Every channel property change calls UpdateText, the same refresh the table's own
				// setters use.
				channel.PropertyChanged += (o, e) => {
                    UpdateText();
                };
            }
        }

        private short _tableType = 0;
        public short TableType
        {
            get { return _tableType; }
            set
            {
                // Assigning the current value raises no PropertyChanged and calls no UpdateText.
                if (_tableType != value)
                {
                    _tableType = value;
                    OnPropertyChanged("TableType");

                    UpdateText();
                }
            }
        }

        private byte _startValue = 0;
        public byte StartValue
        {
            get { return _startValue; }
            set
            {
                if (_startValue != value)
                {
                    _startValue = value;
                    OnPropertyChanged("StartValue");

                    UpdateText();
                }
            }
        }

        private List<Channels> _table = new List<Channels>();
        [XmlArrayItem("Item")]
        public List<Channels> Table
        {
            get { return _table; }
            set
            {
                // Compared by reference, so a new list with equal contents still notifies. A list
                // assigned here gets no channel hooks; only Init adds those.
                if (_table != value)
                {
                    _table = value;
                    OnPropertyChanged("Table");

                    UpdateText();
                }
            }
        }

        /// <summary>
        /// XmlIgnore keeps the reference out of the serialized form; it is set through SetReference
        /// or Clone.
        /// </summary>
        [XmlIgnore]
        public LinearizationLookUpTableBase RefConfig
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

        public override bool Decode(List<byte> buffer)
        {
            bool isSuccessfully = false;
            try
            {
                IsBatchUpdate = true;

                //The chip command and register length are expected to be 6 bytes
                buffer.RemoveRange(0, 6);

                // RemoveRange above shortens the caller's own list by six bytes. A buffer shorter
                // than six bytes makes RemoveRange throw, and Decode then returns false.
                ByteBufferReader buf = new ByteBufferReader(buffer);
                //Start Value
                StartValue = buf.ReadByte();

                //Relative Edge Control
                for (int i = 0; i < Table.Count; i++)
				    Table[i].Number = buf.ReadByte();

                //Checksum
                CheckSum = buf.ReadUInt16();

                // Reached only when every read succeeded. Byte 7 of the original buffer lands in
                // channel 0, because bytes 0 to 5 were removed and byte 6 is the start value.
                isSuccessfully = true;
            }
            catch (Exception ex)
            {
                // Failures are logged rather than rethrown; the finally block still calls
                // UpdateText, so fields read before the failure keep their new values.
                Logger.AddError("Failed to decode LinearizationLookUpTableBase: {0}", ex.Message);
            }
            finally
            {
                IsBatchUpdate = false;
                UpdateText();
            }
            return isSuccessfully;
        }

        public override List<byte> Encode()
        {
			// Layout is the start value, then one byte per channel in index order, then the
			// checksum; the six-byte prefix that Decode drops is not written. The byte cast keeps
			// only the low 8 bits in an unchecked context, so a Number of 300 is written as 44.
			try
			{
			    // Create a memory buffer
				var buffer = new ByteBufferWriter();

				// Write the start value
				buffer.Write(StartValue);

				// Write the data table
                for (int i = 0; i < Table.Count; i++)
                    buffer.Write((byte)Table[i].Number);

				// The checksum is computed before it is appended, so it covers the 14 body bytes
				// and not itself. It is also stored in CheckSum.
				var bytes = buffer.Buffer;

				//Calculate Checksum
				CheckSum = XMatrix.CalculateChecksum(bytes);
                buffer.Write(CheckSum);

				return buffer.Buffer;
			}
			catch (Exception ex)
			{
                Logger.AddError("Failed to encode LinearizationLookUpTableBase: {0}", ex.Message);
				// Callers receive null instead of an exception.
				return null;
			}
        }

        /// <summary>
        /// Prefixes any base message with "LookupTable "; a null or empty base message gives
        /// String.Empty.
        /// </summary>
        public override string DataValidation()
        {
            string msg = base.DataValidation();
            if (!String.IsNullOrEmpty(msg))
                return "LookupTable " + msg;
            return String.Empty;
        }

        public override bool Compare(string content)
        {
            // Equality is ordinal and case-sensitive on the text form, and two nulls are equal.
            return String.Equals(Text, content);
        }

        /// <summary>
        /// Pairs each channel with the channel at the same index in config, so config must hold at
        /// least as many channels. A config that is not a LinearizationLookUpTableBase is ignored.
        /// </summary>
        public override void SetReference(ConfigBase config)
        {
            LinearizationLookUpTableBase tempConfig = config as LinearizationLookUpTableBase;
            if (tempConfig != null)
            {
                for (int i = 0; i < Table.Count; i++ )
                    Table[i].RefChannel = tempConfig.Table[i];

                RefConfig = tempConfig;
            }
        }

        /// <summary>
        /// Copies the checksum, the start value and each channel's values, and records config as
        /// the reference. TableType is not copied, so an X table cloned from a Y table stays X. The
        /// channel objects themselves stay in place, so their hooks remain.
        /// </summary>
        public override void Clone(ConfigBase config)
        {
            try
            {
                IsBatchUpdate = true;
                LinearizationLookUpTableBase tempConfig = config as LinearizationLookUpTableBase;
                if (tempConfig != null)
                {
                    RefConfig = tempConfig;

                    CheckSum = tempConfig.CheckSum;

                    StartValue = tempConfig.StartValue;

                    for (int i = 0; i < Table.Count; i++)
                        Table[i].Clone(tempConfig.Table[i]);
                }
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to clone LinearizationLookUpTableBase: {0}", ex.Message);
            }
            finally
            {
                IsBatchUpdate = false;
                UpdateText();
            }
        }

        /// <summary>
        /// Zeroes the start value and the checksum and clears each channel; TableType and RefConfig
        /// are left as they are.
        /// </summary>
        public override void Clear()
        {
            try
            {
                IsBatchUpdate = true;
                StartValue = 0;

                foreach (Channels channel in Table)
                {
                    channel.Clear();
                }

                CheckSum = 0;
            }
            catch (Exception ex)
            {
                Logger.AddError("Failed to clear LinearizationLookUpTableBase: {0}", ex.Message);
            }
            finally
            {
                IsBatchUpdate = false;
                UpdateText();
            }
        }
    }

    /// <summary>
    /// Adds only a RefConfig typed to this class; table size, encoding and decoding come from the
    /// base.
    /// </summary>
    public class LinearizationLookUpTableTC800P13 : LinearizationLookUpTableBase
    {
        /// <summary>
        /// Hides the base RefConfig with new. Both use _refConfig, but this getter returns null
        /// whenever the stored reference is of another class.
        /// </summary>
        [XmlIgnore]
        public new LinearizationLookUpTableTC800P13 RefConfig
        {
            get { return _refConfig as LinearizationLookUpTableTC800P13; }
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
        /// The base links the channels and stores config; the typed assignment then writes config
        /// again through this class's property.
        /// </summary>
        public override void SetReference(ConfigBase config)
        {
            base.SetReference(config);
            RefConfig = config as LinearizationLookUpTableTC800P13;
        }

        /// <summary>
        /// When config is of this class, base.Clone has already stored it, so the setter's equality
        /// check makes this assignment raise no second notification.
        /// </summary>
        public override void Clone(ConfigBase config)
        {
            base.Clone(config);
            LinearizationLookUpTableTC800P13 tempConfig = config as LinearizationLookUpTableTC800P13;
            if (tempConfig != null)
            {
                RefConfig = tempConfig;
            }
        }

        public override void Clear()
        {
            base.Clear();
        }
    }
    /// <summary>
    /// Same pattern as the class above, with RefConfig typed to this class.
    /// </summary>
    public class LinearizationLookUpTableMax11945P12 : LinearizationLookUpTableBase
    {
        [XmlIgnore]
        public new LinearizationLookUpTableMax11945P12 RefConfig
        {
            get { return _refConfig as LinearizationLookUpTableMax11945P12; }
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
            base.SetReference(config);
            RefConfig = config as LinearizationLookUpTableMax11945P12;
        }

        public override void Clone(ConfigBase config)
        {
            base.Clone(config);
            LinearizationLookUpTableMax11945P12 tempConfig = config as LinearizationLookUpTableMax11945P12;
            if (tempConfig != null)
            {
                RefConfig = tempConfig;
            }
        }

        public override void Clear()
        {
            base.Clear();
        }
    }
    /// <summary>
    /// Same pattern again, typed to this class.
    /// </summary>
    public class LinearizationLookUpTableMax11925P11 : LinearizationLookUpTableBase
    {
        [XmlIgnore]
        public new LinearizationLookUpTableMax11925P11 RefConfig
        {
            get { return _refConfig as LinearizationLookUpTableMax11925P11; }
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
            base.SetReference(config);
            RefConfig = config as LinearizationLookUpTableMax11925P11;
        }

        public override void Clone(ConfigBase config)
        {
            base.Clone(config);
            LinearizationLookUpTableMax11925P11 tempConfig = config as LinearizationLookUpTableMax11925P11;
    	    if (tempConfig != null)
            {
                RefConfig = tempConfig;
            }
        }

        public override void Clear()
        {
            base.Clear();
        }
    }
    /// <summary>
    /// Same pattern, typed to this class.
    /// </summary>
    public class LinearizationLookUpTableMax11871P7 : LinearizationLookUpTableBase
    {
	    [XmlIgnore]
        public new LinearizationLookUpTableMax11871P7 RefConfig
        {
            get { return _refConfig as LinearizationLookUpTableMax11871P7; }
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
            base.SetReference(config);
            RefConfig = config as LinearizationLookUpTableMax11871P7;
        }

        public override void Clone(ConfigBase config)
        {
            base.Clone(config);
            LinearizationLookUpTableMax11871P7 tempConfig = config as LinearizationLookUpTableMax11871P7;
            if (tempConfig != null)
            {
                RefConfig = tempConfig;
            }
        }

        public override void Clear()
        {
            base.Clear();
        }
    }
    /// <summary>
    /// Same pattern, typed to this class.
    /// </summary>
    public class LinearizationLookUpTableMax11874P8 : LinearizationLookUpTableBase
    {
        [XmlIgnore]
        public new LinearizationLookUpTableMax11874P8 RefConfig
        {
            get { return _refConfig as LinearizationLookUpTableMax11874P8; }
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
            base.SetReference(config);
            RefConfig = config as LinearizationLookUpTableMax11874P8;
        }

        public override void Clone(ConfigBase config)
        {
            base.Clone(config);
            LinearizationLookUpTableMax11874P8 tempConfig = config as LinearizationLookUpTableMax11874P8;
            if (tempConfig != null)
            {
                RefConfig = tempConfig;
            }
        }

        public override void Clear()
        {
            base.Clear();
        }
    }
    /// <summary>
    /// Same pattern, typed to this class.
    /// </summary>
    public class LinearizationLookUpTableMax11876P8 : LinearizationLookUpTableBase
    {
        [XmlIgnore]
        public new LinearizationLookUpTableMax11876P8 RefConfig
        {
            get { return _refConfig as LinearizationLookUpTableMax11876P8; }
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
            base.SetReference(config);
            RefConfig = config as LinearizationLookUpTableMax11876P8;
        }

        public override void Clone(ConfigBase config)
        {
            base.Clone(config);
            LinearizationLookUpTableMax11876P8 tempConfig = config as LinearizationLookUpTableMax11876P8;
            if (tempConfig != null)
            {
                RefConfig = tempConfig;
            }
        }

        public override void Clear()
        {
            base.Clear();
        }
    }

    /// <summary>
    /// Values of a lookup table's TableType: 0 marks the X (drive) table.
    /// </summary>
    public enum TableType
    {
        DRIVE_LOOKUP_TABLE_TYPE = 0,
    }
}
