/*
 * Helpers around FLH, an XML header object whose root element is File, loaded through XFile. They
 * also load Intel HEX text into a flash byte array, read version bytes at fixed offsets of that
 * array, and turn version and part strings into ProtocolVersion and ChipID values. FramePosPair is
 * a plain position and size holder with no logic here.
 */
using System.Linq;
using System.Xml.Serialization;


namespace Shared
{
    public class FramePosPair
    {
        public long Position;
        public int Size;
    }

    [XmlRootAttribute("File")]
    public class FLH
    {
        public string Part { get; set; }
        public string Version { get; set; }
        public string BridgeMinVersion { get; set; }
        public string Description { get; set; }
        public string Date { get; set; }
        public string FileVersion { get; set; }
        public string Data { get; set; }

        public static FLH ReadFromXmlString(string xmlText)
        {
            return XFile.ReadFromXmlString<FLH>(xmlText);
        }

        public static FLH ReadFromXmlFile(string fileName)
        {
            return XFile.ReadFromXmlFile<FLH>(fileName);
        }

        /// <summary>
        /// Opens the file read-only and hands the reader to LoadHexStream, which closes it.
        /// flashBytes must be large enough for every address the file writes.
        /// </summary>
        public static bool LoadHexFile(string filePath, byte[] flashBytes, out int firstAddress, out int lastAddress)
        {
            System.IO.FileStream fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            System.IO.StreamReader sr = new System.IO.StreamReader(fs);
            return LoadHexStream(sr, flashBytes, out firstAddress, out lastAddress);
        }

        /// <summary>
        /// Reads the record fields by fixed character position: 1-2 for the byte count, 3-6 for the
        /// address, 7-8 for the type, and data from 9. Type 04 records set the upper address digits
        /// used by later records, type 00 records are written into flashBytes, and all other types
        /// are skipped. firstAddress comes from the first data record, lastAddress is the last byte
        /// written, and the reader is closed before returning.
        /// </summary>
        public static bool LoadHexStream(System.IO.TextReader sr, byte[] flashBytes, out int firstAddress, out int lastAddress)
        {
            int length;
            ushort address;
            string upperHalfAddr = "00";
            firstAddress = -1;
            lastAddress = 0;

            //Initialize the entire array with 0xFF
            for (int loop = 0; loop < flashBytes.Length; loop++)
                flashBytes[loop] = 0xFF;

            while (sr.Peek() != -1)
            {
                string temp = sr.ReadLine();

                if (string.IsNullOrWhiteSpace(temp) == false)
                {
                    temp = temp.Trim();

                    string recordType = temp.Substring(7, 2);
                    var lenStr = temp.Substring(1, 2);
                    length = int.Parse(lenStr, System.Globalization.NumberStyles.AllowHexSpecifier);

                    switch (recordType)
                    {
                        case "04": //Extended Linear Address Record
                            upperHalfAddr = temp.Substring(9, 4);
                            break;

                        case "00": //Data Record
                            var addrString = upperHalfAddr + temp.Substring(3, 4);

                            address = ushort.Parse(addrString, System.Globalization.NumberStyles.AllowHexSpecifier);

                            if (firstAddress == -1)
                            {
                                firstAddress = address;
                            }

                            ushort addr = address;
                            // For example, ":0300100012AB34.." has count 03 and address 0010, so
                            // it writes 0x12, 0xAB and 0x34 to 0x0010..0x0012 and leaves
                            // lastAddress at 0x0012.
                            for (int i = 0; i <= length - 1; i++)
                            {
                                flashBytes[addr] = byte.Parse(temp.Substring(9 + (i * 2), 2), System.Globalization.NumberStyles.AllowHexSpecifier);

                                lastAddress = addr;
                                addr++;
                            }

                            break;
                    }

                }

            }

            sr.Close();

            // Success is judged by lastAddress alone: if no data record is read it stays 0 and the
            // result is false.
            return (lastAddress != 0);
        }

        /// <summary>
        /// Reads Minor, Major and Protocol from three consecutive bytes, Minor first. For MAX11871
        /// they are at 32256-32258 (0x7E00-0x7E02); for MAX11874 and MAX11876 they are at
        /// 48640-48642 (0xBE00-0xBE02). Any other chip, or an array shorter than the checked
        /// length, returns the version as constructed.
        /// </summary>
        public static FourLevelVersion GetVersionInfoFromHex(byte[] hex, ChipID chipID)
        {
            var version = new FourLevelVersion();

            if (hex.Length >= 0x7E04 && chipID == ChipID.MAX11871)
            {
                version.Major = hex[32257];
                version.Minor = hex[32256];
                version.Protocol = hex[32258];
            }
            else if (hex.Length >= 0xBE04)
            {
                if (chipID == ChipID.MAX11874 || chipID == ChipID.MAX11876)
                {
                    version.Major = hex[48641];
                    version.Minor = hex[48640];
                    version.Protocol = hex[48642];
                }

            }

            return version;
        }

        /// <summary>
        /// Returns false and fills msg only when the version maps to Unknown and msg is not null;
        /// with a null msg it returns true.
        /// </summary>
        public static bool CheckProtocolInHeader(FLH flh, ref string msg)
        {
            bool retVal = true;
            ProtocolVersion versionFromVersionElem = FLH.GetProtocolVersion(flh.Version);
            if (versionFromVersionElem == ProtocolVersion.Unknown && msg != null)
            {
                msg = string.Format("Invalid FLH file(header): Protocol is not recognized!");
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Builds an enum name from the protocol number: for example, Protocol 3 gives "P3", and 0
        /// is renamed TouchImager. A name that matches no ProtocolVersion member exactly, case
        /// included, gives Unknown.
        /// </summary>
        public static ProtocolVersion GetProtocolVersion(string version)
        {
            FourLevelVersion v = new FourLevelVersion();
            v.Parse(version);

            string versionName = string.Format("P{0}", v.Protocol);
            if (versionName == "P0") versionName = "TouchImager";

            if (System.Enum.IsDefined(typeof(ProtocolVersion), versionName))
                return (ProtocolVersion)System.Enum.Parse(typeof(ProtocolVersion), versionName);
            else
                return ProtocolVersion.Unknown;
        }

        public static string GetFirmwareInfo(string version)
        {
            FourLevelVersion v = new FourLevelVersion();
            v.Parse(version);

            return string.Format("v{0}.{1} Build {2} Protocol {3}", v.Major, v.Minor, v.Build, v.Protocol);
        }

        /// <summary>
        /// Upper-cases and trims before the case-sensitive name lookup, so " max11871 " yields
        /// ChipID.MAX11871; partID must not be null.
        /// </summary>
        public static ChipID GetChipID(string partID)
        {
            partID = partID.ToUpper().Trim();
            if (System.Enum.IsDefined(typeof(ChipID), partID))
                return (ChipID)System.Enum.Parse(typeof(ChipID), partID);

            return ChipID.Unknown;
        }

        /// <summary>
        /// Tests RevA through RevH in order and returns the first match; Description must not be
        /// null.
        /// </summary>
        public string GetChipRev()
        {

            if (this.Description.Contains("RevA")){ return "A"; }
            if (this.Description.Contains("RevB")) { return "B";}
            if (this.Description.Contains("RevC")) { return "C";}
            if (this.Description.Contains("RevD")) { return "D"; }
            if (this.Description.Contains("RevE")) { return "E"; }
            if (this.Description.Contains("RevF")) { return "F"; }
            if (this.Description.Contains("RevG")) { return "G"; }
            if (this.Description.Contains("RevH")) { return "H"; }

            return "Unknown";
        }
    }
}
