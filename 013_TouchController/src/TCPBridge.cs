/*
 * Connects to a touch-controller board over TCP, either directly to a network address or through
 * adb port forwarding to a USB device on localhost, and exposes it through IBridge. A background
 * worker started by Start waits on three events (stop, connection lost, reload) and otherwise
 * polls every 50 ms, reconnecting while the board is not Ready. Each connection opens control and
 * data streams, wraps them in a CommunicationEngine, runs its handshake and starts streaming.
 * Frames come back through CommFrameReceived and are re-raised as FrameReceived, and a lost
 * connection sets the lost event to trigger another attempt. Command, config and adb methods lock
 * on the instance, the same lock ConnectDevice holds, so they never overlap a connection attempt.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Threading;
using System.Runtime.InteropServices;
using System.IO.Ports;
using System.IO;

using Shared;
using System.Diagnostics;
using tormeVan;


namespace TouchController
{
    public class TCPBridge : IBridge
    {
        private uint _boardID;
        private Thread _workerThread;
        /// <summary>
        /// The order matches the branches of ThreadFunc, and WaitAny returns the lowest signaled
        /// index, so a stop request wins over a pending reconnect or reload.
        /// </summary>
        private WaitHandle[] _waitHandles;
        private AutoResetEvent _stopEvent = null;
        private AutoResetEvent _lostConnectionEvent = null;
        private AutoResetEvent _reloadDeviceEvent = null;

        private STATE _boardState;
        /// <summary>
        /// Set true by each successful ConnectDevice, cleared by NotifyDeviceConnectFail, and
        /// recomputed from IsBoardConnected on a reload.
        /// </summary>
        private bool _bIsDeviecConnectSuccess;

        private bool _isWiFi;
        public bool IsWiFi
        {
            get { return _isWiFi; }
            set { _isWiFi = value; }

        }

        /// <summary>
        /// BoardID is copied from _boardID at construction, while that field still holds its
        /// default 0.
        /// </summary>
        private FrameEventArg _frameData;
        public event EventHandler<FrameEventArg> FrameReceived;

        private TouchEventArg _touchData;
        public event EventHandler<TouchEventArg> TouchReceived;
        
        public event EventHandler<StateChangeEventArg> StateChanged;
        public event EventHandler USBDisconnected;

        private TCPEngine _tcpConnection;
		/// <summary>
		/// Replaced on each successful connect and set to null by Stop; the command and config
		/// methods call it directly, so they need a live connection.
		/// </summary>
		public CommunicationEngine _commEngine;
        private System.IO.Stream _ctrlStream = null;
        private System.IO.Stream _dataStream = null;
        public string USBID { get; set; }

        /// <summary>
        /// Null or empty selects WiFi mode with a direct connect to the given ip; otherwise it is
        /// the adb executable used to forward ports to a USB device.
        /// </summary>
        private string _adbExe;

		
		#region Public Methods
        public TCPBridge(string ip, string dataPort, string ctrlPort, string adbExe)
        {
            _adbExe = adbExe;
            // Only a non-empty path is checked, because an empty one is allowed and means WiFi.
            if (!string.IsNullOrEmpty(_adbExe) && !File.Exists(adbExe))
            {
                throw new Exception(string.Format("unable to find {0}", adbExe));
            }

            _boardState = STATE.Unknown;
            _waitHandles = new WaitHandle[3];
            _stopEvent = new AutoResetEvent(false);
            // Created signaled so the worker's first WaitAny returns index 1 and connects
            // immediately after Start.
            _lostConnectionEvent = new AutoResetEvent(true);
            _reloadDeviceEvent = new AutoResetEvent(false);
            _waitHandles[0] = _stopEvent;
            _waitHandles[1] = _lostConnectionEvent;
            _waitHandles[2] = _reloadDeviceEvent;

            _frameData = new FrameEventArg()
            {
                Bytes = new List<byte>(),
                BoardID = _boardID
            };


            _tcpConnection = new TCPEngine();
            if (string.IsNullOrEmpty(_adbExe)) { // no adb.exe means not connected to USB device
                _tcpConnection.Address = ip;
                IsWiFi = true;
            } else {
                // In USB mode the connection goes to localhost, where ADBForward maps each port to
                // the same port on the device.
                _tcpConnection.Address = "127.0.0.1";
                IsWiFi = false;
            }
            _tcpConnection.ControlPort = ctrlPort;
            _tcpConnection.DataPort = dataPort;
        }

#region Properties
        public uint BoardID
        {
            get { return _boardID; }
        }

        public STATE BoardState {
            get {
                return _boardState;
            }
            private set {
                // Events fire only on a real change, so setting the same state twice raises
                // nothing, while ConnectDevice's Init then Ready raises two.
                if (_boardState != value) {
                    _boardState = value;
                    OnStateChanged();
                }
            }
        }

        public bool IsBoardConnected {
            get {
                return BoardState == STATE.Ready;
            }
        }

        /// <summary>
        /// Raised synchronously on whichever thread changed BoardState, usually the worker thread.
        /// </summary>
        private void OnStateChanged() {
            if (StateChanged != null) {
                StateChanged(this, new StateChangeEventArg(){
                    State = _boardState, 
                    BoardID = _boardID
                });
            }
        }
#endregion

        /// <summary>
        /// Frame Data received callback.
        /// </summary>
        void CommFrameReceived(object sender, FrameEventArgs e)
        {
            // One argument object is reused for every frame, so a handler that keeps the bytes
            // must copy them before returning.
            _frameData.Bytes.Clear();
            _frameData.Bytes.AddRange(e.Data);
            if (FrameReceived != null)
            {
                FrameReceived(this, _frameData);
            }
        }
        
        public void Start()
        {
            // The old thread is captured before Stop so it can still be joined after Stop's
            // one-second wait; joining is skipped when Start runs on that thread itself, such as
            // from a StateChanged handler, since a thread cannot finish while waiting on itself.
            Thread oldThread = _workerThread;
            Stop();
            if (oldThread != null && oldThread != Thread.CurrentThread)
            {
                oldThread.Join();
            }

            _workerThread = new Thread(ThreadFunc);
            _workerThread.IsBackground = true;
            if (null != _workerThread)
            {
                // Clears any stop signal the old worker did not consume, so the new worker does
                // not exit on its first wait.
                _stopEvent.Reset();
                _workerThread.Start();
            }
        }

        public void Stop()
        {
            if (_commEngine != null) {
                _commEngine.StopStream();
                _commEngine.Stop();
                _commEngine = null;
            }

            _stopEvent.Set();

            if (_workerThread != null && _workerThread.IsAlive)
            {
                // Waits at most one second; if the worker is still busy, Start waits for it
                // before the stop signal is cleared.
                _workerThread.Join(1000);
            }
        }

        public void Reconnect()
        {
            // Handled later by the worker, which returns the board to Ready only if it was Ready
            // already.
            _reloadDeviceEvent.Set();
        }
        


        public int InitTouchDLL(int ver, string cfgPath)
        {
            throw new NotSupportedException();
        }

        public int InitTouchFusion(int ver, int encryption, ushort protocolVer, ushort parserVer, string cfgPath)
        {
            throw new NotSupportedException();
        }
        
        public string SendMTPCmd(string cmd, int timeout)
        {
            lock (this)
            {
                return _commEngine.SendCommand(cmd, timeout);
            }
        }

        public int SendCmd(List<byte> cmd, int timeout)
        {
            return SendCmd(cmd, -1, null, timeout);
        }

        public int SendCmd(List<byte> cmd, int reportID, List<byte> report, int timeout)
        {
            int result = -1;
            lock (this)
            {
                // The first two bytes form a little-endian header, e.g. 0x00,0x0F gives 0x0F00, an
                // MTP command; cmd needs at least two bytes.
                int header = cmd[0] + (cmd[1] << 8);

                // Answered locally with a fixed 12-byte report whose bytes 2 and 3 are reportID's
                // low and high bytes, e.g. 0x0102 gives 0x02,0x01; report must be non-null here.
                if (header == 0x40)
                {
                    report.Add(0x00);
                    report.Add(0x00);
                    report.Add((byte)reportID);
                    report.Add((byte)(reportID >> 8));
                    report.Add(0x03);
                    report.Add(0x00);
                    report.Add(0x00);
                    report.Add(0x01);
                    report.Add(0x01);
                    report.Add(0x10);
                    report.Add(0x00);
                    report.Add(0x00);
                    result = 0;
                }
                if (header == 0x18 || header == 0x28)     //lock or no need reply
                {
                    result = 0;

                }
                // Only schedules a device reload; result stays -1.
                if (header == 0xe9)
                {
                    Reconnect();
                }

                if (header == 0xf00)        //MTP Command
                {
                    // The high byte is cleared so the engine receives 0x00,0x00 as the header.
                    cmd[1] = 0x00;
                    byte[] reply = _commEngine.SetStageMask(cmd.ToArray());
                    if (report != null && reply != null)
                    {
                        report.Clear();
                        report.AddRange(reply);
                    }
                    // The status is the Int32 read from reply bytes 4 to 7 in machine byte order,
                    // so reply needs at least 8 bytes.
                    result = BitConverter.ToInt32(reply, 4);

                }


            }
            return result;
        }


        public void NotifyDeviceConnectFail()
        {
            _bIsDeviecConnectSuccess = false;
        }

        public int HardResetDevice(int reportID, List<byte> report)
        {
            return 0;
        }
       

        public void Flash(int address, byte[] hex, int size)
        {
        }

        public ushort ReadCRC(int address, int size)
        {
            return 0;
        }

        public void Erase()
        {
        }

        public bool CheckI2CBus()
        {
            return false;
        }


        public string GetBridgeVersion()
        {
            lock (this)
            {
                return "TCP Bridge 1.0.0";
            }
        }

        public int PowerChip(bool power)
        {
            return -1;
        }

        /// <summary>
        /// Read by ConnectDevice; while false, every connection attempt returns without touching
        /// the streams.
        /// </summary>
        bool _enableReconnect = true;
        public int DisableConnection(bool disable)
        {
            lock (this)
            {
                if (disable)
                {
                    Logger.AddMessage("Disable connection...");
                    _enableReconnect = false;
                    // Wakes the worker, which marks the board Disconnected; ConnectDevice then
                    // does nothing until connection is enabled again, after which the 50 ms poll
                    // reconnects.
                    _lostConnectionEvent.Set();
                }
                else
                {
                    Logger.AddMessage("Enable connection...");
                    _enableReconnect = true;
                }
                return 0;
            }
        }
        
        /// <summary>
        /// The null checks make repeat calls no-ops; streams are closed before each attempt, on
        /// failure and when the worker exits.
        /// </summary>
        private void CloseStream()
        {
            if (_ctrlStream != null)
            {
                _ctrlStream.Close();
                _ctrlStream = null;
            }

            if (_dataStream != null)
            {
                _dataStream.Close();
                _dataStream = null;
            }
        }
		#endregion

		#region Private Methods
        private void ConnectDevice()
        {
            lock (this)
            {
                if (_enableReconnect)
                {
                    try
                    {
                        CloseStream();

                        // USB mode needs both ports forwarded before the connect to localhost can
                        // reach the device.
                        if (!IsWiFi) {
                            ADBForward(_tcpConnection.ControlPort);
                            ADBForward(_tcpConnection.DataPort);
                        }

                        if (_tcpConnection.Connect(out _ctrlStream, out _dataStream))
                        {
                            _commEngine = new CommunicationEngine(_ctrlStream, _dataStream);
                            // Subscribed before the handshake so a loss during it still signals
                            // the worker.
                            _commEngine.ConnectionLost += CommConnectionLost;
                            _commEngine.StartHandshake();

                            _bIsDeviecConnectSuccess = true;
                            BoardState = STATE.Init;
                            if (_bIsDeviecConnectSuccess)
                            {
                                // Signals raised during the attempt are cleared so the worker does
                                // not immediately reconnect or reload the new connection.
                                _reloadDeviceEvent.Reset();
                                _lostConnectionEvent.Reset();
                                BoardState = STATE.Ready;

                                _commEngine.FrameReceived += CommFrameReceived;
                                // Streaming is restarted after FrameReceived is hooked, so frames
                                // from here on reach CommFrameReceived.
                                _commEngine.StopStream();
                                _commEngine.StartStream();
                            }
                        }
                    }
                    catch (Exception)
                    {
                        CloseStream();
                        BoardState = STATE.Disconnected;
                    }
                    finally
                    {
                        // Also covers a Connect that returns false without throwing: the board is
                        // left Disconnected and the worker's next 50 ms timeout tries again.
                        if (!IsBoardConnected)
                        {
                            CloseStream();
                            BoardState = STATE.Disconnected;
                        }
                    }
                }
            }
        }

        public void ADBForward(string portString)
        {
            int port = 0;
            // Parsed only to reject non-numeric input; the string itself goes into the arguments,
            // e.g. "5000" gives forward tcp:5000 tcp:5000.
            if (!int.TryParse(portString, out port))
            {
                throw new Exception("Invalid port string");
            }

            ProcessStartInfo oProc = new ProcessStartInfo(_adbExe);
            oProc.UseShellExecute = false;
            oProc.CreateNoWindow = true;
            oProc.RedirectStandardOutput = true;
            oProc.RedirectStandardError = true;
            oProc.Arguments = "forward tcp:" + portString + " tcp:" + portString;

            using (Process p = Process.Start(oProc))
            {
                // A run longer than five seconds throws, which ConnectDevice turns into
                // Disconnected.
                if (!p.WaitForExit(5000))
                {
                    throw new Exception("ADB process fail");
                }

                using (StreamReader sr = p.StandardOutput)
                {
                    // Any first line on standard output is treated as an error message and thrown.
                    string s = sr.ReadLine();
                    if (!string.IsNullOrEmpty(s))
                    {
                        throw new Exception(s);
                    }
                }
            }
        }

        void CommConnectionLost(object sender, ConnectionLostEventArgs e)
        {
            // Wakes the worker, which marks the board Disconnected and reconnects.
            _lostConnectionEvent.Set();
        }
		#endregion
		
		#region Thread
        private void ThreadFunc()
        {
            while (true)
            {
                // Returns the signaled index, consuming that auto-reset event, or
                // WaitHandle.WaitTimeout after 50 ms, which falls through to the polling branch.
                int index = WaitHandle.WaitAny(_waitHandles, 50);

                if (index == 0)
                {
                    BoardState = STATE.Disconnected;
                    break;
                }
                else if (index == 1)
                {
                    BoardState = STATE.Disconnected;
                    ConnectDevice();
                }
                else if (index == 2) //Reload device
                {
                    // A reload does not reconnect: it only rechecks Ready and passes through Init,
                    // so a Ready board raises Init then Ready, and any other ends Disconnected for
                    // the polling branch to reconnect.
                    _bIsDeviecConnectSuccess = IsBoardConnected;
                    BoardState = STATE.Init;

                    if (_bIsDeviecConnectSuccess)
                    {
                        _lostConnectionEvent.Reset();
                        _reloadDeviceEvent.Reset();
                        BoardState = STATE.Ready;
                    }
                    else
                    {
                        BoardState = STATE.Disconnected;
                    }
                }
                else if (_boardState != STATE.Ready)
                {
                    ConnectDevice();
                }
            }
            CloseStream();
        }
		#endregion

        public string GetIP()
        {
            if (_tcpConnection != null) {
                return _tcpConnection.Address;
            }
            return string.Empty;
        }

        public string GetPort()
        {
            return string.Empty;
        }

        public string GetTCPDataPort()
        {
            if (_tcpConnection != null) {
                return _tcpConnection.DataPort;
            }
            return string.Empty;
        }

        public string GetTCPCtrlPort()
        {
            if (_tcpConnection != null) {
                return _tcpConnection.ControlPort;
            }
            return string.Empty;
        }
        
        public int GetTFConfig(out IntPtr config, ref int len)
        {
            lock (this)
            {
                // Outputs are zeroed first so each failure returns -1 with no buffer.
                config = IntPtr.Zero;
                len = 0;
                try
                {
                    byte[] configPtr = _commEngine.GetConfig();

                    // Marshal.SizeOf of a byte is 1, so len equals the array length; an empty
                    // array throws here and ends in -1.
                    len = Marshal.SizeOf(configPtr[0]) * configPtr.Length;
                    // The unmanaged buffer belongs to the caller, which must free it with
                    // Marshal.FreeHGlobal.
                    config = Marshal.AllocHGlobal(len);
                    Marshal.Copy(configPtr, 0, config, configPtr.Length);

                    return 0;
                }
                catch (Exception ex)
                {
                    Logger.AddError("Get config failed: {0}", ex.Message);
                }
                return -1;
            }
        }

        public int SetTFConfig(byte[] config, int len)
        {
            lock (this)
            {
                try
                {
                    _commEngine.SetConfig(config);
                    return 0;
                }
                catch (Exception ex)
                {
                    Logger.AddError("Set config failed: {0}", ex.Message);
                }
                finally
                {
                    // Runs on success and failure alike, so the worker re-evaluates the board
                    // after every config write.
                    Reconnect();
                }
                return -1;
            }
        }

        public int SendADBCmd(string cmd, ref string answer)
        {
            lock (this)
            {
                using (Process p = Process.Start(new ProcessStartInfo(_adbExe) { 
					UseShellExecute = false,
					CreateNoWindow = true,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					Arguments = cmd
				})) {
                    // Both pipes are drained asynchronously so a full pipe cannot stall adb before
                    // WaitForExit; standard error is read and discarded.
                    var output = p.StandardOutput.ReadToEndAsync();
                    p.StandardError.ReadToEndAsync();
                    if (!p.WaitForExit(5000)) {
                        // Kill can throw if adb exits in between; that is ignored and -1 is
                        // returned.
                        try { p.Kill(); } catch (Exception) { }
                        return -1;
                    }

                    using (StringReader sr = new StringReader(output.Result)) {
                        while (sr.Peek() > -1) {
                            string s = sr.ReadLine();
                            s = s.Trim();
                            if (s != "\r\n" && !string.IsNullOrEmpty(s)) {
                                // Lines are appended to whatever answer already holds, each
                                // trimmed and ending in CRLF, with blank lines dropped.
                                answer += s + "\r\n";
                            }
                        }
                    }
                }

                return 0;
            }
        }

        public void UpdateAdbExecutable(string path)
        {
            // Unlike the constructor, this does not check that the file exists; the next
            // ConnectDevice forwards ports with it.
            _adbExe = System.IO.Path.Combine(path, "adb.exe");
            IsWiFi = false;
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
	}
}
