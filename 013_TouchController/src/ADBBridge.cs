/*
 * Drives a touch controller on an Android device through the adb command-line tool, presenting it
 * as an IBridge. A background connection thread waits on stop, lost-connection and reload events
 * with a 500 ms timeout. On each timeout it either runs the connect sequence or checks that the
 * read thread is still alive. The connect sequence finds the adb device, asks for root while
 * allowed, reaches the device over USB or TCP, then locates a sysfs driver node or a running
 * touch_fusion process. The read thread runs one long adb shell process, turns each output line of
 * hex words into a byte frame, and hands it to a waiting SendCmd or raises FrameReceived. Config
 * files move between device and host with adb pull and push run through cmd, and are parsed by
 * native Bridge.dll functions that the constructor initializes.
 */
namespace TouchController
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using Shared;
    /// <summary>
    /// Command sending, connecting, disconnecting and config transfer lock on this instance. The
    /// read thread takes no lock and reaches SendCmd only through the waited-report fields and
    /// their event.
    /// </summary>
    public class ADBBridge : IBridge
    {
        private STATE _boardState;
        /// <summary>
        /// Starts true so the first connect tries adb root. AdbConnect clears it when root times
        /// out or is refused, and a dead read thread sets it again.
        /// </summary>
        private bool _bRootCmd = true;
        /// <summary>
        /// Host-side copy of the device config file, set by the constructor to touch_fusion.cfg
        /// inside the log folder; it is pulled into, parsed from and pushed back from here.
        /// </summary>
        private string _cfgPath = string.Empty;

        private string _adbExe = "adb.exe";

        /// <summary>
        /// Empty before a connect finds a target, the marker "touch_fusion" when the touch_fusion
        /// binary is used, or a sysfs device directory ending in "/" to which "command" and
        /// "report" are appended.
        /// </summary>
        private string _device;

        /// <summary>
        /// Config file path on the device, filled by InitTouchFusion; PullCfgFile and SetTFConfig
        /// place it inside cmd command lines.
        /// </summary>
        private string _deviceCfgPath = string.Empty;
        private Thread _connectionThread;
        private Thread _readThread;
        /// <summary>
        /// Order matters: ConnectionThreadFunc reads the WaitAny index as 0 stop, 1 lost
        /// connection, 2 reload. WaitAny reports the lowest index when several are set, so stop
        /// wins.
        /// </summary>
        private WaitHandle[] _waitHandles;
        private AutoResetEvent _stopEvent;
        private AutoResetEvent _lostConnectionEvent;
        private AutoResetEvent _reloadDeviceEvent;
        /// <summary>
        /// With the next two fields this forms the handshake between SendCmd and the read thread.
        /// SendCmd fills them before launching its command, the read thread copies a matching
        /// report into the list and sets the event, and SendCmd nulls the list when done.
        /// </summary>
        private AutoResetEvent _waitForReportEvent;
        private int _waitedReportID;
        private List<byte> _waitedReport;
        /// <summary>
        /// One instance is reused for every parsed line: the read thread clears and refills Bytes,
        /// so FrameReceived handlers see its contents change after they return.
        /// </summary>
        private FrameEventArg _frameData;
        /// <summary>
        /// Set once a read thread is started or found; NotifyDeviceConnectFail clears it.
        /// </summary>
        private bool _bIsInitSuccess = false;
        private string _ip;
        private string _port;
        private bool _isWiFi;
        /// <summary>
        /// Serializes ErrorCallbackFunc, which native code calls, apart from the lock on this
        /// instance.
        /// </summary>
        private object _sync = new object();
        #region import Bridge.dll

        private delegate void ErrorCallback(string pErrMsg);

        /// <summary>
        /// Kept in a field so the delegate stays reachable while native code holds the function
        /// pointer made from it; if it were collected, that pointer would no longer be valid.
        /// </summary>
        private ErrorCallback ErrorCallbackDeleget;

        [DllImport("Bridge.dll")]
        private static extern int Max_Initialize(uint Pid,
                                    uint Vid,
                                    uint BoardID,
                                    uint BusType,
                                    uint BusAddr,
                                    uint BusFreq,
                                    IntPtr ErrorCallbackFunc,
                                    IntPtr TouchCallbackFunc,
                                    IntPtr DataCallbackFunc);

        [DllImport("Bridge.dll")]
        private static extern int Max_LoadTouchFusion(int ver, int encryption, string cfgPath);

        [DllImport("Bridge.dll")]
        private static extern int Max_GetTFConfig(out IntPtr config, ref int len);

        [DllImport("Bridge.dll")]
        private static extern int Max_SetTFConfig(byte[] config, int len);

        [DllImport("Bridge.dll")]
        private static extern int Max_CheckTFCompatibility(ushort protocolVer, ushort paserVer);

        [DllImport("Bridge.dll")]
        private static extern int Max_LoadTFConfig(string configFile);

        #endregion

        /// <summary>
        /// Both paths must exist, or an Exception is thrown before anything else is set up. Wi-Fi
        /// mode is chosen only when both ip and port are given; one alone gives USB mode and leaves
        /// both fields null. The connection thread is created here but runs only after Start.
        /// </summary>
        public ADBBridge(string adbExe, string logPath, string ip = null, string port = null)
        {
            if (!File.Exists(adbExe))
            {
                throw new Exception(string.Format("unable to find {0}", adbExe));
            }

            if (!Directory.Exists(logPath))
            {
                throw new Exception(string.Format("unable to find {0} folder", logPath));
            }
            this._adbExe = adbExe;
            this._cfgPath = logPath + "\\touch_fusion.cfg";

            if (ip != null && port != null)
            {
                this.IsWiFi = true;
                this._ip = ip;
                this._port = port;
            }
            else
            {
                this.IsWiFi = false;
            }

            this._boardState = STATE.Unknown;
            this._device = string.Empty;
            this._waitForReportEvent = new AutoResetEvent(false);
            this._waitedReportID = -1;

            #region Setup Thread

            this._waitHandles = new WaitHandle[3];
            this._stopEvent = new AutoResetEvent(false);
            this._lostConnectionEvent = new AutoResetEvent(false);
            this._reloadDeviceEvent = new AutoResetEvent(false);
            this._waitHandles[0] = this._stopEvent;
            this._waitHandles[1] = this._lostConnectionEvent;
            this._waitHandles[2] = this._reloadDeviceEvent;
            // BoardID stays 0 for every frame this bridge raises.
            this._frameData = new FrameEventArg { Bytes = new List<byte>(), BoardID = 0 };

            this._connectionThread = new Thread(ConnectionThreadFunc);
            // Background, so it does not keep the process alive if Stop is never called.
            this._connectionThread.IsBackground = true;

            #endregion

            #region import Bridge.dll

            // Only the error callback is registered; the touch and data callback pointers go in as
            // zero, and frames come from the adb read thread instead.
            this.ErrorCallbackDeleget = new ErrorCallback(this.ErrorCallbackFunc);

            IntPtr ErrorCallbackFuncPtr = Marshal.GetFunctionPointerForDelegate(this.ErrorCallbackDeleget);

            Max_Initialize(0,
                       0,
                       0,
                       0,
                       0,
                       0,
                       ErrorCallbackFuncPtr,
                       IntPtr.Zero,
                       IntPtr.Zero);

            #endregion

            // In Wi-Fi mode this drops any earlier adb connection to ip:port so the first connect
            // starts fresh; in USB mode it does nothing.
            this.DisconnectDevice();
        }

        public event EventHandler<FrameEventArg> FrameReceived;

        public event EventHandler<TouchEventArg> TouchReceived;

        public event EventHandler<StateChangeEventArg> StateChanged;

        public event EventHandler USBDisconnected;


        public string USBID { get; set; }

        /// <summary>
        /// Set by the constructor from whether both ip and port were given; it selects the Wi-Fi
        /// connect and disconnect steps, how devices are counted and the version text.
        /// </summary>
        public bool IsWiFi
        {
            get
            {
                return _isWiFi;
            }
            set
            {
                _isWiFi = value;
            }
        }
        public STATE BoardState
        {
            get
            {
                return this._boardState;
            }

            // StateChanged is raised only on a real change. Setting Init then Ready in one connect
            // fires two events, while repeating Disconnected fires none.
            private set
            {
                if (this._boardState != value)
                {
                    this._boardState = value;
                    this.OnStateChanged();
                }
            }
        }

        public bool IsBoardConnected
        {
            get
            {
                // BridgeOK (adb reached but no target found) counts as not connected, so SendCmd
                // refuses and ConnectDevice still runs.
                return this.BoardState == STATE.Init ||
                       this.BoardState == STATE.Ready;
            }
        }

        private void OnStateChanged()
        {
            if (this.StateChanged != null)
            {
                this.StateChanged(this, new StateChangeEventArg { State = this._boardState, BoardID = 0 });
            }
        }

        private void OnFrameReceived()
        {
            if (this.FrameReceived != null)
            {
                this.FrameReceived(this, this._frameData);
            }
        }

        /// <summary>
        /// Takes a folder, not a file, and does not check it; the next adb call uses the new path.
        /// </summary>
        public void UpdateAdbExecutable(string path)
        {
            this._adbExe = path + "\\adb.exe";
        }

        /// <summary>
        /// Null in USB mode, since the constructor stores ip and port only when both are given.
        /// </summary>
        public string GetIP()
        {
            return _ip;
        }

        public string GetPort()
        {
            return _port;
        }

        /// <summary>
        /// No separate TCP data or control port is used over adb, so both getters return empty.
        /// </summary>
        public string GetTCPDataPort()
        {
            return string.Empty;
        }

        public string GetTCPCtrlPort()
        {
            return string.Empty;
        }

        #region IBridge

        /// <summary>
        /// Thread.Start throws on a thread that has already run, so Start works once per instance,
        /// including after Stop.
        /// </summary>
        public void Start()
        {
            if (this._connectionThread != null)
            {
                this._stopEvent.Reset();
                this._connectionThread.Start();
            }
        }

        /// <summary>
        /// The stop event makes the loop exit and disconnect. If that takes longer than 1 s, the
        /// thread is aborted, which can end it partway through that disconnect.
        /// </summary>
        public void Stop()
        {
            this._stopEvent.Set();
            if (this._connectionThread.IsAlive)
            {
                this._connectionThread.Join(1000);
            }

            if (this._connectionThread.IsAlive)
            {
                this._connectionThread.Abort();
            }
        }

        /// <summary>
        /// Only signals the connection thread, which moves through Init to Ready if a read thread
        /// exists and disconnects otherwise; nothing is done in this call itself.
        /// </summary>
        public void Reconnect()
        {
            this._reloadDeviceEvent.Set();
        }

        /// <summary>
        /// Runs adb with cmd as its arguments, waits up to 5 s, and appends each trimmed non-empty
        /// output line plus CRLF to answer, without clearing it first. Returns 0 once adb exits, or
        /// -1 after killing an adb still running at 5 s, in which case answer is left untouched.
        /// </summary>
        public int SendADBCmd(string cmd, ref string answer)
        {
            int ret = 0;

            lock (this)
            {
                using (var process = Process.Start(new ProcessStartInfo(_adbExe) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, Arguments = cmd }))
                {
                    // Both streams are drained asynchronously so adb cannot stall on a full pipe
                    // while WaitForExit waits; stderr is read only to be discarded.
                    var output = process.StandardOutput.ReadToEndAsync();
                    process.StandardError.ReadToEndAsync();
                    if (process.WaitForExit(5000))
                    {
                        using (StringReader reader = new StringReader(output.Result))
                        {
                            while (reader.Peek() > -1)
                            {
                                string ss = reader.ReadLine();
                                ss = ss.Trim();
                                if (ss != "\r\n" && !string.IsNullOrEmpty(ss))
                                {
                                    answer += ss + "\r\n";
                                }
                            }
                        }
                    }
                    else
                    {
                        try { process.Kill(); } catch (Exception) { }
                        ret = -1;
                    }
                }
            }

            return ret;
        }

        public string SendMTPCmd(string cmd, int timeout)
        {
            /// Not supported feature.
            throw new NotSupportedException();
        }

        /// <summary>
        /// reportID -1 with no report list means no reply is awaited: the result is 0 as soon as
        /// the adb command exits.
        /// </summary>
        public int SendCmd(List<byte> cmd, int timeout = 2000)
        {
            return this.SendCmd(cmd, -1, null, timeout);
        }

        /// <summary>
        /// Returns -1 if the board is not Init or Ready, if buffer is null, or if the command
        /// writes anything to stdout within 150 ms. It also fails if adb has not exited 1 s later,
        /// or if an awaited report misses timeout ms. A report is awaited only when report is
        /// non-null and reportID is not 0. An Ack also ends the wait, and the matching report
        /// replaces the contents of report.
        /// </summary>
        public int SendCmd(List<byte> buffer, int reportID, List<byte> report, int timeout = 2000)
        {
            int ret = -1;

            lock (this)
            {
                if (this.IsBoardConnected && buffer != null)
                {
                    // The waited fields are set before adb starts, so the read thread can match a
                    // reply that arrives before this thread reaches WaitOne; the reset drops any
                    // signal left from an earlier command.
                    this._waitForReportEvent.Reset();
                    this._waitedReportID = reportID;
                    this._waitedReport = report;

                    StringBuilder strBuilder = new StringBuilder();
                    // Bytes are taken in pairs, each written high byte first as one 4-digit hex
                    // word: {0x84, 0x00, 0x00, 0x00} becomes "00840000" and {0xC1, 0x00} becomes
                    // "00C1".
                    for (int i = 0; i < buffer.Count; i += 2)
                    {
                        strBuilder.AppendFormat("{0:X2}", buffer[i + 1]);
                        strBuilder.AppendFormat("{0:X2}", buffer[i]);
                    }

                    ProcessStartInfo adbProcess = new ProcessStartInfo(_adbExe);
                    adbProcess.UseShellExecute = false;
                    adbProcess.CreateNoWindow = true;
                    adbProcess.RedirectStandardOutput = true;
                    adbProcess.RedirectStandardError = true;
                    // With touch_fusion the hex goes as an argument to its mtp command; otherwise
                    // it is echoed into the command file under the sysfs device directory.
                    if (_device == "touch_fusion")
                    {
                        adbProcess.Arguments = "shell /vendor/bin/touch_fusion mtp " + strBuilder.ToString();
                    }
                    else
                    {
                        adbProcess.Arguments = "shell \"echo " + strBuilder.ToString() + " > " + _device + "command\"";
                    }

                    using (Process process = Process.Start(adbProcess))
                    {
                        // Any stdout by this point is taken as an error reply from the shell, and
                        // the command fails without waiting for a report.
                        Thread.Sleep(150);
                        using (var reader = process.StandardOutput)
                        {
                            if (reader != null && reader.Peek() > -1)
                            {
                                this._waitedReport = null;
                                return ret;
                            }
                        }

                        if (!process.WaitForExit(1000))
                        {
                            this._waitedReport = null;
                            return ret;
                        }

                        ret = 0;
                        // A 0 result up to here only means adb exited; whether the reply came is
                        // judged by the event.
                        if (this._waitedReport != null && this._waitedReportID != 0)
                        {
                            if (this._waitForReportEvent.WaitOne(timeout))
                            {
                                ret = 0;
                            }
                            else
                            {
                                ret = -1;
                            }
                        }

                        // The wait is over, so later reports are raised again and not copied.
                        this._waitedReport = null;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Clears a pending lost-connection signal and the init flag; BoardState is not changed.
        /// </summary>
        public void NotifyDeviceConnectFail()
        {
            this._lostConnectionEvent.Reset();
            this._bIsInitSuccess = false;
        }

        /// <summary>
        /// The version string is fixed per transport and given only once adb is reached (BridgeOK,
        /// Init or Ready); any other state gets an empty string.
        /// </summary>
        public string GetBridgeVersion()
        {
            string ret;

            lock (this)
            {
                if (this.BoardState == STATE.BridgeOK ||
                    this.BoardState == STATE.Init ||
                    this.BoardState == STATE.Ready)
                {
                    if (this.IsWiFi)
                    {
                        ret = "ADB WiFi Bridge 2.1.0";
                    }
                    else
                    {
                        ret = "ADB USB Bridge 2.1.0";
                    }
                }
                else
                {
                    ret = string.Empty;
                }
            }

            return ret;
        }

        public void Flash(int address, byte[] hex, int size)
        {
            /// Not supported feature.
            throw new NotImplementedException();
        }

        public ushort ReadCRC(int address, int size)
        {
            /// Not supported feature.
            throw new NotImplementedException();
        }

        public void Erase()
        {
            /// Not supported feature.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Power control goes through no device call here; -1 is always returned, as it is by
        /// DisableConnection.
        /// </summary>
        public int PowerChip(bool power)
        {
            int ret;
            ret = -1;
            return ret;
        }

        public int DisableConnection(bool disable)
        {
            int ret;
            ret = -1;
            return ret;
        }

        #endregion

        /// <summary>
        /// Native messages with exactly four '|'-separated fields are split. "ERROR|text|a|b" logs
        /// text as an error, and any other first field, as in "INFO|text|a|b", logs text, a and b
        /// as a timed message. Any other field count, such as plain text with no '|', is logged
        /// whole as an error.
        /// </summary>
        private void ErrorCallbackFunc(string errMsg)
        {
            lock (this._sync)
            {
                var msgs = errMsg.Split('|');
                if (msgs.Length == 4)
                {
                    if (msgs[0].ToUpper() == "ERROR")
                    {
                        Logger.AddError(msgs[1]);
                    }
                    else
                    {
                        Logger.AddMessage(Watch.Now, msgs[1], msgs[2], msgs[3]);
                    }
                }
                else
                {
                    Logger.AddError(errMsg);
                }
            }
        }

        /// <summary>
        /// Each pass waits up to 500 ms. A timeout gives WaitHandle.WaitTimeout, which matches none
        /// of 0 to 2. It then reconnects while the state is not Ready, or checks the read thread
        /// when Ready, so an unreached device is retried after every wait.
        /// </summary>
        private void ConnectionThreadFunc()
        {
            int index;

            while (true)
            {
                index = WaitHandle.WaitAny(this._waitHandles, 500);
                if (index == 0)
                {
                    this.BoardState = STATE.Disconnected;
                    break;
                }

                // Drops any Wi-Fi link and marks Disconnected so that the IsBoardConnected guard
                // in ConnectDevice lets it run, then reconnects at once.
                if (index == 1)
                {
                    /// Lost connection to hub
                    this.DisconnectDevice();
                    this.BoardState = STATE.Disconnected;
                    this.ConnectDevice();
                }
                else if (index == 2)
                {
                    // The reload event leads to CONNECTED_AND_IDLE and clears any pending lost and
                    // reload signals once a read thread runs; before any connect it disconnects.
                    this._bIsInitSuccess = this._readThread != null;
                    this.BoardState = STATE.Init;
                    if (this._bIsInitSuccess)
                    {
                        this._lostConnectionEvent.Reset();
                        this._reloadDeviceEvent.Reset();
                        this.BoardState = STATE.Ready;
                    }
                    else
                    {
                        this.DisconnectDevice();
                        this.BoardState = STATE.Disconnected;
                    }
                }
                else if (this._boardState != STATE.Ready)
                {
                    this.ConnectDevice();
                }
                else
                {
                    /// detect USB connection is lost
                    if (this._readThread.IsAlive == false)
                    {
                        this._bRootCmd = true;
                        Logger.AddError("USB lost connection");
                        this.BoardState = STATE.Disconnected;
                        this.ConnectDevice();
                    }
                }
            }

            // The final disconnect after the stop signal takes the same lock as command sending,
            // so it cannot overlap a SendCmd.
            lock (this)
            {
                this.DisconnectDevice();
            }
        }

        /// <summary>
        /// Runs one long-lived adb shell process, either touch_fusion mtp or a cat of the device's
        /// report file, and handles its stdout line by line. It stops when the stream ends, a line
        /// is malformed or an exception occurs; each of these ends the thread, which the connection
        /// thread then notices.
        /// </summary>
        private void ReadThreadFunc()
        {
            try
            {
                ProcessStartInfo adbProcess = new ProcessStartInfo(_adbExe);
                adbProcess.UseShellExecute = false;
                adbProcess.CreateNoWindow = true;
                adbProcess.RedirectStandardOutput = true;
                adbProcess.RedirectStandardError = true;
                if (_device == "touch_fusion")
                {
                    adbProcess.Arguments = "shell /vendor/bin/touch_fusion mtp";
                }
                else
                {
                    adbProcess.Arguments = "shell cat " + _device + "report";
                }

                using (Process process = Process.Start(adbProcess))
                {
                    using (StreamReader reader = process.StandardOutput)
                    {
                        string strLine;
                        while ((strLine = reader.ReadLine()) != null)
                        {
                            strLine = strLine.Trim();

                            if (strLine == "")
                            {
                                continue;
                            }

                            // A line containing ERROR in any letter case is logged and skipped,
                            // not parsed.
                            if (strLine.ToUpper().Contains("ERROR"))
                            {
                                Logger.AddError(strLine);
                                continue;
                            }

                            string trimLine;
                            // One trailing comma is dropped, so "0A1B0203," parses the same as
                            // "0A1B0203".
                            if (strLine.EndsWith(","))
                            {
                                trimLine = strLine.Substring(0, strLine.Length - 1);
                            }
                            else
                            {
                                trimLine = strLine;
                            }

                            /// check data length
                            if (trimLine.Length % 4 != 0)
                            {
                                // A length that is not made of whole 4-digit words ends the read
                                // loop and so the thread, which leads to a reconnect.
                                break;
                            }

                            // Each frame starts with the fixed bytes 0x0A, 0xDB, followed by the
                            // parsed words.
                            _frameData.Bytes.Clear();
                            _frameData.Bytes.Add(0x0a);
                            _frameData.Bytes.Add(0xdb);

                            /// adb cat data is big-endian, but Logger requires little-endian 
                            try
                            {
                                // Each 4-digit word is stored low byte first: "0A1B0203" gives
                                // 0x0A, 0xDB, 0x1B, 0x0A, 0x03, 0x02.
                                for (int i = 0; i < trimLine.Length; i += 4)
                                {
                                    _frameData.Bytes.Add(Convert.ToByte(trimLine.Substring(i + 2, 2), 16));
                                    _frameData.Bytes.Add(Convert.ToByte(trimLine.Substring(i, 2), 16));
                                }
                            }
                            catch
                            {
                                Logger.AddError("ADB invalid data: {0}", trimLine);
                                break;
                            }

                            // Bytes 2 and 3 hold the first word, so the report ID is that word's
                            // value: 0x1B + (0x0A << 8) = 0x0A1B in the example above.
                            int id = _frameData.Bytes[2] + (_frameData.Bytes[3] << 8);
                            // Read once into a local because SendCmd can null the field at any
                            // time on its own thread; the check and the copy then use the same
                            // list.
                            List<byte> waitedReport = this._waitedReport;
                            // While a SendCmd waits, an Ack or the requested ID goes to the caller
                            // instead of being raised. Any other frame is raised only in the Ready
                            // state and otherwise dropped.
                            if ((id == (int)MTPReportID.Ack || id == this._waitedReportID) && waitedReport != null)
                            {
                                waitedReport.Clear();
                                waitedReport.AddRange(this._frameData.Bytes);
                                this._waitForReportEvent.Set();
                            }
                            else if (this._boardState == STATE.Ready)
                            {
                                OnFrameReceived();
                            }

                            // A system status report arriving while no SendCmd waits signals
                            // reload, and the connection thread then moves the state through Init
                            // back to Ready.
                            if (Report.Int2ReportID(id) == MTPReportID.SystemStatus && waitedReport == null)
                            {
                                this._reloadDeviceEvent.Set();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures such as adb not starting are logged and end the thread, just as a
                // closed stream does.
                Logger.AddError("ReadData() failed: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Lists adb devices and returns how many count as candidates. Each attempt clears the
        /// list, so with retry above 1 the last attempt decides, and an empty result waits 200 ms
        /// first. Lines are kept unless empty or containing "List" or "daemon", and the word
        /// "device" is removed. So "abc123\tdevice" becomes "abc123", while "abc123\toffline" stays
        /// whole and is still counted.
        /// </summary>
        private int FindDevice(ProcessStartInfo adb, int retry = 1)
        {
            List<string> adbDevices = new List<string>();
            int cnt = 0;
            while (retry-- > 0)
            {
                adbDevices.Clear();
                adb.Arguments = "devices";
                using (Process process = Process.Start(adb))
                {
                    if (!process.WaitForExit(5000))
                    {
                        Logger.AddError("Call adb devices failed");
                        continue;
                    }

                    using (StreamReader reader = process.StandardOutput)
                    {
                        while (reader.Peek() > -1)
                        {
                            string strLine = reader.ReadLine();
                            if (!string.IsNullOrEmpty(strLine) && !strLine.Contains("List") && !strLine.Contains("daemon"))
                            {
                                adbDevices.Add(strLine.Replace("device", "").Trim());
                            }
                        }
                    }

                    if (adbDevices.Count == 0)
                    {
                        Thread.Sleep(200);
                        continue;
                    }
                }
            }

            // In USB mode, entries that look like ip:port (containing ':' and '.') are network
            // connections; each is disconnected after a 1 s pause and not counted. In Wi-Fi mode
            // they are counted with the rest, so a USB device plus the network one gives 2.
            foreach (string str in adbDevices)
            {
                if (str.Contains(':') && str.Contains('.') && (IsWiFi == false))
                {
                    adb.Arguments = string.Format("disconnect {0}", str);
                    using (Process process = Process.Start(adb))
                    {
                        process.WaitForExit(5000);
                    }
                    Thread.Sleep(1000);
                }
                else cnt++;
            }
            return cnt;
        }

        /// <summary>
        /// Returns whether the connect may go on. In Wi-Fi mode adbd is switched to TCP on _port,
        /// then ip:port is connected, and the first output line must contain "connected". If adb
        /// prints nothing, ReadLine gives null and Contains throws, which ConnectDevice catches and
        /// logs.
        /// </summary>
        private bool AdbConnect(ProcessStartInfo adb)
        {
            int devices = 0;
            bool ret = false;

            devices = this.FindDevice(adb);

            if (this._bRootCmd)
            {
                adb.Arguments = "root";
                using (Process process = Process.Start(adb))
                {
                    if (!process.WaitForExit(5000))
                    {
                        this._bRootCmd = false;
                        Logger.AddError("Call adb root failed");
                    }
                    else
                    {
                        using (StreamReader reader = process.StandardOutput)
                        {
                            string strLine = reader.ReadLine();
                            if (!string.IsNullOrEmpty(strLine) && strLine.Contains("cannot run as root"))
                            {
                                this._bRootCmd = false;
                            }
                        }
                    }
                }
            }

            if (this.IsWiFi)
            {
                adb.Arguments = string.Format("tcpip {0}", this._port);
                using (Process process = Process.Start(adb))
                {
                    if (!process.WaitForExit(5000))
                    {
                        Logger.AddError("Call adb {0} failed", adb.Arguments);
                        return false;
                    }
                    Thread.Sleep(1000);
                }

                adb.Arguments = string.Format("connect {0}:{1}", this._ip, this._port);
                using (Process process = Process.Start(adb))
                {
                    if (!process.WaitForExit(5000))
                    {
                        Logger.AddError("Call adb {0} failed", adb.Arguments);
                        return false;
                    }

                    using (StreamReader reader = process.StandardOutput)
                    {
                        string strLine = reader.ReadLine();
                        ret = strLine.Contains("connected");
                        if (!ret)
                        {
                            Logger.AddError("Adb connection failed: {0}", strLine);
                        }
                    }

                    // A count above 1 here means another device, such as one on USB, is listed
                    // too, so the user is told to unplug the cable and the connect fails.
                    if (devices > 1 && ret)
                    {
                        Support.ShowMessageBoxModal("Please disconnect the USB cable for Wi-Fi connection.");
                        return false;
                    }

                    return ret;
                }
            }

            // USB mode stops here only on more than one counted device; network entries were
            // already disconnected by FindDevice and not counted.
            if (devices > 1)
            {
                Support.ShowMessageBoxModal("Multiple device detected. Please only connect one device.");
                return false;
            }

            return true;
        }
        /// <summary>
        /// Does nothing while Init or Ready. One ProcessStartInfo is shared by every helper, and
        /// each overwrites Arguments before starting adb. AdbConnect success gives BridgeOK; if no
        /// target is found the state stays BridgeOK and the connection thread retries after its
        /// next wait. Exceptions are logged and leave the state as it was.
        /// </summary>
        private void ConnectDevice()
        {
            lock (this)
            {
                if (this.IsBoardConnected)
                {
                    return;
                }

                try
                {
                    ProcessStartInfo adb = new ProcessStartInfo(this._adbExe);
                    adb.UseShellExecute = false;
                    adb.CreateNoWindow = true;
                    adb.RedirectStandardOutput = true;
                    adb.RedirectStandardError = true;

                    /// Step 1. Find adb device
                    if (this.AdbConnect(adb))
                    {
                        this.BoardState = STATE.BridgeOK;
                    }
                    else
                    {
                        return;
                    }

                    /// Step 2. Find driver and device
                    string[] driverNames = { "maxim_sti" };
                    // The SPI driver maxim_sti means touch_fusion is used. Failing that, the I2C
                    // drivers give a sysfs device directory such as /sys/bus/i2c/devices/1-0048/,
                    // which later commands and reads append to.
                    this._device = this.FindDriverAndDevice(adb, "/sys/bus/spi/drivers/", driverNames);
                    if (string.IsNullOrEmpty(this._device))
                    {
                        driverNames = new string[] { "max11871", "max1187x" };
                        this._device = this.FindDriverAndDevice(adb, "/sys/bus/i2c/drivers/", driverNames);
                    }

                    if (string.IsNullOrEmpty(this._device))
                    {
                        /// Driver not found, may be using touch_fusion

                        this._device = this.CheckTouchFusionProcess(adb);
                    }

                    /// Step 3. Check driver status
                    if (!string.IsNullOrEmpty(this._device))
                    {
                        /// Step 1. Start read data thread
                        this._readThread = new Thread(ReadThreadFunc);
                        this._readThread.IsBackground = true;
                        // The reader starts before the state turns Ready, so replies to commands
                        // sent once Ready are already being read; the 100 ms pause gives its adb
                        // process time to start.
                        this._readThread.Start();
                        Thread.Sleep(100);   /// wait some time start ADB process

                        _bIsInitSuccess = true;

                        /// Step 2. Check connected device
                        this.BoardState = STATE.Init;
                        if (this._bIsInitSuccess)
                        {
                            // Signals raised during the connect, such as a system status report
                            // seen by the new reader, are cleared so they do not start the cycle
                            // again.
                            this._reloadDeviceEvent.Reset();
                            this._lostConnectionEvent.Reset();
                            this.BoardState = STATE.Ready;
                        }
                        else
                        {
                            this.DisconnectDevice();
                            this.BoardState = STATE.Disconnected;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.AddError("ADB connection failed: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Lists processes with "shell ps -p", waits 300 ms, then scans only the output available
        /// by then. Any line containing "/touch_fusion" selects the touch_fusion path; otherwise
        /// the result is empty.
        /// </summary>
        private string CheckTouchFusionProcess(ProcessStartInfo adb)
        {
            adb.Arguments = "shell ps -p";
            using (Process processId = Process.Start(adb))
            {
                Thread.Sleep(300);

                using (StreamReader reader = processId.StandardOutput)
                {
                    while (reader.Peek() > -1)
                    {
                        string strResult = reader.ReadLine();
                        if (strResult.Contains("/touch_fusion"))
                        {
                            return "touch_fusion";
                        }
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Tries each driver name in order with "shell ls". A "No such file or directory" line,
        /// empty output or a 5 s timeout moves to the next name. For maxim_sti any other first line
        /// returns "touch_fusion". For the others, the first token names a device under the devices
        /// tree, with a trailing slash: /sys/bus/i2c/drivers/ and "1-0048 bind" give
        /// /sys/bus/i2c/devices/1-0048/.
        /// </summary>
        private string FindDriverAndDevice(ProcessStartInfo adb, string path, string[] driverNames)
        {
            foreach (string driverName in driverNames)
            {
                adb.Arguments = "shell ls " + path + driverName;
                using (Process process = Process.Start(adb))
                {
                    if (!process.WaitForExit(5000))
                    {
                        Logger.AddError("Call adb shell ls {0}{1} failed", path, driverName);
                        continue;
                    }

                    using (StreamReader reader = process.StandardOutput)
                    {
                        while (reader.Peek() > -1)
                        {
                            string driverResult = reader.ReadLine();
                            if (driverResult.Contains("No such file or directory"))
                            {
                                break;
                            }

                            if (driverName == "maxim_sti")
                            {
                                return "touch_fusion";
                            }

                            string[] parts = driverResult.Split(new string[] { " ", "\t" }, 2, StringSplitOptions.RemoveEmptyEntries);
                            return string.Format("{0}{1}/", path.Replace("drivers", "devices"), parts[0]);
                        }
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Only Wi-Fi mode has anything to undo: adb disconnect of ip:port, waited on for up to 5
        /// s. USB mode leaves the link as it is, and any exception, such as adb failing to start,
        /// is ignored.
        /// </summary>
        private void DisconnectDevice()
        {
            lock (this)
            {
                try
                {
                    ProcessStartInfo adb = new ProcessStartInfo(this._adbExe);
                    adb.UseShellExecute = false;
                    adb.CreateNoWindow = true;
                    adb.RedirectStandardOutput = true;
                    adb.RedirectStandardError = true;

                    if (this.IsWiFi == true)
                    {
                        adb.Arguments = string.Format("disconnect {0}:{1}", this._ip, this._port);
                        using (Process process = Process.Start(adb))
                        {
                            process.WaitForExit(5000);
                        }
                    }
                }
                catch
                {
                }
            }
        }

        public bool CheckI2CBus()
        {
            /// Not supported feature.
            return false;
        }

        public int HardResetDevice(int reportID, List<byte> report)
        {
            ///< Not supported feature.
            int ret = -1;
            return ret;
        }

        public int InitTouchDLL(int ver, string cfgPath)
        {
            /// Not supported feature.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns -1 if the native TouchFusion load fails, else the compatibility result. The
        /// device config path is requested by command, so the board should already be Init or
        /// Ready; otherwise SendCmd fails and the default path is used and logged.
        /// </summary>
        public int InitTouchFusion(int ver, int encryption, ushort protocolVer, ushort parserVer, string cfgPath)
        {
            lock (this)
            {
                if (Max_LoadTouchFusion(ver, encryption, cfgPath /* TF cfg file */) == 0)
                {
                    this._deviceCfgPath = this.GetCfgFilePath();
                    if (string.IsNullOrEmpty(this._deviceCfgPath) == true)
                    {
                        this._deviceCfgPath = "/vendor/firmware/touch_fusion.cfg";
                        Logger.AddError("Failed to get configuration file path, use default path: {0}", this._deviceCfgPath);
                    }
                    return this.CheckTFCompatibility(protocolVer, parserVer);
                }
                return -1;
            }
        }

        /// <summary>
        /// The out and ref values are zeroed first, so on -1 the caller gets a null pointer and a
        /// length of 0. The device file is pulled to _cfgPath and parsed by the native loader, and
        /// the native config is then handed out.
        /// </summary>
        public int GetTFConfig(out IntPtr config, ref int len)
        {
            lock (this)
            {
                config = IntPtr.Zero;
                len = 0;
                if (this.PullCfgFile())
                {
                    if (Max_LoadTFConfig(_cfgPath) == 0)
                    {
                        Logger.AddMessage("Read {0}", this._deviceCfgPath);
                        return Max_GetTFConfig(out config, ref len);
                    }
                }
                return -1;
            }
        }

        /// <summary>
        /// Once the native call accepts the config, the local file at _cfgPath is pushed to
        /// _deviceCfgPath in one cmd session: adb root, remount, push, mount. Only a "failed to
        /// copy" line on stderr counts as failure. Otherwise command {0xC1, 0x00} is sent without
        /// waiting for a reply, its result is ignored, and 0 is returned.
        /// </summary>
        public int SetTFConfig(byte[] config, int len)
        {
            lock (this)
            {
                if (Max_SetTFConfig(config, len) == 0)
                {
                    using (Process process = new Process())
                    {
                        process.StartInfo.FileName = "cmd";
                        process.StartInfo.RedirectStandardInput = true;
                        process.StartInfo.UseShellExecute = false;
                        process.StartInfo.CreateNoWindow = true;
                        process.StartInfo.RedirectStandardOutput = true;
                        process.StartInfo.RedirectStandardError = true;
                        process.Start();

                        process.StandardInput.WriteLine(string.Format("\"{0}\" root", this._adbExe));
                        Thread.Sleep(100);
                        process.StandardInput.WriteLine(string.Format("\"{0}\" remount", this._adbExe));
                        process.StandardInput.WriteLine(string.Format("\"{2}\" push \"{0}\" \"{1}\"", this._cfgPath, this._deviceCfgPath, this._adbExe));
                        process.StandardInput.WriteLine(string.Format("\"{0}\" mount", this._adbExe));

                        using (StreamReader reader = process.StandardError)
                        {
                            while (reader.Peek() > -1)
                            {
                                string outStr = reader.ReadLine().ToLower();
                                if (outStr.Contains("failed to copy"))
                                {
                                    Logger.AddError("ADB: {0}", outStr);
                                    return -1;
                                }
                            }
                        }

                        Logger.AddMessage("Update {0} succeeded", this._deviceCfgPath);

                        List<byte> buffer = new List<byte>();
                        buffer.Add(0xc1);
                        buffer.Add(0x00);
                        this.SendCmd(buffer);

                        return 0;
                    }
                }
                return -1;
            }
        }

        /// <summary>
        /// Sends {0x84, 0x00, 0x00, 0x00}, written as "00840000", and waits for the CfgFilePath
        /// report. The first six reply bytes, the 0x0A 0xDB prefix, the report ID word and one more
        /// word, are dropped. The rest is decoded as UTF-8 up to the first NUL. Empty is returned
        /// for a reply of six bytes or fewer, on an exception, or when the text lacks ".cfg" in any
        /// letter case.
        /// </summary>
        private string GetCfgFilePath()
        {
            string path = string.Empty;
            try
            {
                List<byte> answer = new List<byte> { };

                List<byte> cmd = new List<byte> { 0x84, 0x00, 0x00, 0x00 };
                if (this.SendCmd(cmd, (int)MTPReportID.CfgFilePath, answer) == 0 && answer.Count > 6)
                {
                    answer.RemoveRange(0, 6);
                    path = Encoding.UTF8.GetString(answer.ToArray());
                    var idx = path.IndexOf('\0');
                    if (idx > 0)
                    {
                        path = path.Substring(0, idx);
                    }
                    // Quotes, &, |, <, >, ^, % and line breaks are rejected because the path is
                    // placed inside quoted cmd command lines by PullCfgFile and SetTFConfig.
                    if (!path.ToUpper().Contains(".CFG") || path.IndexOfAny(new char[] { '"', '&', '|', '<', '>', '^', '%', '\r', '\n' }) >= 0)
                        path = string.Empty;
                }
            }
            catch
            {
                path = string.Empty;
            }
            return path;
        }
        /// <summary>
        /// Accepts every version pair: the result is always 0.
        /// </summary>
        private int CheckTFCompatibility(ushort protocolVer, ushort paserVer)
        {
            return 0;
        }

        private bool PullCfgFile()
        {
            // Deleting first means a file found below was written by this pull; File.Delete does
            // nothing for a missing file, and the log folder was checked by the constructor.
            File.Delete(this._cfgPath);
            using (Process process = new Process())
            {
                process.StartInfo.FileName = "cmd";
                process.StartInfo.RedirectStandardInput = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.Start();

                process.StandardInput.WriteLine(string.Format("\"{2}\" pull \"{0}\" \"{1}\"", this._deviceCfgPath, this._cfgPath, this._adbExe));
            }

            // The file is polled every 500 ms. If it appears on any poll, the method returns true
            // after another 200 ms so the writer can finish; only after the last poll fails does
            // retry go below 0.
            int retry = 5;
            // Up to six checks run 500 ms apart, about 3 s in all, before the method gives up and
            // returns false.
            do
            {
                Thread.Sleep(500);
                if (File.Exists(this._cfgPath))
                {
                    break;
                }
            }
            while (retry-- > 0);

            if (retry >= 0)
            {
                Thread.Sleep(200);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The playback members do nothing on this bridge; their getters return 0 and an empty
        /// string.
        /// </summary>
        public void SetCurrentFrameIndex(int index)
        {
            /// Not implemented feature.
        }

        public void Play(uint speed)
        {
            /// Not implemented feature.
        }

        public int GetCurrentFrameIndex()
        {
            /// Not implemented feature.
            return 0;
        }

        public string GetCurrentFrameTimeStamp()
        {
            /// Not implemented feature.
            return string.Empty;
        }

        public void StopPlay()
        {
            /// Not implemented feature.
        }
    }
}
