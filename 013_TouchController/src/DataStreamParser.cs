/*
 * Decodes one touch-controller packet from a BinaryReader into a DataFrame. ParseDataPackets walks
 * nested sub-packets and entries, each starting with an 8-byte header of type and size, and
 * dispatches on the pair of sub-packet type and entry ID. Scalar values such as frame count,
 * touches, scan frequency and self-cap dimensions go straight into the frame. Image payloads are
 * held as byte arrays and turned into pixel matrices by CopyPixels only after the whole packet is
 * read, so dimension entries may come before or after the images. The 2_0 sub-packet types add a
 * level of typed sub-entries that DecodeSubEntry reads, appending self-cap and button samples to
 * the frame's lists, while GetTimeStamp walks the same layout over a byte array only to validate
 * it and extract the timestamp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Shared;
using Newtonsoft.Json;

namespace TouchController
{
    /// <summary>
    /// Holds no per-instance state; every method is static and works only on its arguments, apart
    /// from the process-wide IgnoreSkipEntry switch.
    /// </summary>
    public class DataStreamParser
    {
        /// <summary>
        /// Sub-packet type codes, matched against the first uint of each sub-packet header. Entries
        /// under RAW and FRAME_INFO_EX carry their payload directly, while entries under the _2_0
        /// types wrap it in typed sub-entries read by DecodeSubEntry.
        /// </summary>
        private const uint KPT_PACKET_DATA_FRAME_INFO = 0xA100;
        private const uint KPT_PACKET_DATA_FRAME_INFO_EX = 0xA200;
        private const uint KPT_PACKET_DATA_RAW = 0xA300;
        private const uint KPT_PACKET_DATA_FORCE_SENSOR = 0xA400;
        private const uint KPT_PACKET_DATA_FRAME_INFO_2_0 = 0xA500;
        private const uint KPT_PACKET_DATA_RAW_2_0 = 0xA600;

        /// <summary>
        /// Entry IDs, matched against the first uint of each entry header. One ID means different
        /// things under different sub-packet types, e.g. ID 1 is the baseline image under RAW but
        /// the baseline-off image under FRAME_INFO.
        /// </summary>
        private const uint BUT_ENTRY_ID_01 = 1;
        private const uint BUT_ENTRY_ID_02 = 2;
        private const uint BUT_ENTRY_ID_03 = 3;
        private const uint BUT_ENTRY_ID_04 = 4;
        private const uint BUT_ENTRY_ID_05 = 5;
        private const uint BUT_ENTRY_ID_06 = 6;
        private const uint BUT_ENTRY_ID_07 = 7;
        private const uint BUT_ENTRY_ID_08 = 8;
        private const uint BUT_ENTRY_ID_09 = 9;
        private const uint BUT_ENTRY_ID_11 = 11;
        private const uint BUT_ENTRY_ID_12 = 12;
        private const uint BUT_ENTRY_ID_13 = 13;
        private const uint BUT_ENTRY_ID_16 = 16;
        private const uint BUT_ENTRY_ID_32 = 32;
        private const uint BUT_ENTRY_ID_64 = 64;
        private const uint BUT_ENTRY_ID_128 = 128;
        private const uint BUT_ENTRY_ID_256 = 256;

        /// <summary>
        /// Read by ParseDataPackets for a RAW entry with ID 0xFFFFFFFF: when false that entry stops
        /// parsing of the whole packet, when true its payload is skipped and parsing continues.
        /// Being static, a change affects every caller in the process.
        /// </summary>
        public static bool IgnoreSkipEntry = false;

        /// <summary>
        /// Parses nPacketSize bytes of sub-packets from br into frame. width and height are in/out:
        /// only FRAME_INFO entry 0 overwrites them, so values from an earlier call carry over when
        /// a packet lacks that entry, and they size every image except the hybrid, noise and
        /// idle-baseline ones. frameType picks the image that becomes frame.RawData and which 2_0
        /// entry feeds the self-cap lists. The flip flags mirror both the self-cap samples and
        /// every image. The result is always true; problems appear only in the log and the error
        /// file.
        /// </summary>
        public static bool ParseDataPackets(uint uPacketNum, BinaryReader br, int nPacketSize, DataFrame frame,
                                ref int width, ref int height, TormeVanFrameType frameType, bool flipHorizontal, bool flipVertical)
        {
            // Image payloads wait here until every sub-packet has been read, because the
            // dimensions they need may come from entries later in the packet; a buffer still null
            // at the end leaves its report untouched apart from its range reset.
            byte[] tmpFrame0 = null;
            byte[] tmpFrame1 = null;
            byte[] tmpFrame2 = null;
            byte[] tmpFrame4 = null;
            byte[] tmpFrame8 = null;
            byte[] tmpFrame16 = null;
            byte[] tmpFrame32 = null;
            byte[] tmpFrame64 = null;
            byte[] tmpFrame128 = null;
            byte[] tmpFrameHybrid = null;
            byte[] tmpFrameNoise = null;
            byte[] tmpFrameIdleB = null;
            byte[] tmpFrameIdleBU = null;
            byte[] tmpFrame256 = null;
            // Filled from FRAME_INFO entries 5 and 6; they stay 0 when those entries are absent,
            // so CopyPixels then has no pixels to place for the hybrid, noise and idle-baseline
            // reports.
            int tmpFrameHybridWidth  = 0;
            int tmpFrameHybridHeight = 0;
            int tmpNoiseFrameWidth   = 0;
            int tmpNoiseFrameHeight  = 0;
            int tmpIdleBaselineWidth = 0;
            int tmpIdleBaselineHeight = 0;
            // Set by force-sensor entry 1 and capped at 4; entry 4 reads this many values, so
            // sensor values are only stored when entry 1 came earlier in the same packet.
            UInt32 nForceSensorChannel = 0;

            // Used only to print stream positions in error messages.
            Stream s = br.BaseStream;
            // Messages gathered during this call and appended to Logger.ParserErrorFile at the
            // end; only the header-size errors are also sent to Logger.AddError.
            List<string> detailedErr = new List<string>();
            // Counts and dimensions start from zero so nothing from the previous packet survives
            // when this packet lacks the matching entry.
            frame.NumOfTouch = 0;
            frame.ScanFreq = 0;
            frame.LenOfTxSelfCap = 0;
            frame.NumOfTxScanSelfCap = 0;
            frame.LenOfRxSelfCap = 0;
            frame.NumOfRxScanSelfCap = 0;
            // Added for self-button
            frame.LenOfTxSelfCapButton = 0;
            frame.NumOfTxScanSelfCapButton = 0;
            frame.LenOfRxSelfCapButton = 0;
            frame.NumOfRxScanSelfCapButton = 0;
            frame.LenOfButtonNoise = 0;
            frame.NumOfScanButtonNoise = 0;
            frame.SelfCapTxButton.Clear();
            frame.SelfCapRxButton.Clear();
            // End
            frame.LenOfButtonList2 = 0;
            // Defaults to 1 so a button-dimension entry holding only its 4-byte length still
            // implies one scan; it drops to 0 after parsing if no button samples were decoded.
            frame.NumOfButtonScan = 1;
            frame.ButtonList2.Clear();
            frame.SelfCapTxData.Clear();
            frame.SelfCapRxData.Clear();
            frame.ButtonNoise.Clear();

            // The current RawData range starts at the opposite extremes so the first compared
            // value replaces both bounds.
            frame.RawData.MinRawPixelValue = int.MaxValue;
            frame.RawData.MaxRawPixelValue = int.MinValue;
            frame.RawData.MinDeltaValue = int.MaxValue;
            frame.RawData.MaxDeltaValue = int.MinValue;

            // nPacketSize shrinks by each sub-packet header and each whole entry; the loop ends at
            // zero or below, or after a header or entry error.
            while (nPacketSize > 0)
            {
                // Sub-packet header: type, then total size including these 8 bytes.
                uint dwSubPacketHdr = br.ReadUInt32();
                int nSubPacketSize = br.ReadInt32();
                // A size outside 8 to 16384 means the reader is out of step with the data; the
                // packet stops here, but whatever was decoded so far still goes through the
                // post-processing below.
                if (nSubPacketSize < 8 || nSubPacketSize > 16 * 1024)
                {
                    string err = string.Format("Live Stream Position 0x{3:X4}: Invalid sub-packet size({1}) in packet 0x{0:X4}, sub-packet type 0x{2:X4}", uPacketNum, nSubPacketSize, dwSubPacketHdr, s.Position - 4);
                    detailedErr.Add(err);
                    Logger.AddError(err);
                    break;
                }
                nSubPacketSize -= 8;  // After processing(reading) the subpacket header(8 bytes in total),
                nPacketSize -= 8;     // update the remaining size(excluding the subpacket header) here.
                while (nSubPacketSize > 0)  // On return, guarantee that we're on boundary of next subpacket when reading every entry successfully here
                {
                    byte[] bData = null;
                    // Entry header: ID, then total size including these 8 bytes, the same layout
                    // as the sub-packet header.
                    uint dwEntryHdr = br.ReadUInt32();
                    int nEntrySize = br.ReadInt32();
                    // Breaking here leaves nSubPacketSize positive, which makes the check after
                    // this loop stop the outer loop as well.
                    if (nEntrySize < 8 || nEntrySize > 16 * 1024)
                    {
                        string err = string.Format("Live Stream Position 0x{4:X4}: Invalid data entry size({1}) in packet 0x{0:X4}, " +
                                "sub-packet type 0x{2:X4}, entry ID 0x{3:X4}", uPacketNum, nEntrySize, dwSubPacketHdr, dwEntryHdr, s.Position - 4);
                        detailedErr.Add(err);
                        Logger.AddError(err);
                        break;
                    }

                    // The break leaves this entry unread and nSubPacketSize positive, so with
                    // IgnoreSkipEntry false the rest of the packet is abandoned; with it true only
                    // the payload is skipped.
                    if (dwSubPacketHdr == KPT_PACKET_DATA_RAW && 0xFFFFFFFF == dwEntryHdr)
                    {
                        if (!IgnoreSkipEntry)
                            break;
                        else
                            br.ReadBytes(nEntrySize - 8);
                    }
                    else if (KPT_PACKET_DATA_RAW == dwSubPacketHdr && BUT_ENTRY_ID_01 == dwEntryHdr)  // Baseline
                    {
                        // BinaryReader.ReadBytes returns fewer bytes than asked only at the end of
                        // the stream, which this length check detects.
                        tmpFrame1 = br.ReadBytes(nEntrySize - 8);
                        if (tmpFrame1.Length != nEntrySize - 8)
                        {
                            // The printed position is where this entry's header began (current
                            // position minus payload received minus 8), and the count is the
                            // shortfall, e.g. asking for 200 bytes and getting 150 reports 50.
                            string err = string.Format("Live Stream Position 0x{0:X4}: Entry({1}) is truncated by [{2}] bytes", s.Position - 8 - tmpFrame1.Length, dwEntryHdr, nEntrySize - 8 - tmpFrame1.Length);
                            detailedErr.Add(err);
                            break;
                        }
                    }
                    else if (KPT_PACKET_DATA_RAW == dwSubPacketHdr && BUT_ENTRY_ID_02 == dwEntryHdr)  // Rx-normalized
                    {
                        // Buffered at the main width and height like the other RAW images; a later
                        // entry with the same ID replaces the buffer.
                        tmpFrame2 = br.ReadBytes(nEntrySize - 8);
                        if (tmpFrame2.Length != nEntrySize - 8)
                        {
                            string err = string.Format("Live Stream Position 0x{0:X4}: Entry({1}) is truncated by [{2}] bytes", s.Position - 8 - tmpFrame2.Length, dwEntryHdr, nEntrySize - 8 - tmpFrame2.Length);
                            detailedErr.Add(err);
                            break;
                        }
                    }
                    else if (KPT_PACKET_DATA_RAW == dwSubPacketHdr && BUT_ENTRY_ID_04 == dwEntryHdr)  // Display noise removed
                    {
                        tmpFrame4 = br.ReadBytes(nEntrySize - 8);
                        if (tmpFrame4.Length != nEntrySize - 8)
                        {
                            string err = string.Format("Live Stream Position 0x{0:X4}: Entry({1}) is truncated by [{2}] bytes", s.Position - 8 - tmpFrame4.Length, dwEntryHdr, nEntrySize - 8 - tmpFrame4.Length);
                            detailedErr.Add(err);
                            break;
                        }
                    }
                    else if (KPT_PACKET_DATA_RAW == dwSubPacketHdr && BUT_ENTRY_ID_08 == dwEntryHdr)  // Charger noise removed
                    {
                        tmpFrame8 = br.ReadBytes(nEntrySize - 8);
                        if (tmpFrame8.Length != nEntrySize - 8)
                        {
                            string err = string.Format("Live Stream Position 0x{0:X4}: Entry({1}) is truncated by [{2}] bytes", s.Position - 8 - tmpFrame8.Length, dwEntryHdr, nEntrySize - 8 - tmpFrame8.Length);
                            detailedErr.Add(err);
                            break;
                        }
                    }
                    else if (KPT_PACKET_DATA_RAW == dwSubPacketHdr && BUT_ENTRY_ID_16 == dwEntryHdr)  // After palm rejection
                    {
                        tmpFrame16 = br.ReadBytes(nEntrySize - 8);
                        if (tmpFrame16.Length != nEntrySize - 8)
                        {
                            string err = string.Format("Live Stream Position 0x{0:X4}: Entry({1}) is truncated by [{2}] bytes", s.Position - 8 - tmpFrame16.Length, dwEntryHdr, nEntrySize - 8 - tmpFrame16.Length);
                            detailedErr.Add(err);
                            break;
                        }
                    }
                    else if (KPT_PACKET_DATA_RAW == dwSubPacketHdr && BUT_ENTRY_ID_32 == dwEntryHdr)  // Water Map
                    {
                        tmpFrame32 = br.ReadBytes(nEntrySize - 8);
                        if (tmpFrame32.Length != nEntrySize - 8)
                        {
                            string err = string.Format("Live Stream Position 0x{0:X4}: Entry({1}) is truncated by [{2}] bytes", s.Position - 8 - tmpFrame32.Length, dwEntryHdr, nEntrySize - 8 - tmpFrame32.Length);
                            detailedErr.Add(err);
                            break;
                        }
                    }
                    else if (KPT_PACKET_DATA_RAW == dwSubPacketHdr && BUT_ENTRY_ID_64 == dwEntryHdr)  // Islands after water rejection process
                    {
                        tmpFrame64 = br.ReadBytes(nEntrySize - 8);
                        if (tmpFrame64.Length != nEntrySize - 8)
                        {
                            string err = string.Format("Live Stream Position 0x{0:X4}: Entry({1}) is truncated by [{2}] bytes", s.Position - 8 - tmpFrame64.Length, dwEntryHdr, nEntrySize - 8 - tmpFrame64.Length);
                            detailedErr.Add(err);
                            break;
                        }
                    }
                    else if (KPT_PACKET_DATA_RAW == dwSubPacketHdr && BUT_ENTRY_ID_128 == dwEntryHdr)  // After water rejection process
                    {
                        tmpFrame128 = br.ReadBytes(nEntrySize - 8);
                        if (tmpFrame128.Length != nEntrySize - 8)
                        {
                            string err = string.Format("Live Stream Position 0x{0:X4}: Entry({1}) is truncated by [{2}] bytes", s.Position - 8 - tmpFrame128.Length, dwEntryHdr, nEntrySize - 8 - tmpFrame128.Length);
                            detailedErr.Add(err);
                            break;
                        }
                    }
                    else if (KPT_PACKET_DATA_RAW == dwSubPacketHdr && BUT_ENTRY_ID_256 == dwEntryHdr)  // Baseline 2D data
                    {
                        // Highest RAW entry ID handled; it fills Baseline2DDiffFrame.
                        tmpFrame256 = br.ReadBytes(nEntrySize - 8);
                        if (tmpFrame256.Length != nEntrySize - 8)
                        {
                            string err = string.Format("Live Stream Position 0x{0:X4}: Entry({1}) is truncated by [{2}] bytes", s.Position - 8 - tmpFrame256.Length, dwEntryHdr, nEntrySize - 8 - tmpFrame256.Length);
                            detailedErr.Add(err);
                            break;
                        }
                    }
                    else if (dwSubPacketHdr == KPT_PACKET_DATA_FRAME_INFO && dwEntryHdr == 0)
                    {
                        // Frame-info entry 0 holds the frame counter at offset 0 and width and
                        // height at offsets 8 and 12; offset 4 is the timestamp read by
                        // GetTimeStamp.
                        bData = br.ReadBytes(nEntrySize - 8);
                        if (bData.Length != nEntrySize - 8)
                        {
                            string err = string.Format("Live Stream Position 0x{0:X4}: Entry({1}) is truncated by [{2}] bytes", s.Position - 8 - bData.Length, dwEntryHdr, nEntrySize - 8 - bData.Length);
                            detailedErr.Add(err);
                            break;
                        }
                        frame.FrameCount = BitConverter.ToUInt32(bData, 0);
                        // These set the size of all the main images copied below and reach the
                        // caller through the ref parameters.
                        width = BitConverter.ToInt32(bData, 8);
                        height = BitConverter.ToInt32(bData, 12);
                    }
                    else if (KPT_PACKET_DATA_FRAME_INFO == dwSubPacketHdr && BUT_ENTRY_ID_01 == dwEntryHdr)  // Baseline-off
                    {
                        // When present this buffer takes precedence over the hybrid buffer for
                        // frame.BaselineOffFrame.
                        tmpFrame0 = br.ReadBytes(nEntrySize - 8);
                        if (tmpFrame0.Length != nEntrySize - 8)
                        {
                            string err = string.Format("Live Stream Position 0x{0:X4}: Entry({1}) is truncated by [{2}] bytes", s.Position - 8 - tmpFrame0.Length, dwEntryHdr, nEntrySize - 8 - tmpFrame0.Length);
                            detailedErr.Add(err);
                            break;
                        }

                    }
                    else if (KPT_PACKET_DATA_FRAME_INFO == dwSubPacketHdr && BUT_ENTRY_ID_02 == dwEntryHdr)  // Touch count
                    {
                        bData = br.ReadBytes(nEntrySize - 8);
                        if (bData.Length != nEntrySize - 8)
                        {
                            string err = string.Format("Live Stream Position 0x{0:X4}: Entry({1}) is truncated by [{2}] bytes", s.Position - 8 - bData.Length, dwEntryHdr, nEntrySize - 8 - bData.Length);
                            detailedErr.Add(err);
                            break;
                        }

                        // Touch count at offset 0; the drop flag is the single byte at offset 4,
                        // true when nonzero.
                        frame.NumOfTouch = BitConverter.ToInt32(bData, 0);
                        frame.DropFrame = BitConverter.ToBoolean(bData, 4);
                    }
                    else if (KPT_PACKET_DATA_FRAME_INFO == dwSubPacketHdr && BUT_ENTRY_ID_03 == dwEntryHdr)  // Touch info
                    {
                        bData = br.ReadBytes(nEntrySize - 8);
                        if (bData.Length != nEntrySize - 8)
                        {
                            string err = string.Format("Live Stream Position 0x{0:X4}: Entry({1}) is truncated by [{2}] bytes", s.Position - 8 - bData.Length, dwEntryHdr, nEntrySize - 8 - bData.Length);
                            detailedErr.Add(err);
                            break;
                        }
                        // Each touch-info entry describes one touch at fixed offsets: interpolated
                        // points 0, X 4, Y 8, ID 36, major 40, minor 44, orientation 48,
                        // orientation flag 52, so its payload must be at least 56 bytes.
                        Touch tmpTouch = new Touch();
                        tmpTouch.InterPoints = BitConverter.ToInt32(bData, 0);
                        tmpTouch.X = BitConverter.ToInt32(bData, 4);
                        tmpTouch.Y = BitConverter.ToInt32(bData, 8);
                        // This entry carries no Z value, so Z is set to int.MaxValue.
                        tmpTouch.Z = int.MaxValue;
                        tmpTouch.HasOrientation = BitConverter.ToInt32(bData, 52);
                        // Major, minor and orientation are read only when the flag is nonzero;
                        // otherwise they keep whatever a new Touch starts with.
                        if (tmpTouch.HasOrientation != 0)
                        {
                            tmpTouch.Major = BitConverter.ToUInt32(bData, 40);
                            tmpTouch.Minor = BitConverter.ToUInt32(bData, 44);
                            tmpTouch.Orientation = BitConverter.ToInt32(bData, 48);
                        }
                        tmpTouch.ID = BitConverter.ToInt32(bData, 36);
                        // The ID indexes TouchList directly, so only 0 to 19 are stored; a
                        // repeated ID in one packet overwrites the earlier touch, and an
                        // out-of-range ID is logged and dropped.
                        if (tmpTouch.ID < 0 || tmpTouch.ID >= 20)
                        {
                            Logger.AddError("Incorrect touch ID from MTP device: {0}", tmpTouch.ID);
                        }
                        else
                        {
                            frame.TouchList[tmpTouch.ID] = tmpTouch;
                        }
                    }
                    else if (KPT_PACKET_DATA_FRAME_INFO == dwSubPacketHdr && BUT_ENTRY_ID_04 == dwEntryHdr)
                    {
                        // The payload of this entry is read and checked for truncation but not
                        // used.
                        bData = br.ReadBytes(nEntrySize - 8);
                        if (bData.Length != nEntrySize - 8)
                        {
                            string err = string.Format("Live Stream Position 0x{0:X4}: Entry({1}) is truncated by [{2}] bytes", s.Position - 8 - bData.Length, dwEntryHdr, nEntrySize - 8 - bData.Length);
                            detailedErr.Add(err);
                            break;
                        }
                    }
                    else if (KPT_PACKET_DATA_FRAME_INFO == dwSubPacketHdr && BUT_ENTRY_ID_05 == dwEntryHdr)  // Raw Data dimension
                    {
                        bData = br.ReadBytes(nEntrySize - 8);
                        if (bData.Length != nEntrySize - 8)
                        {
                            string err = string.Format("Live Stream Position 0x{0:X4}: Entry({1}) is truncated by [{2}] bytes", s.Position - 8 - bData.Length, dwEntryHdr, nEntrySize - 8 - bData.Length);
                            detailedErr.Add(err);
                            break;
                        }
                        // The hybrid and noise images carry their own dimensions, independent of
                        // the width and height from entry 0.
                        tmpFrameHybridWidth = BitConverter.ToInt32(bData, 0);
                        tmpFrameHybridHeight = BitConverter.ToInt32(bData, 4);
                        tmpNoiseFrameWidth = BitConverter.ToInt32(bData, 8);
                        tmpNoiseFrameHeight = BitConverter.ToInt32(bData, 12);
                    }
                    else if (KPT_PACKET_DATA_FRAME_INFO == dwSubPacketHdr && BUT_ENTRY_ID_06 == dwEntryHdr)  // Idle Baseline Raw Data dimension
                    {
                        bData = br.ReadBytes(nEntrySize - 8);
                        if (bData.Length != nEntrySize - 8)
                        {
                            string err = string.Format("Live Stream Position 0x{0:X4}: Entry({1}) is truncated by [{2}] bytes", s.Position - 8 - bData.Length, dwEntryHdr, nEntrySize - 8 - bData.Length);
                            detailedErr.Add(err);
                            break;
                        }
                        // One pair of dimensions serves both the idle-baseline and
                        // idle-baseline-update images.
                        tmpIdleBaselineWidth = BitConverter.ToInt32(bData, 0);
                        tmpIdleBaselineHeight = BitConverter.ToInt32(bData, 4);
                    }
                    else if (KPT_PACKET_DATA_FRAME_INFO == dwSubPacketHdr && BUT_ENTRY_ID_07 == dwEntryHdr)  // Rx-Normalized Dimension
                    {
                        bData = br.ReadBytes(nEntrySize - 8);
                        if (bData.Length != nEntrySize - 8)
                        {
                            string err = string.Format("Live Stream Position 0x{0:X4}: Entry({1}) is truncated by [{2}] bytes", s.Position - 8 - bData.Length, dwEntryHdr, nEntrySize - 8 - bData.Length);
                            detailedErr.Add(err);
                            break;
                        }
                        // LenOfRxSelfCap is the row length used when flipping the Rx samples
                        // below; both fields go back to 0 after parsing if no Rx samples arrived.
                        frame.LenOfRxSelfCap = BitConverter.ToInt32(bData, 0);
                        frame.NumOfRxScanSelfCap = BitConverter.ToInt32(bData, 4);
                    }
                    else if (KPT_PACKET_DATA_FRAME_INFO == dwSubPacketHdr && BUT_ENTRY_ID_08 == dwEntryHdr)  // Tx-Normalized Dimension
                    {
                        bData = br.ReadBytes(nEntrySize - 8);
                        if (bData.Length != nEntrySize - 8)
                        {
                            string err = string.Format("Live Stream Position 0x{0:X4}: Entry({1}) is truncated by [{2}] bytes", s.Position - 8 - bData.Length, dwEntryHdr, nEntrySize - 8 - bData.Length);
                            detailedErr.Add(err);
                            break;
                        }
                        // LenOfTxSelfCap is the row length used when flipping the Tx samples
                        // below.
                        frame.LenOfTxSelfCap = BitConverter.ToInt32(bData, 0);
                        frame.NumOfTxScanSelfCap = BitConverter.ToInt32(bData, 4);
                    }
                    else if (KPT_PACKET_DATA_FRAME_INFO == dwSubPacketHdr && BUT_ENTRY_ID_09 == dwEntryHdr)  // Button Dimension
                    {
                        bData = br.ReadBytes(nEntrySize - 8);
                        if (bData.Length != nEntrySize - 8)
                        {
                            string err = string.Format("Live Stream Position 0x{0:X4}: Entry({1}) is truncated by [{2}] bytes", s.Position - 8 - bData.Length, dwEntryHdr, nEntrySize - 8 - bData.Length);
                            detailedErr.Add(err);
                            break;
                        }

                        // The scan count is optional: a 4-byte payload gives only the length, and
                        // NumOfButtonScan keeps its default of 1.
                        frame.LenOfButtonList2 = BitConverter.ToInt32(bData, 0);
                        if ( bData.Length > 4 )
                        {
                            frame.NumOfButtonScan = BitConverter.ToInt32(bData, 4);
                        }
                    }
                    else if (KPT_PACKET_DATA_FRAME_INFO == dwSubPacketHdr && BUT_ENTRY_ID_11 == dwEntryHdr)  // Self-Button Dimension
                    {
                        bData = br.ReadBytes(nEntrySize - 8);
                        if (bData.Length != nEntrySize - 8)
                        {
                            string err = string.Format("Live Stream Position 0x{0:X4}: Entry({1}) is truncated by [{2}] bytes", s.Position - 8 - bData.Length, dwEntryHdr, nEntrySize - 8 - bData.Length);
                            detailedErr.Add(err);
                            break;
                        }

                        // Same optional second field as the button-dimension entry.
                        frame.LenOfRxSelfCapButton = BitConverter.ToInt32(bData, 0);
                        if (bData.Length > 4)
                        {
                            frame.NumOfRxScanSelfCapButton = BitConverter.ToInt32(bData, 4);
                        }
                    }
                    else if (KPT_PACKET_DATA_FRAME_INFO == dwSubPacketHdr && BUT_ENTRY_ID_12 == dwEntryHdr)  // Self-Button Dimension
                    {
                        bData = br.ReadBytes(nEntrySize - 8);
                        if (bData.Length != nEntrySize - 8)
                        {
                            string err = string.Format("Live Stream Position 0x{0:X4}: Entry({1}) is truncated by [{2}] bytes", s.Position - 8 - bData.Length, dwEntryHdr, nEntrySize - 8 - bData.Length);
                            detailedErr.Add(err);
                            break;
                        }

                        frame.LenOfTxSelfCapButton = BitConverter.ToInt32(bData, 0);
                        if (bData.Length > 4)
                        {
                            frame.NumOfTxScanSelfCapButton = BitConverter.ToInt32(bData, 4);
                        }
                    }
                    else if (KPT_PACKET_DATA_FRAME_INFO == dwSubPacketHdr && BUT_ENTRY_ID_13 == dwEntryHdr)  // Button noise Dimension
                    {
                        bData = br.ReadBytes(nEntrySize - 8);
                        if (bData.Length != nEntrySize - 8)
                        {
                            string err = string.Format("Live Stream Position 0x{0:X4}: Entry({1}) is truncated by [{2}] bytes", s.Position - 8 - bData.Length, dwEntryHdr, nEntrySize - 8 - bData.Length);
                            detailedErr.Add(err);
                            break;
                        }

                        frame.LenOfButtonNoise = BitConverter.ToInt32(bData, 0);
                        if (bData.Length > 4)
                        {
                            frame.NumOfScanButtonNoise = BitConverter.ToInt32(bData, 4);
                        }
                    }
                    else if (KPT_PACKET_DATA_FRAME_INFO_EX == dwSubPacketHdr && BUT_ENTRY_ID_01 == dwEntryHdr)
                    {
                        // This payload is not checked for truncation; the value at offset 24 is
                        // divided by 10 with integer division, e.g. a stored 2505 becomes 250.
                        bData = br.ReadBytes(nEntrySize - 8);
                        frame.ScanFreq = BitConverter.ToUInt32(bData, 24) / 10u;
                    }
                    else if (KPT_PACKET_DATA_FRAME_INFO_EX == dwSubPacketHdr && BUT_ENTRY_ID_02 == dwEntryHdr)
                    {
                        // Hybrid image payload, copied with the dimensions from FRAME_INFO entry 5
                        // and, if no baseline-off entry arrived, also used for BaselineOffFrame.
                        tmpFrameHybrid = br.ReadBytes(nEntrySize - 8);
                        if (tmpFrameHybrid.Length != nEntrySize - 8)
                        {
                            string err = string.Format("Live Stream Position 0x{0:X4}: Entry({1}) is truncated by [{2}] bytes", s.Position - 8 - tmpFrameHybrid.Length, dwEntryHdr, nEntrySize - 8 - tmpFrameHybrid.Length);
                            detailedErr.Add(err);
                            break;
                        }
                    }
                    else if (KPT_PACKET_DATA_FRAME_INFO_EX == dwSubPacketHdr && BUT_ENTRY_ID_03 == dwEntryHdr)
                    {
                        // Noise image payload, copied with the noise dimensions from FRAME_INFO
                        // entry 5.
                        tmpFrameNoise = br.ReadBytes(nEntrySize - 8);
                        if (tmpFrameNoise.Length != nEntrySize - 8)
                        {
                            string err = string.Format("Live Stream Position 0x{0:X4}: Entry({1}) is truncated by [{2}] bytes", s.Position - 8 - tmpFrameNoise.Length, dwEntryHdr, nEntrySize - 8 - tmpFrameNoise.Length);
                            detailedErr.Add(err);
                            break;
                        }
                    }
                    else if (KPT_PACKET_DATA_FRAME_INFO_EX == dwSubPacketHdr && BUT_ENTRY_ID_04 == dwEntryHdr)
                    {
                        // Idle-baseline payload; this buffer and the one for entry 6 both use the
                        // FRAME_INFO entry 6 dimensions.
                        tmpFrameIdleB = br.ReadBytes(nEntrySize - 8);
                        if (tmpFrameIdleB.Length != nEntrySize - 8)
                        {
                            string err = string.Format("Live Stream Position 0x{0:X4}: Entry({1}) is truncated by [{2}] bytes", s.Position - 8 - tmpFrameIdleB.Length, dwEntryHdr, nEntrySize - 8 - tmpFrameIdleB.Length);
                            detailedErr.Add(err);
                            break;
                        }
                    }
                    else if (KPT_PACKET_DATA_FRAME_INFO_EX == dwSubPacketHdr && BUT_ENTRY_ID_06 == dwEntryHdr)
                    {
                        tmpFrameIdleBU = br.ReadBytes(nEntrySize - 8);
                        if (tmpFrameIdleBU.Length != nEntrySize - 8)
                        {
                            string err = string.Format("Live Stream Position 0x{0:X4}: Entry({1}) is truncated by [{2}] bytes", s.Position - 8 - tmpFrameIdleBU.Length, dwEntryHdr, nEntrySize - 8 - tmpFrameIdleBU.Length);
                            detailedErr.Add(err);
                            break;
                        }
                    }
                    else if (KPT_PACKET_DATA_FORCE_SENSOR == dwSubPacketHdr && BUT_ENTRY_ID_01 == dwEntryHdr)  // Force sensor list
                    {
                        bData = br.ReadBytes(nEntrySize - 8);
                        // Force-sensor list layout: channel count at offset 32, then one minimum
                        // at 36 and one maximum at 40 shared by every channel.
                        int pos = 32;
                        nForceSensorChannel = BitConverter.ToUInt32(bData, pos);
                        pos += 4;
                        // Capping at 4 keeps both force-sensor loops within indices 0 to 3 of
                        // ForceSensorList, e.g. a stored 6 gives 4 channels.
                        nForceSensorChannel = nForceSensorChannel > 4 ? 4 : nForceSensorChannel;
                        int MinPixelValue = BitConverter.ToInt32(bData, pos);
                        pos += 4;
                        int MaxPixelValue = BitConverter.ToInt32(bData, pos);
                        pos += 4;
                        for (int i = 0; i < nForceSensorChannel; i++)
                        {
                            frame.ForceSensorList[i].Min = MinPixelValue;
                            frame.ForceSensorList[i].Max = MaxPixelValue;
                        }
                    }
                    else if (KPT_PACKET_DATA_FORCE_SENSOR == dwSubPacketHdr && BUT_ENTRY_ID_04 == dwEntryHdr)  // Force sensor values
                    {
                        // One int32 per channel from offset 0, e.g. channel 2 comes from bytes 8
                        // to 11.
                        byte[] bPixel = br.ReadBytes(nEntrySize - 8);
                        for (int i = 0; i < nForceSensorChannel; i++)
                        {
                            frame.ForceSensorList[i].PixelValue = BitConverter.ToInt32(bPixel, i * 4);
                        }
                    }
                    else if (KPT_PACKET_DATA_FORCE_SENSOR == dwSubPacketHdr && dwEntryHdr <= 5)
                    {
                        // Force-sensor entry IDs up to 5 other than 1 and 4 are skipped without a
                        // truncation check; higher IDs fall through to the generic branch at the
                        // end.
                        br.ReadBytes(nEntrySize - 8);
                    }
                    else if (KPT_PACKET_DATA_FRAME_INFO_2_0 == dwSubPacketHdr)
                    {
                        if (dwEntryHdr == BUT_ENTRY_ID_01)
                        {
                            bData = br.ReadBytes(nEntrySize - 8);
                            // Same scan-frequency layout as FRAME_INFO_EX entry 1.
                            frame.ScanFreq = BitConverter.ToUInt32(bData, 24) / 10u;
                        }
                        else if (dwEntryHdr == BUT_ENTRY_ID_02)
                        {
                            // Only the entry that belongs to the requested frameType feeds the
                            // self-cap and button lists; for entry 2 that is the hybrid or
                            // baseline-off view.
                            bool bDecodeSelf = (TormeVanFrameType.Hybrid == frameType || TormeVanFrameType.BaselineOffFrame == frameType);
                            // DecodeSubEntry replaces the buffer through ref when it finds an
                            // image sub-entry; false means the entry was not fully consumed, and
                            // breaking leaves nSubPacketSize positive so the packet stops.
                            if (!DecodeSubEntry(br, BUT_ENTRY_ID_02, nEntrySize, frame, ref tmpFrameHybrid, bDecodeSelf, detailedErr))
                                break;
                        }
                        else if (dwEntryHdr == BUT_ENTRY_ID_03)
                        {
                            // The noise entry feeds the sample lists only when the noise view was
                            // requested.
                            if (!DecodeSubEntry(br, BUT_ENTRY_ID_03, nEntrySize, frame, ref tmpFrameNoise, TormeVanFrameType.Noise == frameType, detailedErr))
                                break;
                        }
                        else if (dwEntryHdr == BUT_ENTRY_ID_04)
                        {
                            if (!DecodeSubEntry(br, BUT_ENTRY_ID_04, nEntrySize, frame, ref tmpFrameIdleB, TormeVanFrameType.IdleBaseline == frameType, detailedErr))
                                break;
                        }
                        else if (dwEntryHdr == BUT_ENTRY_ID_06)
                        {
                            if (!DecodeSubEntry(br, BUT_ENTRY_ID_06, nEntrySize, frame, ref tmpFrameIdleBU, TormeVanFrameType.IdleBaselineUpdate == frameType, detailedErr))
                                break;
                        }
                        else
                        {
                            // Other FRAME_INFO_2_0 entry IDs are skipped without a truncation
                            // check.
                            br.ReadBytes(nEntrySize - 8);
                        }
                    }
                    else if (KPT_PACKET_DATA_RAW_2_0 == dwSubPacketHdr)
                    {
                        if (dwEntryHdr == BUT_ENTRY_ID_01)     // Baseline
                        {
                            // RAW_2_0 entries fill the same buffers as the RAW branches above, so
                            // either sub-packet version ends up in the same report.
                            if (!DecodeSubEntry(br, BUT_ENTRY_ID_01, nEntrySize, frame, ref tmpFrame1, TormeVanFrameType.BaselineFrame == frameType, detailedErr))
                                break;
                        }
                        else if (dwEntryHdr == BUT_ENTRY_ID_02)         // Rx-normalized
                        {
                            if (!DecodeSubEntry(br, BUT_ENTRY_ID_02, nEntrySize, frame, ref tmpFrame2, TormeVanFrameType.AfterBaselineFrame == frameType, detailedErr))
                                break;
                        }
                        else if (dwEntryHdr == BUT_ENTRY_ID_04)        // Display noise removed
                        {
                            if (!DecodeSubEntry(br, BUT_ENTRY_ID_04, nEntrySize, frame, ref tmpFrame4, TormeVanFrameType.AfterDisplayNoiseFilterFrame == frameType, detailedErr))
                                break;
                        }
                        else if (dwEntryHdr == BUT_ENTRY_ID_08)    // Charger noise removed
                        {
                            if (!DecodeSubEntry(br, BUT_ENTRY_ID_08, nEntrySize, frame, ref tmpFrame8, TormeVanFrameType.AfterChargerNoiseFilterFrame == frameType, detailedErr))
                                break;
                        }
                        else if (dwEntryHdr == BUT_ENTRY_ID_16)    // After palm rejection
                        {
                            if (!DecodeSubEntry(br, BUT_ENTRY_ID_16, nEntrySize, frame, ref tmpFrame16, TormeVanFrameType.AfterPalmRejectionFrame == frameType, detailedErr))
                                break;
                        }
                        else if (dwEntryHdr == BUT_ENTRY_ID_32)    // Water Map
                        {
                            if (!DecodeSubEntry(br, BUT_ENTRY_ID_32, nEntrySize, frame, ref tmpFrame32, TormeVanFrameType.WaterMapImage == frameType, detailedErr))
                                break;
                        }
                        else if (dwEntryHdr == BUT_ENTRY_ID_64)    // Islands after water rejection process
                        {
                            if (!DecodeSubEntry(br, BUT_ENTRY_ID_64, nEntrySize, frame, ref tmpFrame64, TormeVanFrameType.AfterWaterRejectionBlob == frameType, detailedErr))
                                break;
                        }
                        else if (dwEntryHdr == BUT_ENTRY_ID_128)   // After water rejection process
                        {
                            if (!DecodeSubEntry(br, BUT_ENTRY_ID_128, nEntrySize, frame, ref tmpFrame128, TormeVanFrameType.AfterWaterRejectionFrame == frameType, detailedErr))
                                break;
                        }
                        else if (dwEntryHdr == BUT_ENTRY_ID_256)   // Baseline 2D data
                        {
                            // Any RAW_2_0 entry ID not listed here is skipped below.
                            if (!DecodeSubEntry(br, BUT_ENTRY_ID_256, nEntrySize, frame, ref tmpFrame256, TormeVanFrameType.Baseline2DDiffFrame == frameType, detailedErr))
                                break;
                        }
                        else
                        {
                            br.ReadBytes(nEntrySize - 8);
                        }
                    }
                    else
                    {
                        // Unrecognised pairs of sub-packet type and entry ID are skipped, with
                        // truncation still checked.
                        bData = br.ReadBytes(nEntrySize - 8);
                        if (bData.Length != nEntrySize - 8)
                        {
                            string err = string.Format("Live Stream Position 0x{0:X4}: Entry({1}) is truncated by [{2}] bytes", s.Position - 8 - bData.Length, dwEntryHdr, nEntrySize - 8 - bData.Length);
                            detailedErr.Add(err);
                            break;
                        }
                    }

                    // Reached only after an entry was fully consumed; both budgets shrink by the
                    // whole entry including its header.
                    nSubPacketSize -= nEntrySize;
                    nPacketSize -= nEntrySize;
                }
                if (nSubPacketSize > 0)  // An entry could not be read, stop parsing
                    break;
            }
            // Dimension fields are kept only when samples were actually decoded, so a dimension
            // entry without data, or samples discarded by ClearSelfCapData, leaves both fields at
            // 0.
            if (frame.SelfCapTxData.Count == 0)
            {
                frame.LenOfTxSelfCap = 0;
                frame.NumOfTxScanSelfCap = 0;
            }
            if (frame.SelfCapRxData.Count == 0)
            {
                frame.LenOfRxSelfCap = 0;
                frame.NumOfRxScanSelfCap = 0;
            }
            if (frame.ButtonList2.Count == 0)
            {
                frame.LenOfButtonList2 = 0;
                frame.NumOfButtonScan = 0;
            }
            if (frame.SelfCapTxButton.Count == 0)
            {
                frame.LenOfTxSelfCapButton = 0;
                frame.NumOfTxScanSelfCapButton = 0;
            }
            if (frame.SelfCapRxButton.Count == 0)
            {
                frame.LenOfRxSelfCapButton = 0;
                frame.NumOfRxScanSelfCapButton = 0;
            }
            if (frame.ButtonNoise.Count == 0)
            {
                frame.LenOfButtonNoise = 0;
                frame.NumOfScanButtonNoise = 0;
            }
            // Vertical flipping reverses each row of LenOfTxSelfCap Tx samples, writing from a
            // copy; e.g. with length 4, index 1 moves to 2 and index 5 (row 1) moves to 6.
            if (flipVertical)
            {
                List<int> mySelfCapTxData = new List<int>(frame.SelfCapTxData);
                for (int k = 0; k < frame.SelfCapTxData.Count; k++)
                {
                    int q = k / frame.LenOfTxSelfCap;  // row #
                    int r = frame.LenOfTxSelfCap - k % frame.LenOfTxSelfCap - 1;
                    frame.SelfCapTxData[r + q * frame.LenOfTxSelfCap] = mySelfCapTxData[k];
                }
            }
            // Horizontal flipping does the same for the Rx samples in rows of LenOfRxSelfCap.
            if (flipHorizontal)
            {
                List<int> mySelfCapRxData = new List<int>(frame.SelfCapRxData);
                for (int k = 0; k < frame.SelfCapRxData.Count; k++)
                {
                    int q = k / frame.LenOfRxSelfCap;  // row #
                    int r = frame.LenOfRxSelfCap - k % frame.LenOfRxSelfCap - 1;
                    frame.SelfCapRxData[r + q * frame.LenOfRxSelfCap] = mySelfCapRxData[k];
                }
            }
            // The main images all use width and height from frame-info entry 0, or the caller's
            // values when no such entry arrived.
            CopyPixels(width, height, tmpFrame1,  frame.BaselineFrame,            flipHorizontal, flipVertical);
            CopyPixels(width, height, tmpFrame2,  frame.AfterBaselineFrame,       flipHorizontal, flipVertical);
            CopyPixels(width, height, tmpFrame4,  frame.AfterDisplayNoiseFilterFrame,   flipHorizontal, flipVertical);
            CopyPixels(width, height, tmpFrame8,  frame.AfterChargerNoiseFilterFrame,   flipHorizontal, flipVertical);
            CopyPixels(width, height, tmpFrame16, frame.AfterPalmRejectionFrame,  flipHorizontal, flipVertical);
            CopyPixels(width, height, tmpFrame32, frame.WaterMapImage,            flipHorizontal, flipVertical);
            CopyPixels(width, height, tmpFrame64, frame.AfterWaterRejectionBlob,  flipHorizontal, flipVertical);
            CopyPixels(width, height, tmpFrame128, frame.AfterWaterRejectionFrame, flipHorizontal, flipVertical);
            CopyPixels(width, height, tmpFrame256, frame.Baseline2DDiffFrame, flipHorizontal, flipVertical);

            // The baseline-off report comes from the FRAME_INFO baseline-off entry when present,
            // otherwise from the hybrid buffer at the main width and height.
            if (tmpFrame0 == null)
            {
                CopyPixels(width, height, tmpFrameHybrid, frame.BaselineOffFrame,     flipHorizontal, flipVertical);
            }
            else
            {
                CopyPixels(width, height, tmpFrame0, frame.BaselineOffFrame,          flipHorizontal, flipVertical);
            }
            // The hybrid, noise and idle-baseline images use the dimensions from their own
            // frame-info entries instead of the main ones.
            CopyPixels(tmpFrameHybridWidth, tmpFrameHybridHeight, tmpFrameHybrid, frame.HybridFrame, flipHorizontal, flipVertical);
            CopyPixels(tmpNoiseFrameWidth, tmpNoiseFrameHeight, tmpFrameNoise, frame.NoiseFrame, flipHorizontal, flipVertical);
            CopyPixels(tmpIdleBaselineWidth, tmpIdleBaselineHeight, tmpFrameIdleB, frame.IdleBaselineFrame, flipHorizontal, flipVertical);
            CopyPixels(tmpIdleBaselineWidth, tmpIdleBaselineHeight, tmpFrameIdleBU, frame.IdleBaselineUpdateFrame, flipHorizontal, flipVertical);

            // UseUInt16 is cleared on every packet.
            frame.UseUInt16 = false;
            // RawData is pointed at the report for the requested view, so afterwards RawData and
            // that report are the same object.
            switch (frameType)
            {
                // Frame types without a case of their own zero the values and normalized values of
                // the current RawData over width by height.
                default:
                    for (int rowIndex = 0; rowIndex < height; ++rowIndex)
                    {
                        for (int columnIndex = 0; columnIndex < width; ++columnIndex)
                        {
                            frame.RawData.Matrix[columnIndex][rowIndex].Value = 0;
                            frame.RawData.Matrix[columnIndex][rowIndex].NormalizedValue = 0.0;
                        }
                    }
                    break;
                case TormeVanFrameType.BaselineOffFrame:
                    frame.RawData = frame.BaselineOffFrame;
                    break;
                case TormeVanFrameType.BaselineFrame:
                    frame.RawData = frame.BaselineFrame;
                    break;
                case TormeVanFrameType.AfterBaselineFrame:
                    frame.RawData = frame.AfterBaselineFrame;
                    break;
                case TormeVanFrameType.AfterDisplayNoiseFilterFrame:
                    frame.RawData = frame.AfterDisplayNoiseFilterFrame;
                    break;
                case TormeVanFrameType.AfterChargerNoiseFilterFrame:
                    frame.RawData = frame.AfterChargerNoiseFilterFrame;
                    break;
                case TormeVanFrameType.AfterPalmRejectionFrame:
                    frame.RawData = frame.AfterPalmRejectionFrame;
                    break;
                case TormeVanFrameType.WaterMapImage:
                    frame.RawData = frame.WaterMapImage;
                    break;
                case TormeVanFrameType.Hybrid:
                    frame.RawData = frame.HybridFrame;
                    break;
                case TormeVanFrameType.Noise:
                    frame.RawData = frame.NoiseFrame;
                    break;
                case TormeVanFrameType.AfterWaterRejectionBlob:
                    frame.RawData = frame.AfterWaterRejectionBlob;
                    break;
                case TormeVanFrameType.AfterWaterRejectionFrame:
                    frame.RawData = frame.AfterWaterRejectionFrame;
                    break;
                case TormeVanFrameType.IdleBaseline:
                    frame.RawData = frame.IdleBaselineFrame;
                    break;
                case TormeVanFrameType.IdleBaselineUpdate:
                    frame.RawData = frame.IdleBaselineUpdateFrame;
                    break;
                case TormeVanFrameType.Baseline2DDiffFrame:
                    frame.RawData = frame.Baseline2DDiffFrame;
                    break;
            }

            // Writing the error file is best effort: any exception while opening or writing it is
            // swallowed.
            try
            {
                // The file is written only when errors were collected and a path is set, and it is
                // opened for append.
                if (detailedErr.Count != 0 && !string.IsNullOrEmpty(Logger.ParserErrorFile))
                {
                    using (StreamWriter sw = new StreamWriter(Logger.ParserErrorFile, true))
                    {
                        foreach (string str in detailedErr)
                        {
                            sw.WriteLine(str);
                        }
                    }
                }
            }
            catch
            {
            }
            // The result does not reflect errors; a bad packet shows only through the log and the
            // error file.
            return true;
        }

        /// <summary>
        /// Empties every self-cap, button and button-noise list; the post-processing in
        /// ParseDataPackets then resets their dimension fields to 0 as well.
        /// </summary>
        private static void ClearSelfCapData(DataFrame frame)
        {
            frame.ButtonList2.Clear();
            frame.SelfCapTxData.Clear();
            frame.SelfCapRxData.Clear();
            frame.SelfCapTxButton.Clear();
            frame.SelfCapRxButton.Clear();     
            frame.ButtonNoise.Clear();
        }

        /// <summary>
        /// Walks the sub-entries inside one 2_0 entry of nEntrySize bytes, each with its own 8-byte
        /// type-and-size header. Type 1 replaces rawFrame with the image payload; types 2, 3, 5, 6,
        /// 7 and 8 append int16 samples to the Rx, Tx, button, button-noise, Rx-button and
        /// Tx-button lists only when bDecodeSelf is set; anything else is skipped. Returns true
        /// with the reader at the end of the entry, or false after adding a message to detailedErr.
        /// </summary>
        private static bool DecodeSubEntry(BinaryReader br, uint uEntryType, int nEntrySize, DataFrame frame, 
                                                ref byte[] rawFrame, bool bDecodeSelf, List<string> detailedErr)
        {
            Stream stm = br.BaseStream;

            // The budget is the entry payload after its 8-byte header.
            int nRemaining = nEntrySize - 8;
            while (nRemaining > 0)
            {
                uint uType = br.ReadUInt32();
                int nSize = br.ReadInt32();
                // A sub-entry may be neither smaller than its own header nor larger than what is
                // left of the entry; on failure all self-cap lists are cleared so no partial
                // samples are kept.
                if (nSize < 8 || nSize > nRemaining)
                {
                    string err = string.Format("Live Stream Position 0x{0:X4}: Invalid sub-entry size({1}) in entry({2})", stm.Position - 4, nSize, uEntryType);
                    detailedErr.Add(err);
                    ClearSelfCapData(frame);
                    return false;
                }
                if (uType == 1)  // Raw data
                {
                    // The last image sub-entry in an entry wins; a truncated read returns false
                    // without clearing the self-cap lists.
                    rawFrame = br.ReadBytes(nSize - 8);
                    if (rawFrame.Length != nSize - 8)
                    {
                        string err = string.Format("Live Stream Position 0x{0:X4}: Entry({1}) is truncated by [{2}] bytes", stm.Position - 8 - rawFrame.Length, uType, nSize - 8 - rawFrame.Length);
                        detailedErr.Add(err);
                        return false;
                    }
                }
                else if (bDecodeSelf && uType == 2)   // Rx raw
                {
                    // Sample sub-entries carry an int32 length right after the header, so 12 bytes
                    // is the smallest valid size.
                    if (nSize < 12)
                        return RejectSubEntry(stm, uType, nSize, frame, detailedErr);
                    // The length field counts its own 4 bytes plus 2 per sample, e.g. 20 gives 8
                    // samples; the count must fit in (nSize - 12) / 2 so reading never runs past
                    // the sub-entry.
                    int rawDataSize = (br.ReadInt32() - 4) / 2;
                    if (rawDataSize < 0 || rawDataSize > (nSize - 12) / 2)
                        return RejectSubEntry(stm, uType, nSize, frame, detailedErr);
                    for (int i = 0; i < rawDataSize; ++i)
                    {
                        frame.SelfCapRxData.Add(br.ReadInt16());
                    }
                    // Skips any bytes after the samples: size minus header, length field and
                    // samples read, e.g. nSize 32 with 8 samples skips 4 bytes.
                    br.ReadBytes(nSize - rawDataSize * 2 - 4 - 8);
                }
                else if (bDecodeSelf && uType == 3)   // Tx raw
                {
                    if (nSize < 12)
                        return RejectSubEntry(stm, uType, nSize, frame, detailedErr);
                    int rawDataSize = (br.ReadInt32() - 4) / 2;
                    if (rawDataSize < 0 || rawDataSize > (nSize - 12) / 2)
                        return RejectSubEntry(stm, uType, nSize, frame, detailedErr);
                    for (int i = 0; i < rawDataSize; ++i)
                    {
                        // Same layout and checks as the Rx sub-entry; samples go to the Tx list.
                        frame.SelfCapTxData.Add(br.ReadInt16());
                    }
                    br.ReadBytes(nSize - rawDataSize * 2 - 4 - 8);
                }
                else if (bDecodeSelf && uType == 5)  // Button data
                {
                    if (nSize < 12)
                        return RejectSubEntry(stm, uType, nSize, frame, detailedErr);
                    int rawDataSize = (br.ReadInt32() - 4) / 2;
                    if (rawDataSize < 0 || rawDataSize > (nSize - 12) / 2)
                        return RejectSubEntry(stm, uType, nSize, frame, detailedErr);
                    for (int i = 0; i < rawDataSize; ++i)
                    {
                        // Same layout and checks; samples go to ButtonList2.
                        frame.ButtonList2.Add(br.ReadInt16());
                    }
                    br.ReadBytes(nSize - rawDataSize * 2 - 4 - 8);
                }
                else if (bDecodeSelf && uType == 6)  // Button noise
                {
                    if (nSize < 12)
                        return RejectSubEntry(stm, uType, nSize, frame, detailedErr);
                    int rawDataSize = (br.ReadInt32() - 4) / 2;
                    if (rawDataSize < 0 || rawDataSize > (nSize - 12) / 2)
                        return RejectSubEntry(stm, uType, nSize, frame, detailedErr);
                    for (int i = 0; i < rawDataSize; ++i)
                    {
                        // Same layout and checks; samples go to ButtonNoise.
                        frame.ButtonNoise.Add(br.ReadInt16());
                    }
                    br.ReadBytes(nSize - rawDataSize * 2 - 4 - 8);
                }
                else if (bDecodeSelf && uType == 7)  // Rx Button
                {
                    if (nSize < 12)
                        return RejectSubEntry(stm, uType, nSize, frame, detailedErr);
                    int rawDataSize = (br.ReadInt32() - 4) / 2;
                    if (rawDataSize < 0 || rawDataSize > (nSize - 12) / 2)
                        return RejectSubEntry(stm, uType, nSize, frame, detailedErr);
                    for (int i = 0; i < rawDataSize; ++i)
                    {
                        // Same layout and checks; samples go to the Rx button list.
                        frame.SelfCapRxButton.Add(br.ReadInt16());
                    }
                    br.ReadBytes(nSize - rawDataSize * 2 - 4 - 8);
                }
                else if (bDecodeSelf && uType == 8)  // Tx Button
                {
                    if (nSize < 12)
                        return RejectSubEntry(stm, uType, nSize, frame, detailedErr);
                    int rawDataSize = (br.ReadInt32() - 4) / 2;
                    if (rawDataSize < 0 || rawDataSize > (nSize - 12) / 2)
                        return RejectSubEntry(stm, uType, nSize, frame, detailedErr);
                    for (int i = 0; i < rawDataSize; ++i)
                    {
                        // Same layout and checks; samples go to the Tx button list.
                        frame.SelfCapTxButton.Add(br.ReadInt16());
                    }
                    br.ReadBytes(nSize - rawDataSize * 2 - 4 - 8);
                }
                else
                {
                    // Unknown types, and sample types when bDecodeSelf is false, are skipped whole
                    // so the reader stays aligned.
                    br.ReadBytes(nSize - 8);
                }
                // Subtracting the whole sub-entry size keeps the loop on the next sub-entry
                // header.
                nRemaining -= nSize;
                if (nRemaining < 0)
                {
                    string err = string.Format("Live Stream Position 0x{0:X4}: Entry({1}) is truncated by [{2}] bytes", stm.Position - nEntrySize + nRemaining, uEntryType, -nRemaining);
                    detailedErr.Add(err);
                    ClearSelfCapData(frame);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Logs the sub-entry whose size or length field was rejected, clears all self-cap lists,
        /// and returns false so the caller stops the packet.
        /// </summary>
        private static bool RejectSubEntry(Stream stm, uint uType, int nSize, DataFrame frame, List<string> detailedErr)
        {
            string err = string.Format("Live Stream Position 0x{0:X4}: Invalid data size in sub-entry({1}) of size({2})", stm.Position, uType, nSize);
            detailedErr.Add(err);
            ClearSelfCapData(frame);
            return false;
        }

        /// <summary>
        /// Turns an image payload into report.Matrix as height rows by width columns of int16
        /// values, skipping a 4-byte prefix, mirroring positions when asked, and then normalizing
        /// each pixel to the range 0 to 1 from the observed minimum and maximum. A null report is
        /// ignored; a null or too short payload only resets the range to its extreme starting
        /// values and leaves the matrix as it was.
        /// </summary>
        private static void CopyPixels(int width, int height, byte[] data, RawReport report, bool flipHorizontal, bool flipVertical)
        {
            if (report != null)
            {
                report.MinRawPixelValue = int.MaxValue;
                report.MaxRawPixelValue = int.MinValue;
            }
            else
            {
                return;
            }
            // The payload must hold the 4-byte prefix plus 2 bytes per pixel, e.g. 16 by 10 needs
            // at least 324 bytes; any extra trailing bytes are ignored.
            if (data != null && width * height * 2 + 4 <= data.Length)
            {
                // The matrix is rebuilt only when its shape differs, so a report keeps its Pixel
                // objects across frames of the same size.
                if (report.Matrix.Count != height || report.Matrix[0].Count != width)
                {
                    report.Matrix = new List<List<Pixel>>();
                    for (int i = 0; i < height; ++i)
                    {
                        List<Pixel> l = new List<Pixel>();
                        for (int j = 0; j < width; ++j)
                        {
                            l.Add(new Pixel());
                        }
                        report.Matrix.Add(l);
                    }
                }
                int offset = 4;
                {
                    int x = 0;
                    int y = 0;                    
                    for (int rowIndex = 0; rowIndex < height; ++rowIndex)
                    {
                        for (int columnIndex = 0; columnIndex < width; ++columnIndex)
                        {
                            // The range is taken from values in read order; mirroring only moves
                            // them and does not change it.
                            int pixelValue = BitConverter.ToInt16(data, offset);
                            if (pixelValue > report.MaxRawPixelValue)
                                report.MaxRawPixelValue = pixelValue;
                            if (pixelValue < report.MinRawPixelValue)
                                report.MinRawPixelValue = pixelValue;
                            // Source row and column map to the target cell; vertical flipping
                            // reverses rows and horizontal flipping reverses columns, e.g. with
                            // height 10 row 0 lands in row 9.
                            x = rowIndex;
                            y = columnIndex;
                            if (flipVertical)
                                x = height - 1 - x;
                            if (flipHorizontal)
                                y = width - 1 - y;
                            report.Matrix[x][y].Value = pixelValue;
                            offset += 2;
                        }
                    }
                }
                for (int rowIndex = 0; rowIndex < height; ++rowIndex)
                {
                    for (int columnIndex = 0; columnIndex < width; ++columnIndex)
                    {
                        // A flat image with every pixel equal gets 0.0 everywhere instead of
                        // dividing by zero; otherwise, e.g. min 100, max 300 and value 200 give
                        // 0.5.
                        if (report.MaxRawPixelValue - report.MinRawPixelValue == 0)
                        {
                            report.Matrix[rowIndex][columnIndex].NormalizedValue = 0.0;
                        }
                        else
                        {
                            report.Matrix[rowIndex][columnIndex].NormalizedValue = ((double)(report[rowIndex][columnIndex].Value - report.MinRawPixelValue) / (report.MaxRawPixelValue - report.MinRawPixelValue));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Scans a packet held in data with the same sub-packet and entry layout as
        /// ParseDataPackets, without decoding a frame, and stores the timestamp from FRAME_INFO
        /// entry 0 at payload offset 4 into time. pos is the packet's position in its source, used
        /// only in messages added to detailedErr. Returns whether a timestamp was found; size or
        /// truncation errors return false even after one was found, while an exception such as
        /// reading past the end is caught and the found flag is returned.
        /// </summary>
        public static bool GetTimeStamp(byte[] data, ref uint time, long pos, List<string> detailedErr)
        {
            int remainingSize = 0;
            bool bHasTimeStamp = false;

            try
            {
                using (MemoryStream ms = new MemoryStream(data))
                {
                    using (BinaryReader br = new BinaryReader(ms))
                    {
                        // remainingSize drives the outer loop and shrinks by headers and whole
                        // entries, as nPacketSize does in ParseDataPackets.
                        remainingSize = data.Length;
                        while (remainingSize > 0)
                        {
                            uint dwSubPacketHdr = br.ReadUInt32();
                            int nSubPacketSize = br.ReadInt32();
                            if (nSubPacketSize < 8 || nSubPacketSize > 16 * 1024)
                            {
                                detailedErr.Add(string.Format("Position 0x{0:X4}: Sub-packet size out of range [8, 16384]", pos));
                                return false;
                            }
                            nSubPacketSize -= 8;  // After processing(reading) the subpacket header(8 bytes in total),
                            remainingSize -= 8;     // update the remaining size(excluding the subpacket header) here.
                            // pos advances with the bytes consumed so messages point at the
                            // current header or payload.
                            pos += 8;
                            while (nSubPacketSize > 0)  // On return, guarantee that we're on boundary of next subpacket when reading every entry successfully here
                            {
                                byte[] bData = null;
                                uint dwEntryHdr = br.ReadUInt32();
                                int nEntrySize = br.ReadInt32();
                                if (nEntrySize < 8 || nEntrySize > 16 * 1024)
                                {
                                    detailedErr.Add(string.Format("Position 0x{0:X4}: Entry size out of range [8, 16384]", pos));
                                    return false;
                                }
                                pos += 8;
                                // Entry IDs are only checked against a range for their sub-packet
                                // type; an unknown ID adds a message, but the entry is still read
                                // and the scan goes on. 0xFFFFFFFF is accepted under every known
                                // type.
                                if (dwSubPacketHdr == KPT_PACKET_DATA_FRAME_INFO)
                                {
                                    if (dwEntryHdr > 13 && dwEntryHdr != 0xffffffff)
                                    {
                                        detailedErr.Add(string.Format("Position 0x{1:X4}: Unknown entry type [{0:X4}] for sub-packet [{2:X4}] ", dwEntryHdr, pos, dwSubPacketHdr));
                                    }
                                }
                                else if (dwSubPacketHdr == KPT_PACKET_DATA_RAW || dwSubPacketHdr == KPT_PACKET_DATA_RAW_2_0)
                                {
                                    // RAW entries pass as 0xFFFFFFFF, 0x00FFFFFF, or a single bit
                                    // from 1 to 128; n & (n - 1) is zero only for powers of two,
                                    // e.g. 64 passes while 3 (3 & 2 = 2) and 0 fail.
                                    bool bIsSelfVrBaseline = (dwEntryHdr == 0xffffffff || dwEntryHdr == 0x00ffffff || (dwEntryHdr > 0 && dwEntryHdr <= 128 && (dwEntryHdr & (dwEntryHdr - 1)) == 0));
                                    if (!bIsSelfVrBaseline)
                                    {
                                        detailedErr.Add(string.Format("Position 0x{1:X4}: Unknown entry type [{0:X4}] for sub-packet [{2:X4}] ", dwEntryHdr, pos, dwSubPacketHdr));
                                    }
                                }
                                else if (dwSubPacketHdr == KPT_PACKET_DATA_FRAME_INFO_EX)
                                {
                                    if (dwEntryHdr > 4 && dwEntryHdr != 0xffffffff)
                                    {
                                        detailedErr.Add(string.Format("Position 0x{1:X4}: Unknown entry type [{0:X4}] for sub-packet [{2:X4}] ", dwEntryHdr, pos, dwSubPacketHdr));
                                    }
                                }
                                else if (dwSubPacketHdr == KPT_PACKET_DATA_FORCE_SENSOR)
                                {
                                    if (dwEntryHdr > 5 && dwEntryHdr != 0xffffffff)
                                    {
                                        detailedErr.Add(string.Format("Position 0x{1:X4}: Unknown entry type [{0:X4}] for sub-packet [{2:X4}] ", dwEntryHdr, pos, dwSubPacketHdr));
                                    }
                                }
                                else if (dwSubPacketHdr == KPT_PACKET_DATA_FRAME_INFO_2_0)
                                {
                                    if (dwEntryHdr > 8 && dwEntryHdr != 0xffffffff)
                                    {
                                        detailedErr.Add(string.Format("Position 0x{1:X4}: Unknown entry type [{0:X4}] for sub-packet [{2:X4}] ", dwEntryHdr, pos, dwSubPacketHdr));
                                    }
                                }
                                else
                                {
                                    // An unknown sub-packet type is reported once per entry, yet
                                    // its entries are still skipped by size.
                                    detailedErr.Add(string.Format("Position 0x{0:X4}: Unknown sub-packet [{1:X4}] ", pos, dwSubPacketHdr));
                                }
                                // The payload is always read so the reader stays on the next entry
                                // header.
                                bData = br.ReadBytes(nEntrySize - 8);
                                if (bData.Length == nEntrySize - 8)
                                {
                                    // Only FRAME_INFO entry 0 carries the timestamp; if several
                                    // appear, the last one read sets time.
                                    if (dwSubPacketHdr == KPT_PACKET_DATA_FRAME_INFO && dwEntryHdr == 0)
                                    {
                                        time = BitConverter.ToUInt32(bData, 4);
                                        bHasTimeStamp = true;
                                    }
                                }
                                else
                                {                                    
                                    detailedErr.Add(string.Format("Position 0x{0:X4}: Entry is truncated by [{1}] bytes", pos, nEntrySize - 8 - bData.Length));
                                    return false;
                                }
                                nSubPacketSize -= nEntrySize;
                                remainingSize -= nEntrySize;
                                // pos already moved past the 8-byte entry header, so only the
                                // payload length is added.
                                pos += nEntrySize - 8;
                            }
                        }
                    }
                }
            }
            catch (Exception excp)
            {
                // Any exception ends the scan; its message goes both into detailedErr, with a
                // position derived from remainingSize, and to Logger.AddError.
                detailedErr.Add(string.Format("Position {0}: {1}", data.Length - remainingSize + 4, excp.Message));
                Logger.AddError(excp.Message);
            }
            return bHasTimeStamp;
        }
    }
}
