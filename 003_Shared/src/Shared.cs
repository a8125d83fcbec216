using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using Microsoft.Win32;
namespace Shared
{
    /// <summary>
    /// a user
    /// </summary>
    public class User : Model
    {
        #region Fields
        private List<int> _configPermision;
        public static string[] Str = new string[256];
        private UserName _name = UserName.Invalid;
        #endregion

        #region .ctor, Refresh, ImportLicense, ReadLicense
        public User()
        {
            // Constructing a User can open a file dialog when the registry holds no licence, so it
            // needs a UI thread.
            var license = ReadLicense();

            if (license == null)
                //License not found into the registry so condition to ask for import it
                ImportLicense();
            else
                RefreshUserLevel(license);
        }
        /// <summary>
        /// Refresh the user
        /// </summary>
        /// <param name="license"></param>
        private void RefreshUserLevel(License license)
        {
            // All state is reset before the licence is applied, so a re-import never keeps the
            // roles, permissions or strings of the previous licence.
            Name = UserName.Invalid;
            _configPermision = new List<int>();
            // Str is static and shared by every User instance, so refreshing any user clears the
            // texts for all of them.
            for (int i = 0; i < 256; i++)
            {
                Str[i] = string.Empty;
            }
            
            if (license != null)
            {
                StringBuilder stringBuilder = new StringBuilder();
                var bInternal = false;
                var bFAE = false;
                var bCustomer = false;
                var bOperator = false;
                foreach (DataDictionaryEntry entry in license.DataDictionary)
                {
                    if (entry.Key.Contains("str"))
                    {
                        string stringKey = entry.Key.Replace("str", "");
                        int numberKey;
                        // Keys containing "str" whose remainder is not an integer are skipped
                        // silently.
                        if (!int.TryParse(stringKey, out numberKey)) continue;
                        // The slot is emptied before decoding, so if decoding fails part way the
                        // slot is left empty rather than holding the old text.
                        Str[numberKey] = string.Empty;
                        try
                        {
                            // The value is read as pairs of hex digits, each pair becoming one
                            // character. For example, "4142" gives "AB". A trailing odd digit is
                            // ignored.
                            for (int i = 0; i < entry.Value.Length - 1; i += 2)
                            {
                                var str = entry.Value[i].ToString() + entry.Value[i + 1].ToString();
                                stringBuilder.Append(((char)int.Parse(str, NumberStyles.HexNumber)).ToString());
                            }
                            Str[numberKey] = stringBuilder.ToString();
                            stringBuilder.Clear();
                        }
                        catch (Exception ex)
                        {
                            Logger.AddError("Invalid license: {0}", ex.Message);
                        }
                    }

                    else if (entry.Key == "AlgoFrame")
                    {
                        uint iA;
                        // If the value cannot be parsed, AlgoFrame keeps its earlier value. It
                        // still receives the forced bit below.
                        if (UInt32.TryParse(entry.Value, out iA))
                            AlgoFrame = iA;
                    }
                    else if (entry.Key == "AfeFrame")
                    {
                        uint iAf;
                        if (UInt32.TryParse(entry.Value, out iAf))
                            AFEFrame = iAf;
                    }
                    else if (entry.Key == "Operator") bOperator = true;
                    else if (entry.Key == "Customer") bCustomer = true;
                    else if (entry.Key == "FAE") bFAE = true;
                    else if (entry.Key == "Internal") bInternal = true;
                    else if (entry.Key == "ConfigPermission")
                    {
                        // Empty items are dropped and non-numeric items are skipped. For example,
                        // "1,,x,3" gives the permissions 1 and 3.
                        var perm = entry.Value.Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries);
                        foreach(string num in perm)
                        {
                            int x;
                            if(   int.TryParse( num, out x) )
                                _configPermision.Add(x);
                        }
                    }
                }
                // Bit 2 (value 4) is forced on for every licence that was read, whatever AlgoFrame
                // the licence gave; the Internal branch below then widens it to all bits. For
                // example, a licence value of 1 becomes 5.
                AlgoFrame = (AlgoFrame | 4u);
                // The role is chosen by precedence: Internal, then FAE, then Customer, then
                // Operator. The order of the keys in the licence does not matter, because the
                // flags are only collected during the loop.
                if (bInternal)
                {
                    Name = UserName.Internal;
                    // An internal user's permission list is replaced by the single value 255, so
                    // any ConfigPermission entry in the licence is discarded.
                    _configPermision.Clear();
                    _configPermision.Add(255);
                    AlgoFrame = UInt32.MaxValue;
                    AFEFrame = UInt32.MaxValue;
                }
                else if (bFAE)
                    Name = UserName.FAE;
                else if (bCustomer)
                    Name = UserName.Customer;
                else if (bOperator)
                    Name = UserName.Operator;
                // A valid licence with no role key falls back to Customer rather than staying
                // Invalid.
                if (Name == UserName.Invalid)
                    Name = UserName.Customer;
                // The expiry check runs after the role is chosen, so it overrides every role,
                // Internal included. A licence that expires today already counts as expired.
                if (license.ExpirationDate <= DateTime.Today)
                    Name = UserName.Invalid;
                // This is computed from the same dates as the check above, so it is zero or
                // negative whenever Name is Invalid for expiry. For example, a licence that
                // expired yesterday gives -1.
                Days2Expire = (license.ExpirationDate - DateTime.Today).Days;
            }
            // This also runs when the license is null. Any Invalid outcome deletes the stored
            // licence key, so the next ReadLicense returns null and the constructor asks for an
            // import again.
            if( Name == UserName.Invalid && Registry.CurrentUser.OpenSubKey(@"Software\Talvavan\tormeVan") != null)
                Registry.CurrentUser.DeleteSubKey(@"Software\Talvavan\tormeVan");
        }
        /// <summary>
        /// Import a license file: input a file .tormeVan-license and store it in Registry
        /// </summary>
        /// <returns> true if the user have an available license </returns>
        public bool? ImportLicense()
        {
            byte[] buffer;
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.AddExtension = true;
            dlg.Filter = "tormeVan License Files (*.tormeVan-license)|*.tormeVan-license";
            dlg.Title = "Import a license to run tormeVan Studio";
            bool? result = dlg.ShowDialog();
            if ((result == true) && !string.IsNullOrWhiteSpace(dlg.FileName))
            {
                try
                {
                    using (FileStream fs = new FileStream(dlg.FileName, FileMode.Open, FileAccess.Read))
                    {
                        buffer = new byte[fs.Length];
                        fs.Read(buffer, 0, buffer.Length);
                    }
                    // The whole file is taken as UTF-8 text and stored unchanged as the registry
                    // value "License".
                    var str = new UTF8Encoding().GetString(buffer, 0, buffer.Length);
                    using (var key = Registry.CurrentUser.CreateSubKey("Software\\Talvavan\\tormeVan"))
                    {
                        if (key != null)
                        {
                            key.SetValue("License", str);
                            // The text is stored first and then read back through ReadLicense, so
                            // the level shown always reflects what was actually stored in the
                            // registry.
                            RefreshUserLevel(ReadLicense());
                            // This returns true or false only when the file was stored. A
                            // cancelled dialog, an empty file name, a failure to create the key,
                            // or any exception gives null instead.
                            return Name != UserName.Invalid;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.AddError(string.Format("Unable to import license: {0}", ex.Message));
                }
            }
            return null;
        }
        /// <summary>
        /// read the license stored in the registry
        /// </summary>
        /// <returns>the license or null</returns>
        private License ReadLicense()
        {
            // This returns null both when no licence is stored and when parsing fails; failures
            // are only logged.
            License license = null;
            try
            {
                string text = null;
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Talvavan\tormeVan"))
                {
                    if (key != null)
                    {
                        text = key.GetValue("License") as string;
                    }
                }
                if (text != null)
                {
                    license = new License(text);
                }
            }
            catch (Exception ex)
            {
                Logger.AddError(string.Format("Unable to read license: {0}", ex.Message));
            }
            return license;
        }
        #endregion

        #region Properties
        public string Desc { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Get the daysbefore expire
        /// </summary>
        public int Days2Expire { get; set; }
        /// <summary>
        /// Get or set name of the user

        /// </summary>
        public UserName Name
        {
            get
            {
                return _name;
            }
            set
            {
                // Every derived Is* flag depends on Name, so each one is raised here for bindings
                // to refresh.
                _name = value;
                OnPropertyChanged("Name");
                OnPropertyChanged("IsOperator");
                OnPropertyChanged("IsCustomer");
                OnPropertyChanged("IsFAE");
                OnPropertyChanged("IsInternal");
                OnPropertyChanged("IsAdvancedUser");
                OnPropertyChanged("IsInternalOrFAE");
            }
        }

        /// <summary>
        /// List of the permission
        /// </summary>
        public List<int> ConfigPermission { get { return _configPermision; } }

        /// <summary>
        /// Get bitfield of static frame type...
        /// </summary>
        public UInt32 AlgoFrame { get; set; }

        public UInt32 AFEFrame { get; set; }

        /// <summary>
        /// Check if the user is an operator
        /// </summary>
        public bool IsOperator { get { return Name == UserName.Operator; } }

        /// <summary>
        /// Check if the user is a customer
        /// </summary>
        public bool IsCustomer { get { return Name == UserName.Customer; } }

        /// <summary>
        /// Check if the user is a FAE
        /// </summary>
        public bool IsFAE { get { return Name == UserName.FAE; } }

        /// <summary>
        /// Check if the user is internal
        /// </summary>
        public bool IsInternal { get { return Name == UserName.Internal; } }

        /// <summary>
        /// Check if the user is customer, FAE or internal
        /// </summary>
        public bool IsAdvancedUser { get { return IsCustomer || IsFAE || IsInternal; } }

        /// <summary>
        /// Check if the user is FAE or internal
        /// </summary>
        public bool IsInternalOrFAE { get { return IsFAE || IsInternal; } }
        #endregion

        #region Methods
        /// <summary>
        /// Give string that represent what is the user
        /// </summary>
        /// <returns></returns>
        public override String ToString()
        {
            return Name.ToString();
        }
        #endregion
    }

}
namespace Shared
{
    /// <summary>
    /// Represents an info segment from the zipped file
    /// </summary>
    public class AddressesSegment
    {
        private const char Separator = '-';

        /// <summary>
        /// Start of the segment
        /// </summary>
        public Int32 Start { get; set; }

        /// <summary>
        /// End of the segment
        /// </summary>
        public Int32 End { get; set; }

        /// <summary>
        /// Gets the length of the segment, End property - Start property
        /// </summary>
        public Int32 Length
        {
            // This is a plain difference with no adjustment. For the example above it gives 0x2F -
            // 0x10 = 31.
            get { return End - Start; }
        }
       public string Text
        {
            get
            {
                // This formats as at least four hex digits on each side. For example, Start 0x10
                // and End 0x2F give "0010-002F".
                return string.Format("{0:X4}{1}{2:X4}", Start, Separator, End);
            }
          set
          {
              // An invalid text throws, but any fields set before the failure stay changed.
              if( !TryParse(value) )
                  throw new Exception("Invalid segment's address value: " + value);
          }
        }
       public bool TryParse(string segment)
       {
           //start
           string[] sepAdd = segment.Split(Separator);
           // The digits are parsed as hex with no prefix. Text after a second '-' is ignored.
           string addStart = sepAdd[0];
           var start = 0;
           if(int.TryParse(addStart, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out start) == false)
           {
              return false; 
           }
           // Start is assigned before End is checked, so a failed parse can leave Start updated
           // and End unchanged.
           Start = start;

           //end
           if (sepAdd.Length < 2)
           {
             return false;
           }
           string addEnd = sepAdd[1];
           var end = 0;
           if (int.TryParse(addEnd, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out end) == false)
           {
             return false; 
           }
           
           End = end;

           return true;
       }
    }
}
namespace Shared
{
    /// <summary>
    /// This reads little-endian values from a shared list. Each read advances CurrentIndex by the
    /// number of bytes it consumed.
    /// </summary>
    public class ByteBufferReader
    {
        private List<byte> _buffer;

        public ByteBufferReader(List<byte> buff)
        {
            _buffer = buff;
            _index = 0;
        }

        private int _index;
        public int CurrentIndex
        {
            set
            {
                _index = value;
            }
            get
            {
                return _index;
            }
        }

        public ushort ReadUInt16()
        {
            ushort data = BytesConverter.ToUInt16(_buffer, _index);
            _index += 2;
            return data;
        }

        public short ReadInt16()
        {
            short data = (short)BytesConverter.ToInt16(_buffer, _index);
            _index += 2;
            return data;
        }

        public Int32 ReadInt32()
        {
            int data = BytesConverter.ToInt32(_buffer, _index);
            _index += 4;
            return data;
        }
        /// <summary>
        /// This consumes four bytes but keeps only the low 16 bits. For example, the bytes 34 12 01
        /// 00 give 0x1234.
        /// </summary>
        public short ReadInt32ToInt16()
        {
            int data = BytesConverter.ToInt32(_buffer, _index);
            _index += 4;
            return (short)data;
        }
        public ushort ReadInt32ToUInt16()
        {
            int data = BytesConverter.ToInt32(_buffer, _index);
            _index += 4;
            return (ushort)data;
        }
        /// <summary>
        /// This consumes four bytes and keeps only the lowest one.
        /// </summary>
        public byte ReadInt32ToByte()
        {
            int data = BytesConverter.ToInt32(_buffer, _index);
            _index += 4;
            return (byte)data;
        }

        public byte ReadByte()
        {
            byte data = _buffer[_index];
            _index++;
            return data;
        }        
    }
}
namespace Shared
{
    /// <summary>
    /// This writes little-endian values into a list that it owns and exposes through Buffer.
    /// </summary>
    public class ByteBufferWriter
    {
        private List<byte> _buffer;
        public ByteBufferWriter()
        {
            _buffer = new List<byte>();
        }
        public void Write(int data)
        {
            _buffer.AddRange(BytesConverter.ToByteList(data));
        }
        public void Write(short data)
        {
            _buffer.AddRange(BytesConverter.ToByteList(data));
        }
        public void Write(ushort data)
        {
            _buffer.AddRange(BytesConverter.ToByteList(data));
        }
        public void Write(byte data)
        {
            _buffer.Add(data);
        }
        /// <summary>
        /// A single byte holds the two's-complement pattern; for example, -1 is written as FF.
        /// </summary>
        public void Write(sbyte data)
        {
            _buffer.Add((byte)data);
        }
        public void WriteInt32(int data)
        {
            _buffer.AddRange(BytesConverter.ToByteList(data));
        }
        /// <summary>
        /// The short is widened with sign extension to four bytes: -1 becomes FF FF FF FF.
        /// </summary>
        public void WriteInt32(short data)
        {
            _buffer.AddRange(BytesConverter.ToByteList((int)data));
        }
        /// <summary>
        /// The ushort is widened with zero fill: 0xFFFF becomes FF FF 00 00.
        /// </summary>
        public void WriteInt32(ushort data)
        {
            _buffer.AddRange(BytesConverter.ToByteList((int)data));
        }
        public void WriteInt32(byte data)
        {
            _buffer.AddRange(BytesConverter.ToByteList((int)data));
        }
        public void WriteInt32(sbyte data)
        {
            _buffer.AddRange(BytesConverter.ToByteList((int)data));
        }
        public List<byte> Buffer
        {
            get { return _buffer; }
        }
    }
}
namespace Shared
{
    /// <summary>
    /// Conversion class between lists of bytes and various typed values
    /// </summary>
    public static class BytesConverter
    {
        #region Methods

        /// <summary>
        /// Convert the two bytes of a list of bytes starting from an index into a 16-bit signed integer
        /// </summary>
        /// <param name="buffer">Buffer containing the two bytes to convert</param>
        /// <param name="index">the index in the list where the first byte is located</param>
        /// <returns>16-bit signed integer</returns>
        public static Int16 ToInt16(this List<byte> buffer, int index)
        {
            byte lsb = buffer[index];
            byte msb = buffer[index + 1];
            // The first byte is the low byte. For example, 34 12 gives 0x1234.
            return (Int16)(lsb + (msb << 8));
        }

        /// <summary>
        /// Convert the two bytes of a list of bytes starting from an index into a 16-bit unsigned integer
        /// </summary>
        /// <param name="buffer">Buffer containing the two bytes to convert</param>
        /// <param name="index">the index in the list where the first byte is located</param>
        /// <returns>16-bit unsigned integer</returns>
        public static UInt16 ToUInt16(this List<byte> buffer, int index)
        {
            byte lsb = buffer[index];
            byte msb = buffer[index + 1];
            return (UInt16)(lsb + (msb << 8));
        }

        /// <summary>
        /// Convert the four bytes of a list of bytes starting from an index into a 32-bit signed integer
        /// </summary>
        /// <param name="buffer">Buffer containing the four bytes to convert</param>
        /// <param name="index">the index in the list where the first byte is located</param>
        /// <returns>32-bit signed integer</returns>
        public static Int32 ToInt32(List<byte> buffer, int index)
        {
            byte lsb = buffer[index];
            byte b2 = buffer[index + 1];
            byte b3 = buffer[index + 2];
            byte msb = buffer[index + 3];
            // A top byte of 0x80 or more yields a negative value. For example, 00 00 00 80 gives
            // Int32.MinValue.
            return (Int32)((msb << 24) + (b3 << 16) + (b2 << 8) + lsb);
        }

        /// <summary>
        /// Convert a 32-bit signed integer into a list of bytes
        /// </summary>
        /// <param name="data">32-bit signed integer</param>
        /// <returns>new list of bytes containing the 32-bit integer</returns>
        public static List<byte> ToByteList(int data)
        {
            // The bytes are produced low byte first. For example, 0x12345678 gives 78 56 34 12.
            var lst = new List<byte>(4) 
            {
                (byte)(data & 0xFF),
                (byte)(data >> 8),
                (byte)(data >> 16),
                (byte)(data >> 24)
            };
            return lst;
        }

        /// <summary>
        /// Convert a 16-bit signed integer into a list of bytes
        /// </summary>
        /// <param name="data">16-bit signed integer</param>
        /// <returns>new list of bytes containing the 16-bit integer</returns>
        public static List<byte> ToByteList(this short data)
        {
            var lst = new List<byte>(2) 
            {
                (byte)(data & 0xFF),
                (byte)(data >> 8)
            };
            return lst;
        }

        /// <summary>
        /// Convert a 16-bit unsigned integer into a list of bytes
        /// </summary>
        /// <param name="data">16-bit unsigned integer</param>
        /// <returns>new list of bytes containing the 16-bit integer</returns>
        public static List<byte> ToByteList(ushort data)
        {
            var lst = new List<byte>(2) 
            {
                (byte)(data & 0xFF),
                (byte)(data >> 8)
            };
            return lst;
        }

        /// <summary>
        /// Convert a list of 16-bit signed integers into a list of bytes
        /// </summary>
        /// <param name="data">16-bit signed integer list</param>
        /// <returns>new list of bytes containing the 16-bit integers</returns>
        public static List<byte> ToByteList(this List<Int16> data)
        {
            // A null input yields null, not an empty list.
            if ( data == null )
                return null;
            
            var lst = new List<byte>(data.Count<<1);
            for (int i = 0; i < data.Count; i++)
            {
                lst.Add( (byte)(data[i] & 0xFF));
                lst.Add( (byte)(data[i] >> 8));
            }
            return lst;
        }

        /// <summary>
        /// Convert a list of bytes into a list of 16-bit signed integers
        /// </summary>
        /// <param name="data">list of bytes</param>
        /// <returns>new list containing the 16-bit integers</returns>
        public static List<Int16> ToInt16List(this List<byte> data)
        {
            if (data == null)
                return null;
            
            // An odd-length input is padded with a zero byte in the caller's own list, so the
            // argument grows by one. For example, 01 02 03 becomes 01 02 03 00 and gives 0x0201,
            // 0x0003.
            if (data.Count % 2 != 0)
                data.Add(0);
            
            List<Int16> lst = new List<Int16>((int)(data.Count>>1));
            for (int i = 0; i < data.Count; i += 2)
            {
                byte lsb = data[i];
                byte msb = data[i + 1];
                lst.Add((Int16)(lsb + (msb << 8)));
            }
            return lst;
        }

        /// <summary>
        /// Convert a list of bytes into a list of 16-bit unsigned integers
        /// </summary>
        /// <param name="data">list of bytes</param>
        /// <returns>new list containing the 16-bit integers</returns>
        public static List<UInt16> ToUInt16List(List<byte> data)
        {
            if (data == null)
                return null;
            
            // This pads the caller's list with a zero byte in the same way as ToInt16List.
            if (data.Count % 2 != 0)
                data.Add(0);
            
            List<UInt16> lst = new List<UInt16>((int)(data.Count >> 1));
            for (int i = 0; i < data.Count; i += 2)
            {
                byte lsb = data[i];
                byte msb = data[i + 1];
                lst.Add((UInt16)(lsb + (msb << 8)));
            }
            return lst;
        }

        /// <summary>
        /// Wrap a 16-bit signed integer into a list of 16-bit signed integers
        /// </summary>
        /// <param name="data">16-bit signed integer</param>
        /// <returns>new list containing the 16-bit integer</returns>
        public static List<Int16> ToInt16List(Int16 data)
        {
            return new List<Int16>() { data };
        }

        /// <summary>
        /// Wrap a 16-bit unsigned integer into a list of 16-bit unsigned integers
        /// </summary>
        /// <param name="data">16-bit unsigned integer</param>
        /// <returns>new list containing the 16-bit integer</returns>
        public static List<UInt16> ToUInt16List(UInt16 data)
        {
            return new List<UInt16>() { data };
        }

        /// <summary>
        /// Construct a string from a list of bytes
        /// </summary>
        /// <param name="buffer">list of bytes to be converted</param>
        /// <returns>string with all bytes converted into their hexadecimal representation</returns>
        public static string ToHexString(List<byte> buffer, int maxLenght = 0)
        {
            if (buffer == null)
                return string.Empty;

            // A zero or negative maxLenght, or one larger than the buffer, means the whole buffer
            // is shown. The "... ..." suffix appears only when the output was cut short.
            if (maxLenght <= 0 || maxLenght > buffer.Count)
            {
                maxLenght = buffer.Count;
            }
            var sb = new StringBuilder();
            for (int i = 0; i < maxLenght; i++)
            {
                sb.Append(string.Format("{0:X2} ", buffer[i] ));
            }
            if( maxLenght != buffer.Count)
                sb.Append("... ...");
            return sb.ToString();
        }

        public static string ToHexString(byte[] buffer , int length )
        {
            if (buffer == null)
                return string.Empty;

            var sb = new StringBuilder();
            // Length is not checked against the buffer size.
            for (int i = 0; i < length; i++)
            {
                sb.Append(string.Format("{0:X2} ", buffer[i]));
            }
            return sb.ToString();
        }
        public static string BytesToSpaceSeparatedHexWords(IList<byte> bytes)
        {
            // Odd-length or null input gives an empty string.
            if (bytes == null || bytes.Count % 2 != 0)
                return string.Empty;
            var stringBuilder = new StringBuilder();
            for (int i = 0; i < bytes.Count; i += 2)
            {
                byte lsb = bytes[i];
                byte msb = bytes[i + 1];
                // Each word is printed high byte first. For example, 34 12 gives "1234 ".
                stringBuilder.Append(string.Format("{0:X2}", msb));
                stringBuilder.Append(string.Format("{0:X2} ", lsb));
            }
            return stringBuilder.ToString();
        }

        public static void AddUInt16(List<byte> bytes, UInt16 data)
        {
            bytes.AddRange(ToByteList(data));
        }

        public static void AddInt16(List<byte> bytes, Int16 data)
        {
            bytes.AddRange(ToByteList(data));
        }

        public static List<short> ConvertCharSeparatedTextShortsToShorts(string numericalsText, char separator = ' ')
        {
            Func<string, short> parse = (text) =>
            {
                // A text that cannot be parsed, including the empty items produced by repeated
                // separators, becomes 0 instead of an error. For example, "1  x" gives 1, 0, 0.
                var temporaryShort = (Int16)0;
                Int16.TryParse(text, out temporaryShort);
                return temporaryShort;
            };
            var list =  ConvertCharSeparatedTextNumbersToNumbers<short>(numericalsText, parse, separator);
            return list;
        }

        public static List<T> ConvertCharSeparatedTextNumbersToNumbers<T>(string numericalsText, Func<string, T> parse, char separator = ' ')
        {
            List<T> numberList = new List<T>();
            var numberStrings = numericalsText.Split(separator);
            foreach (var hexString in numberStrings)
            {
                try
                {
                    // The first parse that throws makes the whole result null, and any numbers
                    // parsed before it are dropped.
                    var num = parse(hexString);
                    numberList.Add(num);
                }
                catch (Exception exception)
                {
                    Logger.AddError("Invalid format for {0}: {1}", typeof(T), hexString);
                    Logger.AddError(exception.Message);
                    return null;
                }
            }
            return numberList;
        }
        #endregion
    }
}
namespace Shared
{
    /// <summary>
    /// a circular buffer
    /// </summary>
    /// <typeparam name="T">the type of the elements of the buffer</typeparam>
    public class CircularListBuffer<T>
    {
        private int _capacity;
        private int _size;
        private int _head;
        private int _tail;
        private List<T>[] _buffer;
        private DateTime[] _timeStamp;
        /// <summary>
        /// The slot lists are allocated once here and reused. Put copies items into them, so the
        /// caller keeps ownership of its own list.
        /// </summary>
        public CircularListBuffer(int capacity)
        {
            if (capacity <= 0)
            {
                throw new ArgumentException();
            }

            _capacity = capacity;
            _size = 0;
            _head = 0;
            _tail = 0;
            _timeStamp = new DateTime[capacity];
            _buffer = new List<T>[capacity];
            for (var i = 0; i < capacity; i++)
            {
                _buffer[i] = new List<T>();
            }
        }
        /// <summary>
        /// capacity of the buffer
        /// </summary>
        public int Capacity
        {
            get
            {
                lock (this)
                {
                    return _capacity;
                }
            }
        }
        /// <summary>
        /// size of the buffer
        /// </summary>
        public int Size
        {
            get
            {
                lock (this)
                {
                    return _size;
                }
            }
        }
        /// <summary>
        /// empty the buffer
        /// </summary>
        public void Clear()
        {
            lock (this)
            {
                // Only the indices are reset; the slot contents stay in place until a later Put
                // overwrites them.
                _size = 0;
                _head = 0;
                _tail = 0;
            }
        }
        /// <summary>
        /// add a new entry to the buffer
        /// </summary>
        /// <param name="item">the entry</param>
        /// <returns>true if no old entry have been lost</returns>
        public bool Put(List<T> item, DateTime dateTime)
        {
            lock (this)
            {
                // The buffer is full before this write, so the oldest entry at the head is about
                // to be overwritten.
                bool result = _size == _capacity;
                _buffer[_tail].Clear();
                _buffer[_tail].AddRange(item);
                _timeStamp[_tail] = dateTime;
                if (result)
                {
                    // When the buffer is full the head moves along with the tail, so the buffer
                    // keeps the newest entries up to the capacity.
                    _head = (_head + 1) == _capacity ? 0 : _head + 1;
                }
                _tail = (_tail + 1) == _capacity ? 0 : _tail + 1;
                // The size saturates at the capacity.
                _size = (_size + 1) > _capacity ? _capacity : _size + 1;
                return !result;
            }
        }
        /// <summary>
        /// read the entry in the buffer at a specific position
        /// </summary>
        /// <param name="pos">the position from the head of the buffer</param>
        /// <returns>not null if valid pos</returns>
        public List<T> Peek(int pos)
        {
            lock (this)
            {
                // pos counts from the oldest entry, so 0 is the oldest and Size-1 is the newest.
                if (pos < _size)
                {
                    pos = (_head + pos) % Capacity;
                    // This returns the slot's own list, not a copy, so a later Put into this slot
                    // changes what the caller holds.
                    return _buffer[pos];
                }
                return null;
            }
        }
        /// <summary>
        /// get the head of the buffer
        /// </summary>
        /// <param name="item">the value of the head</param>
        /// <returns>true if the buffer is not empty</returns>
        public bool Get(List<T> item, ref DateTime dateTime)
        {
            var result = false;
            lock (this)
            {
                if (_size > 0)
                {
                    // The head entry is copied into the caller's list, which is cleared first, and
                    // then the entry is removed from the buffer.
                    item.Clear();
                    item.AddRange(_buffer[_head]);
                    dateTime = _timeStamp[_head];
                    _head = (_head + 1) == _capacity ? 0 : _head + 1;
                    _size--;
                    result = true;
                }
                return result;
            }
        }
    }
}
namespace Shared
{
    public class Command
    {
        public readonly MTPCommandID ID;
        public readonly int CommandDataSize;
        public readonly MTPReportID ExpectedReportID;
        
        public string Description;

        /// <summary>
        /// A command with no data and no expected report.
        /// </summary>
        public Command(MTPCommandID Id, string description)
            : this(Id, description, 0)
        {
        }

        /// <summary>
        /// A command that expects no report (NoReport, 0), so its sender does not wait for one.
        /// </summary>
        public Command(MTPCommandID Id, string description, int commandDataSizeInBytes)
            : this(Id, description, commandDataSizeInBytes, MTPReportID.NoReport)
        {
        }

        public Command(MTPCommandID Id, string description, int commandDataSizeInBytes, MTPReportID expectedReportID)
        {
            ID = Id;
            Description = description;
            CommandDataSize = commandDataSizeInBytes;
            ExpectedReportID = expectedReportID;
        }

        public static MTPCommandID Int2CmdID(int id)
        {
            MTPCommandID cmdId = MTPCommandID.UnknownCommand;
            // An integer that has no defined enum member maps to UnknownCommand.
            if (Enum.IsDefined(typeof(MTPCommandID), id))
            {
                cmdId = (MTPCommandID)Enum.ToObject(typeof(MTPCommandID), id);
            }
            return cmdId;
        }
    }
}
namespace Shared
{
    /// <summary>
    /// a channel
    /// </summary>
    public class Channels : Model
    {
        /// <summary>
        /// The value of the channel, default value 0
        /// </summary>
        [XmlAttribute("Index")]
        public byte Channel
        {
            set
            {
                if (_channel == value)
                    return;

                _channel = value;
                OnPropertyChanged("Channel");
            }
            get
            {
                return _channel;
            }
        }
        [XmlAttribute("Value")]
        public short Number
        {
            set
            {
                if (_number == value)
                    return;

                _number = value;
                OnPropertyChanged("Number");
            }
            get
            {
                return _number;
            }
        }

        /// <summary>
        /// The reference channel to compare to the one calibrated
        /// </summary>
        [XmlIgnore]
        public Channels RefChannel
        {
            get
            {
                return _refChannel;
            }
            set
            {
                if (_refChannel != value)
                {
                    _refChannel = value;
                    OnPropertyChanged("RefChannel");
                }
            }
        }

        /// <summary>
        /// Clone a reference channel into the current one
        /// </summary>
        /// <param name="ch">the reference channel</param>
        public void Clone(Channels ch)
        {
            Channel = ch.Channel;
            Number = ch.Number;
            // The source instance is kept as the reference, not a copy of it.
            RefChannel = ch;
        }

        /// <summary>
        /// Clear the channel
        /// </summary>
        public void Clear()
        {
            Number = 0;
        }

        private byte _channel;
        /// <summary>
        /// A new channel starts at -1; Clear sets it to 0 rather than back to -1.
        /// </summary>
        private short _number = -1;
        private Channels _refChannel;
    }
}
namespace Shared
{
    public class PixelGain : Model
    {
        /// <summary>
        /// The value of the Pixel Gain offset, default value 0
        /// </summary>
        [XmlAttribute("Index")]
        public short Index
        {
            set
            {
                if (_index == value)
                    return;

                _index = value;
                OnPropertyChanged("Index");
            }
            get
            {
                return _index;
            }
        }

        /// <summary>
        /// The value of the PIXEL_GAIN_OFFSET, default value 0
        /// </summary>
        [XmlAttribute("Value")]
        public short Number
        {
            set
            {
                if (_number == value)
                    return;

                _number = value;
                OnPropertyChanged("Number");
            }
            get
            {
                return _number;
            }
        }

        /// <summary>
        /// The reference PixelGain to compare to the one calibrated
        /// </summary>
        [XmlIgnore]
        public PixelGain RefGain
        {
            get
            {
                return _refGain;
            }
            set
            {
                if (_refGain != value)
                {
                    _refGain = value;
                    OnPropertyChanged("RefGain");
                }
            }
        }

        /// <summary>
        /// Clone a reference calibration into the current one
        /// </summary>
        /// <param name="g">the reference pixel gain</param>
        public void Clone(PixelGain g)
        {
            Index = g.Index;
            Number = g.Number;
            RefGain = g;
        }

        /// <summary>
        /// Clear the PixelGain
        /// </summary>
        public void Clear()
        {
            Number = 0;
        }

        private short _index;
        /// <summary>
        /// A new gain starts at -1; Clear sets it to 0.
        /// </summary>
        private short _number = -1;
        private PixelGain _refGain;
    }
}
namespace Shared
{
    /// <summary>
    /// a calibration channel
    /// </summary>
    public class CalibrationChannel : Model
    {
        #region Properties


        /// <summary>
        /// The value of the channel, default value 0
        /// </summary>
        [XmlAttribute]
        public short Channel
        {
            set
            {
                if (_channel == value)
                    return;

                _channel = value;
                OnPropertyChanged("Channel");
            }
            get
            {
                return _channel;
            }
        }

        /// <summary>
        /// The value of the gain for the channel, default value 0
        /// </summary>
        [XmlAttribute]
        public short Gain
        {
            set
            {
                // Values outside 0 to 15 are ignored without error, so the gain keeps its previous
                // value.
                if (_gain == value || value < 0 || value > 15)
                    return;

                _gain = value;
                OnPropertyChanged("Gain");
            }
            get
            {
                return _gain;
            }
        }

        /// <summary>
        /// The value of the offset (also called pull-up) for the channel, default value 0
        /// </summary>
        [XmlAttribute]
        public short Offset
        {
            set
            {
                // Values outside 0 to 31 are ignored without error, so the offset keeps its
                // previous value.
                if ( _offset == value || value < 0 || value > 31 )
                    return;

                _offset = value;
                OnPropertyChanged("Offset");
            }
            get
            {
                return _offset;
            }
        }

        /// <summary>
        /// The reference calibration channel to compare to the one calibrated
        /// </summary>
        [XmlIgnore]
        public CalibrationChannel RefCalibrationChannel
        {
            get
            {
                return _refCalibrationChannel;
            }
            set
            {
                if (_refCalibrationChannel != value)
                {
                    _refCalibrationChannel = value;
                    OnPropertyChanged("RefCalibrationChannel");
                }
            }
        }

        /// <summary>
        /// Check if the offset is valid
        /// </summary>
        public bool IsOffsetValid
        {
            get
            {
                return IsOffsetValueValid(Offset);
            }
        }

        /// <summary>
        /// Check if the gain is valid
        /// </summary>
        public bool IsGainValid
        {
            get
            {
                return IsGainValueValid(Gain);
            }
        }
        #endregion
        #region Methods
        public static bool IsOffsetValueValid(short offset)
        {
            return offset >= 0 && offset < 32;
        }

        public static bool IsGainValueValid(short gain)
        {
            return gain >= 0 && gain < 16;
        }

        /// <summary>
        /// Clone a reference calibration into the current one
        /// </summary>
        /// <param name="ch">the reference calibration channel</param>
        public void Clone(CalibrationChannel ch)
        {
            Channel = ch.Channel;
            // These go through the range-checked setters, so an out-of-range source value leaves
            // this channel's old value in place.
            Offset = ch.Offset;
            Gain = ch.Gain;
            RefCalibrationChannel = ch;
        }

        /// <summary>
        /// Clear the calibration
        /// </summary>
        public void Clear()
        {
            Channel = 0;
            Gain = 0;
            Offset = 0;
        }
        #endregion

        #region Fields
        public CalibrationChannel()
        {
        }

        private short _channel;
        private short _gain;
        private short _offset;
        private CalibrationChannel _refCalibrationChannel;
        #endregion
    }
}
namespace Shared
{
    /// <summary>
    /// customer info
    /// </summary>
    public class CustomerInfo : Model
    {
        /// <summary>
        /// the first customer info, default value 0
        /// </summary>
        [XmlAttribute]
        public short Info0
        {
            set
            {
                if (_info0 == value)
                    return;

                _info0 = value;
                OnPropertyChanged("Info0");
            }
            get
            {
                return _info0;
            }
        }

        /// <summary>
        /// the second customer info, default value 0
        /// </summary>
        [XmlAttribute]
        public short Info1
        {
            set
            {
                if (_info1 == value)
                    return;

                _info1 = value;
                OnPropertyChanged("Info1");
            }
            get
            {
                return _info1;
            }
        }

        /// <summary>
        /// the third customer info, default value 0
        /// </summary>
        [XmlAttribute]
        public short Info2
        {
            set
            {
                if (_info2 == value)
                    return;

                _info2 = value;
                OnPropertyChanged("Info2");
            }
            get
            {
                return _info2;
            }
        }

        /// <summary>
        /// the fourth customer info, default value 0
        /// </summary>
        [XmlAttribute]
        public short Info3
        {
            set
            {
                if (_info3 == value)
                    return;

                _info3 = value;
                OnPropertyChanged("Info3");
            }
            get
            {
                return _info3;
            }
        }

        /// <summary>
        /// the reference customer info to compare to the one calibrated
        /// </summary>
        [XmlIgnore]
        public CustomerInfo RefCustomerInfo
        {
            get
            {
                return _refCustomerInfo;
            }
            set
            {
                if (_refCustomerInfo != value)
                {
                    _refCustomerInfo = value;
                    OnPropertyChanged("RefCustomerInfo");
                }
            }
        }

        /// <summary>
        /// Clone a reference customer into the current one
        /// </summary>
        /// <param name="c">the reference customer info</param>
        public void Clone(CustomerInfo c)
        {
            Info0 = c.Info0;
            Info1 = c.Info1;
            Info2 = c.Info2;
            Info3 = c.Info3;
            RefCustomerInfo = c;
        }

        /// <summary>
        /// Clear the customer info
        /// </summary>
        public void Clear()
        {
            Info0 = 0;
            Info1 = 0;
            Info2 = 0;
            Info3 = 0;
        }

        private short _info0;
        private short _info1;
        private short _info2;
        private short _info3;
        private CustomerInfo _refCustomerInfo;
    }

}
namespace Shared
{
    public class TouchFrequency : Model
    {
        /// <summary>
        /// The default value of the touch freq [0_320Hz]
        /// </summary>
        [XmlAttribute]
        public short DefaultScan
        {
            set
            {
                if (_defaultScan != value)
                {
                    _defaultScan = value;
                    // The two fields are kept in step. For example, 125 gives 12.5.
                    _defaultScanDiv10 = value / 10.0;
                    OnPropertyChanged("DefaultScan");
                    OnPropertyChanged("DefaultScanDiv10");
                }
            }
            get
            {
                return _defaultScan;
            }
        }

        /// <summary>
        /// The backup value of the touch freq [0_320Hz], use when charger is plugged
        /// </summary>
        [XmlAttribute]
        public short BackUp
        {
            set
            {
                if (_backUp != value)
                {
                    _backUp = value;
                    _backUpDiv10 = value / 10.0;
                    OnPropertyChanged("BackUp");
                    OnPropertyChanged("BackUpDiv10");
                }
            }
            get
            {
                return _backUp;
            }
        }

        /// <summary>
        /// The second backup value of the touch freq [0_320Hz], use when charger is plugged and "Secondary Freq" config is true
        /// </summary>
        [XmlAttribute]
        public short SecondBackUp
        {
            set
            {
                if (_secondBackUp != value)
                {
                    _secondBackUp = value;
                    _secondBackUpDiv10 = value / 10.0;
                    OnPropertyChanged("SecondBackUp");
                    OnPropertyChanged("SecondBackUpDiv10");
                }
            }
            get
            {
                return _secondBackUp;
            }
        }

        /// <summary>
        /// The default value of the frequency[0.0_32.0Hz]
        /// </summary>
        [XmlIgnore]
        public double DefaultScanDiv10
        {
            set
            {
                // ensure the value stays in bound
                if (_defaultScanDiv10 != value && value * 10.0 <= Int16.MaxValue)
                {
                    // Math.Round rounds halves to even. For example, 0.25 gives 2.5, which becomes
                    // 2, while the displayed value is 0.2. Likewise 12.46 gives 125 and displays
                    // 12.5.
                    _defaultScan = (Int16)Math.Round(value * 10.0);
                    _defaultScanDiv10 = Math.Round(value, 1);
                    OnPropertyChanged("DefaultScan");
                    OnPropertyChanged("DefaultScanDiv10");
                }
            }
            get
            {
                return _defaultScanDiv10;
            }
        }

        /// <summary>
        /// The backup frequency value of the frequency[0.0_32.0Hz]
        /// </summary>
        [XmlIgnore]
        public double BackUpDiv10
        {
            set
            {
                // ensure the value stays in bound
                if (_backUpDiv10 != value && value * 10.0 <= Int16.MaxValue)
                {
                    _backUp = (Int16)Math.Round(value * 10.0);
                    _backUpDiv10 = Math.Round(value, 1);
                    OnPropertyChanged("BackUp");
                    OnPropertyChanged("BackUpDiv10");
                }
            }
            get
            {
                return _backUpDiv10;
            }
        }

        /// <summary>
        /// The second backup frequency value of the frequency[0.0_32.0Hz]
        /// </summary>
        [XmlIgnore]
        public double SecondBackUpDiv10
        {
            set
            {
                // ensure the value stays in bound
                if (_secondBackUpDiv10 != value && value * 10.0 <= Int16.MaxValue)
                {
                    _secondBackUp = (Int16)Math.Round(value * 10.0);
                    _secondBackUpDiv10 = Math.Round(value, 1);
                    OnPropertyChanged("SecondBackUp");
                    OnPropertyChanged("SecondBackUpDiv10");
                }
            }
            get
            {
                return _secondBackUpDiv10;
            }
        }

        /// <summary>
        /// The reference calibration to compare to the one calibrated
        /// </summary>
        [XmlIgnore]
        public TouchFrequency RefTouchFrequency
        {
            get
            {
                return _refTouchFrequency;
            }
            set
            {
                if (_refTouchFrequency != value)
                {
                    _refTouchFrequency = value;
                    OnPropertyChanged("RefTouchFrequency");
                }
            }
        }

        /// <summary>
        /// Clone a reference of touch freq into the current one
        /// </summary>
        /// <param name="tf">the reference TouchFrequency</param>
        public void Clone(TouchFrequency tf)
        {
            // This copies through the setters, so the Div10 values and their notifications stay in
            // step with the raw ones.
            DefaultScan = tf.DefaultScan;
            BackUp = tf.BackUp;
            SecondBackUp = tf.SecondBackUp;
            RefTouchFrequency = tf;
        }

        /// <summary>
        /// Clear the TouchFrequency
        /// </summary>
        public void Clear()
        {
            DefaultScan = 0;
            BackUp = 0;
            SecondBackUp = 0;
        }

        private short _backUp;
        private short _defaultScan;
        private short _secondBackUp;
        private double _backUpDiv10;
        private double _defaultScanDiv10;
        private double _secondBackUpDiv10;
        private TouchFrequency _refTouchFrequency;
    }

}
