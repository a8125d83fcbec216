/*
 * Converts touch-controller configurations between three forms: a binary packet, an in-memory list
 * of ConfigSubPacket objects, and an indented JSON text. It also maps selected entries to and from
 * typed production-test and touch settings. DecodeConfig and LoadJSONFile produce the subpacket
 * list and rebuild the static ParamInfoTable, which GetEntryInfo then uses to attach names,
 * groups, permissions and tunable flags to entries. The Set*Entry helpers and the meta builders
 * add records to that table. EncodeConfig and SaveJSONFile write the list back, and EncodeConfig
 * appends a checksum subpacket with a salted SHA-1 per subpacket. Most lookups go through
 * GetConfigSubpacket and GetConfigEntry, which throw when an ID is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using Shared;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace TouchController
{
    /// <summary>
    /// Every member is static, so all callers share one ParamInfoTable, whose contents come from
    /// the most recent DecodeConfig or LoadJSONFile plus any entries registered since.
    /// </summary>
    public class ConfigParser
    {
        /// <summary>
        /// Prefix fed to SHA-1 ahead of each subpacket's bytes. EncodeConfig and
        /// ParseConfigSubpackets both prepend it, so changing its length or bytes changes every
        /// stored and every recomputed subpacket hash together.
        /// </summary>
        private static byte[] SHA1SALT = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Parameter metadata keyed by (subpacket ID &lt;&lt; 32) + parameter ID; subpacket 0xf100
        /// with parameter 0x40002 gives key 0x0000F10000040002. It is null after DecodeConfig when
        /// no 0xffffff meta list exists, and AddEntryToParamInfoTable and BuildMetaSubPacket use it
        /// without a null check.
        /// </summary>
        private static Dictionary<UInt64, ParamInfo> ParamInfoTable;


        #region Config Search functions

        /// <summary>
        /// Linear search returning the first subpacket whose uID matches. A missing ID throws, and
        /// many callers below wrap the call in try/catch to fall back to default values.
        /// </summary>
        public static ConfigSubPacket GetConfigSubpacket(List<ConfigSubPacket> configList, UInt32 uID)
        {
            for (int i = 0; i < configList.Count; i++)
            {
                if (configList[i].uID == uID)
                {
                    return configList[i];
                }
            }

            throw new Exception(String.Format("Unable to find sub-packet [{0}]", uID));
        }

        /// <summary>
        /// Searches only the top-level entries of the subpacket, comparing GetID() with the
        /// untagged ID the callers pass (for example 0x40002 rather than a type-tagged form).
        /// Throws when nothing matches, unlike GetProductionConfigEntry.
        /// </summary>
        public static ConfigEntry GetConfigEntry(ConfigSubPacket subpacket, UInt32 uID)
        {
            foreach (ConfigEntry item in subpacket.entries)
            {
                if (item.GetID() == uID)
                {
                    return item;
                }
            }
            throw new Exception(String.Format("Unable to find entry [{0}]", uID));
        }

        /// <summary>
        /// Same search as GetConfigEntry, but a missing ID returns null. The Get*TestParams readers
        /// rely on that to keep the current field values, and the Set*Entry helpers rely on it to
        /// decide between updating and creating.
        /// </summary>
        public static ConfigEntry GetProductionConfigEntry(ConfigSubPacket subpacket, UInt32 uID)
        {
            foreach (ConfigEntry item in subpacket.entries)
            {
                if (item.GetID() == uID)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Ensures the subpacket holds an array entry with at least size elements and returns it.
        /// An existing entry with enough items is returned unchanged, whatever its element type or
        /// extra length. A shorter one is discarded and replaced by a fresh array of size float
        /// zeros, so its old values are lost. A newly created array is registered in
        /// ParamInfoTable, which must already exist.
        /// </summary>
        public static ConfigEntry GetProductionFloatArrayConfigEntry(ConfigSubPacket subpacket, UInt32 uID, string name, string group, int size)
        {
            ConfigEntry findEntry = null;
            foreach (ConfigEntry item in subpacket.entries)
            {
                if (item.GetID() == uID)
                {
                    // The test is at least, not exactly, so an array left from a larger panel is
                    // kept as it is, extra elements included.
                    if (item.Items.Count >= size)
                    {
                        return item;
                    }
                    else
                    {
                        findEntry = item;
                        break;
                    }
                }
            }

            //remove array element, if it is the wrong size when discovered
            if (findEntry != null)
            {
                // The old entry is removed before the replacement is built, so the new array is
                // appended at the end of Entries rather than taking the old entry's position.
                subpacket.Entries.Remove(findEntry);
            }

            //create sub array element
            List<ConfigEntry> subArray = new List<ConfigEntry>();
            for (int i=0; i<size; i++)
            {
                // Each element reuses the parent ID with type code 5 (float, as JSONFromEntry
                // names it) in the top byte; for example 0x40028 becomes 0x05040028, holding the
                // four bytes of 0.0f.
                ConfigEntry subEntry = new ConfigEntry((UInt32)(uID|(5u << 24)), subpacket.uID, BitConverter.GetBytes(0f), false, 255, false);
                subArray.Add(subEntry);
            }

            //create an array element and add it to sub packet
            findEntry = new ConfigEntry((UInt32)(uID | (9u << 24)), subpacket.uID, subArray, false, 255, false);
            // Name and Group have to be set before AddEntryToParamInfoTable, which encodes both
            // into the table record that BuildMetaSubPacket later writes out.
            findEntry.Name = name;
            findEntry.Group = group;
            subpacket.Entries.Add(findEntry);

            //add it to parameter table
            AddEntryToParamInfoTable(findEntry);

            return findEntry;
        }

        /// <summary>
        /// Returns the Value text of the element at index when the entry exists and the index lies
        /// in 0..Count-1, and otherwise the caller's default. The text-matrix builders rely on this
        /// to render missing or short arrays; asking for index 7 of a 4-item array returns the
        /// default.
        /// </summary>
        public static string GetItemValue(ConfigEntry entry, int index, String defualtValue)
        {
            if (entry != null && entry.Items.Count > index && index >= 0)
            {
                return entry.Items[index].Value;
            }
            else
            {
                return defualtValue;
            }
        }

        #endregion

        #region Typed Entry Set Functions

        /// <summary>
        /// Updates the Value text of an existing entry, or else creates an int32 entry with the
        /// given name and group. On the update path the name, group and stored type of the existing
        /// entry are left untouched, so only the value changes.
        /// </summary>
        public static void SetIntEntry(ConfigSubPacket subpacket, UInt32 uID, string name, string group, int value)
        {
            ConfigEntry entry = GetProductionConfigEntry(subpacket, uID);
            if (entry != null)
            {
                entry.Value = value.ToString();
                return;
            }

            // Type code 2 means int32 in JSONFromEntry; uID 0x40002 is stored as 0x02040002 with
            // the four little-endian bytes of value.
            entry = new ConfigEntry((UInt32)(uID | (2u << 24)), subpacket.uID, BitConverter.GetBytes(value), false, 255, false);
            entry.Name = name;
            entry.Group = group;
            subpacket.Entries.Add(entry);

            // Registers the new entry so that its encoded name and group reach the meta subpacket
            // built by BuildMetaSubPacket.
            AddEntryToParamInfoTable(entry);
        }

        /// <summary>
        /// Same pattern as SetIntEntry, with type code 1 (uint32) on a new entry.
        /// </summary>
        public static void SetUIntEntry(ConfigSubPacket subpacket, UInt32 uID, string name, string group, uint value)
        {
            ConfigEntry entry = GetProductionConfigEntry(subpacket, uID);
            if (entry != null)
            {
                entry.Value = value.ToString();
                return;
            }

            entry = new ConfigEntry((UInt32)(uID | (1u << 24)), subpacket.uID, BitConverter.GetBytes(value), false, 255, false);
            entry.Name = name;
            entry.Group = group;
            subpacket.Entries.Add(entry);

            AddEntryToParamInfoTable(entry);
        }

        /// <summary>
        /// Same pattern with type code 6 (bool). The update path stores value.ToString(), that is
        /// "True" or "False", which Boolean.Parse in the Get*Params readers accepts.
        /// </summary>
        public static void SetBoolEntry(ConfigSubPacket subpacket, UInt32 uID, string name, string group, bool value)
        {
            ConfigEntry entry = GetProductionConfigEntry(subpacket, uID);
            if (entry != null)
            {
                entry.Value = value.ToString();
                return;
            }

            entry = new ConfigEntry((UInt32)(uID | (6u << 24)), subpacket.uID, BitConverter.GetBytes(value), false, 255, false);
            entry.Name = name;
            entry.Group = group;
            subpacket.Entries.Add(entry);

            AddEntryToParamInfoTable(entry);
        }

        /// <summary>
        /// Same pattern with type code 7 (string). A new entry stores the text as ASCII bytes, so
        /// characters outside ASCII are replaced with '?'. The update path hands the string to
        /// Value as it is.
        /// </summary>
        public static void SetStringEntry(ConfigSubPacket subpacket, UInt32 uID, string name, string group, String value)
        {
            ConfigEntry entry = GetProductionConfigEntry(subpacket, uID);
            if (entry != null)
            {
                entry.Value = value;
                return;
            }

            entry = new ConfigEntry((UInt32)(uID | (7u << 24)), subpacket.uID, Encoding.ASCII.GetBytes(value), false, 255, false);
            entry.Name = name;
            entry.Group = group;
            subpacket.Entries.Add(entry);

            AddEntryToParamInfoTable(entry);
        }

        /// <summary>
        /// Same pattern with type code 5 (float). A new entry narrows the double to a 4-byte float
        /// and drops precision beyond that, while the update path writes the double's ToString
        /// text.
        /// </summary>
        public static void SetFloatEntry(ConfigSubPacket subpacket, UInt32 uID, string name, string group, double value)
        {
            ConfigEntry entry = GetProductionConfigEntry(subpacket, uID);
            if (entry != null)
            {
                entry.Value = value.ToString();
                return;
            }

            entry = new ConfigEntry((UInt32)(uID | (5u << 24)), subpacket.uID, BitConverter.GetBytes((float)value), false, 255, false);
            entry.Name = name;
            entry.Group = group;
            subpacket.Entries.Add(entry);

            AddEntryToParamInfoTable(entry);
        }
        #endregion

        #region Parameter (Config Entry) specific Functions

        /// <summary>
        /// Overload that searches the child Items of a map or array entry instead of a subpacket.
        /// Throws when no child matches.
        /// </summary>
        public static ConfigEntry GetConfigEntry(ConfigEntry entry, UInt32 uID)
        {
            foreach (ConfigEntry item in entry.Items)
            {
                if (item.GetID() == uID)
                {
                    return item;
                }
            }
            throw new Exception(String.Format("Unable to find entry [{0}]", uID));
        }

        /// <summary>
        /// Reads the resolution from entries 258 and 259 of subpacket 0xc100. Both outputs start at
        /// 1, and the empty catch keeps whatever was parsed before a failure: txPixels can already
        /// be set while rxPixels stays 1 when entry 259 is missing.
        /// </summary>
        public static void ExtractResolution(List<ConfigSubPacket> config, out int txPixels, out int rxPixels)
        {
            rxPixels = txPixels = 1;
            try
            {
                /* Sensordata resolution defined in config subpacket */
                ConfigSubPacket configsubpacket = GetConfigSubpacket(config, 0xc100);
                txPixels = Int32.Parse(GetConfigEntry(configsubpacket, 258).Value);
                rxPixels = Int32.Parse(GetConfigEntry(configsubpacket, 259).Value);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the label from meta-subpacket entries 6 and 7, the two config-version entries
        /// CreateMetaSubConfig creates. A missing subpacket or entry, or text that does not parse,
        /// yields v0.0.
        /// </summary>
        public static string ExtractConfigVersion(List<ConfigSubPacket> config)
        {
            try
            {
                ConfigSubPacket metaConfig = GetConfigSubpacket(config, Const.META_ID);
                uint major = UInt32.Parse(GetConfigEntry(metaConfig, 6).Value);
                uint minor = UInt32.Parse(GetConfigEntry(metaConfig, 7).Value);

                // Major 2 and minor 5, for instance, produce "MTP Configuration v2.5".
                return String.Format("MTP Configuration v{0}.{1}", major, minor);
            }
            catch
            { }

            //default case
            return "MTP Configuration v0.0";
        }

        /// <summary>
        /// Reads entries 0 and 1 of subpacket 0xc100 as major and minor; both stay 0 on failure,
        /// and a failure on the minor entry leaves major already set. EncodeConfig copies these
        /// values into the checksum subpacket.
        /// </summary>
        public static void ExtractFirmwareVersion(List<ConfigSubPacket> config, out int major, out int minor)
        {
            major = 0;
            minor = 0;

            try
            {
                /* assumes the first 2 entries in 0xc100 are firmware version */
                ConfigSubPacket configsubpacket = GetConfigSubpacket(config, 0xc100);

                major = Int32.Parse(GetConfigEntry(configsubpacket, 0).Value);
                minor = Int32.Parse(GetConfigEntry(configsubpacket, 1).Value);
            }
            catch
            { }
        }

        /// <summary>
        /// Makes one label per item of list entry 0x100 in subpacket 0xe100, using each item's
        /// child 0x30108. Stored values are tenths of kHz and are divided by 10, so 1250 becomes
        /// "[125kHz]". An exception returns the labels collected so far. A value that fails to
        /// parse adds no label, so result positions can differ from item positions.
        /// </summary>
        public static List<String> GetFreqList(IConfiguration config)
        {
            List<String> freqList = new List<String>();
            try
            {
                ConfigSubPacket panel = GetConfigSubpacket(config.ConfigList, 0xe100);
                ConfigEntry equipMic_freq = GetConfigEntry(panel, 0x100);
                for (int i = 0; i < equipMic_freq.Items.Count; i++)
                {
                    ConfigEntry ADC_freq = GetConfigEntry(equipMic_freq.Items[i], 0x30108);
                    if (ADC_freq != null)
                    {
                        double freq = 0;
                        // TryParse and String.Format both use the current culture, so the decimal
                        // separator in the parsed value and in the label follows the machine's
                        // settings.
                        if (double.TryParse(ADC_freq.Value, out freq))
                        {
                            freq = freq / 10;
                            freqList.Add(String.Format("[{0}kHz]", freq));
                        }
                    }
                }
            }
            catch
            {
            }

            return freqList;
        }

        /// <summary>
        /// Same labels as GetFreqList, followed by one "Production [...]" label for entry 0x30000
        /// of subpacket 0xf100 when GetProductionFreq finds it. An exception while reading the main
        /// list also skips the production label.
        /// </summary>
        public static List<String> GetFreqListEx(IConfiguration config)
        {   
            List<String> freqList = new List<String>();
            try {
                ConfigSubPacket panel = GetConfigSubpacket(config.ConfigList, 0xe100);
                ConfigEntry equipMic_freq = GetConfigEntry(panel, 0x100);
                for (int i = 0; i < equipMic_freq.Items.Count; i++) {
                    ConfigEntry ADC_freq = GetConfigEntry(equipMic_freq.Items[i], 0x30108);
                    if (ADC_freq != null) {
                        double freq = 0;
                        if (double.TryParse(ADC_freq.Value, out freq)) {
                            freq = freq / 10;
                            freqList.Add(String.Format("[{0}kHz]", freq));
                        }
                    }
                }

                ConfigEntry prod_freq = GetProductionFreq(config);
                if (prod_freq != null) {
                    double freq = 0;
                    if (double.TryParse(prod_freq.Value, out freq)) {
                        freq = freq / 10;
                        freqList.Add(String.Format("Production [{0}kHz]", freq));
                    }
                }
            }
            catch {
            }

            return freqList;
        }

        /// <summary>
        /// Removes item freqID from the gain table (entry 0x51a of 0xc100, when present) and from
        /// the frequency list (entry 0x100 of 0xe100), marking both modified so the two lists keep
        /// the same indices. The gain row is removed first, so if the frequency removal throws,
        /// null is returned after the gain table has already lost that row. On success returns the
        /// frequency list entry.
        /// </summary>
        public static ConfigEntry DeleteFreqList(IConfiguration config, int freqID)
        {
            ConfigEntry deleted_freq = null;
            ConfigEntry deleted_gain = null;

            try
            {
                deleted_gain = ConfigParser.GetAlgoGainTableEntry(config);
                if (deleted_gain != null) {
                    // RemoveAt throws for an index outside 0..Count-1, and the catch below turns
                    // that into a null result.
                    deleted_gain.Items.RemoveAt(freqID);
                    deleted_gain.IsModified = true;
                }

                /* remove an guaranteed entry */
                ConfigSubPacket panel = GetConfigSubpacket(config.ConfigList, 0xe100);
                deleted_freq = GetConfigEntry(panel, 0x100);
                deleted_freq.Items.RemoveAt(freqID);
                deleted_freq.IsModified = true;
            }
            catch
            {
                deleted_freq = null;
            }

            return deleted_freq;
        }

        /// <summary>
        /// Appends a copy of the first gain-table item and a copy of the first frequency-list item,
        /// so one new index becomes valid in both lists. It then sets the copied frequency's child
        /// 0x30108 to freq * 10, so 125 kHz is stored as "1250". An empty frequency list adds
        /// nothing but still returns the entry. An exception returns null, possibly after the gain
        /// copy was already added.
        /// </summary>
        public static ConfigEntry AddFreqList(IConfiguration config, int freq)
        {
            ConfigEntry added_freq = null;
            ConfigEntry added_gain = null;

            try
            {
                /* clone an entry */
                added_gain = ConfigParser.GetAlgoGainTableEntry(config);
                if (added_gain != null && added_gain.Items.Count > 0) {
                    // The new gain row copies item 0 as a whole, so it starts with the gains of
                    // the first frequency.
                    ConfigEntry cloned_gain = added_gain.Items[0].Clone();

                    /* add it to a list */
                    added_gain.Items.Add(cloned_gain);
                    added_gain.IsModified = true;
                }

                /* add an guaranteed entry */
                ConfigSubPacket panel = GetConfigSubpacket(config.ConfigList, 0xe100);
                added_freq = GetConfigEntry(panel, 0x100);
                if (added_freq.Items.Count > 0) {
                    ConfigEntry cloned_freq = added_freq.Items[0].Clone();

                    /* freq param should be in KHz */
                    ConfigEntry ADC_freq = ConfigParser.GetConfigEntry(cloned_freq, 0x30108);
                    // Stored in tenths of kHz; GetFreqList divides by 10 to display it again.
                    ADC_freq.Value = (freq * 10).ToString();

                    /* add it to a list */
                    added_freq.Items.Add(cloned_freq);
                    added_freq.IsModified = true;
                }
            }
            catch
            {
                added_freq = null;
            }

            return added_freq;
        }

        /// <summary>
        /// Returns entry 0x30000 of subpacket 0xf100, or null when either the subpacket or the
        /// entry is missing.
        /// </summary>
        public static ConfigEntry GetProductionFreq(IConfiguration config)
        {
            try
            {
                ConfigSubPacket production = GetConfigSubpacket(config.ConfigList, 0xf100);
                ConfigEntry ADC_Freq = GetConfigEntry(production, 0x30000);
                return ADC_Freq;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Writes freq * 10 (tenths of kHz, so 100 kHz becomes "1000") into the entry
        /// GetProductionFreq reads. A missing entry is logged and otherwise ignored.
        /// </summary>
        public static void SetProductionFreq(IConfiguration config, int freq)
        {
            try
            {
                ConfigSubPacket production = GetConfigSubpacket(config.ConfigList, 0xf100);
                ConfigEntry ADC_Freq = GetConfigEntry(production, 0x30000);
                ADC_Freq.Value = (freq * 10).ToString();
            }
            catch (Exception e)
            {
                Logger.AddError("Failed to save production frequency: {0}", e.Message);
            }
        }

        /// <summary>
        /// Checks that each production array in 0xf100 is large enough for the panel given by
        /// entries 0x10004 (Tx) and 0x10005 (Rx). Full matrices need at least rows*cols items, the
        /// pixel difference and tolerance matrices at least (rows-1)*(cols-1), and each button list
        /// exactly 4. For 10 Tx by 16 Rx that is 160, or 135 for the difference matrices. The first
        /// failing check, including a missing entry, logs its message, copies it to err and returns
        /// false.
        /// </summary>
        public static bool VerifyConfiguration(List<ConfigSubPacket> config, ref String err)
        {
            bool ret = true;
            err = String.Empty;
            try
            {
                /* verify the size, etc for open shorts test*/
                ConfigSubPacket production = GetConfigSubpacket(config, 0xf100);
                Int32 rowCount = Int32.Parse(GetConfigEntry(production, 0x10004).Value);//Tx count
                Int32 colCount = Int32.Parse(GetConfigEntry(production, 0x10005).Value);//Rx count

                ConfigEntry ignoreMatrixEntry = GetConfigEntry(production, 0x40028);
                // Fewer items fail the check but more are accepted, matching
                // GetProductionFloatArrayConfigEntry, which keeps oversized arrays.
                if (ignoreMatrixEntry.Items.Count < rowCount * colCount)
                {
                    throw new Exception("incorrect size for open shorts ignore matrix");
                }
                
                ConfigEntry driveUniformityMatrixEntry = GetConfigEntry(production, 0x40018);
                if (driveUniformityMatrixEntry.Items.Count < rowCount * colCount)
                {
                    throw new Exception("incorrect size for drive uniformity matrix");
                }

                ConfigEntry driveToleranceMatrixEntry = GetConfigEntry(production, 0x40019);
                if (driveToleranceMatrixEntry.Items.Count < rowCount * colCount)
                {
                    throw new Exception("incorrect size for drive tolerance matrix");
                }

                ConfigEntry senseUniformityMatrixEntry = GetConfigEntry(production, 0x4001A);
                if (senseUniformityMatrixEntry.Items.Count < rowCount * colCount)
                {
                    throw new Exception("incorrect size for sense uniformity matrix");
                }

                ConfigEntry senseToleranceMatrixEntry = GetConfigEntry(production, 0x4001B);
                if (senseToleranceMatrixEntry.Items.Count < rowCount * colCount)
                {
                    throw new Exception("incorrect size for sense tolerance matrix");
                }

                ConfigEntry driveGoleenButtonValues = GetConfigEntry(production, 0x40060);
                // Button lists must hold exactly four values, the count rendered by the four-step
                // loops in GetOpenShortsTestParams and GetPixelTestParams.
                if (driveGoleenButtonValues.Items.Count != 4)
                {
                    throw new Exception("incorrect size for golden drive button values");
                }

                ConfigEntry driveButtonToleranceEntry = GetConfigEntry(production, 0x40061);
                if (driveButtonToleranceEntry.Items.Count != 4)
                {
                    throw new Exception("incorrect size for drive button tolerance values");
                }

                ConfigEntry senseGoleenButtonValues = GetConfigEntry(production, 0x40062);
                if (senseGoleenButtonValues.Items.Count != 4)
                {
                    throw new Exception("incorrect size for golden sense button values");
                }

                ConfigEntry senseButtonToleranceEntry = GetConfigEntry(production, 0x40063);
                if (senseButtonToleranceEntry.Items.Count != 4)
                {
                    throw new Exception("incorrect size for sense button tolerance values");
                }

                ConfigEntry pixelIgnoreMatrixEntry = GetConfigEntry(production, 0x40038);
                if (pixelIgnoreMatrixEntry.Items.Count < rowCount * colCount)
                {
                    throw new Exception("incorrect size for pixel ignore matrix");
                }

                ConfigEntry differenceMatrixEntry = GetConfigEntry(production, 0x40016);
                // The difference matrices leave out the last row and column, matching the
                // colCount-1 stride used in GetPixelTestParams and SetPixelTestParams.
                if (differenceMatrixEntry.Items.Count < (rowCount-1) * (colCount - 1))
                {
                    throw new Exception("incorrect size for pixel diff matrix");
                }

                ConfigEntry toleranceMatrixEntry = GetConfigEntry(production, 0x40017);
                if (toleranceMatrixEntry.Items.Count < (rowCount - 1) * (colCount - 1))
                {
                    throw new Exception("incorrect size for pixel tolerance matrix");
                }

                ConfigEntry pixelButtonGoldenValues = GetConfigEntry(production, 0x4005E);
                if (pixelButtonGoldenValues.Items.Count != 4)
                {
                    throw new Exception("incorrect size for golden pixel button values");
                }

                ConfigEntry pixelButtonToleranceEntry = GetConfigEntry(production, 0x4005F);
                if (pixelButtonToleranceEntry.Items.Count != 4)
                {
                    throw new Exception("incorrect size for pixel button tolerance values");
                }

                ConfigEntry patternMatrix = GetConfigEntry(production, 0x4005D);
                if (patternMatrix.Items.Count < rowCount * colCount)
                {
                    throw new Exception("incorrect size for pattern matrix");
                }

                // One signal peak table per operating point. GetNumOfOP and GetGainTable fall back
                // to the 0xe100 panel layout when 0xc100 has no entry 0x51a.
                int peakCount = GetNumOfOP(config);
                for (int i = 0; i < peakCount; i++)
                {
                    ConfigEntry signalPeakTable = GetGainTable(config, i);
                    if (signalPeakTable.Items.Count < rowCount * colCount)
                    {
                        throw new Exception("incorrect size for signal peak table");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.AddError("Verify configuration failed: {0}", e.Message);
                ret = false;
                err = (String)e.Message;
            }

            return ret;
        }


        #endregion

        #region Test Params Get/Compose

        /// <summary>
        /// Copies bin codes and global options from subpacket 0xf100 into production. Each entry is
        /// optional, and a missing one leaves the field at its current value. A present entry whose
        /// text fails Int16, UInt16 or Boolean parsing throws out of the method, with the fields
        /// before it already updated. The IDs here must stay in step with SetTestGlobals.
        /// </summary>
        public static void GetTestGlobals(List<ConfigSubPacket> config, ProductionConfig production)
        {
            ConfigSubPacket productionSubPacket = GetConfigSubpacket(config, 0xf100);

            ConfigEntry entry = GetProductionConfigEntry(productionSubPacket, 0x40002);
            if (entry != null)
            {
                // Int16.Parse throws for text outside -32768..32767, which SetIntEntry can produce
                // because it stores any int.
                production.BinCodeMaxBridgeFail = Int16.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40039);
            if (entry != null)
            {
                production.BinCodeI2CFail = Int16.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x4003a);
            if (entry != null)
            {
                production.BinCodeChipSerialFail = Int16.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x4003b);
            if (entry != null)
            {
                production.BinCodeFirmwareFail = Int16.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x4003c);
            if (entry != null)
            {
                production.BinCodeConfigFail = Int16.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x4003d);
            if (entry != null)
            {
                production.BinCodeDriveUMinFail = Int16.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x4003e);
            if (entry != null)
            {
                production.BinCodeDriveUMaxFail = Int16.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x4003f);
            if (entry != null)
            {
                production.BinCodeDriveAverageFail = Int16.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40040);
            if (entry != null)
            {
                production.BinCodeDriveButtonFail = Int16.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40041);
            if (entry != null)
            {
                production.BinCodeDriveUniformityFail = Int16.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40042);
            if (entry != null)
            {
                production.BinCodeSenseUMinFail = Int16.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40043);
            if (entry != null)
            {
                production.BinCodeSenseUMaxFail = Int16.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40044);
            if (entry != null)
            {
                production.BinCodeSenseAverageFail = Int16.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40045);
            if (entry != null)
            {
                production.BinCodeSenseButtonFail = Int16.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40046);
            if (entry != null)
            {
                production.BinCodeSenseUniformityFail = Int16.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40047);
            if (entry != null)
            {
                production.BinCodePixelInnerFail = Int16.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40048);
            if (entry != null)
            {
                production.BinCodePixelEdgeFail = Int16.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40049);
            if (entry != null)
            {
                production.BinCodePixelBaselineFail = Int16.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x4004a);
            if (entry != null)
            {
                production.BinCodePixelBaselineDeltaFail = Int16.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x4004b);
            if (entry != null)
            {
                production.BinCodePixelButtonFail = Int16.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x4004c);
            if (entry != null)
            {
                production.BinCodeNoiseFail = Int16.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x4004d);
            if (entry != null)
            {
                production.BinCodeOtherFail = Int16.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x4004e);
            if (entry != null)
            {
                production.BinResetFail = Int16.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x4004f);
            if (entry != null)
            {
                production.BinHSyncFail = Int16.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40050);
            if (entry != null)
            {
                production.BinGSMFail = Int16.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40051);
            if (entry != null)
            {
                production.BinSensitivityFail = Int16.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x4001e);
            if (entry != null)
            {
                // Strings are copied as they are. The order of lookups does not matter, because
                // each one searches by ID.
                production.Globals.IDType = entry.Value;
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x4001c);
            if (entry != null)
            {
                production.Globals.FabName = entry.Value;
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x4001f);
            if (entry != null)
            {
                production.Globals.RetryTimes = UInt16.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40020);
            if (entry != null)
            {
                // Boolean.Parse accepts "True" or "False" in any letter case, which covers the
                // ToString text written by SetBoolEntry.
                production.Globals.StressTest = Boolean.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40021);
            if (entry != null)
            {
                production.Globals.AutoClearBarCode = Boolean.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40022);
            if (entry != null)
            {
                production.Globals.UseMultipleBoardProduction = Boolean.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40023);
            if (entry != null)
            {
                production.Globals.FlipHorizontal = Boolean.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40024);
            if (entry != null)
            {
                production.Globals.FlipVertical = Boolean.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40025);
            if (entry != null)
            {
                production.Globals.BarcodeRegex = entry.Value;
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40064);
            if (entry != null)
            {
                production.Globals.UseTabScreen = Boolean.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40066);
            if (entry != null)
            {
                production.Globals.LogFileNameHasTestResult = Boolean.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40067);
            if (entry != null)
            {
                production.Globals.PowerOffAfterTest = Boolean.Parse(entry.Value);
            }
        }

        /// <summary>
        /// Writes each global back to 0xf100 through the Set*Entry helpers; a missing entry is
        /// created under the group "Test Control &amp; Status" with the given display name. For an
        /// existing entry only the value changes. The subpacket must exist, otherwise
        /// GetConfigSubpacket throws.
        /// </summary>
        public static void SetTestGlobals(List<ConfigSubPacket> config, ProductionConfig production)
        {
            ConfigSubPacket productionSubPacket = GetConfigSubpacket(config, 0xf100);
            SetIntEntry(productionSubPacket, 0x40002, "Bin Code Bridge Fail", "Test Control & Status", production.BinCodeMaxBridgeFail);
            SetIntEntry(productionSubPacket, 0x40039, "Bin Code Comm Bus Fail", "Test Control & Status", production.BinCodeI2CFail);
            SetIntEntry(productionSubPacket, 0x4003a, "Bin Code Chip Serial Fail", "Test Control & Status", production.BinCodeChipSerialFail);
            SetIntEntry(productionSubPacket, 0x4003b, "Bin Code Firmware Fail", "Test Control & Status", production.BinCodeFirmwareFail);
            SetIntEntry(productionSubPacket, 0x4003c, "Bin Code Config Fail", "Test Control & Status", production.BinCodeConfigFail);
            SetIntEntry(productionSubPacket, 0x4003d, "Bin Code Drive UMin Fail", "Test Control & Status", production.BinCodeDriveUMinFail);
            SetIntEntry(productionSubPacket, 0x4003e, "Bin Code Drive UMax Fail", "Test Control & Status", production.BinCodeDriveUMaxFail);
            SetIntEntry(productionSubPacket, 0x4003f, "Bin Code Drive Average Fail", "Test Control & Status", production.BinCodeDriveAverageFail);
            SetIntEntry(productionSubPacket, 0x40040, "Bin Code Drive Button Fail", "Test Control & Status", production.BinCodeDriveButtonFail);
            SetIntEntry(productionSubPacket, 0x40041, "Bin Code Drive Uniformity Fail", "Test Control & Status", production.BinCodeDriveUniformityFail);
            SetIntEntry(productionSubPacket, 0x40042, "Bin Code Sense UMin Fail", "Test Control & Status", production.BinCodeSenseUMinFail);
            SetIntEntry(productionSubPacket, 0x40043, "Bin Code Sense UMax Fail", "Test Control & Status", production.BinCodeSenseUMaxFail);
            SetIntEntry(productionSubPacket, 0x40044, "Bin Code Sense Average Fail", "Test Control & Status", production.BinCodeSenseAverageFail);
            SetIntEntry(productionSubPacket, 0x40045, "Bin Code Sense Button Fail", "Test Control & Status", production.BinCodeSenseButtonFail);
            SetIntEntry(productionSubPacket, 0x40046, "Bin Code Sense Uniformity Fail", "Test Control & Status", production.BinCodeSenseUniformityFail);
            SetIntEntry(productionSubPacket, 0x40047, "Bin Code Pixel Inner Fail", "Test Control & Status", production.BinCodePixelInnerFail);
            SetIntEntry(productionSubPacket, 0x40048, "Bin Code Pixel Edge Fail", "Test Control & Status", production.BinCodePixelEdgeFail);
            SetIntEntry(productionSubPacket, 0x40049, "Bin Code Pixel Baseline Fail", "Test Control & Status", production.BinCodePixelBaselineFail);
            SetIntEntry(productionSubPacket, 0x4004a, "Bin Code Pixel Baseline Delta Fail", "Test Control & Status", production.BinCodePixelBaselineDeltaFail);
            SetIntEntry(productionSubPacket, 0x4004b, "Bin Code Pixel Button Fail", "Test Control & Status", production.BinCodePixelButtonFail);
            SetIntEntry(productionSubPacket, 0x4004c, "Bin Code Noise Fail", "Test Control & Status", production.BinCodeNoiseFail);
            SetIntEntry(productionSubPacket, 0x4004d, "Bin Code Other Fail", "Test Control & Status", production.BinCodeOtherFail);
            SetIntEntry(productionSubPacket, 0x4004e, "Bin Reset Fail", "Test Control & Status", production.BinResetFail);
            SetIntEntry(productionSubPacket, 0x4004f, "Bin HSync Fail", "Test Control & Status", production.BinHSyncFail);
            SetIntEntry(productionSubPacket, 0x40050, "Bin GSM Fail", "Test Control & Status", production.BinGSMFail);
            SetIntEntry(productionSubPacket, 0x40051, "Bin Sensitivity Fail", "Test Control & Status", production.BinSensitivityFail);

            SetStringEntry(productionSubPacket, 0x4001c, "Fab Name", "Test Control & Status", production.Globals.FabName);
            SetStringEntry(productionSubPacket, 0x4001e, "ID Type", "Test Control & Status", production.Globals.IDType);
            // RetryTimes is widened to uint and stored as uint32, which GetTestGlobals reads back
            // with UInt16.Parse.
            SetUIntEntry(productionSubPacket, 0x4001f, "Retry Times", "Test Control & Status", (uint)production.Globals.RetryTimes);
            SetBoolEntry(productionSubPacket, 0x40020, "Stress Test", "Test Control & Status", production.Globals.StressTest);
            SetBoolEntry(productionSubPacket, 0x40021, "Auto Clear Barcode", "Test Control & Status", production.Globals.AutoClearBarCode);
            SetBoolEntry(productionSubPacket, 0x40022, "Use Multiple Board Production", "Test Control & Status", production.Globals.UseMultipleBoardProduction);
            SetBoolEntry(productionSubPacket, 0x40023, "Flip Horizontal", "Test Control & Status", production.Globals.FlipHorizontal);
            SetBoolEntry(productionSubPacket, 0x40024, "Flip Vertical", "Test Control & Status", production.Globals.FlipVertical);
            SetStringEntry(productionSubPacket, 0x40025, "Barcode Regex", "Test Control & Status", production.Globals.BarcodeRegex);
            SetBoolEntry(productionSubPacket, 0x40064, "Use Tabbed Screen", "Test Control & Status", production.Globals.UseTabScreen);
            SetBoolEntry(productionSubPacket, 0x40066, "Add Test Result to Log File Name", "Test Control & Status", production.Globals.LogFileNameHasTestResult);
            SetBoolEntry(productionSubPacket, 0x40067, "Power Off After Test", "Test Control & Status", production.Globals.PowerOffAfterTest);
        }

        /// <summary>
        /// Reads the five connection-test fields from 0xf100 (0x40003 to 0x40007). Missing entries
        /// keep the current values, and unparsable text throws.
        /// </summary>
        public static void GetConnectionTestParams(List<ConfigSubPacket> config, ProductionConfig production)
        {
            ConfigSubPacket productionSubPacket = GetConfigSubpacket(config, 0xf100);

            ConfigEntry entry = GetProductionConfigEntry(productionSubPacket, 0x40003);
            if (entry != null)
            {
                production.ConnectionTestConfig.Description = entry.Value;
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40004);
            if (entry != null)
            {
                // Int32.Parse throws for non-numeric text and ends the method with the earlier
                // fields already set.
                production.ConnectionTestConfig.SequenceNumber = Int32.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40005);
            if (entry != null)
            {
                production.ConnectionTestConfig.TimeoutPeriod = Int32.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40006);
            if (entry != null)
            {
                production.ConnectionTestConfig.Enabled = Boolean.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40007);
            if (entry != null)
            {
                production.ConnectionTestConfig.AbortProductionOnFail = Boolean.Parse(entry.Value);
            }
        }

        /// <summary>
        /// Mirror of GetConnectionTestParams, using the same five IDs under the group "Connection
        /// Test".
        /// </summary>
        public static void SetConnectionTestParams(List<ConfigSubPacket> config, ProductionConfig production)
        {
            ConfigSubPacket productionSubPacket = GetConfigSubpacket(config, 0xf100);
            SetStringEntry(productionSubPacket, 0x40003, "Description", "Connection Test", production.ConnectionTestConfig.Description);
            SetIntEntry(productionSubPacket, 0x40004, "Sequence Number", "Connection Test", production.ConnectionTestConfig.SequenceNumber);
            SetIntEntry(productionSubPacket, 0x40005, "Timeout", "Connection Test", production.ConnectionTestConfig.TimeoutPeriod);
            SetBoolEntry(productionSubPacket, 0x40006, "Enabled", "Connection Test", production.ConnectionTestConfig.Enabled);
            SetBoolEntry(productionSubPacket, 0x40007, "Abort On Fail", "Connection Test", production.ConnectionTestConfig.AbortProductionOnFail);
        }

        /// <summary>
        /// Reads the noise-test fields. Sample count and threshold use 0x40010 and 0x40011, outside
        /// the 0x4002b..0x4002f block that holds the other five.
        /// </summary>
        public static void GetNoiseTestParams(List<ConfigSubPacket> config, ProductionConfig production)
        {
            ConfigSubPacket productionSubPacket = GetConfigSubpacket(config, 0xf100);

            ConfigEntry entry = GetProductionConfigEntry(productionSubPacket, 0x4002b);
            if (entry != null)
            {
                production.NoiseTestConfig.Description = entry.Value;
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x4002c);
            if (entry != null)
            {
                production.NoiseTestConfig.SequenceNumber = Int32.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x4002d);
            if (entry != null)
            {
                production.NoiseTestConfig.TimeoutPeriod = Int32.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x4002e);
            if (entry != null)
            {
                production.NoiseTestConfig.Enabled = Boolean.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x4002f);
            if (entry != null)
            {
                production.NoiseTestConfig.AbortProductionOnFail = Boolean.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40010);
            if (entry != null)
            {
                production.NoiseTestConfig.SampleCount = Int32.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40011);
            if (entry != null)
            {
                // Double.Parse uses the current culture, matching the ToString text SetFloatEntry
                // writes on the same machine.
                production.NoiseTestConfig.AbsoluteThreshold = Double.Parse(entry.Value);
            }
        }

        /// <summary>
        /// Mirror of GetNoiseTestParams. The threshold is stored as a float entry, so a newly
        /// created entry narrows the double.
        /// </summary>
        public static void SetNoiseTestParams(List<ConfigSubPacket> config, ProductionConfig production)
        {
            ConfigSubPacket productionSubPacket = GetConfigSubpacket(config, 0xf100);
            SetStringEntry(productionSubPacket, 0x4002b, "Description", "Noise Test", production.NoiseTestConfig.Description);
            SetIntEntry(productionSubPacket, 0x4002c, "Sequence Number", "Noise Test", production.NoiseTestConfig.SequenceNumber);
            SetIntEntry(productionSubPacket, 0x4002d, "Timeout", "Noise Test", production.NoiseTestConfig.TimeoutPeriod);
            SetBoolEntry(productionSubPacket, 0x4002e, "Enabled", "Noise Test", production.NoiseTestConfig.Enabled);
            SetBoolEntry(productionSubPacket, 0x4002f, "Abort On Fail", "Noise Test", production.NoiseTestConfig.AbortProductionOnFail);
            SetIntEntry(productionSubPacket, 0x40010, "Sample Count", "Noise Test", production.NoiseTestConfig.SampleCount);
            SetFloatEntry(productionSubPacket, 0x40011, "Absolute Threshold", "Noise Test", production.NoiseTestConfig.AbsoluteThreshold);
        }

        /// <summary>
        /// Fills the open-shorts settings and renders each threshold matrix as text. Cells are read
        /// row-major at r * colCount + c, each value is followed by ", " and each row ends in CRLF:
        /// a 2 by 2 matrix 0,1,0,0 becomes "0, 1, \r\n0, 0, \r\n". Missing cells default to 0
        /// (ignore), 1 (uniformity), 0.12 (tolerance), 0 (golden button) and 100 (button
        /// tolerance). rowCount and colCount are not checked against the stored sizes.
        /// </summary>
        public static void GetOpenShortsTestParams(List<ConfigSubPacket> config, ProductionConfig production, int rowCount, int colCount)
        {
            ConfigSubPacket productionSubPacket = GetConfigSubpacket(config, 0xf100);

            ConfigEntry entry = GetProductionConfigEntry(productionSubPacket, 0x40008);
            if (entry != null)
            {
                production.OpenShortsTestConfig.Description = entry.Value;
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40009);
            if (entry != null)
            {
                production.OpenShortsTestConfig.SequenceNumber = Int32.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x4000a);
            if (entry != null)
            {
                production.OpenShortsTestConfig.TimeoutPeriod = Int32.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x4000b);
            if (entry != null)
            {
                production.OpenShortsTestConfig.Enabled = Boolean.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x4000c);
            if (entry != null)
            {
                production.OpenShortsTestConfig.AbortProductionOnFail = Boolean.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40026);
            if (entry != null)
            {
                production.OpenShortsTestConfig.UseOffset = Boolean.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40027);
            if (entry != null)
            {
                production.OpenShortsTestConfig.EnableIgnoreMatrix = Boolean.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x4002a);
            if (entry != null)
            {
                production.OpenShortsTestConfig.SensePattern = entry.Value;
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40029);
            if (entry != null)
            {
                production.OpenShortsTestConfig.SampleCount = Int32.Parse(entry.Value);
            }

            // GetProductionConfigEntry returns null for absent arrays, and GetItemValue
            // substitutes the per-cell default, so no null checks are needed here.
            ConfigEntry ignoreMatrixEntry = GetProductionConfigEntry(productionSubPacket, 0x40028);
            ConfigEntry driveUniformityMatrixEntry = GetProductionConfigEntry(productionSubPacket, 0x40018);
            ConfigEntry driveToleranceMatrixEntry = GetProductionConfigEntry(productionSubPacket, 0x40019);
            ConfigEntry senseUniformityMatrixEntry = GetProductionConfigEntry(productionSubPacket, 0x4001A);
            ConfigEntry senseToleranceMatrixEntry = GetProductionConfigEntry(productionSubPacket, 0x4001B);
            ConfigEntry driveButtonGoldenValues = GetProductionConfigEntry(productionSubPacket, 0x40060);
            ConfigEntry driveButtonToleranceEntry = GetProductionConfigEntry(productionSubPacket, 0x40061);
            ConfigEntry senseButtonGoldenValues = GetProductionConfigEntry(productionSubPacket, 0x40062);
            ConfigEntry senseButtonToleranceEntry = GetProductionConfigEntry(productionSubPacket, 0x40063);
            StringBuilder ignoreMatrixSb = new StringBuilder();
            StringBuilder driveUniformityMatrixSb = new StringBuilder();
            StringBuilder driveToleranceMatrixSb = new StringBuilder();
            StringBuilder senseUniformityMatrixSb = new StringBuilder();
            StringBuilder senseToleranceMatrixSb = new StringBuilder();
            StringBuilder driveButtonGoldenSb = new StringBuilder();
            StringBuilder driveButtonToleranceSb = new StringBuilder();
            StringBuilder senseButtonGoldenSb = new StringBuilder();
            StringBuilder senseButtonToleranceSb = new StringBuilder();

            //build tabular text matrix
            for (int r = 0; r < rowCount; r++)
            {
                for (int c = 0; c < colCount; c++)
                {
                    ignoreMatrixSb.AppendFormat("{0}, ", GetItemValue(ignoreMatrixEntry, r * colCount + c, "0"));
                    driveUniformityMatrixSb.AppendFormat("{0}, ", GetItemValue(driveUniformityMatrixEntry, r * colCount + c, "1"));
                    driveToleranceMatrixSb.AppendFormat("{0}, ", GetItemValue(driveToleranceMatrixEntry, r * colCount + c, "0.12"));
                    senseUniformityMatrixSb.AppendFormat("{0}, ", GetItemValue(senseUniformityMatrixEntry, r * colCount + c, "1"));
                    senseToleranceMatrixSb.AppendFormat("{0}, ", GetItemValue(senseToleranceMatrixEntry, r * colCount + c, "0.12"));
                }
                ignoreMatrixSb.Append("\r\n");
                driveUniformityMatrixSb.Append("\r\n");
                driveToleranceMatrixSb.Append("\r\n");
                senseUniformityMatrixSb.Append("\r\n");
                senseToleranceMatrixSb.Append("\r\n");
            }

            // Exactly four button values are rendered, however many the stored list holds.
            for (int i = 0; i < 4; i++)
            {
                driveButtonGoldenSb.AppendFormat("{0}, ", GetItemValue(driveButtonGoldenValues, i, "0"));
                driveButtonToleranceSb.AppendFormat("{0}, ", GetItemValue(driveButtonToleranceEntry, i, "100"));
            }
            for (int i = 0; i < 4; i++)
            {
                senseButtonGoldenSb.AppendFormat("{0}, ", GetItemValue(senseButtonGoldenValues, i, "0"));
                senseButtonToleranceSb.AppendFormat("{0}, ", GetItemValue(senseButtonToleranceEntry, i, "100"));
            }

            //copy text matrix to test params
            production.OpenShortsTestConfig.IgnoreMatrixText = ignoreMatrixSb.ToString();
            production.OpenShortsTestConfig.Thresholds.Drive.UniformityMatrixText = driveUniformityMatrixSb.ToString();
            production.OpenShortsTestConfig.Thresholds.Drive.ToleranceMatrixText = driveToleranceMatrixSb.ToString();
            production.OpenShortsTestConfig.Thresholds.Sense.UniformityMatrixText = senseUniformityMatrixSb.ToString();
            production.OpenShortsTestConfig.Thresholds.Sense.ToleranceMatrixText = senseToleranceMatrixSb.ToString();
            production.OpenShortsTestConfig.Thresholds.Drive.ButtonGoldenValuesText = driveButtonGoldenSb.ToString();
            production.OpenShortsTestConfig.Thresholds.Drive.ButtonToleranceText = driveButtonToleranceSb.ToString();
            production.OpenShortsTestConfig.Thresholds.Sense.ButtonGoldenValuesText = senseButtonGoldenSb.ToString();
            production.OpenShortsTestConfig.Thresholds.Sense.ButtonToleranceText = senseButtonToleranceSb.ToString();
        }

        /// <summary>
        /// Writes the open-shorts settings and matrices back. Each array entry is first sized by
        /// GetProductionFloatArrayConfigEntry to at least rowCount * colCount (4 for button lists).
        /// It is then filled row-major from the typed matrices in production, which must have at
        /// least rowCount rows of colCount cells.
        /// </summary>
        public static void SetOpenShortsTestParams(List<ConfigSubPacket> config, ProductionConfig production, int rowCount, int colCount)
        {
            ConfigSubPacket productionSubPacket = GetConfigSubpacket(config, 0xf100);
            SetStringEntry(productionSubPacket, 0x40008, "Description", "OpenShorts Test", production.OpenShortsTestConfig.Description);
            SetIntEntry(productionSubPacket, 0x40009, "Sequence Number", "OpenShorts Test", production.OpenShortsTestConfig.SequenceNumber);
            SetIntEntry(productionSubPacket, 0x4000a, "Timeout", "OpenShorts Test", production.OpenShortsTestConfig.TimeoutPeriod);
            SetIntEntry(productionSubPacket, 0x40029, "Sample Count", "OpenShorts Test", production.OpenShortsTestConfig.SampleCount);
            SetStringEntry(productionSubPacket, 0x4002a, "Sense Pattern", "OpenShorts Test", production.OpenShortsTestConfig.SensePattern);
            SetBoolEntry(productionSubPacket, 0x4000b, "Enabled", "OpenShorts Test", production.OpenShortsTestConfig.Enabled);
            SetBoolEntry(productionSubPacket, 0x4000c, "Abort On Fail", "OpenShorts Test", production.OpenShortsTestConfig.AbortProductionOnFail);
            SetBoolEntry(productionSubPacket, 0x40026, "Use Offset", "OpenShorts Test", production.OpenShortsTestConfig.UseOffset);
            SetBoolEntry(productionSubPacket, 0x40027, "Use Ignore Matrix", "OpenShorts Test", production.OpenShortsTestConfig.EnableIgnoreMatrix);

            ConfigEntry ignoreMatrixEntry = GetProductionFloatArrayConfigEntry(productionSubPacket, 0x40028, "Ignore Matrix", "OpenShorts Test", rowCount * colCount);
            ConfigEntry driveUniformityMatrixEntry = GetProductionFloatArrayConfigEntry(productionSubPacket, 0x40018, "Drive Golden Uniformity Matrix", "OpenShorts Test", rowCount * colCount);
            ConfigEntry driveToleranceMatrixEntry = GetProductionFloatArrayConfigEntry(productionSubPacket, 0x40019, "Drive Tolerance Matrix", "OpenShorts Test", rowCount * colCount);
            ConfigEntry senseUniformityMatrixEntry = GetProductionFloatArrayConfigEntry(productionSubPacket, 0x4001A, "Sense Golden Uniformity Matrix", "OpenShorts Test", rowCount * colCount);
            ConfigEntry senseToleranceMatrixEntry = GetProductionFloatArrayConfigEntry(productionSubPacket, 0x4001B, "Sense Tolerance Matrix", "OpenShorts Test", rowCount * colCount);
            ConfigEntry driveButtonGoldenValues = GetProductionFloatArrayConfigEntry(productionSubPacket, 0x40060, "Drive Golden Button Values", "OpenShorts Test", 4);
            ConfigEntry driveButtonToleranceEntry = GetProductionFloatArrayConfigEntry(productionSubPacket, 0x40061, "Drive Button Tolerance", "OpenShorts Test", 4);
            ConfigEntry senseButtonGoldenValues = GetProductionFloatArrayConfigEntry(productionSubPacket, 0x40062, "Sense Golden Button Values", "OpenShorts Test", 4);
            ConfigEntry senseButtonToleranceEntry = GetProductionFloatArrayConfigEntry(productionSubPacket, 0x40063, "Sense Button Tolerance", "OpenShorts Test", 4);
            
            for (int r = 0; r < rowCount; r++)
            {
                for (int c = 0; c < colCount; c++)
                {
                    ignoreMatrixEntry.Items[r * colCount + c].Value = production.OpenShortsTestConfig.IgnoreMatrix[r][c].Value.ToString();
                    driveUniformityMatrixEntry.Items[r * colCount + c].Value = production.OpenShortsTestConfig.Thresholds.Drive.UniformityMatrix[r][c].Threshold.ToString();
                    driveToleranceMatrixEntry.Items[r * colCount + c].Value = production.OpenShortsTestConfig.Thresholds.Drive.ToleranceMatrix[r][c].Threshold.ToString();
                    senseUniformityMatrixEntry.Items[r * colCount + c].Value = production.OpenShortsTestConfig.Thresholds.Sense.UniformityMatrix[r][c].Threshold.ToString();
                    senseToleranceMatrixEntry.Items[r * colCount + c].Value = production.OpenShortsTestConfig.Thresholds.Sense.ToleranceMatrix[r][c].Threshold.ToString(); 
                }
            }

            // The loop bound is ButtonTolerance.Count for both lists, so ButtonGoldenValues needs
            // at least as many items, and the stored arrays (at least 4 long) must have room for
            // that count.
            for (int i = 0; i < production.OpenShortsTestConfig.Thresholds.Drive.ButtonTolerance.Count; ++i)
            {
                driveButtonGoldenValues.Items[i].Value = production.OpenShortsTestConfig.Thresholds.Drive.ButtonGoldenValues[i].Threshold.ToString();
                driveButtonToleranceEntry.Items[i].Value = production.OpenShortsTestConfig.Thresholds.Drive.ButtonTolerance[i].Threshold.ToString();
            }

            for (int i = 0; i < production.OpenShortsTestConfig.Thresholds.Sense.ButtonTolerance.Count; ++i)
            {
                senseButtonGoldenValues.Items[i].Value = production.OpenShortsTestConfig.Thresholds.Sense.ButtonGoldenValues[i].Threshold.ToString();
                senseButtonToleranceEntry.Items[i].Value = production.OpenShortsTestConfig.Thresholds.Sense.ButtonTolerance[i].Threshold.ToString();
            }
        }

        /// <summary>
        /// Replaces the drive golden uniformity matrix from a list of rows. The size comes from the
        /// input, with row 0 fixing the column count, so the list must be non-empty and every row
        /// at least that long. For 3 rows of 4, twelve values are stored, and row 2 column 1 lands
        /// at index 2*4+1 = 9.
        /// </summary>
        public static void SetOpenShortsDriveUniformityMatrix(List<ConfigSubPacket> config, List<List<Double>> matrix)
        {
            int rowCount = matrix.Count;
            int colCount = matrix[0].Count;
            ConfigSubPacket productionSubPacket = GetConfigSubpacket(config, 0xf100);
            ConfigEntry driveUniformityMatrixEntry = GetProductionFloatArrayConfigEntry(productionSubPacket, 0x40018, "Drive Golden Uniformity Matrix", "OpenShorts Test", rowCount * colCount);

            for (int r = 0; r < rowCount; r++)
            {
                for (int c = 0; c < colCount; c++)
                {
                    driveUniformityMatrixEntry.Items[r * colCount + c].Value = matrix[r][c].ToString();
                }
            }
        }

        /// <summary>
        /// Writes buttonList into the drive golden button array. The array is sized to at least 4,
        /// so a longer list fits only if the stored array is already longer.
        /// </summary>
        public static void SetOpenShortsDriveButton(List<ConfigSubPacket> config, List<Double> buttonList)
        {
            ConfigSubPacket productionSubPacket = GetConfigSubpacket(config, 0xf100);
            ConfigEntry driveButtonGoldenValues = GetProductionFloatArrayConfigEntry(productionSubPacket, 0x40060, "Drive Golden Button Values", "OpenShorts Test", 4);
            for (int i = 0; i < buttonList.Count; ++i)
            {
                driveButtonGoldenValues.Items[i].Value = buttonList[i].ToString();
            }
        }

        /// <summary>
        /// Sense counterpart of SetOpenShortsDriveUniformityMatrix, writing entry 0x4001A with the
        /// same sizing and layout.
        /// </summary>
        public static void SetOpenShortsSenseUniformityMatrix(List<ConfigSubPacket> config, List<List<Double>> matrix)
        {
            int rowCount = matrix.Count;
            int colCount = matrix[0].Count;
            ConfigSubPacket productionSubPacket = GetConfigSubpacket(config, 0xf100);
            ConfigEntry senseUniformityMatrixEntry = GetProductionFloatArrayConfigEntry(productionSubPacket, 0x4001A, "Sense Golden Uniformity Matrix", "OpenShorts Test", rowCount * colCount);

            for (int r = 0; r < rowCount; r++)
            {
                for (int c = 0; c < colCount; c++)
                {
                    senseUniformityMatrixEntry.Items[r * colCount + c].Value = matrix[r][c].ToString();
                }
            }
        }

        /// <summary>
        /// Sense counterpart of SetOpenShortsDriveButton, writing entry 0x40062.
        /// </summary>
        public static void SetOpenShortsSenseButton(List<ConfigSubPacket> config, List<Double> buttonList)
        {
            ConfigSubPacket productionSubPacket = GetConfigSubpacket(config, 0xf100);
            ConfigEntry senseButtonGoldenValues = GetProductionFloatArrayConfigEntry(productionSubPacket, 0x40062, "Sense Golden Button Values", "OpenShorts Test", 4);
            for (int i = 0; i < buttonList.Count; ++i)
            {
                senseButtonGoldenValues.Items[i].Value = buttonList[i].ToString();
            }
        }

        /// <summary>
        /// Stores the enable flag in 0x40027 and each cell's pixel Value in ignore matrix 0x40028.
        /// The matrix is sized as the input's row count times the length of row 0.
        /// </summary>
        public static void SetOpenShortsIgnoreMatrix(List<ConfigSubPacket> config, List<List<TestPixel>> matrix, Boolean enableIgnoreMatrix)
        {
            int rowCount = matrix.Count;
            int colCount = matrix[0].Count;
            ConfigSubPacket productionSubPacket = GetConfigSubpacket(config, 0xf100);
            SetBoolEntry(productionSubPacket, 0x40027, "Use Ignore Matrix", "OpenShorts Test", enableIgnoreMatrix);
            ConfigEntry ignoreMatrixEntry = GetProductionFloatArrayConfigEntry(productionSubPacket, 0x40028, "Ignore Matrix", "OpenShorts Test", rowCount * colCount);

            for (int r = 0; r < rowCount; r++)
            {
                for (int c = 0; c < colCount; c++)
                {
                    ignoreMatrixEntry.Items[r * colCount + c].Value = matrix[r][c].Value.ToString();
                }
            }
        }

        /// <summary>
        /// Fills the pixel-test settings and renders its matrices as text. The ignore matrix is
        /// full size with stride colCount. The golden difference and tolerance matrices cover
        /// (rowCount-1) by (colCount-1) cells with stride colCount-1. For a 3 by 3 panel,
        /// difference indices are 0,1 in row 0 and 2,3 in row 1, and row 2 adds only a CRLF, so
        /// those two texts end with an empty line. Missing cells default to 0, and tolerances to
        /// 100.
        /// </summary>
        public static void GetPixelTestParams(List<ConfigSubPacket> config, ProductionConfig production, int rowCount, int colCount)
        {
            ConfigSubPacket productionSubPacket = GetConfigSubpacket(config, 0xf100);

            ConfigEntry entry = GetProductionConfigEntry(productionSubPacket, 0x40030);
            if (entry != null)
            {
                production.PixelTestConfig.Description = entry.Value;
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40031);
            if (entry != null)
            {
                production.PixelTestConfig.SequenceNumber = Int32.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40032);
            if (entry != null)
            {
                production.PixelTestConfig.TimeoutPeriod = Int32.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40033);
            if (entry != null)
            {
                production.PixelTestConfig.Enabled = Boolean.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40034);
            if (entry != null)
            {
                production.PixelTestConfig.AbortProductionOnFail = Boolean.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40036);
            if (entry != null)
            {
                production.PixelTestConfig.UseOffset = Boolean.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40037);
            if (entry != null)
            {
                production.PixelTestConfig.EnableIgnoreMatrix = Boolean.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40035);
            if (entry != null)
            {
                production.PixelTestConfig.SampleCount = Int32.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x4000D);
            if (entry != null)
            {
                // Double.Parse follows the current culture, like the ToString text SetFloatEntry
                // stores.
                production.PixelTestConfig.MinBaselineThreshold = Double.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x4000E);
            if (entry != null)
            {
                production.PixelTestConfig.MaxBaselineThreshold = Double.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x4000F);
            if (entry != null)
            {
                production.PixelTestConfig.DeltaBaselineThreshold = Double.Parse(entry.Value);
            }

            ConfigEntry ignoreMatrixEntry = GetProductionConfigEntry(productionSubPacket, 0x40038);
            ConfigEntry toleranceMatrixEntry = GetProductionConfigEntry(productionSubPacket, 0x40017);//tolerance
            ConfigEntry differenceMatrixEntry = GetProductionConfigEntry(productionSubPacket, 0x40016);//golden diff
            ConfigEntry buttonGoldenValues = GetProductionConfigEntry(productionSubPacket, 0x4005E);//golden button
            ConfigEntry buttonToleranceEntry = GetProductionConfigEntry(productionSubPacket, 0x4005F);//tolerance
            StringBuilder ignoreMatrixSb = new StringBuilder();
            StringBuilder differenceMatrixSb = new StringBuilder();
            StringBuilder toleranceMatrixSb = new StringBuilder();
            StringBuilder buttonGoldenSb = new StringBuilder();
            StringBuilder buttonToleranceSb = new StringBuilder();

            //build tabular text matrix
            for (int r = 0; r < rowCount; r++)
            {
                for (int c = 0; c < colCount; c++)
                {
                    ignoreMatrixSb.AppendFormat("{0}, ", GetItemValue(ignoreMatrixEntry, r * colCount + c, "0"));

                    //exclude last row and col
                    if (r < rowCount - 1 && c < colCount - 1)
                    {
                        // With stride colCount-1, colCount 16 puts row 1 column 0 at index 15.
                        differenceMatrixSb.AppendFormat("{0}, ", GetItemValue(differenceMatrixEntry, r * (colCount - 1) + c, "0"));
                        toleranceMatrixSb.AppendFormat("{0}, ", GetItemValue(toleranceMatrixEntry, r * (colCount - 1) + c, "100"));
                    }
                }
                ignoreMatrixSb.Append("\r\n");
                differenceMatrixSb.Append("\r\n");
                toleranceMatrixSb.Append("\r\n");
            }

            // Four button values are always rendered, with defaults 0 (golden) and 100 (tolerance)
            // for missing ones.
            for (int i = 0; i < 4; i++)
            {
                buttonGoldenSb.AppendFormat("{0}, ", GetItemValue(buttonGoldenValues, i, "0"));
                buttonToleranceSb.AppendFormat("{0}, ", GetItemValue(buttonToleranceEntry, i, "100"));
            }

            //copy text matrix to test params
            production.PixelTestConfig.IgnoreMatrixText = ignoreMatrixSb.ToString();
            production.PixelTestConfig.GoldenDiffMatrixText = differenceMatrixSb.ToString();
            production.PixelTestConfig.ToleranceMatrixText = toleranceMatrixSb.ToString();
            production.PixelTestConfig.ButtonGoldenValuesText = buttonGoldenSb.ToString();
            production.PixelTestConfig.ButtonToleranceText = buttonToleranceSb.ToString();
        }

        /// <summary>
        /// Writes the pixel-test settings back. Arrays are sized with the same full and reduced
        /// dimensions that GetPixelTestParams reads, and the typed matrices in production must
        /// cover those cells.
        /// </summary>
        public static void SetPixelTestParams(List<ConfigSubPacket> config, ProductionConfig production, int rowCount, int colCount)
        {
            ConfigSubPacket productionSubPacket = GetConfigSubpacket(config, 0xf100);
            SetStringEntry(productionSubPacket, 0x40030, "Description", "Pixel Test", production.PixelTestConfig.Description);
            SetIntEntry(productionSubPacket, 0x40031, "Sequence Number", "Pixel Test", production.PixelTestConfig.SequenceNumber);
            SetIntEntry(productionSubPacket, 0x40032, "Timeout", "Pixel Test", production.PixelTestConfig.TimeoutPeriod);
            SetBoolEntry(productionSubPacket, 0x40033, "Enabled", "Pixel Test", production.PixelTestConfig.Enabled);
            SetBoolEntry(productionSubPacket, 0x40034, "Abort On Fail", "Pixel Test", production.PixelTestConfig.AbortProductionOnFail);
            SetIntEntry(productionSubPacket, 0x40035, "Sample Count", "Pixel Test", production.PixelTestConfig.SampleCount);
            SetBoolEntry(productionSubPacket, 0x40036, "Use Offset", "Pixel Test", production.PixelTestConfig.UseOffset);
            SetBoolEntry(productionSubPacket, 0x40037, "Use Ignore Matrix", "Pixel Test", production.PixelTestConfig.EnableIgnoreMatrix);
            SetFloatEntry(productionSubPacket, 0x4000D, "Minimum Baseline Threshold", "Pixel Test", production.PixelTestConfig.MinBaselineThreshold);
            SetFloatEntry(productionSubPacket, 0x4000E, "Maximum Baseline Threshold", "Pixel Test", production.PixelTestConfig.MaxBaselineThreshold);
            SetFloatEntry(productionSubPacket, 0x4000F, "Delta Baseline Threshold", "Pixel Test", production.PixelTestConfig.DeltaBaselineThreshold);
            ConfigEntry ignoreMatrixEntry = GetProductionFloatArrayConfigEntry(productionSubPacket, 0x40038, "Ignore Matrix", "Pixel Test", rowCount * colCount);
            ConfigEntry differenceMatrixEntry = GetProductionFloatArrayConfigEntry(productionSubPacket, 0x40016, "Golden Difference Matrix", "Pixel Test", (rowCount - 1) * (colCount - 1));
            ConfigEntry toleranceMatrixEntry = GetProductionFloatArrayConfigEntry(productionSubPacket, 0x40017, "Difference Matrix Tolerance", "Pixel Test", (rowCount - 1) * (colCount - 1));
            ConfigEntry buttonGoldenValues = GetProductionFloatArrayConfigEntry(productionSubPacket, 0x4005E, "Golden Button Values", "Pixel Test", 4);
            ConfigEntry buttonToleranceEntry = GetProductionFloatArrayConfigEntry(productionSubPacket, 0x4005F, "Button Tolerance", "Pixel Test", 4);

            for (int r = 0; r < rowCount; r++)
            {
                for (int c = 0; c < colCount; c++)
                {
                    ignoreMatrixEntry.Items[r * colCount + c].Value = production.PixelTestConfig.IgnoreMatrix[r][c].Value.ToString();
                    if (r < rowCount - 1 && c < colCount - 1)
                    {
                        differenceMatrixEntry.Items[r * (colCount - 1) + c].Value = production.PixelTestConfig.GoldenDiffMatrix[r][c].Threshold.ToString();
                        toleranceMatrixEntry.Items[r * (colCount - 1) + c].Value = production.PixelTestConfig.ToleranceMatrix[r][c].Threshold.ToString();
                    }
                }
            }

            // As in SetOpenShortsTestParams, ButtonTolerance.Count bounds both lists, so
            // ButtonGoldenValues needs at least that many items.
            for (int i = 0; i < production.PixelTestConfig.ButtonTolerance.Count; ++i)
            {
                buttonGoldenValues.Items[i].Value = production.PixelTestConfig.ButtonGoldenValues[i].Threshold.ToString();
                buttonToleranceEntry.Items[i].Value = production.PixelTestConfig.ButtonTolerance[i].Threshold.ToString();
            }
        }

        /// <summary>
        /// Stores a difference matrix sized and strided by the input's own column count. That
        /// matches the colCount-1 stride GetPixelTestParams reads only when the input has
        /// colCount-1 columns.
        /// </summary>
        public static void SetPixelDiffMatrix(List<ConfigSubPacket> config, List<List<Double>> matrix)
        {
            int rowCount = matrix.Count;
            int colCount = matrix[0].Count;
            ConfigSubPacket productionSubPacket = GetConfigSubpacket(config, 0xf100);
            ConfigEntry differenceMatrixEntry = GetProductionFloatArrayConfigEntry(productionSubPacket, 0x40016, "Golden Difference Matrix", "Pixel Test", rowCount * colCount);

            for (int r = 0; r < rowCount; r++)
            {
                for (int c = 0; c < colCount; c++)
                {
                    differenceMatrixEntry.Items[r * colCount + c].Value = matrix[r][c].ToString();
                }
            }
        }

        /// <summary>
        /// Writes buttonList into the pixel golden button array 0x4005E, which is sized to at least
        /// 4.
        /// </summary>
        public static void SePixelButton(List<ConfigSubPacket> config, List<Double> buttonList)
        {
            ConfigSubPacket productionSubPacket = GetConfigSubpacket(config, 0xf100);
            ConfigEntry buttonGoldenValues = GetProductionFloatArrayConfigEntry(productionSubPacket, 0x4005E, "Golden Button Values", "Pixel Test", 4);
            for (int i = 0; i < buttonList.Count; ++i)
            {
                buttonGoldenValues.Items[i].Value = buttonList[i].ToString();
            }
        }

        /// <summary>
        /// Fills the sensitivity-test settings from 0x40052..0x4005c and renders the pattern matrix
        /// 0x4005d as row-major text, with missing cells shown as 0.
        /// </summary>
        public static void GetSensitivityTestParams(List<ConfigSubPacket> config, ProductionConfig production, int rowCount, int colCount)
        {
            ConfigSubPacket productionSubPacket = GetConfigSubpacket(config, 0xf100);

            ConfigEntry entry = GetProductionConfigEntry(productionSubPacket, 0x40052);
            if (entry != null)
            {
                production.SensitivityTestConfig.Description = entry.Value;
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40053);
            if (entry != null)
            {
                production.SensitivityTestConfig.SequenceNumber = Int32.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40054);
            if (entry != null)
            {
                production.SensitivityTestConfig.TimeoutPeriod = Int32.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40055);
            if (entry != null)
            {
                production.SensitivityTestConfig.Enabled = Boolean.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40056);
            if (entry != null)
            {
                production.SensitivityTestConfig.AbortProductionOnFail = Boolean.Parse(entry.Value);
            }
 
            entry = GetProductionConfigEntry(productionSubPacket, 0x40057);
            if (entry != null)
            {
                production.SensitivityTestConfig.SampleCount = Int32.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40058);
            if (entry != null)
            {
                production.SensitivityTestConfig.GainScanSampleCount = Int32.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x40059);
            if (entry != null)
            {
                production.SensitivityTestConfig.LowThreshold = Double.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x4005a);
            if (entry != null)
            {
                production.SensitivityTestConfig.HighThreshold = Double.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x4005b);
            if (entry != null)
            {
                production.SensitivityTestConfig.TouchThreshold = Double.Parse(entry.Value);
            }

            entry = GetProductionConfigEntry(productionSubPacket, 0x4005c);
            if (entry != null)
            {
                production.SensitivityTestConfig.ManualMode = Boolean.Parse(entry.Value);
            }

            ConfigEntry patternMatrixEntry = GetProductionConfigEntry(productionSubPacket, 0x4005d);
            StringBuilder patternMatrixSb = new StringBuilder();

            //build tabular text matrix
            for (int r = 0; r < rowCount; r++)
            {
                for (int c = 0; c < colCount; c++)
                {
                    patternMatrixSb.AppendFormat("{0}, ", GetItemValue(patternMatrixEntry, r * colCount + c, "0"));
                }
                patternMatrixSb.Append("\r\n");
            }

            //copy text matrix to test params
            production.SensitivityTestConfig.PatternMatrixText = patternMatrixSb.ToString();
        }

        /// <summary>
        /// Mirror of GetSensitivityTestParams. PatternMatrix cells are written as their ToString
        /// text into a float array sized rowCount * colCount.
        /// </summary>
        public static void SetSensitivityTestParams(List<ConfigSubPacket> config, ProductionConfig production, int rowCount, int colCount)
        {
            ConfigSubPacket productionSubPacket = GetConfigSubpacket(config, 0xf100);
            SetStringEntry(productionSubPacket, 0x40052, "Description", "Sensitivity Test", production.SensitivityTestConfig.Description);
            SetIntEntry(productionSubPacket, 0x40053, "Sequence Number", "Sensitivity Test", production.SensitivityTestConfig.SequenceNumber);
            SetIntEntry(productionSubPacket, 0x40054, "Timeout", "Sensitivity Test", production.SensitivityTestConfig.TimeoutPeriod);
            SetBoolEntry(productionSubPacket, 0x40055, "Enabled", "Sensitivity Test", production.SensitivityTestConfig.Enabled);
            SetBoolEntry(productionSubPacket, 0x40056, "Abort On Fail", "Sensitivity Test", production.SensitivityTestConfig.AbortProductionOnFail);
            SetIntEntry(productionSubPacket, 0x40057, "Sample Count", "Sensitivity Test", production.SensitivityTestConfig.SampleCount);
            SetIntEntry(productionSubPacket, 0x40058, "Gain Scan Sample Count", "Sensitivity Test", production.SensitivityTestConfig.GainScanSampleCount);
            SetFloatEntry(productionSubPacket, 0x40059, "Low Threshold", "Sensitivity Test", production.SensitivityTestConfig.LowThreshold);
            SetFloatEntry(productionSubPacket, 0x4005a, "High Threshold", "Sensitivity Test", production.SensitivityTestConfig.HighThreshold);
            SetFloatEntry(productionSubPacket, 0x4005b, "Touch Threshold", "Sensitivity Test", production.SensitivityTestConfig.TouchThreshold);
            SetBoolEntry(productionSubPacket, 0x4005c, "Manual Mode", "Sensitivity Test", production.SensitivityTestConfig.ManualMode);

            ConfigEntry patternMatrixEntry = GetProductionFloatArrayConfigEntry(productionSubPacket, 0x4005d, "Pattern Matrix", "Sensitivity Test", rowCount * colCount);
            for (int r = 0; r < rowCount; r++)
            {
                for (int c = 0; c < colCount; c++)
                {
                    patternMatrixEntry.Items[r * colCount + c].Value = production.SensitivityTestConfig.PatternMatrix[r][c].ToString();
                }
            }
        }

        #endregion

        #region Touch config set/get

        /// <summary>
        /// Loads the swap and flip flags from 0xc100, and the channel counts, channel maps and
        /// discrete button assignments from 0xf100, into TouchConfig. 65540, 65541, 65543 and 65544
        /// are 0x10004, 0x10005, 0x10007 and 0x10008; 327683 and 327684 are 0x50003 and 0x50004.
        /// Any exception is swallowed and leaves TouchConfig partly updated, for example with the
        /// Tx and Rx arrays rebuilt but button numbers unchanged.
        /// </summary>
        public static void GetTouchConfig(IConfiguration configuration)
        {
            try
            {
                if (configuration.ConfigList != null)
                {
                    ConfigSubPacket configsubpacket = ConfigParser.GetConfigSubpacket(configuration.ConfigList, 0xc100);
                    // bool.Parse needs "True" or "False" text in any case, the form SetTouchConfig
                    // writes with ToString.
                    configuration.TouchConfig.SwapXY = bool.Parse(ConfigParser.GetConfigEntry(configsubpacket, 266).Value);
                    configuration.TouchConfig.FlipHorizontal = bool.Parse(ConfigParser.GetConfigEntry(configsubpacket, 267).Value);
                    configuration.TouchConfig.FlipVertical = bool.Parse(ConfigParser.GetConfigEntry(configsubpacket, 268).Value);

                    ConfigSubPacket productionSubPacket = ConfigParser.GetConfigSubpacket(configuration.ConfigList, 0xf100);
                    // Byte.Parse limits the counts to 0..255, and larger text throws into the
                    // catch below.
                    configuration.TouchConfig.TxCount = Byte.Parse(ConfigParser.GetConfigEntry(productionSubPacket, 65540).Value);
                    configuration.TouchConfig.RxCount = Byte.Parse(ConfigParser.GetConfigEntry(productionSubPacket, 65541).Value);
                    configuration.TouchConfig.TxArray = new List<Channels>();
                    configuration.TouchConfig.RxArray = new List<Channels>();

                    ConfigEntry txMap = ConfigParser.GetConfigEntry(productionSubPacket, 65543);
                    ConfigEntry rxMap = ConfigParser.GetConfigEntry(productionSubPacket, 65544);
                    // Each channel records its position in the map as Channel and the stored
                    // mapping value as Number; SetTouchConfig writes Number back to the same
                    // position.
                    for (Byte i = 0; i < txMap.Items.Count; ++i)
                    {
                        Channels channel = new Channels();
                        channel.Channel = i;
                        channel.Number = Int16.Parse(txMap.Items[i].Value);
                        configuration.TouchConfig.TxArray.Add(channel);
                    }
                    for (Byte i = 0; i < rxMap.Items.Count; ++i)
                    {
                        Channels channel = new Channels();
                        channel.Channel = i;
                        channel.Number = Int16.Parse(rxMap.Items[i].Value);
                        configuration.TouchConfig.RxArray.Add(channel);
                    }
                    ConfigEntry buttonXMapConfigEntry = ConfigParser.GetConfigEntry(productionSubPacket, 327683);
                    ConfigEntry buttonYMapConfigEntry = ConfigParser.GetConfigEntry(productionSubPacket, 327684);

                    // The first X map value other than "255" becomes the X of every button. 255
                    // marks an unused slot, and -1 remains when all slots hold it.
                    Int32 xMap = -1;
                    for (Int32 i = 0; i < buttonXMapConfigEntry.Items.Count; i++)
                    {
                        if (buttonXMapConfigEntry.Items[i].Value != "255")
                        {
                            xMap = Int32.Parse(buttonXMapConfigEntry.Items[i].Value);
                            break;
                        }
                    }

                    // DiscreteButtons must already hold the buttons. The Y map needs at least that
                    // many items, otherwise indexing throws into the swallowing catch.
                    for(Int32 i = 0; i < configuration.TouchConfig.DiscreteButtons.Count; ++i)
                    {
                        Int32 yMap = Int32.Parse(buttonYMapConfigEntry.Items[i].Value);
                        if (yMap != 255)
                        {
                            // Packs X and Y, each plus one, into the high and low bytes: xMap 3
                            // and yMap 5 give (4 << 8) + 6 = 1030. SetTouchConfig reverses this,
                            // and -1 marks an unassigned button.
                            configuration.TouchConfig.DiscreteButtons[i].Number = (Int16)(((xMap+1)<<8) + (yMap+1));
                        }
                        else
                        {
                            configuration.TouchConfig.DiscreteButtons[i].Number = -1;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes TouchConfig back into 0xc100 and 0xf100: flags, counts, Tx and Rx channel maps by
        /// position, and the discrete button maps. It also stores the button count and Tx/Rx
        /// counts, each raised once per button that lands on a channel whose Number is 255. Finally
        /// it copies the plain TxCount and RxCount into 0xc100 entries 256, 257, 269 and 270. A
        /// failure is logged and stops the update at that point.
        /// </summary>
        public static void SetTouchConfig(IConfiguration configuration)
        {
            try
            {
                if (configuration.ConfigList != null)
                {
                    ConfigSubPacket configsubpacket = ConfigParser.GetConfigSubpacket(configuration.ConfigList, 0xc100);
                    ConfigParser.GetConfigEntry(configsubpacket, 266).Value = configuration.TouchConfig.SwapXY.ToString();
                    ConfigParser.GetConfigEntry(configsubpacket, 267).Value = configuration.TouchConfig.FlipHorizontal.ToString();
                    ConfigParser.GetConfigEntry(configsubpacket, 268).Value = configuration.TouchConfig.FlipVertical.ToString();

                    ConfigSubPacket productionSubPacket = ConfigParser.GetConfigSubpacket(configuration.ConfigList, 0xf100);
                    ConfigParser.GetConfigEntry(productionSubPacket, 65540).Value = configuration.TouchConfig.TxCount.ToString();
                    ConfigParser.GetConfigEntry(productionSubPacket, 65541).Value = configuration.TouchConfig.RxCount.ToString();
                    ConfigEntry txMap = ConfigParser.GetConfigEntry(productionSubPacket, 65543);
                    ConfigEntry rxMap = ConfigParser.GetConfigEntry(productionSubPacket, 65544);

                    Byte i;
                    // The stored maps must have at least as many items as TxArray and RxArray.
                    for (i = 0; i < configuration.TouchConfig.TxArray.Count; ++i)
                    {
                        txMap.Items[i].Value = configuration.TouchConfig.TxArray[i].Number.ToString();
                    }
                    for (i = 0; i < configuration.TouchConfig.RxArray.Count; ++i)
                    {
                        rxMap.Items[i].Value = configuration.TouchConfig.RxArray[i].Number.ToString();
                    }

                    // 65551 and 65552 are 0x1000F and 0x10010. They receive the counts including
                    // channels added for buttons, while 65540 and 65541 above keep the plain
                    // counts.
                    ConfigEntry txCountConfigEntry = ConfigParser.GetConfigEntry(productionSubPacket, 65551);//tx
                    ConfigEntry rxCountConfigEntry = ConfigParser.GetConfigEntry(productionSubPacket, 65552);//rx
                    ConfigEntry buttonXMapConfigEntry = ConfigParser.GetConfigEntry(productionSubPacket, 327683);
                    ConfigEntry buttonYMapConfigEntry = ConfigParser.GetConfigEntry(productionSubPacket, 327684);
                    ConfigEntry useTxForButtonConfigEntry = ConfigParser.GetConfigEntry(productionSubPacket, 327686);
                    ConfigEntry discreteButtonCountConfigEntry = ConfigParser.GetConfigEntry(productionSubPacket, 327680);
                    int discreteButtonCount = 0;
                    int newTxCount = configuration.TouchConfig.TxCount;
                    int newRxCount = configuration.TouchConfig.RxCount;

                    int xButtonMap = -1;
                    int yButtonMap = -1;
                    // Reset before the loop, so it ends "true" only when some button's X falls on
                    // an unused (255) Tx channel.
                    useTxForButtonConfigEntry.Value = "false";
                    //set all x button map to 255(not used)
                    for (i = 0; i < configuration.TouchConfig.DiscreteButtons.Count; ++i)
                    {
                        buttonXMapConfigEntry.Items[i].Value = 255.ToString();
                        if (configuration.TouchConfig.DiscreteButtons[i].Number == -1)
                        {
                            buttonYMapConfigEntry.Items[i].Value = 255.ToString();
                        }
                        else
                        {
                            // Unpacks the number built in GetTouchConfig: 1030 gives X = (1030 >>
                            // 8) - 1 = 3 and Y = (1030 & 0xff) - 1 = 5.
                            xButtonMap = ((configuration.TouchConfig.DiscreteButtons[i].Number >> 8) & 0xff) - 1;
                            yButtonMap = (configuration.TouchConfig.DiscreteButtons[i].Number & 0xff) - 1;
                            buttonXMapConfigEntry.Items[0].Value = xButtonMap.ToString();
                            buttonYMapConfigEntry.Items[i].Value = yButtonMap.ToString();
                            ++discreteButtonCount;

                            // A button whose Y falls on an Rx channel with Number 255 adds one to
                            // the Rx count written to 65552. Each button counts separately, so two
                            // such buttons add two.
                            foreach (Channels channel in configuration.TouchConfig.RxArray)
                            {
                                if (channel.Channel == yButtonMap && channel.Number == 255)
                                {
                                    ++newRxCount;
                                    break;
                                }
                            }

                            // The same test on the Tx side also sets entry 327686 (0x50006) to
                            // "true".
                            foreach (Channels channel in configuration.TouchConfig.TxArray)
                            {
                                if (channel.Channel == xButtonMap && channel.Number == 255)
                                {
                                    useTxForButtonConfigEntry.Value = "true";
                                    ++newTxCount;
                                    break;
                                }
                            }
                        }
                    }

                    discreteButtonCountConfigEntry.Value = discreteButtonCount.ToString();
                    txCountConfigEntry.Value = newTxCount.ToString();
                    rxCountConfigEntry.Value = newRxCount.ToString();

                    //sync
                    ConfigParser.GetConfigEntry(configsubpacket, 256).Value = configuration.TouchConfig.TxCount.ToString();
                    ConfigParser.GetConfigEntry(configsubpacket, 257).Value = configuration.TouchConfig.RxCount.ToString();
                    ConfigParser.GetConfigEntry(configsubpacket, 269).Value = configuration.TouchConfig.TxCount.ToString();
                    ConfigParser.GetConfigEntry(configsubpacket, 270).Value = configuration.TouchConfig.RxCount.ToString();
                }
            }
            catch (Exception e)
            {
                Logger.AddError("failed to set touch configuration: {0}", e.Message);
            }
        }
        #endregion

        #region Gain Table Helper Functions
        /// <summary>
        /// Returns entry 0x51a of subpacket 0xc100, or null when either is missing. DeleteFreqList
        /// and AddFreqList treat null as no gain table to keep in step.
        /// </summary>
        public static ConfigEntry GetAlgoGainTableEntry(List<ConfigSubPacket> config)
        {
            ConfigEntry algoGainTableEntry = null;
            try
            {
                ConfigSubPacket configsubpacket = GetConfigSubpacket(config, 0xc100);
                algoGainTableEntry = GetConfigEntry(configsubpacket, 0x51a);
            }
            catch
            {
                algoGainTableEntry = null;
            }

            return algoGainTableEntry;
        }

        /// <summary>
        /// Overload over configuration.ConfigList. A null list makes the inner lookup throw into
        /// its own catch and return null.
        /// </summary>
        public static ConfigEntry GetAlgoGainTableEntry(IConfiguration configuration)
        {
            return GetAlgoGainTableEntry(configuration.ConfigList);
        }

        /// <summary>
        /// Finds the gain table for operating point index. The first layout is item index of list
        /// 0x51a in 0xc100, child 0x532. If anything there throws, including an out-of-range index,
        /// the second layout is used: item index of list 0x100 in 0xe100, child 0x30303. Exceptions
        /// from the second layout are not caught and reach the caller, as in VerifyConfiguration.
        /// </summary>
        public static ConfigEntry GetGainTable(List<ConfigSubPacket> config, int index)
        {
            ConfigEntry specGainEntry = null;
            try
            {
                /* Shared Metrics Config */
                ConfigSubPacket sharedMetrics = GetConfigSubpacket(config, 0xc100);
                ConfigEntry opIndexEntryMap = GetConfigEntry(sharedMetrics, 0x51a);
                ConfigEntry indexEntry = opIndexEntryMap.Items[index];
                specGainEntry = GetConfigEntry(indexEntry, 0x532);
            }
            catch
            {
                /* Custom Test Paramater panel */
                ConfigSubPacket panel = GetConfigSubpacket(config, 0xe100);
                ConfigEntry equipMic_freq = GetConfigEntry(panel, 0x100);
                specGainEntry = GetConfigEntry(equipMic_freq.Items[index], (UInt32)(0x00030303));
            }
            return specGainEntry;
        }

        /* A simplifed version of the above */
        public static ConfigEntry GetGainTable(IConfiguration configuration, int index)
        {
            return GetGainTable(configuration.ConfigList, index);
        }

        /// <summary>
        /// Counts operating points from list 0x51a in 0xc100, or from list 0x100 in 0xe100 when the
        /// first is missing. The fallback is not guarded, so a configuration with neither throws to
        /// the caller.
        /// </summary>
        public static int GetNumOfOP(List<ConfigSubPacket> config)
        {
            int ret = 0;
            try
            {
                ConfigSubPacket sharedMetrics = GetConfigSubpacket(config, 0xc100);
                ConfigEntry opMap = GetConfigEntry(sharedMetrics, 0x51a);
                ret = opMap.Items.Count;
            }
            catch
            {
                /* Custom Test Paramater panel */
                ConfigSubPacket panel = GetConfigSubpacket(config, 0xe100);
                ConfigEntry equipMic_freq = GetConfigEntry(panel, 0x100);
                ret = equipMic_freq.Items.Count;
            }

            return ret;
        }

        public static int GetNumOfOP(IConfiguration configuration)
        {
            return GetNumOfOP(configuration.ConfigList);
        }

        /// <summary>
        /// Reads entry 0x100 of subpacket 0x3d314216 as an int. 1000 is returned when the subpacket
        /// or entry is missing or its text does not parse.
        /// </summary>
        public static int GetIdleTimeout(IConfiguration configuration)
        {
            int idleTimeout = 1000;
            try
            {
                ConfigSubPacket opIdleSubpacket = GetConfigSubpacket(configuration.ConfigList, 0x3d314216);
                ConfigEntry idleTimeoutEntry = GetConfigEntry(opIdleSubpacket, 0x00000100);
                idleTimeout = Int32.Parse(idleTimeoutEntry.Value);
            }
            catch
            {
                idleTimeout = 1000;
            }

            return idleTimeout;
        }

        #endregion

        #region JSON Functions

        /// <summary>
        /// Decorates an entry with metadata from ParamInfoTable, keyed by (SubPacketID &lt;&lt; 32)
        /// + GetID() like the table builders. A hit on an entry that is not an array element copies
        /// permission and tunable, and decodes group, description and name at the table's
        /// permission level. A miss, or any array element, takes the caller's defaults, and
        /// non-elements get their decimal ID as name (258 becomes "258").
        /// </summary>
        public static void GetEntryInfo(ConfigEntry entry, bool isTunable = false, int permission = 255)
        {
            ParamInfo item;
            UInt32 id = entry.GetID();

            UInt64 hash = entry.SubPacketID;
            // The shift happens after widening to UInt64, so the subpacket ID lands in the high 32
            // bits without overflow.
            hash = (hash << 32) + id;

            if(ParamInfoTable != null && !entry.IsArrayElement && ParamInfoTable.TryGetValue(hash, out item))
            {
                entry.Permission = item.Permission;
                entry.IsTunable = item.Tunable;

                if (!String.IsNullOrEmpty(item.Group))
                {
                    // Stored strings are XOR-coded, so they must be decoded with the same
                    // permission level EncodeParamName used.
                    entry.Group = DecodeParamName(id, item.Group, item.Permission);
                }
                else
                {
                    entry.Group = string.Empty;
                }
                if (!String.IsNullOrEmpty(item.Description))
                {
                    entry.Description = DecodeParamName(id, item.Description, item.Permission);
                }
                else
                {
                    entry.Description = string.Empty;
                }
                entry.Name = DecodeParamName(id, item.EncodedName, item.Permission);
            }
            else
            {
                entry.Group = string.Empty;
                entry.Permission = permission;
                entry.IsTunable = isTunable;
                entry.Description = string.Empty;

                if (!entry.IsArrayElement)
                {
                    entry.Name = id.ToString();
                }
            }
        }

        /// <summary>
        /// XORs each character of fake with a repeating key from User.Str: User.Str[level], or for
        /// level 255 User.Str[0] followed by User.Str[255]. XOR is its own inverse, so this undoes
        /// EncodeParamName for the same level. With a 3-character key, character 4 uses key
        /// position 4 % 3 = 1. An empty input, a level outside User.Str or an empty key string
        /// returns the decimal ID instead.
        /// </summary>
        private static String DecodeParamName(UInt32 ID, string fake, int level)
        {
            // Because of the bound check, level 255 reaches the combined key only when User.Str
            // has more than 255 elements.
            if (!String.IsNullOrEmpty(fake) && level < User.Str.Length && level >= 0 &&
                !String.IsNullOrEmpty(User.Str[level]))
            {
                char[] strGuide;
                if (level != 255)
                {
                    strGuide = User.Str[level].ToCharArray();
                }
                else
                {
                    strGuide = User.Str[0].ToCharArray();
                    strGuide = strGuide.Concat(User.Str[255].ToCharArray()).ToArray();
                }

                char[] chArr = fake.ToCharArray();
                char[] data = new char[fake.Length];
                for (Int32 i = 0; i < chArr.Length; i++)
                {
                    Int32 mod = i % strGuide.Length;
                    data[i] = (char)(chArr[i] ^ strGuide[mod]);
                }
                return new String(data);
            }

            return ID.ToString();
        }

        /// <summary>
        /// Same XOR transform as DecodeParamName. Here an out-of-range level or an empty key string
        /// returns an empty string instead of the ID, and there is no empty-input shortcut, so a
        /// null name throws.
        /// </summary>
        private static String EncodeParamName(UInt32 ID, string name, int level)
        {
            if (level < 0 || level >= User.Str.Length || String.IsNullOrEmpty(User.Str[level]))
            {
                return String.Empty;
            }

            char[] strGuide;
            if (level != 255)
            {
                strGuide = User.Str[level].ToCharArray();
            }
            else
            {
                strGuide = User.Str[0].ToCharArray();
                strGuide = strGuide.Concat(User.Str[255].ToCharArray()).ToArray();
            }

            char[] chArr = name.ToCharArray();
            char[] data = new char[chArr.Length];
            for (Int32 i = 0; i < chArr.Length; i++)
            {
                Int32 mod = i % strGuide.Length;
                data[i] = (char)(chArr[i] ^ strGuide[mod]);
            }

            return new String(data);
        }

        /// <summary>
        /// Serializes the subpacket list into one packet. Each subpacket is encoded by
        /// EncodeSubpacket and hashed with SHA-1 over SHA1SALT followed by its bytes. A checksum
        /// subpacket 0x6d536b43 is appended last, holding the firmware version and one {subpacket
        /// ID, hash} map per subpacket. The 16-byte header holds the signature DecodeConfig checks,
        /// uPacketID, zero, and the total length minus 4.
        /// </summary>
        public static void EncodeConfig(out byte[] buf, List<ConfigSubPacket> config, UInt32 uPacketID)
        {
            List<byte[]> subPacketBufList = new List<byte[]>();

            // Starts at the 16-byte header of four 32-bit words, and each encoded subpacket adds
            // its own length.
            int totalPacketLen = 16;

            //Append a checksum subpacket
            SHA1 sha1Provider = SHA1.Create();
            ConfigSubPacket metaSubpacket = new ConfigSubPacket();
            metaSubpacket.uID = 0x6d536b43;
            metaSubpacket.entries = new List<ConfigEntry>();

            int firmwareMajor;
            int firmwareMinor;
            ExtractFirmwareVersion(config, out firmwareMajor, out firmwareMinor);

            // Entries 0 and 1, both uint32, carry the firmware version read by
            // ExtractFirmwareVersion.
            metaSubpacket.entries.Add(new ConfigEntry((UInt32)(1u << 24), metaSubpacket.uID, BitConverter.GetBytes((UInt32)firmwareMajor), false, 255, false));
            metaSubpacket.entries.Add(new ConfigEntry((UInt32)((1u << 24) | 1), metaSubpacket.uID, BitConverter.GetBytes((UInt32)firmwareMinor), false, 255, false));

            List<ConfigEntry> listofsubPacketMetaData = new List<ConfigEntry>();
            // Entry 2 is an array (type 9) whose items the loop below adds, one map per subpacket.
            metaSubpacket.entries.Add(new ConfigEntry((UInt32)((9u << 24) | 2), metaSubpacket.uID, listofsubPacketMetaData, false, 255, false));

            byte[] newSubPacketBuf;
            ConfigEntry subPacketId;
            ConfigEntry subPacketHash;
            List<ConfigEntry> newSubPacketEntryWrapper;
            ConfigEntry subPacketEntryWrapper;
            foreach (ConfigSubPacket sub in config)
            {
                EncodeSubpacket(out newSubPacketBuf, sub);
                subPacketBufList.Add(newSubPacketBuf);
                totalPacketLen += newSubPacketBuf.Length;

                subPacketId = new ConfigEntry((UInt32)(1u << 24), metaSubpacket.uID, BitConverter.GetBytes((UInt32)sub.uID), false, 255, false);
                //calculate hash
                sha1Provider.Initialize();
                sha1Provider.TransformBlock(SHA1SALT, 0, SHA1SALT.Length, SHA1SALT, 0);
                sha1Provider.TransformFinalBlock(newSubPacketBuf, 0, newSubPacketBuf.Length);
                // ID 1 with type 0 stores the 20-byte digest as a binary blob, next to the uint32
                // subpacket ID at ID 0.
                subPacketHash = new ConfigEntry(1u, metaSubpacket.uID, sha1Provider.Hash, false, 255, false);

                newSubPacketEntryWrapper = new List<ConfigEntry>();
                newSubPacketEntryWrapper.Add(subPacketId);
                newSubPacketEntryWrapper.Add(subPacketHash);
                // Each ID/hash pair is wrapped in a map entry (type 8) with ID 0.
                subPacketEntryWrapper = new ConfigEntry((UInt32)(8u << 24), metaSubpacket.uID, newSubPacketEntryWrapper, false, 255, false);

                listofsubPacketMetaData.Add(subPacketEntryWrapper);
            }

            //append the checksum SubPacket at end
            EncodeSubpacket(out newSubPacketBuf, metaSubpacket);
            subPacketBufList.Add(newSubPacketBuf);
            totalPacketLen += newSubPacketBuf.Length;


            //create the full buffer
            buf = new byte[totalPacketLen];

            using (MemoryStream m = new MemoryStream(buf))
            {
                using (BinaryWriter br = new BinaryWriter(m))
                {
                    // Little-endian 32-bit words: signature, packet ID, zero, and length excluding
                    // the first word. DecodeConfig subtracts 12 from that length to get the bytes
                    // after the header: totalPacketLen 116 is written as 112, which leaves 100.
                    br.Write(0x63546d49);
                    br.Write(uPacketID);
                    br.Write(0);
                    br.Write(totalPacketLen-4);

                    // The subpacket buffers are copied straight into buf after the header; the
                    // BinaryWriter writes only the four header words.
                    int startIndex = 16;
                    foreach (byte[] packetItem in subPacketBufList)
                    {
                        packetItem.CopyTo(buf, startIndex);
                        startIndex += packetItem.Length;
                    }
                }
            }
        }

        /// <summary>
        /// Ensures a meta subpacket with Const.META_ID exists. A missing one is inserted at index 0
        /// with four zeroed uint32 entries: IDs 0 and 1 for the version, and 6 and 7 for the config
        /// version ExtractConfigVersion reads, each registered in ParamInfoTable. An existing one
        /// loses its 0xffffff metadata list so that BuildMetaSubPacket can add a fresh one.
        /// </summary>
        private static void CreateMetaSubConfig(List<ConfigSubPacket> config)
        {
            ConfigSubPacket metaSubPacket = null;
            //find the meta data sub packet
            foreach (ConfigSubPacket item in config)
            {
                if (Const.META_ID == item.uID)
                {
                    metaSubPacket = item;
                    break;
                }
            }

            //if not existing create a new one
            if (metaSubPacket == null)
            {
                metaSubPacket = new ConfigSubPacket();
                // Inserted first, so it comes before the other subpackets in encoded and JSON
                // output.
                config.Insert(0, metaSubPacket);
                metaSubPacket.uID = Const.META_ID;
                metaSubPacket.Entries = new List<ConfigEntry>();
                ConfigEntry majorEntry = new ConfigEntry((uint)(1u << 24), metaSubPacket.uID, BitConverter.GetBytes((uint)0), false, 255, false);
                majorEntry.Name = "major version";
                metaSubPacket.Entries.Add(majorEntry);
                AddEntryToParamInfoTable(majorEntry);

                ConfigEntry minorEntry = new ConfigEntry((uint)((1u << 24) | 1), metaSubPacket.uID, BitConverter.GetBytes((uint)0), false, 255, false);
                minorEntry.Name = "minor version";
                metaSubPacket.Entries.Add(minorEntry);
                AddEntryToParamInfoTable(minorEntry);

                ConfigEntry configMajorEntry = new ConfigEntry((uint)((1u << 24) | 6), metaSubPacket.uID, BitConverter.GetBytes((uint)0), false, 255, false);
                configMajorEntry.Name = "config version (major)";
                metaSubPacket.Entries.Add(configMajorEntry);
                AddEntryToParamInfoTable(configMajorEntry);

                ConfigEntry configMinorEntry = new ConfigEntry((uint)((1u << 24) | 7), metaSubPacket.uID, BitConverter.GetBytes((uint)0), false, 255, false);
                configMinorEntry.Name = "config version (minor)";
                metaSubPacket.Entries.Add(configMinorEntry);
                AddEntryToParamInfoTable(configMinorEntry);
            }
            else
            {
                //always clear its meta data
                for (int i = 0; i < metaSubPacket.Entries.Count; i++)
                {
                    if (metaSubPacket.Entries[i].GetID() == 0xffffff)
                    {
                        metaSubPacket.Entries.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the metadata list from ParamInfoTable. The meta subpacket gets map entry
        /// 0xffffff holding one map per table record, numbered 0, 1, 2 in enumeration order. Within
        /// each map, IDs 0 and 1 hold the subpacket and parameter IDs, then 2 group, 3 encoded
        /// name, 4 tunable, 5 permission and 6 description, the IDs UpdateParamInfoTable reads
        /// back. Empty group and description are left out. ParamInfoTable must not be null.
        /// </summary>
        public static void BuildMetaSubPacket(List<ConfigSubPacket> config)
        {
            CreateMetaSubConfig(config);
            for (int i=0; i < config.Count; i++ )
            {
                if (config[i].uID == Const.META_ID)
                {
                    List<ConfigEntry> subPacketMetaDataList = new List<ConfigEntry>();
                    ConfigEntry wrapper = new ConfigEntry((uint)((8u << 24) | 0xffffff), config[i].uID, subPacketMetaDataList, false, 255, false);

                    uint wrapperId = 0;
                    foreach (KeyValuePair<ulong, ParamInfo> map in ParamInfoTable)
                    {
                        uint paramId = (uint)(map.Key & 0xffffffff);
                        uint subPacketId = (uint)(map.Key >> 32);
                        List<ConfigEntry> subWrapper = new List<ConfigEntry>();
                        // wrapperId++ gives each map a distinct ID within the list, starting at 0.
                        ConfigEntry configWrapper = new ConfigEntry(wrapperId++ | (8u << 24), Const.META_ID, subWrapper, false, 255, false);
                        
                        //subpacket id
                        byte[] buf = BitConverter.GetBytes(subPacketId);
                        ConfigEntry data = new ConfigEntry((uint)(1u << 24), Const.META_ID, buf, false, 255, false);
                        configWrapper.Items.Add(data);

                        //param id
                        buf = BitConverter.GetBytes(paramId);
                        data = new ConfigEntry((uint)((1u << 24) | 1), Const.META_ID, buf, false, 255, false);
                        configWrapper.Items.Add(data);

                        //group string
                        if (!String.IsNullOrEmpty(map.Value.Group))
                        {
                            // Group, name and description are already coded in the table, so their
                            // UTF-8 bytes are stored unchanged, under type 0 (binary blob).
                            buf = Encoding.UTF8.GetBytes(map.Value.Group);
                            data = new ConfigEntry(2u, Const.META_ID, buf, false, 255, false);
                            configWrapper.Items.Add(data);
                        }

                        //encoded name string
                        buf = Encoding.UTF8.GetBytes(map.Value.EncodedName);
                        data = new ConfigEntry(3u, Const.META_ID, buf, false, 255, false);
                        configWrapper.Items.Add(data);

                        //tuning entry
                        buf = BitConverter.GetBytes(map.Value.Tunable);
                        data = new ConfigEntry((uint)((6u << 24) | 4), Const.META_ID, buf, false, 255, false);
                        configWrapper.Items.Add(data);

                        //security level entry
                        buf = BitConverter.GetBytes(map.Value.Permission);
                        data = new ConfigEntry((uint)((2u << 24) | 5), Const.META_ID, buf, false, 255, false);
                        configWrapper.Items.Add(data);

                        //description string
                        if (!String.IsNullOrEmpty(map.Value.Description))
                        {
                            buf = Encoding.UTF8.GetBytes(map.Value.Description);
                            data = new ConfigEntry(6u, Const.META_ID, buf, false, 255, false);
                            configWrapper.Items.Add(data);
                        }
                        subPacketMetaDataList.Add(configWrapper);
                    }
                    config[i].Entries.Add(wrapper);
                }
            }
        }

        /// <summary>
        /// Parses a packet in the layout EncodeConfig writes. It checks the signature, skips the
        /// packet ID and zero words, and passes the remaining packetSize - 12 bytes to
        /// ParseConfigSubpackets. ParamInfoTable is cleared first so no earlier table applies, then
        /// rebuilt from the meta list and used to decorate each entry. Parse errors are returned,
        /// but the metadata steps still run on the subpackets read so far. A buffer shorter than
        /// its stated sizes makes BinaryReader throw EndOfStreamException.
        /// </summary>
        public static ParseResult DecodeConfig(byte[] buf, out List<ConfigSubPacket> config, out ConfigSubPacket checksum)
        {
            config = null;
            checksum = null;

            using (MemoryStream m = new MemoryStream(buf))
            {
                using (BinaryReader br = new BinaryReader(m))
                {
                    UInt32 signature = br.ReadUInt32();
                    if (0x63546d49 != signature)
                    {
                        return ParseResult.Error;
                    }

                    // The packet ID and zero word are read and discarded; nothing in the result
                    // keeps the packet ID.
                    br.ReadUInt32();
                    br.ReadUInt32();

                    int packetSize = br.ReadInt32();
                    int packetLeft = packetSize - 12;

                    ParamInfoTable = null;
                    ParseResult ret = ParseConfigSubpackets(br, packetLeft, out config, out checksum);

                    // ParseConfigSubpackets keeps the checksum subpacket apart, so its entries are
                    // never decorated.
                    CreateParamInfoTable(config);
                    foreach (ConfigSubPacket item in config)
                    {
                        foreach (ConfigEntry entry in item.Entries)
                        {
                            GetAllEntryInfo(entry);
                        }
                    }

                    return ret;
                }
            }
        }

        /// <summary>
        /// Applies GetEntryInfo to an entry and, depth-first, to all its descendants. Children of
        /// an array entry then take the array's IsTunable, because GetEntryInfo gives entries
        /// flagged IsArrayElement the default false.
        /// </summary>
        private static void GetAllEntryInfo(ConfigEntry entry)
        {
            GetEntryInfo(entry, false, 255);
            if (entry.Items != null)
            {
                foreach(ConfigEntry item in entry.Items)
                {
                    GetAllEntryInfo(item);
                    if (entry.Type == "array")
                    {
                        item.IsTunable = entry.IsTunable;
                    }
                }
            }
        }

        /// <summary>
        /// Sorts each subpacket's entries, map children and the subpackets themselves by the
        /// decimal text of their IDs, not numerically: IDs 9, 10 and 100 end up as 10, 100, 9.
        /// Array children keep their order, since their position is their index.
        /// </summary>
        private static void OrderConfig(List<ConfigSubPacket> config)
        {
            foreach (ConfigSubPacket item in config)
            {
                foreach(ConfigEntry entry in item.Entries)
                {
                    OrderConfigEntry(entry);
                }

                // List.Sort is not stable, so entries with equal IDs may change their relative
                // order.
                item.Entries.Sort(delegate(ConfigEntry x, ConfigEntry y)
                {
                    return x.GetID().ToString().CompareTo(y.GetID().ToString());
                });
            }

            config.Sort(delegate(ConfigSubPacket x, ConfigSubPacket y)
            {
                return x.uID.ToString().CompareTo(y.uID.ToString());
            });
        }

        private static void OrderConfigEntry(ConfigEntry entry)
        {
            if (entry.Items != null)
            {
                foreach (ConfigEntry child in entry.Items)
                {
                    OrderConfigEntry(child);
                }
                if (entry.Type != "array")
                {
                    entry.Items.Sort(delegate(ConfigEntry x, ConfigEntry y)
                    {
                        return x.GetID().ToString().CompareTo(y.GetID().ToString());
                    });
                }
            }
        }

        /// <summary>
        /// Builds ParamInfoTable from every 0xffffff entry in the meta subpacket, one record per
        /// map item. Each such entry starts a new dictionary, so only the last one found
        /// contributes. Without any, ParamInfoTable keeps its previous value, which DecodeConfig
        /// sets to null.
        /// </summary>
        public static void CreateParamInfoTable(List<ConfigSubPacket> config)
        {
            for (int i = 0; i < config.Count; i++)
            {
                if (config[i].uID == Const.META_ID)
                {
                    foreach (ConfigEntry subPacketMetaData in config[i].entries)
                    {
                        if (subPacketMetaData.GetID() == 0xffffff)
                        {
                            ParamInfoTable = new Dictionary<UInt64, ParamInfo>();

                            foreach (ConfigEntry configMap in subPacketMetaData.Items)
                            {
                                UpdateParamInfoTable(configMap);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads one metadata map, with IDs 0 to 6 as BuildMetaSubPacket writes them, into a
        /// ParamInfo. It is stored under (SubPacketID &lt;&lt; 32) + ParamID, replacing any earlier
        /// record with that key. Missing items keep their defaults, with permission 255, and
        /// unparsable text throws to the caller.
        /// </summary>
        private static void UpdateParamInfoTable(ConfigEntry map)
        {
            ParamInfo info = new ParamInfo();
            info.Permission = 255;

            foreach (ConfigEntry item in map.Items)
            {
                uint id = item.GetID();
                if (id == 0)
                {
                    info.SubPacketID = UInt32.Parse(item.Value);
                }
                else if (id == 1)
                {
                    info.ParamID = UInt32.Parse(item.Value);
                }
                else if (id == 2)
                {
                    info.Group = item.Value;
                }
                else if (id == 3)
                {
                    info.EncodedName = item.Value;
                }
                else if (id == 4)
                {
                    info.Tunable = bool.Parse(item.Value);
                }
                else if (id == 5)
                {
                    info.Permission = int.Parse(item.Value);
                }
                else if (id == 6)
                {
                    info.Description = item.Value;
                }
            }

            UInt64 hash = info.SubPacketID;
            hash = (hash << 32) + info.ParamID;
            if (ParamInfoTable.ContainsKey(hash))
            {
                ParamInfoTable.Remove(hash);
            }
            ParamInfoTable.Add(hash, info);
        }

        /// <summary>
        /// Registers a newly created entry, coding its group and name at its own permission level
        /// with EncodeParamName; the description stays unset. A record with the same key is
        /// replaced.
        /// </summary>
        private static void AddEntryToParamInfoTable(ConfigEntry entry)
        {
            ParamInfo info = new ParamInfo();
            info.SubPacketID = entry.SubPacketID;
            info.ParamID = entry.GetID();
            info.Group = EncodeParamName(entry.GetID(), entry.Group, entry.Permission);
            info.Tunable = entry.IsTunable;
            info.Permission = entry.Permission;
            info.EncodedName = EncodeParamName(entry.GetID(), entry.Name, entry.Permission);

            UInt64 hash = info.SubPacketID;
            hash = (hash << 32) + info.ParamID;
            if (ParamInfoTable.ContainsKey(hash))
            {
                ParamInfoTable.Remove(hash);
            }
            ParamInfoTable.Add(hash, info);
        }

        /// <summary>
        /// Reads subpackets until nPacketSize bytes are used. Each has an 8-byte header of ID and
        /// size, the size including the header, and entries use the same header form. ID 0x6d536b43
        /// goes to checksum, all others to config in file order. The salt plus the raw subpacket
        /// bytes are copied aside for sub.hash. Sizes below 8 or byte counts that overrun return
        /// Error; any other non-Success result from an entry is kept and returned.
        /// </summary>
        private static ParseResult ParseConfigSubpackets(BinaryReader br, int nPacketSize, out List<ConfigSubPacket> config, out ConfigSubPacket checksum)
        {
            ParseResult ret = ParseResult.Success;
            config = new List<ConfigSubPacket>();
            checksum = null;

            while (nPacketSize > 0)
            {
                /* Sub Packet ID */
                UInt32 uID = br.ReadUInt32();

                /* Sub Packet size */
                int nSize = br.ReadInt32();
                if (nSize < 8)
                {
                    Console.WriteLine("Sub-packet size failed sanity check");
                    return ParseResult.Error;
                }

                // The buffer holds exactly the salt plus the declared subpacket size, and a
                // MemoryStream over a fixed array cannot grow, so an entry running past that size
                // throws NotSupportedException on write.
                byte[] subPacketBuf = new byte[nSize + SHA1SALT.Length];
                BinaryWriter bw = new BinaryWriter(new MemoryStream(subPacketBuf));
                bw.Write(SHA1SALT);
                bw.Write(uID);
                bw.Write(nSize);

                ConfigSubPacket sub = new ConfigSubPacket();
                sub.uID = uID;
                sub.entries = new List<ConfigEntry>();
                if (0x6d536b43 == sub.uID)
                {
                    checksum = sub;
                }
                else
                {
                    config.Add(sub);
                }

                /* Sub Packet data */
                nSize -= 8;
                // nPacketSize counts down this header and each full entry size below, so it
                // reaches 0 exactly when the packet is used up: one subpacket with one 12-byte
                // entry is 20 bytes, giving 20, then 12, then 0.
                nPacketSize -= 8;
                while (nSize > 0)
                {
                    byte[] inBuf = null;

                    /* Config Entry ID */
                    UInt32 eID = br.ReadUInt32();

                    /* Config Entry size */
                    int eSize = br.ReadInt32();
                    bw.Write(eID);
                    bw.Write(eSize);

                    if (eSize < 8)
                    {
                        Console.WriteLine("Entry size failed sanity check");
                        return ParseResult.Error;
                    }
                    // eSize includes its own 8-byte header, so eSize - 8 payload bytes follow.
                    // ReadBytes may return fewer at the end of the stream without throwing.
                    inBuf = br.ReadBytes(eSize - 8);
                    bw.Write(inBuf);
            
                    ParseResult innerRet;
                    // The ConfigEntry constructor parses the payload and reports Error, which
                    // aborts, or another non-Success result, which is passed on.
                    ConfigEntry entry = new ConfigEntry(eID, sub.uID, inBuf, out innerRet, false, 255, false);
                    if (ParseResult.Error == innerRet)
                    {
                        return innerRet;
                    }
                    if (ParseResult.Success != innerRet)
                    {
                        ret = innerRet;
                    }

                    sub.entries.Add(entry);

                    nSize -= eSize;
                    nPacketSize -= eSize;
                }

                // A negative remainder means the last entry claimed bytes beyond the subpacket's
                // declared size.
                if (nSize != 0)
                {
                    Console.WriteLine("Oops, read " + (-nSize) + " extra bytes in sub-packet");
                    return ParseResult.Error;
                }

                // The hash covers SHA1SALT plus the subpacket exactly as read, the same input
                // EncodeConfig hashes after EncodeSubpacket.
                SHA1 sha = SHA1.Create();
                sub.hash = sha.ComputeHash(subPacketBuf);
            }

            if (nPacketSize != 0)
            {
                Console.WriteLine("Oops, read " + (-nPacketSize) + " extra bytes in packet");
                return ParseResult.Error;
            }

            return ret;
        }

        /// <summary>
        /// Walks entries for IDs 259 (rx) and 258 (tx) in the low 24 bits, recursing into map entry
        /// 16, and stops once both outputs are non-zero. The stop test assumes the caller passes
        /// both in as 0; non-zero inputs end the loop after the first item.
        /// </summary>
        private static void ExtractResolutionFromCIList(List<ConfigEntry> items, ref int rxPixels, ref int txPixels)
        {
            foreach (ConfigEntry entry in items)
            {
                if (259 == (entry.GetTypeAndID() & 0xffffff))
                {
                    rxPixels = entry.ValueSpecial;
                }
                if (258 == (entry.GetTypeAndID() & 0xffffff))
                {
                    txPixels = entry.ValueSpecial;
                }
                if ((16 == (entry.GetTypeAndID() & 0xffffff)) && ("map" == entry.Type))
                {
                    ExtractResolutionFromCIList(entry.Items, ref rxPixels, ref txPixels);
                }
                if (0 != rxPixels && 0 != txPixels)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Encodes a subpacket as its ID, its total size, and then each entry as a type+ID word,
        /// payload length + 8, and the payload. The size is computed first so the buffer is exact:
        /// two entries with 4-byte payloads give 8 + 12 + 12 = 32 bytes.
        /// </summary>
        private static void EncodeSubpacket(out byte[] buf, ConfigSubPacket cg)
        {
            int nSize = 8;
            foreach (ConfigEntry entry in cg.entries)
            {
                nSize += 8;
                nSize += entry.GetBuf().Length;
            }

            buf = new byte[nSize];
            using (MemoryStream m = new MemoryStream(buf))
            {
                using (BinaryWriter bw = new BinaryWriter(m))
                {
                    bw.Write(cg.uID);
                    bw.Write(nSize);

                    foreach (ConfigEntry entry in cg.entries)
                    {
                        byte[] inBuf = entry.GetBuf();
                        bw.Write(entry.GetTypeAndID());
                        bw.Write(inBuf.Length + 8);
                        bw.Write(inBuf);
                    }
                }
            }
        }

        /// <summary>
        /// Wraps an encoded config in an outer packet. The signature block is config.Length + 12
        /// bytes rounded up to a multiple of 4; the config packet adds 8 and the outer header 12.
        /// For 21 bytes that gives 33, padded by 3 to 36, then 44, and 56 in total. Padding bytes
        /// stay zero because new arrays are zero-filled. After the first word is copied, the rest
        /// is read as records of ID word, word, length and data, with each ID replaced by
        /// Const.PACKET_ALT_ID.
        /// </summary>
        public static byte[] ConfigToPacket(byte[] config)
        {
            int padding = 0;
            int configSignaturePacketLen = config.Length + 12;

            if ((configSignaturePacketLen & 0x3) > 0)
            {
                // (len & ~3) + 4 - len is the distance to the next multiple of 4: 33 gives 32 + 4
                // - 33 = 3.
                padding = ((configSignaturePacketLen & ~3) + 4 - configSignaturePacketLen);
                configSignaturePacketLen += padding;
            }

            int configPacketLen = configSignaturePacketLen + 8;
            int packetSize = configPacketLen + 12;
            byte[] buffer = new byte[packetSize];

            using (MemoryStream m = new MemoryStream(buffer))
            {
                using (BinaryWriter bw = new BinaryWriter(m))
                {
                    using (MemoryStream mIn = new MemoryStream(config))
                    {
                        using (BinaryReader br = new BinaryReader(mIn))
                        {
                            /* Packet header */
                            bw.Write(Const.PACKET_ID);
                            // Outer header: packet ID, zero, and the total size including this
                            // header.
                            bw.Write(0);
                            bw.Write(packetSize);

                            /* Config packet */
                            bw.Write(0x53676643);
                            bw.Write(configPacketLen);
                            bw.Write(0x00000000);
                            bw.Write(configSignaturePacketLen);
                            bw.Write(config.Length);
                            bw.Write(br.ReadUInt32());

                            // Runs until the input is used up; a record that ends early makes
                            // ReadUInt32 or ReadInt32 throw EndOfStreamException.
                            while (mIn.Length > mIn.Position)
                            {
                                br.ReadUInt32();
                                bw.Write(Const.PACKET_ALT_ID);
                                bw.Write(br.ReadUInt32());
                                int blobLength = br.ReadInt32();
                                bw.Write(blobLength);
                                bw.Write(br.ReadBytes(blobLength));
                            }
                        }
                    }
                }
            }
            return buffer;
        }

        /// <summary>
        /// Writes the list as JSON by hand: an object keyed by decimal subpacket ID, each holding
        /// entries rendered by JSONFromEntry at indent level 2. A comma goes before every item but
        /// the first. Errors are logged and not rethrown, and the using block still closes the
        /// file, so a partly written file can remain.
        /// </summary>
        public static void SaveJSONFile(List<ConfigSubPacket> config, string file)
        {
            try
            {
                // StreamWriter with a path creates or overwrites the file and writes UTF-8.
                using (StreamWriter sw = new StreamWriter(file))
                {
                    sw.WriteLine("{");
                    bool firstSubPacket = true;
                    foreach (ConfigSubPacket sub in config)
                    {
                        if (firstSubPacket)
                        {
                            firstSubPacket = false;
                        }
                        else
                        {
                            sw.WriteLine(",");
                        }
                        // Subpacket IDs are written in decimal, which Convert.ToUInt32 in
                        // LoadJSONFile parses back.
                        sw.WriteLine("    \"" + sub.uID.ToString() + "\" : {");

                        bool firstEntry = true;
                        foreach (ConfigEntry entry in sub.Entries)
                        {
                            //the meta data list is rebuilt on load
                            if (entry.GetID() == 0xffffff)
                            {
                                continue;
                            }

                            if (firstEntry)
                            {
                                firstEntry = false;
                            }
                            else
                            {
                                sw.WriteLine(",");
                            }
                            sw.Write(JSONFromEntry(entry, 2, false));
                        }
                        sw.WriteLine();
                        sw.Write("    }");
                    }
                    sw.WriteLine();
                    sw.WriteLine("}");
                }
            }
            catch (Exception e)
            {
                Logger.AddError("Failed to save JSON file: {0}", e.Message);
            }
        }

        /// <summary>
        /// Renders a scalar array as one object, taking the type name from the first item's type
        /// code and treating every item as that type. Strings are quoted, and other values are
        /// lowercased so "True" becomes true: three floats 1, 0.5 and 2 give { "type" : "float",
        /// "value" : [1,0.5,2] }. An empty array gives an empty type name and an empty list.
        /// </summary>
        private static string FormatArrayStringForSingleType(ConfigEntry entry, int nIndentLevel)
        {
            string strResult = IndentString("    ", nIndentLevel);
            string strValues = String.Empty;
            string strType = String.Empty;
            bool bFirst = true;

            if (entry.Items.Count > 0)
            {
                switch (entry.Items[0].GetTypeAndID() >> 24)
                {
                    case 0: strType = "binary blob"; break;
                    case 1: strType = "uint32"; break;
                    case 2: strType = "int32"; break;
                    case 3: strType = "uint16"; break;
                    case 4: strType = "int16"; break;
                    case 10: strType = "uint8"; break;
                    case 11: strType = "int8"; break;
                    case 5: strType = "float"; break;
                    case 12: strType = "double"; break;
                    case 6: strType = "bool"; break;
                    case 7: strType = "string"; break;
                    default: break;
                }
            }

            foreach (ConfigEntry item in entry.Items)
            {
                if (!bFirst)
                {
                    strValues += ",";
                }
                else
                {
                    bFirst = false;
                }

                if (strType == "string")
                {
                    strValues = strValues + "\"" + item.Value.ToString() + "\"";
                }
                else
                {
                    strValues += item.Value.ToString().ToLower();
                }
            }

            strResult += "{ \"type\" : \"" + strType + "\", \"value\" : [" + strValues + "] }";
            return strResult;
        }

        /// <summary>
        /// Renders one entry as JSON text, with the type code in the top byte choosing the type
        /// name and how the payload is read. Maps recurse for each child. Arrays of maps or arrays
        /// recurse element by element with bArrayElement set, while scalar arrays go through
        /// FormatArrayStringForSingleType. Top-level and map entries become "id": { type, group,
        /// name, tunable, permission, value, description }, and array elements carry only type and
        /// value.
        /// </summary>
        private static string JSONFromEntry(ConfigEntry entry, int nIndentLevel, bool bArrayElement = false)
        {
            string strType;
            string strValue;
            bool bFirst;

            switch (entry.GetTypeAndID() >> 24)
            {
                case 0:
                    strType = "binary blob";
                    strValue = "null";
                    break;
                case 1:
                    strType = "uint32";
                    strValue = BitConverter.ToUInt32(entry.GetBuf(), 0).ToString();
                    break;
                case 2:
                    strType = "int32";
                    strValue = BitConverter.ToInt32(entry.GetBuf(), 0).ToString();
                    break;
                case 3:
                    strType = "uint16";
                    strValue = BitConverter.ToUInt16(entry.GetBuf(), 0).ToString();
                    break;
                case 4:
                    strType = "int16";
                    strValue = BitConverter.ToInt16(entry.GetBuf(), 0).ToString();
                    break;
                case 10:
                    strType = "uint8";
                    strValue = entry.GetBuf()[0].ToString();
                    break;
                case 11:
                    strType = "int8";
                    strValue = ((sbyte)entry.GetBuf()[0]).ToString();
                    break;
                case 5:
                    strType = "float";
                    strValue = BitConverter.ToSingle(entry.GetBuf(), 0).ToString();
                    break;
                case 12:
                    strType = "double";
                    strValue = BitConverter.ToDouble(entry.GetBuf(), 0).ToString();
                    break;
                case 6:
                    strType = "bool";
                    strValue = BitConverter.ToBoolean(entry.GetBuf(), 0).ToString().ToLower();
                    break;
                case 7:
                    strType = "string";
                    // SerializeObject turns the text into a quoted JSON string literal, escaping
                    // quotes and control characters.
                    strValue = JsonConvert.SerializeObject(entry.Value);
                    break;
                case 8:
                    strType = "map";
                    strValue = "{" + Environment.NewLine;
                    bFirst = true;
                    foreach (ConfigEntry child in entry.Items)
                    {
                        if (!bFirst)
                        {
                            strValue = strValue + "," + Environment.NewLine;
                        }
                        else
                        {
                            bFirst = false;
                        }
                        // Children are indented one level deeper, and the closing brace below is
                        // indented at this entry's level.
                        strValue += JSONFromEntry(child, nIndentLevel + 1, false);
                    }
                    strValue += Environment.NewLine;
                    strValue = strValue + IndentString("    ", nIndentLevel) + "}";
                    break;
                case 9:
                    strType = "array";
                    strValue = "[" + Environment.NewLine;
                    bFirst = true;
                    if (entry.Items.Count > 0 &&
                        ((entry.Items[0].GetTypeAndID() >> 24) == 8 || (entry.Items[0].GetTypeAndID() >> 24) == 9))
                    {
                        //nested maps and arrays are written element by element
                        foreach (ConfigEntry child in entry.Items)
                        {
                            if (!bFirst)
                            {
                                strValue = strValue + "," + Environment.NewLine;
                            }
                            else
                            {
                                bFirst = false;
                            }
                            strValue += JSONFromEntry(child, nIndentLevel + 1, true);
                        }
                    }
                    else
                    {
                        strValue += FormatArrayStringForSingleType(entry, nIndentLevel);
                    }
                    strValue = strValue + Environment.NewLine + IndentString("    ", nIndentLevel) + "]";
                    break;
                default:
                    strType = (entry.GetTypeAndID() >> 24).ToString();
                    strValue = null;
                    break;
            }

            // PadRight only aligns columns; the added spaces fall outside the quotes, where JSON
            // ignores them.
            string strName = ("\"" + entry.Name + "\"").PadRight(50);
            string strDescription = "\"" + entry.Description + "\"";
            strType = ("\"" + strType + "\"").PadRight(8);

            if (bArrayElement)
            {
                // Array elements omit the ID key and the metadata fields; ConfigEntryFromJObject
                // gives such typed elements ID 0 when loading.
                strValue = "{ \"type\" : " + strType + ", \"value\" : " + strValue + " }";
                return IndentString("    ", nIndentLevel) + strValue;
            }

            // Group and description are written only when non-empty, and
            // UpdateParamInfoTableFromJSON supplies empty defaults when they are absent.
            string strGroup = String.IsNullOrEmpty(entry.Group) ? String.Empty : ", \"group\" : \"" + entry.Group + "\"";
            string strDescriptionField = String.IsNullOrEmpty(entry.Description) ? String.Empty : ", \"description\" : " + strDescription;
            strValue = "{ \"type\" : " + strType + strGroup
                + ", \"name\" : " + strName
                + ", \"tunable\" : " + (entry.IsTunable ? "true" : "false")
                + ", \"permission\" : " + entry.Permission.ToString()
                + ", \"value\" : " + strValue
                + strDescriptionField + " }";

            // The key is the ID without its type byte, so 0x02040002 becomes "262146".
            string strID = ("\"" + (entry.GetTypeAndID() & 0xffffff).ToString() + "\"").PadRight(11);
            return IndentString("    ", nIndentLevel) + strID + ": " + strValue;
        }

        /// <summary>
        /// Returns strIndentChars repeated nLevel times; zero or a negative level gives an empty
        /// string.
        /// </summary>
        private static string IndentString(string strIndentChars, int nLevel)
        {
            string strIndent = "";
            for (int i = 0; i < nLevel; i++)
            {
                strIndent += strIndentChars;
            }
            return strIndent;
        }

        /// <summary>
        /// Parses a JSON file laid out as SaveJSONFile writes it into a new subpacket list,
        /// rebuilding ParamInfoTable from the name, group, description, tunable and permission
        /// fields. Bad keys and mismatched values are skipped with line-numbered warnings, and an
        /// exception inside one parameter loses only that parameter. Other failures, such as a
        /// missing file or a non-object root, return null. Finally BuildMetaSubPacket adds the meta
        /// list so that an encoded packet carries the metadata.
        /// </summary>
        public static List<ConfigSubPacket> LoadJSONFile(string file)
        {
            string strMessages = "";
            List<ConfigSubPacket> config = null;
            // A fresh table is created first, because ConfigEntryFromJObject and
            // BuildMetaSubPacket write and read it without null checks.
            ParamInfoTable = new Dictionary<UInt64, ParamInfo>();

            try
            {
                using (StreamReader sr = new StreamReader(file))
                {
                    JsonTextReader reader = new JsonTextReader(sr);
                    // Decimal keeps JSON numbers exact until each one is cast to its entry's own
                    // type.
                    reader.FloatParseHandling = FloatParseHandling.Decimal;
                    JToken root = JToken.ReadFrom(reader);
                    if (JTokenType.Object != root.Type)
                    {
                        JSONError(ref strMessages, root, "Top level not object.");
                        throw new Exception(strMessages);
                    }

                    config = new List<ConfigSubPacket>();
                    foreach (KeyValuePair<string, JToken> subPacketPair in (JObject)root)
                    {
                        ConfigSubPacket sub = new ConfigSubPacket();
                        sub.Entries = new List<ConfigEntry>();
                        try
                        {
                            // Convert.ToUInt32 accepts only decimal text, so a key such as
                            // "0xf100" is skipped with a warning.
                            sub.uID = Convert.ToUInt32(subPacketPair.Key);
                        }
                        catch (FormatException)
                        {
                            JSONWarning(ref strMessages, subPacketPair.Value, "Subpacket ID is not integer (ID \"" + subPacketPair.Key + "\"), skipping.");
                            continue;
                        }
                        catch (OverflowException)
                        {
                            JSONWarning(ref strMessages, subPacketPair.Value, "Subpacket ID overflow (ID \"" + subPacketPair.Key + "\"), skipping.");
                            continue;
                        }

                        if (JTokenType.Object != subPacketPair.Value.Type)
                        {
                            JSONWarning(ref strMessages, subPacketPair.Value, "Subpacket value is not an object (Subpacket ID \"" + subPacketPair.Key + "\"), skipping.");
                            continue;
                        }

                        foreach (KeyValuePair<string, JToken> paramPair in (JObject)subPacketPair.Value)
                        {
                            UInt32 paramID;
                            try
                            {
                                paramID = Convert.ToUInt32(paramPair.Key);
                            }
                            catch (FormatException)
                            {
                                JSONWarning(ref strMessages, paramPair.Value, "Param ID is not integer (ID \"" + paramPair.Key + "\"), skipping.");
                                continue;
                            }
                            catch (OverflowException)
                            {
                                JSONWarning(ref strMessages, paramPair.Value, "Param ID overflow (ID \"" + paramPair.Key + "\"), skipping.");
                                continue;
                            }

                            if (JTokenType.Object != paramPair.Value.Type)
                            {
                                JSONWarning(ref strMessages, paramPair.Value, "Param value is not object (ID \"" + paramPair.Key + "\"), skipping.");
                                continue;
                            }

                            try
                            {
                                ConfigEntry entry = ConfigEntryFromJObject((JObject)paramPair.Value, paramID, sub.uID, true, ref strMessages, false, 255);
                                if (entry != null)
                                {
                                    sub.Entries.Add(entry);
                                }
                            }
                            catch (Exception ex)
                            {
                                strMessages += ex.Message;
                                Logger.AddError(strMessages);
                            }
                        }

                        // The subpacket is added even when all of its parameters were skipped.
                        config.Add(sub);
                    }
                }
            }
            catch (Exception e)
            {
                strMessages += e.Message;
                Logger.AddError(strMessages);
                return null;
            }

            // Warnings do not stop loading; the list still holds every parameter that parsed.
            if (!String.IsNullOrEmpty(strMessages))
            {
                Support.ShowMessageBox("The JSON file has some invalid or unrecognized fields. Check log for details.");
                Logger.AddError(strMessages);
            }

            BuildMetaSubPacket(config);
            return config;
        }

        /// <summary>
        /// Builds the table record for one JSON parameter. Permission defaults to 255, tunable to
        /// false, and group and description to empty; group, name and description are XOR-coded at
        /// the permission level through EncodeParamName. A missing name stores the decimal ID
        /// uncoded. The record replaces any earlier one with the same (subPacketID &lt;&lt; 32) +
        /// entryID key.
        /// </summary>
        private static void UpdateParamInfoTableFromJSON(UInt32 subPacketID, UInt32 entryID, JObject jobject)
        {
            ParamInfo info = new ParamInfo();

            if (jobject["permission"] == null)
            {
                info.Permission = 255;
            }
            else
            {
                info.Permission = (int)jobject["permission"];
            }

            if (jobject["group"] == null)
            {
                info.Group = String.Empty;
            }
            else
            {
                info.Group = EncodeParamName(entryID, (string)jobject["group"], info.Permission);
            }

            if (jobject["tunable"] == null)
            {
                info.Tunable = false;
            }
            else
            {
                info.Tunable = (bool)jobject["tunable"];
            }

            if (jobject["name"] == null)
            {
                info.EncodedName = entryID.ToString();
            }
            else
            {
                info.EncodedName = EncodeParamName(entryID, (string)jobject["name"], info.Permission);
            }

            if (jobject["description"] == null)
            {
                info.Description = String.Empty;
            }
            else
            {
                info.Description = EncodeParamName(entryID, (string)jobject["description"], info.Permission);
            }

            UInt64 hash = subPacketID;
            hash = (hash << 32) + entryID;
            if (ParamInfoTable.ContainsKey(hash))
            {
                ParamInfoTable.Remove(hash);
            }
            ParamInfoTable.Add(hash, info);
        }

        /// <summary>
        /// Builds a ConfigEntry from one JSON object holding type and value. Integer types need a
        /// JSON integer, float and double also accept integers, bool needs a boolean and string a
        /// string. A type mismatch or an unknown type adds a warning and returns null, so the
        /// caller drops that parameter.
        /// </summary>
        private static ConfigEntry ConfigEntryFromJObject(JObject jobject, UInt32 entryID, UInt32 subPacketID, bool bAddParam, ref string strMessages, bool isTunable = false, int permission = 255)
        {
            UInt32 type = 0;
            byte[] data = null;
            ConfigEntry entry = null;

            if (jobject["type"] == null)
            {
                JSONWarning(ref strMessages, jobject, "Object does not contain type field, skipping.");
                return null;
            }
            if (jobject["value"] == null)
            {
                JSONWarning(ref strMessages, jobject, "Object does not contain value field, skipping.");
                return null;
            }

            if (jobject["tunable"] == null)
            {
                // Missing tunable and permission are added to jobject itself from the inherited
                // defaults, which changes the caller's JSON tree, so that
                // UpdateParamInfoTableFromJSON reads the same values the entry gets.
                jobject.Add("tunable", isTunable);
            }
            else
            {
                isTunable = (bool)jobject["tunable"];
            }

            if (jobject["permission"] == null)
            {
                jobject.Add("permission", permission);
            }
            else
            {
                permission = (int)jobject["permission"];
            }

            // Top-level parameters and map children pass true here; array elements pass false and
            // get no table record of their own.
            if (bAddParam)
            {
                UpdateParamInfoTableFromJSON(subPacketID, entryID, jobject);
            }

            JToken value = jobject["value"];
            string strType = (string)jobject["type"];
            bool bValueMatch = true;

            switch (strType)
            {
                case "binary blob":
                    type = 0;
                    // A binary blob is loaded with an empty payload and its JSON value is ignored,
                    // matching the "null" SaveJSONFile writes for it.
                    data = new byte[0];
                    break;
                case "uint32":
                    bValueMatch = JTokenType.Integer == value.Type;
                    if (bValueMatch)
                    {
                        type = 1;
                        data = BitConverter.GetBytes((UInt32)value);
                    }
                    break;
                case "int32":
                    bValueMatch = JTokenType.Integer == value.Type;
                    if (bValueMatch)
                    {
                        type = 2;
                        data = BitConverter.GetBytes((Int32)value);
                    }
                    break;
                case "uint16":
                    bValueMatch = JTokenType.Integer == value.Type;
                    if (bValueMatch)
                    {
                        type = 3;
                        data = BitConverter.GetBytes((UInt16)value);
                    }
                    break;
                case "int16":
                    bValueMatch = JTokenType.Integer == value.Type;
                    if (bValueMatch)
                    {
                        type = 4;
                        data = BitConverter.GetBytes((Int16)value);
                    }
                    break;
                case "int8":
                    bValueMatch = JTokenType.Integer == value.Type;
                    if (bValueMatch)
                    {
                        type = 11;
                        data = new byte[1];
                        // Casting to sbyte and then to byte keeps the two's-complement bit
                        // pattern, so -1 is stored as 0xFF.
                        data[0] = (byte)(sbyte)value;
                    }
                    break;
                case "uint8":
                    bValueMatch = JTokenType.Integer == value.Type;
                    if (bValueMatch)
                    {
                        type = 10;
                        data = new byte[1];
                        data[0] = (byte)value;
                    }
                    break;
                case "float":
                    bValueMatch = JTokenType.Float == value.Type || JTokenType.Integer == value.Type;
                    if (bValueMatch)
                    {
                        type = 5;
                        data = BitConverter.GetBytes((float)value);
                    }
                    break;
                case "double":
                    bValueMatch = JTokenType.Float == value.Type || JTokenType.Integer == value.Type;
                    if (bValueMatch)
                    {
                        type = 12;
                        data = BitConverter.GetBytes((double)value);
                    }
                    break;
                case "bool":
                    bValueMatch = JTokenType.Boolean == value.Type;
                    if (bValueMatch)
                    {
                        type = 6;
                        data = new byte[1];
                        // A single byte of 1 or 0, the layout BitConverter.ToBoolean reads back in
                        // JSONFromEntry.
                        data[0] = (bool)value ? (byte)1 : (byte)0;
                    }
                    break;
                case "string":
                    bValueMatch = JTokenType.String == value.Type;
                    if (bValueMatch)
                    {
                        type = 7;
                        // Encoded as UTF-8 here, whereas SetStringEntry encodes new strings as
                        // ASCII.
                        data = Encoding.UTF8.GetBytes((string)value);
                    }
                    break;
                case "map":
                    bValueMatch = JTokenType.Object == value.Type;
                    if (bValueMatch)
                    {
                        List<ConfigEntry> mapItems = new List<ConfigEntry>();
                        foreach (KeyValuePair<string, JToken> pair in (JObject)value)
                        {
                            if (JTokenType.Object != pair.Value.Type)
                            {
                                JSONWarning(ref strMessages, pair.Value, "Param value not object, skipping.");
                                continue;
                            }

                            // Map children register their own metadata and start from tunable
                            // false and permission 255, not the parent's values. A non-numeric key
                            // throws FormatException, which reaches the per-parameter catch in
                            // LoadJSONFile.
                            ConfigEntry child = ConfigEntryFromJObject((JObject)pair.Value, Convert.ToUInt32(pair.Key), subPacketID, true, ref strMessages, false, 255);
                            if (child != null)
                            {
                                mapItems.Add(child);
                            }
                        }
                        entry = new ConfigEntry(entryID | (8u << 24), subPacketID, mapItems, isTunable, permission, false);
                    }
                    break;
                case "array":
                    bValueMatch = JTokenType.Array == value.Type;
                    if (bValueMatch)
                    {
                        List<ConfigEntry> arrayItems = new List<ConfigEntry>();
                        List<JObject> elements = new List<JObject>();
                        List<UInt32> elementIDs = new List<UInt32>();

                        //elements without a type are keyed by their parameter id
                        foreach (JObject element in (JArray)value)
                        {
                            // An element without a type field is an object of id:object pairs, and
                            // each pair is flattened into elements with its numeric ID. A typed
                            // element gets ID 0, the form JSONFromEntry writes for nested maps and
                            // arrays.
                            if ((string)element["type"] == null)
                            {
                                foreach (KeyValuePair<string, JToken> pair in element)
                                {
                                    elements.Add((JObject)pair.Value);
                                    elementIDs.Add(Convert.ToUInt32(pair.Key));
                                }
                            }
                            else
                            {
                                elements.Add(element);
                                elementIDs.Add(0);
                            }
                        }

                        // Nested maps and arrays recurse with the parent's tunable and permission.
                        // A scalar element's value array is split into one child per value, each
                        // built from a synthetic {type, value} object, so { "type" : "float",
                        // "value" : [1, 2] } gives two float children with that element's ID.
                        for (int i = 0; i < elements.Count; i++)
                        {
                            JObject element = elements[i];
                            if (JTokenType.Object != element.Type)
                            {
                                JSONWarning(ref strMessages, element, "Array element not object, skipping.");
                                continue;
                            }

                            string strElementType = (string)element["type"];
                            if (strElementType == null)
                            {
                                // A flattened pair object that still lacks a type is dropped here
                                // without a warning.
                                continue;
                            }

                            if (strElementType == "map" || strElementType == "array")
                            {
                                ConfigEntry child = ConfigEntryFromJObject(element, elementIDs[i], subPacketID, false, ref strMessages, isTunable, permission);
                                if (child != null)
                                {
                                    arrayItems.Add(child);
                                }
                            }
                            else
                            {
                                foreach (JValue item in (JArray)element["value"])
                                {
                                    JObject itemObject = new JObject();
                                    itemObject.Add("type", element["type"]);
                                    itemObject.Add("value", item);
                                    ConfigEntry child = ConfigEntryFromJObject(itemObject, elementIDs[i], subPacketID, false, ref strMessages, isTunable, permission);
                                    if (child != null)
                                    {
                                        arrayItems.Add(child);
                                    }
                                }
                            }
                        }
                        // Array entries get type code 9 in the top byte, so ID 0x40028 becomes
                        // 0x09040028; map entries above get type code 8 in the same way.
                        entry = new ConfigEntry(entryID | (9u << 24), subPacketID, arrayItems, isTunable, permission, false);
                    }
                    break;
                default:
                    JSONWarning(ref strMessages, jobject["type"], "Unrecognized type \"" + strType + "\", skipping.");
                    return null;
            }

            if (!bValueMatch)
            {
                JSONWarning(ref strMessages, value, "Type (" + strType + ") does not match value, skipping.");
                return null;
            }

            // Scalar types arrive here with data and type already set; map and array entries were
            // built in their own case.
            if (entry == null)
            {
                entry = new ConfigEntry(entryID | (type << 24), subPacketID, data, isTunable, permission, false);
            }
            return entry;
        }

        /// <summary>
        /// Appends a warning with the token's JSON line and column. Messages build up in
        /// strMessages, which LoadJSONFile shows and logs once.
        /// </summary>
        private static void JSONWarning(ref string strMessages, IJsonLineInfo lineInfo, string strWarning)
        {
            strMessages += String.Format("Warning (Line {0} Position {1}): {2}{3}", lineInfo.LineNumber, lineInfo.LinePosition, strWarning, Environment.NewLine);
        }

        /// <summary>
        /// Same as JSONWarning but with an Error prefix; LoadJSONFile uses it for a root that is
        /// not an object before throwing.
        /// </summary>
        private static void JSONError(ref string strMessages, IJsonLineInfo lineInfo, string strError)
        {
            strMessages += String.Format("Error (Line {0} Position {1}): {2}{3}", lineInfo.LineNumber, lineInfo.LinePosition, strError, Environment.NewLine);
        }

        #endregion
    }
}
