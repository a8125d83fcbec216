#region Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

#endregion

#region

using Microsoft.Win32;
using Shared;

#endregion

namespace TouchController
{
	/// <summary>
	/// Most setting properties below read and write Properties.Settings.Default and call Save on
	/// every assignment, so each UI change is written to disk at once; the remaining state lives
	/// only in this instance.
	/// </summary>
	public class Device : Model
	{
		/// <summary>
		/// Raised by the worker thread for each decoded frame, and also on the caller's thread by
		/// the RawStage and TormeVanFrameType setters; OnFrameProcessed serialises all of them
		/// under one lock.
		/// </summary>
		public event EventHandler<DataFrame> FrameProcessed;
		public event EventHandler<TouchEventArg> TouchReceived;
		public event EventHandler DataTypeChanged;
		public event EventHandler<StateChangeEventArg> ChipStateChanged;
		public event EventHandler<ButtonEnableArgs> NumOfButtonChanged;
		/// <summary>
		/// Raised by SendMTPCmdAndWait once before and once after a runtime command, but only
		/// outside production mode or while sensor tuning is active.
		/// </summary>
		public event EventHandler<CommandLogEventArg> CmdLogEventHandler;
		public event EventHandler DataBridgePlayStarted;
		public event EventHandler<ToggleWindowEventArg> CloseToggleWindowEventHandler;
		/// <summary>
		/// Raised with null event args when a tormeVan bridge delivers an ITBBPanelRemoval report
		/// to the worker.
		/// </summary>
		public event EventHandler PanelRemoved;

		private User _currentUser;
		/// <summary>
		/// The setter refreshes the per-user frame permission flags through
		/// UpdateUserPermissionItems, which reads AlgoFrame and AFEFrame from the new user, so a
		/// null user throws there. For a ready Fp3x chip it then calls ReloadDevice, which blocks
		/// for up to 5 s waiting for the chip's Ready state.
		/// </summary>
		public User CurrentUser
		{
			get { return _currentUser; }
			set
			{
				_currentUser = value;
				OnPropertyChanged("CurrentUser");
				OnPropertyChanged("ShowEncryptionChoice");
				OnPropertyChanged("ShowWizardTab");
				OnPropertyChanged("ShowBinGeneratorButton");
				UpdateUserPermissionItems();

				if (IsDeviceReady && Support.IsFp3xID(ChipID))
				{
					ReloadDevice();
				}
			}
		}

		//Acknowledge the board connection status.Indicate whether the board is in the test mode
		private bool _inTesting;
		/// <summary>
		/// Also read by OnFrameProcessed: while true, frames are not forwarded to the Communicator
		/// server.
		/// </summary>
		public bool InTesting
		{
			get { return _inTesting; }
			set
			{
				if (_inTesting != value)
				{
					_inTesting = value;
					OnPropertyChanged("InTesting");
				}
			}
		}

		/// <summary>
		/// Raises the change notification on every assignment, including when the value does not
		/// change.
		/// </summary>
		private bool _inSensitivityTest;
		public bool InSensitivityTest
		{
			get { return _inSensitivityTest; }
			set
			{
				_inSensitivityTest = value;
				OnPropertyChanged("InSensitivityTest");
			}
		}

		/// <summary>
		/// Starts as None from the constructor; the class only stores it.
		/// </summary>
		public ToggleWindowID ToggleWindowID { get; set; }
        /// <summary>
        /// When true the constructor skips InitDevice, so the bridge, the data buffer and every
        /// AutoResetEvent stay null and nothing that touches them may be called.
        /// </summary>
        public bool IsFake { get; set; }

		#region Operating Mode
		/// <summary>
		/// Drive and Sense power modes report Raw even when DataMode is Tracking, because those
		/// modes produce image data. Example: DataMode Tracking with PowerMode Drive gives Raw;
		/// Tracking with PowerMode Active gives Tracking.
		/// </summary>
		public DataMode DataType
		{
			get
			{
				if (DataMode == DataMode.Raw || PowerMode == PowerMode.Drive || PowerMode == PowerMode.Sense)
					return DataMode.Raw;
				else
					return DataMode.Tracking;
			}
		}
		#endregion

		#region Bridge settings
        /// <summary>
        /// Persisted bridge selector. ReadBridgeType, IsPhone and UpdateBridge also compare it
        /// against raw integers 0 to 4. Changing it does not rebuild the bridge; UpdateBridge has
        /// to be called for that.
        /// </summary>
        public int BridgeType
		{
			get
			{
				return Properties.Settings.Default.BridgeType;
			}
			set
			{
				if (Properties.Settings.Default.BridgeType != value)
				{
					Properties.Settings.Default.BridgeType = value;
					Properties.Settings.Default.Save();
				}
			}
		}

        public bool TCPForward
        {
            get
            {
                return Properties.Settings.Default.TCPForward;
            }
            set
            {
                if (Properties.Settings.Default.TCPForward != value)
                {
                    Properties.Settings.Default.TCPForward = value;
                    Properties.Settings.Default.Save();
                }
            }
        }

        /// <summary>
        /// Only the MTP chip ID reports no drive mode; every other chip, including Unknown, reports
        /// true.
        /// </summary>
        public bool HasDriveMode
        {
            get
            {
                if (ChipID == ChipID.MTP)
                {
                    return false;
                }

                return true;
            }
        }
        /// <summary>
        /// Hidden for MTP chips and for NORVAVAN protocols; UpdateChipInfo raises its change
        /// notification whenever chip info changes.
        /// </summary>
        public bool ShowDriveModeButton
        {
            get 
            {
                if (ChipID == ChipID.MTP || IsNORVAVANProtocol)
                    return false;
                return true;
            }
        }
        public bool ShowSenseModeButton
        {
            get
            {
                if (IsNORVAVANProtocol)
                    return false;
                return true;
            }
        }
        /// <summary>
        /// Every bridge type other than 0 and 4 counts as a phone link. PowerOnChip uses this to
        /// reload the device instead of switching chip power through the bridge.
        /// </summary>
        public bool IsPhone
		{
			get
			{
				if (BridgeType == 0 || BridgeType == 4)
					return false;
				return true;
			}
		}
		/// <summary>
		/// Target address and, with Port, the port of the ADB WiFi bridge; UpdateBridge compares
		/// both against the live bridge to decide whether a rebuild is needed.
		/// </summary>
		public string IP
		{
			get { return Properties.Settings.Default.IP; }
			set { Properties.Settings.Default.IP = value; Properties.Settings.Default.Save(); }
		}
        public string TCPIP
        {
            get { return Properties.Settings.Default.TCPIP; }
            set { Properties.Settings.Default.TCPIP = value; Properties.Settings.Default.Save(); }
        }

		/// <summary>
		/// Null until InitDevice runs. UpdateBridge and OpenDataBridge replace it, always after
		/// calling StopBoard on the previous one so its handlers and worker are released first.
		/// </summary>
		private IBridge _bridge;
		/// <summary>
		/// Filled by Board_FrameReceived with each packet and its arrival time and drained by
		/// DataProcessFunction. A failed Put is logged as "Buffer Overflow". Several commands clear
		/// it to drop packets produced before a reset or mode change.
		/// </summary>
		private CircularListBuffer<byte> _dataBuffer;
		/// <summary>
		/// Runs DataProcessFunction. Created fresh by each StartProcessingThread and marked as
		/// background, so it never keeps the process alive on exit.
		/// </summary>
		private Thread _workerThread;
		/// <summary>
		/// Set after every Put. Because it auto-resets, several packets arriving between waits
		/// cause a single wake-up, which is why the worker drains the whole buffer each time it
		/// wakes.
		/// </summary>
		private AutoResetEvent _dataArrivedEvent;
		/// <summary>
		/// Checked at the top of each worker loop pass. StopBoard sets it and then waits for the
		/// thread; StartProcessingThread clears it.
		/// </summary>
		private bool _bStop;
		/// <summary>
		/// When true, SetStageMask always forces bit 0 into the stage mask before it trims the mask
		/// to two stages.
		/// </summary>
		public bool EnableBaselineFrame { get; set; }
        public string BridgeUSBID
        {
            get { return _bridge.USBID; }
        }

        /// <summary>
        /// Holds the last stage mask sent by SetStageMask, after trimming. EnableFrameType compares
        /// against it to skip resending a mask whose bits are already enabled.
        /// </summary>
        public uint AlgoFrameMask { get; set; }
        
        /// <summary>
        /// Bit mask from CheckChannelAvailability, one bit per processing stage that carried data
        /// in the latest decoded frame. The worker sets it back to 0 after 500 ms without packets.
        /// </summary>
        private int _dataChannelAvailability = 0;
        public int DataChannelAvailability
        {
            get { return _dataChannelAvailability; }
            set
            {
                if (_dataChannelAvailability != value)
                {
                    _dataChannelAvailability = value;
                    OnPropertyChanged("DataChannelAvailability");
                }
            }
        }

        public uint DebugAlgoFrameMask { get; set; }
		#endregion //Bridge settings

		#region Server Settings
		/// <summary>
		/// Turning this on restarts the Communicator client through ConnectServer, and turning it
		/// off stops it. The getter reads the stored setting each time, so IPCSeverMonitor's loop
		/// ends at its next pass after this becomes false.
		/// </summary>
		public bool EnableIPCServer
		{
			get { return Properties.Settings.Default.EnableIPCServer; }
			set
			{
				Properties.Settings.Default.EnableIPCServer = value;
				Properties.Settings.Default.Save();
				if (value == true)
				{
					ConnectServer();
				}
				else
				{
					DisconnectServer();
				}
			}
		}

		public bool SendProductionLogs
		{
			get { return Properties.Settings.Default.SendProductionLogs; }
			set { Properties.Settings.Default.SendProductionLogs = value; Properties.Settings.Default.Save(); }
		}

		public string ServerIP
		{
			get { return Properties.Settings.Default.ServerIP; }
			set { Properties.Settings.Default.ServerIP = value; Properties.Settings.Default.Save(); }
		}
		public UInt16 ServerPort
		{
			get { return Properties.Settings.Default.ServerPort; }
			set { Properties.Settings.Default.ServerPort = value; Properties.Settings.Default.Save(); }
		}


		#endregion

		#region MTP Command Settings
		/// <summary>
		/// Timeout that SendMTPCmdAndWait uses in place of the caller's value when the command
		/// contains one of the SpecialCmdString tokens.
		/// </summary>
		public int MTPRuntimeCmdTimeout
		{
			get { return Properties.Settings.Default.MTPRuntimeCmdTimeout; }
			set { Properties.Settings.Default.MTPRuntimeCmdTimeout = value; Properties.Settings.Default.Save(); }
		}
		/// <summary>
		/// Token list split on commas, spaces, tabs and newlines; each token is matched
		/// case-insensitively as a substring of the runtime command.
		/// </summary>
		public string SpecialCmdString
		{
			get { return Properties.Settings.Default.SpecialCmdString; }
			set { Properties.Settings.Default.SpecialCmdString = value; Properties.Settings.Default.Save(); }
		}
        #endregion //Command Settings

        #region File paths
		/// <summary>
		/// Full path of adb.exe from GetAdbExecutable, or an empty string when none was found.
		/// InitDevice relies on the empty case to avoid ADB-based bridges.
		/// </summary>
		public string AdbExe
        {
            get;
            set;
        }

        /// <summary>
        /// Port of the ADB WiFi bridge; together with IP it decides whether UpdateBridge keeps the
        /// existing ADB bridge.
        /// </summary>
        public string Port
        {
            get { return Properties.Settings.Default.Port; }
            set { Properties.Settings.Default.Port = value; Properties.Settings.Default.Save(); }
        }
        /// <summary>
        /// The data and control ports and TCPIP are all compared against the live TCPBridge in
        /// UpdateBridge; a difference in any of them rebuilds the bridge.
        /// </summary>
        public string TCPDataPort
        {
            get { return Properties.Settings.Default.TCPDataPort; }
            set { Properties.Settings.Default.TCPDataPort = value; Properties.Settings.Default.Save(); }
        }
        public string TCPCtrlPort
        {
            get { return Properties.Settings.Default.TCPCtrlPort; }
            set { Properties.Settings.Default.TCPCtrlPort = value; Properties.Settings.Default.Save(); }
        }

        /// <summary>
        /// Passed to InitTouchFusion when Board_StateChanged sets up a Touch Fusion chip.
        /// </summary>
        public string CfgPath
        {
            get;
            set;
        }

        /// <summary>
        /// Passed to every ADBBridge that InitDevice or UpdateBridge creates.
        /// </summary>
        public string LogPath
        {
            get;
            set;
        }

        /// <summary>
        /// Set from ProtocolSDTTP2.CfgFileName when an imager chip is set up on a tormeVan bridge,
        /// and cleared to empty by InitChipInfo.
        /// </summary>
        public string ITBBCfgFile
        {
            get;
            set;
        }
		#endregion

		#region Image Display
		public bool UseAutoScale
		{
			get { return Properties.Settings.Default.UseAutoScale; }
			set { Properties.Settings.Default.UseAutoScale = value; Properties.Settings.Default.Save(); OnPropertyChanged("UseAutoScale"); }
		}
		public int Raw3DScale
		{
			get { return Properties.Settings.Default.Raw3DScale; }
			set
			{
				// Values below 300 are raised to 300 before being stored; for example 250 is saved
				// as 300.
				if (value < 300)
				{
					value = 300;
				}
				Properties.Settings.Default.Raw3DScale = value;
				Properties.Settings.Default.Save();
				OnPropertyChanged("Raw3DScale");
			}
		}

		public int SNRSignalThreshold
		{
			get { return Properties.Settings.Default.SNRSignalThreshold; }
			set
			{
				// Zero or negative input is replaced by 50 rather than clamped; for example -5 and
				// 0 both store 50, while 7 stores 7.
				if (value <= 0)
				{
					value = 50;
				}
				Properties.Settings.Default.SNRSignalThreshold = value;
				Properties.Settings.Default.Save();
				OnPropertyChanged("SNRSignalThreshold");
			}
		}

		public int SNRSampleCount
		{
			get { return Properties.Settings.Default.SNRSampleCount; }
			set
			{
				// Values below 10 are raised to 10, so at least ten samples are always stored.
				if (value < 10)
				{
					value = 10;
				}
				Properties.Settings.Default.SNRSampleCount = value;
				Properties.Settings.Default.Save();
				OnPropertyChanged("SNRSampleCount");
			}
		}

		public bool UseMeshGraph
		{
			get { return Properties.Settings.Default.UseMeshGraph; }
			set
			{
				Properties.Settings.Default.UseMeshGraph = value;
				Properties.Settings.Default.Save();
				OnPropertyChanged("UseMeshGraph");
			}
		}

		/// <summary>
		/// Shares the UseMeshGraph setting with its value inverted, so it raises only the
		/// UseMeshGraph notification; bindings to either property re-read the same stored flag.
		/// </summary>
		public bool UseBarGraph
		{
			get { return !Properties.Settings.Default.UseMeshGraph; }
			set
			{
				Properties.Settings.Default.UseMeshGraph = !value;
				Properties.Settings.Default.Save();
				OnPropertyChanged("UseMeshGraph");
			}
		}

		/// <summary>
		/// Runtime copies of the heat-map range. HeatMapDynamicRangeSetting refreshes them from the
		/// stored settings each time it is read.
		/// </summary>
		public bool HeatMapDynamicRange { get; set; }
		public int HeatMapMax { get; set; }
		public int HeatMapMin { get; set; }
		public bool HeatMapDynamicRangeSetting
		{
			// The getter has side effects: it copies the stored max, min and dynamic-range flag
			// into the runtime properties and raises their change notifications before returning
			// the flag.
			get
			{
				HeatMapMax = HeatMapMaxSetting;
				HeatMapMin = HeatMapMinSetting;
				HeatMapDynamicRange = Properties.Settings.Default.HeatMapDynamicRange;
				OnPropertyChanged("HeatMapDynamicRange");
				OnPropertyChanged("HeatMapMax");
				OnPropertyChanged("HeatMapMin");
				return HeatMapDynamicRange;
			}
			set
			{
				HeatMapDynamicRange = value;
				Properties.Settings.Default.HeatMapDynamicRange = value;
				Properties.Settings.Default.Save();
				OnPropertyChanged("HeatMapDynamicRangeSetting");
			}
		}
		public int HeatMapMaxSetting
		{
			get { return Properties.Settings.Default.HeatMapMax; }
			set
			{
				// A new maximum is stored only when it is above the stored minimum; otherwise the
				// notifications still fire so the UI re-reads the stored value. HeatMapMax is
				// assigned from the getter before the store, so it holds the previous stored value
				// until HeatMapDynamicRangeSetting is read again, which the second notification
				// prompts. Example: with min 100, setting 50 is rejected and setting 600 is
				// stored.
				if (value > Properties.Settings.Default.HeatMapMin)
				{
					HeatMapMax = HeatMapMaxSetting;
					Properties.Settings.Default.HeatMapMax = value;
					Properties.Settings.Default.Save();
				}
				OnPropertyChanged("HeatMapMaxSetting");
				OnPropertyChanged("HeatMapDynamicRangeSetting");
			}
		}
		public int HeatMapMinSetting
		{
			get { return Properties.Settings.Default.HeatMapMin; }
			set
			{
				// Mirror of HeatMapMaxSetting: a new minimum is stored only when it is below the
				// stored maximum, and both notifications fire either way.
				if (value < Properties.Settings.Default.HeatMapMax)
				{
					HeatMapMin = HeatMapMinSetting;
					Properties.Settings.Default.HeatMapMin = value;
					Properties.Settings.Default.Save();
				}
				OnPropertyChanged("HeatMapMinSetting");
				OnPropertyChanged("HeatMapDynamicRangeSetting");
			}
		}
		/// <summary>
		/// Stored in settings as the integer value of the Origin enum and cast back on read.
		/// </summary>
		public Origin PanelOrigin
		{
			get { return (Origin)Properties.Settings.Default.PanelOrigin; }
			set
			{
				Properties.Settings.Default.PanelOrigin = (int)value;
				Properties.Settings.Default.Save();
				OnPropertyChanged("PanelOrigin");
			}
		}

		/// <summary>
		/// Under a NORVAVAN protocol the chip's TouchConfig.SwapXY decides the value, and the
		/// setter still writes the stored setting, which only takes effect again under other
		/// protocols.
		/// </summary>
		public bool IsSwapXY
		{
			get
			{
				if (IsNORVAVANProtocol)
				{
					return Configuration.TouchConfig.SwapXY;
				}

				return Properties.Settings.Default.IsSwapXY;
			}
			set
			{
				Properties.Settings.Default.IsSwapXY = value;
				Properties.Settings.Default.Save();
				OnPropertyChanged("IsSwapXY");
			}
		}
		#endregion

		/// <summary>
		/// Rebuilt by UpdateRowColMappingInfo. Each Seq lists the physical channel for every
		/// logical position, and each Order gives the rank of that channel among the sorted Seq;
		/// GetTouchFusionTestMatrix uses RxOrder to pick columns.
		/// </summary>
		public List<byte> TxOrder { get; set; }
		public List<byte> TxSeq { get; set; }
		public List<byte> RxOrder { get; set; }
		public List<byte> RxSeq { get; set; }

		public int DedicatedButtonRows { get; set; }
		public int DedicatedButtonCols { get; set; }
		public List<Channels> ExtendedColMappingSeq { get; set; }

		#region Sense Mode

        /// <summary>
        /// Reset to fixed defaults by InitDevice and by EnterDriveSenseMode when no keys are given;
        /// otherwise they keep the last keys passed to EnterDriveSenseMode.
        /// </summary>
        public uint SensePattern1 { get; set; }
        public uint SensePattern2 { get; set; }
		#endregion

		#region Button
		public List<int> ButtonRows { get; set; }
		public List<int> ButtonCols { get; set; }
		/// <summary>
		/// Counted by UpdateButtonInfo and set back to 0 when the chip disconnects.
		/// </summary>
		public int NumOfButtons { get; set; }
		#endregion

		#region Alravik Project
		private AlravikProject _alravikProject;
		/// <summary>
		/// Besides its own notification, a change refreshes PanelOrigin, IsSwapXY and
		/// ShowBinGeneratorButton. While this is null, EnterDriveSenseMode uses no calibration ID
		/// report and discards no raw frames, and a disconnect outside production mode replaces
		/// MemoryConfiguration.
		/// </summary>
		public AlravikProject AlravikProject
		{
			get { return _alravikProject; }
			set
			{
				if (_alravikProject != value)
				{
					_alravikProject = value;
					OnPropertyChanged("AlravikProject");
					OnPropertyChanged("PanelOrigin");
					OnPropertyChanged("IsSwapXY");
					OnPropertyChanged("ShowBinGeneratorButton");
				}
			}
		}
		#endregion

		/// <summary>
		/// Set true by the BridgeOK and Init states and by PowerOnChip(true). A disconnect state
		/// arriving while it is still true sets UsbUnexpectedDisconnectedEvent.
		/// </summary>
		private bool _isPowerOn;
		public bool IsPowerOn
		{
			get
			{
				return _isPowerOn;
			}
			set
			{
				if (_isPowerOn != value)
				{
					_isPowerOn = value;
					OnPropertyChanged("IsPowerOn");
				}
			}
		}
		private ushort _chipStatusReport;
        /// <summary>
        /// Board_FrameReceived fills it from bytes 6 and 7 of any status report, low byte first.
        /// SwitchPowerMode and ToggleResetPin clear it to 0 before sending, so a non-zero value
        /// afterwards came from a report received after the command.
        /// </summary>
        public ushort ChipStatusReport
        {
            get { return _chipStatusReport; }
            private set
            {
                _chipStatusReport = value;
            }
        }

        /// <summary>
        /// Written only by ReadChipSerialNumber, which sets it false for an empty or undecodable
        /// response or a serial whose date fields are out of range.
        /// </summary>
        public bool IsSystemInformationCorrect { get; set; }
        public string Serial { get; set; }
        public string SerialHex { get; set; }

        bool _inSensorTuning;
        /// <summary>
        /// While true, SendMTPCmdAndWait logs to CmdLogEventHandler even in production mode.
        /// </summary>
        public bool IsInSensorTuning
        {
            get { return _inSensorTuning; }
            set { _inSensorTuning = value; }
        }

        /// <summary>
        /// Used by SendMTPCmdAndWait, OnFrameProcessed and Board_StateChanged to suppress command
        /// logging, IPC forwarding, configuration reset and protocol recreation during production
        /// runs.
        /// </summary>
        private bool _inProductionMode;
        public bool IsInProductionMode
        {
            get { return _inProductionMode; }
            set
            {
                if (_inProductionMode != value)
                {
                    _inProductionMode = value;
                    OnPropertyChanged("IsInProductionMode");
                }
            }
        }
        /// <summary>
        /// Auto-reset events. HSyncTest and GSMTest reset both of them before starting; the worker
        /// sets one when the matching test report arrives, and callers wait on them.
        /// </summary>
        private AutoResetEvent _testPassEvent;
        public AutoResetEvent TestPassEvent
        {
            get { return _testPassEvent; }
        }
        private AutoResetEvent _testFailEvent;
        public AutoResetEvent TestFailEvent
        {
            get { return _testFailEvent; }
        }
        /// <summary>
        /// Set when a test starts and cleared by the worker after the first matching report, so
        /// each test start produces at most one pass or fail signal.
        /// </summary>
        bool IsTestingHSync { get; set; }
        bool IsTestingGSM { get; set; }

		/// <summary>
		/// Set by Board_StateChanged on the Ready state. ReloadDevice and Flash reset it before
		/// sending their command and then wait up to 5 s for it.
		/// </summary>
		private AutoResetEvent _systemReadyEvent;
		public AutoResetEvent SystemReadyEvent
		{
			get { return _systemReadyEvent; }
		}

        /// <summary>
        /// Set only when a disconnect-type state arrives while IsPowerOn is still true, so a
        /// disconnect that follows PowerOnChip(false) does not signal it.
        /// </summary>
        private AutoResetEvent _usbUnexpectedDisconnectedEvent;
        public AutoResetEvent UsbUnexpectedDisconnectedEvent
        {
            get { return _usbUnexpectedDisconnectedEvent; }
        }

        /// <summary>
        /// Set from the frame count of every decoded touch or raw frame, and cleared to null after
        /// 500 ms without packets unless a data file is being played.
        /// </summary>
        private string _frameCountString;
        public string FrameCountString
        {
            get { return _frameCountString; }
            set
            {
                if (_frameCountString != value)
                {
                    _frameCountString = value;
                    OnPropertyChanged("FrameCountString");
                }
            }
        }

        /// <summary>
        /// When non-zero, GetSensorTuningParams puts it in place of the chip's scan frequency.
        /// Every change of IsInWizardMode clears it to 0.
        /// </summary>
        public double FreqFromNoiseScan { get; set; }

        /// <summary>
        /// Besides clearing FreqFromNoiseScan, wizard mode stops HookFrameEvent and
        /// RestoreFrameEvent from disabling and re-enabling the bridge connection.
        /// </summary>
        private bool _isInWizardMode;
        public bool IsInWizardMode
        {
            get { return _isInWizardMode; }
            set
            {
                if (_isInWizardMode != value)
                {
                    _isInWizardMode = value;
                    FreqFromNoiseScan = 0;
                    OnPropertyChanged("IsInWizardMode");
                }
            }
        }

        /// <summary>
        /// Kept apart from the protocol's live Configuration. It starts as an empty ConfigSetBase,
        /// and a disconnect with no project loaded, outside production mode, replaces it with a new
        /// one.
        /// </summary>
        private IConfiguration _memoryConfiguration = new ConfigSetBase();
        /// <summary>
        /// Always the live configuration owned by the current Protocol; it changes whenever
        /// Board_StateChanged swaps the protocol.
        /// </summary>
        public IConfiguration Configuration
        {
            get
            {
				return Protocol.Configuration;
            }
        }

        public IConfiguration MemoryConfiguration
        {
            get
            {
                return _memoryConfiguration;
            }
            set
            {
                _memoryConfiguration = value;
            }
        }

        /// <summary>
        /// Read from MemoryConfiguration, not from the live protocol Configuration.
        /// </summary>
        public ProductionConfig ProductionConfig
        {
            get
            {
                return MemoryConfiguration.Production;
            }
        }

        int _wizardPageIndex = 0;
        public int WizardPageIndex
        {
            get { return _wizardPageIndex; }
            set
            {
                if (_wizardPageIndex != value)
                {
                    _wizardPageIndex = value;
                    OnPropertyChanged("WizardPageIndex");
                }
            }
        }

        /// <summary>
        /// NORVAVAN protocols show the runtime command UI only for internal or FAE users and read
        /// CurrentUser to decide, so a user must be set; every other protocol shows it.
        /// </summary>
        public bool ShowRuntimeCmdUI
        {
            get
            {
                if (IsNORVAVANProtocol)
                {
                    if (CurrentUser.IsInternalOrFAE)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }

                return true;
            }
        }

		/// <summary>
		/// While true, Board_StateChanged does not raise ChipStateChanged.
		/// </summary>
		bool _isProductionFullScreen;
		public bool IsProductionFullScreen
		{
			get { return _isProductionFullScreen; }
			set
			{
				if (_isProductionFullScreen != value)
				{
					_isProductionFullScreen = value;
					OnPropertyChanged("IsProductionFullScreen");
				}
			}
		}

        /// <summary>
        /// "?" is the value before any CRC is known; InitDevice and Flash put it back.
        /// </summary>
        string _configCrcValue = "?";
        public string ConfigCrcValue
        {
            get { return _configCrcValue; }
			set
			{
				if (_configCrcValue != value)
				{
					_configCrcValue = value;
					OnPropertyChanged("ConfigCrcValue");
				}
			}
        }

		public bool IsChangingFreqIndex { get; set; }
        int _selectedFreqIndex = -1;
        public int SelectedFreqIndex
        {
            get { return _selectedFreqIndex; }
            set
            {
                if (_selectedFreqIndex != value)
                {
                    _selectedFreqIndex = value;
                    OnPropertyChanged("SelectedFreqIndex");
                }
            }
        }

        /// <summary>
        /// Passes straight through to the live protocol configuration and raises no change
        /// notification.
        /// </summary>
        public int DefaultFreqIndex
        {
            get { return Configuration.DefaultFreqIndex; }
            set
            {
                Configuration.DefaultFreqIndex = value;
            }
        }

        private double _bufferUsage = 0;
        public double BufferUsage
        {
            get { return _bufferUsage; }
            set
            {
                if (_bufferUsage != value)
                {
                    _bufferUsage = value;
                    OnPropertyChanged("BufferUsage");
                }
            }
        }

        private DataMode _dataMode = DataMode.Tracking;
        public DataMode DataMode
        {
            get { return _dataMode; }
            // Sends the switch command through the protocol first and stores the new mode whatever
            // that call returns. Setting DataBridgeFrameIndex to -1 calls into the bridge, so a
            // bridge must exist; DataTypeChanged then fires for listeners.
            set
            {
                if (value == DataMode.Raw)
                {
                    SwitchToRaw();
                }
                else if (value == DataMode.Tracking)
                {
                    SwitchToTracking();
                }

                FramePerSecond = 0;
                _dataMode = value;
                DataBridgeFrameIndex = -1;

                OnDataTypeChanged();

                OnPropertyChanged("DataMode");
            }
        }

        //drive, sense, active, idle and sleep mode
        private PowerMode _powerMode = PowerMode.Sleep;
        /// <summary>
        /// Read-only from outside. SwitchPowerMode writes it before the command is sent, and
        /// decoded PowerMode reports, GetPowerMode, HardResetDevice callers and Board_StateChanged
        /// also overwrite it.
        /// </summary>
        public PowerMode PowerMode
        {
            get { return _powerMode; }
        }

        /// <summary>
        /// FPS bookkeeping for Board_FrameReceived: report counts within the current window, and
        /// the time that window started; the rate is recomputed once more than 1000 ms have passed.
        /// </summary>
        private int _fps = 0;
        int _touchReportCount = 0;
        int _rawReportCount = 0;
        DateTime _fpsRefreshTime;

        /// <summary>
        /// Any change pushes an empty raw frame through OnFrameProcessed so the display clears
        /// before frames of the new stage arrive.
        /// </summary>
        private int _rawStage = 3;
        public int RawStage
        {
            get { return _rawStage; }
            set
            {
                if (_rawStage != value)
                {
                    _rawStage = value;
                    OnPropertyChanged("RawStage");
                    DataFrame dataFrame = DataFrame.CreateEmptyRawDataFrame();
                    OnFrameProcessed(dataFrame);
                }
            }
        }

        public ProtocolVersion ProtocolVersion
        {
            get { return Protocol.Version; }
        }

        private ProtocolBase _protocol;
        /// <summary>
        /// Many properties read through this, including Configuration, ProtocolVersion and
        /// IsNORVAVANProtocol, so it must be non-null before they are used; InitChipInfo creates a
        /// generic ProtocolBase when none exists.
        /// </summary>
        public ProtocolBase Protocol
        {
            get { return _protocol; }
            set
            {
                if (_protocol != value)
                {
                    _protocol = value;
                    OnPropertyChanged("Protocol");
                    OnPropertyChanged("IsNORVAVANProtocol");
                }
            }
        }

		public bool IsFingerMode { get { return false; } }
		public bool IsGloveMode { get { return false; } }
		public bool IsStylusMode { get { return false; } }

		/// <summary>
		/// Only IsRotateFrame's notification is raised, because the panel width and height
		/// properties are refreshed through UpdateChipInfo.
		/// </summary>
		public bool IsLandscape
		{
			get { return Properties.Settings.Default.IsLandscape; }
			set
			{
				Properties.Settings.Default.IsLandscape = value;
                Properties.Settings.Default.Save();
				OnPropertyChanged("IsRotateFrame");
			}
		}

        public bool IsRotateFrame
        {
            get
            {
                if (IsNORVAVANProtocol)
                {
                    return Configuration.TouchConfig.SwapXY;
                }

                // Rotates when the longer sensor axis does not match the chosen orientation.
                // Example: landscape with 20 Tx and 12 Rx rotates, portrait with 12 Tx and 20 Rx
                // rotates, and equal counts never rotate.
                if (((IsLandscape == true) && (Configuration.TouchConfig.TxCount > Configuration.TouchConfig.RxCount))
                    || ((IsLandscape == false) && (Configuration.TouchConfig.TxCount < Configuration.TouchConfig.RxCount)))
                {
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// For non-NORVAVAN protocols, height is the larger resolution in portrait and the smaller in
        /// landscape; width is the opposite.
        /// </summary>
        public int DevicePanelHeight
        {
            get
            {
                if (IsNORVAVANProtocol)
                {
                    return Protocol.GetYResolution();
                }

                // Example for a non-NORVAVAN chip with X 1080 and Y 1920: portrait gives height
                // 1920, landscape gives height 1080.
                if (!IsLandscape)
                {
                    if (Protocol.GetXResolution() <= Protocol.GetYResolution())
                        return Protocol.GetYResolution();
                    else
                        return Protocol.GetXResolution();
                }
                else
                {
                    if (Protocol.GetXResolution() >= Protocol.GetYResolution())
                        return Protocol.GetYResolution();
                    else
                        return Protocol.GetXResolution();

                }
            }
        }

        public int DevicePanelWidth
        {
            get
            {
                if (IsNORVAVANProtocol)
                {
                    return Protocol.GetXResolution();
                }

                // Same example for width: X 1080 and Y 1920 give width 1080 in portrait and 1920
                // in landscape.
                if (!IsLandscape)
                {
                    if (Protocol.GetXResolution() >= Protocol.GetYResolution())
                        return Protocol.GetYResolution();
                    else
                        return Protocol.GetXResolution();
                }
                else
                {
                    if (Protocol.GetXResolution() <= Protocol.GetYResolution())
                        return Protocol.GetYResolution();
                    else
                        return Protocol.GetXResolution();

                }
            }
        }

        public int GetXResolution()
        {
            return Protocol.GetXResolution();
        }
        public int GetYResolution()
        {
            return Protocol.GetYResolution();
        }


		private bool _isColSeqIncrease = true;
        public bool IsColSeqIncrease
        {
            get
            {
                // For a known protocol the direction comes from the chip's Rx array: the first and
                // last channel numbers other than 255 are compared. Example: numbers 0 to 15 give
                // true, 15 to 0 give false, and no usable channels give true. Only an Unknown
                // protocol uses the backing field, and the setter ignores values once the protocol
                // is known.
                if (ProtocolVersion != ProtocolVersion.Unknown)
                {
                    List<int> _rxChannels = new List<int>();
                    foreach (Channels channel in Protocol.Configuration.TouchConfig.RxArray)
                    {
                        if (channel.Number != 255)
                            _rxChannels.Add((int)channel.Number);
                    }

                    int count = _rxChannels.Count;
                    if (count == 0)
                    {
                        return true;
                    }
                    return _rxChannels[0] < _rxChannels[count - 1];
                }
                return _isColSeqIncrease;
            }
            set
            {
                if (ProtocolVersion == ProtocolVersion.Unknown && _isColSeqIncrease != value)
                {
                    _isColSeqIncrease = value;
                }
            }
        }
        
        /// <summary>
        /// Fixed at 300 for every chip and protocol.
        /// </summary>
        public int FingerIconSizeFactor
		{
			get
			{
				return 300;
			}
		}

        string _statusString;
        public string StatusString
        {
            get
            {
                return _statusString;
            }
            set
            {
                if (_statusString != value)
                {
                    _statusString = value;
                    OnPropertyChanged("StatusString");
                }
            }
        }

		/// <summary>
		/// Report rate
		/// </summary>
        public int FramePerSecond
        {
            get
            {
                return _fps;
            }
            set
            {
                if (_fps != value)
                {
                    _fps = value;
                    OnPropertyChanged("FramePerSecond");
                }
            }
        }

        /// <summary>
        /// GetChipInfo writes this field directly through an out parameter, so no notification
        /// fires until UpdateChipInfo runs.
        /// </summary>
        FourLevelVersion _firmwareVersion;
        public FourLevelVersion FirmwareVersion
        {
            get
            {
                return _firmwareVersion;
            }
        }

        ChipID _chipID;
        public ChipID ChipID
        {
            get
            {
                return _chipID;
            }
            set
            {
                // Raises the change notification on every assignment; GetChipInfo callers that
                // write _chipID directly bypass it.
                _chipID = value;
                OnPropertyChanged("ChipID");
            }
        }

        public bool ShowWizardTab
        {
            get
            {
                // Hidden while a data file is being played and for users who are not advanced,
                // including when no user is set.
                return (!IsDataBridge) && (CurrentUser != null && CurrentUser.IsAdvancedUser);
            }
        }

        public bool ShowEncryptionChoice
        {
            get
            {
				// Always false, so the encryption choice is never offered.
				return false;
            }
        }

        /// <summary>
        /// InitDevice overwrites this default with AfterDisplayNoiseFilterFrame.
        /// </summary>
        TormeVanFrameType _tormeVanFrameType = TormeVanFrameType.BaselineOffFrame;
        public TormeVanFrameType TormeVanFrameType
        {
            get
            {
                return _tormeVanFrameType;
            }
            set
            {
                // Each assignment pushes a frame so the display changes at once: the stored idle
                // baseline image for IdleBaseline, otherwise an empty raw frame. OnFrameProcessed
                // ignores null, so IdleBaseline shows nothing new while no stock image has been
                // captured.
                _tormeVanFrameType = value;
                OnPropertyChanged("TormeVanFrameTypeText");
                
                if (_tormeVanFrameType == TormeVanFrameType.IdleBaseline)
                {
                    OnFrameProcessed(IdleBaselineStockImage);
                }
                else
                {
                    DataFrame emptyRawDataFrame = DataFrame.CreateEmptyRawDataFrame();
                    OnFrameProcessed(emptyRawDataFrame);
                }
            }
        }
        public string TormeVanFrameTypeText
        {
            get
            {
                switch (TormeVanFrameType)
                {
                    case TormeVanFrameType.BaselineOffFrame:
                        return "Raw Frame";
                    case TormeVanFrameType.BaselineFrame:
                        return "Baseline Frame";
                    case TormeVanFrameType.Hybrid:
                        return "Hybrid Frame";
                    case TormeVanFrameType.Noise:
                        return "Noise Frame";
                    case TormeVanFrameType.IdleBaseline:
                        return "Idle Baseline Frame";
                    case TormeVanFrameType.AfterBaselineFrame:
                        return "After Baseline Frame";
                    case TormeVanFrameType.AfterChargerNoiseFilterFrame:
                        return "After Charger Noise Filter Frame";
                    case TormeVanFrameType.AfterDisplayNoiseFilterFrame:
                        return "After Display Noise Filter Frame";
                    case TormeVanFrameType.AfterPalmRejectionFrame:
                        return "After Palm Rejection Frame";
                    case TormeVanFrameType.AfterWaterRejectionBlob:
                        return "After Water Rejection Blob";
                    case TormeVanFrameType.AfterWaterRejectionFrame:
                        return "After Water Rejection Frame";
                    case TormeVanFrameType.WaterMapImage:
                        return "Water Map Image";
                    case TormeVanFrameType.MultipleFrames:
                        return "Multiple Frames";
                    case TormeVanFrameType.IdleBaselineUpdate:
                        return "Idle Baseline Update Frame";
                    case TormeVanFrameType.Baseline2DDiffFrame:
                        return "Baseline 2D Diff Frame";
                }
                // Any frame type not listed above produces an empty label.
                return "";
            }
        }
        /// <summary>
        /// Captured by the worker from the latest frame that carried idle baseline data, with its
        /// raw data replaced by that baseline; cleared on disconnect.
        /// </summary>
        public DataFrame IdleBaselineStockImage { get; set; }

        public bool IsNORVAVANProtocol
        {
            get { return Protocol is ProtocolNORVAVAN; }
        }
        public bool IsFp3XChip
        {
            get
            {
                return Support.IsFp3xID(ChipID);
            }
        }
        public bool ShowFlashButton
        {
            get
            {
                // Flashing is offered for Fp3x chips and for Unknown chips, so a chip that failed
                // to identify can still be flashed.
                if (Support.IsFp3xID(ChipID))
                {
                    return true;
                }
                if (ChipID == ChipID.Unknown)
                {
                    return true;
                }

                return false;
            }
        }

        public bool ShowBinGeneratorButton
        {
            get
            {
                // Needs an advanced user and a loaded project whose chip is not an imager.
                return CurrentUser != null
                        && AlravikProject != null
                        && CurrentUser.IsAdvancedUser
						&& !Support.IsImagerID(AlravikProject.ChipID);
            }
        }

        string _chipRev;
        public string ChipRev
        {
            get { return _chipRev; }
            set { _chipRev = value; OnPropertyChanged("ChipRev"); }
        }

        public string FirmwareVersionString
        {
			get
			{
				if (IsNORVAVANProtocol)
				{
					// NORVAVAN chips show only chip ID and revision, since their firmware version
					// fields are not shown.
					return string.Format("{0} Rev{1}", ChipID, ChipRev);
				}

				// Example: chip ID X, revision "B", version 1.5 build 12 gives "X RevB: v1.05
				// Build 12"; the minor number is padded to two digits.
				return string.Format("{0} Rev{1}: v{2}.{3:D2} Build {4}", ChipID, ChipRev,
									 FirmwareVersion.Major, FirmwareVersion.Minor, FirmwareVersion.Build);
			}
        }

        public string ProtocolAndBuildNumberString
        {
			get { return string.Format("Protocol {0}", FirmwareVersion.Protocol); }
        }

        public string FirmwareVersionAndProtocolString
        {
            get
            {
				if (IsNORVAVANProtocol)
				{
					return string.Empty;
				}

				// A negative build number drops the build part. Example: version 1.5 with build -1
				// and protocol 4 gives "v1.05 P4", with build 12 gives "v1.05 Build 12, P4".
				if (_firmwareVersion.Build >= 0)
				{
					return string.Format("v{0}.{1:D2} Build {2}, P{3}", FirmwareVersion.Major, FirmwareVersion.Minor, FirmwareVersion.Build, FirmwareVersion.Protocol);
				}
				return string.Format("v{0}.{1:D2} P{2}", FirmwareVersion.Major, FirmwareVersion.Minor, FirmwareVersion.Protocol);
            }
        }

        /// <summary>
        /// Used to indicate that the development runtime UI is not be supported.
        /// Application is only in production mode.
        /// </summary>
        public bool IsProductionModeOnly { get; set; }

        bool _isDeviceReady = false;
        /// <summary>
        /// Becomes true at the end of a successful Init state and false on every disconnect-type
        /// state; CurrentUser and GetSensorTuningParams check it before talking to the chip.
        /// </summary>
        public bool IsDeviceReady
        {
            get
            {
                return _isDeviceReady;
            }
            set
            {
                if (_isDeviceReady != value)
                {
                    _isDeviceReady = value;
                    OnPropertyChanged("IsDeviceReady");
                }
            }
        }

        /// <summary>
        /// Set by BridgeOK and Init states, cleared by disconnect states and by the bridge's
        /// USBDisconnected event.
        /// </summary>
        bool _isBridgeConnected = false;//USB connection to bridge board
        public bool IsBridgeConnected
        {
            get
            {
                return _isBridgeConnected;
            }
            set
            {
                if (_isBridgeConnected != value)
                {
                    _isBridgeConnected = value;
                    OnPropertyChanged("IsBridgeConnected");
                }
            }
        }

        public bool IsDataBridge
        {
            get
            {
                // True only while the bridge is the DataBridge created by OpenDataBridge; the type
                // test is false when no bridge exists.
                return _bridge is DataBridge;
            }
        }

        public bool IsMaxBridge
        {
            get
            {
                // This and the next three checks are case-sensitive substring tests on
                // BridgeVersionString. GetBirdgeVersion renames some tormeVan bridges to "MCU
                // Board", which turns IsTormeVanBridge false and IsMCUBridge true.
                if (!string.IsNullOrEmpty(BridgeVersionString))
                {
                    return BridgeVersionString.Contains("MaxBridge");
                }

                return false;
            }
        }

        public bool IsTormeVanBridge
        {
            get
            {
                if (!string.IsNullOrEmpty(BridgeVersionString))
                {
                    return BridgeVersionString.Contains("tormeVan");
                }

                return false;
            }
        }

        public bool IsTCPBridge
        {
            get
            {
                if (!string.IsNullOrEmpty(BridgeVersionString))
                {
                    return BridgeVersionString.Contains("TCP");
                }

                return false;
            }
        }

        public bool IsMCUBridge
        {
            get
            {
                if (!string.IsNullOrEmpty(BridgeVersionString))
                {
                    return BridgeVersionString.Contains("MCU");
                }

                return false;
            }
        }

        /// <summary>
        /// Starts true; DataBridge_StateChanged flips it on Play and StopPlay and raises the change
        /// for IsDataBridgeRunning as well.
        /// </summary>
        bool _isDataBridgeStopped = true;
        public bool IsDataBridgeStopped
        {
            get
            {
                return _isDataBridgeStopped;
            }
            set
            {
                if (_isDataBridgeStopped != value)
                {
                    _isDataBridgeStopped = value;
                    OnPropertyChanged("IsDataBridgeStopped");
                    OnPropertyChanged("IsDataBridgeRunning");
                }
            }
        }
        public bool IsDataBridgeRunning
        {
            get
            {
                return !IsDataBridgeStopped;
            }
        }

        /// <summary>
        /// Used to indicate total frame counts loaded in data file
        /// </summary>
        public int MaxFrameIndexInDataFile { get; set; }
        /// <summary>
        /// Number of time stamps read from the last data file; MaxFrameIndexInDataFile is one less.
        /// </summary>
        public int TotalFramesInDataFile { get; set; }

        public double DataBridgeFrameIndex
        {
            get
            {
                // Exposed as double for binding; the setter truncates the value to int before
                // handing it to the bridge.
                return _bridge.GetCurrentFrameIndex();
            }
            set
            {
                _bridge.SetCurrentFrameIndex((int)value);
            }
        }
        public string DataBridgeFrameTimeStamp
        {
            get
            {
                return _bridge.GetCurrentFrameTimeStamp();
            }
        }

        /// <summary>
        /// Read from the bridge on BridgeOK and Init states and by GetBirdgeVersion; for a data
        /// file it is used by the worker to detect a .PKT file.
        /// </summary>
        string _bridgeVersionString;
        public string BridgeVersionString
        {
            get
            {
                return _bridgeVersionString;
            }
            set
            {
                if (_bridgeVersionString != value)
                {
                    _bridgeVersionString = value;
                    OnPropertyChanged("BridgeVersionString");
                }
            }
        }

        string _frequencyString;
        public string FrequencyString
        {
            get
            {
                return _frequencyString;
            }
            set
            {
                if (_frequencyString != value)
                {
                    _frequencyString = value;
                    OnPropertyChanged("FrequencyString");
                }
            }
        }

        string _powerModeString;
        public string PowerModeString
        {
            get
            {
                return _powerModeString;
            }
            set
            {
                if (_powerModeString != value)
                {
                    _powerModeString = value;
                    OnPropertyChanged("PowerModeString");
                }
            }
        }

        /// <summary>
        /// With an Unknown chip on a live bridge, this makes the worker decode packets with the MTP
        /// decoder, and Board_FrameReceived count every packet as raw once a valid MTP frame has
        /// been seen.
        /// </summary>
        public bool UseMTPProtocol
        {
			get { return Properties.Settings.Default.UseMTPProtocol; }
			set { Properties.Settings.Default.UseMTPProtocol = value; Properties.Settings.Default.Save(); OnPropertyChanged("UseMTPProtocol"); }
		}

        #region Construction

        public Device(string adbPath, string cfgPath, string logPath, bool fake = false)
        {
			// AdbExe must be resolved first, because InitDevice decides from it whether ADB-based
			// bridges are possible.
			AdbExe = GetAdbExecutable(adbPath);
            CfgPath = cfgPath;
            LogPath = logPath;
            IsFake = fake;
			ToggleWindowID = ToggleWindowID.None;

            // The bridgeType.cfg file next to the executable overrides the stored BridgeType
            // before any bridge is built.
            ReadBridgeType();

            // InitDevice builds the bridge but does not start it; the caller must call StartBoard
            // afterwards.
            if (!IsFake)
            {
                InitDevice();
            }
        }

		/// <summary>
		/// Returns a full path to adb.exe or an empty string; any exception during the search also
		/// ends with the value found so far.
		/// </summary>
		public string GetAdbExecutable(string adbPath)
		{
			var adbex = string.Empty;

			try
			{
				if (String.IsNullOrEmpty(adbPath))
				{
					// With no path given, the first PATH entry containing adb.exe wins and is
					// returned at once; then an adb folder next to the entry assembly, then one
					// under the current directory, are tried.
					string[] dirs = Environment.GetEnvironmentVariable("PATH").Split(';');
					// search the PATH environment variable
					foreach (string d in dirs)
					{
						if (File.Exists(Path.Combine(d, "adb.exe")))
						{
							return Path.Combine(d, "adb.exe");
						}
					}

					//check the default installation path

					if (File.Exists(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\adb\\adb.exe"))
					{
						adbex = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\adb\\adb.exe";
					}

					else if (File.Exists(Directory.GetCurrentDirectory() + "\\adb\\adb.exe"))
					{
						adbex = Directory.GetCurrentDirectory() + "\\adb\\adb.exe";
					}
				}
				else if (File.Exists(adbPath + "\\adb.exe"))
				{
					// An explicit path is only checked for adb.exe directly inside it. Example:
					// "C:\tools" yields "C:\tools\adb.exe" if that file exists, otherwise an empty
					// string.
					adbex = adbPath + "\\adb.exe";
				}
			}
			catch
			{
			}

			return adbex;
		}

		/// <summary>
		/// Assumes the bridge already exists; UpdateBridge copies this ID to every replacement
		/// bridge.
		/// </summary>
		public void SetBridgeUSBID(string id)
		{
			_bridge.USBID = id;
		}
		#endregion //constructions

		/// <summary>
		/// Builds the bridge from BridgeType. Without adb, ADB types and forwarded TCP fall back to
		/// the tormeVan bridge. If construction fails, BridgeType is set back to MaxBridge and
		/// the exception is rethrown.
		/// </summary>
		private void InitDevice()
		{
			try
			{
				if (string.IsNullOrEmpty(AdbExe))
				{
					// The fallback also saves the new BridgeType, since the setter persists it.
					if (BridgeType == (int)BridgeID.ADBUSB || BridgeType == (int)BridgeID.ADBWIFI || (TCPForward == true && BridgeType == (int)BridgeID.TCP))
					{
						BridgeType = (int)BridgeID.TormeVan;
					}
				}

				if (BridgeType == (int)BridgeID.MAXBRIDGE)
				{
					// The tormeVan bridge is the same MaxBridge class built with the same numeric
					// arguments and its last argument true.
					_bridge = new MaxBridge(0, 0, 72, 400, false);

					StatusString = "MaxBridge Disconnected";
				}
				else if (BridgeType == (int)BridgeID.ADBUSB)
				{
					_bridge = new ADBBridge(AdbExe, LogPath);
					StatusString = "ADB USB Disconnected";
				}
				else if (BridgeType == (int)BridgeID.ADBWIFI)
				{
					_bridge = new ADBBridge(AdbExe, LogPath, IP, Port);
					StatusString = "ADB WiFi Disconnected";
				}
				else if (BridgeType == (int)BridgeID.TormeVan)
				{
					_bridge = new MaxBridge(0, 0, 72, 400, true);
					StatusString = "tormeVan Bridge Disconnected";
				}
                else
				{
                    // Any other BridgeType, including 3 and unrecognised values, builds a TCP
                    // bridge; forwarding passes the adb path so the bridge can use adb.
                    if (TCPForward == true)
                    {
                        _bridge = new TCPBridge(TCPIP, TCPDataPort, TCPCtrlPort, AdbExe);
                    }
                    else
                    {
                        _bridge = new TCPBridge(TCPIP, TCPDataPort, TCPCtrlPort, null);
                    }

					StatusString = "TCP Disconnected";
				}

				// Resets the named-pipe state so a later monitor loop starts by waiting for a new
				// client.
				_ipcState = IPCState.Disconnected;

                if (EnableIPCServer)
					ConnectServer();
				else
					DisconnectServer();

                // Guarantees a Protocol exists before any packet can be decoded.
                InitChipInfo();

                // The buffer and events are created after the bridge and before any StartBoard
                // call, since Board_FrameReceived and the worker use them at once.
                _dataBuffer = new CircularListBuffer<byte>(4096);
                _dataArrivedEvent = new AutoResetEvent(false);
                _systemReadyEvent = new AutoResetEvent(false);
                _usbUnexpectedDisconnectedEvent = new AutoResetEvent(false);
                _testPassEvent = new AutoResetEvent(false);
                _testFailEvent = new AutoResetEvent(false);
                _dataMode = DataMode.Tracking;
                _fpsRefreshTime = Watch.Now;
                _isDeviceReady = false;
                _configCrcValue = "?";
                _isColSeqIncrease = true;

				// Default sense keys; EnterDriveSenseMode restores the same values when called
				// without keys.
				SensePattern1 = 178916010;
				SensePattern2 = 89458005;

				_tormeVanFrameType = TormeVanFrameType.AfterDisplayNoiseFilterFrame;
            }
			catch (Exception exp)
			{
				Support.ShowErrorMessageBox(string.Format("tormeVan Studio failed to initialize the device: {0}.", exp.Message));
				//if we fail to initialize a device, set the device type back to the max bridge, and display the runtime status bar
				BridgeType = (int)BridgeID.MAXBRIDGE;
				// The exception leaves the constructor, so the caller gets no Device; the saved
				// MaxBridge type is what the next start will use.
				throw exp;
			}
        }

        /// <summary>
        /// The first non-empty line decides, compared case-insensitively after trimming. Example:
        /// "adb wifi" sets 2 and "ITBB" sets 4. Unrecognised lines are skipped so the next line is
        /// tried; a missing file or a read error leaves the stored BridgeType.
        /// </summary>
        void ReadBridgeType()
        {
            try
            {
                string path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                string cfgfile = Path.Combine(path, "bridgeType.cfg");
                if (File.Exists(cfgfile))
                {
                    using (StreamReader sr = new StreamReader(cfgfile))
                    {
                        string line;
                        while ((line = sr.ReadLine()) != null)
                        {
                            line = line.Trim().Trim(Environment.NewLine.ToCharArray());
                            if (!string.IsNullOrEmpty(line))
                            {
                                switch (line.ToUpper())
                                {
                                    case "MAXBRIDGE":
                                        BridgeType = 0;
                                        return;
                                    case "ARDUINO":
								    case "TORMEVAN":
                                    case "TORMEVANBRIDGE":
                                    case "ITBB":
                                        BridgeType = 4;
                                        return;
                                    case "ADB":
                                        BridgeType = 1;
                                        return;
                                    case "ADB WIFI":
                                        BridgeType = 2;
                                        return;
                                    case "TCP":
                                        BridgeType = 3;
                                        return;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }
        #region Chip info
        /// <summary>
        /// Reset chip info to unknown when USB is disconnected.
        /// </summary>
        public void InitChipInfo()
        {
            // An existing protocol is kept, so after a disconnect the last protocol stays until
            // Init chooses again; only chip identity, strings and the MTP flag are reset.
            if (Protocol == null)
                Protocol = new ProtocolBase(this);

            _firmwareVersion = new FourLevelVersion();
            ChipID = ChipID.Unknown;
            ChipRev = "Unknown";
            FrequencyString = string.Empty;
            PowerModeString = string.Empty;

            // Placeholder serials shown until ReadChipSerialNumber decodes a real one.
            Serial = "FF-FF-FF-FF-FF-FFFFF";
            SerialHex = "FF-FF-FF-FF-FF-FFFFF";

            _validMTPFrame = false;

            ITBBCfgFile = string.Empty;
        }

		/// <summary>
		/// The bridge receives the folder path given here, not the resolved executable, and only
		/// when TCP forwarding is on.
		/// </summary>
		public void UpdateAdbExecutable(string path)
		{
			AdbExe = GetAdbExecutable(path);
			if (TCPForward)
			{
				_bridge.UpdateAdbExecutable(path);
			}
		}
		#endregion //Chip info

        #region ipc 
        /// <summary>
        /// Named-pipe server created and recycled by IPCSeverMonitor; OnFrameProcessed writes touch
        /// data to it while a client is connected.
        /// </summary>
        private NamedPipeServerStream _ipcServer;
        private Thread _ipcThread;
        private IPCState _ipcState;
        /// <summary>
        /// Fixed 60-byte touch record buffer, created on the first pipe write and reused for every
        /// frame after.
        /// </summary>
        private byte[] _ipcBuffer;
        /// <summary>
        /// Client for the remote server at ServerIP and ServerPort, separate from the named pipe;
        /// OnFrameProcessed sends touch and raw frames through it.
        /// </summary>
        private Communicator _ipcComm;

        /// <summary>
        /// Completes the asynchronous wait started by IPCSeverMonitor and marks the pipe Connected.
        /// Exceptions, such as from a pipe that was closed meanwhile, are swallowed and leave the
        /// state as Connecting.
        /// </summary>
        public void IPCConnectionCallback(IAsyncResult ar)
        {
            try
            {
                if (_ipcServer != null)
                {
                    _ipcServer.EndWaitForConnection(ar);

                    if (ar.IsCompleted)
                    {
                        _ipcState = IPCState.Connected;

                        Logger.AddMessage("IPC client connected");
                    }
                }
            }
            catch
            {
            }
        }
		/// <summary>
		/// false only closes the pipe and leaves the monitor thread running; true starts the
		/// monitor only when it is not already alive.
		/// </summary>
		private void StartIPCServer(bool start)
		{
			if (start == false)
			{
				if (_ipcServer != null)
				{
					_ipcServer.Close();
				}
				return;
			}

			if (_ipcThread == null || !_ipcThread.IsAlive)
			{
				_ipcThread = new Thread(IPCSeverMonitor) {IsBackground = true};
				_ipcThread.Start();
			}
		}

        public void DisconnectServer()
        {
			if (_ipcComm != null)
				_ipcComm.Stop();
        }
        /// <summary>
        /// Any earlier client is stopped before a new one is created and started; exceptions are
        /// swallowed, so a failed start leaves no running client.
        /// </summary>
        public void ConnectServer()
        {
			try
			{
				DisconnectServer();
				_ipcComm = new Communicator(ServerIP, ServerPort);
				_ipcComm.ServerConnectionChanged += new EventHandler(OnServerConnected);
				_ipcComm.Start();
			}
			catch
			{
			}
		}

        /// <summary>
        /// Logs the new connection state with the configured server address and port.
        /// </summary>
        void OnServerConnected(object sender, EventArgs e)
        {
            string endpoint = string.Empty;
            if (_ipcComm.IsConnected)
                endpoint = string.Format("Conncected to server {0}:{1}", ServerIP, ServerPort);
            else
                endpoint = string.Format("Disconncected to server {0}:{1}", ServerIP, ServerPort);
            Logger.AddMessage(endpoint);
        }

        /// <summary>
        /// Abort makes the monitor leave its loop through ThreadAbortException, and its finally
        /// block closes the pipe and logs the shutdown.
        /// </summary>
        public void StopIPCServer()
        {
            if (_ipcServer != null)
                _ipcServer.Close();

            if (_ipcThread != null)
                _ipcThread.Abort();
        }

		/// <summary>
		/// A polling state machine that runs every 100 ms while EnableIPCServer is true:
		/// Disconnected starts an asynchronous wait and becomes Connecting; the callback moves it
		/// to Connected; Connected checks the client and returns to Disconnected when the pipe
		/// ends.
		/// </summary>
		private void IPCSeverMonitor()
        {
            try
            {
                while (EnableIPCServer)
                {
                    if (_ipcServer == null)
                    {
                        // Single-instance, byte-mode pipe opened for asynchronous use, which
                        // BeginWaitForConnection requires.
                        _ipcServer = new NamedPipeServerStream("tts",
                                                    PipeDirection.InOut,
                                                    1,
                                                    PipeTransmissionMode.Byte,
                                                    PipeOptions.Asynchronous);
                        _ipcState = IPCState.Disconnected;
                        Logger.AddMessage("Start IPC server...");
                    }

                    if (_ipcState == IPCState.Disconnected)
                    {
                        _ipcServer.BeginWaitForConnection(IPCConnectionCallback, null);
                        _ipcState = IPCState.Connecting;


                        Logger.AddMessage("Connecting IPC client...");
                    }

					//if we're connected, and the client has disconnected, get us ready to connect once again
                    if (_ipcState == IPCState.Connected)
					{
                        // ReadByte blocks until the client sends a byte or closes the pipe. Bytes
                        // that arrive are read and dropped; -1 means end of stream, so the pipe is
                        // closed and nulled and the next pass creates a fresh one.
                        if (_ipcServer.ReadByte() == -1)
                        {
                            _ipcState = IPCState.Disconnected;
                        
							_ipcServer.Close();
							_ipcServer = null;

                            Logger.AddMessage("IPC client disconnected");
                        }
					}

                    // The monitor only reacts to state changes between these pauses, apart from
                    // time spent blocked in ReadByte.
                    Thread.Sleep(100);
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception exp)
            {
                Logger.AddError("Connect to IPC client failed: {0}", exp.Message);
            }
            finally
            {
                if (_ipcServer != null)
                {
                    _ipcServer.Close();
                    _ipcServer = null;
                }
                Logger.AddMessage("Shutdown IPC server...");
            }
        }
        #endregion //ipc server

        #region ADB
        /// <summary>
        /// Runs on a BackgroundWorker, so it returns before the new bridge is up. MaxBridge and
        /// tormeVan bridges are always rebuilt, while TCP and ADB bridges are kept when they
        /// already match the settings; rebuilds keep the previous USB ID.
        /// </summary>
        public void UpdateBridge()
        {
            var worker = new BackgroundWorker();
            worker.DoWork += (o, e) =>
            {
                string id = string.Empty;
                if (_bridge != null)
                    id = _bridge.USBID;
                if (BridgeType == (int)BridgeID.MAXBRIDGE)
                {
                    if (_bridge != null)
                        StopBoard();
                    _bridge = new MaxBridge(0, 0, 72, 400, false);
                    _bridge.USBID = id;
                    StartBoard();
                }
				else if (BridgeType == (int)BridgeID.TormeVan)
				{
					if (_bridge != null)
						StopBoard();
					_bridge = new MaxBridge(0, 0, 72, 400, true);
					_bridge.USBID = id;
					StartBoard();
				}
				else if (BridgeType == (int)BridgeID.TCP)
                {
                    if (_bridge as TCPBridge != null && BridgeType == (int)BridgeID.TCP
                        && TCPIP == _bridge.GetIP() && TCPCtrlPort == _bridge.GetTCPCtrlPort() && TCPDataPort == _bridge.GetTCPDataPort()
                        && ((TCPForward && _bridge.GetIP() == "127.0.0.1") || (!TCPForward && _bridge.GetIP() != "127.0.0.1")))
                    {
                        return;
                    }
                    if (_bridge != null)
                        StopBoard();

                    if (TCPForward)
                    {
						_bridge = new TCPBridge(TCPIP, TCPDataPort, TCPCtrlPort, AdbExe);
                    }
                    else
                    {
                        _bridge = new TCPBridge(TCPIP, TCPDataPort, TCPCtrlPort, null);
                    }
                    _bridge.USBID = id;
                    StartBoard();
                }
                else
                {
                    // ADB WiFi is kept when address and port match; ADB USB is kept whenever the
                    // current bridge is already ADB over USB. Early returns skip the IsPhone
                    // notification below.
                    if (_bridge as ADBBridge != null && _bridge.IsWiFi == true
                        && BridgeType == 2 && IP == _bridge.GetIP() && Port == _bridge.GetPort())
                    {
                        return;
                    }
                    else if (_bridge as ADBBridge != null && _bridge.IsWiFi == false && BridgeType == 1)
                    {
                        return;
                    }
                    if (_bridge != null)
                        StopBoard();
                    if (BridgeType == 1)
                    {
                        _bridge = new ADBBridge(AdbExe, LogPath);
                    }
                    else
                    {
                        _bridge = new ADBBridge(AdbExe, LogPath, IP, Port);
                    }
                    _bridge.USBID = id;
                    StartBoard();
                }
                OnPropertyChanged("IsPhone");
            };
            worker.RunWorkerAsync();
        }
        #endregion //ADB

		#region Data Bridge
        /// <summary>
        /// CSV files yield a frame position list with report ID 0xFF, and their panel size is saved
        /// to settings, which the generic protocol in Board_StateChanged reads later. Binary files
        /// use report ID 0x10 when they carry a baseline-off list. A file that fails to load shows
        /// an error and leaves the current bridge running.
        /// </summary>
        public void OpenDataBridge(string file)
        {
            byte[] frameBaselineOffList = null;
			List<FramePosPair> FramePosInFileList = new List<FramePosPair>();
            List<long> TimeStampList = new List<long>();
            byte reportID = 0xFF;
            int txCount = 0;
            int rxCount = 0;
            int xRange = 0;
            int yRange = 0;
			string msg;

			if (Path.GetExtension(file).ToUpper() == ".CSV")
			{
				if (DataFileParser.LoadCSVDataFile(file, ref txCount, ref rxCount, ref xRange, ref yRange, ref FramePosInFileList, ref TimeStampList, out msg))
				{
                    reportID = 0xFF;

					// save the values that were contained in the file to the settings so that the *next* time a file is loaded, the settings
					// will match.
					Properties.Settings.Default.TxCount = (byte)txCount;
					Properties.Settings.Default.RxCount = (byte)rxCount;
					Properties.Settings.Default.XRange = (short)xRange;
					Properties.Settings.Default.YRange = (short)yRange;
					Properties.Settings.Default.Save();
				}
				else
				{
					Support.ShowErrorMessageBox(string.Format("{0}. To create a compatible data file, record data to a PKT file or a CSV file with Raw or Touch Data option.", msg));
					return;
				}
			}
			else if (DataFileParser.LoadBinaryDataFile(file, ref frameBaselineOffList, ref FramePosInFileList, ref TimeStampList, out msg))
			{
                if (frameBaselineOffList != null)
				{
					reportID = 0x10;
				}
				else
				{
					reportID = 0xFF;
				}
			}
			else
			{
				Support.ShowErrorMessageBox(string.Format("{0}. To create a compatible data file, record data to a PKT file or a CSV file with Raw or Touch Data option.", msg));
				return;
			}

            if (_bridge != null)
                StopBoard();
            _bridge = new DataBridge(file, reportID, frameBaselineOffList, FramePosInFileList, TimeStampList);
            StartBoard();
            // An empty file leaves MaxFrameIndexInDataFile at -1 and TotalFramesInDataFile at 0.
            MaxFrameIndexInDataFile = TimeStampList.Count - 1;
            TotalFramesInDataFile = TimeStampList.Count;
            OnPropertyChanged("MaxFrameIndexInDataFile");
            OnPropertyChanged("TotalFramesInDataFile");
            OnPropertyChanged("IsDataBridge");
        }   
        /// <summary>
        /// The speed value goes to the DataBridge unchanged; Play and StopPlay state changes come
        /// back through DataBridge_StateChanged.
        /// </summary>
        public void PlayDataFile(uint speed)
        {
            _bridge.Play(speed);
        }
        public void StopPlayDataFile()
        {
            _bridge.StopPlay();            
        }
		#endregion //Data Bridge

		#region data processing
        /// <summary>
        /// Starting at uint.MaxValue means the first frame after startup is never logged as a
        /// duplicate unless it carries that exact count.
        /// </summary>
        private uint _rawFrameCount = uint.MaxValue;
        private uint _touchFrameCount = uint.MaxValue;

        /// <summary>
        /// Worker loop started by StartProcessingThread. Every packet is decoded into the single
        /// _frame instance, so listeners always receive the same object with new contents. An
        /// exception during one pass is logged and the loop goes on until _bStop is set.
        /// </summary>
        private void DataProcessFunction()
        {
            List<byte> bytes = new List<byte>();
            DateTime captureTime = Watch.Now;
            DateTime dataTime = Watch.Now;
            bool decodeOK = false;
            while (!_bStop)
            {
                try
                {
                    // The 500 ms timeout lets the loop notice _bStop and lets the else branch zero
                    // the statistics when packets stop.
                    if (_dataArrivedEvent.WaitOne(500))
                    {
                        // Drains every queued packet per wake-up, because one signal of the
                        // auto-reset event can stand for several Puts.
                        while (_dataBuffer.Get(bytes, ref dataTime))
                        {
                            //250*3 report
                            if (IsNORVAVANProtocol == false && bytes.Count > 8192)
                            {
                                // Packets longer than 8192 bytes are dropped for non-NORVAVAN
                                // protocols; NORVAVAN packets have no size limit here.
                                Logger.AddError(string.Format("Corrupted frame from device: {0} bytes", bytes.Count));
                                bytes.Clear();//discard this packet. 
                                continue;
                            }

                            //if this is null, the chip is an NORVAVAN chip. for NORVAVAN chips, this call would be redundant. Safety check here.
                            if (ChipID == ChipID.Unknown
                            && (
                                    Path.GetExtension(BridgeVersionString).ToUpper() == ".PKT"
                                    || (IsDataBridge == false && UseMTPProtocol == true)
                                )
                            )
                            {
                                // Unknown chips are decoded with the MTP decoder when a .PKT file
                                // is playing or when live MTP decoding is enabled; it also reports
                                // the panel size and sets _validMTPFrame.
                                int txCount = 0;
                                int rxCount = 0;
                                bool flipPixel = false;
                                int dataMode = ((int)DataMode);

                                decodeOK = ProtocolNORVAVAN.DecodeMTPFrame(bytes, _frame, this, dataMode, ref txCount, ref rxCount, ref _validMTPFrame, ref flipPixel);

                                // A failed MTP decode skips the packet completely, including frame
                                // counting and logging.
                                if (!decodeOK)
                                    continue;

                                // The decoded panel size is written into the live configuration,
                                // so later frames and the display use it.
                                Protocol.Configuration.TouchConfig.TxCount = (byte)txCount;
                                Protocol.Configuration.TouchConfig.RxCount = (byte)rxCount;
                            }
                            else
                            {
                                // Unlike the MTP path, a failed protocol decode does not skip the
                                // packet; only publication below depends on decodeOK.
                                decodeOK = Protocol.DecodeFrame(bytes, _frame);
                            }
                            // The time stamp is when the packet entered the buffer, not when it
                            // was decoded.
                            _frame.TimeStamp = dataTime;
                            _frame.RangeX = (int)Configuration.TouchConfig.Range.X;
                            _frame.RangeY = (int)Configuration.TouchConfig.Range.Y;

                            if (_frame.FrameType == DataFrame.Type.Touch)
                            {
                                // A touch frame whose count repeats the previous one is logged as
                                // a duplicate. A count of 0 is exempt. Data files and the
                                // tormeVan bridge are also exempt, since they may legitimately
                                // repeat counts. A duplicate does not update _touchFrameCount.
                                if (_touchFrameCount == _frame.FrameCount && _touchFrameCount != 0
                                    && !IsDataBridge && !IsTormeVanBridge)
                                {
                                    Logger.AddError("Error: duplicated touch frame (frame count {0})", _touchFrameCount);
                                }
                                else
                                {
                                    _touchFrameCount = _frame.FrameCount;
                                }
                                FrameCountString = _frame.FrameCount.ToString();
                            }
                            else if (_frame.FrameType == DataFrame.Type.Raw)
                            {
                                // Unlike touch frames, a raw frame count of 0 is also checked for
                                // duplicates.
                                if (_rawFrameCount == _frame.FrameCount && !IsDataBridge && !IsTormeVanBridge)
                                {
                                    Logger.AddError("Error: duplicated raw frame (frame count {0})", _rawFrameCount);
                                }
                                else
                                {
                                    _rawFrameCount = _frame.FrameCount;
                                }
                                FrameCountString = _frame.FrameCount.ToString();
                            }

                            // Only successfully decoded frames are published and update the
                            // channel availability mask.
                            if (decodeOK)
                            {
                                DataChannelAvailability = CheckChannelAvailability(_frame);
                                if ((_frame.IdleBaselineFrame.MaxRawPixelValue != int.MinValue) &&
                                    (_frame.IdleBaselineFrame.MinRawPixelValue != int.MaxValue))
                                {
                                    // The image is cloned because _frame is overwritten by the
                                    // next packet; int.MinValue as maximum with int.MaxValue as
                                    // minimum marks an image with no data.
                                    IdleBaselineStockImage = _frame.Clone();
                                    IdleBaselineStockImage.RawData = IdleBaselineStockImage.IdleBaselineFrame;
                                }
                                // While the idle-baseline-update view is selected and this NORVAVAN
                                // frame carries no raw data, the last stock baseline image is
                                // shown instead of an empty frame.
                                if (IsNORVAVANProtocol && TormeVanFrameType == TormeVanFrameType.IdleBaselineUpdate &&
                                    _frame.RawData.MaxRawPixelValue == int.MinValue && _frame.RawData.MinRawPixelValue == int.MaxValue)
                                {
                                    // Keeps the last idle baseline on screen instead of publishing
                                    // an empty image.
                                    OnFrameProcessed(IdleBaselineStockImage);
                                }
                                else
                                {
                                    OnFrameProcessed(_frame);
                                }
                            }

                            // Any frame with the HSync test report ID passes the test.
                            if (IsTestingHSync && _frame.ReportID == MTPReportID.HSyncTestReport)
                            {
                                IsTestingHSync = false;
                                TestPassEvent.Set();
                            }
                            if (IsTestingGSM && _frame.ReportID == MTPReportID.GSMTestReport)
                            {
                                // Bytes 6 and 7 form a count, low byte first; zero passes,
                                // anything else fails. Example: bytes 0x03 and 0x00 give 3, so
                                // TestFailEvent is set.
                                int count = _frame.Bytes[6] + (_frame.Bytes[7] << 8);
                                if (count == 0)
                                    TestPassEvent.Set();
                                else
                                    TestFailEvent.Set();
                                IsTestingGSM = false;
                            }

                            if (IsTormeVanBridge
                                && _frame.ReportID == MTPReportID.ITBBPanelRemoval)
                            {
                                OnPanelRemoved();
                            }

                            MTPReportID rptID = _frame.ReportID;
                            // Raw images and touch reports go to their own logs; every other
                            // report is logged as hex traffic, and scan frequency and power mode
                            // reports also update the status strings.
                            switch (rptID)
                            {
                                case MTPReportID.TouchRawImage:
                                    Logger.AddRawData(dataTime, _frame);
                                    break;
                                case MTPReportID.TouchInfoBasic:
                                    string msg1 = string.Format("Touch Info Basic [{0} Fingers]", _frame.NumOfTouch);
                                    Logger.AddTouchData(dataTime, msg1, _frame);
                                    break;
                                case MTPReportID.TouchInfoExtended:
                                    string msg2 = string.Format("Touch Info Extended [{0} Fingers]", _frame.NumOfTouch);
                                    Logger.AddTouchData(dataTime, msg2, _frame);
                                    break;
                                default:
                                    Logger.AddTraffic(dataTime, Protocol.GetReportDescription(rptID), string.Format("Rx({0} bytes)", _frame.Bytes.Count), BytesConverter.ToHexString(_frame.Bytes, 0));

                                    if (rptID == MTPReportID.ScanFrequency)
                                    {
                                        double freq = Protocol.DecodeScanFrequency(_frame.Bytes);
                                        FrequencyString = string.Format("Frequency: {0:0.#}kHz", freq);
                                    }
                                    if (rptID == MTPReportID.PowerMode)
                                    {
                                        // The chip's reported power mode overwrites the local one,
                                        // so the FPS counter and DataType follow what the chip
                                        // says.
                                        _powerMode = Protocol.DecodePowerMode(_frame.Bytes);
                                        PowerModeString = string.Format("Power Mode: {0}", _powerMode.ToString());
                                    }
                                    break;
                            }

                            // Lets the playback slider and time stamp follow each packet read from
                            // the file.
                            if (IsDataBridge)
                            {
                                OnPropertyChanged("DataBridgeFrameIndex");
                                OnPropertyChanged("DataBridgeFrameTimeStamp");
                            }

                            // NORVAVAN frames carry their scan frequency, so the status string
                            // follows every frame that reports a positive value.
                            if (IsNORVAVANProtocol && _frame.ScanFreq > 0)
                            {
                                FrequencyString = string.Format("Frequency: {0:0.#}kHz", _frame.ScanFreq);
                            }
                        }
                    }
                    else
                    {
                        Watch.Reset();
                        if (!IsDataBridge)
                        {
                            // While a data file is open, the frame count stays visible during a
                            // pause in playback.
                            FrameCountString = null;
                        }
                        FramePerSecond = 0;
                        _touchReportCount = 0;
                        _rawReportCount = 0;
                        DataChannelAvailability = 0;
                    }
                }
                catch (Exception exp)
                {
                    Logger.AddError(string.Format("Data processing error: {0}", exp.Message));
                }
            }

        }
		#endregion //data processing

		#region board
		public void OnPanelRemoved()
		{
			if (PanelRemoved != null)
            {
                PanelRemoved(this, null);
            }
		}
        /// <summary>
        /// The handler is attached to the current bridge only, so it is not carried over when
        /// UpdateBridge or OpenDataBridge replace the bridge.
        /// </summary>
        public void HookUSBDisconnectionEvent(EventHandler handler)
        {
            _bridge.USBDisconnected += handler;
        }

		/// <summary>
		/// Disconnect the USB to the device if we are not in the wizard.
		/// </summary>
		/// <param name="evt"></param>
		public void HookFrameEvent(ref EventHandler<FrameEventArg> evt)
		{
			// The delegate variable is passed by reference so that adding Board_FrameReceived
			// changes the caller's own handler list; frames from that source then reach the same
			// buffer and worker.
			if (!IsInWizardMode)
			{
				DisableConnection(true);
			}

			evt += Board_FrameReceived;
		}

        /// <summary>
        /// Reverses HookFrameEvent in the opposite order: the handler is removed before the
        /// connection is enabled again.
        /// </summary>
        public void RestoreFrameEvent(ref EventHandler<FrameEventArg> evt)
        {
            evt -= Board_FrameReceived;

            if (!IsInWizardMode)
            {
                DisableConnection(false);
            }
        }

        /// <summary>
        /// Calling StopBoard first keeps handlers from being attached twice when the board is
        /// restarted.
        /// </summary>
        public void StartBoard()
        {
            StopBoard();
            //hook handlers
            _bridge.FrameReceived += Board_FrameReceived;
            _bridge.TouchReceived += Board_TouchReceived;
            // Data files get DataBridge_StateChanged, which handles Play and StopPlay and forwards
            // the rest; live bridges also report USB loss.
            if (_bridge is DataBridge)
                _bridge.StateChanged += DataBridge_StateChanged;
            else
            {
                _bridge.StateChanged += Board_StateChanged;
                _bridge.USBDisconnected += Bridge_USBDisconnected;
            }

            // The worker starts before the bridge so it is already waiting when the first packet
            // arrives.
            StartProcessingThread();
            _bridge.Start();
        }

        /// <summary>
        /// Only clears the flag; the state change that follows does the rest of the cleanup.
        /// </summary>
        void Bridge_USBDisconnected(object sender, EventArgs e)
        {
            IsBridgeConnected = false;
        }

		/// <summary>
		/// Starts a new worker thread each time; StopBoard must have ended the old one first,
		/// otherwise two workers would drain the same buffer.
		/// </summary>
		public void StartProcessingThread()
		{
			_bStop = false;
            _workerThread = new Thread(DataProcessFunction) { IsBackground = true };
            _workerThread.Start();
		}

        /// <summary>
        /// The tormeVan board gets its recall command before the bridge stops. The worker is
        /// given up to 1 s to exit before the handlers are removed and the buffer cleared.
        /// </summary>
        public void StopBoard()
        {
			// The close command must go out while the bridge is still running, so it is sent
			// before Stop.
			if (IsTormeVanBridge)
			{
				MaxBridge bridge = _bridge as MaxBridge;
				if (bridge != null && bridge.IsBoardConnected)
				{
					CloseITBB();
				}
			}

            //kill processing thread
            _bStop = true;
            _bridge.Stop();
            // If the worker is still alive after one second, the handlers are removed anyway.
            if (_workerThread != null && _workerThread.IsAlive)
            {
                _workerThread.Join(1000);
            }

            //unhook handlers
            _bridge.FrameReceived -= Board_FrameReceived;
            // Handler removal mirrors StartBoard exactly, using the bridge type to pick the same
            // state handler.
            _bridge.TouchReceived -= Board_TouchReceived;
            if (_bridge is DataBridge)
                _bridge.StateChanged -= DataBridge_StateChanged;
            else
            {
                _bridge.StateChanged -= Board_StateChanged;
                _bridge.USBDisconnected -= Bridge_USBDisconnected;
            }

            // Packets from the old session are discarded so the next worker does not decode them.
            _dataBuffer.Clear();
        }
		#endregion //board

        #region Board Commands
        /// <summary>
        /// Sends a command given as 16-bit words, each split low byte first. The caller's list is
        /// changed in place by the insert.
        /// </summary>
        public bool SendCmd(List<Int16> cmdBuf, int timeout = 2000, bool debug = true)
        {
            if (cmdBuf.Count > 1)
            {
                if (debug)
                {
                    // Debug mode inserts, as the second word, the number of words that followed
                    // the first. Example: [0x28, 1] becomes [0x28, 1, 1].
                    cmdBuf.Insert(1, (short)(cmdBuf.Count - 1));
                }
            }
            List<byte> cmdBuf2 = BytesConverter.ToByteList(cmdBuf);

            // A three-word command 0x28 is not sent here; its third word is treated as a baseline
            // mode and handled by SetBaselineMode, so the debug form above of [0x28, mode] lands
            // here.
            if (cmdBuf.Count == 3 && cmdBuf[0] == 0x28)
            {
                SetBaselineMode((BaselineMode)cmdBuf[2]);
                return true;
            }

            DateTime captureTime = Watch.Now;
            int result = _bridge.SendCmd(cmdBuf2, timeout);
            if (result != 0)
            {
                Logger.AddError("Send cmd failed, error code {0}", result);
                return false;
            }
            // The logged byte count is twice the word count, matching the two bytes per word
            // produced above.
            if (ProtocolVersion >= ProtocolVersion.TouchImager && debug)
                Logger.AddTraffic(captureTime, Protocol.GetCommandDescription(cmdBuf[0]), string.Format("Tx({0} bytes)", cmdBuf.Count * 2), BytesConverter.ToHexString(cmdBuf2, 0));
            else
                Logger.AddTraffic(captureTime, "Debug command", string.Format("Tx({0} bytes)", cmdBuf.Count * 2), BytesConverter.ToHexString(cmdBuf2, 0));
            return true;
        }

        /// <summary>
        /// Returns true when the bridge accepts the command; each non-empty line of any response is
        /// logged separately.
        /// </summary>
        public bool SendADBCmd(string cmd)
        {
            string response = string.Empty;
            DateTime captureTime = Watch.Now;
            bool success = false;
            // Every "adb" substring is removed, not only a leading one. Example: "adb shell ls" is
            // sent as " shell ls".
            int result = _bridge.SendADBCmd(cmd.Replace("adb", ""), ref response);
            if (result != 0)
            {
                Logger.AddTraffic(captureTime, "ADB Command", string.Format("Tx Fail"), cmd);
            }
            else
            {
                Logger.AddTraffic(captureTime, "ADB Command", string.Format("Tx"), cmd);
                success = true;
            }
            if (!string.IsNullOrEmpty(response))
            {
                // Windows line endings are folded to "\n" first so both styles split into the same
                // lines.
                string[] lines = response.Replace("\r\n", "\n").Split('\n');
                foreach (string str in lines)
                {
					if (!string.IsNullOrEmpty(str.Trim()))
					{
						//only log if we have output
						Logger.AddTracffic("ADB Output", "Rx", str.Trim());
					}
                }
            }

            return success;
        }

        /// <summary>
        /// The mask is trimmed to at most two stages, keeping the lowest set bits, after bit 0 is
        /// added when EnableBaselineFrame is on.
        /// </summary>
        public void SetStageMask(uint mask)
        {
            if (EnableBaselineFrame)
                mask |= 0x00000001;

            //clean up the mask: max 2 frame
            uint m = 0x00000001;
            // Example: 0x16 has bits 1, 2 and 4 set and becomes 0x06. With baseline frames on, it
            // is 0x17 first, bits 0, 1, 2 and 4, and becomes 0x03.
            int num = 0;
            for (int i = 0; i < 32; i++)
            {
                if ((mask & m) != 0)
                    num++;
                if (num > 2)
                    mask &= ~m;//clear bit i
                m = m << 1;
            }

            // Stored before sending, so EnableFrameType compares against the trimmed mask even if
            // the send fails.
            AlgoFrameMask = mask;

            List<Int16> val = new List<Int16>();
			if (IsTormeVanBridge)
			{
                // Sent as two words, low 16 bits first.
                val.Add((short)mask);
                val.Add((short)(mask >> 16));

                SendCmd((int)MTPCommandID.TCPStage, val);                
			}
			else
			{
				// Non-tormeVan bridges take the mask through SendTCPCmd with a 0x0F00 header
				// word and a word count of 2 ahead of the two mask words.
				val.Add((short)0x0F00);
				val.Add((short)2);
				val.Add((short)mask);
				val.Add((short)(mask >> 16));

				SendTCPCmd(val);
			}
        }
        /// <summary>
        /// The mask is resent only when it holds bits not in AlgoFrameMask, or when forced. The
        /// displayed frame type is then the first match in a fixed priority order; when no bit
        /// matches, the type is left unchanged.
        /// </summary>
        public void EnableFrameType(uint mask, bool forceUpdate = false)
        {
            if ((mask != (mask & AlgoFrameMask)) || forceUpdate)
            {
                SetStageMask(mask);
            }
            // Example: a mask holding both the AfterBaselineFrame and WaterMapImage bits selects
            // WaterMapImage, since it is tested earlier.
            if ((mask & (uint)TormeVanFrameType.Baseline2DDiffFrame) != 0)
            {
                TormeVanFrameType = TormeVanFrameType.Baseline2DDiffFrame;
            }
            else if ((mask & (uint)TormeVanFrameType.AfterWaterRejectionFrame) != 0)
            {
                TormeVanFrameType = TormeVanFrameType.AfterWaterRejectionFrame;
            }
            else if ((mask & (uint)TormeVanFrameType.AfterWaterRejectionBlob) != 0)
            {
                TormeVanFrameType = TormeVanFrameType.AfterWaterRejectionBlob;
            }
            else if ((mask & (uint)TormeVanFrameType.WaterMapImage) != 0)
            {
                TormeVanFrameType = TormeVanFrameType.WaterMapImage;
            }
            else if ((mask & (uint)TormeVanFrameType.AfterPalmRejectionFrame) != 0)
            {
                TormeVanFrameType = TormeVanFrameType.AfterPalmRejectionFrame;
            }
            else if ((mask & (uint)TormeVanFrameType.AfterChargerNoiseFilterFrame) != 0)
            {
                TormeVanFrameType = TormeVanFrameType.AfterChargerNoiseFilterFrame;
            }
            else if ((mask & (uint)TormeVanFrameType.AfterDisplayNoiseFilterFrame) != 0)
            {
                TormeVanFrameType = TormeVanFrameType.AfterDisplayNoiseFilterFrame;
            }
            else if ((mask & (uint)TormeVanFrameType.AfterBaselineFrame) != 0)
            {
                TormeVanFrameType = TormeVanFrameType.AfterBaselineFrame;
            }
            else if ((mask & (uint)TormeVanFrameType.BaselineFrame) != 0)
            {
                TormeVanFrameType = TormeVanFrameType.BaselineFrame;
            }
        }

        /// <summary>
        /// Needs at least two words; shorter input is only logged. Each word goes out low byte
        /// first with expected report 0 and a 2000 ms timeout. Example: [0x0F00, 2, 3, 0] becomes
        /// 00 0F 02 00 03 00 00 00. Exceptions are swallowed and count as failure.
        /// </summary>
        public bool SendTCPCmd(List<Int16> cmd)
        {
            bool result = false;
            List<byte> resp = new List<byte>();
            if (cmd.Count >= 2)
            {
                int nCMDID;
                List<byte> deviceCmd = new List<byte>();
                nCMDID = cmd[0];
                for (int i = 0; i < cmd.Count; ++i)
                {
                    deviceCmd.Add((byte)cmd[i]);
                    deviceCmd.Add((byte)(cmd[i] >> 8));
                }

                DateTime captureTime = Watch.Now;
                try
                {
                    result = (_bridge.SendCmd(deviceCmd, 0, resp, 2000) == 0);
                }
                catch (Exception)
                {

                }
                finally
                {
                    if (!result)
                    {
                        Logger.AddTraffic(captureTime, Protocol.GetCommandDescription(nCMDID), string.Format("Tx({0} bytes) Fail", deviceCmd.Count), BytesConverter.ToHexString(deviceCmd, 0));
                    }
                    else
                    {
                        Logger.AddTraffic(captureTime, Protocol.GetCommandDescription(nCMDID), string.Format("Tx({0} bytes)", deviceCmd.Count), BytesConverter.ToHexString(deviceCmd, 0));
                    }

                    if (resp != null && resp.Count > 0)
                    {
                        // The first response byte is an offset from CustomerReportIdStart, which
                        // gives the report ID used for the description.
                        MTPReportID rptID = (MTPReportID)(resp[0] + (int)MTPReportID.CustomerReportIdStart);
                        Logger.AddTracffic(Protocol.GetReportDescription(rptID), string.Format("Rx({0} bytes)", resp.Count), BytesConverter.ToHexString(resp, 0));
                    }
                }
            }
            else
            {
                Logger.AddError("TCP Command: invalid size({0}).", cmd.Count);
            }

            return result;
        }

        #region Helper Commands
        /// <summary>
        /// These overloads differ only in which of command data and response list they pass as null
        /// to the full SendCmd.
        /// </summary>
        public bool SendCmd(int cmdID, int timeout = 2000)
        {
            return SendCmd(cmdID, null, null, timeout);
        }
        public bool SendCmd(int cmdID, List<Int16> cmdData, int timeout = 2000)
        {
            return SendCmd(cmdID, cmdData, null, timeout);
        }
        public bool SendCmd(int cmdID, List<byte> report, int timeout = 2000)
        {
            return SendCmd(cmdID, null, report, timeout);
        }

        /// <summary>
        /// Fire-and-forget: the command runs on a BackgroundWorker and its response is discarded;
        /// failures reach only the log.
        /// </summary>
        public void SendMTPCmd(string cmd)
        {
			var worker = new BackgroundWorker();
            worker.DoWork += (o, e) =>
            {
                try
                {
                    SendMTPCmdAndWait(cmd);
                }
                catch (Exception exp)
                {
                    Logger.AddError("Send cmd failed: {0}", exp.Message);
                }
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Returns the bridge's response text, or a string containing "error code" on failure, so
        /// callers test the text rather than catch exceptions.
        /// </summary>
        public string SendMTPCmdAndWait(string cmd, int timeout = 2000)
        {
            string response = string.Empty;

            //check to see if this cmd is in the list, and pull that timeout value instead.
            var cmds = SpecialCmdString.Split(new string[] { ",", " ", "\t", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            // Example: with SpecialCmdString "flash, calib", the command "runCalib 1" contains
            // "CALIB" once upper-cased, so MTPRuntimeCmdTimeout replaces the timeout.
            foreach (var str in cmds)
            {
                if (cmd.ToUpper().Contains(str.ToUpper()))
                {
                    timeout = this.MTPRuntimeCmdTimeout;
                    break;
                }
            }

            try
            {
                DateTime captureTime = Watch.Now;
                Logger.AddMessage(captureTime, "Runtime command", "Tx", cmd);

                // The banner and the later response go to CmdLogEventHandler only outside
                // production mode or during sensor tuning.
                if (IsInProductionMode == false || IsInSensorTuning)
                {
                    if (CmdLogEventHandler != null)
                    {
                        string str = string.Format("======================================================\r\n{0}: {1}\r\n======================================================",
                                                        captureTime.ToString("MM-dd-yyyy-HH:mm:ss"), cmd);

                        CmdLogEventHandler(this, new CommandLogEventArg { Message = str, Level = LogLevels.One, MessageColor = LogColors.Blue });
                    }
                }

                response = _bridge.SendMTPCmd(cmd, timeout);

                // A response containing "error code" is logged as failed but still returned
                // unchanged.
                if (response.Contains("error code"))
                {
                    Logger.AddMessage(Watch.Now, "Command response", "Rx", "Failed");
                }
                else
                {
                    Logger.AddMessage(Watch.Now, "Command response", "Rx", "Succeeded");
                }
            }
            catch (Exception exp)
            {
                Logger.AddMessage(Watch.Now, "Command response", "Rx", "Failed [" + exp.Message + "]");
                // An exception is turned into an "error code [...]" response so it matches the
                // failure text the bridge returns.
                response = "error code [" + exp.Message + "]";
                Logger.AddError("Send cmd failed: {0}", exp.Message);
            }
            finally
            {
                if (IsInProductionMode == false || IsInSensorTuning)
                {
                    if (CmdLogEventHandler != null)
                    {
                        CmdLogEventHandler(this, new CommandLogEventArg { Message = response + "\r\n", Level = LogLevels.One, MessageColor = LogColors.Blue });
                    }
                }
            }

            return response;
        }

        /// <summary>
        /// Full command path: Protocol.BuildCmd frames the command and reports which response to
        /// wait for, the bridge sends it and fills report, and both directions are logged. Returns
        /// false without sending when no protocol exists, and on exceptions.
        /// </summary>
        public bool SendCmd(int cmdID, List<Int16> cmdData, List<byte> report, int timeout = 2000)
        {
            List<byte> cmdBuffer;
            int expectedReport = 0;
            bool success = false;
            try
            {

                if (Protocol != null)
                {
                    cmdBuffer = Protocol.BuildCmd(cmdID, cmdData, ref expectedReport);
                    // Command 0x28 with one data word also changes the displayed frame type: 0
                    // selects BaselineOffFrame, any other value AfterDisplayNoiseFilterFrame. This
                    // happens before sending and does not depend on the result.
                    if (cmdID == 0x28 && cmdData != null && cmdData.Count == 1)
                    {
                        if (cmdData[0] == 0)
                        {
                            TormeVanFrameType = TormeVanFrameType.BaselineOffFrame;
                        }
                        else
                        {
                            TormeVanFrameType = TormeVanFrameType.AfterDisplayNoiseFilterFrame;
                        }
                    }

                    DateTime captureTime = Watch.Now;
                    int result = _bridge.SendCmd(cmdBuffer, expectedReport, report, timeout);
                    if (result != 0)
                    {
                        Logger.AddTraffic(captureTime, Protocol.GetCommandDescription(cmdID), string.Format("Tx({0} bytes) Fail", cmdBuffer.Count), BytesConverter.ToHexString(cmdBuffer, 0));
                    }
                    else
                    {
                        Logger.AddTraffic(captureTime, Protocol.GetCommandDescription(cmdID), string.Format("Tx({0} bytes)", cmdBuffer.Count), BytesConverter.ToHexString(cmdBuffer, 0));
                        success = true;
                    }

                    // A response is logged whenever report received data, even when the send was
                    // counted as failed.
                    if (report != null && report.Count > 0)
                    {
                        MTPReportID rptID = Protocol.GetReportID(report);
                        Logger.AddTracffic(Protocol.GetReportDescription(rptID), string.Format("Rx({0} bytes)", report.Count), BytesConverter.ToHexString(report, 0));
                    }

                }
            }
            catch (Exception exp)
            {
                Logger.AddError("Send cmd failed: {0}", exp.Message);
            }

            return success;
        }
        #endregion

        /// <summary>
        /// Expects a "name=value" reply; the text after "=" is parsed as an integer. Example: "mode
        /// = 3" returns 3. An error reply, more or fewer than one "=", or a non-numeric value
        /// returns -1.
        /// </summary>
        public int GetCurrentOperatingMode()
        {
			string hStr = string.Empty;
			int hVal = 0;

			hStr = SendMTPCmdAndWait("getAfeParams 12");

			if (!hStr.Contains("error"))
			{
				var hList = hStr.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
				if (hList.Length == 2)
				{
					if (int.TryParse(hList[1], out hVal))
						return hVal;
				}
			}

			return -1;
        }

        public bool CheckI2CBus()
        {
            return _bridge.CheckI2CBus();
        }

        #region Firmware Version and Serial number
        /// <summary>
        /// Writes the version, chip ID and revision fields directly through GetChipInfo's outputs,
        /// then UpdateChipInfo raises the notifications that writing the fields skipped.
        /// </summary>
        public void ReadFirmwareVersion()
        {
            GetChipInfo(out _firmwareVersion, out _chipID, out _chipRev);
            UpdateChipInfo();
        }
        public void UpdateFirmwareVersion()
        {
            ReadFirmwareVersion();
            // A firmware protocol number different from the active protocol's version triggers
            // ReloadDevice, which makes Board_StateChanged choose a protocol again.
            if (((short)ProtocolVersion) != FirmwareVersion.Protocol)
            {
                ReloadDevice();
            }
        }
        public void SetFirmwareVersion(FourLevelVersion version)
        {
            _firmwareVersion = version;
            UpdateChipInfo();
        }
        /// <summary>
        /// The outputs hold Unknown defaults unless command 0x40 succeeds and the protocol decodes
        /// its response.
        /// </summary>
        public bool GetChipInfo(out FourLevelVersion firmwareVer, out ChipID chipID, out string chipRev)
        {
            bool success = false;

            firmwareVer = new FourLevelVersion();
            chipID = ChipID.Unknown;
            chipRev = "Unknown";
            List<byte> cmdBuffer = new List<byte>();

            if (SendCmd(0x40, cmdBuffer, 2000))
            {
                success = Protocol.DecodeChipInfo(cmdBuffer, ref chipID, ref chipRev, ref firmwareVer);                
            }

            return success;
        }
		/// <summary>
		/// Resets both serial strings to the placeholder before asking the chip, so a failed read
		/// never leaves an older serial on display.
		/// </summary>
		public bool ReadChipSerialNumber()
		{
			Serial = "FF-FF-FF-FF-FF-FFFFF";
			SerialHex = "FF-FF-FF-FF-FF-FFFFF";
			List<byte> cmdBuffer = new List<byte>();
			bool success = false;
			try
			{
				if (SendCmd(8, cmdBuffer, 2000))
				{
					// An accepted command with no response counts as incorrect system information,
					// and the method returns false.
					if (cmdBuffer.Count == 0)
					{
						IsSystemInformationCorrect = false;
					}
					else
					{
						// The first six response bytes are dropped; the fields below are read from
						// what remains.
						cmdBuffer.RemoveRange(0, 6);//device id part is useless any more
						int num = cmdBuffer[0] + (cmdBuffer[1] << 8);

						//decode
						int day = (ushort)cmdBuffer[2]
									 + (((ushort)cmdBuffer[3]) << 8);
						// The packed word holds date in bits 0 to 4, month in bits 5 to 8 and year
						// in bits 9 to 13. Example: bytes 0x45 and 0x1A give 0x1A45, that is date
						// 5, month 2, year 13.
						int date = day & 0x001F;
						int month = (day >> 5) & 0x000F;
						int year = ((day >> 9) & 0x1F);

						// The hour keeps only the low five bits of its byte, so values up to 31
						// reach the range check below.
						int hour = (ushort)cmdBuffer[6] & 0x001F;
						IsSystemInformationCorrect = true;

						// Any month outside 1 to 12, hour above 23, year below 11 or year above
						// the current calendar year marks the information incorrect; the serial is
						// still built and the method still returns true.
						if (month < 1 || month > 12)
						{
							IsSystemInformationCorrect = false;
						}
						if (hour < 0 || hour > 23)
						{
							IsSystemInformationCorrect = false;
						}
						DateTime now = DateTime.Now;
						if (year < 11 || year > now.Year)
						{
							IsSystemInformationCorrect = false;
						}

						// Example: year 13, month 2, date 5, hour 9 and number 42 give
						// "13-02-05-09-00042".
						Serial = string.Format("{0:D2}-{1:D2}-{2:D2}-{3:D2}-{4:D5}", year, month, date, hour, num);
						// Reads twelve bytes after the six removed, so responses shorter than 18
						// bytes throw here and end in the catch below.
						SerialHex = string.Format("{0:X2}{1:D2} {2:X2}{3:X2} {4:X2}{5:X2} {6:X2}{7:X2} {8:X2}{9:X2} {10:X2}{11:X2}",
							cmdBuffer[0], cmdBuffer[1],
							cmdBuffer[2], cmdBuffer[3],
							cmdBuffer[4], cmdBuffer[5],
							cmdBuffer[6], cmdBuffer[7],
							cmdBuffer[8], cmdBuffer[9],
							cmdBuffer[10], cmdBuffer[11]);
						success = true;
					}
				}
			}
			catch (Exception exp)
			{
				// Any failure, including a short response, marks the information incorrect and
				// returns false.
				IsSystemInformationCorrect = false;
				string errMsg = string.Format("Failed to read chip serial number: {0}", exp);
				Logger.AddError(errMsg);
			}
			return success;
		}

        #endregion

        /// <summary>
        /// Buffered packets are dropped after the close command, whatever its result.
        /// </summary>
        public bool CloseITBB()
        {
            List<byte> dummyInput = new List<byte>();
            bool success = false;

            success = SendCmd((int)MTPCommandID.CloseITBB, dummyInput, 2000);
            
            _dataBuffer.Clear();
            return success;
        }

		public bool ReloadDevice()
		{
			// The event is reset first, so a Ready state from before this call cannot satisfy the
			// wait.
			SystemReadyEvent.Reset();
			// The wait is skipped when the command fails. True means the chip came back through
			// the Ready state within 5 s, which runs ReadChipSerialNumber and EnterForceActiveMode
			// in Board_StateChanged.
			return (SendCmd(0xE9, 2000) && SystemReadyEvent.WaitOne(5000));
		}

        /// <summary>
        /// After a soft reset, the 100 ms pause gives the chip time to restart before the mode is
        /// restored. Raw mode is reapplied if selected, then force-active is entered. The
        /// tormeVan bridge skips this restore. Buffered bytes from before the reset are
        /// discarded.
        /// </summary>
        public bool ResetDevice()
        {
            List<byte> dummyInput = new List<byte>();
            bool success = false;
            // TouchImager and later protocols use command 0xE8; older protocols use
            // MTPCommandID.Reset. Only the tormeVan bridge skips restoring the mode afterwards.
            if (ProtocolVersion >= ProtocolVersion.TouchImager)
            {
                if (IsTormeVanBridge)
                {
                    success = SendCmd(0xE8, dummyInput, 2000);
                    Thread.Sleep(100);
                }
                else
                {
                    success = SendCmd(0xE8, dummyInput, 2000);
                    Thread.Sleep(100);
                    if (DataMode == Shared.DataMode.Raw)
                    {
                        SwitchToRaw();
                    }
                    EnterForceActiveMode();
                }
            }
            else
            {
                success = SendCmd((int)MTPCommandID.Reset, dummyInput, 2000);
                Thread.Sleep(100);
                if (DataMode == Shared.DataMode.Raw)
                {
                    SwitchToRaw();
                }
                EnterForceActiveMode();
            }

            _dataBuffer.Clear();
            return success;
        }

        public bool HardResetDevice()
        {   
            List<byte> resp = new List<byte>();
            // A bridge-level reset rather than a chip command; any response is logged.
            int res = _bridge.HardResetDevice(0x01a0, resp);

            if (resp.Count > 0)
            {
                MTPReportID rptID = Protocol.GetReportID(resp);
                Logger.AddTracffic(Protocol.GetReportDescription(rptID), string.Format("Rx({0} bytes)", resp.Count), BytesConverter.ToHexString(resp, 0));
            }

            Thread.Sleep(100);
            EnterForceActiveMode();

			// The data mode is taken from the chip configuration instead of the UI: a touch report
			// mode of 0 means Raw. The field is written directly, so no switch command is sent and
			// no DataMode notification fires.
			if (Configuration.TouchConfig.TouchRptMode == 0)
			{
				_dataMode = DataMode.Raw;
			}
			else
			{
				_dataMode = DataMode.Tracking;
			}
            _dataBuffer.Clear();
            return (res == 0);
        }
        #endregion //Board Commands

        #region Contact Phone Commands
        /// <summary>
        /// Force-active mode is re-entered only after the reset pin toggle succeeds and a 100 ms
        /// pause.
        /// </summary>
        public bool ToggleResetPin()
        {
            ChipStatusReport = 0;
			bool result = SendCmd((int)MTPCommandID.ToggleResetPin, 2000);
			if (result == true)
			{
				Thread.Sleep(100);
				EnterForceActiveMode();
			}
            return result;
        }
        /// <summary>
        /// Sends the power mode word, followed by the two sense keys only when both are non-zero.
        /// </summary>
        private bool SwitchPowerMode(PowerMode mode, uint key1 = 0, uint key2 = 0)
        {
            List<Int16> setting = new List<Int16>();
            setting.Add((short)mode);
            if (key1 != 0 && key2 != 0)
            {
                // Each key is split into low and high 16-bit halves, each kept to 12 bits.
                // Example: 0x12345678 becomes 0x678 and 0x234.
                setting.Add((short)(key1 & 0x0FFF));
                setting.Add((short)((key1 >> 16) & 0x0FFF));
                setting.Add((short)(key2 & 0x0FFF));
                setting.Add((short)((key2 >> 16) & 0x0FFF));
            }
            ChipStatusReport = 0;
            // The local mode changes before sending, so DataType and the FPS counter switch even
            // if the command fails.
            _powerMode = mode;
            return SendCmd((int)MTPCommandID.SetPowerMode, setting, 2000);
        }
        public bool EnterSleepMode()
        {            
			// PowerModeString changes only on success, although SwitchPowerMode already changed
			// the mode field either way; the next three methods follow the same pattern.
			bool success = SwitchPowerMode(PowerMode.Sleep);

			if (success)
			{
                _powerMode = PowerMode.Sleep;
                PowerModeString = string.Format("Power Mode: {0}", _powerMode.ToString());
			}

			return success;
        }
        public bool EnterForceActiveMode()
        {
			bool success = SwitchPowerMode(PowerMode.ForceActive);

			if (success)
			{
                _powerMode = PowerMode.ForceActive;
                PowerModeString = string.Format("Power Mode: {0}", _powerMode.ToString());
			}

			return success;
        }
        public bool EnterActiveMode()
        {
			bool success = SwitchPowerMode(PowerMode.Active);

			if (success)
			{
                _powerMode = PowerMode.Active;
                PowerModeString = string.Format("Power Mode: {0}", _powerMode.ToString());
			}

			return success;
        }
        public bool EnterIdleMode()
        {
			bool success = SwitchPowerMode(PowerMode.Idle);

			if (success)
			{
                _powerMode = PowerMode.Idle;
                PowerModeString = string.Format("Power Mode: {0}", _powerMode.ToString());
			}

			return success;
        }

		public bool StartScan()
		{
			// StartScan and StopScan send one command each with no data and report only whether
			// the bridge accepted it.
			return SendCmd((int)MTPCommandID.StartScan, 2000);
		}

		public bool StopScan()
		{
			return SendCmd((int)MTPCommandID.StopScan, 2000);
		}

        /// <summary>
        /// Enters drive or sense mode through a DataCollector, with a 4000 ms limit and 3 as its
        /// last argument. The collector's failure mask is returned; 300 is the starting value. Any
        /// other mode throws. Without an AlravikProject no calibration ID report is used and no raw
        /// frames are discarded.
        /// </summary>
        public uint EnterDriveSenseMode(PowerMode mode, uint key1 = 0, uint key2 = 0)
        {
            uint failureMask = 300;//default setting: no drive line, shorts
            if (mode == PowerMode.Drive || mode == PowerMode.Sense)
            {
                // The project's production globals decide whether the collector expects a
                // calibration ID report and how many first raw frames it drops.
                bool hasCalibIDReport = (AlravikProject != null) && AlravikProject.Production.Globals.UseCalibIDReport;
                var dataCollector = new DataCollector(this, hasCalibIDReport, (AlravikProject != null) ? AlravikProject.Production.Globals.DiscardFirstNRawFrames : 0);
                // The mode switch is wrapped in an Action so the DataCollector decides when to
                // send it while it collects frames.
                Action cmd = ()=> 
                {
                    SwitchPowerMode(mode, key1, key2);
                };
                string desc = mode == PowerMode.Drive ? "Enter drive mode" : "Enter sense mode";

                // Set before the command runs so that frames arriving during collection are
                // already treated as image data by DataType and the FPS counter.
                _powerMode = mode;
                failureMask = dataCollector.ExecuteCommand(cmd, desc, 4000, 3);
                // Frames collected during the switch are not left in the buffer for the display
                // worker.
                _dataBuffer.Clear();

                // Only a pair of non-zero keys is remembered; otherwise the default patterns from
                // InitDevice are restored.
                if (key1 != 0 && key2 != 0)
                {
                    SensePattern1 = key1;
                    SensePattern2 = key2;
                }
                else
                {
                    SensePattern1 = 178916010;
                    SensePattern2 = 89458005;
                }
                // Listeners re-read DataType, which is now Raw because the power mode is Drive or
                // Sense.
                OnDataTypeChanged();
            }
            else
            {
                // Any mode other than Drive or Sense ends here with ArgumentNullException.
                throw new ArgumentNullException();
            }

            return failureMask;
        }
		/// <summary>
		/// Drive mode sends no data. Sense mode sends the key twice as low and high 16-bit halves,
		/// without the 12-bit limit of SwitchPowerMode, and a zero key is still sent.
		/// </summary>
		public bool EnterDriveSenseModeImager(bool DriveMode, uint key = 0)
		{
			if (DriveMode)
			{
				return SendCmd((int)MTPCommandID.ImagerDriveMode, 2000);
			}

			List<Int16> setting = new List<Int16>();
			// Example: key 0x00010002 produces the words 2, 1, 2, 1.
			setting.Add((short)(key & 0xFFFF));
			setting.Add((short)((key >> 16) & 0xFFFF));
			setting.Add((short)(key & 0xFFFF));
			setting.Add((short)((key >> 16) & 0xFFFF));

			return SendCmd((int)MTPCommandID.ImagerSenseMode, setting);
		}

        /// <summary>
        /// These wrappers add nothing beyond delegating to the protocol; DataMode, ResetDevice and
        /// Board_StateChanged call them to reapply the mode.
        /// </summary>
        private bool SwitchToRaw()
        {
            return Protocol.SwitchToRaw();
        }
        private bool SwitchToTracking()
        {
            return Protocol.SwitchToTracking();
        }
        public uint DecodeCalibrationID(DataFrame frame)
        {
            return Protocol.DecodeCalibrationID(frame);
        }
		public bool SendDriverCmd(int cmdID)
		{
			return Protocol.SendDriverCmd(cmdID);
		}
        /// <summary>
        /// The frequency is sent as ten times its value, cut to a 16-bit word. Example: 123.45
        /// becomes 1234.5 and is sent as 1234.
        /// </summary>
        public bool SetScanFreq(double frequency)
        {
            frequency *= 10;

            List<Int16> freqData = new List<Int16>();
            freqData.Add((short)frequency);
            bool success1 = SendCmd((int)MTPCommandID.SetScanFrequency, freqData, 2000);

            //sleep and reset baseline, we need additional time to re init afe
            Thread.Sleep(100);
            // The pauses on each side of the baseline reset give the analog front end time to
            // settle; only the frequency command's result is returned.
            ResetBaseline();
            Thread.Sleep(100);

            return success1;
        }

        public bool SetupGainScan(int index)
        {
            // NORVAVAN protocols send nothing and return false; otherwise a successful response
            // updates FrequencyString.
            bool success = false;
            if (!IsNORVAVANProtocol)
            {
                List<byte> resp = new List<byte>();
                List<Int16> param = new List<short>();
                param.Add((short)index);
                success = (SendCmd((int)MTPCommandID.SetupGainScan, param, resp, 2000));
                if (success)
                {
                    double freq = Protocol.DecodeScanFrequency(resp);
                    FrequencyString = string.Format("Frequency: {0:0.#}kHz", freq);
                }
            }
            return success;
        }

        /// <summary>
        /// With no suggestion, the configured default frequency is used. Returns whether the
        /// frequency read back equals the one set, compared exactly.
        /// </summary>
        public bool EnableFrequencyHopping(bool enable, double suggestedFreq = 0)
        {
			double freq = 0;
            if (suggestedFreq == 0)
            {
                freq = Configuration.TouchConfig.Frequency.DefaultScanDiv10;
            }
            else
            {
                freq = suggestedFreq;
            }

            if (enable == false)
            {
                //move to another worst frequency
                if ( freq == Configuration.TouchConfig.Frequency.DefaultScanDiv10
                    || freq == Configuration.TouchConfig.Frequency.BackUpDiv10
                    || freq == Configuration.TouchConfig.Frequency.SecondBackUpDiv10)
                {
                    // When hopping is disabled and the chosen frequency is one of the three
                    // configured ones, it is moved up by 1 so the scan stays off them. Example: a
                    // default of 150 with no suggestion sends 151.
                    freq += 1;
                }
            }

            SetScanFreq(freq);

            return GetScanFreq() == freq;
        }
        public void GetPowerMode()
        {
            List<byte> respReport = new List<byte>();
            // PowerMode and its string change only when the query succeeds.
            if (SendCmd((int)MTPCommandID.GetPowerMode, null, respReport, 2000))
            {
                _powerMode = Protocol.DecodePowerMode(respReport);
                PowerModeString = string.Format("Power Mode: {0}", _powerMode.ToString());
            }
        }
        /// <summary>
        /// NORVAVAN protocols send no query; they decode from an empty response list.
        /// </summary>
        public double GetScanFreq()
        {
            double freq = 0;
            bool success = false;
            List<byte> resp = new List<byte>();
            if (!IsNORVAVANProtocol)
            {
                success = SendCmd((int)MTPCommandID.GetScanFrequency, null, resp, 2000);
            }
            if (success || IsNORVAVANProtocol)
            {
                freq = Protocol.DecodeScanFrequency(resp);
            }

            // The string is updated even on failure, showing "Frequency: 0kHz".
            FrequencyString = string.Format("Frequency: {0:0.#}kHz", freq);
            return freq;
        }

        public bool SetFrameRate(Int16 frameRate)
        {
            // The low byte of the rate is copied into both halves of the word. Example: 60 (0x3C)
            // becomes 0x3C3C.
            Int16 frame_rate = (short)((frameRate << 8) + (frameRate & 0xFF));

            List<Int16> frameInfo = BytesConverter.ToInt16List(frame_rate);
            return SendCmd((int)MTPCommandID.SetFrameRate, frameInfo, 2000);
        }
        public bool ResetBaseline()
        {
            // Sends command 0x34 with no data.
            return SendCmd(0x34, 2000);
        }
        public bool SetSensitivityMode(Int16 mode)
        {
            List<Int16> sensitivityInfo = BytesConverter.ToInt16List(mode);
            return SendCmd((int)MTPCommandID.SetSensitivity, sensitivityInfo, 2000);
        }
        /// <summary>
        /// NORVAVAN protocols only change the displayed frame type here and send no baseline-mode
        /// command.
        /// </summary>
        public bool SetBaselineMode(BaselineMode mode)
        {
            if(IsNORVAVANProtocol)
            {
                if(mode == BaselineMode.Off)
                {
                    TormeVanFrameType = TormeVanFrameType.BaselineOffFrame;
                }
                else
                {
                    EnableFrameType((uint)TormeVanFrameType.BaselineFrame, false);
                }

                return true;
            }
            // Other protocols send the mode as one word and pause 100 ms for the chip to apply it;
            // SendCmd(List<Int16>) routes its three-word command 0x28 here.
            List<Int16> baselineInfo = new List<Int16>();
            baselineInfo.Add((short)mode);
            bool success = SendCmd((int)MTPCommandID.SetBaseline, baselineInfo, 2000);
            Thread.Sleep(100);
            return success;
        }

        public bool SetOffsetMode()
        {
            // This and the next two offset setters pause 100 ms after sending, even when sending
            // failed.
            bool success = SendCmd((int)MTPCommandID.SetOffsetMode, 2000);
            Thread.Sleep(100);
            return success;
        }

		public bool SetSenseOffsetMode()
		{
			// Sense-offset and pixel-offset modes are power modes, so they also update the local
			// PowerMode before sending.
			bool success = SwitchPowerMode(PowerMode.SenseOffset);
			Thread.Sleep(100);
			return success;
		}

		public bool SetPixelOffsetMode()
		{
			bool success = SwitchPowerMode(PowerMode.PixelOffset);
			Thread.Sleep(100);
			return success;
		}

        public bool SetChannelOffset(short value)
        {
            List<Int16> offsetInfo = new List<Int16>();
            // One copy of the offset per channel of the current calibration table; the count of
            // channels sets the command length.
            for (int i = 0; i < Protocol.Configuration.CalibrationTable.Channels.Count; i++)
            {
                offsetInfo.Add(value);
            }
            bool success = SendCmd((int)MTPCommandID.SetOffset, offsetInfo, 2000);
            Thread.Sleep(100);
            return success;
        }
        public bool SetFp35TestConfig()
        {
            return SendCmd((int)MTPCommandID.SetFp35ImagerTestConfig, 2000);
        }
        public bool SetSmoothingMode(Int16 mode)
        {
            // The mode is converted to words by BytesConverter and sent as the command data.
            List<Int16> smoothingMode = BytesConverter.ToInt16List(mode);
            return SendCmd((int)MTPCommandID.SetSmoothMode, smoothingMode, 2000);
        }

        /// <summary>
        /// An tormeVan bridge reporting firmware build 0x80 is relabelled "MCU Board", which
        /// makes IsMCUBridge true and IsTormeVanBridge false.
        /// </summary>
        public string GetBirdgeVersion()
        {
            BridgeVersionString = _bridge.GetBridgeVersion();

			// The relabel depends on the firmware version already read, so it only applies after
			// chip info has been fetched.
			if (_firmwareVersion.Build == 0x80 && BridgeVersionString.Contains("tormeVan"))
			{
				BridgeVersionString = "MCU Board";
			}

            return BridgeVersionString;
        }

        /// <summary>
        /// Same command as the TouchImager reset in ResetDevice, without restoring any mode
        /// afterwards.
        /// </summary>
        private void ResetTouchFusion()
        {
            List<byte> input = new List<byte>();
            SendCmd(0xE8, input, 2000);
            Thread.Sleep(100);
            _dataBuffer.Clear();
        }
        /// <summary>
        /// IsPowerOn is set first, so a disconnect following power-off is not reported as
        /// unexpected. Phone links cannot switch power; powering on reloads the device, and
        /// powering off changes only the flag.
        /// </summary>
        public void PowerOnChip(bool on)
        {
            IsPowerOn = on;

            if (!IsPhone)
                _bridge.PowerChip(on);
            else
            {
                if (on)
                {
                    ReloadDevice();
                }
            }
        }
        /// <summary>
        /// Passed to the bridge unchanged; HookFrameEvent and RestoreFrameEvent call it around
        /// frame redirection.
        /// </summary>
        public void DisableConnection(bool disable)
        {
            _bridge.DisableConnection(disable);
        }
        public UInt16 ReadCRC(int start, int range)
        {
            return _bridge.ReadCRC(start, range);
        }
        public void EraseFlash()
        {
            _bridge.Erase();
        }
        /// <summary>
        /// Computes CRC-16 over hex[address] to hex[address + size - 1] and compares it with the
        /// CRC the bridge reads from the chip for the same range. The array is indexed by absolute
        /// address, so it must cover address plus size.
        /// </summary>
        public bool CompareFlashCRC(int address, byte[] hex, int size)
        {
            Crc16 crc = new Crc16();
            List<byte> crcData = new List<byte>();
            for (int i = 0; i < size; ++i)
            {
                crcData.Add(hex[address + i]);
            }
            UInt16 crcValue = crc.Calculate(crcData);

            return crcValue == ReadCRC(address, size);
        }

		/// <summary>
		/// Returns true only when the chip reaches the Ready state within 5 s after flashing. On
		/// any failure the status callback and the log get the message and ReloadDevice is tried.
		/// </summary>
		public bool Flash(int address, byte[] hex, int size, Action<string> setStatus)
		{
			bool success = false;
			try
			{
				if (setStatus != null)
				{
					setStatus("Flashing, please wait...");
				}
				// Cached version, lookup table and CRC are cleared first so the UI shows no stale
				// values for the old firmware.
				FirmwareVersion.Init();
				Protocol.Configuration.LookupTableX.Clear(); 
				ConfigCrcValue = "?";
				UpdateChipInfo();

				// The chip is put to sleep so it is not scanning while flash is written.
				EnterSleepMode(); // Force device to sleep

				// Reset before flashing so only a Ready state raised by the new firmware ends the
				// wait.
				SystemReadyEvent.Reset();
				_bridge.Flash(address, hex, size);

				if (!SystemReadyEvent.WaitOne(5000))//firmware magic takes about 3 seconds
				{
					throw new ApplicationException("Chip not reset");
				}
				if (setStatus != null)
				{
					setStatus("Flashing chip succeeded!");
				}
				success = true;
			}
			catch (Exception exp)
			{
				string err = string.Format("Failed to flash chip: {0}", exp.Message);
				if (setStatus != null)
				{
					setStatus(err);
				}
				ReloadDevice(); // Restore touch chip
				Logger.AddError(err);
			}
			return success;
		}
        #endregion //Firmware handling

		#region Events handling
        /// <summary>
        /// Handles bridge and chip life-cycle states: BridgeOK marks the bridge up, Init identifies
        /// the chip and sets up its protocol, Ready finishes setup and releases waiters, USBOk and
        /// all other states count as loss of the chip. Chip info notifications fire for every
        /// state.
        /// </summary>
        void Board_StateChanged(object sender, StateChangeEventArg e)
        {
            bool validProtocol = false;
            // The bridge answered, but the chip is not identified yet.
            if (e.State == STATE.BridgeOK)//bridge board connected
            {
                BridgeVersionString = _bridge.GetBridgeVersion();

                IsBridgeConnected = true;
                StatusString = "Connecting Chip";
                IsPowerOn = true;
            }
            else if (e.State == STATE.Init)//chip connected
            {
                Logger.AddMessage("System initialization...");

                // Starts from a clean chip identity so values from a previous chip do not leak
                // into protocol selection.
                InitChipInfo();
                IsPowerOn = true;
                _powerMode = PowerMode.Active;
                BridgeVersionString = _bridge.GetBridgeVersion();
                IsBridgeConnected = true;
                // ADB bridges are switched to tracking mode before the chip is queried.
                if (_bridge is ADBBridge)
                {
                    SwitchToTracking();
                }

                // Protocol choice order: MTP chips by firmware protocol, then by bridge type
                // (tormeVan, MCU), then Touch Fusion chip IDs, then the firmware protocol number.
                if (GetChipInfo(out _firmwareVersion, out _chipID, out _chipRev))
                {
                    if (ChipID != ChipID.Unknown)
                    {
                        if (ChipID == ChipID.MTP)
                        {
                            // Firmware protocol 1 selects SDTTP1; any other number keeps the
                            // current protocol.
                            ushort ii = _firmwareVersion.Protocol;
                            if (ii == 1 && (Protocol is ProtocolSDTTP1) == false)
                            {
                                Protocol = new ProtocolSDTTP1(this);
                            }
                        }
                        else if (IsTormeVanBridge)
                        {
                            if (Support.IsImagerID(ChipID))
                            {
								// A new SDTTP2 protocol is built when the chip differs from the
								// protocol's or outside production mode; a failed DLL set-up marks
								// the chip Unknown. In production with the same chip, the protocol
								// is kept and the DLL is set up again with chip 0.
								if (Protocol.ChipID != ChipID || IsInProductionMode == false)
								{
									Protocol = new ProtocolSDTTP2(this);
									ITBBCfgFile = ((ProtocolSDTTP2)Protocol).CfgFileName;
									if (_bridge.InitTouchDLL((int)ChipID, ITBBCfgFile) != 0)
									{
										ChipID = ChipID.Unknown;
										Logger.AddError("Touch DLL initialization failed");
									}
								}
								else
								{
									ITBBCfgFile = ((ProtocolSDTTP2)Protocol).CfgFileName;
									_bridge.InitTouchDLL(0, ITBBCfgFile);
								}
                            }
                            else
							{
								// Non-imager chips on a tormeVan bridge, and every chip on an MCU
								// bridge below, use the Max11876 P8 protocol.
								if ((Protocol is ProtocolMax11876P8) == false)
								{
									Protocol = new ProtocolMax11876P8(this);
								}
							}
                        }
						else if (IsMCUBridge)
						{
							if ((Protocol is ProtocolMax11876P8) == false)
							{
								Protocol = new ProtocolMax11876P8(this);
							}
						}
                        else if (ChipID == ChipID.MAX11925)
                        {
                            // Each Touch Fusion chip passes its own first argument to
                            // InitTouchFusion; a non-zero result marks the chip Unknown, so the
                            // generic fallback below takes over.
                            if (_bridge.InitTouchFusion(1, 0, FirmwareVersion.Protocol, FirmwareVersion.Build, CfgPath) == 0)
                            {
                                Protocol = new ProtocolMax11925P11(this);
                            }
                            else
                            {
                                ChipID = ChipID.Unknown;
                                Logger.AddError("Touch Fusion initialization failed");
                            }
                        }
                        else if (ChipID == ChipID.MAX11936)
                        {
                            if (_bridge.InitTouchFusion(1, 0, FirmwareVersion.Protocol, FirmwareVersion.Build, CfgPath) == 0)
                            {
                                Protocol = new ProtocolMax11925P11(this);
                            }
                            else
                            {
                                ChipID = ChipID.Unknown;
                                Logger.AddError("Touch Fusion initialization failed");
                            }
                        }
                        else if (ChipID == ChipID.QTC800T)
                        {
                            if (_bridge.InitTouchFusion(2, 0, FirmwareVersion.Protocol, FirmwareVersion.Build, CfgPath) == 0)
                            {
                                Protocol = new ProtocolMax11945P12(this);
                            }
                            else
                            {
                                ChipID = ChipID.Unknown;
                                Logger.AddError("Touch Fusion 2 initialization failed");
                            }
                        }
                        else if (ChipID == ChipID.QTC800S)
                        {
                            if (_bridge.InitTouchFusion(4, 0, FirmwareVersion.Protocol, FirmwareVersion.Build, CfgPath) == 0)
                            {
                                Protocol = new ProtocolTC800P13(this);
                            }
                            else
                            {
                                ChipID = ChipID.Unknown;
                                Logger.AddError("Touch Fusion 4 initialization failed");
                            }
                        }
                        else if (ChipID == ChipID.QTC801S)
                        {
                            if (_bridge.InitTouchFusion(5, 0, FirmwareVersion.Protocol, FirmwareVersion.Build, CfgPath) == 0)
                            {
                                Protocol = new ProtocolTC800P13(this);
                            }
                            else
                            {
                                ChipID = ChipID.Unknown;
                                Logger.AddError("Touch Fusion 4P initialization failed");
                            }
                        }
                        else
                        {
                            // Firmware protocols 4 to 8 map to their protocol classes; an instance
                            // of the right class is reused. Any other number keeps the current
                            // protocol.
                            switch (_firmwareVersion.Protocol)
                            {
                                case 4:
                                    validProtocol = Protocol is ProtocolMax11871P4;
                                    if (!validProtocol)
                                    {
                                        Protocol = new ProtocolMax11871P4(this);
                                    }
                                    break;
                                case 5:
                                    validProtocol = Protocol is ProtocolMax11871P5;
                                    if (!validProtocol)
                                    {
                                        Protocol = new ProtocolMax11871P5(this);
                                    }
                                    break;
                                case 6:
                                    validProtocol = Protocol is ProtocolMax11871P6;
                                    if (!validProtocol)
                                    {
                                        Protocol = new ProtocolMax11871P6(this);
                                    }
                                    break;
                                case 7:
                                    validProtocol = Protocol is ProtocolMax11871P7;
                                    if (!validProtocol)
                                    {
                                        Protocol = new ProtocolMax11871P7(this);
                                    }
                                    break;
                                case 8:
                                    // Protocol 8 only picks a class for MAX11874 and MAX11876;
                                    // other chips keep the current protocol.
                                    if (ChipID == ChipID.MAX11874)
                                    {
                                        if (!(Protocol is ProtocolMax11874P8))
                                            Protocol = new ProtocolMax11874P8(this);
                                    }
                                    else if (ChipID == ChipID.MAX11876)
                                    {
                                        if (!(Protocol is ProtocolMax11876P8))
                                            Protocol = new ProtocolMax11876P8(this);
                                    }
                                    break;
                            }
                        }

                        try
                        {
                            // validProtocol is overwritten by InitSeq's result, so every branch,
                            // including the Touch Fusion ones, is judged by it.
                            validProtocol = Protocol.InitSeq();
                        }
                        catch (Exception exp)
                        {
                            Logger.AddError("Failed to init protocol: {0}", exp.Message);
                        }

                        // A failing or throwing InitSeq marks the chip Unknown, so the generic
                        // fallback below runs.
                        if (!validProtocol)
                        {
                            ChipID = ChipID.Unknown;
                            Logger.AddError("Initialization failed");
                        }
                    }

                    // Unknown chips and protocols fall back to a generic ProtocolBase sized from
                    // the saved settings, which OpenDataBridge and SetGenericParams keep up to
                    // date.
                    if (ChipID == ChipID.Unknown || Protocol.Version == ProtocolVersion.Unknown)
                    {
                        Protocol = new ProtocolBase(this);
                        Protocol.Configuration.TouchConfig.TxCount = Properties.Settings.Default.TxCount;
                        Protocol.Configuration.TouchConfig.RxCount = Properties.Settings.Default.RxCount;
                        Protocol.Configuration.TouchConfig.Range.X = Properties.Settings.Default.XRange;
                        Protocol.Configuration.TouchConfig.Range.Y = Properties.Settings.Default.YRange;
                        IsColSeqIncrease = Properties.Settings.Default.ColMappingSeqIncrease;
                        if (IsColSeqIncrease)
                        {
                            Protocol.Configuration.TouchConfig.ColMappingSequence = ColMappingSeq.Increase;
                        }
                        else
                        {
                            Protocol.Configuration.TouchConfig.ColMappingSequence = ColMappingSeq.Decrease;
                        }
                        Protocol.InitSeq();
                        Logger.AddMessage("Device or protocol is not supported, generic device is used");
                    }

					// Discrete buttons are read only for non-NORVAVAN protocols.
					if (IsNORVAVANProtocol == false)
					{
						UpdateButtonInfo();
					}

					// Channel order lists are rebuilt for whichever protocol was chosen.
					UpdateRowColMappingInfo();

					// Reapplies the user's data mode, since the chip may have come up in the other
					// mode.
					if (DataMode == DataMode.Raw)
					{
						SwitchToRaw();
					}
					else
					{
						SwitchToTracking();
					}

					if (ProtocolVersion < ProtocolVersion.TouchImager)
					{
						// Converts the configured default power mode by name, so its text must
						// match a PowerMode member.
						_powerMode = (PowerMode)Enum.Parse(typeof(PowerMode), Configuration.TouchConfig.DefaultPowerMode.ToString());
						PowerModeString = string.Format("Power Mode: {0}", _powerMode.ToString());
					}

					IsDeviceReady = true;
                    StatusString = "Connected";
                }
                else
                {
                    // Chip info could not be read, so the bridge is told and the device stays not
                    // ready.
                    _bridge.NotifyDeviceConnectFail();
                }
            }
            else if (e.State == STATE.Ready)//device ready, its safe to stat tracking
            {
                // NORVAVAN chips skip the serial read; every chip is put in force-active mode
                // before ReloadDevice and Flash are released.
                if (IsNORVAVANProtocol == false)
                {
                    ReadChipSerialNumber();
                }
                EnterForceActiveMode();
                Logger.AddMessage("System ready");
                SystemReadyEvent.Set();
            }
            else
            {
                // USBOk only changes the status text, but the reset of flags further down still
                // applies to it.
                if (e.State == STATE.USBOk)
                {
                    StatusString = "Connecting Bridge";
                }
                else
                {
                    //if _isPowerOn flag is false, it means user selected disconnect to device, not due to unexpected disconnect
                    if (BridgeType == (int)BridgeID.MAXBRIDGE)
                        StatusString = "MaxBridge Disconnected";
                    else if (BridgeType == (int)BridgeID.ADBUSB)
                        StatusString = "ADB USB Disconnected";
                    else if (BridgeType == (int)BridgeID.ADBWIFI)
                        StatusString = "ADB WiFi Disconnected";
                    else if (BridgeType == (int)BridgeID.TCP)
                        StatusString = "TCP Disconnected";
                    else if (BridgeType == (int)BridgeID.TormeVan)
                        StatusString = "tormeVan Bridge Disconnected";
                    else
                        StatusString = "DataBridge Disconnected";

                    // IsPowerOn still being true means the user did not power the chip off, so the
                    // loss is signalled as unexpected.
                    if (IsPowerOn)
                    {
                        _usbUnexpectedDisconnectedEvent.Set();
                    }

                    // With no project loaded and outside production mode, the in-memory
                    // configuration is replaced by an empty one.
                    if (AlravikProject == null && !IsInProductionMode)
                    {
                        MemoryConfiguration = new ConfigSetBase();
                    }
                }
                // Both USBOk and real disconnects clear the power, bridge and ready flags, the
                // button count and the stored idle baseline image.
                IsPowerOn = false;
                IsBridgeConnected = false;
                IsDeviceReady = false;
                NumOfButtons = 0;

                IdleBaselineStockImage = null;

                Protocol.Configuration.TouchConfig.ImageFactorTableChecksumFromChip = 0;
            }

            // Runs for every state so bound labels and buttons follow the new chip state.
            UpdateChipInfo();
            if (!IsProductionFullScreen)
            {
                OnChipStateChanged(e);
            }
        }

		/// <summary>
		/// Play and StopPlay only toggle the playback flag and refresh the screen; Play also raises
		/// DataBridgePlayStarted with null args. Other states go through Board_StateChanged like a
		/// live bridge.
		/// </summary>
		void DataBridge_StateChanged(object sender, StateChangeEventArg e)
		{
			if (e.State == STATE.Play)
			{
			    if (this.DataBridgePlayStarted != null)
			        this.DataBridgePlayStarted(this, null);
                IsDataBridgeStopped = false;
                Support.RefreshScreen();
			}
			else if (e.State == STATE.StopPlay)
			{
				IsDataBridgeStopped = true;
				Support.RefreshScreen();
			}
			else
			{
				Board_StateChanged(sender, e);
			}
		}
		/// <summary>
		/// Raises notifications for every property derived from chip identity, firmware or
		/// protocol, since their values are computed on read.
		/// </summary>
		private void UpdateChipInfo()
        {
			OnPropertyChanged("FirmwareVersion");
			OnPropertyChanged("FirmwareVersionString");

            OnPropertyChanged("ProtocolAndBuildNumberString");
            OnPropertyChanged("FirmwareVersionAndProtocolString");
            OnPropertyChanged("ChipID");
            OnPropertyChanged("Serial");
            OnPropertyChanged("ShowEncryptionChoice");
            OnPropertyChanged("ShowFlashButton");
            OnPropertyChanged("ShowBinGeneratorButton");
            OnPropertyChanged("IsLandscape");
            OnPropertyChanged("IsDataBridge");
            OnPropertyChanged("ShowWizardTab");
            OnPropertyChanged("ShowRuntimeCmdUI");
            OnPropertyChanged("HasDriveMode");
            OnPropertyChanged("ShowDriveModeButton");
            OnPropertyChanged("ShowSenseModeButton");
            OnPropertyChanged("IsNORVAVANProtocol");
        }
        /// <summary>
        /// Each discrete button whose channel number is not -1 is enabled and counted. Example:
        /// numbers [0, -1, 2] give enables [true, false, true] and NumOfButtons 2.
        /// NumOfButtonChanged is raised even when nothing changed.
        /// </summary>
        public void UpdateButtonInfo()
        {
            NumOfButtons = 0;
            List<Channels> buttonList = Configuration.TouchConfig.DiscreteButtons;
            ButtonEnableArgs e = new ButtonEnableArgs(buttonList.Count);
            for (int i = 0; i < buttonList.Count; i++)
            {
                if (buttonList[i].Number != -1)
                {
                    e.ButtonEnables[i] = true;
                    NumOfButtons++;
                }
            }
            if (NumOfButtonChanged != null)
                NumOfButtonChanged(this, e);
        }

        /// <summary>
        /// Builds TxSeq and RxSeq by placing each channel at its logical Number and keeping the
        /// used positions in order, then TxOrder and RxOrder as the rank of each entry in the
        /// sorted sequence. For an Unknown protocol all four lists become null.
        /// </summary>
        public void UpdateRowColMappingInfo()
        {
            if (ProtocolVersion == ProtocolVersion.Unknown)
            {
                TxSeq = null;
                RxSeq = null;

                TxOrder = null;
                RxOrder = null;
            }
            else
            {
                List<int> Tx = new List<int>();
                for (int i = 0; i < Configuration.TouchConfig.TxArray.Count; i++)
                {
                    Tx.Add(255);
                }
                //found max connection number on pcb matched with report
                foreach (Channels c in Configuration.TouchConfig.TxArray)
                {
                    // A Number of 255 means unused. Tx Numbers must be below the length of the Tx
                    // array, while Rx Numbers below must be below RxCount.
                    if ((c.Number != 255)
                        && (c.Number < Configuration.TouchConfig.TxArray.Count)
                        && c.Number >= 0)
                        Tx[(int)c.Number] = (int)c.Channel;
                }
                TxSeq = new List<byte>();
                foreach (int cc in Tx)
                {
                    byte ccc = (byte)cc;
                    if (ccc != 255)
                    {
                        // TouchImager and later protocols number channels from 1, so 1 is added to
                        // each channel.
                        if (ProtocolVersion >= ProtocolVersion.TouchImager)
                            TxSeq.Add((byte)(ccc + 1));
                        else
                            TxSeq.Add(ccc);
                    }
                }
                // A sequence whose length differs from the configured count is dropped and its
                // order list ends up null as well.
                if (TxSeq.Count != Configuration.TouchConfig.TxCount)
                {
                    Logger.AddError("Incorrect Tx channel mapping: Tx count mismatch.");
                    TxSeq = null;
                }

                List<int> Rx = new List<int>();
                for (int i = 0; i < Configuration.TouchConfig.RxArray.Count; i++)
                {
                    Rx.Add(255);
                }
                foreach (Channels c in Configuration.TouchConfig.RxArray)
                {
                    if ((c.Number != 255)
                        && (c.Number < Configuration.TouchConfig.RxCount)
                        && c.Number >= 0)
                        Rx[(int)c.Number] = (int)c.Channel;
                }
                RxSeq = new List<byte>();
                foreach (int cc in Rx)
                {
                    byte ccc = (byte)cc;
                    if (ccc != 255)
                    {
                        if (ProtocolVersion >= ProtocolVersion.TouchImager)
                            RxSeq.Add((byte)(ccc + 1));
                        else
                            RxSeq.Add(ccc);
                    }
                }
                if (RxSeq.Count != Configuration.TouchConfig.RxCount)
                {
                    Logger.AddError("Incorrect Rx channel mapping: Rx count mismatch.");
                    RxSeq = null;
                }

            }
            if (TxSeq != null)
            {
                // Example: TxSeq [5, 3, 9] sorts to [3, 5, 9], so TxOrder is [1, 0, 2]. IndexOf
                // returns the first match, so repeated channels share one rank.
                List<byte> TxSeqOrdered = new List<byte>(from i in TxSeq orderby i select i);
                TxOrder = new List<byte>();
                for (int i = 0; i < TxSeq.Count; i++)
                {
                    int idx = TxSeqOrdered.IndexOf(TxSeq[i]);
                    TxOrder.Add((byte)idx);
                }
            }
            else
            {
                TxOrder = null;
            }
            if (RxSeq != null)
            {
                List<byte> RxSeqOrdered = new List<byte>(from i in RxSeq orderby i select i);
                RxOrder = new List<byte>();
                for (int i = 0; i < RxSeq.Count; i++)
                {
                    int idx = RxSeqOrdered.IndexOf(RxSeq[i]);
                    RxOrder.Add((byte)idx);
                }
            }
            else
            {
                RxOrder = null;
            }
        }

        /// <summary>
        /// Touch events are forwarded unchanged to TouchReceived, without passing through the
        /// buffer or worker.
        /// </summary>
        private void Board_TouchReceived(object sender, TouchEventArg e)
        {
            OnTouchReceived(e);
        }
		/// <summary>
		/// Called for each packet from the bridge or from a source hooked with HookFrameEvent. It
		/// only records the status word, queues the packet and counts reports; decoding happens in
		/// the worker.
		/// </summary>
		private void Board_FrameReceived(object sender, FrameEventArg e)
		{
            // First, check if this is a status report
            if (Protocol.IsStatusReport(e.Bytes))
            {
                // Bytes 6 and 7 of a status report, low byte first. Example: 0x01 and 0x02 give
                // 0x0201.
                ChipStatusReport = (ushort)(e.Bytes[6] + (e.Bytes[7] << 8));
            }

            // The arrival time stored here becomes the frame's time stamp in the worker.
            if (!_dataBuffer.Put(e.Bytes, Watch.Now))
            {
                Logger.AddMessage("Buffer Overflow");
            }
            _dataArrivedEvent.Set();

            //fps counter
            TimeSpan span = new TimeSpan(Watch.Now.Ticks - _fpsRefreshTime.Ticks);
            // Touch reports are counted while tracking outside Drive and Sense modes; otherwise
            // raw reports are counted. The rate is recomputed only when a packet arrives after
            // more than one second, so the worker's timeout is what drops it to zero.
            if (DataMode == DataMode.Tracking && _powerMode != PowerMode.Drive && _powerMode != PowerMode.Sense)
            {
                if (Protocol.IsTouchReport(e.Bytes))
                {
                    _touchReportCount++;
                }

                if (span.TotalMilliseconds > 1000)
                {
                    // Rounded to the nearest integer. Example: 45 reports over 1020 ms give 44.1
                    // plus 0.5, stored as 44.
                    FramePerSecond = (int)(_touchReportCount * 1000.0 / span.TotalMilliseconds + 0.5);
                    _touchReportCount = 0;
                    _fpsRefreshTime = Watch.Now;
                }
            }
            else
            {
                // With an Unknown protocol decoded as MTP, every packet counts as raw once the
                // worker has seen one valid MTP frame.
                if (ProtocolVersion == ProtocolVersion.Unknown
                    && UseMTPProtocol
                    && _validMTPFrame)
                {
                    _rawReportCount++;
                }
                else
                {
                    if (Protocol.IsRawReport(e.Bytes))
                    {
                        _rawReportCount++;
                    }
                }

                if (span.TotalMilliseconds > 1000)
                {
                    FramePerSecond = (int)(_rawReportCount * 1000.0 / span.TotalMilliseconds + 0.5);
                    _rawReportCount = 0;
                    _fpsRefreshTime = Watch.Now;
                }
            }
		}

        /// <summary>
        /// ChipStateChanged passes the bridge's state argument through unchanged;
        /// Board_StateChanged skips it during full-screen production runs.
        /// </summary>
        void OnChipStateChanged(StateChangeEventArg arg)
        {
            if (ChipStateChanged != null)
                ChipStateChanged(this, arg);
        }
        void OnDataTypeChanged()
        {
            // DataType is computed, so its notification is raised here whenever the data mode or
            // drive and sense mode changes.
            OnPropertyChanged("DataType");
            if (DataTypeChanged != null)
            {
                DataTypeChanged(this, new EventArgs());
            }
        }
        void OnTouchReceived(TouchEventArg touchData)
        {
            if (TouchReceived != null)
            {
                TouchReceived(this, touchData);
            }
        }

		/// <summary>
		/// Serialises OnFrameProcessed between the worker and setters called on other threads.
		/// </summary>
		private object _syncObject = new object();
		/// <summary>
		/// The single frame all decoding writes into; listeners receive this same object each time,
		/// and its contents change with the next packet.
		/// </summary>
		private DataFrame _frame = new DataFrame();	
		
	    /// <summary>
	    /// Null frames are ignored. Listeners run first, then the frame is forwarded to the
	    /// Communicator server and to the named pipe, all while the lock is held.
	    /// </summary>
	    void OnFrameProcessed(DataFrame frame)
		{
			if (frame != null)
			{
				bool lockTaken = false;
				try 
                {
					Monitor.Enter(_syncObject, ref lockTaken);

					if (FrameProcessed != null)
					{
						FrameProcessed(this, frame);
					}

					// Forwarding is skipped in production mode and while InTesting is true.
					if (_ipcComm != null && _ipcComm.IsConnected && !IsInProductionMode && !InTesting)
					{
						StringBuilder sb = new StringBuilder();
						if (frame.FrameType == DataFrame.Type.Touch)
						{
							for (int i = 0; i < frame.TouchList.Count; ++i)
							{
								// Only touches with Z above 0 are listed, with IDs counted from 1
								// by their position in the touch list.
								if (frame.TouchList[i].Z > 0)
								{
									sb.AppendLine(string.Format("ID={0,8}, X={1,8}, Y={2,8}", (i + 1), frame.TouchList[i].X, frame.TouchList[i].Y));
								}
							}

							_ipcComm.SendJSONMessage(CommJSONType.TouchCoordinates, string.Empty, sb.ToString(), string.Empty, 2000);

						}
						else 
						{
							// Rotated frames are written with Rx as rows, so the text matches the
							// on-screen orientation.
							if (IsRotateFrame)
							{
								for (int i = 0; i < frame.RawData.RxCount; i++)
								{
									for (int j = 0; j < frame.RawData.TxCount; j++)
									{
										sb.AppendFormat("{0,8}, ", frame.RawData.Matrix[j][i].Value);
                                    }
									sb.AppendLine();
								}
							}
							else
							{
								for (int i = 0; i < frame.RawData.TxCount; i++)
								{
									for (int j = 0; j < frame.RawData.RxCount; j++)
									{
										sb.AppendFormat("{0,8}, ", frame.RawData.Matrix[i][j].Value);
                                    }
									sb.AppendLine();
								}
							}
                            _ipcComm.SendJSONMessage(CommJSONType.RawFrame, FrameCountString, sb.ToString(), string.Empty, 2000);
						}
					}

					// Only touch frames go to the pipe, and only while a client is connected.
					if (frame.FrameType == DataFrame.Type.Touch 
						&& _ipcServer != null && _ipcServer.IsConnected)
					{
						try
						{
							if (_ipcBuffer == null)
							{
								// Room for ten touches of six bytes each; the full 60 bytes are
								// written whatever the touch count.
								_ipcBuffer = new byte[60];
							}

							for (int i = 0; i < frame.TouchList.Count; ++i)
							{
								Int16 x = (Int16)frame.TouchList[i].X;
								Int16 y = (Int16)frame.TouchList[i].Y;
								Int16 z = (Int16)frame.TouchList[i].Z;
								// Each touch is X, Y and Z as 16-bit values, low byte first. A
								// frame with more than ten touches runs past the buffer, which
								// ends in the catch below.
								_ipcBuffer[i * 6] = (byte)(x & 0xFF);
								_ipcBuffer[i * 6 + 1] = (byte)(x >> 8);
								_ipcBuffer[i * 6 + 2] = (byte)(y & 0xFF);
								_ipcBuffer[i * 6 + 3] = (byte)(y >> 8);
								_ipcBuffer[i * 6 + 4] = (byte)(z & 0xFF);
								_ipcBuffer[i * 6 + 5] = (byte)(z >> 8);
							}
							_ipcServer.Write(_ipcBuffer, 0, _ipcBuffer.Length);
						}
						catch (Exception exp)
						{
							// Any write failure closes the pipe; IPCSeverMonitor's loop later
							// recreates it.
							if (_ipcServer != null)
							{
								_ipcServer.Close();
							}
							Logger.AddError("IPC Communication error: {0} IPC server is shutdown.", exp.Message);
						}
					}
				}
				finally
				{
					if (lockTaken) 
                        Monitor.Exit(_syncObject);
				}
			}
		}
		#endregion //event handling

		#region Helper functions
		/// <summary>
		/// Set by DecodeMTPFrame through a ref argument, read by the FPS counter, and cleared by
		/// InitChipInfo.
		/// </summary>
		private bool _validMTPFrame;

        /// <summary>
        /// Sets one bit for every processing stage image that holds data; an image with
        /// int.MaxValue as minimum and int.MinValue as maximum counts as empty. Example: only
        /// baseline and noise data give 0x0001 | 0x0400 = 0x0401.
        /// </summary>
        private int CheckChannelAvailability(DataFrame frame)
        {
            int chnl = 0;

            if (frame.BaselineFrame.MinRawPixelValue == int.MaxValue && frame.BaselineFrame.MaxRawPixelValue == int.MinValue)
            {
                // No baseline Data
                chnl &= ~0x0001;
            }
            else
            {
                chnl |= 0x0001;
            }
            if (frame.AfterBaselineFrame.MinRawPixelValue == int.MaxValue && frame.AfterBaselineFrame.MaxRawPixelValue == int.MinValue)
            {
                // No AfterBaseline Data
                chnl &= ~0x0002;
            }
            else
            {
                chnl |= 0x0002;
            }
            if (frame.AfterDisplayNoiseFilterFrame.MinRawPixelValue == int.MaxValue && frame.AfterDisplayNoiseFilterFrame.MaxRawPixelValue == int.MinValue)
            {
                // No AfterDnf Data
                chnl &= ~0x0004;
            }
            else
            {
                chnl |= 0x0004;
            }
            if (frame.AfterChargerNoiseFilterFrame.MinRawPixelValue == int.MaxValue && frame.AfterChargerNoiseFilterFrame.MaxRawPixelValue == int.MinValue)
            {
                // No AfterCnf Data
                chnl &= ~0x0008;
            }
            else
            {
                chnl |= 0x0008;
            }
            if (frame.AfterPalmRejectionFrame.MinRawPixelValue == int.MaxValue && frame.AfterPalmRejectionFrame.MaxRawPixelValue == int.MinValue)
            {
                // No AfterPr Data
                chnl &= ~0x0010;
            }
            else
            {
                chnl |= 0x0010;
            }
            if (frame.WaterMapImage.MinRawPixelValue == int.MaxValue && frame.WaterMapImage.MaxRawPixelValue == int.MinValue)
            {
                // No water map Data
                chnl &= ~0x0020;
            }
            else
            {
                chnl |= 0x0020;
            }
            if (frame.AfterWaterRejectionBlob.MinRawPixelValue == int.MaxValue && frame.AfterWaterRejectionBlob.MaxRawPixelValue == int.MinValue)
            {
                // No AfterWr Data
                chnl &= ~0x0040;
            }
            else
            {
                chnl |= 0x0040;
            }
            if (frame.AfterWaterRejectionFrame.MinRawPixelValue == int.MaxValue && frame.AfterWaterRejectionFrame.MaxRawPixelValue == int.MinValue)
            {
                // No AfterWr(processed) Data
                chnl &= ~0x0080;
            }
            else
            {
                chnl |= 0x0080;
            }
            if (frame.BaselineOffFrame.MinRawPixelValue == int.MaxValue && frame.BaselineOffFrame.MaxRawPixelValue == int.MinValue)
            {
                // No BaselineOff Data
                chnl &= ~0x0100;
            }
            else
            {
                chnl |= 0x0100;
            }
            if (frame.HybridFrame.MinRawPixelValue == int.MaxValue && frame.HybridFrame.MaxRawPixelValue == int.MinValue)
            {
                // No Hybrid Data
                chnl &= ~0x0200;
            }
            else
            {
                chnl |= 0x0200;
            }
            if (frame.NoiseFrame.MinRawPixelValue == int.MaxValue && frame.NoiseFrame.MaxRawPixelValue == int.MinValue)
            {
                // No Noise Data
                chnl &= ~0x0400;
            }
            else
            {
                chnl |= 0x0400;
            }
            if (frame.IdleBaselineFrame.MinRawPixelValue == int.MaxValue && frame.IdleBaselineFrame.MaxRawPixelValue == int.MinValue)
            {
                // No IdleBaseline Data
                chnl &= ~0x0800;
            }
            else
            {
                chnl |= 0x0800;
            }
            if (frame.Baseline2DDiffFrame.MinRawPixelValue == int.MaxValue && frame.Baseline2DDiffFrame.MaxRawPixelValue == int.MinValue)
            {
                // No Baseline2DDiff Data
                chnl &= ~0x1000;
            }
            else
            {
                chnl |= 0x1000;
            }
            if (frame.IdleBaselineUpdateFrame.MinRawPixelValue == int.MaxValue && frame.IdleBaselineUpdateFrame.MaxRawPixelValue == int.MinValue)
            {
                // No IdleBaselineUpdate Data
                chnl &= ~0x2000;
            }
            else
            {
                chnl |= 0x2000;
            }

            return chnl;
        }

        #region User defined image display
        /// <summary>
        /// Per-user visibility flags for selectable frame types, rebuilt from CurrentUser by
        /// UpdateUserPermissionItems.
        /// </summary>
        private bool _showAlgoFrameType1;
        private bool _showAlgoFrameType2;
        private bool _showAlgoFrameType4;
        private bool _showAlgoFrameType8;
        private bool _showAlgoFrameType16;
        private bool _showAlgoFrameType32;
        private bool _showAlgoFrameType64;
        private bool _showAlgoFrameType128;
        private bool _showAlgoFrameType256;
        private bool _showHybridFrameType;
        private bool _showNoiseFrameType;
        private bool _showIdelBaselineFrameType;
        private bool _showIdelBaselineUpdateFrameType;
        private bool _show;

        /// <summary>
        /// Logic for display user selectable image frame
        /// </summary>
        private void UpdateUserPermissionItems()
        {
            //for algorithm frame
            if ((CurrentUser.AlgoFrame & 0x0001u) != 0)
            {
                // AlgoFrame bits 0 to 8 map to the nine algorithm frame flags in order. Example:
                // AlgoFrame 0x0005 enables types 1 and 4 only.
                _showAlgoFrameType1 = true;
            }
            else
            {
                _showAlgoFrameType1 = false;
            }

            if ((CurrentUser.AlgoFrame & 0x0002u) != 0)
            {
                _showAlgoFrameType2 = true;
            }
            else
            {
                _showAlgoFrameType2 = false;
            }

            if ((CurrentUser.AlgoFrame & 0x0004u) != 0)
            {
                _showAlgoFrameType4 = true;
            }
            else
            {
                _showAlgoFrameType4 = false;
            }

            if ((CurrentUser.AlgoFrame & 0x0008u) != 0)
            {
                _showAlgoFrameType8 = true;
            }
            else
            {
                _showAlgoFrameType8 = false;
            }

            if ((CurrentUser.AlgoFrame & 0x0010u) != 0)
            {
                _showAlgoFrameType16 = true;
            }
            else
            {
                _showAlgoFrameType16 = false;
            }

            if ((CurrentUser.AlgoFrame & 0x0020u) != 0)
            {
                _showAlgoFrameType32 = true;
            }
            else
            {
                _showAlgoFrameType32 = false;
            }

            if ((CurrentUser.AlgoFrame & 0x0040u) != 0)
            {
                _showAlgoFrameType64 = true;
            }
            else
            {
                _showAlgoFrameType64 = false;
            }

            if ((CurrentUser.AlgoFrame & 0x0080u) != 0)
            {
                _showAlgoFrameType128 = true;
            }
            else
            {
                _showAlgoFrameType128 = false;
            }

            if ((CurrentUser.AlgoFrame & 0x0100u) != 0)
            {
                _showAlgoFrameType256 = true;
            }
            else
            {
                _showAlgoFrameType256 = false;
            }

            //for AFE internal frame
            if ((CurrentUser.AFEFrame & 0x0001u) != 0)
            {
                // AFEFrame bits 0 to 3 map to hybrid, noise, idle baseline and idle baseline
                // update frames.
                _showHybridFrameType = true;
            }
            else
            {
                _showHybridFrameType = false;
            }

            if ((CurrentUser.AFEFrame & 0x0002u) != 0)
            {
                _showNoiseFrameType = true;
            }
            else
            {
                _showNoiseFrameType = false;
            }

            if ((CurrentUser.AFEFrame & 0x0004u) != 0)
            {
                _showIdelBaselineFrameType = true;
            }
            else
            {
                _showIdelBaselineFrameType = false;
            }

            if ((CurrentUser.AFEFrame & 0x0008u) != 0)
            {
                _showIdelBaselineUpdateFrameType = true;
            }
            else
            {
                _showIdelBaselineUpdateFrameType = false;
            }

            // ShowType is true when at least one flag is set.
            if (_showAlgoFrameType1 | _showAlgoFrameType2 | _showAlgoFrameType4 | _showAlgoFrameType8 | _showAlgoFrameType16 | _showAlgoFrameType32
                | _showAlgoFrameType64 | _showAlgoFrameType128 | _showAlgoFrameType256 | _showHybridFrameType | _showNoiseFrameType | _showIdelBaselineFrameType | _showIdelBaselineUpdateFrameType)
            {
                _show = true;
            }
            else
            {
                _show = false;
            }

            // Notifications are raised here because the flags are written to their fields
            // directly.
            OnPropertyChanged("ShowAlgoFrameType1");
            OnPropertyChanged("ShowAlgoFrameType2");
            OnPropertyChanged("ShowAlgoFrameType4");
            OnPropertyChanged("ShowAlgoFrameType8");
            OnPropertyChanged("ShowAlgoFrameType16");
            OnPropertyChanged("ShowAlgoFrameType32");
            OnPropertyChanged("ShowAlgoFrameType64");
            OnPropertyChanged("ShowAlgoFrameType128");
            OnPropertyChanged("ShowAlgoFrameType256");
            OnPropertyChanged("ShowHybridFrameType");
            OnPropertyChanged("ShowNoiseFrameType");
            OnPropertyChanged("ShowIdelBaselineFrameType");
            OnPropertyChanged("ShowIdelBaselineUpdateFrameType");
            OnPropertyChanged("ShowType");
        }
		/// <summary>
		/// These setters store the flag without any notification, so bindings only see changes made
		/// through UpdateUserPermissionItems.
		/// </summary>
		public bool ShowAlgoFrameType1
		{
			get { return _showAlgoFrameType1; }
			set
			{
				_showAlgoFrameType1 = value;
			}
		}
		public bool ShowAlgoFrameType2
		{
			get { return _showAlgoFrameType2; }
			set
			{
				_showAlgoFrameType2 = value;
			}
		}
		public bool ShowAlgoFrameType4
		{
			get { return _showAlgoFrameType4; }
			set
			{
				_showAlgoFrameType4 = value;
			}
		}
		public bool ShowAlgoFrameType8
		{
			get { return _showAlgoFrameType8; }
			set
			{
				_showAlgoFrameType8 = value;
			}
		}
		public bool ShowAlgoFrameType16
		{
			get { return _showAlgoFrameType16; }
			set
			{
				_showAlgoFrameType16 = value;
			}
		}
		public bool ShowAlgoFrameType32
		{
			get { return _showAlgoFrameType32; }
			set
			{
				_showAlgoFrameType32 = value;
			}
		}
		public bool ShowAlgoFrameType64
		{
			get { return _showAlgoFrameType64; }
			set
			{
				_showAlgoFrameType64 = value;
			}
		}
		public bool ShowAlgoFrameType128
		{
			get { return _showAlgoFrameType128; }
			set
			{
				_showAlgoFrameType128 = value;
			}
		}

        public bool ShowAlgoFrameType256
        {
            get { return _showAlgoFrameType256; }
            set
            {
                _showAlgoFrameType256 = value;
            }
        }
        public bool ShowHybridFrameType
		{
			get { return _showHybridFrameType; }
			set
			{
				_showHybridFrameType = value;
			}
		}
		public bool ShowNoiseFrameType
		{
			get { return _showNoiseFrameType; }
			set
			{
				_showNoiseFrameType = value;
			}
		}
		public bool ShowIdelBaselineFrameType
		{
			get { return _showIdelBaselineFrameType; }
			set
			{
				_showIdelBaselineFrameType = value;
			}
		}
		public bool ShowIdelBaselineUpdateFrameType
		{
			get { return _showIdelBaselineUpdateFrameType; }
			set
			{
				_showIdelBaselineUpdateFrameType = value;
			}
		}

        /// <summary>
        /// Relate to logic add in UpdateUserPermissionItems.
        /// </summary>
        public bool ShowType
        {
            // The setter stores the value without notification; UpdateUserPermissionItems
            // overwrites it when the user changes.
            get { return _show; }
            set { _show = value; }
        }
        #endregion User defined image display

		#endregion //common functions

		#region UI
        /// <summary>
        /// Copies production test settings into the live configuration's packet list through
        /// ConfigParser, and saves the configuration for SDTTP2 protocols. Nothing happens when the
        /// list is null; errors are only logged.
        /// </summary>
        public void SaveProductionConfig(ProductionConfig production)
        {
            try
            {
                if (Configuration.ConfigList != null)
                {
                    // Matrix-based test parameters take the current Tx and Rx counts so they match
                    // the panel size.
                    ConfigParser.SetTestGlobals(Configuration.ConfigList, production);
                    ConfigParser.SetConnectionTestParams(Configuration.ConfigList, production);
                    ConfigParser.SetNoiseTestParams(Configuration.ConfigList, production);
                    ConfigParser.SetOpenShortsTestParams(Configuration.ConfigList, production, Configuration.TouchConfig.TxCount, Configuration.TouchConfig.RxCount);
                    ConfigParser.SetPixelTestParams(Configuration.ConfigList, production, Configuration.TouchConfig.TxCount, Configuration.TouchConfig.RxCount);
                    ConfigParser.SetSensitivityTestParams(Configuration.ConfigList, production, Configuration.TouchConfig.TxCount, Configuration.TouchConfig.RxCount);

                    ProtocolSDTTP2 p2 = Protocol as ProtocolSDTTP2;
                    if (p2 != null)
                    {
                        p2.SaveConfiguration();
                    }
                }
            }
            catch (Exception exp)
            {
                Logger.AddError("Failed to save production configuration: {0}", exp.Message);
            }
        }
        public void SetGenericParams(TouchConfigBase touchConfig)
		{
            // Every count and range must be positive; otherwise only an error box is shown and
            // nothing changes.
            if (touchConfig != null
                && touchConfig.TxCount > 0
                && touchConfig.RxCount > 0
                && touchConfig.Range.X > 0
                && touchConfig.Range.Y > 0
                )
            {
                Protocol.Configuration.TouchConfig.TxCount = touchConfig.TxCount;
                Protocol.Configuration.TouchConfig.RxCount = touchConfig.RxCount;
                Protocol.Configuration.TouchConfig.Range.X = touchConfig.Range.X;
                Protocol.Configuration.TouchConfig.Range.Y = touchConfig.Range.Y;
                // The column sequence is copied and IsColSeqIncrease follows it; its setter only
                // stores the value while the protocol is Unknown.
                Protocol.Configuration.TouchConfig.ColMappingSequence = touchConfig.ColMappingSequence;
                if (touchConfig.ColMappingSequence == ColMappingSeq.Increase)
                {
                    IsColSeqIncrease = true;
                }
                else
                {
                    IsColSeqIncrease = false;
                }

                // Persisted so the generic protocol gets the same values after the next reconnect.
                Properties.Settings.Default.TxCount = touchConfig.TxCount;
                Properties.Settings.Default.RxCount = touchConfig.RxCount;
                Properties.Settings.Default.XRange = touchConfig.Range.X;
                Properties.Settings.Default.YRange = touchConfig.Range.Y;
                Properties.Settings.Default.ColMappingSeqIncrease = IsColSeqIncrease;
                Properties.Settings.Default.Save();

                // Live bridges reload the chip; if it does not come back, the error is shown and
                // the bridge reconnects. Data files skip the reload.
                if (IsDataBridge == false)
                {
                    if (!ReloadDevice())
                    {
                        string err = "Set generic parameters failed: chip did not reset.";
                        Support.ShowErrorMessageBox(err);
                        Logger.AddError(err);

                        // underlying USB connection is broken, force reconnect
                        _bridge.Reconnect();
                    }
                }
            }
            else
            {
                Support.ShowErrorMessageBox("Invalid touch configuration parameters!");
            }
		}

		public void WriteTouchConfig(TouchConfigBase touchConfig)
		{
            // Validation errors are shown and the write is skipped; a null config or a failed
            // protocol write shows the failure message. WritePrivateConfig, WriteLookupTable and
            // WriteStylusLookupTable below follow the same pattern.
            if (touchConfig != null)
            {
                string errMsg = touchConfig.DataValidation();
                if (!string.IsNullOrEmpty(errMsg))
                {
                    Support.ShowMessageBox(errMsg);
                    return;
                }
                else if (Protocol.WriteTouchConfig(touchConfig, true))
                {
                    return;
                }
            }

			Support.ShowMessageBox("Write Touch Configuration failed!");
		}

		public void WritePrivateConfig(PrivateConfigBase priavteConfig)
		{
            if (priavteConfig != null)
            {
                string errMsg = priavteConfig.DataValidation();
                if (!string.IsNullOrEmpty(errMsg))
                {
                    Support.ShowMessageBox(errMsg);
                    return;
                }
                else if (Protocol.WritePrivateConfig(priavteConfig, true))
                {
                    return;
                }
            }

			Support.ShowMessageBox("Write Private Configuration failed!");
		}

		/// <summary>
		/// Unlike the other write helpers, a validation error here shows both the validation
		/// message and the failure message, and the method returns false.
		/// </summary>
		public bool WriteCalibrationTable(CalibrationTableBase calibrationTable)
		{
			bool success = false;
			if (calibrationTable != null)
			{
				string errMsg = calibrationTable.DataValidation();
				if (!string.IsNullOrEmpty(errMsg))
				{
					Support.ShowMessageBox(errMsg);
				}
				else if (Protocol.WriteCalibrationTable(calibrationTable, true))
				{
					success = true;
				}
			}
			if (!success)
			{
				Support.ShowMessageBox("Write Calibration Table failed!");
			}
			return success;
		}

		public void WriteLookupTable(LinearizationLookUpTableBase lookupTable)
		{
            if (lookupTable != null)
            {
                string errMsg = lookupTable.DataValidation();
                if (!string.IsNullOrEmpty(errMsg))
                {
                    Support.ShowMessageBox(errMsg);
                    return;
                }
                else if (Protocol.WriteLookupTable(lookupTable, true))
                {
                    return;
                }
            }

			Support.ShowMessageBox("Write Lookup Table failed!");
		}

        public void WriteStylusLookupTable(LinearizationLookUpTableBase stylusLookupTable)
        {
            if (stylusLookupTable != null)
            {
                string errMsg = stylusLookupTable.DataValidation();
                if (!string.IsNullOrEmpty(errMsg))
                {
                    Support.ShowMessageBox(errMsg);
                    return;
                }
                else if (Protocol.WriteStylusLookupTable(stylusLookupTable, true))
                {
                    return;
                }
            }

            Support.ShowMessageBox("Write Lookup Table failed!");
        }

		public void WriteDigitalGainTable(List<List<TestPixel>> digitalGainTable, int bankIndex)
		{
			// The protocol's result is not passed back to the caller.
			Protocol.WriteDigitalGainTable(digitalGainTable, bankIndex, true);
		}

		public List<ConfigSubPacket> CreateConfigListWithDigitalGainTable(List<List<TestPixel>> digitalGainTable, int bankIndex)
		{
			List<ConfigSubPacket> list;
			try
			{

				// Every packet is cloned, so writing the table changes only the returned list, not
				// the live configuration. Returns null on failure.
				list = new List<ConfigSubPacket>();
				foreach (var source in Configuration.ConfigList)
				{
					list.Add(source.Clone());
				}

				if (!Protocol.WriteDigitalGainTable2Config(list, digitalGainTable, bankIndex))
				{
					Logger.AddError("Failed to write signal peaks table.");
					return null;
				}
			}
			catch (Exception exp)
			{
				Logger.AddError("Failed to write signal peaks table: {0}", exp.Message);
				return null;
			}
			return list;
		}

		/// <summary>
		/// SDTTP1 and SDTTP2 configurations skip the per-section validation. Validation errors are
		/// logged, shown only when bShowResult is true, and return false before the generic failure
		/// message.
		/// </summary>
		public bool WriteConfigAll(IConfiguration config, bool bShowResult = true, bool bReset = true)
		{
			bool success = false;
			if (config != null)
			{
				string errMsg = string.Empty;

                if (!(config is ConfigSetSDTTP1) && !(config is ConfigSetSDTTP2))
                {
				    errMsg += config.TouchConfig.DataValidation(); errMsg += "\r\n";
				    errMsg += config.PrivateConfig.DataValidation(); errMsg += "\r\n";
				    errMsg += config.CalibrationTable.DataValidation(); errMsg += "\r\n";
				    errMsg += config.LookupTableX.DataValidation(); errMsg += "\r\n";
				    errMsg += config.LookupTableY.DataValidation();
                }

				// Sections are joined with line breaks, so with every section valid the text is
				// four bare line breaks, which are removed before the check.
				if (!string.IsNullOrEmpty(errMsg.Replace("\r\n", string.Empty)))
				{
					if (bShowResult)
					{
						Support.ShowMessageBox(errMsg);
					}
					Logger.AddError(errMsg);
					return false;
				}
				else if (Protocol.WriteConfigAll(config, bReset))
				{
					success = true;
				}
			}
			if (!success)
			{
				if (bShowResult)
				{
					Support.ShowMessageBox("Write Configuration failed!");
				}
				Logger.AddError("Write Configuration failed!");
			}
			return success;
		}

		public void ReadTouchConfig(TouchConfigBase touchConfig)
		{
			// Read failures are reported through a message box only; the caller gets no result.
			// ReadPrivateConfig, ReadCalibrationTable and ReadConfigAll below work the same way.
			if (!Protocol.ReadTouchConfig(touchConfig))
			{
				Support.ShowMessageBox("Read Touch Configuration failed!");
			}
		}

		public void ReadPrivateConfig(PrivateConfigBase privateConfig)
		{
			if (!Protocol.ReadPrivateConfig(privateConfig))
			{
				Support.ShowMessageBox("Read Private Configuration failed!");
			}
		}

		public void ReadCalibrationTable(CalibrationTableBase calibrationTableConfig)
		{
			if (!Protocol.ReadCalibrationTable(calibrationTableConfig))
			{
				Support.ShowMessageBox("Read Calibration Table failed!");
			}
		}

        public void ReadLookupTable(LinearizationLookUpTableBase lookupTable)
        {
            bool b = false;
            // The X table is read when the given table's type matches the live X table, and the Y
            // table for every other type. ReadStylusLookupTable uses the same rule for stylus
            // tables.
            if (lookupTable.TableType == Protocol.Configuration.LookupTableX.TableType)
            {
                b = Protocol.ReadLookupTableX(lookupTable);
            }
            else
            {
                b = Protocol.ReadLookupTableY(lookupTable);
            }
            if (!b)
            {
                Support.ShowMessageBox("Read Lookup Table failed!");
            }
        }

		public void ReadStylusLookupTable(LinearizationLookUpTableBase stylusLookupTable)
		{
			bool b = false;
			if (stylusLookupTable.TableType == Protocol.Configuration.StylusLookupTableX.TableType)
			{
				b = Protocol.ReadStylusLookupTableX(stylusLookupTable);
			}
			else
			{
				b = Protocol.ReadStylusLookupTableY(stylusLookupTable);
			}
			if (!b)
			{
				Support.ShowMessageBox("Read Lookup Table failed!");
			}
		}

        public void ReadConfigAll(IConfiguration config)
		{
			if (!Protocol.ReadConfigAll(config))
			{
				Support.ShowMessageBox("Read Configuration failed!");
			}
        }

        /// <summary>
        /// Encodes each packet alone and compares the bytes. Only the first encoding's length is
        /// walked, so a second encoding that is longer but starts with the same bytes still
        /// matches.
        /// </summary>
        bool ComparePacket(ConfigSubPacket c1, ConfigSubPacket c2)
        {
            List<ConfigSubPacket> packet1List = new List<ConfigSubPacket>();
            List<ConfigSubPacket> packet2List = new List<ConfigSubPacket>();
            packet1List.Add(c1);
            packet2List.Add(c2);

            byte[] bytes1;
            byte[] bytes2;
            ConfigParser.EncodeConfig(out bytes1, packet1List, Const.PACKET_ID);
            ConfigParser.EncodeConfig(out bytes2, packet2List, Const.PACKET_ID);
            for (int i = 0; i < bytes1.Length; ++i)
            {
                if (bytes1[i] != bytes2[i])
                {
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// For NORVAVAN protocols the encoded config lists are compared and diffString names only the
        /// first kind of difference. diffString must come in empty for a match to return true.
        /// Other protocols build a comma-separated list of the differing sections. Leading and
        /// trailing commas are trimmed, but a leading space remains.
        /// </summary>
        public bool CompareConfig(IConfiguration configuration, ref string diffString)
        {
            StringBuilder sb = new StringBuilder();
            IConfiguration myConfig = Protocol.Configuration;
            IConfiguration theirConfig = configuration;

            // NORVAVAN protocols compare the whole encoded packet lists; a missing packet list on
            // the other side reports " Protocol".
            if (Support.IsNORVAVANProtocol(ProtocolVersion))
            {
                if (theirConfig.ConfigList == null)
                {
                    diffString = " Protocol";
                }
                else
                {
                    byte[] bytes1;
					ConfigParser.EncodeConfig(out bytes1, myConfig.ConfigList, Const.PACKET_ID);
                    byte[] bytes2;
					ConfigParser.EncodeConfig(out bytes2, theirConfig.ConfigList, Const.PACKET_ID);

                    if (bytes1.Length != bytes2.Length)
                    {
                        diffString = " Length";
                    }
                    else
                    {
                        for (int i = 0; i < bytes1.Length; ++i)
                        {
                            if (bytes1[i] != bytes2[i])
                            {
                                diffString = " Contents";
                                break;
                            }
                        }
                    }
                }

                return diffString == string.Empty;
            }

            // Example: differing touch configuration and lookup X table give " Touch, Lookup X".
            if (!myConfig.TouchConfig.Compare(theirConfig.TouchConfig.Text))
            {
                sb.Append(" Touch");
            }
            // The chip's image factor checksum is compared with the checksum stored in the other
            // configuration.
            if (myConfig.TouchConfig.ImageFactorTableChecksumFromChip != theirConfig.TouchConfig.ImageFactorTableChecksumInConfig)
            {
                sb.Append(", Image Factor");
            }
            // With calibration lists, differing list lengths are reported; equal lengths compare
            // each table in turn.
            if (myConfig.CalibrationTableList.Count > 0)
            {
                if (myConfig.CalibrationTableList.Count != theirConfig.CalibrationTableList.Count)
                {
                    sb.Append(", frequency counts");
                }
                else
                {
					// These two labels are appended without a separating comma. Example: a
					// differing touch config and default index give " Touch Default calibration
					// index".
					if (myConfig.DefaultFreqIndex != theirConfig.DefaultFreqIndex)
                    {
                        sb.Append(" Default calibration index");
                    }
                    else if (myConfig.TouchConfig.Frequency.DefaultScanDiv10 != theirConfig.TouchConfig.Frequency.DefaultScanDiv10)
                    {
					    sb.Append(" Scan frequency");
                    }
                    // Only the first differing table carries the "Calibration" word. Example:
                    // tables 2 and 5 differ with 2 as default, giving ", Calibration 2(default),
                    // 5".
                    bool first = true;
                    for (int i = 0; i < myConfig.CalibrationTableList.Count; i++)
                    {
						if (!myConfig.CalibrationTableList[i].Compare(theirConfig.CalibrationTableList[i].Text)) // If the calibration tables are not equal
                        {
                            if (first)
                            {
                                if (i == myConfig.DefaultFreqIndex)
                                // If this table is the default table
                                {
                                    sb.AppendFormat(", Calibration {0}(default)", i);
                                }
                                else
                                {
                                    sb.AppendFormat(", Calibration {0}", i);
                                }
                                first = false;
                            }
                            else
                            {
                                if (i == myConfig.DefaultFreqIndex)
                                {
                                    sb.AppendFormat(", {0}(default)", i);
                                }
                                else
                                {
                                    sb.AppendFormat(", {0}", i);
                                }
                            }
                        }
                    }
                }
            }
            else if (!myConfig.CalibrationTable.Compare(theirConfig.CalibrationTable.Text))
            {
                // Without a calibration list, the single calibration table is compared.
                sb.Append(", Calibration");
            }
            if (!myConfig.PrivateConfig.Compare(theirConfig.PrivateConfig.Text))
            {
                sb.Append(", Private");
            }
            if (!myConfig.LookupTableX.Compare(theirConfig.LookupTableX.Text))
            {
                sb.Append(", Lookup X");
            }
            if (!myConfig.LookupTableY.Compare(theirConfig.LookupTableY.Text))
            {
                sb.Append(", Lookup Y");
            }

            // Stylus tables are compared only when both configurations have them.
            if (myConfig.StylusLookupTableX != null
                && theirConfig.StylusLookupTableX != null)
            {
                if (!myConfig.StylusLookupTableX.Compare(theirConfig.StylusLookupTableX.Text))
                {
                    sb.Append(", Stylus Lookup X");
                }
            }

            if (myConfig.StylusLookupTableY != null
                && theirConfig.StylusLookupTableY != null)
            {
                if (!myConfig.StylusLookupTableY.Compare(theirConfig.StylusLookupTableY.Text))
                {
                    sb.Append(", Stylus Lookup Y");
                }
            }

			// Example: only the private configuration differs, so ", Private" is trimmed to "
			// Private".
			diffString = sb.ToString().Trim(',');

            return diffString == string.Empty;
        }

        public bool CompareCalibrationTableList(IConfiguration configuration1, ref string diffString)
        {
			// Example: tables 1 and 3 differ, giving " Calibration Table List: 1, 3, " and false.
			// A match clears the string and returns true.
			diffString = " Calibration Table List: ";
            StringBuilder sb = new StringBuilder();
            if (Protocol.Configuration.CalibrationTableList.Count != configuration1.CalibrationTableList.Count)
            {
                sb.Append("different frequency counts");
            }
            else
            {
                for (int i = 0; i < Protocol.Configuration.CalibrationTableList.Count; ++i)
                {
                    if (!Protocol.Configuration.CalibrationTableList[i].Compare(configuration1.CalibrationTableList[i].Text))
                    {
                        sb.Append(string.Format("{0}, ", i));
                    }
                }
            }

            if (!string.IsNullOrEmpty(sb.ToString()))
            {
                diffString = diffString + sb.ToString();
                return false;
            }
            diffString = string.Empty;
            return true;
        }
        public UInt16 GetImageFactorTableChecksum()
        {            
            // Returns the checksum read from the chip and held in the live touch configuration.
            return Protocol.Configuration.TouchConfig.ImageFactorTableChecksumFromChip;
        }

		public int GetTFConfig(out IntPtr config, ref int len)
		{
			// GetTFConfig and SetTFConfig pass straight to the bridge, including its return codes.
			return _bridge.GetTFConfig(out config, ref len);
		}

		public int SetTFConfig(byte[] config, int len)
		{
			return _bridge.SetTFConfig(config, len);
		}

		/// <summary>
		/// Two steps, each framed as a little-endian command ID and length: command 0x00F8 with two
		/// zero bytes, then only if it succeeds command 0x00F5 with the configuration. Success
		/// needs an eight-byte response whose bytes 6 and 7 read 0; any other response size counts
		/// as failure.
		/// </summary>
		public bool SetTormeVanBridgeConfig(byte[] config)
		{
			bool success = false;
			try
			{
				List<byte> cmd = new List<byte>();
				List<byte> resp = new List<byte>();
				UInt16 cmdId = 0x00f8;
				int respId = 0x01F8;
				UInt16 len = 2;
				cmd.Add((byte)(cmdId & 0xFF));
				cmd.Add((byte)(cmdId >> 8));
				cmd.Add((byte)(len & 0xFF));
				cmd.Add((byte)(len >> 8));
				cmd.Add((byte)0x00);
				cmd.Add((byte)0x00);
				if (_bridge.SendCmd(cmd, respId, resp, 2000) == 0)
				{
					cmdId = 0x00f5;
					respId = 0x01f5;
					// The length field is 16 bits, so a configuration longer than 65535 bytes has
					// its length cut.
					len = (UInt16)config.Length;
					cmd.Clear();
					resp.Clear();
					cmd.Add((byte)(cmdId & 0xFF));
					cmd.Add((byte)(cmdId >> 8));
					cmd.Add((byte)(len & 0xFF));
					cmd.Add((byte)(len >> 8));
					cmd.AddRange(config);
					DateTime captureTime = Watch.Now;
					_bridge.SendCmd(cmd, respId, resp, 2000);
					
                    Int32 status = -1;
					if (resp.Count == 8)
					{
						status = resp[6] | resp[7] << 8;
					}

					if (status != 0)
					{
						Logger.AddTraffic(captureTime, Protocol.GetCommandDescription(cmdId), string.Format("Tx({0} bytes) Fail", cmd.Count), BytesConverter.ToHexString(cmd, 0));
					}
					else
					{
						Logger.AddTraffic(captureTime, Protocol.GetCommandDescription(cmdId), string.Format("Tx({0} bytes)", cmd.Count), BytesConverter.ToHexString(cmd, 0));
						success = true;
					}
				}
			}
			catch (Exception exp)
			{
				Logger.AddError("Failed to set configuration to bridge: {0}", exp.Message);
			}
			return success;
		}

		/// <summary>
		/// Framed through the protocol rather than by hand. The response list is returned whatever
		/// the outcome, so an empty list means nothing was received.
		/// </summary>
		public List<byte> GetTormeVanBridgeConfig()
		{
			List<byte> resp = new List<byte>();
			try
			{
				int respId = -1;
				List<byte> cmd = Protocol.BuildCmd(0x00F6, null, ref respId);
				DateTime captureTime = Watch.Now;
				int result = _bridge.SendCmd(cmd, respId, resp, 2000);

				if (result != 0)
				{
					Logger.AddTraffic(captureTime, Protocol.GetCommandDescription(0x00F6), string.Format("Tx({0} bytes) Fail", cmd.Count), BytesConverter.ToHexString(cmd, 0));
				}
				else
				{
					Logger.AddTraffic(captureTime, Protocol.GetCommandDescription(0x00F6), string.Format("Tx({0} bytes)", cmd.Count), BytesConverter.ToHexString(cmd, 0));
				}
			}
			catch (Exception exp)
			{
				Logger.AddError("Failed to get configuration from bridge: {0}", exp.Message);
			}
			return resp;
		}

    /// <summary>
    /// Writes the configuration sections into a copy of the firmware image at chip-specific
    /// addresses, for protocols earlier than TouchImager. Later protocols get the image unchanged.
    /// </summary>
    public IntelHexFile EmbedConfig2Hex(FLH flh, IConfiguration config, ChipID chipID, ProtocolVersion protocol)
    {
      IntelHexFile file = new IntelHexFile();
      file.LoadFromXml(flh.Data);

      if (protocol < ProtocolVersion.TouchImager)
      {
        List<byte> bytes;

        bytes = config.TouchConfig.Encode();
        // Each encoded section loses its last two bytes before being written; the four sections
        // below are trimmed the same way.
        bytes.RemoveRange(bytes.Count - 2, 2);

        file.SetSegmentBytes(ConfigAddress.GetTouchAddress(chipID), bytes);

        bytes = config.LookupTableX.Encode();
        bytes.RemoveRange(bytes.Count - 2, 2);
        file.SetSegmentBytes(ConfigAddress.GetX_LTAddress(chipID), bytes);

        bytes = config.LookupTableY.Encode();
        bytes.RemoveRange(bytes.Count - 2, 2);
        file.SetSegmentBytes(ConfigAddress.GetY_LTAddress(chipID), bytes);

        bytes = config.PrivateConfig.Encode();
        bytes.RemoveRange(bytes.Count - 2, 2);
        file.SetSegmentBytes(ConfigAddress.GetPrivateAddress(chipID), bytes);

        bytes = config.CalibrationTable.Encode();
        bytes.RemoveRange(bytes.Count - 2, 2);
        file.SetSegmentBytes(ConfigAddress.GetCalib_TAddress(chipID), bytes);

        // P6 and P7 also store the image factor table, parsed from space-separated hex text into
        // 16-bit values.
        if ((protocol == ProtocolVersion.P6) || (protocol == ProtocolVersion.P7))
        {
					List<List<UInt16>> utfIfTable = XMatrix.GetUInt16MatrixHex(
																config.TouchConfig.TextImageFactorTableCombined.Trim(), ' ');
					bytes = XMatrix.UIntMatrixToByteList(utfIfTable);
					file.SetSegmentBytes(ConfigAddress.GetImageFactor_TAddress(chipID), bytes);
	      }
      }

      return file;
    }


		public bool SetChannelGain(Int16 value)
		{
			List<Int16> cmd = new List<Int16>();
			// One gain value per calibration channel, like SetChannelOffset.
			for (int i = 0; i < Configuration.CalibrationTable.Channels.Count; i++)
			{
				cmd.Add(value);
			}
			return SendCmd((int)MTPCommandID.SetGain, cmd, 2000);
		}

		public bool EnterSensorTuningMode(bool enter)
		{
			// Sends 1 to enter sensor tuning mode and 0 to leave it.
			List<short> cmd = new List<short>();
			if (enter)
			{
				cmd.Add(1);
			}
			else
			{
				cmd.Add(0);
			}
			return SendCmd((int)MTPCommandID.EnterSensorTuningMode, cmd);
		}

		public void GetSensorTuningParams(SensorTuningParams stParams)
		{
			try 
            {
				// The chip is read only when the device is ready; a frequency from a noise scan
				// then replaces the scan frequency either way. Errors are logged with full
				// details.
				if (IsDeviceReady)
				{
					Protocol.GetSensorTuningParams(stParams);
				}

                if (FreqFromNoiseScan != 0)
                {
                    stParams.ScanFrequency = FreqFromNoiseScan;
                }
			}
			catch (Exception exp)
			{
				Logger.AddError("Sensor Tuning error: {0}", exp);
			}
		}

		public void WriteSensorTuningResult2Device(SensorTuningParams result, bool production = false)
		{
            // Passes the production flag on to the protocol, which decides what to write.
            Protocol.WriteSensorTuningResult2Device(result, production);
		}

		/// <summary>
		/// Writes into the given project, or the loaded one when none is given; nothing happens
		/// when neither exists.
		/// </summary>
		public void WriteSensorTuningResult2ALRAVIK(SensorTuningParams result, AlravikProject file = null)
		{
			var f = (file == null) ? this.AlravikProject : file;
			if (f != null)
			{
				if (Configuration.CalibrationTableList.Count > 0)
				{
					int i = 0;
					for (; i < Configuration.CalibrationTableList.Count; ++i)
					{
						var table = Configuration.CalibrationTableList[i] as CalibrationTableMax11925P11;
						// The first table whose default scan frequency matches the result is used,
						// otherwise the default index. Example: tables at 150, 180 and 210 with
						// result 180 give index 1; 170 gives the default index.
						if (result.ScanFrequency == table.Frequency.DefaultScanDiv10)
							break; // Available frequency table found
					}

					if (i == Configuration.CalibrationTableList.Count)// could not find a valid frequency
						i = DefaultFreqIndex; // Default to default

					f.WriteSensorTuningResult(result, i, (i == DefaultFreqIndex));
				}
				else
				{
					f.WriteSensorTuningResult(result, 0, false);
				}
			}
		}

		public void WriteSensorTuningResult2File(SensorTuningParams result, bool production = false)
		{
			try
			{
             
                // Any failure, including no project being loaded, is logged and shown rather than
                // thrown.
                Protocol.CopySensorTuningResult(this.AlravikProject.Configuration.ConfigList, result, production);
                this.AlravikProject.SaveAlravik();
                this.AlravikProject.UpdateConfigUI();
			}
			catch (Exception exp)
			{
				string errMsg = string.Format("Failed to save sensor tuning results: {0}", exp.Message);
				Logger.AddMessage(errMsg);
				Support.ShowErrorMessageBox(errMsg);
			}
		}
		public List<ConfigSubPacket> CreateConfigWithSensortuningResults(SensorTuningParams result, ref string err, bool production = false)
		{
			// Works on clones, so the live configuration is untouched. On error the message goes
			// to err and the list built so far is still returned.
			List<ConfigSubPacket> list = new List<ConfigSubPacket>();
			try
			{
                foreach (var source in Configuration.ConfigList)
                {
                    list.Add(source.Clone());
                }

                Protocol.CopySensorTuningResult(list, result, production);
			}
			catch (Exception exp)
			{
				err = exp.Message;
			}

			return list;
		}

		public bool SetBridgeOperatingMode(int freq)
		{
			// Delegates to the protocol with the frequency given.
			return Protocol.SaveBridgeConfiguration(freq);
		}

		/// <summary>
		/// Reads a Tx-by-Rx matrix of signed 16-bit values following a 10-byte header, stored row
		/// by row with the low byte first. Columns are taken through RxOrder when it exists. A
		/// failed command or a size mismatch throws.
		/// </summary>
		public List<List<TestPixel>> GetTouchFusionTestMatrix(MTPCommandID cmd, int sampleCount, int timeout, Int64 key = 0)
		{
			List<Int16> txfIn = new List<Int16>();
			List<byte> txfOut = new List<byte>();

			txfIn.Add((Int16)sampleCount);

			if (!SendCmd((int)cmd, txfIn, txfOut, timeout))
			{
				throw new Exception("Failed to collect test matrix");
			}
			else
			{
				// Example: 2 Tx and 3 Rx require 6 values, so the response must be 22 bytes.
				int count = (txfOut.Count - 10) / 2;
				if (Configuration.TouchConfig.TxCount * Configuration.TouchConfig.RxCount != count)
				{
					throw new Exception("Incorrect data size");
				}
			}

			List<List<TestPixel>> matrix = new List<List<TestPixel>>();

			for (int i = 0; i < Configuration.TouchConfig.TxCount; ++i)
			{
				List<TestPixel> rowData = new List<TestPixel>();
				for (int j = 0; j < Configuration.TouchConfig.RxCount; ++j)
				{
					TestPixel data = new TestPixel();
					int rxMapping = j;
					if (RxOrder != null)
					{
						rxMapping = RxOrder[j];
					}

					// Example: row 1, column 2 with no RxOrder gives index (1 * 3 + 2) * 2 = 10,
					// read from bytes 20 and 21.
					int index = (i * Configuration.TouchConfig.RxCount + rxMapping) * 2;
					// The cast to Int16 keeps the sign; bytes 0xFE and 0xFF give -2.
					data.Value = (int)(Int16)(txfOut[10 + index] + ((int)(txfOut[11 + index]) << 8));
					rowData.Add(data);
				}
				matrix.Add(rowData);
			}
			return matrix;
		}

		/// <summary>
		/// Sends the pixel test and throws if it fails; any response data is ignored.
		/// </summary>
		public void TouchFusionPixelTest(MTPCommandID cmd, int sampleCount, int timeout, Int64 key = 0)
		{
			List<Int16> txfIn = new List<Int16>();
			List<byte> txfOut = new List<byte>();

			txfIn.Add((Int16)sampleCount);

			if (!SendCmd((int)cmd, txfIn, txfOut, timeout))
			{
				throw new Exception("Failed to send pixel test command");
			}
		}

		/// <summary>
		/// Reads one AFE register over the bridge and expects "name=value" with a hex value. A
		/// non-zero value means the chip answered; zero, a malformed reply or any exception returns
		/// false.
		/// </summary>
		public bool ITBBCheckSPI()
		{
			string buffer;
			try
			{
				buffer = _bridge.SendMTPCmd("afeRead 0x6000 1", 2000).Trim();
				var pbuf = buffer.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
				if (pbuf.Length == 2)
				{
					var adc = Convert.ToInt16(pbuf[1].Trim(), 16);
					if (adc != 0)
						return true;
				}
			}
			catch
			{
			}
			return false;
		}

		public bool CheckChipConnection()
		{
			// tormeVan bridges check through the SPI read; other bridges send a fixed eight-byte
			// command with a 100 ms timeout and succeed when the bridge returns 0.
			if (IsTormeVanBridge)
			{
				return ITBBCheckSPI();
			}

			List<byte> cmd = new List<byte>();
			cmd.Add(0xD1);
			cmd.Add(0);
			cmd.Add(0x02);
			cmd.Add(0x00);
			cmd.Add(0x00);
			cmd.Add(0x60);
			cmd.Add(0x01);
			cmd.Add(0x00);
			return (_bridge.SendCmd(cmd, 100) == 0);

		}

		/// <summary>
		/// Parses a text matrix: TxCount lines of RxCount whitespace-separated integers, and
		/// optionally one more line of button values. Example with 2 Tx and 3 Rx: "1 2 3", "4 5 6",
		/// "7 8" gives two rows and button values 7 and 8. Error replies, wrong row or column
		/// counts and non-numeric values throw.
		/// </summary>
		public List<List<TestPixel>> ITBBProductionTest(string cmd, int timeout, List<TestPixel> buttonData)
		{
			List<List<TestPixel>> matrix = new List<List<TestPixel>>();

			string buffer = SendMTPCmdAndWait(cmd, timeout).Trim();
			// A short pause after the command before its response is parsed.
			Thread.Sleep(10);
			if (buffer.Contains("error code"))
			{
				throw new Exception(buffer);
			}
			else
			{
				string[] plist = buffer.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
				// An extra line is read as button data only when a list was passed; otherwise it
				// is ignored.
				if ((plist.Length == Configuration.TouchConfig.TxCount + 1))
				{
					if (buttonData != null)
					{
						//process button data
						buttonData.Clear();
						string line = plist[Configuration.TouchConfig.TxCount];
						var ll = line.Trim().Split(new string[] {"\t", " "}, StringSplitOptions.RemoveEmptyEntries);
						for(int i=0; i <ll.Length; ++i)
						{
							var tp = new TestPixel();
							tp.Value = int.Parse(ll[i]);
							buttonData.Add(tp);
						}
					}
				}
				else if (plist.Length != Configuration.TouchConfig.TxCount)
				{
					throw new Exception("incorrect row number");
				}

				for (int i = 0; i < Configuration.TouchConfig.TxCount; ++i) 
				{
					string line = plist[i];
					var ll = line.Trim().Split(new string[] {"\t", " "}, StringSplitOptions.RemoveEmptyEntries);
					if (ll.Length != Configuration.TouchConfig.RxCount)
					{
						throw new Exception("incorrect col number");
					}

					List<TestPixel> rowData = new List<TestPixel>();
					for (int j = 0; j < Configuration.TouchConfig.RxCount; ++j)
					{
						TestPixel data = new TestPixel();
						data.Value = int.Parse(ll[j]);
						rowData.Add(data);
					}
					matrix.Add(rowData);
				}

				// Flips follow the chip configuration: vertical reverses row order and horizontal
				// reverses each row. Button data is not flipped.
				if (Configuration.TouchConfig.FlipVertical)
				{
					matrix.Reverse();
				}

				if (Configuration.TouchConfig.FlipHorizontal)
				{
					foreach (var list in matrix)
					{
						list.Reverse();
					}
                }
            }

			return matrix;
		}
        public MTPReportID GetReportID(List<byte> bytes)
        {
            // Delegates to the protocol so callers can classify raw report bytes.
            return Protocol.GetReportID(bytes);
        }
		/// <summary>
		/// Sent with debug off and a 1000 ms timeout, so no word count is inserted. Data is sent
		/// after 0x0EF as given; with no data the command becomes [0x0EF, 1, cmd], the same shape
		/// debug mode builds for one data word.
		/// </summary>
		public bool SendSensorTuningCmd(MTPCommandID cmd, List<Int16> data = null)
		{
			List<Int16> txfIn = new List<Int16>();
			txfIn.Add(0x0EF);
			if (data != null)
			{
				txfIn.AddRange(data);
			}
			else
			{
				txfIn.Add(1);
				txfIn.Add((short)cmd);
			}
			return SendCmd(txfIn, 1000, false);
		}
		public void SetRawImageStage(int index)
		{
			List<Int16> cmd = new List<Int16>();
			cmd.Add((short)index);
			// RawStage changes only on success, and that change clears the display.
			if (SendCmd((int)MTPCommandID.SetRawImageStage, cmd))
			{
				RawStage = index;
			}
		}
		bool SetGPIOB(Int16 value)
		{
			// Sends 1 followed by the value as the GPIO command data.
			List<Int16> cmd = new List<Int16>();
			cmd.Add(1);
			cmd.Add(value);
			return SendCmd((int)MTPCommandID.SetGpio, cmd);
		}
		/// <summary>
		/// Both result events are reset first. The worker signals pass when an HSync test report
		/// arrives; stopping the test always returns true.
		/// </summary>
		public bool HSyncTest(bool doTest)
		{
			bool success = false;
			TestPassEvent.Reset();
			TestFailEvent.Reset();

			if(doTest)
			{
				IsTestingHSync = true;
				success = SendCmd((int)MTPCommandID.HSyncTest, 2000);

				// The HSync command is sent a second time; when that succeeds, the result is
				// SetGPIOB(0)'s, otherwise the first send's result stands.
				if (SendCmd((int)MTPCommandID.HSyncTest, 2000))
				{
					success = SetGPIOB(0);
				}
			}
			else
			{
				IsTestingHSync = false;
				SendCmd((int)MTPCommandID.HSyncTestStop, 2000);
				success = true;
				
			}
			return success;
		}

		/// <summary>
		/// The GPIO line is set low before the GSM test command, which is only sent if that
		/// succeeds. Pass or fail arrives later through the events, from the count in the GSM
		/// report.
		/// </summary>
		public bool GSMTest(bool doTest)
		{
			bool success = false;
			TestPassEvent.Reset();
			TestFailEvent.Reset();

			
			if(doTest)
			{
				IsTestingGSM = true;

				if(SetGPIOB(0))
				{
					success = SendCmd((int)MTPCommandID.GSMTest, 2000);
				}
			}
			else
			{
				IsTestingGSM = false;
				SendCmd((int)MTPCommandID.GSMTestStop, 2000);
				success = true;

			}
			return success;
		}

		public void CloseToggleWindow(ToggleWindowID wndID)
		{
			// Raises CloseToggleWindowEventHandler with the window ID when it has handlers.
			if (CloseToggleWindowEventHandler != null)
			{
				CloseToggleWindowEventHandler(this, new ToggleWindowEventArg { ID = wndID });
			}
		}
		#endregion //ui 

        /// <summary>
        /// Event argument type carrying a DataMode value.
        /// </summary>
        public class DataModeChangeEventArg : EventArgs
        {
            DataMode _dataMode;
            public DataMode Mode
            {
                get { return _dataMode; }
                set { _dataMode = value; }
            }
        }

        /// <summary>
        /// Named-pipe states used by IPCSeverMonitor: Disconnected until a wait is started,
        /// Connecting until IPCConnectionCallback completes it, then Connected until the client's
        /// end of stream.
        /// </summary>
        public enum IPCState
        {
            Disconnected,
            Connecting,
            Connected,
        }
	}
}
