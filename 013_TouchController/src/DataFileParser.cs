/*
 * Reads recorded touch-controller captures, either a binary packet file or a CSV export, and
 * builds parallel lists of frame time stamps and either frame locations or rebuilt packet bytes.
 * LoadBinaryDataFile checks an optional leading configuration packet, then walks length-prefixed
 * packets. After corruption it tries to resynchronise, and it writes position-tagged diagnostics
 * to a ParserError log file. LoadCSVDataFile indexes each CSV row by byte offset and time stamp
 * without converting it, while ParseTouchFrame and ParseRawFrame each convert one row into a
 * packet. LoadCSVDataFile_org instead converts every row up front through ParseTouchFrames or
 * ParseRawFrames and stores the packets in groups of 100.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Shared;

namespace TouchController
{
    /// <summary>
    /// Every member is static and results come back through ref and out parameters; parse failures
    /// are caught and reported through Logger rather than thrown to the caller.
    /// </summary>
    public class DataFileParser
    {
        /// <summary>
        /// Returns true when at least one frame was indexed, even if errMsg also holds a warning.
        /// config receives the configuration block starting at its magic number, is set to null
        /// when that packet proves truncated, and is left untouched when the file has no
        /// configuration packet. framePosList and timeList are cleared first and stay
        /// index-aligned, so entry i of each describes the same frame.
        /// </summary>
        public static bool LoadBinaryDataFile(string file, ref byte[] config, ref List<FramePosPair> framePosList, ref List<Int64> timeList, out string errMsg)
        {
            // Offset just past the last packet accepted or discarded; the backward resync scan
            // stops here.
            Int64 lastFilePos = 0;
            uint packetID;

            errMsg = string.Empty;

            // Collects position-tagged diagnostics; the finally block writes them to the per-file
            // error log.
            List<string> parserError = new List<string>();
            try
            {
                using (FileStream fs = File.OpenRead(file))
                {
                    using (BinaryReader binReader = new BinaryReader(fs))
                    {
                        framePosList.Clear();
                        timeList.Clear();

                        // The fixed 36-byte header is read as nine little-endian 32-bit words:
                        // packet ID at 0x00, packet length at 0x08, configuration ID at 0x0C,
                        // entry ID at 0x14, data length at 0x1C and magic number at 0x20. The
                        // words at 0x04, 0x10 and 0x18 are skipped.
                        packetID = binReader.ReadUInt32();

                        binReader.ReadUInt32();

                        // Holds the configuration packet length here; inside the loop it is reused
                        // for the length of the last packet read, which the resync step uses to
                        // step back.
                        int CfgPktLen = binReader.ReadInt32();

                        uint CfgID = binReader.ReadUInt32();

                        binReader.ReadInt32();

                        uint CfgEntryID = binReader.ReadUInt32();

                        binReader.ReadInt32();

                        int CfgDataLen = binReader.ReadInt32();

                        uint CfgMagicNumber = binReader.ReadUInt32();

                        // The first packet must carry the packet ID whatever its kind; a mismatch
                        // aborts the whole load through the catch below.
                        if (Const.PACKET_ID != packetID)
                        {
                            parserError.Add(string.Format("File Position 0x0000: Invalid packet ID((0x{0:X8}). Expect packet ID 0x{1:X4}", packetID, Const.PACKET_ID));
                            throw new Exception(string.Format("Invalid packet ID. Expect Packet ID 0x{0:X4}", Const.PACKET_ID));
                        }
                        // Only this configuration ID marks the first packet as configuration; any
                        // other value means the file starts directly with frames.
                        if (CfgID == 0x53676643u)
                        {
                            if (CfgEntryID != 0)
                            {
                                parserError.Add("File Position 0x0014: Invalid Entry ID. Expect Entry ID 0x0000");
                                throw new Exception("Corrupted configuration data: invalid entry ID");
                            }
                            if (0x63546D49u != CfgMagicNumber)
                            {
                                parserError.Add(string.Format("File Position 0x20: Invalid Magic Number. Expect Magic Number 0x{0:X4}", 0x63546D49u));
                                throw new Exception("Corrupted configuration data: invalid magic number");
                            }
                            // Steps back over the magic number so the returned block begins with
                            // it: CfgDataLen bytes are read from offset 0x20.
                            fs.Seek(-4, SeekOrigin.Current);
                            config = binReader.ReadBytes(CfgDataLen);
                            // Jumps to the end of the configuration packet, measured from the file
                            // start, so frame parsing begins at offset CfgPktLen.
                            fs.Seek(CfgPktLen, SeekOrigin.Begin);
                            lastFilePos = fs.Position;
                        }
                        else
                        {
                            // Rewinds so the first packet is parsed again as a frame; a zero
                            // CfgPktLen also disables the backward resync until a frame length is
                            // known.
                            fs.Seek(0, SeekOrigin.Begin);
                            CfgPktLen = 0;
                        }
                        // True while the reader is in sync. After a failed resync it turns false,
                        // so later mismatching words are skipped silently, one 32-bit word per
                        // iteration, until a packet ID appears.
                        bool parseError = true;
                        while (fs.Length > fs.Position)
                        {
                            packetID = binReader.ReadUInt32();
                            if (Const.PACKET_ID != packetID)
                            {
                                if(!parseError)
                                {
                                    continue;
                                }
                                // fs.Position - 4 is the offset of the word just read.
                                parserError.Add(string.Format("File Position 0x{0:X4}: Invalid packet ID(0x{1:X8}). Expect packet ID 0x{2:X4}", fs.Position - 4, packetID, Const.PACKET_ID));
                                errMsg = string.Format("Corrupted data file: Invalid packet ID. Expect packet ID 0x{0:X4}", Const.PACKET_ID);
                                bool resynced = false;
                                // search for potential configure data
                                if(CfgPktLen>0)
                                {
                                    // Moves to four bytes past the start of the previous packet
                                    // and scans its words for a packet ID, which would mean a new
                                    // packet began inside it. Example: a previous packet at 100
                                    // with length 64 gives lastFilePos 164. A bad word at 164
                                    // leaves the position at 168, so the scan starts at 104. An ID
                                    // found at 140 leaves the position at 144, and the reported
                                    // size is 144 - 164 + 64 - 4 = 40, the distance from 100 to
                                    // 140.
                                    fs.Seek(-CfgPktLen, SeekOrigin.Current);
                                    while (fs.Position <= lastFilePos)
                                    {
                                        packetID = binReader.ReadUInt32();
                                        if(Const.PACKET_ID == packetID)
                                        {
                                            // Only the configuration packet starts at file
                                            // position 0; any later packet is a frame.
                                            if(lastFilePos - CfgPktLen > 0)
                                            {
                                                parserError.Add(string.Format("File Position 0x{0:X4}: Truncated packet (size {1}). Expect packet size {2}", lastFilePos-CfgPktLen, fs.Position-lastFilePos+CfgPktLen-4, CfgPktLen));
                                                errMsg = string.Format("Corrupted data file: Truncated packet (size {0}). Expect packet size {1}", (fs.Position-lastFilePos+CfgPktLen-4), CfgPktLen);
                                                // The previous frame was truncated, so its timestamp
                                                // and position entries are withdrawn if it was
                                                // indexed; a discarded frame left none. Both lists are
                                                // always changed together, which keeps them
                                                // index-aligned.
                                                if (framePosList.Count > 0 && framePosList[framePosList.Count - 1].Position == lastFilePos - CfgPktLen)
                                                {
                                                    timeList.RemoveAt(timeList.Count - 1);
                                                    framePosList.RemoveAt(framePosList.Count - 1);
                                                }
                                            }
                                            else
                                            {
                                                parserError.Add(string.Format("File Position 0x{0:X4}: Truncated configuration (size {1}). Expect packet size {2}", lastFilePos-CfgPktLen, fs.Position - lastFilePos+CfgPktLen-4, CfgPktLen));
                                                errMsg = string.Format("Corrupted data file: Truncated configuration (size {0}). Expect packet size {1}", (fs.Position-lastFilePos+CfgPktLen-4), CfgPktLen);
                                                // The truncated packet was the configuration. It is
                                                // dropped rather than returned partly filled.
                                                config = null;
                                            }
                                            // The reader is left just past the found packet ID, so
                                            // the code after this block goes on to read that
                                            // packet's remaining header.
                                            resynced = true;
                                            break;
                                        }
                                    }
                                }
                                // When no packet ID turned up inside the previous packet, the
                                // stream is scanned forward quietly from where the search stopped.
                                if (!resynced)
                                {
                                    parseError = false;
                                    continue;
                                }
                            }
                            // A valid packet ID was read, so later mismatches are reported again.
                            parseError = true;

                            // Packet header: ID, a skipped word, then the total packet length in
                            // bytes, which includes these 12 header bytes.
                            binReader.ReadUInt32();
                            CfgPktLen = binReader.ReadInt32();

                            // PktData is the payload after the 12-byte header. When the whole
                            // packet is present, the stream now sits at its end, which is why the
                            // packet start is recomputed below as fs.Position - CfgPktLen.
                            byte[] PktData = binReader.ReadBytes(CfgPktLen - 12);
                            uint frameTime = 0;
                            // The payload's file offset is passed only to tag diagnostics; a false
                            // result means no time stamp could be read and the frame is not
                            // indexed.
                            if (DataStreamParser.GetTimeStamp(PktData, ref frameTime, fs.Position - CfgPktLen + 12, parserError))
                            {
                                if (timeList.Count > 0)
                                {
                                    Int64 lastTime = timeList[timeList.Count - 1];
                                    // A time stamp that goes backwards is logged as a warning, but
                                    // the frame is still kept.
                                    if ((Int64)frameTime < lastTime)
                                    {
                                        parserError.Add(string.Format("File Position 0x{0:X4}: Possible wrong time stamp (current = {1}, last = {2}, delta={3})", fs.Position - CfgPktLen, frameTime, lastTime, (Int64)frameTime-lastTime));
                                        errMsg = string.Format("Possible wrong time stamp (current = {0}, last = {1}, delta={2})", frameTime, lastTime, (Int64)frameTime-lastTime);
                                    }
                                }
                                timeList.Add((Int64)frameTime);
                                // Size is the full packet length including the header, so Position
                                // and Size together cover the whole packet on disk.
                                FramePosPair fp = new FramePosPair() { Position = fs.Position - CfgPktLen, Size = CfgPktLen };

                                framePosList.Add(fp);
                            }
                            else
                            {
                                parserError.Add(string.Format("File Position 0x{0:X4}: Discard corrupted frame", fs.Position - CfgPktLen));
                                errMsg = "Discard corrupted frame (no frame info)";
                            }
                            // Also updated for discarded frames, so a later resync steps back from
                            // this packet.
                            lastFilePos = fs.Position;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Reached for a bad first packet or configuration header, or for example when a
                // read runs past the end of the file; frames already indexed are kept and decide
                // the return value.
                errMsg = string.Format("Corrupted data file: {0}", e.Message);
            }
            finally
            {
                // Runs on every path: the error-log path is set on Logger even when nothing goes
                // wrong, and the log file is written only when diagnostics were collected.
                string parserErrFolder = Path.Combine(Logger.LogFolder, "ParserError");

                if (!Directory.Exists(parserErrFolder))
                {
                    Directory.CreateDirectory(parserErrFolder);
                }

                // The log name is the data file's base name with _error.txt appended, so a load
                // that writes diagnostics replaces any earlier log for the same file name.
                Logger.ParserErrorFile = Path.Combine(parserErrFolder, Path.GetFileNameWithoutExtension(file) + "_error.txt");

                if (!string.IsNullOrEmpty(errMsg))
                {
                    Logger.AddError(errMsg);
                }

                if (parserError.Count > 0)
                {
                    // A failure to write the diagnostics file is ignored so it cannot change the
                    // load result.
                    try
                    {
                        using (StreamWriter errFile = new StreamWriter(Logger.ParserErrorFile))
                        {
                            foreach(var line in parserError)
                            {
                                errFile.WriteLine(line);
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // Success means at least one frame time stamp was indexed.
            if(timeList.Count > 0)
            {
                return true;
            }

            return false;

        }

        /// <summary>
        /// Converts the whole CSV into packets up front. frameList receives groups of up to 100
        /// packets whose concatenation lines up with timeList. Touch captures set rangeX and
        /// rangeY, raw captures set txCount and rxCount, and the other pair is left untouched.
        /// </summary>
        public static bool LoadCSVDataFile_org(string file, ref int txCount, ref int rxCount, ref int rangeX, ref int rangeY, ref List<List<byte[]>> frameList, ref List<Int64> timeList, out string errMsg)
        {
            errMsg = string.Empty;

            try
            {
                using (StreamReader file_sr = new StreamReader(file))
                {
                    frameList.Clear();
                    timeList.Clear();

                    string line = file_sr.ReadLine();
                    string[] cols = line.Split(',');

                    // The header must start with TIME and FRAMECOUNT, and the fifth column then
                    // selects the format; a header shorter than five columns fails through the
                    // catch.
                    if (cols.Length < 3 || cols[0].ToUpper().Trim() != "TIME" || cols[1].ToUpper().Trim() != "FRAMECOUNT")
                    {
                        throw new Exception("Invalid data format");
                    }

                    if (cols[4].ToUpper().Trim() == "TOUCH STATUS")
                    {
                        if (cols[2].ToUpper().Trim() != "XRANGE" || cols[3].ToUpper().Trim() != "YRANGE")
                        {
                            throw new Exception("Invalid data format");
                        }
                        // The reader is already past the header, so the parser starts on the data
                        // rows.
                        return ParseTouchFrames(file_sr, ref rangeX, ref rangeY, ref frameList, ref timeList, out errMsg);
                        
                    }
                    else
                    {
                        return ParseRawFrames(file_sr, cols, ref txCount, ref rxCount, ref frameList, ref timeList, out errMsg);
                    }
                }
            }
            catch (Exception e)
            {
                errMsg = e.Message;
                Logger.AddError(errMsg);
            }

            return false;
        }


        /// <summary>
        /// Indexes rows instead of converting them. Each framePosList entry holds the row's byte
        /// offset in Position and the format in Size, 0 for touch rows and 1 for raw rows, and
        /// matches the timeList entry at the same index. Any bad row aborts the load and returns
        /// false with errMsg set, though entries added before it stay in the lists.
        /// </summary>
        public static bool LoadCSVDataFile(string file, ref int txCount, ref int rxCount, ref int rangeX, ref int rangeY, ref List<FramePosPair> framePosList, ref List<Int64> timeList, out string errMsg)
        {
            errMsg = string.Empty;
            int type = 0;

            try
            {
                using (Stream fs = File.OpenRead(file))
                {
                    framePosList.Clear();
                    timeList.Clear();

                    StreamReader file_sr = new StreamReader(fs);

                    string line = file_sr.ReadLine();
                    string[] cols = line.Split(',');

                    if (cols.Length < 3 || cols[0].ToUpper().Trim() != "TIME" || cols[1].ToUpper().Trim() != "FRAMECOUNT")
                    {
                        throw new Exception("Invalid data format");
                    }

                    if (cols[4].ToUpper().Trim() == "TOUCH STATUS")
                    {
                        if (cols[2].ToUpper().Trim() != "XRANGE" || cols[3].ToUpper().Trim() != "YRANGE")
                        {
                            throw new Exception("Invalid data format");
                        }
                        // For touch captures the ranges come from the first data row, columns 2
                        // and 3; that row is still indexed below because the file is read again
                        // from the start.
                        var line1 = file_sr.ReadLine();
                        var cols1 = line1.Split(',');
                        rangeX = int.Parse(cols1[2]);
                        rangeY = int.Parse(cols1[3]);
                        type = 0;
                    }
                    else
                    {
                        // The second-to-last header column holds a bracketed pair such as [15-27],
                        // and each bound is incremented, giving rxCount 16 and txCount 28.
                        string[] counts = cols[cols.Length - 2].Replace("[", "").Replace("]", "").Split(new char[] { '-' });

                        if (counts.Length != 2)
                        {
                            throw new Exception("Invalid data format");
                        }
                        if (int.TryParse(counts[0], out rxCount))
                        {
                            rxCount += 1;
                        }
                        else
                        {
                            throw new Exception("Invalid data format");
                        }
                        if (int.TryParse(counts[1], out txCount))
                        {
                            txCount += 1;
                        }
                        else
                        {
                            throw new Exception("Invalid data format");
                        }
                        type = 1;
                    }

                    // Rewinds and builds a fresh reader because the first reader has buffered
                    // ahead, so its position no longer matches the stream.
                    fs.Seek(0, SeekOrigin.Begin);
                    file_sr = new StreamReader(fs);
                    line = file_sr.ReadLine();
                    // Offsets count each line's UTF-8 length plus two bytes for its terminator, so
                    // they are exact only for files whose lines end in CR LF and that have no
                    // byte-order mark.
                    Int64 fPos = Encoding.UTF8.GetByteCount(line) + 2;

                    while (!file_sr.EndOfStream)
                    {
                        string l = file_sr.ReadLine();
                        string[] c = l.Split(',');

                        string s = c[0].Trim();
                        // The time column is a date-time, an apostrophe, then milliseconds. The
                        // milliseconds are added, and the tick count, in 100 ns units, is divided
                        // by 10, so the stored value is in microseconds.
                        string[] ss = s.Split('\'');
                        DateTime dt = DateTime.Parse(ss[0]);
                        dt = dt.AddMilliseconds(double.Parse(ss[1]));
                        timeList.Add(dt.Ticks / 10);

                        FramePosPair fp = new FramePosPair() { Position = fPos, Size = type };
                        framePosList.Add(fp);

                        fPos += Encoding.UTF8.GetByteCount(l) + 2;
                    }
                    return true;
                }

            }
            catch (Exception e)
            {
                errMsg = e.Message;
                Logger.AddError(errMsg);
            }

            return false;
        }

        /// <summary>
        /// Each data row becomes one packet. A row that fails to parse is skipped and adds neither
        /// a time stamp nor a packet, because both adds come after all parsing. rangeX and rangeY
        /// end with the values of the last row that reached them.
        /// </summary>
        private static bool ParseTouchFrames(StreamReader sr, ref int rangeX, ref int rangeY, ref List<List<byte[]>> frameList, ref List<Int64> timeList, out string errMsg)
        {
            errMsg = string.Empty;
            List<byte[]> pktList = new List<byte[]>();

            try
            {
                while (!sr.EndOfStream)
                {
                    try
                    {
                        string line = sr.ReadLine();
                        string[] cols = line.Split(',');

                        int frameCount = int.Parse(cols[1]);

                        rangeX = int.Parse(cols[2]);
                        rangeY = int.Parse(cols[3]);
                        byte maxRow = byte.Parse(cols[4]);
                        byte touchCount = byte.Parse(cols[5]);
                        int vendorDataLen = touchCount * 4 + 3;

                        // Only the lowest bit of each flag column is kept.
                        byte vLarge = (byte)(byte.Parse(cols[6])&0x01);
                        byte vHover = (byte)(byte.Parse(cols[7])&0x01);
                        byte vFrequency = (byte)(byte.Parse(cols[8])&0x01);
                        byte vResetEvent = (byte)(byte.Parse(cols[9])&0x01);
                        string nTime = cols[0].Trim();

                        // The buffer is vendorDataLen * 2 + 6 bytes, which equals a 12-byte header
                        // plus 8 bytes per touch; with touchCount 2, vendorDataLen is 11 and the
                        // packet is 28 bytes.
                        byte[] l = new byte[(vendorDataLen * 2) + 6];

                        // Bytes 2 and 3 are fixed and 4 and 5 hold vendorDataLen little-endian.
                        // Byte 6 holds maxRow shifted into the high nibble with touchCount added
                        // below it. Byte 8 packs reset, frequency, hover and large as bits 3 down
                        // to 0. Bytes 10 and 11 hold the low 16 bits of the frame count.
                        l[0] = 0;
                        l[1] = 0;
                        l[2] = 0x01;
                        l[3] = 0x08;
                        l[4] = (byte)(vendorDataLen & 0xFF);
                        l[5] = (byte)((vendorDataLen >> 8) & 0xFF);
                        l[6] = (byte)((maxRow << 4) + touchCount);
                        l[7] = 0;
                        l[8] = (byte)((vResetEvent << 3) + (vFrequency << 2) + (vHover << 1) + vLarge);
                        l[9] = 0;
                        l[10] = (byte)(frameCount & 0xFF);
                        l[11] = (byte)((frameCount >> 8) & 0xFF);

                        int idx = 12;
                        // Each touch spans ten columns starting at column 10, of which the first
                        // five are read, so touch 1 starts at column 20. It is stored as 8 bytes:
                        // id, type, then x, y and wAmp as little-endian 16-bit values.
                        for (int i = 0; i < touchCount; ++i)
                        {
                            // The type column is parsed as a TOUCHTYPE member name or number, and
                            // only its low byte is kept.
                            int type = (int)Enum.Parse(typeof(TOUCHTYPE), cols[10 * i + 10]);
                            int id = int.Parse(cols[10 * i + 11]);
                            int x = int.Parse(cols[10 * i + 12]);
                            int y = int.Parse(cols[10 * i + 13]);
                            int wAmp = int.Parse(cols[10 * i + 14]);
                            l[idx++] = (byte)(id & 0x00FF);
                            l[idx++] = (byte)(type & 0x00FF);
                            l[idx++] = (byte)(x & 0x00FF);
                            l[idx++] = (byte)((x >> 8) & 0x00FF);
                            l[idx++] = (byte)(y & 0x00FF);
                            l[idx++] = (byte)((y >> 8) & 0x00FF);
                            l[idx++] = (byte)(wAmp & 0x00FF);
                            l[idx++] = (byte)((wAmp >> 8) & 0x00FF);
                        }
                        string s = nTime;
                        string[] ss = s.Split('\'');
                        DateTime dt = DateTime.Parse(ss[0]);
                        dt = dt.AddMilliseconds(double.Parse(ss[1]));
                        timeList.Add(dt.Ticks / 10);
                        pktList.Add(l);

                        // Rows are grouped 100 per inner list, and the finally block adds the last
                        // partial group.
                        if (pktList.Count >= 100)
                        {
                            frameList.Add(pktList);
                            pktList = new List<byte[]>();
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception e)
            {
                // Reached only for failures outside a single row, since row errors are swallowed
                // inside the loop.
                errMsg = string.Format("Read data file failed: {0}", e.Message);
                Logger.AddError(errMsg);
            }
            finally
            {
                if (pktList.Count > 0)
                {
                    frameList.Add(pktList);
                }
            }
            if (timeList.Count > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the same packet layout as ParseTouchFrames for a single row, without reading the
        /// ranges or the time stamp; it returns null and logs when the row cannot be parsed.
        /// </summary>
        public static byte[] ParseTouchFrame(string line)
        {
            byte[] b = null;
            try
            {
                string[] cols = line.Split(',');

                int frameCount = int.Parse(cols[1]);
                byte maxRow = byte.Parse(cols[4]);
                byte touchCount = byte.Parse(cols[5]);
                int vendorDataLen = touchCount * 4 + 3;

                byte vLarge = (byte)(byte.Parse(cols[6]) & 0x01);
                byte vHover = (byte)(byte.Parse(cols[7]) & 0x01);
                byte vFrequency = (byte)(byte.Parse(cols[8]) & 0x01);
                byte vResetEvent = (byte)(byte.Parse(cols[9]) & 0x01);

                b = new byte[(vendorDataLen * 2) + 6];

                b[0] = 0;
                b[1] = 0;
                b[2] = 0x01;
                b[3] = 0x08;
                b[4] = (byte)(vendorDataLen & 0xFF);
                b[5] = (byte)((vendorDataLen >> 8) & 0xFF);
                b[6] = (byte)((maxRow << 4) + touchCount);
                b[7] = 0;
                b[8] = (byte)((vResetEvent << 3) + (vFrequency << 2) + (vHover << 1) + vLarge);
                b[9] = 0;
                b[10] = (byte)(frameCount & 0xFF);
                b[11] = (byte)((frameCount >> 8) & 0xFF);

                int idx = 12;
                for (int i = 0; i < touchCount; ++i)
                {
                    int type = (int)Enum.Parse(typeof(TOUCHTYPE), cols[10 * i + 10]);
                    int id = int.Parse(cols[10 * i + 11]);
                    int x = int.Parse(cols[10 * i + 12]);
                    int y = int.Parse(cols[10 * i + 13]);
                    int wAmp = int.Parse(cols[10 * i + 14]);
                    b[idx++] = (byte)(id & 0x00FF);
                    b[idx++] = (byte)(type & 0x00FF);
                    b[idx++] = (byte)(x & 0x00FF);
                    b[idx++] = (byte)((x >> 8) & 0x00FF);
                    b[idx++] = (byte)(y & 0x00FF);
                    b[idx++] = (byte)((y >> 8) & 0x00FF);
                    b[idx++] = (byte)(wAmp & 0x00FF);
                    b[idx++] = (byte)((wAmp >> 8) & 0x00FF);
                }
            }
            catch (Exception e)
            {
                Logger.AddError("Failed to parse touch frame: {0}", e.Message);
                b = null;
            }
            return b;
        }

        /// <summary>
        /// Each row becomes one packet of txCount * rxCount 16-bit cells after a 10-byte header,
        /// with the counts taken from the bracketed header column as in LoadCSVDataFile. Bad rows
        /// are skipped, which keeps time stamps and packets aligned.
        /// </summary>
        private static bool ParseRawFrames(StreamReader sr, string[] colNames, ref int txCount, ref int rxCount, ref List<List<byte[]>> frameList, ref List<Int64> timeList, out string errMsg)
        {
            errMsg = string.Empty;

            List<byte[]> pktList = new List<byte[]>();
            try
            {

                string[] counts = colNames[colNames.Length - 2].Replace("[", "").Replace("]", "").Split(new char[] { '-' });

                if (counts.Length != 2)
                {
                    throw new Exception("Invalid data format");
                }
                if (int.TryParse(counts[0], out rxCount))
                {
                    rxCount += 1;
                }
                else
                {
                    throw new Exception("Invalid data format");
                }
                if (int.TryParse(counts[1], out txCount))
                {
                    txCount += 1;
                }
                else
                {
                    throw new Exception("Invalid data format");
                }

                while (!sr.EndOfStream)
                {
                    try
                    {
                        string l = sr.ReadLine();
                        string[] c = l.Split(',');
                        int frmCount = int.Parse(c[1]);
                        // With txCount 28 and rxCount 16 there are 448 cells, so the length field
                        // is 450 and the buffer is 906 bytes.
                        int pLen = txCount * rxCount + 2;
                        byte[] p = new byte[txCount * rxCount * 2 + 10];

                        // Column 2 must parse as a Boolean such as True or False, and it sets byte
                        // 0.
                        bool overflow = bool.Parse(c[2]);
                        if (overflow)
                        {
                            p[0] = 0x01;
                        }
                        else
                        {
                            p[0] = 0x00;
                        }
                        p[1] = 0x00;
                        p[2] = 0x00;
                        p[3] = 0x08;
                        p[4] = (byte)(pLen & 0x00FF);
                        p[5] = (byte)((pLen >> 8) & 0x00FF);
                        p[6] = 0;
                        p[7] = 0;
                        p[8] = (byte)(frmCount & 0x00FF);
                        p[9] = (byte)((frmCount >> 8) & 0x00FF);


                        int frmIdx = 10;
                        // Cell values run from column 3 up to the second-to-last column, and the
                        // last column is not read. More values than cells overflow the buffer and
                        // the row is skipped; fewer values leave trailing zeros.
                        for (int i = 3; i < c.Length - 1; ++i)
                        {
                            // Only the low 16 bits of each value are stored, low byte first.
                            int f = int.Parse(c[i]);
                            p[frmIdx++] = (byte)(f & 0x00FF);
                            p[frmIdx++] = (byte)((f >> 8) & 0x00FF);
                        }

                        string s = c[0].Trim();
                        string[] ss = s.Split('\'');
                        DateTime dt = DateTime.Parse(ss[0]);
                        dt = dt.AddMilliseconds(double.Parse(ss[1]));
                        timeList.Add(dt.Ticks / 10);
                        pktList.Add(p);

                        if (pktList.Count >= 100)
                        {
                            frameList.Add(pktList);
                            pktList = new List<byte[]>();
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception e)
            {
                errMsg = string.Format("Read data file failed: {0}", e.Message);
                Logger.AddError(errMsg);
            }
            finally
            {
                if (pktList.Count > 0)
                {
                    frameList.Add(pktList);
                }
            }
            if (timeList.Count > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Single-row counterpart of ParseRawFrames that uses counts supplied by the caller, such
        /// as those filled in by LoadCSVDataFile. It returns null and logs on failure and does not
        /// handle the time stamp.
        /// </summary>
        public static byte[] ParseRawFrame(string line, int txCount, int rxCount)
        {
            byte[] b = null;
            try
            {

                string[] cols = line.Split(',');
                int frameCount = int.Parse(cols[1]);
                int pLen = txCount * rxCount + 2;
                b = new byte[txCount * rxCount * 2 + 10];

                bool overflow = bool.Parse(cols[2]);
                if (overflow)
                {
                    b[0] = 0x01;
                }
                else
                {
                    b[0] = 0x00;
                }
                b[1] = 0x00;
                b[2] = 0x00;
                b[3] = 0x08;
                b[4] = (byte)(pLen & 0x00FF);
                b[5] = (byte)((pLen >> 8) & 0x00FF);
                b[6] = 0;
                b[7] = 0;
                b[8] = (byte)(frameCount & 0x00FF);
                b[9] = (byte)((frameCount >> 8) & 0x00FF);


                int frmIdx = 10;
                for (int i = 3; i < cols.Length - 1; ++i)
                {
                    int f = int.Parse(cols[i]);
                    b[frmIdx++] = (byte)(f & 0x00FF);
                    b[frmIdx++] = (byte)((f >> 8) & 0x00FF);
                }
            }
            catch (Exception e)
            {
                Logger.AddError("Failed to parse raw frame: {0}", e.Message);
                b = null;
            }
            return b;
        }
    }
}
