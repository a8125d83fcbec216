/*
 * Groups a numeric sub-packet ID with its list of ConfigEntry objects and a hash byte array. It
 * gives a display name looked up from the ID and a copy whose entries are rebuilt through
 * ConfigEntry.Clone.
 */
using Shared;
using System.Collections.Generic;

namespace TouchController
{
    public class ConfigSubPacket
    {
        /// <summary>
        /// Matched against fixed values in Name; IDs not listed there display as "Undefined".
        /// </summary>
        public uint uID;
        /// <summary>
        /// Entries stores and returns this same list reference without copying.
        /// </summary>
        public List<ConfigEntry> entries;
        public byte[] hash;

        public string Name
        {
            get
            {
                switch (uID)
                {
                    case 1635018093:
                        return "Meta Information";
                    case 49408:
                        return "Algorithm";
                    case 53504:
                        return "Pre-classifier";
                    case 57600:
                        return "TSC";
                    case 61696:
                        return "Sensor";
                    case 1933922899:
                        return "SRE";
                    case 1144077344:
                        return "Platform Settings";
                    case 1026638358:
                        return "Framework";
                    case 50432:
                        return "Hardware Profile";
                    case 50176:
                        return "Daemon Configuration";
                    case 1125459217:
                        return "Advanced User Cases";
                    default:
                        return "Undefined";
                }
            }
        }

        public List<ConfigEntry> Entries
        {
            get
            {
                return entries;
            }
            set
            {
                entries = value;
            }
        }

        // methods

        public ConfigSubPacket Clone()
        {
            // The copy gets the same ID and a new list of cloned entries, so editing copied
            // entries leaves the originals' bytes and modified flags untouched.
            ConfigSubPacket p = new ConfigSubPacket();

            p.uID = uID;
            p.Entries = new List<ConfigEntry>();
            foreach (ConfigEntry entry in Entries)
            {
                p.Entries.Add(entry.Clone());
            }
            return p;
        }
    }

    /// <summary>
    /// Sub-packet IDs read by ID.
    /// </summary>
    public enum ConfigSubpacketId : uint
    {
        /// <summary>
        /// The Algorithm sub-packet, whose entries 0 and 1 hold the firmware version.
        /// </summary>
        VersionPacketId = 0xC100,
    }
}
