using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.Linq;
using Shared;

namespace TouchController
{
    /// <summary>
    /// Provides access to the controller chip through the bridge board.
    /// </summary>
    public class MaxBridge : IBridge
    {
        uint _boardID;                                      // Identifier of the bridge board
        byte[] _incomingData = new byte[8192];              // A buffer to be used by FrameCallbackFunc()
        TOUCHINPUT _touchInput;                             // Used for converting a TouchCallbackFunc() parameter (of type IntPtr)
                                                            //      to a struct type so it can be accessed
        bool _enableReconnect = true;

        const uint TOUCHINPUTMASKF_EXTRAINFO = 0x0002;

        #region DLL imports

        [DllImport("Bridge.dll")]
        static extern int Max_Initialize(uint Pid, uint Vid, uint BoardID, uint BusType, uint BusAddr, uint BusFreq, bool UseArduino,
            IntPtr ErrorCallbackFunc, IntPtr TouchCallbackFunc, IntPtr DataCallbackFunc);

        [DllImport("Bridge.dll")]
        static extern int Max_LoadTouchFusion(int ver, int encryption, string cfgPath);

        [DllImport("Bridge.dll")]
        static extern int Max_LoadTouchDLL(int ver, string cfgPath);

        [DllImport("Bridge.dll")]
        static extern int Max_GetTFConfig(out IntPtr config, ref int len);

        [DllImport("Bridge.dll")]
        static extern int Max_SetTFConfig(byte[] config, int len);

        [DllImport("Bridge.dll")]
        static extern int Max_Connect(uint BoardID, string USBID, bool CheckBoardID);

        [DllImport("Bridge.dll")]
        static extern int Max_Disconnect(uint BoardID);

        [DllImport("Bridge.dll")]
        static extern int Max_SendCmd(uint BoardID, byte[] Cmd, uint CmdSize);

        [DllImport("Bridge.dll")]
        static extern int Max_Flash(uint BoardID, uint address, byte[] Hex, uint Size);

        [DllImport("Bridge.dll")]
        static extern IntPtr Max_GetBridgeVersion(uint BoardID);

        // false if chip communication cannot be established
        [DllImport("Bridge.dll")]
        static extern bool Max_IsBoardConnected(uint BoardID);

        [DllImport("Bridge.dll")]
        static extern int Max_PowerChip(uint BoardID, uint Power);

        [DllImport("Bridge.dll")]
        static extern int Max_ResetBridge(uint BoardID);

        [DllImport("Bridge.dll")]
        static extern int Max_EnterBootLoader(uint BoardID, int Erase);

        [DllImport("Bridge.dll")]
        static extern int Max_ExitBootLoader(uint BoardID);

        [DllImport("Bridge.dll")]
        static extern ushort Max_ReadFlashCRC(uint BoardID, int StrAddr, int Len);

        [DllImport("Bridge.dll")]
        static extern void TestGetData(IntPtr pFn);

        #endregion

        #region Properties

        public string USBID { get; set; }           // Serial number
        bool _isWiFi;
        public bool IsWiFi
        {
            get { return _isWiFi; }
            set { _isWiFi = value; }
        }

        public uint BoardID
        {
            get
            {
                return _boardID;
            }
        }

        STATE _boardState = STATE.Unknown;
        public STATE BoardState
        {
            get { return _boardState; }
            private set
            {
                // Listeners are notified only on a real change. The event is raised on whichever
                // thread set the state, often the worker thread.
                if (_boardState != value)
                {
                    _boardState = value;
                    OnStateChanged();
                }
            }
        }

        public bool IsBoardConnected
        {
            get
            {
                return Max_IsBoardConnected(_boardID);              // A chip function defined in DLL
            }
        }

        public bool EnablePolling
        {
            get;
            set;
        }
        #endregion

        #region Private member

        /// <summary>
        /// There is one lock per native callback, so frame, touch and error callbacks do not block
        /// each other. Command and flash calls lock on this instance instead.
        /// </summary>
        object _sync1 = new object(), _sync2 = new object(), _sync3 = new object();
        bool _bPolling;
        AutoResetEvent _waitForReportEvent;
        int _waitedReportID;

        FrameEventArg _frameData;                           // A way to pass along data from the frame-level callback function
        TouchEventArg _touchData;                           // A way to pass along data from the touch-level callback function
        List<byte> _waitedReport;

        bool _bIsDeviecConnectSuccess;
        Thread _workerThread;

        WaitHandle[] _waitHandles;                          // StopEvent/LostConnectionEvent/ReloadDeviceEvent
        AutoResetEvent _stopEvent;                          // When signaled, causes ThreadFunc to disconnect and end
        AutoResetEvent _lostConnectionEvent;
        AutoResetEvent _reloadDeviceEvent;

        FrameDataCallback FrameCallbackDeleget;			    // AKA 'void (*touch_data_callback)(unsigned char *pBuf, uint32_t TmpLen);'
        TouchCallback TouchCallbackDeleget;				    // AKA 'void (*touch_callback)(void *pInput, int32_t cInputs);'
        ErrorCallback ErrorCallbackDeleget;				    // AKA 'void(*error_message)(const char *err);'

        #endregion

        #region Event & Event handler

        public event EventHandler<FrameEventArg> FrameReceived;
        public event EventHandler<TouchEventArg> TouchReceived;
        public event EventHandler<StateChangeEventArg> StateChanged;
        public event EventHandler USBDisconnected;                          // Raised when the USB connection has been lost

        #endregion

        #region Public methods

        /// <summary>
        /// Create a MaxBridge object, with required parameters for initializing chip connection.
        /// </summary>
        /// <param name="boardID">
        /// This value is assigned by seller, denoting the hardware type of current DSP board. TSP200 is 0x1001, DSP200 is 0x1002.
        /// </param>
        /// <param name="busType">0 for I2C, 1 for SPI.</param>
        /// <param name="busAddr">
        /// For I2C, it is slave address. Typical value for MTP chip is 0x5C; Typical value for MXT chip is 0x4A or 0x4B.
        /// For SPI, it is not used.
        /// </param>
        /// <param name="busFreq">
        /// For I2C, it is clock frequency. Typical value is 50000. For MXT1538T chip, 120000 is recommended.
        /// For SPI, it is clock frequency, Typical value is 160000.
        /// </param>
        /// <param name="useArduino">
        /// If set to true, the board will be configured for Arduino mode.
        /// If set to false, the board will be in NIT mode, which means it will not choose communication chip itself.
        /// </param>
        public MaxBridge(uint boardID, uint busType, uint busAddr, uint busFreq, bool useArduino = false)
        {
            IsWiFi = false;
            _boardID = boardID;													// where boardID is 0x1001 = TSP200 and 0x1002 = DSP200
            _boardState = STATE.Unknown;
            _bPolling = false;
            _waitForReportEvent = new AutoResetEvent(false);
            _waitedReportID = -1;

            _waitHandles = new WaitHandle[3];									// StopEvent/LostConnectionEvent/ReloadDeviceEvent
            _stopEvent = new AutoResetEvent(false);
            // This event starts signaled, so the worker's first wait returns index 1 and a connect
            // is tried straight away, without waiting for a polling tick.
            _lostConnectionEvent = new AutoResetEvent(true);
            _reloadDeviceEvent = new AutoResetEvent(false);
            _waitHandles[0] = _stopEvent;
            _waitHandles[1] = _lostConnectionEvent;
            _waitHandles[2] = _reloadDeviceEvent;

            _touchInput = new TOUCHINPUT();
            _frameData = new FrameEventArg() { Bytes = new List<byte>(), BoardID = _boardID };
            _touchData = new TouchEventArg() { Touches = new Touch[20], NumberOfTouch = 0, BoardID = _boardID };
            for (int i = 0; i < 20; i++)
                _touchData.Touches[i] = new Touch();
            // The delegates are kept in fields because native code holds only raw function
            // pointers to them. If they were locals, the garbage collector could reclaim them
            // while the DLL still calls through those pointers.
            FrameCallbackDeleget = FrameCallbackFunc;							// Callback function pointer: 'frame data callback function' parameter
            TouchCallbackDeleget = TouchCallbackFunc;							// Callback function pointer:   'touch event callback function' parameter
            ErrorCallbackDeleget = ErrorCallbackFunc;							// Callback function pointer:     'error message callback function' parameter
            IntPtr pFrameData = Marshal.GetFunctionPointerForDelegate(FrameCallbackDeleget);
            IntPtr pTouchData = Marshal.GetFunctionPointerForDelegate(TouchCallbackDeleget);
            IntPtr pErrMsg = Marshal.GetFunctionPointerForDelegate(ErrorCallbackDeleget);

            Max_Initialize(0x5001, 0x0B6A, boardID, busType, busAddr, busFreq,
                useArduino, pErrMsg, pTouchData, pFrameData);					// For our boards: prod = 0x5001, vendor = 0x0B6A,
        }

        /// <summary>
        /// Start the worker thread that connects to the chip and monitors events.
        /// </summary>
        public void Start()
        {
            // Stop runs first so that a second call to Start never leaves two worker threads
            // running against the same board.
            Stop();
            _workerThread = new Thread(ThreadFunc);
            _workerThread.IsBackground = true;
            // Stop has just set the stop event, and it auto-resets only when a wait consumes it.
            // Without this reset the new thread's first WaitAny would return index 0 and the
            // thread would end at once.
            _stopEvent.Reset();
            _workerThread.Start();
        }

        /// <summary>
        /// Stop the worker thread.
        /// </summary>
        public void Stop()
        {
            _stopEvent.Set();
            // The worker gets up to 2 seconds to leave its loop and disconnect by itself. If it is
            // still running after that, the board is disconnected from this thread instead.
            if (_workerThread != null && !_workerThread.Join(2000))
                Max_Disconnect(_boardID);
            Thread.Sleep(200);
            _workerThread = null;
        }

        public void Reconnect()
        {
            _reloadDeviceEvent.Set();
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Raise StateChanged event.
        /// </summary>
        private void OnStateChanged()
        {
            if (StateChanged != null)
                StateChanged(this, new StateChangeEventArg() { State = _boardState, BoardID = _boardID });
        }

        /// <summary>
        /// Raise FrameReceived event.
        /// </summary>
        private void OnFrameReceived()
        {
            if (FrameReceived != null)
            {
                // The same 8192-byte limit as the receive buffer. An oversized frame is cleared
                // and logged instead of being raised.
                if (_frameData.Bytes.Count > 8192)
                {
                    int count = _frameData.Bytes.Count;
                    _frameData.Bytes.Clear();
                    Logger.AddError(string.Format("Corrupted frame from chip: {0} bytes", count));
                    return;
                }

                FrameReceived(this, _frameData);
            }
        }

        /// <summary>
        /// Raise TouchReceived event.
        /// </summary>
        private void OnTouchReceived()
        {
            if (TouchReceived != null)
                TouchReceived(this, _touchData);
        }

        /// <summary>
        /// Return a string containing individual bytes of data in the form [[##, ]]{len}.
        /// </summary>
        private string GetDataString(IntPtr pBuf, int len)
        {
            StringBuilder s = new StringBuilder();
            byte[] b = new byte[len];
            Marshal.Copy(pBuf, b, 0, len);
            for (int i = 0; i < len; i++)
                s.AppendFormat("{0}, ", b[i]);
            return s.ToString();
        }

        private void FrameCallbackFunc(IntPtr pBuf, int len)					// 'frame data callback function'
        {
            lock (_sync1)
            {
                // Anything longer than 8192 bytes would not fit in _incomingData, so it is dropped
                // before the copy.
                if (len > 8192)
                {
                    Logger.AddError(string.Format("Corrupted frame from chip: {0} bytes", len));
                    return;
                }

                // At least two bytes are needed, because byte 1 is the packet header read below.
                if (len < 2)
                {
                    string dataString = GetDataString(pBuf, len);
                    Logger.AddError(string.Format("Corrupted frame from chip: {0}", dataString));
                    return;
                }

                //***** Copy the incoming data into the local buffer
                Marshal.Copy(pBuf, _incomingData, 0, len);

                //***** Compute total packets and current packet
                int total = (_incomingData[1] >> 4) & 0x0F, cur = _incomingData[1] & 0x0F;

                //***** If total > 1, process a packet as part of a multilpe-packet message
                if (total > 1)
                {
                    //***** For current = 1, clear the buffer and add the entire packet to the list
                    if (cur == 1)
                    {
                        // The first packet keeps its 2-byte header, so the assembled frame starts
                        // with the same header layout as a single packet. The following packets
                        // append only their payload.
                        _frameData.Bytes.Clear();
                        for (int i = 0; i < len; i++)
                            _frameData.Bytes.Add(_incomingData[i]);
                        return;
                    }

                    //***** Otherwise, add just the data (no header) to the list
                    else
                    {
                        for (int i = 2; i < len; i++)
                            _frameData.Bytes.Add(_incomingData[i]);

                        // The assembled frame is capped at the buffer size. An oversized message
                        // is thrown away, and the next packet with cur 1 starts over.
                        if (_frameData.Bytes.Count > 8192)
                        {
                            _frameData.Bytes.Clear();
                            Logger.AddError(string.Format("Corrupted frame from chip: {0} bytes", len));
                            return;
                        }

                        // Nothing is dispatched until the last packet (cur equal to total) has
                        // arrived.
                        if (cur != total)
                            return;
                    }
                }

                //***** Otherwise (only one packet), update the frame data immediately
                else
                {
                    _frameData.Bytes.Clear();
                    for (int i = 0; i < len; i++)
                        _frameData.Bytes.Add(_incomingData[i]);
                }

                //***** A status report: forward it when ready and signal a device reload
                // A frame shorter than the 6-byte report header cannot be matched and is dropped.
                if (_frameData.Bytes.Count < 6)
                {
                    Logger.AddError(string.Format("Corrupted frame from chip: {0} bytes", _frameData.Bytes.Count));
                    return;
                }
                int reportID = _frameData.Bytes[2] + (_frameData.Bytes[3] << 8);
                // A status report is treated as such only while no command is waiting for a reply.
                // While a command waits, it goes through the matching logic below instead.
                if ((Report.Int2ReportID(reportID) == MTPReportID.SystemStatus) && _waitedReport == null)	// MSG ID = 0x1A0 = 416
                {
                    if (_boardState == STATE.Ready)
                        OnFrameReceived();
                    _reloadDeviceEvent.Set();
                }

                //***** Otherwise, accumulate the _frameData into the _waitedReport buffer
                else
                {
                    // The config response ID is accepted in addition to the awaited ID, but only
                    // while a caller has supplied a report list to fill.
                    if ((reportID == (int)MTPReportID.InvalidCommand ||
                        reportID == _waitedReportID) && _waitedReport != null)		// ID_CONFIG173_RSP = 0xBADC
                    {
                        //-------- More packets follow
                        if (_frameData.Bytes[4] == 0xFF && _frameData.Bytes[5] == 0xFF)
                        {
                            // Only the first report packet keeps its 6-byte header. Later ones are
                            // stripped, so the caller sees one header followed by contiguous data.
                            if (_waitedReport.Count > 0)
                                _frameData.Bytes.RemoveRange(0, 6);
                            _waitedReport.AddRange(_frameData.Bytes);
                        }

                        //-------- Last packet in the message
                        else
                        {
                            if (_waitedReport.Count > 0)
                                _frameData.Bytes.RemoveRange(0, 6);
                            _waitedReport.AddRange(_frameData.Bytes);
                            // Waking the waiter only on the last packet means SendCmd returns with
                            // the whole report collected.
                            _waitForReportEvent.Set();
                        }
                    }
                    else
                    {
                        // Touch data frames are forwarded even before the board is Ready. Every
                        // other frame is forwarded only when the board is Ready.
                        if (_boardState == STATE.Ready || reportID == (int)MTPReportID.TouchInfoBasic)
                        {
                            OnFrameReceived();
                        }
                    }
                }
            }
        }

        private void TouchCallbackFunc(IntPtr pTouchData, int touchCount)
        {
            lock (_sync2)
            {
                if (_boardState == STATE.Ready)
                {
                    // Every slot is reset first, so touches missing from this report do not keep
                    // the coordinates from the previous one.
                    _touchData.NumberOfTouch = touchCount;
                    Touch emptyTouch = new Touch();
                    for (int i = 0; i < _touchData.Touches.Length; i++)
                        _touchData.Touches[i] = emptyTouch;

                    for (int i = 0; i < touchCount; i++)
                    {
                        // The records are laid out back to back in native memory, so record i
                        // starts at i times the struct size.
                        _touchInput = (TOUCHINPUT)Marshal.PtrToStructure(
                        pTouchData + i * Marshal.SizeOf(_touchInput), typeof(TOUCHINPUT));

                        // dwID is used directly as the slot index, so a record whose ID is not
                        // below 20, the size of the Touches array, is skipped.
                        if (_touchInput.dwID >= _touchData.Touches.Length)
                            continue;
                        _touchData.Touches[_touchInput.dwID].X = _touchInput.x;
                        _touchData.Touches[_touchInput.dwID].Y = _touchInput.y;


                        // The extra info is read only when the mask is exactly this flag, not when
                        // it merely includes it.
                        if (_touchInput.dwMask == TOUCHINPUTMASKF_EXTRAINFO)
                        {
                            // Reads a pointer stored at byte offset 28 of the current record. That
                            // pointer locates the TOUCHEXTRAINFO structure.
                            IntPtr pMxData = Marshal.ReadIntPtr(pTouchData + (i * Marshal.SizeOf(_touchInput)), 28);
                            TOUCHEXTRAINFO extraInfo = (TOUCHEXTRAINFO)Marshal.PtrToStructure(pMxData, typeof(TOUCHEXTRAINFO));
                            _touchData.Touches[_touchInput.dwID].Z = extraInfo.zIntensity;
                            _touchData.Touches[_touchInput.dwID].TouchStatus = extraInfo.touchStatus;
                            _touchData.Touches[_touchInput.dwID].XReverse = (int)extraInfo.xReverse;
                            _touchData.Touches[_touchInput.dwID].YReverse = (int)extraInfo.yReverse;
                        }
                    }

                    OnTouchReceived();
                }
            }
        }

        private void ErrorCallbackFunc(string errMsg)
        {
            lock (_sync3)
            {
                // Messages are expected as four '|'-separated fields. The first field is a level,
                // and "ERROR" (compared case-insensitively) goes to the error log. Any other shape
                // is logged whole as an error.
                string[] errorDetails = errMsg.Split(new char[] { '|' });
                if (errorDetails.Length == 4)
                {
                    if (errorDetails[0].ToUpper() == "ERROR")
                        Logger.AddError(errorDetails[1]);
                    else
                        Logger.AddMessage(Watch.Now, errorDetails[1], errorDetails[2], errorDetails[3]);
                }
                else
                    Logger.AddError(errMsg);


                // Every error message doubles as a connection check. If the board is gone,
                // listeners are told, and the worker is woken to reconnect.
                if (!Max_IsBoardConnected(_boardID))
                {
                    if (USBDisconnected != null)
                        USBDisconnected(this, null);

                    _lostConnectionEvent.Set();
                }
            }
        }

        /// <summary>
        /// Connect to chip and update the board state.
        /// </summary>
        private void ConnectDevice()
        {
            if (_enableReconnect)
            {
                int ret = Max_Connect(_boardID, USBID, false);

                // Max_Connect returns 3 on success, 2 when no device is found, 1 on a driver
                // failure, and anything else leaves the board uninitialized.
                if (ret == 3)
                {
                    _bIsDeviecConnectSuccess = true;
                    BoardState = STATE.Init;

                    if (_bIsDeviecConnectSuccess)
                    {
                        // Events raised during the connect are cleared, so a stale reload or
                        // lost-connection signal does not trigger a second connect right away.
                        _reloadDeviceEvent.Reset();
                        _lostConnectionEvent.Reset();
                        BoardState = STATE.Ready;
                    }
                    else
                    {
                        BoardState = STATE.Disconnected;
                    }
                }
                else if (ret == 2)
                {
                    BoardState = STATE.Disconnected;
                }
                else if (ret == 1)
                {
                    BoardState = STATE.Disconnected;
                }
                else
                {
                    BoardState = STATE.Disconnected;
                }
            }
        }

        /// <summary>
        /// Worker loop: waits for stop, lost connection and reload events, and keeps the chip connected.
        /// </summary>
        private void ThreadFunc()
        {
            int sig;

            while (true)
            {
                // When several events are set at once, WaitAny returns the lowest index, so stop
                // always wins over lost connection and reload. After 50 ms with nothing signaled
                // it returns WaitHandle.WaitTimeout, which falls through to the last branch and
                // acts as the periodic connect and poll tick.
                sig = WaitHandle.WaitAny(_waitHandles, 50);

                // While reconnecting is disabled, every tick forces the state back to Uninit, and
                // ConnectDevice does nothing.
                if (!_enableReconnect)
                    BoardState = STATE.Disconnected;

                if (sig == 0)           // StopEvent
                {
                    BoardState = STATE.Disconnected;
                    break;
                }

                else if (sig == 1)      // LostConnectionEvent
                {
                    BoardState = STATE.Disconnected;
                    ConnectDevice();
                }

                else if (sig == 2)      // ReloadDeviceEvent
                {
                    _bIsDeviecConnectSuccess = true;
                    BoardState = STATE.Init;

                    if (_bIsDeviecConnectSuccess)
                    {
                        // Reload only moves the state through Communicating back to Ready. It does
                        // not call Max_Connect.
                        _lostConnectionEvent.Reset();
                        _reloadDeviceEvent.Reset();
                        BoardState = STATE.Ready;
                    }
                    else
                    {
                        BoardState = STATE.Disconnected;
                    }
                }
                else
                {
                    // The timeout tick keeps retrying the connect until the state is Ready. After
                    // that it only polls the chip, and only when polling is enabled.
                    if (_boardState != STATE.Ready)
                    {
                        ConnectDevice();
                    }
                    else
                    {
                        if (EnablePolling)
                        {
                            if (!PollingChip())
                            {
                                BoardState = STATE.Disconnected;
                                ConnectDevice();
                            }
                        }
                    }
                }
            }

            // Taking this lock makes the final disconnect wait for any command, flash or power
            // call that is still in progress.
            lock (this)
            {
                Max_Disconnect(_boardID);
            }
        }

        bool PollingChip()
        {
            bool ret = false;

            lock (this)
            {
                ret = false;
            }

            return ret;
        }
        #endregion
        #region -DUI
        public string GetIP()
        {
            return String.Empty;
        }

        public string GetPort()
        {
            return String.Empty;
        }

        public string GetTCPDataPort()
        {
            return String.Empty;
        }

        public string GetTCPCtrlPort()
        {
            return String.Empty;
        }
        #endregion
        #region API functions
        /*****
        Load the touch DLL
        @param Ver ?RawDataVer? (0 SDK3.0 / RawDataParser 1.0, 1 SDK4.0 / RawDataParser 2.0)
        @param cfgPath the INI file path, if it's NULL, the value of "TP_INI_FILE" (MaxTWConfig.ini) will be used). 
        @return -  #define TOUCH_DLL_LOAD_OK 0
        #define TOUCH_DLL_FILE_NOT_FOUND 1
        #define TOUCH_DLL_FUNCTION_NOT_FOUND 2
        In Raw Data only version, only return TOUCH_DLL_LOAD_OK
        */
        public int InitTouchDLL(int ver, string cfgPath)
        {
            return Max_LoadTouchDLL(ver, cfgPath);
        }

        /*****
        Load TouchFusion (specific version control + encryption + protocol)
        @param Ver ?RawDataVer? (0 SDK3.0 / RawDataParser 1.0, 1 SDK4.0 / RawDataParser 2.0)
        @param encryption (0 no encryption / 1 MXT encryption) 
        @param Protocol,  protocol version, in binding with different control firmware. It must be same as the one in firmware.
        protocol version guideline  
        ProtocolVer is the version of the communication protocol.  
        #define PROTOCOL_V100 0x0100    Normal mode message process, Reporting Rate 150Hz  
        #define PROTOCOL_V101 0x0101    FastAnn mode message process, Reporting Rate 500Hz  
        #define PROTOCOL_V102 0x0102    Normal mode message process, Reporting Rate 150Hz, Support New Packet Framing  
        #define PROTOCOL_V105 0x0105    Normal mode message process,. Reporting Rate 150Hz, Support New Packet Framing. Support distance report.  
        #define PROTOCOL_V107 0x0107    Normal mode message process. Reporting Rate 150Hz, Support New Packet Framing. Support distance report.  
        #define MXTPROTOCOLV3 0x0200    MXT Protocol V3.0  
        #define MXTPROTOCOLV4 0x0600    MXT Protocol V4.0. New feature ANA datas bulka read. DISTANCE report.  
        #define HID_NON_TOUCH 0x0400    HID NON-TOUCH REPORT PROTOCOL  
        Data parser version number guideline.  
        #define RAWDATA_PV251 0x0251    RawData parser version number.  
        #define RAWDATA_PV161 0x0161    RawData parser version number.  
        #define RAWDATA_PV151 0x0151    RawData parser version number.  
        #define RAWDATA_PV216 0x0216    RawData parser version number.  
        #define RAWDATA_PV229 0x0229    RawData parser version number.  
        #define RAWDATA_PV221 0x0221	ComBridgeDSP parser version number. 
        @param Parser, the data parser version number, for a specific project.
        @param cfgPath the INI file path, if it's NULL, the value of "TP_INI_FILE" (MaxTWConfig.ini) will be used). 
        @return -  #define TOUCH_DLL_LOAD_OK 0
        #define TOUCH_DLL_FILE_NOT_FOUND 1
        #define TOUCH_DLL_FUNCTION_NOT_FOUND 2
        In Raw Data only version, only return TOUCH_DLL_LOAD_OK
        */
        public int InitTouchFusion(int ver, int encryption, ushort protocolVer, ushort parserVer, string cfgPath)
        {
            return Max_LoadTouchFusion(ver, encryption, cfgPath);
        }

        public string SendMTPCmd(string cmd, int timeout)
        {
            string ret = "Failed [error code -1]";

            int requestID;
            int reportID;
            // the report expected after the command sent

            List<byte> response = new List<byte>();

            // Baseline-related commands use the baseline request and response pair. Every other
            // command uses the backup pair.
            if (cmd.Contains("resetBaseline") || cmd.Contains("enableBaselineUpdate") || cmd.Contains("enableFrequencySearch") || cmd.Contains("disablePanelNormalization"))
            {
                requestID = (int)MTPCommandID.RuntimeCmd;
                reportID = (int)MTPReportID.RuntimeReport;

            }
            else
            {
                requestID = (int)MTPCommandID.RuntimeCmd;
                reportID = (int)MTPReportID.RuntimeReport;
            }

            byte[] cmdRaw = System.Text.ASCIIEncoding.ASCII.GetBytes(cmd);

            // Request layout: the low byte of the request ID, a zero byte, then the command length
            // as little-endian. For example, a 300-byte command gives 0x2C, 0x01. The ASCII
            // command text follows.
            List<byte> request = new List<byte> { (byte)(requestID & 0x00FF), (byte)0, (byte)(cmdRaw.Length & 0x00FF), (byte)((cmdRaw.Length >> 8) & 0x00FF) };
            request.AddRange(cmdRaw);

            if (SendCmd(request, reportID, response, timeout) == 0)
            {
                //remove report header (first 6)
                response.RemoveRange(0, 6);
                response = response.Where(i => i != 0).ToList();
                ret = System.Text.ASCIIEncoding.ASCII.GetString(response.ToArray());
            }

            return ret;
        }

        public int SendCmd(List<byte> cmd, int timeout)
        {
            return SendCmd(cmd, -1, null, timeout);
        }

        public int SendCmd(List<byte> cmd, int reportID, List<byte> report, int timeout)
        {
            int ret = -1;

            lock (this)
            {
                if (cmd != null)
                {
                    if (report != null)
                        report.Clear();

                    _waitForReportEvent.Reset();
                    // The awaited ID and list are published before sending, so a reply arriving on
                    // the callback thread is matched even if it comes back immediately.
                    _waitedReportID = reportID;
                    _waitedReport = report;

                    ret = Max_SendCmd(_boardID, cmd.ToArray(), (uint)cmd.Count);

                    // The call waits only when the caller supplied a report list and a non-zero
                    // ID. A timeout of -1 waits with no limit.
                    if (ret == 0 && _waitedReport != null && _waitedReportID != 0)
                    {
                        if (_waitForReportEvent.WaitOne(timeout))
                            ret = 0;
                        else
                            ret = -1;
                    }
                }

                // Clearing these afterwards stops late packets from being appended to a list the
                // caller already owns again.
                _waitedReportID = 0;
                _waitedReport = null;
            }

            return ret;
        }

        public int HardResetDevice(int reportID, List<byte> report)
        {
            int ret = -1;

            lock (this)
            {
                _waitForReportEvent.Reset();
                _waitedReportID = reportID;
                _waitedReport = report;

                // Power is dropped for 50 ms and restored. The reply the chip sends after booting
                // is then awaited for up to 2 seconds.
                Logger.AddMessage("Hard reset device...");
                Max_PowerChip(_boardID, 0);
                Thread.Sleep(50);
                Max_PowerChip(_boardID, 1);
                if (_waitedReport != null && _waitedReportID != 0)
                {
                    if (_waitForReportEvent.WaitOne(2000))
                        ret = 0;
                    else
                        ret = -1;
                }

                _waitedReportID = 0;
                _waitedReport = null;
            }

            return ret;
        }

        public void NotifyDeviceConnectFail()
        {
            _bIsDeviecConnectSuccess = false;
        }

        public void Flash(int address, byte[] hex, int size)
        {
            lock (this)
            {
                Logger.AddMessage("Enter bootloader...");
                // Passing 1 asks the bootloader to erase, so the old firmware is gone once this
                // call succeeds.
                if (Max_EnterBootLoader(_boardID, 1) != 0)
                    throw new ApplicationException("Failed to enter bootloader");

                Logger.AddMessage("Write firmware...");
                if (Max_Flash(_boardID, (uint)address, hex, (uint)size) != 0)
                    throw new ApplicationException("Failed to flash firmware");

                Logger.AddMessage("Reading CRC...");
                // The CRC is read back while the chip is still in the bootloader, before the
                // bridge is reset.
                ushort flashCRC = Max_ReadFlashCRC(_boardID, address, size);

                if (Max_ResetBridge(_boardID) != 0)
                    throw new ApplicationException("Failed to reset bridge");

                Logger.AddMessage("Power cycle chip...");
                Max_PowerChip(_boardID, 0);
                Thread.Sleep(100);
                Max_PowerChip(_boardID, 1);
                Thread.Sleep(200);

                Crc16 crc = new Crc16();
                List<byte> data = new List<byte>();
                // hex is indexed from address, so it must hold the full image and be at least
                // address + size bytes long. For example, address 0x100 and size 0x200 read
                // hex[0x100] to hex[0x2FF].
                for (int i = 0; i < size; i++)
                    data.Add(hex[address + i]);
                ushort crcV = crc.Calculate(data);

                // A mismatch is reported only after the chip has already been reset and power
                // cycled.
                if (flashCRC != crcV)
                    throw new ApplicationException("CRC check failed");
            }
        }

        public ushort ReadCRC(int address, int size)
        {
            ushort flashCRC;

            lock (this)
            {
                Logger.AddMessage("Enter bootloader...");
                // Passing 0 enters the bootloader without erasing, so reading the CRC leaves the
                // firmware intact.
                if (Max_EnterBootLoader(_boardID, 0) != 0)
                    throw new ApplicationException("Failed to enter bootloader");

                Logger.AddMessage("Reading CRC...");
                flashCRC = Max_ReadFlashCRC(_boardID, address, size);

                if (Max_ResetBridge(_boardID) != 0)
                    throw new ApplicationException("Failed to reset bridge");

                Logger.AddMessage("Power cycle chip...");
                Max_PowerChip(_boardID, 0);
                Thread.Sleep(100);
                Max_PowerChip(_boardID, 1);
                Thread.Sleep(200);
            }

            return flashCRC;
        }

        public void Erase()
        {
            lock (this)
            {
                Logger.AddMessage("Enter bootloader...");
                if (Max_EnterBootLoader(_boardID, 1) != 0)
                    throw new ApplicationException("Failed to enter bootloader");

                if (Max_ResetBridge(_boardID) != 0)
                    throw new ApplicationException("Failed to reset bridge");

                // Signaling a lost connection makes the worker reconnect after the erase and power
                // cycle.
                _lostConnectionEvent.Set();

                Logger.AddMessage("Power cycle chip...");
                Max_PowerChip(_boardID, 0);
                Thread.Sleep(100);
                Max_PowerChip(_boardID, 1);
            }
        }

        public bool CheckI2CBus()
        {
            // Entering the bootloader without erase serves as a bus probe. The bootloader is
            // exited whatever the result was.
            int entered = Max_EnterBootLoader(_boardID, 0);

            Max_ExitBootLoader(_boardID);
            return entered == 0;
        }

        public string GetBridgeVersion()
        {
            string bridgeVersion = string.Empty;

            lock (this)
            {
                IntPtr ptr = Max_GetBridgeVersion(_boardID);
                // The version string stays owned by the DLL. It is copied into a managed string
                // here.
                bridgeVersion = Marshal.PtrToStringAnsi(ptr);
            }

            return bridgeVersion;
        }

        public int PowerChip(bool power)
        {
            int ret;

            lock (this)
            {
                // Powering on makes no chip call here. It only re-enables reconnecting, and the
                // worker's next tick connects. Powering off also wakes the worker, which then
                // marks the board Uninit.
                _enableReconnect = power;
                if (power)
                {
                    Logger.AddMessage("Power on chip...");
                    ret = 0;
                }
                else
                {
                    Logger.AddMessage("Power off chip...");
                    ret = Max_PowerChip(_boardID, 0);
                    _lostConnectionEvent.Set();
                }
            }

            return ret;
        }

        public int DisableConnection(bool disable)
        {
            lock (this)
            {
                if (disable)
                {
                    Logger.AddMessage("Disable connection...");
                    // With reconnecting disabled, the lost-connection signal only moves the state
                    // to Uninit, because ConnectDevice becomes a no-op.
                    _enableReconnect = false;
                    _lostConnectionEvent.Set();
                }
                else
                {
                    Logger.AddMessage("Enable connection...");
                    _enableReconnect = true;
                }
            }

            return 0;
        }
        #endregion

        #region Manufacture test
        public int GetTFConfig(out IntPtr config, ref int len)
        {
            int ret = 0;

            lock (this)
            {
                ret = Max_GetTFConfig(out config, ref len);
            }

            return ret;
        }

        public int SetTFConfig(byte[] config, int len)
        {
            int ret = 0;

            lock (this)
            {
                ret = Max_SetTFConfig(config, len);
            }

            return ret;
        }

        public int SendADBCmd(string cmd, ref string answer)
        {
            int ret;

            lock (this)
            {
                ret = -1;
            }

            return ret;
        }

        public void UpdateAdbExecutable(string path)
        {
        }

        public void SetCurrentFrameIndex(int index)
        {
        }

        public void Play(uint speed)
        {

        }

        public int GetCurrentFrameIndex()
        {
            return 0;
        }

        public string GetCurrentFrameTimeStamp()
        {
            return string.Empty;
        }

        public void StopPlay()
        {
        }
        #endregion
        delegate void FrameDataCallback(IntPtr pBuf, int len);      // Pointer to function that processes frame data
        delegate void TouchCallback(IntPtr pInput, int len);        // Pointer to function that processes touch data
        delegate void ErrorCallback(string pErrMsg);                // Pointer to function that handles error information
    }
}
