/*
 * Models one typed configuration parameter: the top byte of a 32-bit type-and-ID word selects the
 * data type, the low 24 bits are the ID, and the raw value is kept as a byte array. Map and array
 * entries are parsed at construction into nested ConfigEntry children, and GetBuf serializes them
 * back into the same record layout, so a tree can be read, edited through the Value string, and
 * written out again. Edits go through SetValue, which encodes the string for the entry's type,
 * swaps the byte array only on a real change and marks the entry modified. IsModified and Refresh
 * then raise ParamDirty and ParamChanged for listeners, and every constructor calls
 * ConfigParser.GetEntryInfo to fill in the descriptive properties.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.ComponentModel;
using Shared;

namespace TouchController
{
    public class ConfigEntry : Model
    {
        /// <summary>
        /// Top byte is the DataType code and the low 24 bits are the entry ID; e.g. 0x07000010 is a
        /// string entry with ID 16.
        /// </summary>
        private uint mTypeAndID;
        /// <summary>
        /// Raw value bytes for leaf entries; null for entries built from a child list, whose bytes
        /// GetBuf builds from the children instead.
        /// </summary>
        private byte[] mBuf;
        /// <summary>
        /// Child entries for map and array types; null for leaf entries, which ChildCount then
        /// reports as zero.
        /// </summary>
        private List<ConfigEntry> mEntryList;
        private int mnGroupOrderMajor = 0;
        private int mnGroupOrderMinor = 0;
        /// <summary>
        /// Changed only through IsModified so that its notifications fire; SetValue turns it on,
        /// but nothing in this class turns it off.
        /// </summary>
        private bool mbModified = false;
        private bool mbAuto = false;

        /// <summary>
        /// Raised by Refresh whenever the entry is marked modified, not only when the latest value
        /// differs.
        /// </summary>
        public event EventHandler ParamChanged;
        /// <summary>
        /// Raised by the IsModified setter each time the flag flips, in either direction.
        /// </summary>
        public event EventHandler ParamDirty;

        /// <summary>
        /// Builds a container from an existing child list; the list is stored by reference, so
        /// later changes to it show up in Items, ChildCount and GetBuf.
        /// </summary>
        public ConfigEntry(uint typeAndID, uint subPacketID, List<ConfigEntry> list, bool isTunable = false, int permission = 255, bool arrayElement = false)
        {
            mEntryList = list;
            mTypeAndID = typeAndID;
            this.SubPacketID = subPacketID;
            mBuf = null;
            this.IsArrayElement = arrayElement;
            ConfigParser.GetEntryInfo(this, isTunable, permission);
        }

        /// <summary>
        /// Same as the overload below, but discards the parse result, so the caller is not told
        /// about a malformed nested buffer.
        /// </summary>
        public ConfigEntry(uint typeAndID, uint subPacketID, byte[] buf, bool isTunable = false, int permission = 255, bool arrayElement = false)
        {
            ParseResult result;
            InitFromBuf(typeAndID, subPacketID, buf, out result, isTunable, permission, arrayElement);
        }

        public ConfigEntry(uint typeAndID, uint subPacketID, byte[] buf, out ParseResult result, bool isTunable = false, int permission = 255, bool arrayElement = false)
        {
            InitFromBuf(typeAndID, subPacketID, buf, out result, isTunable, permission, arrayElement );
        }

        public ConfigEntry Clone()
        {
            // Round-trips through GetBuf, so a container clone re-parses freshly serialized
            // children and gets its own child objects. A leaf clone starts with the same byte
            // array, but because SetValue replaces mBuf rather than writing into it, edits on one
            // never show in the other. The clone's modified flag starts false.
            ConfigEntry entry = new ConfigEntry(this.mTypeAndID, this.SubPacketID, this.GetBuf(), this.IsTunable, this.Permission, this.IsArrayElement);
            return entry;
        }

        private void InitFromBuf(uint typeAndID, uint subPacketID, byte[] buf, out ParseResult result, bool isTunable = false, int permission = 255, bool arrayElement = false)
        {
            // Stays Success unless a header length is below 8 or a child reports a non-Success
            // result.
            result = ParseResult.Success;
            mTypeAndID = typeAndID;
            mBuf = buf;
            this.SubPacketID = subPacketID;
            this.IsArrayElement = arrayElement;

            // Runs before the children are parsed, so whatever IsTunable, Permission and
            // Description this entry holds afterwards is what the children below inherit.
            ConfigParser.GetEntryInfo(this, isTunable, permission);

            // init list of nested groups if this entry containes any.
            if ((typeAndID >> 24) == 8 || (typeAndID >> 24) == 9)
            {
                MemoryStream ms = new MemoryStream(buf);
                BinaryReader br = new BinaryReader(ms);
                // Bytes still to consume; each record subtracts its full header-inclusive length,
                // and the loop stops once this reaches zero or below.
                int len = buf.Length;

                mEntryList = new List<ConfigEntry>();
                // Array children get consecutive index names starting at "0"; map children keep
                // whatever name GetEntryInfo gives them.
                uint arrIndex = 0;
                while (len > 0)
                {
                    byte[] buffer = null;

                    // Each child record is a 4-byte type-and-ID, then a 4-byte total length that
                    // includes these 8 header bytes, then the payload; e.g. length 12 means a
                    // 4-byte payload, and len drops by 12.
                    uint tyidConf = br.ReadUInt32();
                    int length = br.ReadInt32();
                    // A length under 8 cannot cover its own header, so parsing stops with Error;
                    // children read so far are kept.
                    if (length < 8)
                    {
                        result = ParseResult.Error;
                        break;
                    }

                    buffer = br.ReadBytes(length - 8);
                    ConfigEntry nestedEntry;
                    ParseResult nestEntryResult;

                    // Array elements are flagged as such, named by position and given the array's
                    // description.
                    if ((typeAndID >> 24)== 9)
                    {
                        nestedEntry = new ConfigEntry(tyidConf, subPacketID, buffer, out nestEntryResult, this.IsTunable, this.Permission, true);
                        nestedEntry.Name = arrIndex.ToString();
                        nestedEntry.Description = this.Description;
                        arrIndex++;
                    }
                    else
                    {
                        nestedEntry = new ConfigEntry(tyidConf, subPacketID, buffer, out nestEntryResult, this.IsTunable, this.Permission, false);
                    }
                    // The child is added before its result is checked, so a child that failed to
                    // parse still appears in Items.
                    mEntryList.Add(nestedEntry);

                    // Non-Success results are passed up as this entry's result, but only Error
                    // stops the loop. Any other non-Success value lets the remaining records be
                    // read, and a later failure overwrites an earlier one.
                    if (ParseResult.Success != nestEntryResult)
                    {
                        result = nestEntryResult;
                        if (ParseResult.Error == nestEntryResult) break;
                    }
                    len -= length;
                }
            }
        }

        public bool IsArrayElement
        {
            get;
            set;
        }

        public string Description
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        public uint SubPacketID
        {
            get;
            set;
        }

        public string DisplayName
        {
            get
            {
                // Appends the auto tag only while mbAuto is set and the entry has not been
                // modified.
                if(mbAuto && !mbModified)
                {
                    return Name + " <auto>";
                }
                else
                {
                    return Name;
                }
            }
        }

        public string Type
        {
            get
            {
                // Type code is the top byte; e.g. 0x05000102 >> 24 is 5, which is shown as
                // "float". Codes outside the enum are reported with their number.
                uint dataType = (mTypeAndID >> 24);
                switch (dataType)
                {
                    case (uint)HilConstants.DataType.TY_BINARY: return "binary blob";
                    case (uint)HilConstants.DataType.TY_UINT32: return "uint32";
                    case (uint)HilConstants.DataType.TY_INT32: return "int32";
                    case (uint)HilConstants.DataType.TY_UINT16: return "uint16";
                    case (uint)HilConstants.DataType.TY_INT16: return "int16";
                    case (uint)HilConstants.DataType.TY_FLOAT: return "float";
                    case (uint)HilConstants.DataType.TY_BOOLEAN: return "boolean";
                    case (uint)HilConstants.DataType.TY_STRING: return "string";
                    case (uint)HilConstants.DataType.TY_MAP: return "map";
                    case (uint)HilConstants.DataType.TY_ARRAY: return "array";
                    case (uint)HilConstants.DataType.TY_UINT8: return "uint8";
                    case (uint)HilConstants.DataType.TY_INT8: return "int8";
                    case (uint)HilConstants.DataType.TY_DOUBLE: return "double";
                    default: return "unknown type: " + (mTypeAndID >> 24).ToString();
                }
            }
        }

        public string Group
        {
            get;
            set;
        }

        public int GroupOrderMajor
        {
            get
            {
                return mnGroupOrderMajor;
            }
        }

        public int GroupOrderMinor
        {
            get
            {
                return mnGroupOrderMinor;   
            }
        }

        public int ValueSpecial
        {
            get
            {
                // Only entries whose low 24-bit ID is 258 or 259 return their first four bytes as
                // an Int32; every other entry yields -1, whatever its type.
                if (258 != (mTypeAndID&0xffffff) && 259 != (mTypeAndID & 0xffffff))
                    return -1;

                return BitConverter.ToInt32(mBuf, 0);
            }
        }

        /// <summary>
        /// These helpers only test that the text parses for the target type under the current
        /// culture, so SetValue can reject out-of-range text before converting; e.g. "70000" fails
        /// IsUInt16.
        /// </summary>
        private bool IsUInt32(string val)
        {
            UInt32 result;
            return UInt32.TryParse(val, out result);
        }

        private bool IsInt32(string val)
        {
            int result;
            return Int32.TryParse(val, out result);
        }

        private bool IsUInt16(string val)
        {
            UInt16 result;
            return UInt16.TryParse(val, out result);
        }

        private bool IsInt16(string val)
        {
            Int16 result;
            return Int16.TryParse(val, out result);
        }

        private bool IsUInt8(string val)
        {
            byte result;
            return byte.TryParse(val, out result);
        }

        private bool IsInt8(string val)
        {
            sbyte result;
            return sbyte.TryParse(val, out result); 
        }

        private bool IsDouble(string val)
        {
            double result;
            return double.TryParse(val, out result);
        }

        private bool IsSingle(string val)
        {
            float result;
            return float.TryParse(val, out result);
        }

        private bool IsBoolean(string val)
        {
            bool result;
            return bool.TryParse(val, out result);
        }

        public string Value 
        {
            get
            {
                // Decodes mBuf according to the type byte; string concatenation formats the
                // numbers with the current culture.
                uint dataType = (mTypeAndID >> 24);
                switch (dataType)
                {
                    // Binary blobs are shown as UTF-8 text just like strings, though SetValue
                    // never writes them.
                    case (uint)HilConstants.DataType.TY_BINARY:
                        return System.Text.Encoding.UTF8.GetString(mBuf);
                    case (uint)HilConstants.DataType.TY_STRING:
                        return System.Text.Encoding.UTF8.GetString(mBuf);
                    case (uint)HilConstants.DataType.TY_UINT32:
                        uint buf = BitConverter.ToUInt32(mBuf, 0);
                        return "" + buf;
                    case (uint)HilConstants.DataType.TY_INT32:
                        int int32 = BitConverter.ToInt32(mBuf, 0);
                        return "" + int32;
                    case (uint)HilConstants.DataType.TY_UINT16:
                        ushort uint16 = BitConverter.ToUInt16(mBuf, 0);
                        return "" + uint16;
                    case (uint)HilConstants.DataType.TY_INT16:
                        short int16 = BitConverter.ToInt16(mBuf, 0);
                        return "" + int16;
                    case (uint)HilConstants.DataType.TY_FLOAT:
                        float single = BitConverter.ToSingle(mBuf, 0);
                        return "" + single;
                    case (uint)HilConstants.DataType.TY_DOUBLE:
                        double dbl = BitConverter.ToDouble(mBuf, 0);
                        return "" + dbl;
                    case (uint)HilConstants.DataType.TY_BOOLEAN:
                        bool b = BitConverter.ToBoolean(mBuf, 0);
                        return "" + b;
                    // Containers return only their type word; their content is reached through
                    // Items.
                    case (uint)HilConstants.DataType.TY_MAP:
                        return "map";
                    case (uint)HilConstants.DataType.TY_ARRAY:
                        return "array";
                    case (uint)HilConstants.DataType.TY_UINT8:
                        return "" + mBuf[0];
                    // The single byte is reinterpreted as signed, so a stored 0xFF shows as -1.
                    case (uint)HilConstants.DataType.TY_INT8:
                        sbyte ub = (sbyte)mBuf[0];
                        return "" + ub;
                    default:
                        return "unknown type: " + (mTypeAndID >> 24).ToString();
                }
            }
            // Calling Refresh after SetValue means ParamChanged fires on every assignment once the
            // entry is modified, even when this assignment left the bytes unchanged.
            set
            {
                SetValue(value);
                Refresh();
            }
        }

        /// <summary>
        /// Encodes the text with the conversion the Value getter decodes with. Text that fails to
        /// parse is silently ignored, and mBuf is replaced only when the new bytes differ, which is
        /// what sets IsModified. Binary, map, array and unknown types are left unchanged.
        /// </summary>
        public void SetValue(string value)
        {
            byte[] valueAsBytes;
            switch (mTypeAndID >> 24)
            {
                case (uint)HilConstants.DataType.TY_UINT32:
                    if (IsUInt32(value))
                    {
                        // BitConverter.GetBytes gives the 4-byte form that BitConverter.ToUInt32
                        // reads back in the getter.
                        valueAsBytes = BitConverter.GetBytes(Convert.ToUInt32(value));
                        if (!CompareBytes(valueAsBytes, mBuf))
                        {
                            IsModified = true;
                            mBuf = valueAsBytes;
                        }
                    }
                    break;
                case (uint)HilConstants.DataType.TY_INT32:
                    if (IsInt32(value))
                    {
                        valueAsBytes = BitConverter.GetBytes(Convert.ToInt32(value));
                        if (!CompareBytes(valueAsBytes, mBuf))
                        {
                            IsModified = true;
                            mBuf = valueAsBytes;
                        }
                    }
                    break;
                case (uint)HilConstants.DataType.TY_UINT16:
                    if (IsUInt16(value))
                    {
                        valueAsBytes = BitConverter.GetBytes(Convert.ToUInt16(value));
                        if (!CompareBytes(valueAsBytes, mBuf))
                        {
                            IsModified = true;
                            mBuf = valueAsBytes;
                        }
                    }
                    break;
                case (uint)HilConstants.DataType.TY_INT16:
                    if (IsInt16(value))
                    {
                        valueAsBytes = BitConverter.GetBytes(Convert.ToInt16(value));
                        if (!CompareBytes(valueAsBytes, mBuf))
                        {
                            IsModified = true;
                            mBuf = valueAsBytes;
                        }
                    }
                    break;
                case (uint)HilConstants.DataType.TY_FLOAT:
                    if (IsSingle(value))
                    {
                        valueAsBytes = BitConverter.GetBytes(Convert.ToSingle(value));
                        if (!CompareBytes(valueAsBytes, mBuf))
                        {
                            IsModified = true;
                            mBuf = valueAsBytes;
                        }
                    }
                    break;
                case (uint)HilConstants.DataType.TY_DOUBLE:
                    if (IsDouble(value))
                    {
                        valueAsBytes = BitConverter.GetBytes(Convert.ToDouble(value));
                        if (!CompareBytes(valueAsBytes, mBuf))
                        {
                            IsModified = true;
                            mBuf = valueAsBytes;
                        }
                    }
                    break;
                case (uint)HilConstants.DataType.TY_BOOLEAN:
                    if (IsBoolean(value))
                    {
                        valueAsBytes = BitConverter.GetBytes(Convert.ToBoolean(value));
                        if (!CompareBytes(valueAsBytes, mBuf))
                        {
                            IsModified = true;
                            mBuf = valueAsBytes;
                        }
                    }
                    break;
                case (uint)HilConstants.DataType.TY_STRING:
                    // Strings get no parse check, and the byte length follows UTF-8; e.g. "é"
                    // becomes 2 bytes. CompareBytes treats a length change as a difference.
                    valueAsBytes = System.Text.Encoding.UTF8.GetBytes(value);
                    if (!CompareBytes(valueAsBytes, mBuf))
                    {
                        IsModified = true;
                        mBuf = valueAsBytes;
                    }
                    break;
                case (uint)HilConstants.DataType.TY_UINT8:
                    if (IsUInt8(value))
                    {
                        valueAsBytes = new byte[1];
                        valueAsBytes[0] = byte.Parse(value);
                        if (!CompareBytes(valueAsBytes, mBuf))
                        {
                            IsModified = true;
                            mBuf = valueAsBytes;
                        }
                    }
                    break;
                case (uint)HilConstants.DataType.TY_INT8:
                    if (IsInt8(value))
                    {
                        valueAsBytes = new byte[1];
                        // Negative values are stored as their two's-complement byte; e.g. -1
                        // becomes 0xFF.
                        valueAsBytes[0] = (byte)sbyte.Parse(value);
                        if (!CompareBytes(valueAsBytes, mBuf))
                        {
                            IsModified = true;
                            mBuf = valueAsBytes;
                        }
                    }
                    break;
                case (uint)HilConstants.DataType.TY_BINARY:
                    break;
            }

            // Raised whenever the entry is modified, including when this call changed nothing but
            // an earlier one did.
            if (IsModified)
            {
                this.OnPropertyChanged("DisplayName");
                this.OnPropertyChanged("Value");
            }
        }

        /// <summary>
        /// Lets a caller announce a modified entry after SetValue; nothing is raised for an
        /// unmodified entry or when no handler is attached.
        /// </summary>
        public void Refresh()
        {
            if (IsModified)
            {
                if (ParamChanged != null)
                {
                    ParamChanged(this, null);
                }
            }
        }

        /// <summary>
        /// Equal only when the lengths match and every byte matches; arrays of different lengths
        /// compare unequal without their contents being inspected.
        /// </summary>
        private bool CompareBytes(byte[] arr1, byte[] arr2)
        {
            if (arr1.Length == arr2.Length)
            {
                for (int i = 0; i < arr1.Length; i++)
                {
                    if(arr1[i] != arr2[i])
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }

        public bool IsTunable
        {
            get;
            set;
        }

        public bool IsEditable
        {
            get;
            set;
        }

        public bool IsModified
        {
            get
            {
                return mbModified;
            }
            set
            {
                // Notifications go out only on an actual change, so marking an already modified
                // entry again raises nothing.
                if (mbModified != value)
                {
                    mbModified = value;
                    this.OnPropertyChanged("DisplayName");
                    this.OnPropertyChanged("IsModified");
                    if (ParamDirty != null)
                    {
                        ParamDirty(this, null);
                    }
                }
            }
        }

        public int Permission
        {
            get;
            set;
        }

        public List<ConfigEntry> Items
        {
            get
            {
                return mEntryList;
            }
        }

        public int ChildCount
        {
            get
            {
                if(mEntryList == null)
                {
                    return 0;
                }
                return mEntryList.Count;
            }
        }

        public uint GetTypeAndID()
        {
            return mTypeAndID;
        }

        public uint GetID()
        {
            // Low 24 bits of the word; e.g. 0x05000102 gives 258.
            return (mTypeAndID & 0xffffff);
        }

        public byte[] GetBuf()
        {
            // Containers are always serialized from their children rather than from mBuf, so edits
            // made through child entries are reflected. The recursion uses the same record layout
            // that InitFromBuf reads.
            if (mEntryList != null)
            {
                List<byte[]> bufs = new List<byte[]>();
                List<uint> tids = new List<uint>();
                int count = 0;
                foreach (ConfigEntry entry in mEntryList)
                {
                    byte[] arr = entry.GetBuf();

                    bufs.Add(arr);
                    tids.Add(entry.GetTypeAndID());
                    // Each record costs 8 header bytes plus its payload; e.g. children with 4-byte
                    // and 1-byte payloads need 12 + 9 = 21 bytes. An empty child list yields an
                    // empty array.
                    count += 8 + arr.Length;
                }
                byte[] buf = new byte[count];
                MemoryStream ms = new MemoryStream(buf);
                BinaryWriter bw = new BinaryWriter(ms);

                for (int i = 0; i < bufs.Count; i++)
                {
                    bw.Write(tids[i]);
                    // Written length includes the 8-byte header, matching the check in
                    // InitFromBuf.
                    bw.Write(bufs[i].Length + 8);
                    bw.Write(bufs[i]);
                }
                return buf;
            }
            else
            {
                // Leaf entries return the stored array itself, not a copy.
                return mBuf;
            }
        }
    }

    public static class HilConstants
    {
        /// <summary>
        /// Type codes held in the top byte of an entry's type-and-ID word.
        /// </summary>
        public enum DataType
        {
            TY_BINARY = 0,
            TY_UINT32 = 1,
            TY_INT32 = 2,
            TY_UINT16 = 3,
            TY_INT16 = 4,
            TY_FLOAT = 5,
            TY_BOOLEAN = 6,
            TY_STRING = 7,
            /// <summary>
            /// Only the map and array codes have payloads that InitFromBuf splits into nested
            /// entries.
            /// </summary>
            TY_MAP = 8,
            TY_ARRAY = 9,
            TY_UINT8 = 10,
            TY_INT8 = 11,
            TY_DOUBLE = 12,
        }
    }

    /// <summary>
    /// Entry IDs read by ID rather than through ConfigParser's name table.
    /// </summary>
    public enum ConfigEntryId
    {
        /// <summary>
        /// Entry after the firmware version entries 0 and 1 of the version sub-packet; its value
        /// is decoded as the chip ID.
        /// </summary>
        FWFlashPageSizePacketId = 0x0002,
    }
}
