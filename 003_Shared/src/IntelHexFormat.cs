/*
 * Parses Intel HEX lines into records and indexes each data byte's address to its record and
 * position, so a segment can be overwritten in place with checksums recomputed and then written
 * back as text. LoadFromXml must run first, since it fills the index that SetSegmentBytes reads.
 * Extended linear addresses carry from line to line through a ref string passed to Parse.
 */
using ChipProgrammers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;


namespace Shared
{
	public class IntelHexFile
	{
		List<IntelHexRecord> Records { get; set; }
		
		public string ExtLinAddStr { get; set; }

		/// <summary>
		/// Maps each data address to the record holding it and the byte's index in that record's
		/// Data; it is filled only by LoadFromXml, through AddToMap.
		/// </summary>
		Dictionary<int, KeyValuePair<IntelHexRecord, int>> Map;

		public IntelHexFile()
		{
			ExtLinAddStr = "0000";
			Records = new List<IntelHexRecord>();
			Map = new Dictionary<int, KeyValuePair<IntelHexRecord, int>>();
		}

		public void SaveHexFile(string path)
		{
			List<string> list = new List<string>();

			foreach (IntelHexRecord record in this.Records)
			{
				list.Add(record.Text);
			}

			File.WriteAllLines(path, list);
		}

		public void GetHex(byte[] flashBytes, out int firstAddress, out int lastAddress)
		{
			StringBuilder builder = new StringBuilder();

			foreach (IntelHexRecord record in this.Records)
			{
				builder.AppendLine(record.Text);
			}

			using(TextReader reader = new StringReader(builder.ToString()))
			{
				// The records are rendered back to text, one per line, and handed as a reader to
				// FLH.LoadHexStream together with flashBytes and the two out values.
				FLH.LoadHexStream(reader, flashBytes, out firstAddress, out lastAddress);
			}
		}

		public void LoadFromXml(string xml)
		{
			StringReader reader = new StringReader(xml);

			// Prefix for record addresses, updated by Parse when an extended linear address record
			// is read; it starts two characters long, so '00' + '0100' still parses.
			string extLinStr = "00";

			try
			{
				this.Records.Clear();
				this.Map.Clear();

				while (reader.Peek() != -1)
				{
					string datastr = reader.ReadLine();

					if (!string.IsNullOrWhiteSpace(datastr))
					{
						var rec = new IntelHexRecord();
						if (!rec.Parse(datastr, ref extLinStr))
						{
							throw new FormatException("Invalid hex record: " + datastr);
						}
						this.Records.Add(rec);

						if (rec.IsData)
						{
							rec.AddToMap(this.Map);
						}
					}
				}
			}
			catch (Exception e)
			{
				// A duplicate address, a short line or a record Parse rejects throws; the error is logged, loading stops,
				// the records read so far are kept, and the caller gets the error.
				Logger.AddError("Failed to parse hex file: {0}", e.Message);
				throw;
			}
			finally
			{
				reader.Close();
			}
		}

		public void SetSegmentBytes(AddressesSegment seg, IList<byte> bytes)
		{
			if (bytes.IsNullOrEmpty())
			{
				throw new Exception("data cannot be null");
			}

			if (bytes.Count != seg.Length)
			{
				throw new Exception("data size mismatch");
			}

			Dictionary<int, IntelHexRecord> recMap = new Dictionary<int, IntelHexRecord>();

			// Every address in the segment must already be in Map, or the lookup throws
			// KeyNotFoundException partway, leaving earlier bytes written. Example: Start 0x0100
			// and Length 4 write bytes[0..3] at 0x0100 to 0x0103, into whichever records cover
			// them.
			for (int i = 0; i < seg.Length; i++)
			{
				int address = seg.Start + i;

				var reco = this.Map[address];

				IntelHexRecord record = reco.Key;
				int ind = reco.Value;

				record.Data[ind] = bytes[i];

				// Records are collected by Address, so a record spanning several segment bytes
				// gets its checksum recomputed once, after all its bytes have changed.
				if (!recMap.ContainsKey(record.Address))
				{
					recMap.Add(record.Address, record);
				}
			}

			foreach (var rec_kvp in recMap)
			{
				var rec = rec_kvp.Value;

				rec.ComputeCheckSum();
			}
		}
	}

	public class IntelHexRecord
	{
		/// <summary>
		///  ex. '13' => decimal 19.
		/// </summary>
		public byte Length { get; set; }

		/// <summary>
		///  ex. '0100'
		/// </summary>
		public ushort Address { get; set; }

		/// <summary>
		///  ex. '05' (Start Linear Address)
		/// </summary>
		public IntelHexRecordTypes Type { get; set; }

		public List<byte> Data { get; set; }

		public byte CheckSum { get; set; }
		
		public int LastAddress
		{
			/// <summary>
			///  ex. '0100' + '13' - 1 => '0112'
			/// </summary>
			get { return Address + Length - 1; }
		}

		public string DataString
		{
			get
			{
				return Data.ToArray().ByteArrayToHexStr();
			}
		}

		public string Text
		{
			get
			{
				string str1 = ":" + Bytes.ByteArrayToHexStr();

				return str1;
			}
		}

		public bool IsData
		{
			get { return this.Type == IntelHexRecordTypes.Data; }
		}

		public override string ToString()
		{
			return this.Text;
		}

		public byte[] Bytes
		{
			get
			{
				var list = new List<byte>();
				list.Add(this.Length);
				byte[] b1 = BitConverter.GetBytes(this.Address);
				// BitConverter gives the bytes in machine order, low first on little-endian hosts
				// such as Windows; reversing puts the high byte first, so 0x0100 becomes 01 00.
				list.AddRange(b1.Reverse());
				list.Add((byte)this.Type);
				list.AddRange(this.Data);
				list.Add(this.CheckSum);

				return list.ToArray();
			}
		}

		public byte[] BytesWithoutCheckSum
		{
			get
			{
				var list = new List<byte>();
				list.Add(this.Length);
				byte[] b1 = BitConverter.GetBytes(this.Address);
				list.AddRange(b1.Reverse());
				list.Add((byte)this.Type);
				list.AddRange(this.Data);
				// Checksum is not computed yet.

				return list.ToArray();
			}
		}

		public IntelHexRecord()
		{
			Data = new List<byte>();
		}

		/// <summary>
		///  ex. ':020000040000fa'
		/// </summary>
		public bool Parse(string dataString, ref string extLinAddStr)
		{
			if(dataString[0] != ':')
			{
				// record is not started correctly
				return false;
			}

			string str1 = dataString.Substring(1, 2);

			byte lenByte;
			if(!byte.TryParse(str1, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out lenByte))
			{
				return false;
			}

			this.Length = lenByte;


			// After an extended linear address record the prefix is four characters, so '0000' +
			// '0100' parses but '0001' + '0100' exceeds ushort and Parse returns false; only
			// addresses below 0x10000 are accepted.
			string str2 = extLinAddStr + dataString.Substring(3, 4);

			ushort addrshrt;
			if(!ushort.TryParse(str2, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out addrshrt))
			{
				// Address is long (8 characters)
				return false;
			}

			this.Address = addrshrt;


			string typstr = dataString.Substring(7, 2);

			byte typByt;
			if(!byte.TryParse(typstr, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out typByt))
			{
				return false;
			}

			this.Type = (IntelHexRecordTypes)typByt;
			
			for(int i = 0; i <= lenByte - 1; i++)
			{
				string bytstr = dataString.Substring(9 + i * 2, 2);

				byte datByt;
				if(byte.TryParse(bytstr, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out datByt))
				{
					this.Data.Add(datByt);
					addrshrt++;
				}
			}

			// The checksum follows the data: for ':020000040000fa', Length 2 gives index 8 + 4 + 1
			// = 13, which holds the 'fa'.
			int chksumCharInd = 8 + this.Length * 2 + 1;

			string chkstr = dataString.Substring(chksumCharInd, 2);

			byte chkByt;
			if(!byte.TryParse(chkstr, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out chkByt))
			{
				return false;
			}

			this.CheckSum = chkByt;


			switch (Type)
			{
				case IntelHexRecordTypes.ExtendedLinearAddress:
					// The four hex digits of this record's data become the address prefix for
					// later records in the same load.
					extLinAddStr = dataString.Substring(9, 4);
					break;
				case IntelHexRecordTypes.Data:
					break;
				case IntelHexRecordTypes.EndOfFile:
					break;
				case IntelHexRecordTypes.ExtendedSegmentAddress:
					break;
				case IntelHexRecordTypes.StartSegmentAddress:
					break;
				case IntelHexRecordTypes.StartLinearAddress:
					break;

			}

			return true;
		}

		public void AddToMap(Dictionary<int, KeyValuePair<IntelHexRecord, int>> map)
		{
			for (int i = 0; i < this.Length; i++)
			{
				int address = this.Address + i;

				// Dictionary.Add throws ArgumentException if another record has already claimed
				// the address.
				map.Add(address, new KeyValuePair<IntelHexRecord, int>(this, i));
			}
		}

		public void ComputeCheckSum()
		{
			this.CheckSum = ComputeCheckSum(this.BytesWithoutCheckSum);
		}

		public static byte ComputeCheckSum(IList<byte> bytes)
		{
			int ichk = bytes.ComputeByteCheckSum();
			// 1 + ~x is -x in two's complement, so the low byte of the negation is returned: ichk
			// 0x06 gives -6, which casts to 0xFA.
			byte chk = (byte)(0x01 + ~ichk);
			return chk;
		}
	}
}
