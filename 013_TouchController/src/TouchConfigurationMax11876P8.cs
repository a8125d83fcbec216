/*
 * Holds one touch-controller configuration as observable properties and converts it to and from a
 * fixed byte layout, read by DecodeFunc and written by EncodeFunc. Every property setter ignores
 * an unchanged value and otherwise raises a change notification and calls UpdateText. Init wires
 * the channel lists and nested setting objects to UpdateText in the same way. Init must run before
 * Decode or Encode, because the channel loops take their lengths from the lists Init builds.
 * Decode, Clone and Clear set IsBatchUpdate while they assign many fields, then clear it and call
 * UpdateText once in a finally block; the second class repeats this workflow with its own type
 * checks and log text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Shared;

namespace TouchController
{
	#region TouchConfigMax11876P8

	/// <summary>
	/// Adds the settings of this layout that the base type does not carry: packed movement and
	/// frequency-hop values, button thresholds, two info words and seven reserved words, plus their
	/// encoding and range checks.
	/// </summary>
	public class TouchConfigMax11876P8 : TouchConfigBase
	{
		#region Fields

		/// <summary>
		/// These defaults only apply to a new instance; Clear sets every one of these fields to
		/// zero instead of restoring them, and Decode or Clone overwrite them.
		/// </summary>
		private byte _thresholdMovement0 = 1;

		private byte _thresholdMovement1 = 1;

		/// <summary>
		/// Only the low four bits of this field reach the encoded data, so the default of 100 does
		/// not survive an encode followed by a decode.
		/// </summary>
		private byte _mtoFramesApplied = 100;

		/// <summary>
		/// Decode fills this from the low two bits of the hop byte, so decoded values are 0 to 3.
		/// </summary>
		private byte _freqRatio = 1;

		private byte _trackingThreshold = 33;

		/// <summary>
		/// Decode fills this from the upper six bits of the hop byte, so decoded values are 0 to
		/// 63.
		/// </summary>
		private byte _frequencyHopNoiseThreshold = 1;

		private byte _frequencyHopInterval = 100;

		private short _buttonsPressedThreshold = 900;

		private short _buttonsReleaseThreshold = 400;

		/// <summary>
		/// This and every short field after it travels as one 16-bit word in the encoded data, in
		/// declaration order.
		/// </summary>
		private short _customerInfo0 = -1;

		private short _customerInfo1 = -1;

		private short _reserved1 = -1;

		private short _reserved2 = -1;

		private short _reserved3 = -1;

		private short _reserved4 = -1;

		private short _reserved5 = -1;

		private short _reserved6 = -1;

		private short _reserved7 = -1;

		#endregion

		#region Public properties

		/// <summary>
		/// All setters share this pattern; the early return on an equal value means bulk
		/// assignments in Decode, Clone and Clear only notify for fields that really change.
		/// </summary>
		public byte ThresholdMovement0
		{
			get
			{
				return _thresholdMovement0;
			}
			set
			{
				if (_thresholdMovement0 == value)
				{
					return;
				}

				_thresholdMovement0 = value;
				OnPropertyChanged("ThresholdMovement0");
				UpdateText();
			}
		}

		/// <summary>
		/// Decode fills this from the high nibble of the packed thresholds byte, so decoded values
		/// are 0 to 15.
		/// </summary>
		public byte ThresholdMovement1
		{
			get
			{
				return _thresholdMovement1;
			}
			set
			{
				if (_thresholdMovement1 == value)
				{
					return;
				}

				_thresholdMovement1 = value;
				OnPropertyChanged("ThresholdMovement1");
				UpdateText();
			}
		}

		public byte MtoFramesApplied
		{
			get
			{
				return _mtoFramesApplied;
			}
			set
			{
				if (_mtoFramesApplied == value)
				{
					return;
				}

				_mtoFramesApplied = value;
				OnPropertyChanged("MtoFramesApplied");
				UpdateText();
			}
		}

		public byte FreqRatio
		{
			get
			{
				return _freqRatio;
			}
			set
			{
				if (_freqRatio == value)
				{
					return;
				}

				_freqRatio = value;
				OnPropertyChanged("FreqRatio");
				UpdateText();
			}
		}

		public byte TrackingThreshold
		{
			get
			{
				return _trackingThreshold;
			}
			set
			{
				if (_trackingThreshold == value)
				{
					return;
				}

				_trackingThreshold = value;
				OnPropertyChanged("TrackingThreshold");
				UpdateText();
			}
		}

		public byte FrequencyHopNoiseThreshold
		{
			get
			{
				return _frequencyHopNoiseThreshold;
			}
			set
			{
				if (_frequencyHopNoiseThreshold == value)
				{
					return;
				}

				_frequencyHopNoiseThreshold = value;
				OnPropertyChanged("FrequencyHopNoiseThreshold");
				UpdateText();
			}
		}

		public byte FrequencyHopInterval
		{
			get
			{
				return _frequencyHopInterval;
			}
			set
			{
				if (_frequencyHopInterval == value)
				{
					return;
				}

				_frequencyHopInterval = value;
				OnPropertyChanged("FrequencyHopInterval");
				UpdateText();
			}
		}

		public short ButtonsPressedThreshold
		{
			get
			{
				return _buttonsPressedThreshold;
			}
			set
			{
				if (_buttonsPressedThreshold == value)
				{
					return;
				}

				_buttonsPressedThreshold = value;
				OnPropertyChanged("ButtonsPressedThreshold");
				UpdateText();
			}
		}

		public short ButtonsReleaseThreshold
		{
			get
			{
				return _buttonsReleaseThreshold;
			}
			set
			{
				if (_buttonsReleaseThreshold == value)
				{
					return;
				}

				_buttonsReleaseThreshold = value;
				OnPropertyChanged("ButtonsReleaseThreshold");
				UpdateText();
			}
		}

		public short CustomerInfo0
		{
			get
			{
				return _customerInfo0;
			}
			set
			{
				if (_customerInfo0 == value)
				{
					return;
				}

				_customerInfo0 = value;
				OnPropertyChanged("CustomerInfo0");
				UpdateText();
			}
		}

		public short CustomerInfo1
		{
			get
			{
				return _customerInfo1;
			}
			set
			{
				if (_customerInfo1 == value)
				{
					return;
				}

				_customerInfo1 = value;
				OnPropertyChanged("CustomerInfo1");
				UpdateText();
			}
		}

		public short Reserved1
		{
			get
			{
				return _reserved1;
			}
			set
			{
				if (_reserved1 == value)
				{
					return;
				}

				_reserved1 = value;
				OnPropertyChanged("Reserved1");
				UpdateText();
			}
		}

		public short Reserved2
		{
			get
			{
				return _reserved2;
			}
			set
			{
				if (_reserved2 == value)
				{
					return;
				}

				_reserved2 = value;
				OnPropertyChanged("Reserved2");
				UpdateText();
			}
		}

		public short Reserved3
		{
			get
			{
				return _reserved3;
			}
			set
			{
				if (_reserved3 == value)
				{
					return;
				}

				_reserved3 = value;
				OnPropertyChanged("Reserved3");
				UpdateText();
			}
		}

		public short Reserved4
		{
			get
			{
				return _reserved4;
			}
			set
			{
				if (_reserved4 == value)
				{
					return;
				}

				_reserved4 = value;
				OnPropertyChanged("Reserved4");
				UpdateText();
			}
		}

		public short Reserved5
		{
			get
			{
				return _reserved5;
			}
			set
			{
				if (_reserved5 == value)
				{
					return;
				}

				_reserved5 = value;
				OnPropertyChanged("Reserved5");
				UpdateText();
			}
		}

		public short Reserved6
		{
			get
			{
				return _reserved6;
			}
			set
			{
				if (_reserved6 == value)
				{
					return;
				}

				_reserved6 = value;
				OnPropertyChanged("Reserved6");
				UpdateText();
			}
		}

		public short Reserved7
		{
			get
			{
				return _reserved7;
			}
			set
			{
				if (_reserved7 == value)
				{
					return;
				}

				_reserved7 = value;
				OnPropertyChanged("Reserved7");
				UpdateText();
			}
		}

		/// <summary>
		/// Reads and writes the _refConfig field shared with the base type; the getter yields null
		/// when that field holds an object of another type, and the setter compares by reference
		/// before notifying.
		/// </summary>
		[XmlIgnore]
		public TouchConfigMax11876P8 RefConfig
		{
			get
			{
				return _refConfig as TouchConfigMax11876P8;
			}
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

		/// <summary>
		/// Builds one Channels entry per index from 0 up to MaxTxCount - 1 for Tx and up to
		/// MaxRxCount - 1 for Rx, plus exactly four discrete buttons. The sizes of these lists fix
		/// how many bytes DecodeFunc reads and EncodeFunc writes.
		/// </summary>
		public override void Init()
		{
			List<Channels> txArray = new List<Channels>();
			for (byte i = 0; i < MaxTxCount; i++)
			{
				txArray.Add(new Channels { Channel = i });
			}

			TxArray = txArray;

			List<Channels> rxArray = new List<Channels>();

			for (byte i = 0; i < MaxRxCount; i++)
			{
				rxArray.Add(new Channels { Channel = i });
			}

			RxArray = rxArray;

			List<Channels> discreteButtons = new List<Channels>();

			for (byte i = 0; i < 4; i++)
			{
				discreteButtons.Add(new Channels { Channel = i });
			}

			DiscreteButtons = discreteButtons;

			// Subscribing each element means editing a single channel or nested setting also
			// refreshes Text, not only assignments to this object's own properties.
			foreach (var item in RxArray)
			{
				item.PropertyChanged += (o, e) => UpdateText();
			}

			foreach (var item in TxArray)
			{
				item.PropertyChanged += (o, e) => UpdateText();
			}

			foreach (var item in DiscreteButtons)
			{
				item.PropertyChanged += (o, e) => UpdateText();
			}

			Frequency.PropertyChanged += (o, e) => UpdateText();
			MetalTraceCompensation.PropertyChanged += (o, e) => UpdateText();
			Range.PropertyChanged += (o, e) => UpdateText();
			SensitivityThreshold.PropertyChanged += (o, e) => UpdateText();
		}

		/// <summary>
		/// When config is not of this type, the as-cast gives null and the RefConfig setter stores
		/// null in _refConfig.
		/// </summary>
		public override void SetReference(ConfigBase config)
		{
			base.SetReference(config);
			RefConfig = config as TouchConfigMax11876P8;
		}

		/// <summary>
		/// Reads the whole layout in one fixed order that must match the writes in EncodeFunc,
		/// since the data carries no field tags. It sets IsBatchUpdate but leaves clearing it to
		/// Decode's finally block.
		/// </summary>
		protected void DecodeFunc(List<byte> buffer)
		{
			IsBatchUpdate = true;
			// The six leading bytes are dropped from the caller's own list, so the list passed to
			// Decode is shorter afterwards; a list with fewer than six bytes makes RemoveRange
			// throw, which Decode catches.
			buffer.RemoveRange(0, 6);

			var reader = new ByteBufferReader(buffer);
			ConfigId = reader.ReadInt16();
			TxCount = reader.ReadByte();
			RxCount = reader.ReadByte();

			FrameRateActive = reader.ReadInt16();
			FrameRateIdle = reader.ReadInt16();
			TouchRptMode = reader.ReadByte();
			MaxFinger = reader.ReadByte();

			// The loop counts come from the lists Init built, not from the TxCount and RxCount
			// values just read.
			for (int i = 0; i < TxArray.Count; i++)
			{
				TxArray[i].Number = reader.ReadByte();
			}

			for (int i = 0; i < RxArray.Count; i++)
			{
				RxArray[i].Number = reader.ReadByte();
			}

			for (int i = 0; i < DiscreteButtons.Count; i++)
			{
				// Each button is a 16-bit word whose high byte is a Tx index and low byte an Rx
				// index, as DataValidation unpacks them.
				DiscreteButtons[i].Number = reader.ReadInt16();
			}

			Range.X = reader.ReadInt16();
			Range.Y = reader.ReadInt16();

			// The low nibble becomes MtoFramesApplied and the high nibble ThresholdMovement1; a
			// byte of 0x14 gives MtoFramesApplied 4 and ThresholdMovement1 1.
			var thresholds = reader.ReadByte();
			MtoFramesApplied = (byte)(thresholds & 15);
			ThresholdMovement1 = (byte)(thresholds >> 4);
			ThresholdMovement0 = reader.ReadByte();

			Sensitivity = reader.ReadInt16();
			DefaultPowerMode = reader.ReadByte();
			IdleOut = reader.ReadByte();

			Frequency.DefaultScan = reader.ReadInt16();
			Frequency.BackUp = reader.ReadInt16();
			Frequency.SecondBackUp = reader.ReadInt16();

			SensitivityThreshold.Normal = reader.ReadInt16();
			SensitivityThreshold.High = reader.ReadInt16();
			MetalTraceCompensation.Value = reader.ReadByte();

			// The low two bits become FreqRatio and the remaining six FrequencyHopNoiseThreshold;
			// a byte of 0x0D (13) gives FreqRatio 1 and a noise threshold of 3.
			var hop = reader.ReadByte();
			FreqRatio = (byte)(hop & 3);
			FrequencyHopNoiseThreshold = (byte)(hop >> 2);

			TrackingThreshold = reader.ReadByte();
			FrequencyHopInterval = reader.ReadByte();

			ButtonsPressedThreshold = reader.ReadInt16();
			ButtonsReleaseThreshold = reader.ReadInt16();

			CustomerInfo0 = reader.ReadInt16();
			CustomerInfo1 = reader.ReadInt16();
			Reserved1 = reader.ReadInt16();
			Reserved2 = reader.ReadInt16();
			Reserved3 = reader.ReadInt16();
			Reserved4 = reader.ReadInt16();

			Reserved5 = reader.ReadInt16();
			Reserved6 = reader.ReadInt16();
			Reserved7 = reader.ReadInt16();

			// The checksum is only stored here; nothing in this method compares it with the data
			// read.
			CheckSum = reader.ReadUInt16();
		}

		/// <summary>
		/// Returns true only when every read in DecodeFunc succeeds. On an exception the fields
		/// assigned before the failure keep their new values, the error is logged and false is
		/// returned; the finally block runs in both cases and ends the batch.
		/// </summary>
		public override bool Decode(List<byte> buffer)
		{
			bool result = false;
			try
			{
				DecodeFunc(buffer);
				result = true;
			}
			catch (Exception ex)
			{
				Logger.AddError("Failed to decode TouchConfigMax11876P8: {0}", ex.Message);
			}
			finally
			{
				IsBatchUpdate = false;
				UpdateText();
			}
			return result;
		}

		/// <summary>
		/// Output starts at ConfigId; the six leading bytes that DecodeFunc drops are not written
		/// here. The sequence of writes must stay aligned with the reads in DecodeFunc.
		/// </summary>
		protected List<byte> EncodeFunc()
		{
			var writer = new ByteBufferWriter();

			writer.Write(ConfigId);
			writer.Write(TxCount);
			writer.Write(RxCount);

			writer.Write(FrameRateActive);
			writer.Write(FrameRateIdle);
			writer.Write(TouchRptMode);
			writer.Write(MaxFinger);

			foreach (var item in TxArray)
			{
				// The byte cast keeps only the low eight bits of each channel Number, matching the
				// single byte DecodeFunc reads per channel.
				writer.Write((byte)item.Number);
			}

			foreach (var item in RxArray)
			{
				writer.Write((byte)item.Number);
			}

			foreach (var item in DiscreteButtons)
			{
				// Button numbers are written at their full width, matching the 16-bit reads in
				// DecodeFunc.
				writer.Write(item.Number);
			}

			writer.Write(Range.X);
			writer.Write(Range.Y);

			// This must mirror the decode packing exactly. ThresholdMovement1 goes in the high
			// nibble and MtoFramesApplied in the low one. Only the low 4 bits of MtoFramesApplied
			// are kept, so they never overlap the other field. For example, MtoFramesApplied 100
			// (0x64) with ThresholdMovement1 1 encodes as 0x14.
			var threshold = ThresholdMovement1;
			threshold = (byte)(threshold << 4 | (MtoFramesApplied & 15));
			writer.Write(threshold);
			writer.Write(ThresholdMovement0);

			writer.Write(Sensitivity);
			writer.Write(DefaultPowerMode);
			writer.Write(IdleOut);

			writer.Write(Frequency.DefaultScan);
			writer.Write(Frequency.BackUp);
			writer.Write(Frequency.SecondBackUp);

			writer.Write(SensitivityThreshold.Normal);
			writer.Write(SensitivityThreshold.High);

			writer.Write(MetalTraceCompensation.Value);
			// Reverses the split in DecodeFunc: a noise threshold of 3 and FreqRatio 1 give 3 << 2
			// | 1 = 13 (0x0D). The byte cast keeps the low eight bits, so a noise threshold above
			// 63 loses its top bits.
			var hop = FrequencyHopNoiseThreshold;
			hop = (byte)(hop << 2 | FreqRatio);
			writer.Write(hop);
			writer.Write(TrackingThreshold);
			writer.Write(FrequencyHopInterval);

			writer.Write(ButtonsPressedThreshold);
			writer.Write(ButtonsReleaseThreshold);

			writer.Write(CustomerInfo0);
			writer.Write(CustomerInfo1);
			writer.Write(Reserved1);
			writer.Write(Reserved2);
			writer.Write(Reserved3);
			writer.Write(Reserved4);

			writer.Write(Reserved5);
			writer.Write(Reserved6);
			writer.Write(Reserved7);

			// The checksum covers every byte written so far and is computed before it is appended;
			// it is also stored in CheckSum, so encoding changes that property.
			var buffer = writer.Buffer;
			CheckSum = XMatrix.CalculateChecksum(buffer);
			writer.Write(CheckSum);
			return writer.Buffer;
		}

		/// <summary>
		/// Returns null instead of throwing when encoding fails, so callers must check the result
		/// before sending it.
		/// </summary>
		public override List<byte> Encode()
		{
			try
			{
				return EncodeFunc();
			}
			catch (Exception ex)
			{
				Logger.AddError("Failed to encode TouchConfigMax11876P8: {0}", ex.Message);
				return null;
			}
		}

		/// <summary>
		/// The base part is always cloned; these fields and RefConfig are copied only when config
		/// is this type or derives from it, otherwise they keep their current values.
		/// </summary>
		public override void Clone(ConfigBase config)
		{
			try
			{
				IsBatchUpdate = true;
				base.Clone(config);

				var tcfg = config as TouchConfigMax11876P8;
				if (tcfg != null)
				{
					ThresholdMovement0 = tcfg.ThresholdMovement0;
					ThresholdMovement1 = tcfg.ThresholdMovement1;
					MtoFramesApplied = tcfg.MtoFramesApplied;
					FreqRatio = tcfg.FreqRatio;
					TrackingThreshold = tcfg.TrackingThreshold;
					FrequencyHopNoiseThreshold = tcfg.FrequencyHopNoiseThreshold;
					FrequencyHopInterval = tcfg.FrequencyHopInterval;
					ButtonsPressedThreshold = tcfg.ButtonsPressedThreshold;
					ButtonsReleaseThreshold = tcfg.ButtonsReleaseThreshold;
					CustomerInfo0 = tcfg.CustomerInfo0;
					CustomerInfo1 = tcfg.CustomerInfo1;
					Reserved1 = tcfg.Reserved1;
					Reserved2 = tcfg.Reserved2;
					Reserved3 = tcfg.Reserved3;
					Reserved4 = tcfg.Reserved4;
					Reserved5 = tcfg.Reserved5;
					Reserved6 = tcfg.Reserved6;
					Reserved7 = tcfg.Reserved7;

					RefConfig = tcfg;
				}
			}
			catch (Exception ex)
			{
				Logger.AddError("Failed to clone TouchConfigMax11876P8: {0}", ex.Message);
			}
			finally
			{
				IsBatchUpdate = false;
				UpdateText();
			}
		}

		/// <summary>
		/// Zeroes every field of this type after the base reset, so the result differs from a
		/// freshly constructed instance whose defaults are 1, 100, -1 and so on.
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
				FreqRatio = 0;
				TrackingThreshold = 0;
				FrequencyHopNoiseThreshold = 0;
				FrequencyHopInterval = 0;
				ButtonsPressedThreshold = 0;
				ButtonsReleaseThreshold = 0;
				CustomerInfo0 = 0;
				CustomerInfo1 = 0;
				Reserved1 = 0;
				Reserved2 = 0;
				Reserved3 = 0;
				Reserved4 = 0;
				Reserved5 = 0;
				Reserved6 = 0;
				Reserved7 = 0;
			}
			catch (Exception ex)
			{
				Logger.AddError("Failed to clear TouchConfigMax11876P8: {0}", ex.Message);
			}
			finally
			{
				IsBatchUpdate = false;
				UpdateText();
			}
		}

		/// <summary>
		/// Returns an empty string when every check passes, otherwise one newline-terminated
		/// message per failed check; the empty-configuration case returns its single message before
		/// any other check runs.
		/// </summary>
		public override string DataValidation()
		{
			// Drops the last four characters of Text, blanks every '0' and 'F' and trims; if
			// nothing remains, the configuration counts as empty. For example "00 FF 00 1A2B"
			// becomes "00 FF 00 " and then nothing. Remove throws if Text has fewer than four
			// characters.
			var groomedText = Text.Remove(Text.Length - 4, 4).Replace('0', ' ').Replace('F', ' ').Trim();
			if (string.IsNullOrEmpty(groomedText))
			{
				return "Touch Configuration: cannot be empty!";
			}

			var builder = new StringBuilder();
			if (TxCount > MaxTxCount)
			{
				builder.Append("TxCount value is invalid\n");
			}

			if (RxCount > MaxRxCount)
			{
				builder.Append("RxCount value is invalid\n");
			}

			if (FrameRateActive < 0 || FrameRateActive > 1000)
			{
				builder.Append("FrameRateActive value is invalid\n");
			}

			if (FrameRateIdle < 0 || FrameRateIdle > 1000)
			{
				builder.Append("FrameRateIdle value is invalid\n");
			}

			if (TouchRptMode > 2)
			{
				builder.Append("TouchRptMode value is invalid\n");
			}

			if (MaxFinger > 10)
			{
				builder.Append("MaxFinger value is invalid\n");
			}

			// A Number of 0xFF marks an unused entry and is skipped; the loop stops at the first
			// bad entry, so each array adds at most one message.
			for (int i = 0; i < TxArray.Count; i++)
			{
				if (TxArray[i].Number == 0xFF)
				{
					continue;
				}

				if (TxArray[i].Number < 0 || TxArray[i].Number >= MaxTxCount)
				{
					builder.Append("TxArray value is invalid\n");
					break;
				}
			}

			for (int i = 0; i < RxArray.Count; i++)
			{
				if (RxArray[i].Number == 0xFF)
				{
					continue;
				}

				if (RxArray[i].Number < 0 || RxArray[i].Number >= MaxRxCount)
				{
					builder.Append("RxArray value is invalid\n");
					break;
				}
			}

			for (int i = 0; i < DiscreteButtons.Count; i++)
			{
				// Splits the word into Tx and Rx bytes: 0x0203 gives Tx 2 and Rx 3, while -1 gives
				// 0xFF for both and is skipped as unused.
				var tx = (byte)(DiscreteButtons[i].Number >> 8);
				var rx = (byte)(DiscreteButtons[i].Number & 0xFF);

				if (tx == 0xFF || rx == 0xFF)
				{
					continue;
				}

				if (tx >= MaxTxCount || rx >= MaxRxCount)
				{
					builder.Append("DiscreteButtons value is invalid\n");
					break;
				}
			}

			// Accepts power modes 0 to 5.
			if (DefaultPowerMode >= 6)
			{
				builder.Append("DefaultPowerMode value is invalid\n");
			}

			// Each frequency must lie from 500 to 4000 inclusive.
			if (Frequency.DefaultScan <= 499 || Frequency.DefaultScan >= 4001)
			{
				builder.Append("DefaultScan value is invalid\n");
			}

			if (Frequency.BackUp <= 499 || Frequency.BackUp >= 4001)
			{
				builder.Append("BackUp frequency value is invalid\n");
			}

			if (Frequency.SecondBackUp <= 499 || Frequency.SecondBackUp >= 4001)
			{
				builder.Append("SecondBackUp frequency value is invalid\n");
			}

			return builder.ToString();
		}

		#endregion
	}

	#endregion

	#region TouchConfigMax11874P8

	/// <summary>
	/// Uses the same byte layout and inherits DecodeFunc and EncodeFunc, while its overrides repeat
	/// the parent's logic with casts to this type and their own log text.
	/// </summary>
	public class TouchConfigMax11874P8 : TouchConfigMax11876P8
	{
		#region Public properties

		/// <summary>
		/// The new keyword hides the parent's RefConfig; code holding this object as the parent
		/// type reaches the parent getter, which reads the same _refConfig field.
		/// </summary>
		[XmlIgnore]
		public new TouchConfigMax11874P8 RefConfig
		{
			get
			{
				return _refConfig as TouchConfigMax11874P8;
			}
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

		/// <summary>
		/// Repeats the parent's list construction and event wiring without calling the parent Init,
		/// so changes to one copy are not picked up by the other.
		/// </summary>
		public override void Init()
		{
			List<Channels> txArray = new List<Channels>();
			for (byte i = 0; i < MaxTxCount; i++)
			{
				txArray.Add(new Channels { Channel = i });
			}

			TxArray = txArray;

			List<Channels> rxArray = new List<Channels>();

			for (byte i = 0; i < MaxRxCount; i++)
			{
				rxArray.Add(new Channels { Channel = i });
			}

			RxArray = rxArray;

			List<Channels> discreteButtons = new List<Channels>();

			for (byte i = 0; i < 4; i++)
			{
				discreteButtons.Add(new Channels { Channel = i });
			}

			DiscreteButtons = discreteButtons;

			foreach (var item in RxArray)
			{
				item.PropertyChanged += (o, e) => UpdateText();
			}

			foreach (var item in TxArray)
			{
				item.PropertyChanged += (o, e) => UpdateText();
			}

			foreach (var item in DiscreteButtons)
			{
				item.PropertyChanged += (o, e) => UpdateText();
			}

			Frequency.PropertyChanged += (o, e) => UpdateText();
			MetalTraceCompensation.PropertyChanged += (o, e) => UpdateText();
			Range.PropertyChanged += (o, e) => UpdateText();
			SensitivityThreshold.PropertyChanged += (o, e) => UpdateText();
		}

		/// <summary>
		/// base.SetReference here is the parent's override, which already stores config through the
		/// parent RefConfig; this call stores it again, or null when config is not of this type.
		/// </summary>
		public override void SetReference(ConfigBase config)
		{
			base.SetReference(config);
			RefConfig = config as TouchConfigMax11874P8;
		}

		public override bool Decode(List<byte> buffer)
		{
			bool result = false;
			try
			{
				DecodeFunc(buffer);
				result = true;
			}
			catch (Exception ex)
			{
				Logger.AddError("Failed to decode TouchConfigMax11874P8: {0}", ex.Message);
			}
			finally
			{
				IsBatchUpdate = false;
				UpdateText();
			}
			return result;
		}

		public override List<byte> Encode()
		{
			try
			{
				return EncodeFunc();
			}
			catch (Exception ex)
			{
				Logger.AddError("Failed to encode TouchConfigMax11874P8: {0}", ex.Message);
				return null;
			}
		}

		/// <summary>
		/// base.Clone here is the parent's Clone, which already copies these fields when config is
		/// of this type and ends by clearing IsBatchUpdate and calling UpdateText. The assignments
		/// below then find equal values and return early.
		/// </summary>
		public override void Clone(ConfigBase config)
		{
			try
			{
				IsBatchUpdate = true;
				base.Clone(config);

				var tcfg = config as TouchConfigMax11874P8;
				if (tcfg != null)
				{
					ThresholdMovement0 = tcfg.ThresholdMovement0;
					ThresholdMovement1 = tcfg.ThresholdMovement1;
					MtoFramesApplied = tcfg.MtoFramesApplied;
					FreqRatio = tcfg.FreqRatio;
					TrackingThreshold = tcfg.TrackingThreshold;
					FrequencyHopNoiseThreshold = tcfg.FrequencyHopNoiseThreshold;
					FrequencyHopInterval = tcfg.FrequencyHopInterval;
					ButtonsPressedThreshold = tcfg.ButtonsPressedThreshold;
					ButtonsReleaseThreshold = tcfg.ButtonsReleaseThreshold;
					CustomerInfo0 = tcfg.CustomerInfo0;
					CustomerInfo1 = tcfg.CustomerInfo1;
					Reserved1 = tcfg.Reserved1;
					Reserved2 = tcfg.Reserved2;
					Reserved3 = tcfg.Reserved3;
					Reserved4 = tcfg.Reserved4;
					Reserved5 = tcfg.Reserved5;
					Reserved6 = tcfg.Reserved6;
					Reserved7 = tcfg.Reserved7;

					RefConfig = tcfg;
				}
			}
			catch (Exception ex)
			{
				Logger.AddError("Failed to clone TouchConfigMax11874P8: {0}", ex.Message);
			}
			finally
			{
				IsBatchUpdate = false;
				UpdateText();
			}
		}

		/// <summary>
		/// base.Clear is the parent's Clear, which already zeroes these fields and runs its own
		/// finally block, so the assignments below find zeros and return early.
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
				FreqRatio = 0;
				TrackingThreshold = 0;
				FrequencyHopNoiseThreshold = 0;
				FrequencyHopInterval = 0;
				ButtonsPressedThreshold = 0;
				ButtonsReleaseThreshold = 0;
				CustomerInfo0 = 0;
				CustomerInfo1 = 0;
				Reserved1 = 0;
				Reserved2 = 0;
				Reserved3 = 0;
				Reserved4 = 0;
				Reserved5 = 0;
				Reserved6 = 0;
				Reserved7 = 0;
			}
			catch (Exception ex)
			{
				Logger.AddError("Failed to clear TouchConfigMax11874P8: {0}", ex.Message);
			}
			finally
			{
				IsBatchUpdate = false;
				UpdateText();
			}
		}

		/// <summary>
		/// Applies exactly the parent's checks and messages, including the same four-character trim
		/// of Text and the same frequency window.
		/// </summary>
		public override string DataValidation()
		{
			var groomedText = Text.Remove(Text.Length - 4, 4).Replace('0', ' ').Replace('F', ' ').Trim();
			if (string.IsNullOrEmpty(groomedText))
			{
				return "Touch Configuration: cannot be empty!";
			}

			var builder = new StringBuilder();
			if (TxCount > MaxTxCount)
			{
				builder.Append("TxCount value is invalid\n");
			}

			if (RxCount > MaxRxCount)
			{
				builder.Append("RxCount value is invalid\n");
			}

			if (FrameRateActive < 0 || FrameRateActive > 1000)
			{
				builder.Append("FrameRateActive value is invalid\n");
			}

			if (FrameRateIdle < 0 || FrameRateIdle > 1000)
			{
				builder.Append("FrameRateIdle value is invalid\n");
			}

			if (TouchRptMode > 2)
			{
				builder.Append("TouchRptMode value is invalid\n");
			}

			if (MaxFinger > 10)
			{
				builder.Append("MaxFinger value is invalid\n");
			}

			for (int i = 0; i < TxArray.Count; i++)
			{
				if (TxArray[i].Number == 0xFF)
				{
					continue;
				}

				if (TxArray[i].Number < 0 || TxArray[i].Number >= MaxTxCount)
				{
					builder.Append("TxArray value is invalid\n");
					break;
				}
			}

			for (int i = 0; i < RxArray.Count; i++)
			{
				if (RxArray[i].Number == 0xFF)
				{
					continue;
				}

				if (RxArray[i].Number < 0 || RxArray[i].Number >= MaxRxCount)
				{
					builder.Append("RxArray value is invalid\n");
					break;
				}
			}

			for (int i = 0; i < DiscreteButtons.Count; i++)
			{
				var tx = (byte)(DiscreteButtons[i].Number >> 8);
				var rx = (byte)(DiscreteButtons[i].Number & 0xFF);

				if (tx == 0xFF || rx == 0xFF)
				{
					continue;
				}

				if (tx >= MaxTxCount || rx >= MaxRxCount)
				{
					builder.Append("DiscreteButtons value is invalid\n");
					break;
				}
			}

			if (DefaultPowerMode >= 6)
			{
				builder.Append("DefaultPowerMode value is invalid\n");
			}

			if (Frequency.DefaultScan <= 499 || Frequency.DefaultScan >= 4001)
			{
				builder.Append("DefaultScan value is invalid\n");
			}

			if (Frequency.BackUp <= 499 || Frequency.BackUp >= 4001)
			{
				builder.Append("BackUp frequency value is invalid\n");
			}

			if (Frequency.SecondBackUp <= 499 || Frequency.SecondBackUp >= 4001)
			{
				builder.Append("SecondBackUp frequency value is invalid\n");
			}

			return builder.ToString();
		}

		#endregion
	}

	#endregion
}
