/*
 * Static logger that fans each log entry out to an in-memory event list, an appended text log file
 * with size-based archiving, and any recording in progress. The AddMessage, AddError and
 * AddTraffic variants build a LogItem and pass it to AddEvent. AddEvent, under the shared lock,
 * feeds the in-memory recording list, the text recording writer, the log file and EventList, then
 * raises NewLoggerEvent. A recording begins with StartRecording or StartBinaryRecording, is fed by
 * AddTouchData and AddRawData, and ends with StopRecording, which writes the final file. With a
 * DVR period above zero, the recording rotates through a ring of short chunk files; otherwise it
 * is one file capped by MaxRecordingFileSize.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Shared
{
    public class Logger
    {
        #region Variable
        private const String xesc = @"c:\temp\tts.xesc";
        private const String wmv = @"c:\temp\tts.wmv";
        /// <summary>
        /// Only decides whether AddTouchData adds a display entry; recording of touch frames
        /// happens whether this is set or not.
        /// </summary>
        public static bool ShowTouch = false;
        /// <summary>
        /// Only decides whether AddRawData adds a display entry; recording of raw frames does not
        /// depend on it.
        /// </summary>
        public static bool ShowRaw = false;
        /// <summary>
        /// Set by SaveLog and SaveLogBinary when the single-file size cap is passed. While true,
        /// nothing is appended to the in-memory list or to a recording file. Both Start methods
        /// clear it.
        /// </summary>
        public static bool PauseRecording = false;
        /// <summary>
        /// Megabytes converted to bytes, e.g. 100 gives 104,857,600. Text recordings count
        /// characters per line against it, and binary recordings count bytes.
        /// </summary>
        public static ulong MaxRecordingFileSize = Const.MaxRecordingSize * 1024 * 1024;

        /// <summary>
        /// Receives every item that passes through AddEvent. Items are added under a lock on this
        /// list, so readers that lock the same list never see a partial add.
        /// </summary>
        public static List<LogItem> EventList = new List<LogItem>();

        private delegate void AddElementDeleget(LogItem item);
        /// <summary>
        /// Raised with a null sender and null arguments after each AddEvent, while _syncObject is
        /// still held. Handlers must read EventList themselves.
        /// </summary>
        public static event EventHandler NewLoggerEvent;
        /// <summary>
        /// Raised by AddError before the entry is logged, and outside the logger lock.
        /// </summary>
        public static event EventHandler<ErrorArgs> NewErrorEvent;

        public static String ParserErrorFile;
        /// <summary>
        /// Set by SetLogfolder to folder\log.txt. Recording paths are built from its directory, so
        /// it must be set before a file recording starts.
        /// </summary>
        public static String LogFile = String.Empty;
        /// <summary>
        /// Writer for the text log, opened in append mode by SetLogfolder and replaced when the log
        /// is archived.
        /// </summary>
        private static StreamWriter _sw = null;
        public static String LogFolder;
        /// <summary>
        /// Non-null only between a Production or ProductionCommunication StartRecording call and
        /// StopRecording. Trimmed from the front once it exceeds Const.MaxRecordingLines.
        /// </summary>
        private static List<String> _recordStringList; //store recording as string
        /// <summary>
        /// The file written in single-file mode, which StopRecording moves to the target. In
        /// chunked mode it holds the name of the first chunk.
        /// </summary>
        private static String _tempFileName;
        /// <summary>
        /// Prefix for chunk files: chunk n is named "{prefix}-{n}.csv" or "{prefix}-{n}.pkt".
        /// </summary>
        private static String _masterFileName; // base name for chunk files
        private static StreamWriter _recordingSW = null;        
        private static BinaryWriter _recordingBW = null;
        /// <summary>
        /// Selects which Add* calls feed the open recording writer.
        /// </summary>
        private static Record_Type _recordType = Record_Type.None;
        /// <summary>
        /// Labels printed at the end of each FormatRawMatrix row.
        /// </summary>
        private static List<byte> _tx = null;
        /// <summary>
        /// Labels printed in the FormatRawMatrix header row, one per column.
        /// </summary>
        private static List<byte> _rx = null;
        private static bool _isSwapXY = false;        
        /// <summary>
        /// Guards the recording writers, ring positions, in-memory list and log writer setup.
        /// </summary>
        private static object _syncObject = new object();
        /// <summary>
        /// Above zero selects chunked ring recording; zero or below selects a single file capped by
        /// size.
        /// </summary>
        private static int _DVRPeriodMinutes = 5; // 5 minutes
        /// <summary>
        /// Number of slots in the chunk ring; chunk indexes run from 0 to this value minus one.
        /// </summary>
        private static int _maxFileNum = 0;
        /// <summary>
        /// A new chunk is started on the first write after this many milliseconds since the current
        /// chunk opened.
        /// </summary>
        private static int _DVRTimeInterval = 5000; // 5 seconds
        /// <summary>
        /// Ring index of the chunk now being written.
        /// </summary>
        private static int _writeFilePos = 0; // file count
        /// <summary>
        /// Ring index of the oldest chunk still holding data; StopRecording starts merging here.
        /// </summary>
        private static int _readFilePos = 0;
        /// <summary>
        /// How many chunks hold data; it grows by one per rotation and stops at _maxFileNum.
        /// </summary>
        private static int _fileCount = 0; // number of files
        private static DateTime _DVRBeginTime;
        /// <summary>
        /// Chunks are recycled, so the header is kept here and written once at the head of the
        /// merged file.
        /// </summary>
        private static string _csvHead = null; // csv header
        /// <summary>
        /// Private copy of the config bytes, written once at the head of the merged binary file.
        /// </summary>
        private static byte[] _binaryHead = null; // binary config header
        /// <summary>
        /// Running size of a single-file recording, compared with MaxRecordingFileSize.
        /// </summary>
        private static ulong _totalBytes = 0;
        #endregion
        

        #region Property
        
        /// <summary>
        /// Empties the in-memory recording without ending it; does nothing when no production
        /// recording is active.
        /// </summary>
        public static void ClearRecordStringList()
        {
            lock (_syncObject)
            {
                if (_recordStringList != null)
                    _recordStringList.Clear();
            }
        }
        /// <summary>
        /// Returns a copy made under the lock, so callers can enumerate it while other threads keep
        /// adding. Returns an empty list when no production recording is active.
        /// </summary>
        public static List<String> RecordStringList
        {
            get
            {
                lock (_syncObject)
                {
                    return _recordStringList == null ? new List<String>() : new List<String>(_recordStringList);
                }
            }
        }
        
        /// <summary>
        /// The type of recording
        /// </summary>
        public static Record_Type RecordType
        {
           get
            {                
                return _recordType;
            }
            // Setting this changes which Add* calls feed the open writer, without opening or
            // closing any file.
            set
            {
                _recordType = value; 
            }
        }
        #endregion
         
        #region Constructor
        /// <summary>
        /// Runs only when a Logger instance is finalized. The writer it closes is the static one
        /// shared by all callers.
        /// </summary>
        ~Logger()
        {
            lock (_syncObject)
            {
                if (_sw != null)
                {
                    _sw.Flush();
                    _sw.Close();
                }
            }
        }
        #endregion

        #region Methods
        public static void RecordScreen()
        {            
        }

        /// <summary>
        /// Production types record only into the in-memory list, with the header as the first line;
        /// no file is opened. Every other type opens a CSV recording under the DVR folder next to
        /// LogFile. That is either the first chunk of a ring, when DVRPeriod is above zero, or a
        /// single file.
        /// </summary>
        public static void StartRecording(Record_Type type, int DVRPeriod, List<byte> tx, List<byte> rx, bool isSwapXY, String header)
        {
            lock (_syncObject)
            {
                if (type == Record_Type.ProductionCommunication || type == Record_Type.Production)
                {
                    // A new list discards any lines left from an earlier production recording.
                    _recordStringList = new List<string>();

                    if (!String.IsNullOrEmpty(header))
                        _recordStringList.Add(header);

                    _tx = tx;
                    _rx = rx;
                    _isSwapXY = isSwapXY;
                 
                }
                else
                {                    
                    _DVRPeriodMinutes = DVRPeriod;
                    
                    // get recording folder path
                    String path = Path.Combine(Path.GetDirectoryName(LogFile), Const.DVRFolder);

                    if (_DVRPeriodMinutes > 0) // chunked recording
                    {
                        // With DVRPeriod 5 this gives 5 * 60000 / 5000 + 1 = 61 ring slots. That
                        // is 60 full five-second chunks plus the one being filled.
                        _maxFileNum = DVRPeriod * 60000 / _DVRTimeInterval + 1;
                        _writeFilePos = 0;
                        _readFilePos = 0;
                        _fileCount = 1;
                        _DVRBeginTime = Watch.Now;

                        // use master file name for all chunk segments
                        _masterFileName = Path.Combine(path, String.Format("Recording-{0}", Watch.Now.ToString("MM-dd-yyyy-HH-mm-ss")));
                        // The first chunk uses index 0. The timestamp is to the second, and
                        // opening with append false truncates any file of the same name.
                        _tempFileName = String.Format("{0}-{1}.csv", _masterFileName, _writeFilePos);
                        _recordingSW = new StreamWriter(_tempFileName, false);

                        _csvHead = header;
                        // Each line reaches disk as it is written, so the chunk can be read back
                        // later while data keeps arriving.
                        _recordingSW.AutoFlush = true;
                    }
                    else
                    {
                        // The header's character count is included in the size cap.
                        _totalBytes = 0;
                        _tempFileName = Path.Combine(path, String.Format("Recording-{0}.csv", Watch.Now.ToString("MM-dd-yyyy-HH-mm-ss")));
                        _recordingSW = new StreamWriter(_tempFileName, false);
                        _recordingSW.AutoFlush = true;

                        if (!String.IsNullOrEmpty(header))

                        {
                            _recordingSW.WriteLine(header);
                            _totalBytes += (ulong)header.Length;
                        }

                    }

                    _tx = tx;
                    _rx = rx;
                    _isSwapXY = isSwapXY;
                }
                
                _recordType = type;
                // Clears any pause left by an earlier recording that reached its size cap.
                PauseRecording = false;
            }
        }

        /// <summary>
        /// Binary counterpart of StartRecording, using .pkt files. The record type is always
        /// Binary. The config bytes take the header's role: they are written at the head of a
        /// single file, or kept aside for the merged file in chunked mode.
        /// </summary>
        public static void StartBinaryRecording(byte[] config, int DVRPeriod)
        {
            lock (_syncObject)
            {
                _DVRPeriodMinutes = DVRPeriod;                

                // get recording folder path
                String path = Path.Combine(Path.GetDirectoryName(LogFile), Const.DVRFolder);

                if (_DVRPeriodMinutes > 0) // chunked recording
                {
                    _maxFileNum = DVRPeriod * 60000 / _DVRTimeInterval + 1;
                    _writeFilePos = 0;
                    _readFilePos = 0;
                    _fileCount = 1;
                    _DVRBeginTime = Watch.Now;

                    // use master file name for all chunk segments
                    _masterFileName = Path.Combine(path, String.Format("Recording-{0}", Watch.Now.ToString("MM-dd-yyyy-HH-mm-ss")));
                    _tempFileName = String.Format("{0}-{1}.pkt", _masterFileName, _writeFilePos);
                    // FileMode.Create truncates any existing file with the same name.
                    _recordingBW = new BinaryWriter(File.Open(_tempFileName, FileMode.Create));                    
                    _binaryHead = new byte[config.Length];
                    // The copy keeps the header as it was at start, even if the caller later
                    // changes its array.
                    Array.Copy(config, _binaryHead, config.Length);
                }
                else
                {
                    _totalBytes = 0;
                    _tempFileName = Path.Combine(path, String.Format("Recording-{0}.pkt", Watch.Now.ToString("MM-dd-yyyy-HH-mm-ss")));
                    _recordingBW = new BinaryWriter(File.Open(_tempFileName, FileMode.Create));
                    //add config header
                    _recordingBW.Write(config);
                    // The config bytes are not added to _totalBytes, so the cap applies to frame
                    // data only.
                    _recordingBW.Flush();
                }

                _recordType = Record_Type.Binary;
                PauseRecording = false;
            }
        }

        public static void StopRecordingScreen(String file)
        {
        }
        
        /// <summary>
        /// With a target file name, closes the active writer and builds the final file. In chunked
        /// mode it merges the ring from oldest to newest and deletes each chunk. In single-file
        /// mode it moves the temp file. Whether or not a name is given, all recording state is
        /// reset afterward. With an empty name, writers are closed but temp or chunk files stay on
        /// disk.
        /// </summary>
        public static void StopRecording(String file)
        {            
            lock (_syncObject)
            {
                if (!String.IsNullOrEmpty(file))
                {
                    try
                    {
                        if (_recordingSW != null) // text
                        {
                            // Closing first flushes pending text and releases the handle before
                            // the file is read or moved.
                            _recordingSW.Close();
                            _recordingSW = null;
                            // File.Move fails when the destination exists, so any old target is
                            // removed first.
                            if (File.Exists(file))
                                File.Delete(file);
                            
                            if (_DVRPeriodMinutes > 0) 
                            {
                                using (StreamWriter sw = new StreamWriter(file))
                                {
                                    // A null header writes just an empty line.
                                    sw.WriteLine(_csvHead);

                                    // Walks the ring from the oldest chunk. For example, with 61
                                    // slots after 70 rotations, the read position is 10 and the
                                    // write position is 9. The loop then reads chunks 10 through
                                    // 60 and then 0 through 9, 61 files in all.
                                    for (int i = 0; i < _fileCount; ++i)
                                    {
                                        String filename = String.Format("{0}-{1}.csv", _masterFileName, _readFilePos);
                                        using (StreamReader sr = new StreamReader(filename))
                                        {
                                            String content = sr.ReadToEnd();
                                            sw.Write(content);
                                        }

                                        _readFilePos = (_readFilePos + 1) % _maxFileNum;
                                        File.Delete(filename);
                                    }
                                }
                            }                            
                            else
                            {
                                // The temp file is moved, not copied, so it no longer remains in
                                // the DVR folder.
                                File.Move(_tempFileName, file);
                            }
                        }
                        else if (_recordingBW != null) // binary
                        {
                            _recordingBW.Close();
                            _recordingBW = null;
                            if (File.Exists(file))
                                File.Delete(file);

                            if (_DVRPeriodMinutes > 0)
                            {
                                using (FileStream fs = new FileStream(file, FileMode.Create))
                                {
                                    using (BinaryWriter writer = new BinaryWriter(fs))
                                    {
                                        // write binary config frame
                                        writer.Write(_binaryHead);

                                        // Same ring walk as the text merge, copying each chunk's
                                        // bytes after the config header.
                                        for (int i = 0; i < _fileCount; ++i)
                                        {
                                            String filename = String.Format("{0}-{1}.pkt", _masterFileName, _readFilePos);
                                            using (FileStream reader = new FileStream(filename, FileMode.Open))
                                            {
                                                using (BinaryReader br = new BinaryReader(reader))                                                                                                        
                                                {
                                                    byte[] data = br.ReadBytes((int)br.BaseStream.Length);
                                                    writer.Write(data);
                                                }

                                            }

                                            _readFilePos = (_readFilePos + 1) % _maxFileNum;
                                            File.Delete(filename);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                File.Move(_tempFileName, file);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // On failure, any chunks not yet merged stay on disk, and the reset below
                        // still runs.
                        Support.ShowErrorMessageBox(String.Format("Failed to save recording data: {0}", e.Message));
                    }
                }

                _recordStringList = null;
                _recordType = Record_Type.None;
                _tx = null;
                _rx = null;
                _isSwapXY = false;
                // Reached again on the paths that skip the merge, such as an empty file name or an
                // exception, so no writer stays open.
                if (_recordingSW != null)
                {
                    _recordingSW.Close();
                    _recordingSW = null;                    
                }
                if (_recordingBW != null)
                {
                    _recordingBW.Close();
                    _recordingBW = null;
                }
            }
        }

        /// <summary>
        /// Closes the current log writer, then makes sure the folder and its archive and DVR
        /// subfolders exist. It then reopens log.txt there in append mode, keeping earlier content.
        /// LogFolder is assigned before the try block, so it holds the new folder even if creation
        /// fails.
        /// </summary>
        public static void SetLogfolder(String folder)
        {

            lock (_syncObject)
            {
                LogFolder = folder;

                try
                {
                    if (_sw != null)
                    {
                        _sw.Flush();
                        _sw.Close();
                    }

                    if (!Directory.Exists(folder))
                        Directory.CreateDirectory(folder);

                    String path = Path.Combine(folder, Const.ArchiveFolder);
                    if (!Directory.Exists(path))
                        Directory.CreateDirectory(path);

                    path = Path.Combine(folder, Const.DVRFolder);
                    if (!Directory.Exists(path))
                        Directory.CreateDirectory(path);

                    LogFile = folder + "\\log.txt";
                    _sw = new StreamWriter(LogFile, true);
                }
                catch (Exception e)
                {
                    Support.ShowErrorMessageBox(String.Format("Failed to create log folder: {0}", e.Message));                    
                }
            }
        }

        /// <summary>
        /// Raises NewErrorEvent first, then logs the text as an entry tagged with the caller's file
        /// and line.
        /// </summary>
        public static void AddError(String error)
        {
            if (NewErrorEvent != null)
            {
                NewErrorEvent(null, new ErrorArgs(error));
            }

            LogItem item = new LogItem();
            item.Time = Watch.Now;
            item.Event = error;
            // GetSource skips two stack frames: GetSource itself and this AddError. That leaves
            // the code that called AddError.
            item.Source = GetSource();
            AddEvent(item);
        }

        public static void AddError(String format, params object[] args)
        {
            String error = String.Format(format, args);
            if (NewErrorEvent != null)            
            {
                NewErrorEvent(null, new ErrorArgs(error));
            }

            LogItem item = new LogItem();
            item.Time = Watch.Now;
            item.Event = error;
            item.Source = GetSource();
            AddEvent(item);
        }

        /// <summary>
        /// Writes one line, then applies chunk rotation or the size cap. It returns the writer the
        /// caller must store, because rotation replaces it. Errors are shown in a message box, and
        /// the writer held at that point is returned.
        /// </summary>
        private static StreamWriter SaveLog(StreamWriter sw, String line)
        {
            try 
            {
                if (sw != null)
                {
                    sw.WriteLine(line);

                    if (_DVRPeriodMinutes > 0)
                    {
                        // exceed interval to save a file
                        if ((Watch.Now - _DVRBeginTime).TotalMilliseconds > _DVRTimeInterval)
                        {
                            sw.Close();
                            // The count saturates at the ring size; once full, every rotation
                            // overwrites the oldest chunk.
                            _fileCount = (_fileCount + 1 > _maxFileNum) ? _maxFileNum : _fileCount + 1;
                            _writeFilePos = (_writeFilePos+1) % _maxFileNum;

                            String tname = String.Format("{0}-{1}.csv", _masterFileName, _writeFilePos);
                            sw = new StreamWriter(tname, false);
                            // Opening the new chunk truncated the slot at _writeFilePos. If that
                            // slot was the oldest one, the read position moves to the next oldest.
                            // For example, with 61 slots, the write at 0 moves the read position
                            // from 0 to 1.
                            if (_fileCount > 1 && _readFilePos == _writeFilePos)
                                _readFilePos = (_readFilePos + 1) % _maxFileNum; // rewrite front files first

                            _DVRBeginTime = Watch.Now;
                        }
                    }
                    else // limit total file size
                    {
                        // Counts characters of the line, not encoded bytes or line terminators.
                        _totalBytes += (ulong) line.Length;
                        if (_totalBytes > MaxRecordingFileSize)
                        {
                            // The closed writer is returned, but PauseRecording stops further
                            // writes until StopRecording, which closes it again harmlessly.
                            sw.Close();
                            PauseRecording = true;
                            Support.ShowMessageBox(String.Format("Recording file reached its maximum size! Please stop recording and save the data."));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Support.ShowErrorMessageBox(String.Format("Failed to record data. Stop recording to prevent data loss: {0}", e.Message)); 
            }

            return sw;
        }

        /// <summary>
        /// Binary counterpart of SaveLog: it writes and flushes the bytes, then rotates .pkt chunks
        /// or applies the cap using exact byte counts. Frames are written back to back with no
        /// separator.
        /// </summary>
        private static BinaryWriter SaveLogBinary(BinaryWriter bw, byte[] data)
        {
            try
            {
                if (bw != null)
                {
                    bw.Write(data);
                    bw.Flush();

                    if (_DVRPeriodMinutes > 0)
                    {
                        if ((Watch.Now - _DVRBeginTime).TotalMilliseconds > _DVRTimeInterval)
                        {                            
                            bw.Close();
                            _fileCount = (_fileCount + 1 > _maxFileNum) ? _maxFileNum : _fileCount + 1;
                            _writeFilePos = (_writeFilePos + 1) % _maxFileNum;

                            String tname = String.Format("{0}-{1}.pkt", _masterFileName, _writeFilePos);
                            FileStream fs = new FileStream(tname, FileMode.Create);
                            bw = new BinaryWriter(fs);
                            if (_fileCount > 1 && _readFilePos == _writeFilePos)
                                _readFilePos = (_readFilePos + 1) % _maxFileNum; // rewrite front files first

                            _DVRBeginTime = Watch.Now;
                        }
                    }
                    else // limit total file size
                    {
                        _totalBytes += (ulong)data.Length;
                        if (_totalBytes > MaxRecordingFileSize)
                        {
                            bw.Close();
                            PauseRecording = true;
                            Support.ShowMessageBox(String.Format("Recording file reached its maximum size! Please stop recording to save data."));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Support.ShowErrorMessageBox(String.Format("Failed to record data. Stop recording to prevent data loss: {0}", e.Message));
            }

            return bw;
        }
        /// <summary>
        /// Feeds only the in-memory production recording. It does not touch EventList, the log
        /// file, any recording file or the events.
        /// </summary>
        public static void AddDataCollectorData(String info, String msg)
        {
            lock (_syncObject)
            {
                // Save log in memory

                LogItem item = new LogItem();
                item.Time = Watch.Now;
                item.Event = "Data Collector";
                item.Data = msg;
                item.TxRx = info;


                if (_recordStringList != null && !PauseRecording)
                {
                    _recordStringList.Add(item.ToString());
                    while (_recordStringList.Count > Const.MaxRecordingLines)
                        _recordStringList.RemoveRange(0, 100);
                }
            }
        }

        /// <summary>
        /// Logged everywhere, including log.txt, stamped with the current time.
        /// </summary>
        public static void AddMessage(String msg)
        {
            LogItem item = new LogItem();
            item.Time = Watch.Now;
            item.Event = msg;
            AddEvent(item);
        }

        /// <summary>
        /// Same routing as AddTraffic: the caller supplies the timestamp, and the entry is kept out
        /// of log.txt.
        /// </summary>
        public static void AddMessage(DateTime time, String msg, String direction, String data) 
        {
            LogItem item = new LogItem();
            item.Time = time;
            item.Event = msg;
            item.TxRx = direction;
            item.Data = data;

            AddEvent(item, false);
        }

        public static void AddMessage(String format, params object[] args)
        {
            String msg = String.Format(format, args);
            LogItem item = new LogItem();
            item.Time = Watch.Now;
            item.Event = msg;
            AddEvent(item);
        }

        /// <summary>
        /// Like AddTraffic but stamped with the current time; it is kept out of log.txt.
        /// </summary>
        public static void AddTracffic(String msg, String direction, String data)
        {
            LogItem item = new LogItem();
            item.Time = Watch.Now;
            item.Event = msg;
            item.TxRx = direction;
            item.Data = data;

            AddEvent(item, false);
        }

        public static void AddTraffic(DateTime time, String msg, String direction, String data)
        {
            LogItem item = new LogItem();
            item.Time = time;
            item.Event = msg;
            item.TxRx = direction;
            item.Data = data;

            AddEvent(item, false);
        }

        /// <summary>
        /// If ShowTouch is set, the frame appears in the event list. Then a Touch recording gets
        /// one formatted CSV line, and a Binary recording gets the raw frame bytes. AddEvent also
        /// writes the display entry to any open text recording, so with ShowTouch on, a Touch file
        /// receives both lines.
        /// </summary>
        public static void AddTouchData(DateTime time, String desc, DataFrame frame)
        {
            if (ShowTouch)
            {
                String dataText = BytesConverter.ToHexString(frame.Bytes, 0);
                int length = frame.Bytes.Count;
               
                LogItem item = new LogItem();
                item.Time = time;
                item.Data = dataText;
                item.TxRx = String.Format("Rx({0} bytes)", length);
                item.Event = desc;
                                
                AddEvent(item, false);
            }

            lock (_syncObject)
            {
                // The type check keeps touch frames out of Raw or RawMatrix recordings.
                if (_recordingSW != null && !PauseRecording && _recordType == Record_Type.Touch)
                {
                    String line = FormatTouchData(frame);
                    _recordingSW = SaveLog(_recordingSW, line);
                }
                if (_recordingBW != null && !PauseRecording && _recordType == Record_Type.Binary)
                {
                    // ToArray copies the frame's bytes at this moment.
                    _recordingBW = SaveLogBinary(_recordingBW, frame.Bytes.ToArray());
                }
            }
        }
            
        /// <summary>
        /// Raw-frame counterpart of AddTouchData. A Raw recording gets one flattened CSV line per
        /// frame, a RawMatrix recording gets a labelled grid, and a Binary recording gets the raw
        /// bytes.
        /// </summary>
        public static void AddRawData(DateTime time, DataFrame frame)
        {
            if (ShowRaw)
            {
                String dataText = BytesConverter.ToHexString(frame.Bytes, 0);
                String dataTruncated = BytesConverter.ToHexString(frame.Bytes, 256);
                int length = frame.Bytes.Count;

                LogItem item = new LogItem();
                item.Time = time;
                // Set before Data because the Data setter fills DataTruncated only when it is
                // empty; this order keeps the shortened text.
                item.DataTruncated = dataTruncated;
                item.Data = dataText;
                item.TxRx = String.Format("Rx({0} bytes)", length);
                item.Event = "Raw data";

                AddEvent(item, false);
            }
            

            lock (_syncObject)
            {
                if (_recordingSW != null && !PauseRecording)
                {
                    if (_recordType == Record_Type.Raw)
                    {
                       String line = FormatRawData(frame);
                       _recordingSW = SaveLog(_recordingSW, line);
                    }

                    if (_recordType == Record_Type.RawMatrix)
                    {
                        String line = FormatRawMatrix(frame);
                        _recordingSW = SaveLog(_recordingSW, line);
                    }
                }
                if (_recordingBW != null && !PauseRecording && _recordType == Record_Type.Binary)
                {
                    _recordingBW = SaveLogBinary(_recordingBW, frame.Bytes.ToArray());
                }
            }
        }

        /// <summary>
        /// Runs entirely under _syncObject. LogToFile may call SetLogfolder, which takes the same
        /// lock again; the lock is re-entrant, so this does not block. The order is: in-memory
        /// list, then text recording, then log file, then EventList, then notification. Handlers
        /// therefore see an item that is already stored everywhere.
        /// </summary>
        private static void AddEvent(LogItem item, bool logToFile = true)
        {
            lock (_syncObject)
            {                
                // Save log in memory
                if (_recordStringList != null && !PauseRecording)
                {
                    _recordStringList.Add(item.ToString());
                    while (_recordStringList.Count > Const.MaxRecordingLines)
                        _recordStringList.RemoveRange(0, 100);
                }

                // Save log in temp file
                if (_recordingSW != null && !PauseRecording)
                {
                    // This is not filtered by record type, so any open text recording receives the
                    // item's ToString line.
                    _recordingSW = SaveLog(_recordingSW, item.ToString());
                }

                if (logToFile)
                    LogToFile(item);

                lock (EventList)
                {
                    EventList.Add(item);
                }

                if (NewLoggerEvent != null)
                {
                    NewLoggerEvent(null, null);
                }
            }
        }

        /// <summary>
        /// Returns "file.cs:line" for the caller two frames up. It returns an empty string when
        /// that frame has no file information, because GetFileName then gives null and the
        /// resulting exception is caught.
        /// </summary>
        private static String GetSource()
        {
            try
            {
                StackFrame stackFrame = new StackFrame(2, true);
                String fileName = stackFrame.GetFileName().ToString();
                int lineNumber = stackFrame.GetFileLineNumber();
                return String.Format("{0}:{1}", Path.GetFileName(fileName), lineNumber);
            }
            catch
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Opens the default log folder on first use. Each entry becomes a timestamp line, with
        /// [source] when present. That is followed by "event|txrx|data", skipping empty parts, and
        /// a blank line. The output is flushed after every entry.
        /// </summary>
        private static void LogToFile(LogItem log)
        {
            if (_sw == null)
            {
                SetLogfolder(Const.LogFolder);
            }

            if (_sw != null)
            {
                lock (_sw)
                {
                    String timestamp = log.Time.ToString("MM/dd/yyyy HH:mm:ss.fff");

                    if (String.IsNullOrEmpty(log.Source))
                    {
                        _sw.WriteLine(timestamp);
                    }
                    else
                    {
                        _sw.WriteLine(String.Format("{0}[{1}]", timestamp, log.Source));
                    }

                    StringBuilder sb = new StringBuilder();
                    sb.Append(log.Event);
                    if (!String.IsNullOrEmpty(log.TxRx))
                        sb.AppendFormat("|{0}", log.TxRx);
                    if (!String.IsNullOrEmpty(log.Data))
                        sb.AppendFormat("|{0}", log.Data);

                    _sw.WriteLine(sb.ToString());
                    _sw.WriteLine();
                    _sw.Flush();

                    // Archive the log if it's too large.
                    FileInfo fi = new FileInfo(LogFile);
                    // For example, once log.txt grows past Const.MaxLogSize, it is copied to
                    // Archive\logArchive-MM-dd-yyyy-HH-mm-ss.txt. A fresh, truncated log.txt is
                    // then started.
                    if (fi.Length > Const.MaxLogSize)
                    {
                        _sw.Close();

                        String logPath = Path.GetDirectoryName(LogFile);
                        String logFile = Path.GetFileNameWithoutExtension(LogFile);
                        logFile = String.Format("{0}Archive-{1}.txt", logFile, Watch.Now.ToString("MM-dd-yyyy-HH-mm-ss"));
                        String path = Path.Combine(logPath, Const.ArchiveFolder, logFile);

                        File.Copy(LogFile, path, true);

                        _sw = new StreamWriter(LogFile, false);
                    }
                }
            }
        }

        /// <summary>
        /// Produces one CSV line: the timestamp with the millisecond dot turned into an apostrophe,
        /// the frame count, UseUInt16, then every matrix value row by row. A 2 by 3 matrix gives
        /// [0][0], [0][1], [0][2], [1][0], and so on. Each field, including the last, is followed
        /// by ", ".
        /// </summary>
        private static String FormatRawData(DataFrame frame)
        {           
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0}, ", frame.TimeStamp.ToString("MM/dd/yyyy HH:mm:ss.fff").Replace(".", "'"));
            sb.AppendFormat("{0}, ", frame.FrameCount);
            sb.AppendFormat("{0}, ", frame.UseUInt16);

            // iterate through the matrix
            int txCount = frame.RawData.TxCount;
            int rxCount = frame.RawData.RxCount;

            for (int tx = 0; tx < txCount; tx++)
            {
                for (int rx = 0; rx < rxCount; rx++)
                {
                    sb.AppendFormat("{0}, ", frame.RawData.Matrix[tx][rx].Value);              
                }
            }

            return sb.ToString();
            
        }

        /// <summary>
        /// Produces a multi-line block. It has a time and frame-counter line, then a header row of
        /// Rx labels from _rx. Each row then follows as "#tx," plus its values, ending with the Tx
        /// label from _tx. The sizes come from Matrix and its first row. An empty matrix yields
        /// only the time line. Any exception, such as a label list shorter than the matrix, turns
        /// the whole block into "No matrix data".
        /// </summary>
        private static String FormatRawMatrix(DataFrame frame)
        {
            StringBuilder sb = new StringBuilder();
            StringBuilder rowString = new StringBuilder();
            try
            {
                sb.AppendLine(String.Format("Time: {0} Frame counter: {1}, ", frame.TimeStamp.ToString("HH:mm:ss.fff").Replace(".", "'"), frame.FrameCount)); 
                for (int tx = 0; tx < frame.RawData.Matrix.Count; tx++)// rows
                {
                    if (tx == 0) // extra header row
                    {
                        rowString.AppendFormat(","); // space for tx drive labels
                        for (int rx = 0; rx < frame.RawData.Matrix[0].Count; rx++) // columns
                        {
                            if (_rx != null)
                            {
                                // With _rx = {5, 6}, the header row reads ",Rx5,Rx6,". The leading
                                // comma sits above the row-number column.
                                rowString.AppendFormat("Rx{0:0.##},", _rx[rx]); // header for sense channels
                            }
                        }
                        sb.AppendLine(rowString.ToString());
                        rowString.Clear();
                    }

                    for (int rx = 0; rx < frame.RawData.Matrix[0].Count; rx++) // columns for matrix data
                    {
                        if (rx == 0)
                        {
                            rowString.AppendFormat("#{0:0.##},", tx); // mat col row                            
                        }
                        rowString.AppendFormat("{0:0.##},", frame.RawData.Matrix[tx][rx].Value); // matrix data
                    }

                    if (_tx != null)
                    {
                        // The Tx label ends the row with no trailing comma.
                        rowString.AppendFormat("Tx{0:0.##}", _tx[tx]); // tx val
                    }
                    sb.AppendLine(rowString.ToString());
                    rowString.Clear();

                }

            }
            catch
            {
                return "No matrix data";
            }
            return sb.ToString();
            
        }

        /// <summary>
        /// Produces one CSV line per frame. It holds the frame time and count, X and Y ranges, the
        /// first touch's status, the touch count, and each button. Then come per-touch fields:
        /// type, index, X, Y, Z, interpolation points, orientation flag, orientation, major and
        /// minor. TouchList must hold at least one entry. That exception is not caught here and
        /// reaches the caller of AddTouchData.
        /// </summary>
        private static String FormatTouchData(DataFrame frame)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0}, ", frame.TimeStamp.ToString("HH:mm:ss.fff").Replace(".", "'"));
            sb.AppendFormat("{0}, ", frame.FrameCount);
            sb.AppendFormat("{0}, ", frame.RangeX);
            sb.AppendFormat("{0}, ", frame.RangeY);
            sb.AppendFormat("{0}, ", frame.TouchList[0].TouchStatus);
            sb.AppendFormat("{0}, ", frame.NumOfTouch);
            for (int i = 0; i < frame.ButtonList.Count; ++i)
                sb.AppendFormat("{0}, ", frame.ButtonList[i]);
            for (int i = 0; i < frame.TouchList.Count; ++i)
            {
                sb.AppendFormat("{0}, ", frame.TouchList[i].TouchType.ToString());
                sb.AppendFormat("{0}, ", i);

                String z = "";

                // Int32.MaxValue marks a missing Z and is written as N/A.
                if (frame.TouchList[i].Z == Int32.MaxValue)
                    z = "N/A";
                else
                    z = frame.TouchList[i].Z.ToString();
                sb.AppendFormat("{0}, {1}, {2}, ", frame.TouchList[i].X, frame.TouchList[i].Y, z);
                sb.AppendFormat("{0}, {1}, {2}, {3}, {4},", frame.TouchList[i].InterPoints, frame.TouchList[i].HasOrientation, frame.TouchList[i].Orientation, frame.TouchList[i].Major, frame.TouchList[i].Minor);

                
            }
            return sb.ToString();
        }
        #endregion
    }

    
    /// <summary>
    /// One log entry. ToString gives "time, event, txrx, data", with the millisecond dot replaced
    /// by an apostrophe, and null fields print as empty text. That line is what goes into the
    /// in-memory list and text recordings.
    /// </summary>
    public class LogItem
    {
        private String _data;

        public LogItem() { }

        public String Event { get; set; }

        public DateTime Time { get; set; }

        public String TxRx { get; set; }

        public String Data
        {
            get { return _data; }
            // DataTruncated is filled only when still empty. Later Data assignments leave it
            // unchanged, and a value set on it before Data is kept.
            set
            {
                _data = value;

                if (String.IsNullOrEmpty(DataTruncated))
                    DataTruncated = value;
            }
        }

        public String DataTruncated { get; set; }

        /// <summary>
        /// Time of day only; the date is dropped.
        /// </summary>
        public String TimeString
        {
            get 
            {
                return Time.ToString("HH:mm:ss.fff"); 
            }            
        }

        public String Source { get; set; }

        
        public override String ToString()
        {
            String a = TimeString.Replace(".", "'");
            return String.Format("{0}, {1}, {2}, {3}", a, Event, TxRx, Data);
        }
    }

    /// <summary>
    /// This class is the data model used in the data log.
    /// </summary>
    public class Variable : Model
    {
        #region Variables

        private uint _frameCount;
        private string _name;
        private string _value;
        private bool _isNameAssigned;
        private int _entryID;
        private int _entryIndex;

        #endregion

        #region Constructor

        /// <summary>
        /// _value is left null until Value is set.
        /// </summary>
        public Variable()
        {
            _frameCount = 0;
            _name = String.Empty;
            _isNameAssigned = false;
            _entryID = 0;
            _entryIndex = 0;
        }

        /// <summary>
        /// Copies v into this object through the setters, so only fields that differ raise change
        /// notifications. Name is read through v's getter. If v has no assigned name, for example
        /// EntryID 3 and EntryIndex 7, this object stores "3:7" as its own name.
        /// </summary>
        public void Clone(Variable v)
        {
            FrameCount = v.FrameCount;
            Name = v.Name;
            Value = v.Value;
            IsNameAssigned = v.IsNameAssigned;
            EntryID = v.EntryID;
            EntryIndex = v.EntryIndex;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Like the other properties here, the setter raises OnPropertyChanged only when the value
        /// actually changes.
        /// </summary>
        public uint FrameCount
        {
            get { return _frameCount; }
            set
            {
                if (_frameCount != value)
                {
                    _frameCount = value;
                    OnPropertyChanged("FrameCount");
                }
            }
        }

        /// <summary>
        /// Unless IsNameAssigned is true, the getter ignores _name and returns
        /// "EntryID:EntryIndex", e.g. "3:7". Setting Name does not set IsNameAssigned. Changing
        /// EntryID or EntryIndex raises no Name notification.
        /// </summary>
        public string Name
        {
            get
            {
                if (!IsNameAssigned)
                {
                    return String.Format("{0}:{1}", EntryID, EntryIndex);
                }
                return _name;
            }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged("Name");
                }
            }
        }


        public string Value
        {
            get { return _value; }
            set
            {
                if (_value != value)
                {
                    _value = value;
                    OnPropertyChanged("Value");
                }
            }
        }

        public bool IsNameAssigned
        {
            get { return _isNameAssigned; }
            set
            {
                if (_isNameAssigned != value)
                {
                    _isNameAssigned = value;
                    OnPropertyChanged("IsNameAssigned");
                }
            }
        }

        public int EntryID
        {
            get { return _entryID; }
            set
            {
                if (_entryID != value)
                {
                    _entryID = value;
                    OnPropertyChanged("EntryID");
                }
            }
        }

        public int EntryIndex
        {
            get { return _entryIndex; }
            set
            {
                if (_entryIndex != value)
                {
                    _entryIndex = value;
                    OnPropertyChanged("EntryIndex");
                }
            }
        }

        #endregion
    }
}
