/*
 * Replays a recorded touch capture from a CSV or binary file through the IBridge interface, so the
 * rest of the program receives frames as if a board were attached. The constructor turns the
 * recorded timestamps into per-frame delays and display times. Start launches a thread that waits
 * on stop, lost-connection and reload events, moves BoardState (raising StateChanged) and sends
 * the current frame on connecting. Frames are read at offsets from the frame position list and
 * delivered through FrameReceived, either one at a time via SetCurrentFrameIndex or SendCmd, or in
 * timed sequence by Play on a BackgroundWorker. All of these paths share the current frame index.
 */
using Shared;
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace TouchController
{
    /// <summary>
    /// This is to deal with the filess(captured data).
    /// </summary>
    public class DataBridge : IBridge
    {
        #region Bridge
        /// <summary>
        /// (STATE)(-1) is an initial value outside the named states; the worker loop treats it like
        /// Disconnected and connects when it sees it.
        /// </summary>
        STATE _boardState = (STATE)(-1);
        /// <summary>
        /// ConnectDevice and the reload branch set this to true immediately before testing it, and
        /// NotifyDeviceConnectFail clears it.
        /// </summary>
        bool _bIsDeviecConnectSuccess = false;
        private Thread _workerThread;
        /// <summary>
        /// The order matters: WaitHandle.WaitAny returns the lowest signaled index, so stop (0)
        /// wins over lost connection (1) and reload (2), and ThreadFunc branches on these indices.
        /// </summary>
        private WaitHandle[] _waitHandles;
        private AutoResetEvent _stopEvent;
        private AutoResetEvent _lostConnectionEvent;
        private AutoResetEvent _reloadDeviceEvent;

        /// <summary>
        /// A single instance is reused for every frame: SendDataFrame overwrites its Bytes before
        /// each FrameReceived, so a handler that keeps the data past the call must copy it.
        /// </summary>
        FrameEventArg _frameData;
        public event EventHandler<FrameEventArg> FrameReceived;
        TouchEventArg _touchData = null;
        public event EventHandler<TouchEventArg> TouchReceived;
        public event EventHandler<StateChangeEventArg> StateChanged;
        public event EventHandler USBDisconnected;
        #region extra fields and properties
        byte[] _config = null; //the configuration data

        /// <summary>
        /// Holds the file offset and size of each frame, indexed by frame number. In CSV files a
        /// Size of 0 marks a line parsed as a touch frame and any other Size a raw frame; in binary
        /// files Size is the number of bytes to read.
        /// </summary>
        List<FramePosPair> _framePosList = null;
        /// <summary>
        /// Holds the delay in microseconds from frame i to frame i+1, with a trailing 0 for the
        /// last frame; its Count is the upper bound for every frame index.
        /// </summary>
        private List<long> _timeList = null; //for drive timestamp
        /// <summary>
        /// Holds each frame's elapsed time since the first frame, with one entry per _timeList
        /// entry.
        /// </summary>
        private List<DateTime> _timeStamp = null;//for UI display
        /// <summary>
        /// SetCurrentFrameIndex, SendCmd, ConnectDevice and the Play worker all read or write this
        /// index.
        /// </summary>
        private int _currentFrameIndex = 0;
        BackgroundWorker _worker = null;
        /// <summary>
        /// The Play loop checks this once per frame; StopPlay sets it and the Play worker clears it
        /// when it starts.
        /// </summary>
        bool _stopPlay = false;
        readonly string _file;
        readonly byte _afeID;
        bool _isCsvFile = false;
        #endregion
        public DataBridge(string file, byte afeID, byte[] config, List<FramePosPair> framePosList, List<long> timeList)
        {
            try
            {
                _boardState = (STATE)(-1);

                _file = file;
                _afeID = afeID;
                _config = config;
                _framePosList = framePosList;
                _timeList = new List<long>();
                _timeStamp = new List<DateTime>();
                // This choice fixes the frame format for every later read: CSV frames are one text
                // line each, and anything else is read as raw bytes; the comparison ignores case.
                if (Path.GetExtension(_file).ToUpper() == ".CSV")
                {
                    _isCsvFile = true;
                }
                else
                {
                    _isCsvFile = false;
                }
                // Converts absolute timestamps into deltas. When a value is lower than the one
                // before it, the counter is treated as wrapped at 32 bits: 0xFFFFFF00 followed by
                // 0x10 gives 0xFFFFFFFF + 16 - 4294967040 = 271. A wrapped delta is capped at
                // 1000000.
                for (int i = 0; i < timeList.Count - 1; i++)
                {
                    if (timeList[i + 1] >= timeList[i])
                    {
                        _timeList.Add(timeList[i + 1] - timeList[i]);
                    }
                    else
                    {
                        var timeDelta = 0xffffffff + timeList[i + 1] - timeList[i];
                        timeDelta = timeDelta > 1000000 ? 1000000 : timeDelta;
                        _timeList.Add(timeDelta);
                    }
                }
                // The last frame has no successor, so its delay is 0; this keeps _timeList as long
                // as the input list, or gives it one entry when that list is empty.
                _timeList.Add(0);
                //construct timestamp
                long timeTick = 0;
                _timeStamp.Add(new DateTime(timeTick));
                for (int i = 0; i < _timeList.Count - 1; i++)
                {
                    // A DateTime tick is 100 ns, so one microsecond is 10 ticks; deltas of 1000
                    // and 2000 give times 00:00:00.000, 00:00:00.001 and 00:00:00.003.
                    timeTick += (long)10 * _timeList[i];
                    _timeStamp.Add(new DateTime(timeTick));
                }

                #region Worker thread fields
                _waitHandles = new WaitHandle[3];
                _stopEvent = new AutoResetEvent(false);
                // This event starts signaled, so the worker's first WaitAny returns 1 and connects
                // immediately, which sends the current frame.
                _lostConnectionEvent = new AutoResetEvent(true);
                _reloadDeviceEvent = new AutoResetEvent(false);
                _waitHandles[0] = _stopEvent;
                _waitHandles[1] = _lostConnectionEvent;
                _waitHandles[2] = _reloadDeviceEvent;
                #endregion
                _frameData = new FrameEventArg()
                {
                    Bytes = new List<byte>(),
                    BoardID = 0,
                };
            }
            catch
            {
            }
        }
        public string USBID
        {
            get;
            set;
        }
        /// <summary>
        /// Always reports false, and assignments are ignored.
        /// </summary>
        public bool IsWiFi
        {
            get
            {
                return false;
            }
            set
            {
            }
        }

        /// <summary>
        /// Returns the path of the replayed file as the version text.
        /// </summary>
        public string GetBridgeVersion()
        {
            lock (this)
            {
                return this._file;
            }
        }

        /// <summary>
        /// Clears the flag, but ConnectDevice and the reload branch set it again before testing it.
        /// </summary>
        public void NotifyDeviceConnectFail()
        {
            this._bIsDeviecConnectSuccess = false;
        }
        /// <summary>
        /// Stop runs first so at most one worker thread remains. The stop event is reset afterwards
        /// because Stop leaves it signaled when no thread consumed it, which would make the new
        /// thread exit on its first wait.
        /// </summary>
        public void Start()
        {
            Stop();
            this._workerThread = new Thread(new ThreadStart(ThreadFunc));
            this._workerThread.IsBackground = true;
            if (this._workerThread != null)
            {
                this._stopEvent.Reset();
                this._workerThread.Start();
            }
        }

        /// <summary>
        /// Ends playback and the worker thread. Join waits at most one second, and the reference is
        /// dropped afterwards whether or not the thread has finished.
        /// </summary>
        public void Stop()
        {
            StopPlay();
            this._stopEvent.Set();
            if (this._workerThread != null && this._workerThread.IsAlive)
            {
                this._workerThread.Join(1000);
            }
            this._workerThread = null;
        }

        /// <summary>
        /// Only signals the event; the worker thread performs the reload on its next wait.
        /// </summary>
        public void Reconnect()
        {
            this._reloadDeviceEvent.Set();
        }

        /// <summary>
        /// Copies the configuration into a block from Marshal.AllocHGlobal; on success the caller
        /// owns the block and must release it with Marshal.FreeHGlobal. Returns 0 on success.
        /// Returns -1, with config zero and len 0, when there is no configuration or the copy
        /// fails, including for an empty array, where _config[0] throws.
        /// </summary>
        public int GetTFConfig(out IntPtr config, ref int len)
        {
            config = IntPtr.Zero;
            len = 0;

            lock (this)
            {
                try
                {
                    if (_config == null)
                    {
                        Shared.Logger.AddError("Get config failed: no configuration data available!");
                        return -1;
                    }

                    // The size of a byte is 1, so len equals the array length.
                    len = Marshal.SizeOf(_config[0]) * _config.Length;
                    config = Marshal.AllocHGlobal(len);
                    Marshal.Copy(_config, 0, config, _config.Length);
                    return 0;
                }
                catch (Exception ex)
                {
                    Shared.Logger.AddError("Get config failed: {0}", ex.Message);
                }
                return -1;
            }
        }

        /// <summary>
        /// Emulates a few board commands. The command code is the first two bytes read
        /// little-endian, so [0x00, 0x0F] gives 0xF00, and cmd needs at least two bytes. Returns 0
        /// for the recognised codes and -1 for any other code.
        /// </summary>
        public int SendCmd(List<byte> cmd, int reportID, List<byte> report, int timeout)
        {
            int result = -1;

            lock (this)
            {
                int cmdHead = cmd[0] + (cmd[1] << 8);
                if (cmdHead == 0x40)
                {
                    // Appends a fixed 12-byte reply to report, keeping its existing contents: two
                    // zero bytes, reportID low then high byte, then constant bytes with _afeID as
                    // the tenth byte.
                    report.Add(0); report.Add(0);
                    report.Add((byte)reportID); report.Add((byte)(reportID >> 8));
                    {
                        report.Add((byte)(0x3)); report.Add((byte)(0x0));
                        report.Add((byte)0x00); report.Add((byte)0x01);
                        report.Add((byte)0x01); report.Add((byte)_afeID);
                        report.Add((byte)0x00); 
                        report.Add((byte)0x00);
                    }
                    result = 0;
                }
                // These codes are acknowledged with 0 and have no other effect.
                if (cmdHead == 0x18 || cmdHead == 0xF00)
                {
                    result = 0;
                }
                if (cmdHead == 0x28)
                {
                    // Sends the frame at the current index again.
                    SendCurrentDataFrame();
                    result = 0;
                }
                if (cmdHead == 0xE9)
                {
                    Reconnect();
                    result = 0;
                }
                return result;
            }
        }

        /// <summary>
        /// An index outside 0 to _timeList.Count-1 is ignored, but the frame at the unchanged
        /// current index is still sent.
        /// </summary>
        public void SetCurrentFrameIndex(int index)
        {
            if (index >= 0 && index < _timeList.Count)
                this._currentFrameIndex = index;

            SendCurrentDataFrame();
        }

        public int GetCurrentFrameIndex()
        {
            return _currentFrameIndex;
        }

        public string GetCurrentFrameTimeStamp()
        {
            // Gives the elapsed time since the first frame, e.g. 00:00:01.250.
            return _timeStamp[this._currentFrameIndex].ToString("HH:mm:ss.fff");
        }
        #region Unuse
        /// <summary>
        /// Members in this region take no action and return -1, 0 or nothing.
        /// </summary>
        public int SendADBCmd(string cmd, ref string answer)
        {
            return -1;
        }

        public int SendCmd(List<byte> cmd, int timeout)
        {
            return -1;
        }

        public void Flash(int address, byte[] hex, int size)
        { }

        public ushort ReadCRC(int address, int size)
        {
            return 0;
        }
        public void Erase()
        {}

        public int PowerChip(bool power)
        {
            return -1;
        }
        public int DisableConnection(bool disable)
        {
            return -1;
        }
        #endregion
        /// <summary>
        /// The remaining members return false, -1 or empty strings, or throw NotSupportedException.
        /// </summary>
        public bool CheckI2CBus()
        {
            return false;
        }
        public int HardResetDevice(int reportID, List<byte> report)
        {
            return -1;
        }

        public int InitTouchFusion(int ver, int encryption, ushort protocolVer, ushort parserVer, string cfgPath)
        {
            throw (new NotSupportedException());
        }

        public int InitTouchDLL(int ver, string cfgPath)
        {
            throw (new NotSupportedException());
        }

        public string GetIP()
        {
            return string.Empty;
        }

        public int SetTFConfig(byte[] data, int len)
        {
            return -1;
        }

        public void UpdateAdbExecutable(string path)
        {
        }

        public string GetPort()
        {
            return string.Empty;

        }

        public string GetTCPCtrlPort()
        {
            return string.Empty;
        }

        public string GetTCPDataPort()
        {
            return string.Empty;
        }
        public string SendMTPCmd(string cmd, int timeout)
        {
            throw (new NotSupportedException());

        }
        #endregion
        #region Worker Thread

        private bool IsBoardConnected
        {
            get
            {
                return (BoardState == STATE.Ready);
            }
        }

        /// <summary>
        /// StateChanged fires only when the value actually changes, so setting the same state again
        /// raises nothing; BoardID is always 0.
        /// </summary>
        STATE BoardState
        {
            get
            {
                return _boardState;
            }
            set
            {
                if (_boardState != value)
                {
                    _boardState = value;
                    if (StateChanged != null)
                        StateChanged(this, new StateChangeEventArg()
                        {
                            State = _boardState,
                            BoardID = 0,
                        });
                }
            }
        }

        /// <summary>
        /// Opens the file anew on each call and reads only the frame at the current index. For CSV
        /// one line is read from the frame's offset, and an empty line leaves buffer null so
        /// nothing is sent. Raw CSV frames take TxCount and RxCount from application settings.
        /// </summary>
        private void SendCurrentDataFrame()
        {
            byte[] buffer = null;
            if (_isCsvFile)
            {
                using (Stream fs = File.OpenRead(_file))
                {
                    fs.Seek(_framePosList[this._currentFrameIndex].Position, SeekOrigin.Begin);
                    using (StreamReader sr = new StreamReader(fs))
                    {
                        var line = sr.ReadLine();

                        if (!string.IsNullOrEmpty(line))
                        {
                            if (_framePosList[this._currentFrameIndex].Size == 0)
                            {
                                buffer = DataFileParser.ParseTouchFrame(line);
                            }
                            else
                            {
                                var config = TouchController.Properties.Settings.Default;
                                buffer = DataFileParser.ParseRawFrame(line, config.TxCount, config.RxCount);
                            }
                        }
                    }
                    SendDataFrame(buffer);
                }
            }
            else
            {
                using (Stream fs = File.OpenRead(this._file))
                {
                    using (BinaryReader b = new BinaryReader(fs))
                    {
                        fs.Seek(_framePosList[this._currentFrameIndex].Position, SeekOrigin.Begin);
                        // Reads Size bytes; at end of file ReadBytes returns fewer.
                        buffer = b.ReadBytes(_framePosList[this._currentFrameIndex].Size);
                        SendDataFrame(buffer);
                    }
                }
            }
        }

        /// <summary>
        /// Null data is dropped without raising FrameReceived.
        /// </summary>
        private void SendDataFrame(byte[] data)
        {
            if (data != null)
            {
                _frameData.Bytes.Clear();
                _frameData.Bytes.AddRange(data);
                if (FrameReceived != null)
                    FrameReceived(this, _frameData);
            }
        }

        /// <summary>
        /// Runs under lock(this), the same lock SendCmd and GetTFConfig take. Moves through Init to
        /// Ready and sends the current frame so listeners show it. If anything throws, the catch
        /// and the finally leave the state Disconnected.
        /// </summary>
        private void ConnectDevice()
        {
            lock (this)
            {
                try
                {
                    _bIsDeviecConnectSuccess = true;
                    BoardState = STATE.Init;
                    if (this._bIsDeviecConnectSuccess)
                    {
                        BoardState = STATE.Ready;
                        SendCurrentDataFrame();
                    }
                }
                catch (Exception)
                {
                    BoardState = STATE.Disconnected;
                }
                finally
                {
                    if (!IsBoardConnected)
                    {
                        BoardState = STATE.Disconnected;
                    }
                }
            }
        }

        /// <summary>
        /// Polls every 50 ms. WaitAny returns the index of the signaled event, or
        /// WaitHandle.WaitTimeout on timeout, which falls through to the reconnect check at the
        /// bottom of the loop.
        /// </summary>
        private void ThreadFunc()
        {
            int result = 0;
            while (true)
            {
                result = WaitHandle.WaitAny(_waitHandles, 50);

                // The loop ends and the thread exits, leaving the state Disconnected.
                if (result == 0)//stop event
                {
                    BoardState = STATE.Disconnected;
                    break;
                }
                else if (result == 1)// lost connection event
                {
                    BoardState = STATE.Disconnected;
                    ConnectDevice();
                    continue;
                }
                else if (result == 2)// reload device event
                {
                    // A reload clears any pending lost-connection or reload signal so neither
                    // fires on the next wait, then goes from Init to Ready without sending a
                    // frame.
                    _bIsDeviecConnectSuccess = true;
                    BoardState = STATE.Init;
                    if (this._bIsDeviecConnectSuccess)
                    {
                        _lostConnectionEvent.Reset();
                        _reloadDeviceEvent.Reset();
                        BoardState = STATE.Ready;
                    }
                    else
                    {
                        BoardState = STATE.Disconnected;
                    }
                    continue;
                }
                // On timeout, connects only when the state is Disconnected or still the initial
                // value.
                if (this._boardState == STATE.Disconnected || this._boardState == (STATE)(-1))
                {
                    ConnectDevice();
                }
            }
        }

        /// <summary>
        /// Only sets the flag; the playback loop sees it after the current frame's wait finishes.
        /// </summary>
        public void StopPlay()
        {
            this._stopPlay = true;
        }

        /// <summary>
        /// Plays from the frame after the current one to the end on a new BackgroundWorker; from
        /// the last frame it wraps to frame 0. speed multiplies each recorded delay, so a 1000 µs
        /// delta at speed 2 waits 2000 µs.
        /// </summary>
        public void Play(uint speed)
        {
            this._worker = new BackgroundWorker();
            this._worker.DoWork += (o, e) =>
                      {
                          this._stopPlay = false;
                          BoardState = STATE.Play;
                          if (_isCsvFile)
                          {
                              this._currentFrameIndex += 1;
                              this._currentFrameIndex = this._currentFrameIndex % this._timeList.Count;
                              using (Stream fs = File.OpenRead(this._file))
                              {
                                  // The stream is freshly opened at position 0, so this relative
                                  // seek lands on the frame's absolute offset. After it the reader
                                  // moves line by line, taking each following line as the next
                                  // frame.
                                  if (_framePosList[this._currentFrameIndex].Position != fs.Position)
                                  {
                                      fs.Seek(_framePosList[this._currentFrameIndex].Position - fs.Position, SeekOrigin.Current);
                                  }
                                  byte[] buffer = null;
                                  using (StreamReader sr = new StreamReader(fs))
                                  {
                                      while (this._currentFrameIndex < _timeList.Count && !this._stopPlay)
                                      {
                                          //most time of this loop is consume in frame reading, so we must calculate the delay here as well
                                          double delayUs = _timeList[this._currentFrameIndex] * speed;
                                          // Timing starts before the read, so reading and parsing
                                          // count toward the delay. The spin below converts
                                          // microseconds to Stopwatch ticks: 2000 µs at a
                                          // Frequency of 10,000,000 is 20000 ticks, yielding with
                                          // Sleep(0) until that many have passed.
                                          Stopwatch sw = Stopwatch.StartNew();
                                          var line = sr.ReadLine();
                                          if (!string.IsNullOrEmpty(line))
                                          {
                                              if (_framePosList[this._currentFrameIndex].Size == 0)
                                              {
                                                  buffer = DataFileParser.ParseTouchFrame(line);
                                              }
                                              else
                                              {
                                                  var config = TouchController.Properties.Settings.Default;
                                                  buffer = DataFileParser.ParseRawFrame(line, config.TxCount, config.RxCount);
                                              }
                                              SendDataFrame(buffer);
                                          }
                                          //keep looped when not get to expect time.
                                          while (sw.ElapsedTicks < delayUs * Stopwatch.Frequency / 1000000) Thread.Sleep(0);
                                          sw.Stop();
                                          // Because the index advances after the wait, it points
                                          // one past the last frame sent when the stop flag ends
                                          // the loop.
                                          this._currentFrameIndex += 1;
                                      }
                                  }//sr dispose
                              }//fs dispose
                          }
                          else
                          {
                              using (Stream fs = File.OpenRead(this._file))
                              {
                                  using (BinaryReader b = new BinaryReader(fs))
                                  {
                                      this._currentFrameIndex += 1;
                                      this._currentFrameIndex = this._currentFrameIndex % this._timeList.Count;
                                      while (this._currentFrameIndex < _timeList.Count && !this._stopPlay)
                                      {
                                          // Seeks only when the stream is not already at the
                                          // frame's offset, so contiguous frames are read without
                                          // seeking.
                                          if (_framePosList[this._currentFrameIndex].Position != fs.Position)
                                          {
                                              fs.Seek(_framePosList[this._currentFrameIndex].Position - fs.Position, SeekOrigin.Current);
                                          }
                                          //most time of this loop is consume in frame reading, so we must calculate the delay here as well
                                          double delayUs = _timeList[this._currentFrameIndex] * speed;
                                          Stopwatch sw = Stopwatch.StartNew();
                                          // Reads exactly the recorded Size bytes, or fewer at end
                                          // of file.
                                          byte[] eBuffer = b.ReadBytes(_framePosList[this._currentFrameIndex].Size);
                                          SendDataFrame(eBuffer);
                                          //keep looped when not get to expect time.
                                          while (sw.ElapsedTicks < delayUs * Stopwatch.Frequency / 1000000) Thread.Sleep(0);
                                          sw.Stop();
                                          this._currentFrameIndex += 1;
                                      }
                                  }//b dispose
                              }//fs dispose
                          }
                          // Reaching the end rewinds to frame 0 and shows it; a stopped playback
                          // keeps its index.
                          if (this._currentFrameIndex == _timeList.Count)
                          {
                              this._currentFrameIndex = 0;
                              SendCurrentDataFrame();
                          }
                      };
            // Runs after DoWork returns, whether playback finished, was stopped or threw.
            this._worker.RunWorkerCompleted += (o, e) =>
            {
                BoardState = STATE.StopPlay;
            };
            this._worker.RunWorkerAsync();
        }

        #endregion
    }
}
