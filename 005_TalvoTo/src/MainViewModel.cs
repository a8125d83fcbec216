/*
 * Main view model of a WPF touch-controller tool. It owns one TouchController.Device, arranges the
 * docked panels around it, and keeps three things in agreement: an opened project file, the
 * configuration held in PC memory, and the connected chip. Most feature panels are toggles: a
 * Show...Window call creates the panel on first use, closes it (after a dirty prompt) when it is
 * open, and reopens it otherwise, returning whether it ends up open. ToggleWindowID names the
 * active panel; the code here only ever resets it to None when a panel closes. Device event
 * handlers post their window work through Support.BeginInvoke or the dispatcher. CheckSync
 * compares file and device after a file opens, a device initialises or a toggle closes, and may
 * raise a modal guide whose Continue button runs Sync on a worker. While a dialog flow sets
 * _blockSyncGuide, checks requested by the device are parked in _hasPendingSyncRequest and
 * replayed when that flow closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Diagnostics;

using ActiproSoftware.Windows.Controls.Docking;

using Microsoft.Win32;

using TouchController;
using Shared;
using CmdControl;
using ConfigurationControl;
using DistributionGraphicsControl;
using MatrixInfoControl;
using TouchGraphicsControl;
using TouchInfoControl;
using SensorTuningControl;
using LcdTuningControl;
using NoiseScanControl;
using AlgorithmTuningControl;
using LogControl;
using FlashControl;
using Test;

namespace TalvoTo
{
    /// <summary>
    /// Derives from ViewModel and uses its OnPropertyChanged for bindings. Plain-field properties
    /// notify only on a real change. Settings-backed properties write the setting, save it and
    /// notify on every set.
    /// </summary>
    class MainViewModel:ViewModel
    {
        /// <summary>
        /// Besides choosing the page the guide shows, this picks what Sync does. ProtocolPage
        /// always flashes firmware. FirmwarePage flashes only when SyncFlashFirmware is set.
        /// ConfigurationPage writes or reads the configuration. ChipPage does nothing except close
        /// the guide.
        /// </summary>
        public enum SyncGuidePage
        {
            ChipPage,
            ProtocolPage,
            FirmwarePage,
            ConfigurationPage,
        }

        /// <summary>
        /// Sync status shown to the user. NA is the start value and is set again on disconnect, on
        /// file close and when the setup wizard toggle is used. CheckSync and ConfigChanged switch
        /// between Sync and NotSync.
        /// </summary>
        public enum SyncGuideState
        {
            NotSync,
            Sync,
            NA,
        }

        #region Fields
        MessageNotifierViewModel _messageNotifier;
        /// <summary>
        /// The single device instance. It is assigned only in the constructor and handed to the
        /// hosted controls through their SetDevice or SetModel calls.
        /// </summary>
        TouchController.Device _touchDevice;

        /// <summary>
        /// Tool windows stay null until first shown and are then reused. A null field therefore
        /// means "never created", while IsOpen tells whether the window is currently visible.
        /// </summary>
        ToolWindow _touchInfoWindow;
        ToolWindow _matrixInfoWindow;
        /// <summary>
        /// Nine extra matrix windows. ShowMatrixInfoWindow uses them either for stage views (ids 0
        /// to 7) or for frame-type views (flags 1 to 256). Changing a window's title re-targets the
        /// existing window to a new id.
        /// </summary>
        ToolWindow _stage0MatrixInfoWindow;
        ToolWindow _stage1MatrixInfoWindow;
        ToolWindow _stage2MatrixInfoWindow;
        ToolWindow _stage3MatrixInfoWindow;
        ToolWindow _stage4MatrixInfoWindow;
        ToolWindow _stage5MatrixInfoWindow;
        ToolWindow _stage6MatrixInfoWindow;
        ToolWindow _stage7MatrixInfoWindow;
        ToolWindow _stage8MatrixInfoWindow;
        /// <summary>
        /// Document windows live in the tabbed MDI host. The dock site is told not to destroy
        /// documents on close, so Activate on one of these after CloseWindow shows the same window
        /// again.
        /// </summary>
        DocumentWindow _touchGraphicsWindow;
        DocumentWindow _testStepSeqWindow;
        DocumentWindow _algorithmTuningWindow;
        DocumentWindow _lcdTuningWindow;
        DocumentWindow _setupWizardWindow;
        DocumentWindow _distributionGraphicsWindow;
        DocumentWindow _sensorSetupGraphicsWindow;
        DocumentWindow _configControlWindow;
        DocumentWindow _productionResultWindow;
        ToolWindow _cmdWindow;
        ToolWindow _logWindow;
        ToolWindow _cmdLogWindow;
        /// <summary>
        /// Top-level WPF windows owned by the main window rather than docked panels. The flash
        /// loader is modeless; the wizard, sync guide, logon, option and export windows are shown
        /// modally.
        /// </summary>
        FlashWindow _flashLoaderWindow;
        Wizard _wizardWindow;
        SyncWindow _syncWindow;
        ToolWindow _panelAnalysisWindow;
        ToolWindow _sensorSetupWindow;
        ToolWindow _noiseTestWindow;
        ToolWindow _pixelTestWindow;
        ToolWindow _sensitivityTestWindow;
        ToolWindow _gainScanWindow;
        ToolWindow _openShortsTestWindow;
        OptionWindow _optionWindow;
        ProductionWindow _productionWindow;
        ProductionServerWindow _productionServerWindow;
        UserLogonWindow _userLogonWindow;
        ToolWindow _sensorTuningWindow;
        ToolWindow _sensorTuningLogWindow;
        ToolWindow _noiseScanWindow;
        ExportWindow _exportWindow;
        ToolWindow _dataCollectionWindow;
        ToolWindow _productionTestWindow;

        /// <summary>
        /// Controls hosted in the windows above. A field can stay null when creating the control
        /// threw; its window then hosts a message text box instead.
        /// </summary>
        CommandLogView _commandLogControl;
        SetupWizardCtrl _setupWizardControl;
        TestStepSeqCtrl _testStepSeqControl;
        SensorTuningCtrl _sensorTuningControl;
        AlgorithmTuningCtrl _algorithmTuningControl;
        LcdTuningCtrl _lcdTuningControl;
        TouchInfoControl.TouchInfo _touchInfoControl;
        MatrixInfoControl.MatrixInfo _matrixInfoControl;
        TouchGraphicsControl.TouchGraphics _touchGraphicsControl;
        DistributionGraphicsControl.DistributionGraphics _distributionGraphicsControl;
        SensorSetupGraphicsControl.SensorSetupGraphics _sensorSetupGraphics;
        IConfigControl _configControl;
        CmdCtrl _cmdControl;
        NoiseTestCtrl _noiseTestControl;
        PixelTestCtrl _pixelTestControl;
        SensitivityTestCtrl _sensitivityTestControl;
        /// <summary>
        /// Gain scan reuses the sensitivity test control type, bound with true as the second
        /// SetDevice argument, while the real sensitivity test passes false.
        /// </summary>
        SensitivityTestCtrl _gainScanControl;
        OpenShortsTestCtrl _openShortsTestControl;
        NoiseScanCtrl _noiseScanControl;
        PanelAnalysisCtrl _panelAnalysisControl;
        SensorSetupGraphicsControl.SensorSetupCtrl _sensorSetupControl;
        DataCollectionCtrl _dataCollectionControl;
        ProductionTestCtrl _productionTestControl;
        ProductionResultView _productionResultView;

        /// <summary>
        /// Each command is created on the first read of its property and cached, so bindings keep
        /// receiving the same instance.
        /// </summary>
        ICommand _clearDrawingCmd;
        ICommand _resizeDrawingCmd;
        ICommand _snapshotCmd;
        ICommand _syncCmd;
        ICommand _browseLogFolderCommand;
        ICommand _browseADBFolderCommand;
        ICommand _browseCygwinFolderCommand;
        ICommand _userLogonCommand;
        ICommand _userLogoutCommand;
        ICommand _exportCommand;
        ICommand _openDataFileCommand;
        ICommand _closeDataFileCommand;

        string _statusImage;
        /// <summary>
        /// Set while a modal or long flow runs (flash loader, logon, wizard, save). The Init state
        /// handler and SyncCmd then skip CheckSync, so the guide does not pop up over that flow.
        /// </summary>
        bool _blockSyncGuide;
        /// <summary>
        /// Records that the Init handler parked a check while sync was blocked. The close handlers
        /// of those flows run CheckSync when it is set, and CheckSync clears it on entry.
        /// </summary>
        bool _hasPendingSyncRequest;
        /// <summary>
        /// Backing field for IsPCMemoryDirty. It is true once the editor's configuration changed
        /// after the last load or save.
        /// </summary>
        bool _isPCMemoryDirty;
        ErrorGadgetViewModel _errorGadgetViewModel;
        UserLogonViewModel _userLogonViewModel;
        /// <summary>
        /// Details of a hex file being attached to a project. They are exposed only through the
        /// notifying properties below for bound views.
        /// </summary>
        string _attachingFileName;
        string _attachingHexChipRev;
        string _attachingHexFWRev;
        string _attachingHexDesc;
        bool _isToggleWindowOpen;
        /// <summary>
        /// These record whether the matrix and touch info windows were floating or docked when the
        /// TOUCH tab was left, so returning to TOUCH can dock them again.
        /// </summary>
        bool _isMatrixWndPreviouslyOpen;
        bool _isTouchInfoWndPreviouslyOpen;
        ToggleWindowID _toggleWindowID;

        /// <summary>
        /// File name of the project that was open when panel analysis started. Closing panel
        /// analysis reopens it if a different project was loaded in the meantime.
        /// </summary>
        string _lastOpenedALRAVIK = string.Empty;
        /// <summary>
        /// Starts true, so a bound attach option begins checked until the view changes it.
        /// </summary>
        bool _isAttachingFLH = true;
        /// <summary>
        /// Unknown until a view sets the chip and protocol of the hex being attached.
        /// </summary>
        ChipID _attachingHexChipID = ChipID.Unknown;
        ProtocolVersion _attachingHexProtocol = ProtocolVersion.Unknown;
        #endregion

        #region Construction and Settings
        /// <summary>
        /// Requires a dock site. It creates the error gadget and message notifier and stops the
        /// dock site from destroying document windows on close. It then shows the disconnected icon
        /// and creates the device with the stored ADB and log folders before hooking the device's
        /// data-type and chip-state events.
        /// </summary>
        public MainViewModel(DockSite dockSite)
        {
            // This runs before the device exists. The setter's check on TouchDevice keeps it from
            // touching a device that is created further down.
            ToggleWindowID = ToggleWindowID.None;

            if (dockSite == null)
            {
                throw new ArgumentNullException();
            }

            ErrorGadgetViewModel = new ErrorGadgetViewModel();
            _messageNotifier = new MessageNotifierViewModel();
            _dockSite = dockSite;
            // The toggles close document windows and later bring the same objects back with
            // Activate, which depends on this setting.
            _dockSite.AreDocumentWindowsDestroyedOnClose = false;
            StatusImage = "./Images/disconnected_status.png";
            // The device receives ADBFolder and LogFolder from the settings here. Later folder
            // changes are pushed to it by the browse commands.
            _touchDevice = new TouchController.Device(ADBFolder, null, LogFolder, false);
            _touchDevice.DataTypeChanged += TouchDevice_DataTypeChanged;
            _touchDevice.ChipStateChanged += TouchDevice_ChipStateChanged;
            // Copies the saved parser flag into the parser's static setting. The IgnoreSkipEntry
            // setter keeps the two equal afterwards.
            DataStreamParser.IgnoreSkipEntry = Properties.Settings.Default.IgnoreSkipEntry;
        }

        /// <summary>
        /// Also copied into the device, so device code sees the same value. The setter guards
        /// against the device being absent during construction.
        /// </summary>
        public ToggleWindowID ToggleWindowID
        {
            get { return _toggleWindowID; }
            set
            {
                _toggleWindowID = value;

                if (TouchDevice != null)
                {
                    TouchDevice.ToggleWindowID = _toggleWindowID;
                }
            }
        }

        /// <summary>
        /// Bindable flag with change notification. Nothing in this class reads it.
        /// </summary>
        public bool IsToggleWindowOpen
        {
            get { return _isToggleWindowOpen; }
            set
            {
                if (_isToggleWindowOpen != value)
                {
                    _isToggleWindowOpen = value;
                    OnPropertyChanged("IsToggleWindowOpen");
                }
            }
        }

        /// <summary>
        /// Set during application exit. CloseAlravikFile then leaves the last-opened setting and
        /// the device editor alone, and the disconnect handler skips UpdateDevice.
        /// </summary>
        public bool IsShuttingDown { get; set; }

        /// <summary>
        /// Forwarded straight to the device, without change notification.
        /// </summary>
        public bool IsLandscape
        {
            get { return TouchDevice.IsLandscape; }
            set { TouchDevice.IsLandscape = value; }
        }

        public bool IsAttachingFLH
        {
            get { return _isAttachingFLH; }
            set
            {
                if (_isAttachingFLH != value)
                {
                    _isAttachingFLH = value;
                    OnPropertyChanged("IsAttachingFLH");
                }
            }
        }

        public string AttachingFileName
        {
            get { return _attachingFileName; }
            set
            {
                if (_attachingFileName != value)
                {
                    _attachingFileName = value;
                    OnPropertyChanged("AttachingFileName");
                }
            }
        }

        public string AttachingHexChipRev
        {
            get { return _attachingHexChipRev; }
            set
            {
                if (_attachingHexChipRev != value)
                {
                    _attachingHexChipRev = value;
                    OnPropertyChanged("AttachingHexChipRev");
                }
            }
        }

        public string AttachingHexFWRev
        {
            get { return _attachingHexFWRev; }
            set
            {
                if (_attachingHexFWRev != value)
                {
                    _attachingHexFWRev = value;
                    OnPropertyChanged("AttachingHexFWRev");
                }
            }
        }

        public string AttachingHexDesc
        {
            get { return _attachingHexDesc; }
            set
            {
                if (_attachingHexDesc != value)
                {
                    _attachingHexDesc = value;
                    OnPropertyChanged("AttachingHexDesc");
                }
            }
        }

        /// <summary>
        /// Chip of the hex being attached. The setter notifies only on a real change, like the
        /// other Attaching properties.
        /// </summary>
        public ChipID AttachingHexChipID
        {
            get { return _attachingHexChipID; }
            set
            {
                if (_attachingHexChipID != value)
                {
                    _attachingHexChipID = value;
                    OnPropertyChanged("AttachingHexChipID");
                }
            }
        }

        public ProtocolVersion AttachingHexProtocol
        {
            get { return _attachingHexProtocol; }
            set
            {
                if (_attachingHexProtocol != value)
                {
                    _attachingHexProtocol = value;
                    OnPropertyChanged("AttachingHexProtocol");
                }
            }
        }

        public bool ShowStageButton
        {
            get
            {
                // Raw data and an internal or FAE user, plus either an imager chip without the
                // NORVAVAN protocol or a ready device of unknown chip that does not use MTP.
                return TouchDevice.DataMode == DataMode.Raw && TouchDevice.CurrentUser.IsInternalOrFAE &&
                    (Support.IsImagerID(TouchDevice.ChipID) && !TouchDevice.IsNORVAVANProtocol ||
                     TouchDevice.IsDeviceReady && TouchDevice.ChipID == ChipID.Unknown && !TouchDevice.UseMTPProtocol);
            }
        }

        public bool ShowFrameTypeButton
        {
            get
            {
                // The counterpart of ShowStageButton: NORVAVAN devices, or a ready device of unknown
                // chip that uses MTP, and only while frame types are shown.
                return TouchDevice.DataMode == DataMode.Raw && TouchDevice.ShowType &&
                    (TouchDevice.IsNORVAVANProtocol || TouchDevice.IsDeviceReady && TouchDevice.ChipID == ChipID.Unknown && TouchDevice.UseMTPProtocol);
            }
        }

        public AlravikProject EditableAlravik { get; set; }

        /// <summary>
        /// A new image is built from the panel origin on every read. Any origin other than the
        /// three listed, top-left included, maps to the top-left picture. UpdateDevice raises the
        /// change so bindings re-read it.
        /// </summary>
        public BitmapImage OriginImage
        {
            get
            {
                if (TouchDevice.PanelOrigin == Origin.Top_Right)
                {
                    return new BitmapImage(new Uri("/Images/Top_Right.png", UriKind.RelativeOrAbsolute));
                }
                else if (TouchDevice.PanelOrigin == Origin.Bottom_Right)
                {
                    return new BitmapImage(new Uri("/Images/Bottom_Right.png", UriKind.RelativeOrAbsolute));
                }
                else if (TouchDevice.PanelOrigin == Origin.Bottom_Left)
                {
                    return new BitmapImage(new Uri("/Images/Bottom_Left.png", UriKind.RelativeOrAbsolute));
                }
                else
                {
                    return new BitmapImage(new Uri("/Images/Top_Left.png", UriKind.RelativeOrAbsolute));
                }
            }
        }

        /// <summary>
        /// The error gadget's view model is created in the constructor. It is exposed for binding
        /// and notifies when replaced.
        /// </summary>
        public ErrorGadgetViewModel ErrorGadgetViewModel
        {
            get { return _errorGadgetViewModel; }
            set
            {
                if (_errorGadgetViewModel != value)
                {
                    _errorGadgetViewModel = value;
                    OnPropertyChanged("ErrorGadgetViewModel");
                }
            }
        }

        /// <summary>
        /// Writes and saves the setting on every set, even when the value is unchanged. This class
        /// does not act on the value itself.
        /// </summary>
        public bool AutoOpenALRAVIK
        {
            get { return Properties.Settings.Default.AutoOpenALRAVIK; }
            set
            {
                Properties.Settings.Default.AutoOpenALRAVIK = value;
                Properties.Settings.Default.Save();
                OnPropertyChanged("AutoOpenALRAVIK");
            }
        }

        /// <summary>
        /// Also copies the value into the parser's static flag, so the change takes effect at once
        /// without reopening anything.
        /// </summary>
        public bool IgnoreSkipEntry
        {
            get { return Properties.Settings.Default.IgnoreSkipEntry; }
            set
            {
                Properties.Settings.Default.IgnoreSkipEntry = value;
                Properties.Settings.Default.Save();
                DataStreamParser.IgnoreSkipEntry = value;
                OnPropertyChanged("IgnoreSkipEntry");
            }
        }

        /// <summary>
        /// Read by ShowMatrixInfoWindow, which shows per-stage windows only while this is on.
        /// Changing it does not reshape open windows by itself.
        /// </summary>
        public bool ShowStageMatrixWindow
        {
            get { return Properties.Settings.Default.ShowStageMatrixWindow; }
            set
            {
                Properties.Settings.Default.ShowStageMatrixWindow = value;
                Properties.Settings.Default.Save();
                OnPropertyChanged("ShowStageMatrixWindow");
            }
        }

        /// <summary>
        /// Reflects a setting that OpenAlravikFile sets and CloseAlravikFile clears. Opens and
        /// closes made while panel analysis is the active toggle leave it untouched.
        /// </summary>
        public bool HasLastOnpnedALRAVIK
        {
            get { return Properties.Settings.Default.HasOpenedALRAVIK; }
        }

        /// <summary>
        /// Read by ShowProductionWindow. It moves production to a second screen only for users who
        /// are not operators.
        /// </summary>
        public bool ProductionOn2ndScreen
        {
            get { return Properties.Settings.Default.ProductionOn2ndScreen; }
            set
            {
                Properties.Settings.Default.ProductionOn2ndScreen = value;
                Properties.Settings.Default.Save();
                OnPropertyChanged("ProductionOn2ndScreen");
            }
        }

        /// <summary>
        /// False when no production configuration is loaded. Otherwise it is the production
        /// configuration's flag, which makes ShowProductionWindow open the server window instead of
        /// the single-board one.
        /// </summary>
        public bool MultipleBridgeProduction
        {
            get
            {
                if (TouchDevice.ProductionConfig == null)
                {
                    return false;
                }

                return TouchDevice.ProductionConfig.Globals.UseMultipleBoardProduction;
            }
        }

        /// <summary>
        /// Only the setting changes here. BrowseLogFolder also pushes the new folder to the logger
        /// and the device.
        /// </summary>
        public string LogFolder
        {
            get { return Properties.Settings.Default.LogFileFolder; }
            set
            {
                Properties.Settings.Default.LogFileFolder = value;
                Properties.Settings.Default.Save();
                OnPropertyChanged("LogFolder");
            }
        }

        /// <summary>
        /// A zero size is rejected and the stored value kept. The change is still signalled, so a
        /// bound field re-reads and shows the stored size again.
        /// </summary>
        public ulong MaxRecordingFileSize
        {
            get { return Properties.Settings.Default.MaxRecordingFileSize; }
            set
            {
                if (value > 0)
                {
                    Properties.Settings.Default.MaxRecordingFileSize = value;
                    Properties.Settings.Default.Save();
                }

                OnPropertyChanged("MaxRecordingFileSize");
            }
        }

        /// <summary>
        /// Any zero or negative entry is stored on the device as -1. For example, 0 and -50 both
        /// become -1, while 200 passes through unchanged.
        /// </summary>
        public int MTPRuntimeCmdTimeout
        {
            get { return TouchDevice.MTPRuntimeCmdTimeout; }
            set
            {
                if (value <= 0)
                {
                    value = -1;
                }

                TouchDevice.MTPRuntimeCmdTimeout = value;
            }
        }

        /// <summary>
        /// Forwarded straight to the device, without change notification.
        /// </summary>
        public string SpecialCmdString
        {
            get { return TouchDevice.SpecialCmdString; }
            set { TouchDevice.SpecialCmdString = value; }
        }

        /// <summary>
        /// Only the setting changes here. BrowseADBFolder checks the folder and updates the
        /// device's ADB path as well.
        /// </summary>
        public string ADBFolder
        {
            get { return Properties.Settings.Default.ADBFolder; }
            set
            {
                Properties.Settings.Default.ADBFolder = value;
                Properties.Settings.Default.Save();
                OnPropertyChanged("ADBFolder");
            }
        }

        public string CygwinFolder
        {
            get { return Properties.Settings.Default.CygwinFolder; }
            set
            {
                Properties.Settings.Default.CygwinFolder = value;
                Properties.Settings.Default.Save();
                OnPropertyChanged("CygwinFolder");
            }
        }

        /// <summary>
        /// Not notified to bindings. The setter's side effects matter more: it refreshes an
        /// NORVAVAN editor and copies the flag into the open project.
        /// </summary>
        public bool IsPCMemoryDirty
        {
            get { return _isPCMemoryDirty; }
            set
            {
                // Only the change from dirty to clean with an NORVAVAN editor refreshes the editor.
                // Setting true, or setting false when already clean, does not.
                if (_isPCMemoryDirty && !value && _configControl != null)
                {
                    if (_configControl.Protocol == ProtocolVersion.SDTTP1 || _configControl.Protocol == ProtocolVersion.SDTTP2)
                    {
                        _configControl.Refresh(true);
                    }
                }

                _isPCMemoryDirty = value;

                // The flag is copied into the open project, so the project's IsDirty follows PC
                // memory on every set, including a set to false.
                if (TouchDevice.AlravikProject != null)
                {
                    TouchDevice.AlravikProject.IsDirty = value;
                }
            }
        }

        /// <summary>
        /// Holds an image path. The chip-state handler switches it between the connected and
        /// disconnected icons.
        /// </summary>
        public string StatusImage
        {
            get { return _statusImage; }
            set
            {
                if (_statusImage != value)
                {
                    _statusImage = value;
                    OnPropertyChanged("StatusImage");
                }
            }
        }

        /// <summary>
        /// Built on each read from the four-part application version. GetHeader4H uses it as the
        /// generator name in generated C headers.
        /// </summary>
        public string TTSVersionString
        {
            get { return string.Format("tormeVan Studio {0}", FourLevelVersion.GetAppVersion()); }
        }

        public string TTSVersionMajMin
        {
            get { return string.Format("tormeVan Studio {0}", FourLevelVersion.GetAppVersionMajMin()); }
        }

        public string TTSVersionRev
        {
            get { return FourLevelVersion.GetAppProductVersionRev(); }
        }

        /// <summary>
        /// Read-only access to the device created in the constructor. Almost every property and
        /// method here goes through it.
        /// </summary>
        public TouchController.Device TouchDevice
        {
            get { return _touchDevice; }
        }

        /// <summary>
        /// The getter reports Points until the graphics control exists. The setter has no such
        /// fallback and needs ShowTouchGraphicsControl to have run. It also signals
        /// ShowAutoClearOption, which depends on the option.
        /// </summary>
        public DrawingOption DrawingOption
        {
            get
            {
                if (_touchGraphicsControl == null)
                {
                    return DrawingOption.Points;
                }

                return _touchGraphicsControl.Option;
            }
            set
            {
                _touchGraphicsControl.Option = value;
                OnPropertyChanged("DrawingOption");
                OnPropertyChanged("ShowAutoClearOption");
            }
        }

        /// <summary>
        /// True only for tracking data drawn as lines. Reading it also signals AutoClearDrawing, so
        /// the checkbox value is re-read whenever its visibility is.
        /// </summary>
        public bool ShowAutoClearOption
        {
            get
            {
                OnPropertyChanged("AutoClearDrawing");
                return TouchDevice.DataMode == DataMode.Tracking && DrawingOption == DrawingOption.Lines;
            }
        }

        /// <summary>
        /// False until the graphics control exists. The setter writes straight into the control and
        /// needs the control to exist.
        /// </summary>
        public bool AutoClearDrawing
        {
            get
            {
                if (_touchGraphicsControl == null)
                {
                    return false;
                }

                return _touchGraphicsControl.AutoClearOption;
            }
            set
            {
                _touchGraphicsControl.AutoClearOption = value;
                OnPropertyChanged("AutoClearDrawing");
            }
        }

        /// <summary>
        /// Notifier created once in the constructor and exposed for binding.
        /// </summary>
        public MessageNotifierViewModel MessageNotifier
        {
            get { return _messageNotifier; }
        }
        #endregion

        #region Sync
        /// <summary>
        /// State for the sync guide window, which binds to this view model as its DataContext.
        /// CheckSync fills the title, message, page and Continue state; Sync reads the checkbox
        /// flags and writes the progress values.
        /// </summary>
        SyncGuidePage _syncPage;

        bool _syncWriteConfig;
        bool _syncReadConfig;
        bool _syncFlashFirmware;
        bool _syncFirmwareIncludeConfig;
        bool _isSyncFlashing;
        /// <summary>
        /// Starts true. CheckSync sets it false for chip, file-type and protocol problems, and to
        /// the user's internal flag for firmware and configuration problems.
        /// </summary>
        bool _enableContinueButton = true;
        SyncGuideState _syncState = SyncGuideState.NA;
        string _flashMessage;
        string _syncTitle;
        string _syncMessage;
        /// <summary>
        /// Estimate that Sync sets before a flash or a configuration write, for the guide to show.
        /// Sync explains how the number is derived.
        /// </summary>
        double _syncTime;

        /// <summary>
        /// Bound status of the guide and its indicator. It notifies only on change, so setting the
        /// same state twice raises one event.
        /// </summary>
        public SyncGuideState SyncState
        {
            get { return _syncState; }
            set 
            {
                if (_syncState != value)
                {
                    _syncState = value;
                    OnPropertyChanged("SyncState");
                }
            }
        }

        /// <summary>
        /// True only while CloseSyncGuide closes the guide window and false again right after, so
        /// the window's own close handling can tell that close apart.
        /// </summary>
        public bool EnableSyncGuideClose { get; set; }

        /// <summary>
        /// Bound to the guide's Continue button. CheckSync sets it before showing the guide.
        /// </summary>
        public bool EnableContinueButton
        {
            get { return _enableContinueButton; }
            set
            {
                if (_enableContinueButton != value)
                {
                    _enableContinueButton = value;
                    OnPropertyChanged("EnableContinueButton");
                }
            }
        }

        /// <summary>
        /// Progress text. Sync's flash callback updates it as the device reports progress.
        /// </summary>
        public string FlashMessage
        {
            get { return _flashMessage; }
            set
            {
                if (_flashMessage != value)
                {
                    _flashMessage = value;
                    OnPropertyChanged("FlashMessage");
                }
            }
        }

        /// <summary>
        /// Value computed by Sync from the image size, or a fixed 2.5 for a configuration write.
        /// </summary>
        public double SyncTime
        {
            get { return _syncTime; }
            set
            {
                if (_syncTime != value)
                {
                    _syncTime = value;
                    OnPropertyChanged("SyncTime");
                }
            }
        }

        /// <summary>
        /// Also notifies IsCloseFileVisible, because that property is derived from this flag.
        /// </summary>
        public bool IsSyncFlashing
        {
            get { return _isSyncFlashing; }
            set
            {
                if (_isSyncFlashing != value)
                {
                    _isSyncFlashing = value;
                    OnPropertyChanged("IsSyncFlashing");
                    OnPropertyChanged("IsCloseFileVisible");
                }
            }
        }

        /// <summary>
        /// Offered only when no toggle panel is active and no sync flash is running.
        /// </summary>
        public bool IsCloseFileVisible
        {
            get 
            {
                return ToggleWindowID == ToggleWindowID.None && IsSyncFlashing == false;
            }
        }
        /// <summary>
        /// Title line of the guide. CheckSync sets it to name the first mismatch found.
        /// </summary>
        public string SyncTitle
        {
            get { return _syncTitle; }
            set
            {
                if (_syncTitle != value)
                {
                    _syncTitle = value;
                    OnPropertyChanged("SyncTitle");
                }
            }
        }

        /// <summary>
        /// Which guide page is shown. Sync reads it again later to decide what to do.
        /// </summary>
        public SyncGuidePage SyncPage
        {
            get { return _syncPage; }
            set
            {
                if (_syncPage != value)
                {
                    _syncPage = value;
                    OnPropertyChanged("SyncPage");
                }
            }
        }

        /// <summary>
        /// Message text of the guide. For configuration problems it carries the differences
        /// returned by CompareConfig.
        /// </summary>
        public string SyncMessage
        {
            get { return _syncMessage; }
            set
            {
                if (_syncMessage != value)
                {
                    _syncMessage = value;
                    OnPropertyChanged("SyncMessage");
                }
            }
        }

        /// <summary>
        /// Guide checkbox. It lets the firmware page flash the project's firmware; the protocol
        /// page flashes regardless.
        /// </summary>
        public bool SyncFlashFirmware
        {
            get { return _syncFlashFirmware; }
            set
            {
                if (_syncFlashFirmware != value)
                {
                    _syncFlashFirmware = value;
                    OnPropertyChanged("SyncFlashFirmware");
                }
            }
        }

        /// <summary>
        /// When set, Sync embeds the project configuration into the hex image before flashing.
        /// </summary>
        public bool SyncFirmwareIncludeConfig
        {
            get { return _syncFirmwareIncludeConfig; }
            set
            {
                if (_syncFirmwareIncludeConfig != value)
                {
                    _syncFirmwareIncludeConfig = value;
                    OnPropertyChanged("SyncFirmwareIncludeConfig");
                }
            }
        }

        /// <summary>
        /// Guide option. Sync honours it only when SyncWriteConfig is not also set.
        /// </summary>
        public bool SyncReadConfig
        {
            get { return _syncReadConfig; }
            set
            {
                if (_syncReadConfig != value)
                {
                    _syncReadConfig = value;
                    OnPropertyChanged("SyncReadConfig");
                }
            }
        }

        /// <summary>
        /// Guide option. Sync gives it precedence over SyncReadConfig.
        /// </summary>
        public bool SyncWriteConfig
        {
            get { return _syncWriteConfig; }
            set
            {
                if (_syncWriteConfig != value)
                {
                    _syncWriteConfig = value;
                    OnPropertyChanged("SyncWriteConfig");
                }
            }
        }

        /// <summary>
        /// Run through Support.BeginInvoke because Sync calls this from a BackgroundWorker thread.
        /// It closes the window while EnableSyncGuideClose is true, detaches owner and data
        /// context, clears the field so the next ShowSyncGuide builds a new window, and gives focus
        /// back to the main window. Without an open guide it does nothing.
        /// </summary>
        void CloseSyncGuide()
        {
            Support.BeginInvoke(() =>
            {
                if (_syncWindow != null)
                {
                    EnableSyncGuideClose = true;
                    _syncWindow.Close();
                    _syncWindow.Owner = null;
                    _syncWindow.DataContext = null;
                    _syncWindow = null;
                    EnableSyncGuideClose = false;

                    Application.Current.MainWindow.Focus();
                }
            });
        }

        /// <summary>
        /// Shows the guide modally, bound to this view model, through Support.BeginInvoke. If a
        /// guide is already open, the null check skips creation and the open guide simply shows the
        /// properties CheckSync has just updated.
        /// </summary>
        void ShowSyncGuide()
        {
            Support.BeginInvoke(() =>
            {
                if (_syncWindow == null)
                {
                    _syncWindow = new SyncWindow();
                    _syncWindow.Owner = System.Windows.Application.Current.MainWindow;
                    _syncWindow.DataContext = this;
                    _syncWindow.ShowDialog();
                }
            });
         }

        /// <summary>
        /// Compares the open project with the connected device. It either sets Sync or shows the
        /// guide for the first mismatch, checked in this order: file type against protocol, chip
        /// id, then (except through the TormeVan bridge) chip revision, protocol and firmware, and
        /// last the configuration itself. Without a project or a ready device, in production or
        /// wizard mode, or while a toggle panel is active, it returns and SyncState keeps its
        /// value.
        /// </summary>
        public void CheckSync()
        {
            string detailInfo = string.Empty;
            // Cleared before any check, so every run answers a parked request, even one that
            // returns early.
            _hasPendingSyncRequest = false;

            if (TouchDevice.AlravikProject == null || TouchDevice.IsDeviceReady == false || TouchDevice.IsInProductionMode ||
                TouchDevice.IsInWizardMode || ToggleWindowID != ToggleWindowID.None)
            {
                return;
            }
            else if (TouchDevice.IsNORVAVANProtocol && !(Support.IsNORVAVANCfgFile(TouchDevice.AlravikProject.FileName) || Support.IsJSONFile(TouchDevice.AlravikProject.FileName)) ||
                !TouchDevice.IsNORVAVANProtocol && (Support.IsNORVAVANCfgFile(TouchDevice.AlravikProject.FileName) || Support.IsJSONFile(TouchDevice.AlravikProject.FileName)) || TouchDevice.IsDataBridge)
            {
                // Reached when the file type does not fit the device protocol: an NORVAVAN device with
                // a file that is neither a .dat configuration nor JSON, a non-NORVAVAN device with
                // either of those, or any file while the data bridge is in use. The guide can only
                // be closed here; Continue stays disabled.
                SyncState = SyncGuideState.NotSync;
                SyncTitle = "Configuration File";
                SyncMessage = string.Format("The opened configuration file is not compatible with the device.");
                SyncPage = SyncGuidePage.ChipPage;
                EnableContinueButton = false;
                ShowSyncGuide();
                return;
            }
            else if (TouchDevice.ChipID != ChipID.MTP && TouchDevice.AlravikProject.ChipID != TouchDevice.ChipID)
            {
                SyncState = SyncGuideState.NotSync;
                SyncTitle = "Chip Mismatch";
                SyncMessage = string.Format("The chip in the opened configuration file is to {0}. The device is {1}.", TouchDevice.AlravikProject.ChipID, TouchDevice.ChipID);
                SyncPage = SyncGuidePage.ChipPage;
                EnableContinueButton = false;
                ShowSyncGuide();
                return;
            }

            // Through the TormeVan bridge, the revision, protocol and firmware checks are skipped
            // and only the configuration comparison follows.
            if (!TouchDevice.IsTormeVanBridge)
            {
                // A revision of "Unknown" on either side counts as a match. Project "B" against
                // device "Unknown" passes; "A" against "B" fails.
                if (TouchDevice.AlravikProject.ChipRev != "Unknown" && TouchDevice.ChipRev != "Unknown" && TouchDevice.AlravikProject.ChipRev != TouchDevice.ChipRev)
                {
                    SyncState = SyncGuideState.NotSync;
                    SyncTitle = "Chip Mismatch";
                    SyncMessage = string.Format("The chip in the opended configuration file is to {0} Rev{1}. The device is {2} Rev{3}.", TouchDevice.AlravikProject.ChipID, TouchDevice.AlravikProject.ChipRev, TouchDevice.ChipID, TouchDevice.ChipRev);
                    SyncPage = SyncGuidePage.ChipPage;
                    EnableContinueButton = false;
                    ShowSyncGuide();
                    return;
                }

                // A protocol mismatch leads to the protocol page, where Continue stays disabled
                // for every user.
                if (TouchDevice.AlravikProject.ProtocolVersion != TouchDevice.ProtocolVersion)
                {
                    SyncState = SyncGuideState.NotSync;
                    SyncTitle = "Protocol Mismatch";
                    SyncMessage = string.Format("The protocol in the opened configuration file is {0}. The protocol in the device is {1}.", TouchDevice.AlravikProject.ProtocolVersion, TouchDevice.ProtocolVersion);
                    SyncPage = SyncGuidePage.ProtocolPage;
                    EnableContinueButton = false;
                    ShowSyncGuide();
                    return;
                }

                // Only Fp3x chips with firmware attached to the project get the version check. The
                // project's version string is parsed into a FourLevelVersion and compared with the
                // device's version.
                if (Support.IsFp3xID(TouchDevice.ChipID) && TouchDevice.AlravikProject.Flh != null)
                {
                    FourLevelVersion ver = new FourLevelVersion();
                    ver.Parse(TouchDevice.AlravikProject.Flh.Version);

                    if (ver != TouchDevice.FirmwareVersion)
                    {
                        SyncState = SyncGuideState.NotSync;
                        SyncTitle = "Firmware Mismatch";
                        SyncMessage = string.Format("The firmware in the opened configuration file is {0}. The firmware in the device is {1}.", TouchDevice.AlravikProject.Flh.Version, TouchDevice.FirmwareVersion);

                        // When the configuration differs as well, both problems go into one
                        // message, with the differences from CompareConfig appended. This needs
                        // the editor built by CreateConfigControl.
                        if (!TouchDevice.CompareConfig(_configControl.Configuration, ref detailInfo))
                        {
                            SyncTitle = "Firmware and Configuration Mismatch";
                            SyncMessage = string.Format("{0} The PC configuration and the device configuration are different:{1}", SyncMessage, detailInfo);
                        }

                        SyncPage = SyncGuidePage.FirmwarePage;
                        // Only internal users may continue past a firmware mismatch; others can
                        // only close the guide.
                        EnableContinueButton = TouchDevice.CurrentUser.IsInternal;
                        ShowSyncGuide();
                        return;
                    }
                }
            }

            // Last check, reached by every device that passed the earlier ones. It compares the
            // editor's configuration with the device's and fills detailInfo with the differences.
            if (!TouchDevice.CompareConfig(_configControl.Configuration, ref detailInfo))
            {
                SyncState = SyncGuideState.NotSync;
                SyncTitle = "Configuration Mismatch";
                SyncMessage = string.Format("The PC configuration and the device configuration are different:{0}", detailInfo);
                SyncPage = SyncGuidePage.ConfigurationPage;
                EnableContinueButton = TouchDevice.CurrentUser.IsInternal;
                ShowSyncGuide();
                return;
            }
            else
                SyncState = SyncGuideState.Sync;
        }

        /// <summary>
        /// Called from the guide's Continue button. Sync runs on a BackgroundWorker so flashing
        /// does not block the dialog. There is no completion handler, because Sync reports errors
        /// and cleans up by itself.
        /// </summary>
        public void Continue()
        { 
            BackgroundWorker worker = new BackgroundWorker();

            worker.DoWork += (object o, DoWorkEventArgs e) =>
            {
                Sync();
            };

            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Performs the action the current page asks for, then closes the guide. A failed flash or
        /// write returns early and leaves the guide open for another try. Exceptions are logged and
        /// shown, also leaving it open. The finally block runs in every case: it clears the
        /// flashing flag and asks WPF, on the UI thread, to query command states again.
        /// </summary>
        void Sync()
        {
            try
            {
                bool success = false;

                // A protocol mismatch always needs new firmware; a firmware mismatch is flashed
                // only when the user ticked SyncFlashFirmware. Other pages fall through to the
                // configuration branch.
                if ((SyncPage == SyncGuidePage.FirmwarePage && SyncFlashFirmware) || SyncPage == SyncGuidePage.ProtocolPage)
                {
                    // Both flashing pages need firmware attached to the project. Without it, the
                    // exception below goes to the catch and is shown as a sync failure.
                    if (TouchDevice.AlravikProject.Flh == null)
                    {
                        string msg = string.Format("No firmware is attached with the ALRAVIK file.");
                        throw(new Exception(msg));
                    }

                    // A 64 KiB image buffer. start and end are used as inclusive bounds, so the
                    // length sent to the device is end - start + 1.
                    byte[] buf = new byte[64 * 1024];
                    int start, end;

                    // Set before the image is built, so the guide switches to its progress view
                    // while the hex is prepared and flashed.
                    IsSyncFlashing = true;

                    // With SyncFirmwareIncludeConfig set, the project configuration is embedded
                    // into the hex image first. Otherwise the attached hex text is loaded as is.
                    if (_syncFirmwareIncludeConfig)
                    {
                        IntelHexFile hex = TouchDevice.EmbedConfig2Hex(TouchDevice.AlravikProject.Flh, TouchDevice.AlravikProject.Configuration, TouchDevice.AlravikProject.ChipID, TouchDevice.AlravikProject.ProtocolVersion);
                        hex.GetHex(buf, out start, out end);
                    }
                    else
                    {
                        StringReader reader = new StringReader(TouchDevice.AlravikProject.Flh.Data);
                        FLH.LoadHexStream(reader, buf, out start, out end);
                    }

                    // An estimate at 10 KiB per unit. A 40960-byte image (start 0, end 40959)
                    // gives 40960 / 10240 = 4.0, and a full 64 KiB image gives 6.4.
                    SyncTime = (end - start + 1) / (1024 * 10.0);

                    // Flash reports progress text through the callback, which feeds FlashMessage
                    // for the guide.
                    success = TouchDevice.Flash(start, buf, end - start + 1, (string value) =>
                    {
                        FlashMessage = value;
                    });

                    if (!success)
                    {
                        Support.ShowMessageBox("Failed to flash the chip! Please try again.");
                        return;
                    }
                }
                else if (SyncPage == SyncGuidePage.ConfigurationPage)
                {
                    // Writing wins when both flags are set. With neither flag set, nothing changes
                    // on either side, but the guide still closes.
                    if (SyncWriteConfig)
                    {
                        // Fixed estimate for a configuration write, since no image size applies.
                        SyncTime = 2.5;
                        IsSyncFlashing = true;
                        FlashMessage = "Write configuration...";
                        // Writes the editor's configuration, not the project file's, to the
                        // device. A false result returns with the guide left open.
                        success = TouchDevice.WriteConfigAll(_configControl.Configuration, true, true);

                        if (!success)
                            return;
                    }
                    else if (SyncReadConfig)
                    {
                        // Reading copies the device's configuration into the editor; the device
                        // and the project file are left as they are.
                        _configControl.CloneConfig(TouchDevice.Configuration);
                    }
                }

                CloseSyncGuide();
            }
            catch (Exception e)
            {
                string msg = string.Format("Failed to sync: {0}", e.Message);
                Logger.AddError(msg);
                Support.ShowErrorMessageBox(msg);
            }
            finally
            {
                IsSyncFlashing = false;
                // Command CanExecute checks, such as those for file save and close, depend on
                // state this sync may change, so WPF is asked to evaluate them again.
                Support.BeginInvoke(CommandManager.InvalidateRequerySuggested);
            }
        }
        #endregion

        #region Recording
        bool _isRecording;
        /// <summary>
        /// Starting or stopping recording also switches the device's baseline frames and signals
        /// EnableDVROption, which is its inverse.
        /// </summary>
        public bool IsRecording
        {
            get { return _isRecording; }
            set 
            {
                if (_isRecording != value)
                {
                    _isRecording = value;
                    TouchDevice.EnableBaselineFrame = value;
                    OnPropertyChanged("IsRecording");
                    OnPropertyChanged("EnableDVROption");
                }
            }
        }

        public bool EnableDVROption
        {
            get
            {
                return !IsRecording;
            }
        }

        /// <summary>
        /// Recording parameters. The Ready handler reads them when a deferred recording starts:
        /// RecordingStages goes to EnableFrameType and DVRMin to Logger.StartBinaryRecording.
        /// </summary>
        public uint RecordingStages { get; set; }
        public bool IsDeferRecording { get; set; }
        public int DVRMin { get; set; }

        bool _isSNRChecked;
        /// <summary>
        /// Bindable SNR toggle state with change notification. The SNR view itself is driven by
        /// ShowSNR.
        /// </summary>
        public bool IsSNRChecked
        {
            get { return _isSNRChecked; }
            set
            {
                if (_isSNRChecked != value)
                {
                    _isSNRChecked = value;
                    OnPropertyChanged("IsSNRChecked");
                }
            }
        }

        /// <summary>
        /// Computed from the device's power state on each read. UpdatePowerButton signals both the
        /// label and the icon after a change.
        /// </summary>
        public string PowerButtonLabel
        {
            get { return TouchDevice.IsPowerOn?"Power Off Device":"Power On Device"; }
        }

        public BitmapImage PowerButtonImage
        {
            get { return (TouchDevice.IsPowerOn)?new BitmapImage(new Uri("/Images/power_red.png", UriKind.RelativeOrAbsolute)):new BitmapImage(new Uri("/Images/power_green.png", UriKind.RelativeOrAbsolute)); }
        }

        /// <summary>
        /// One stop icon per logger record type, chosen from Logger.RecordType on each read. The
        /// result is null for any other type.
        /// </summary>
        public BitmapImage RecordingButtonImage
        {
            get
            {
                if (Logger.RecordType == Record_Type.Binary)
                {
                    return new BitmapImage(new Uri("/Images/stop_binary.png", UriKind.RelativeOrAbsolute));
                }
                else if (Logger.RecordType == Record_Type.Communication)
                {
                    return new BitmapImage(new Uri("/Images/stop_comm.png", UriKind.RelativeOrAbsolute));
                }
                else if (Logger.RecordType == Record_Type.RawMatrix)
                {
                    return new BitmapImage(new Uri("/Images/stop_matrix.png", UriKind.RelativeOrAbsolute));
                }
                else if (Logger.RecordType == Record_Type.ProductionCommunication)
                {
                    return new BitmapImage(new Uri("/Images/stop_pc.png", UriKind.RelativeOrAbsolute));
                }
                else if (Logger.RecordType == Record_Type.Production)
                {
                    return new BitmapImage(new Uri("/Images/stop_production.png", UriKind.RelativeOrAbsolute));
                }
                else if (Logger.RecordType == Record_Type.Raw)
                {
                    return new BitmapImage(new Uri("/Images/stop_raw.png", UriKind.RelativeOrAbsolute));
                }
                else if (Logger.RecordType == Record_Type.Touch)
                {
                    return new BitmapImage(new Uri("/Images/stop_touch.png", UriKind.RelativeOrAbsolute));
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Called by the chip-state handler on connect and disconnect. The label and icon are
        /// computed on read, so only notification is needed.
        /// </summary>
        public void UpdatePowerButton()
        {
            OnPropertyChanged("PowerButtonLabel");
            OnPropertyChanged("PowerButtonImage");
        }

        /// <summary>
        /// The icon is derived from the logger's current record type, so callers signal it after
        /// starting or stopping a recording.
        /// </summary>
        public void UpdateRecordingButton()
        {
            OnPropertyChanged("RecordingButtonImage");
        }
        #endregion

        #region Window and Dock
        ActiproSoftware.Windows.Controls.Docking.DockSite _dockSite;
        /// <summary>
        /// The tabbed MDI host set as the workspace content. Document windows appear here, and tool
        /// windows dock around it.
        /// </summary>
        ActiproSoftware.Windows.Controls.Docking.TabbedMdiHost _mdiHost;

        /// <summary>
        /// Raised at the end of CloseTestWindowsInSetupTab, after windows and production mode have
        /// been torn down.
        /// </summary>
        public event EventHandler CloseAllTestWindowsHandler;

        /// <summary>
        /// One anchor per side: the first tool window docked on that side. Later windows join it as
        /// tabs. CloseWindow clears an anchor, so the next window docked on that side becomes the
        /// new anchor.
        /// </summary>
        ToolWindow _rightToolWnd;
        ToolWindow _leftToolWnd;
        ToolWindow _bottomToolWnd;

        /// <summary>
        /// Upper-cased name of the active tab: TOUCH, DEVICE, TEST or WIZARD. InitWindows starts it
        /// at TOUCH, and OnSwitchTabs updates it.
        /// </summary>
        string _currentTabName;

        /// <summary>
        /// Sets the starting tab, builds the workspace and opens the default windows. The workspace
        /// has to exist first, because bottom docking and document windows are placed inside it.
        /// </summary>
        public void InitWindows()
        {
            _currentTabName = "TOUCH";
            CreateWorkspace();
            CreateWindows();
        }

        /// <summary>
        /// At start the tab is TOUCH, so the graphics document opens and the editor stays closed.
        /// Touch info docks on the left; the log and commands are created auto-hidden at the bottom
        /// and right, becoming those sides' anchors.
        /// </summary>
        private void CreateWindows()
        {
            if (_currentTabName == "TOUCH")
            {
                ShowTouchGraphicsControl();
            }
           
            if (_currentTabName == "DEVICE")
            {
                ShowConfigControlWindow();
            }
            ShowTouchInfoControl(true);
            ShowLogControl(false);
            ShowCmdControl(false);
        }

        /// <summary>
        /// Replaces the dock site content with a fresh workspace and a tabbed host. Calling it
        /// again would drop any documents already placed there.
        /// </summary>
        private void CreateWorkspace()
        {
            _dockSite.Content = new Workspace();

            _mdiHost = new TabbedMdiHost();
            _dockSite.Workspace.Content = _mdiHost;
        }

        /// <summary>
        /// Creates a document window that the user cannot close, after removing any window already
        /// registered under the same name. With open false, the window is created but not shown;
        /// CreateConfigWindow uses this to keep the editor hidden until asked for.
        /// </summary>
        DocumentWindow CreateDocumentWindow(Control control, string name, string title, bool open = true)
        {
            // Walks backwards over a fresh snapshot, so removing an entry does not shift entries
            // still to be visited. Emptying Content before removal detaches the control so it can
            // be hosted again.
            for (int i = _dockSite.DocumentWindows.ToList().Count - 1; i >= 0; i--)
            {
                DocumentWindow w = _dockSite.DocumentWindows.ToList()[i];

                if (w.Name == name)
                {
                    w.Content = null;
                    _dockSite.DocumentWindows.Remove(w);
                }
            }

            DocumentWindow window = new DocumentWindow(_dockSite, name, title, null, control);
            // Users cannot close it from the tab; the toggles close it through CloseWindow
            // instead.
            window.CanClose = false;

            if (open)
            {
                window.Open();
            }

            return window;
        }

        /// <summary>
        /// Tool windows are created undocked with a preferred size and no close button. The caller
        /// places them with DockLeft, DockRight or DockBottom.
        /// </summary>
        ToolWindow CreateToolWindow(Control control, string name, string title, Size size)
        {
            ToolWindow window = new ToolWindow(_dockSite, name, title, null, control);
            DockSite.SetControlSize(window, size);
            window.CanClose = false;
            return window;
        }

        /// <summary>
        /// A window that is the right anchor, or the first on the right, docks to the right edge
        /// and becomes the anchor. Any other window joins the anchor as a tab; if dock is true, an
        /// auto-hidden anchor is docked first. With dock false the window ends auto-hidden. At
        /// start, for example, ShowCmdControl(false) makes the command window the anchor and
        /// auto-hides it.
        /// </summary>
        void DockRight(ToolWindow wnd, bool dock = true)
        {
            if (wnd == null) return;

            if (_rightToolWnd == null || wnd == _rightToolWnd)
            {
                wnd.Dock(_dockSite, Direction.Right);
                _rightToolWnd = wnd;
            }
            else
            {
                if (dock && _rightToolWnd.State != DockingWindowState.Docked)
                {
                    _rightToolWnd.Dock();
                }

                wnd.Dock(_rightToolWnd, Direction.Content);

                if (dock)
                    wnd.Activate();
                else
                    wnd.Activate(false);
            }

            if (!dock)
            {
                wnd.AutoHide();
            }
        }

        /// <summary>
        /// Same scheme as DockRight on the left edge. Touch info and the matrix windows use it.
        /// </summary>
        void DockLeft(ToolWindow wnd, bool dock = true)
        {
            if (wnd == null) return;

            if (_leftToolWnd == null || wnd == _leftToolWnd)
            {
                wnd.Dock(_dockSite, Direction.Left);
                _leftToolWnd = wnd;
            }
            else
            {
                if (dock && _leftToolWnd.State != DockingWindowState.Docked)
                {
                    _leftToolWnd.Dock();
                }

                wnd.Dock(_leftToolWnd, Direction.Content);

                if (dock)
                    wnd.Activate();
                else
                    wnd.Activate(false);
            }

            if (!dock)
            {
                wnd.AutoHide();
            }
        }

        /// <summary>
        /// Bottom windows dock against the workspace, not the dock site. For a second window, the
        /// anchor's state is saved and the anchor docked so the new tab can join; if the anchor was
        /// not docked before, it is auto-hidden again afterwards.
        /// </summary>
        void DockBottom(ToolWindow wnd, bool dock = true)
        {
            if (wnd == null) return;

            if (_bottomToolWnd == null || wnd == _bottomToolWnd)
            {
                wnd.Dock(_dockSite.Workspace, Direction.Bottom);
                _bottomToolWnd = wnd;
            }
            else
            {
                DockingWindowState state = _bottomToolWnd.State;
                _bottomToolWnd.Dock();
                wnd.Dock(_bottomToolWnd, Direction.Content);

                if (dock)
                    wnd.Activate();
                else
                    wnd.Activate(false);

                if (state != DockingWindowState.Docked)
                {
                    _bottomToolWnd.AutoHide(System.Windows.Controls.Dock.Bottom);
                }
            }

            if (!dock)
            {
                wnd.AutoHide(System.Windows.Controls.Dock.Bottom);
            }
        }

        /// <summary>
        /// Accepts null. Besides closing the window, it clears any side anchor pointing at it, so
        /// the next window docked there claims the side edge again.
        /// </summary>
        void CloseWindow(DockingWindow wnd)
        {
            if (wnd != null)
            {
                wnd.Close();

                if (_leftToolWnd == wnd)
                {
                    _leftToolWnd = null;
                }

                if (_rightToolWnd == wnd)
                {
                    _rightToolWnd = null;
                }

                if (_bottomToolWnd == wnd)
                {
                    _bottomToolWnd = null;
                }
            }
        }

        /// <summary>
        /// Brings a known tool window back. A window in auto-hide state has AutoHide called again;
        /// any other window is opened. Null is ignored.
        /// </summary>
        void RestoreToolWindow(ToolWindow wnd)
        {
            if (wnd != null)
            {
                if (wnd.State == DockingWindowState.AutoHide)
                {
                    wnd.AutoHide();
                }
                else
                {
                    wnd.Open();
                }
            }
        }

        /// <summary>
        /// Fallback content for a window whose control could not be built, so the window still
        /// appears and shows why.
        /// </summary>
        private Control CreateMsgTextBox(string msg)
        {
            TextBox tb = new TextBox();
            tb.TextWrapping = TextWrapping.Wrap;
            tb.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            tb.Text = msg;
            return tb;
        }

        /// <summary>
        /// Auto-hides rather than closes, so the window keeps its place and content. Null is
        /// ignored.
        /// </summary>
        private void HideToolWindow(ToolWindow wnd)
        {
            if (wnd != null)
            {
                wnd.AutoHide();
            } 
        }

        /// <summary>
        /// Auto-hides the combined matrix window and all nine stage windows; windows never created
        /// are skipped.
        /// </summary>
        public void HideMatrixInfoWindow()
        {
            HideToolWindow(_matrixInfoWindow);
            HideToolWindow(_stage0MatrixInfoWindow);
            HideToolWindow(_stage1MatrixInfoWindow);
            HideToolWindow(_stage2MatrixInfoWindow);
            HideToolWindow(_stage3MatrixInfoWindow);
            HideToolWindow(_stage4MatrixInfoWindow);
            HideToolWindow(_stage5MatrixInfoWindow);
            HideToolWindow(_stage6MatrixInfoWindow);
            HideToolWindow(_stage7MatrixInfoWindow);
            HideToolWindow(_stage8MatrixInfoWindow);
        }

        /// <summary>
        /// Docks the command window on the right in auto-hidden state, so it leaves the view but
        /// stays one click away. Nothing happens if it was never created.
        /// </summary>
        public void HideCmdWindow()
        {
            DockRight(_cmdWindow, false);
        }

        /// <summary>
        /// The log window is auto-hidden at the bottom, and the command log joins the bottom group
        /// auto-hidden as well. Either step is skipped for a window that was never created.
        /// </summary>
        public void HideLogWindow()
        {
            if (_logWindow != null)
                _logWindow.AutoHide(System.Windows.Controls.Dock.Bottom);

            DockBottom(_cmdLogWindow, false);
        }

        /// <summary>
        /// Closing goes through CloseWindow, so it also clears the bottom anchor if the command log
        /// holds it.
        /// </summary>
        public void CloseCmdLogWindow()
        {
            CloseWindow(_cmdLogWindow);
        }

        /// <summary>
        /// Despite the name, it closes the document. A later Activate or ShowTouchGraphicsControl
        /// brings the same window back.
        /// </summary>
        public void HideTouchGraphicsWindow()
        {
            CloseWindow(_touchGraphicsWindow);
        }
        #endregion

        #region Create Control and Add to Window
        /// <summary>
        /// The control is created once and subscribes to the device's touch and frame events; the
        /// code never unsubscribes it. Later calls only activate the document, which also brings it
        /// back after CloseWindow.
        /// </summary>
        public void ShowTouchGraphicsControl()
        {
            if (_touchGraphicsWindow == null)
            {
                Control c;

                try
                {
                    _touchGraphicsControl = new TouchGraphicsControl.TouchGraphics();
                    _touchDevice.TouchReceived += _touchGraphicsControl.TouchReceived_Handler;
                    _touchDevice.FrameProcessed += _touchGraphicsControl.FrameReceived_Handler;
                    _touchGraphicsControl.SetDevice(_touchDevice);
                    c = _touchGraphicsControl;
                }
                catch (Exception e)
                {
                    Logger.AddError("Failed to create touch graphics control: {0}", e.Message);
                    c = CreateMsgTextBox("Touch Graphics Control not available");
                }

                _touchGraphicsWindow = CreateDocumentWindow(c, "TouchGraphicsWnd", "Visualization");
            }
            else
            {
                _touchGraphicsWindow.Activate();
            }
        }

        /// <summary>
        /// Used by panel analysis, whose FilesChanged handler pushes mean and standard deviation
        /// values into this control.
        /// </summary>
        void ShowDistributionGraphicsControl()
        {
            if (_distributionGraphicsWindow == null)
            {
                Control c;

                try
                {
                    _distributionGraphicsControl = new DistributionGraphicsControl.DistributionGraphics();
                    c = _distributionGraphicsControl;
                }
                catch (Exception e)
                {
                    Logger.AddError("Failed to create distribution graphics control: {0}", e.Message);
                    c = CreateMsgTextBox("Distribution Graphics Control not available");
                }

                _distributionGraphicsWindow = CreateDocumentWindow(c, "DistributionGraphicsWnd", "Distribution");
            }
            else
            {
                _distributionGraphicsWindow.Activate();
            }
        }

        /// <summary>
        /// SetDevice receives the current sensor setup control, so that control should exist first;
        /// ShowSensorSetupWindow creates it beforehand. Both branches bind the device again and
        /// activate the document.
        /// </summary>
        void ShowSensorSetupGraphicsControl()
        {
            if (_sensorSetupGraphicsWindow == null)
            {
                Control c;

                try
                {
                    _sensorSetupGraphics = new SensorSetupGraphicsControl.SensorSetupGraphics();
                    _sensorSetupGraphics.SetDevice(_touchDevice, _sensorSetupControl);
                    c = _sensorSetupGraphics;
                }
                catch (Exception e)
                {
                    Logger.AddError("Failed to create sensor mapping graphics control: {0}", e.Message);
                    c = CreateMsgTextBox("Sensor setup graphics control not available");
                }

                _sensorSetupGraphicsWindow = CreateDocumentWindow(c, "SensorSetupWnd", "Sensor Mapping");
                _sensorSetupGraphicsWindow.Activate();
            }
            else
            {
                _sensorSetupGraphics.SetDevice(_touchDevice, _sensorSetupControl);
                _sensorSetupGraphicsWindow.Activate();
            }
        }

        /// <summary>
        /// Shared by production test and data collection. The single result document shows
        /// whichever view model was passed last.
        /// </summary>
        void ShowProductionResultView(ProductionViewModel viewModel)
        {
            if (_productionResultWindow == null)
            {
                Control c;

                try
                {
                    _productionResultView = new ProductionResultView();
                    _productionResultView.SetViewModel(viewModel);
                    c = _productionResultView;
                }
                catch (Exception e)
                {
                    Logger.AddError("Failed to create production result view: {0}", e.Message);
                    c = CreateMsgTextBox("Production result view not available");
                }

                _productionResultWindow = CreateDocumentWindow(c, "ProductionResultWnd", "Production");
                _productionResultWindow.Activate();
            }
            else
            {
                _productionResultView.SetViewModel(viewModel);
                _productionResultWindow.Activate();
            }
        }

        /// <summary>
        /// Delegate type used to queue CreateConfigControlFunc on the dispatcher with its argument.
        /// </summary>
        private delegate void CreateConfigControlDelegate(bool fromDevice);

        /// <summary>
        /// Runs CreateConfigControlFunc directly on the UI thread. From any other thread it is
        /// queued with BeginInvoke, so the editor may not be rebuilt yet when the caller continues.
        /// </summary>
        void CreateConfigControl(bool fromDevice)
        {
            var curDispatch = Application.Current.Dispatcher;

            if (curDispatch.CheckAccess())
                CreateConfigControlFunc(fromDevice);
            else
                curDispatch.BeginInvoke(new CreateConfigControlDelegate(CreateConfigControlFunc), fromDevice);
        }

        /// <summary>
        /// Builds or reuses the configuration editor for one source, the device or the open file.
        /// It then loads that configuration, makes it the device's memory configuration and marks
        /// PC memory clean. The editor is rebuilt only when none exists or its protocol or chip id
        /// differs, so reloading the same type keeps the window and copies the data in again.
        /// </summary>
        void CreateConfigControlFunc(bool fromDevice)
        {
            IConfiguration cfg;
            ProtocolVersion protocol;
            ChipID id;
            bool isNorvavan = false;

            if (fromDevice)
            {
                cfg = TouchDevice.Configuration;
                protocol = TouchDevice.ProtocolVersion;
                id = TouchDevice.ChipID;

                if (TouchDevice.IsNORVAVANProtocol)
                    isNorvavan = true;
            }
            else
            {
                cfg = TouchDevice.AlravikProject.Configuration;
                protocol = TouchDevice.AlravikProject.ProtocolVersion;
                id = TouchDevice.AlravikProject.ChipID;

                // For a file, NORVAVAN is judged by the file type (.dat configuration or JSON), not by
                // the device.
                if (Support.IsNORVAVANCfgFile(TouchDevice.AlravikProject.FileName) || Support.IsJSONFile(TouchDevice.AlravikProject.FileName))
                    isNorvavan = true;
            }

            // Switching between file and device of the same chip and protocol reuses the editor
            // and its window; only the data below is replaced.
            if (_configControl == null || _configControl.Protocol != protocol || _configControl.ChipID != id)
            {
                DestoryConfigurationControl();

                // NORVAVAN takes precedence over the chip id. Otherwise chip and protocol pick a
                // specific editor, and unlisted combinations fall back to the generic one.
                if (isNorvavan)
                {
                    // For an NORVAVAN source, the chip id and protocol play no part in choosing
                    // the editor.
                    _configControl = new ConfigNORVAVANControl();
                }
                else if (id == ChipID.MAX11871)
                {
                    if (protocol == ProtocolVersion.P4)
                    {
                        _configControl = new ConfigMax11871P4Control();
                    }
                    else if (protocol == ProtocolVersion.P5)
                    {
                        _configControl = new ConfigMax11871P5Control();
                    }
                    else if (protocol == ProtocolVersion.P6)
                    {
                        _configControl = new ConfigMax11871P6Control();
                    }
                    else if (protocol == ProtocolVersion.P7)
                    {
                        _configControl = new ConfigMax11871P7Control();
                    }
                    else
                    {
                        _configControl = new ConfigGenericControl();
                    }
                }
                else if (id == ChipID.MAX11874)
                {
                    if (protocol == ProtocolVersion.P8)
                    {
                        _configControl = new ConfigMax11874P8Control();
                    }
                    else
                    {
                        _configControl = new ConfigGenericControl();
                    }
                }
                else if (id == ChipID.MAX11876)
                {
                    if (protocol == ProtocolVersion.P8)
                    {
                        _configControl = new ConfigMax11876P8Control(ChipID.MAX11876);
                    }
                    else
                    {
                        _configControl = new ConfigGenericControl();
                    }
                }
                else if (id == ChipID.MAX11925)
                {
                    if (protocol == ProtocolVersion.P11)
                    {
                        _configControl = new ConfigMax11925ControlP11();
                    }
                    else
                    {
                        _configControl = new ConfigGenericControl();
                    }
                }
                else if (id == ChipID.QTC800T)
                {
                    if (protocol == ProtocolVersion.P12)
                    {
                        _configControl = new ConfigMax11945ControlP12();
                    }
                    else
                    {
                        // For QTC800T, any protocol other than P12 uses the P8 editor with that
                        // chip id, rather than the generic editor.
                        _configControl = new ConfigMax11876P8Control(ChipID.QTC800T);
                    }
                }
                else if (id == ChipID.MAX11936)
                {
                    if (protocol == ProtocolVersion.TouchImager)
                    {
                        _configControl = new ConfigMax11936Control();
                    }
                    else
                    {
                        _configControl = new ConfigGenericControl();
                    }
                }
                else if (id == ChipID.QTC800S || id == ChipID.QTC801S)
                {
                    // For QTC800S and QTC801S, P13 selects the P13 editor and any other protocol
                    // the P8 editor bound to the chip id; neither falls back to the generic
                    // editor.
                    if (protocol == ProtocolVersion.P13)
                    {
                        _configControl = new ConfigTC800ControlP13();
                    }
                    else if (id == ChipID.QTC800S)
                    {
                        _configControl = new ConfigMax11876P8Control(ChipID.QTC800S);
                    }
                    else if (id == ChipID.QTC801S)
                    {
                        _configControl = new ConfigMax11876P8Control(ChipID.QTC801S);
                    }
                }
                else if (id == ChipID.QTC800H)
                {
                    if (protocol == ProtocolVersion.P8)
                    {
                        _configControl = new ConfigMax11876P8Control(ChipID.QTC800H);
                    }
                    else
                    {
                        _configControl = new ConfigGenericControl();
                    }                    
                }
                else
                {
                    _configControl = new ConfigGenericControl();
                }

                // The new editor is bound to the device and its ConfigChanged is hooked.
                // DestoryConfigurationControl unhooked the previous editor before it was replaced.
                _configControl.SetDevice(_touchDevice);
                _configControl.Configuration.ConfigChanged += ConfigChanged;
      
                CreateConfigWindow(fromDevice);
            }
            else if (_configControlWindow == null)
            {
                // The same editor type may be kept while its window was torn down, for example by
                // a disconnect with no project; only the window is rebuilt then.
                CreateConfigWindow(fromDevice);
            }

            // The logged-in user is handed to both configuration parts on every load, so a user
            // change since the editor was built is picked up.
            _configControl.Configuration.TouchConfig.CurrentUser = _touchDevice.CurrentUser;
            _configControl.Configuration.PrivateConfig.CurrentUser = _touchDevice.CurrentUser;

            // The order matters: copy the configuration in, publish it as the device's memory
            // configuration, refresh the view, then store the chip checksum. Clearing
            // IsPCMemoryDirty last leaves memory clean even if the load raised ConfigChanged,
            // which marks it dirty.
            _configControl.CloneConfig(cfg);
            TouchDevice.MemoryConfiguration = _configControl.Configuration;
            _configControl.Refresh(false);
            _configControl.Configuration.TouchConfig.ImageFactorTableChecksumFromChip = TouchDevice.GetImageFactorTableChecksum();
            IsPCMemoryDirty = false;

            // The editor is brought forward only on the DEVICE tab with no toggle window open.
            // Otherwise the graphics view is activated, but only when no LCD tuning or sensor
            // mapping window is open and the algorithm tuning window is not open.
            if ((_currentTabName == "DEVICE") && (ToggleWindowID == ToggleWindowID.None))
            {
                ShowConfigControlWindow();
            }
            else
            {
                if((_lcdTuningWindow == null || !_lcdTuningWindow.IsOpen) &&
                    (_sensorSetupWindow == null || !_sensorSetupWindow.IsOpen) &&
                    (_algorithmTuningWindow == null || !_algorithmTuningWindow.IsOpen))
                {
                    _touchGraphicsWindow.Activate();
                }
            }

            // The title shows whether the editor holds the device's configuration or the file's,
            // e.g. the config name followed by "(Device)".
            if (_configControlWindow != null && _configControl != null)
            {
                _configControlWindow.Title = fromDevice ? _configControl.ConfigName + " (Device) " : _configControl.ConfigName + " (File) ";
            }
        }

        /// <summary>
        /// Creates the editor's document without opening it; ShowConfigControlWindow or the DEVICE
        /// tab shows it later. If the cast or creation throws, an opened document with the error
        /// text takes its place under the same name.
        /// </summary>
        void CreateConfigWindow(bool fromDevice)
        {
            try
            {
                string title = fromDevice ? _configControl.ConfigName + " (Device) " : _configControl.ConfigName + " (File) ";
                _configControlWindow = CreateDocumentWindow((Control)_configControl, "ConfigControlWnd", title, false);
            }
            catch (Exception e)
            {
                Logger.AddError("Failed to create config control: {0}", e.Message);
                Control c = CreateMsgTextBox(e.Message);
                _configControlWindow = CreateDocumentWindow(c, "ConfigControlWnd", "Configuration");
            }
        }

        /// <summary>
        /// Only advanced users see the editor, except that every user sees it while the device
        /// protocol is Unknown. Errors from activation are swallowed.
        /// </summary>
        void ShowConfigControlWindow()
        {
            if (_configControlWindow != null && (TouchDevice.CurrentUser.IsAdvancedUser || TouchDevice.ProtocolVersion == ProtocolVersion.Unknown))
            {
                try
                {
                    _configControlWindow.Activate(false);
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// The touch info control subscribes to the device's touch and frame events once. Later
        /// calls restore the existing window instead of docking it again.
        /// </summary>
        void ShowTouchInfoControl(bool dock)
        {
            if (_touchInfoWindow == null)
            {
                Control c;

                try
                {
                    _touchInfoControl = new TouchInfoControl.TouchInfo();
                    _touchDevice.TouchReceived += _touchInfoControl.TouchReceived_Handler;
                    _touchDevice.FrameProcessed += _touchInfoControl.FrameReceived_Handler;
                    _touchInfoControl.SetDevice(_touchDevice);
                    c = _touchInfoControl;
                }
                catch (Exception e)
                {
                    Logger.AddError("Failed to create touch info control: {0}", e.Message);
                    c = CreateMsgTextBox("Touch Info Control not available");
                }

                _touchInfoWindow = CreateToolWindow(c, "TouchInfoWnd", "Touch Information", new Size(240, 300));
                DockLeft(_touchInfoWindow, dock);
            }
            else
            {
                RestoreToolWindow(_touchInfoWindow);
            }
        }

        /// <summary>
        /// The combined matrix window uses id -1; stage windows pass their stage number or
        /// frame-type flag.
        /// </summary>
        void ShowMatrixInfoControl(bool dock)
        {
            ShowMatrixInfoControl(ref _matrixInfoWindow, -1, dock, "Matrix Information");
        }

        /// <summary>
        /// Creates the window on first use. Later, a different title re-targets the existing window
        /// by calling SetDevice with the new id: the window used as "Stage 2" (id 2) becomes "After
        /// Display Noise Filter Frame" (id 4) once an NORVAVAN device shows frame types. A closed
        /// window is docked on the left again and restored.
        /// </summary>
        void ShowMatrixInfoControl(ref ToolWindow wnd, int id, bool dock, string title)
        {
            if (wnd == null)
            {
                Control c;

                try
                {
                    MatrixInfoControl.MatrixInfo info = new MatrixInfoControl.MatrixInfo();
                    info.SetDevice(_touchDevice, id);
                    // Each created matrix control stays subscribed to FrameProcessed, including
                    // while its window is hidden.
                    _touchDevice.FrameProcessed += info.FrameReceived_Handler;
                    c = info;
                }
                catch (Exception e)
                {
                    Logger.AddError("Failed to create matrix info control: {0}", e.Message);
                    c = CreateMsgTextBox("Matrix Info Control not available");
                }

                wnd = CreateToolWindow(c, "MatrixInfoWnd", title, new Size(400, 300));
                DockLeft(wnd, dock);
            }
            else
            {
                if (wnd.Title != title)
                {
                    wnd.Title = title;
                    MatrixInfoControl.MatrixInfo info = wnd.Content as MatrixInfoControl.MatrixInfo;

                    if (info != null)
                    {
                        info.SetDevice(_touchDevice, id);
                    }
                }

                if (wnd.IsOpen == false)
                {
                    DockLeft(wnd, dock);
                    RestoreToolWindow(wnd);
                }
            }
        }

        /// <summary>
        /// Creates the communication log once and docks it at the bottom, where it becomes the
        /// bottom anchor at start. Later calls restore it.
        /// </summary>
        void ShowLogControl(bool dock)
        {
            if (_logWindow == null)
            {
                Control c;

                try
                {
                    c = new LogControl.Log();
                }
                catch (Exception e)
                {
                    Logger.AddError("Failed to create log control: {0}", e.Message);
                    c = CreateMsgTextBox(e.Message);
                }

                _logWindow = CreateToolWindow(c, "LogWnd", " Communication Log ", new Size(240, 200));
                DockBottom(_logWindow, dock);
            }
            else
            {
                RestoreToolWindow(_logWindow);
            }
        }

        /// <summary>
        /// The command log view subscribes to the device's CmdLogEventHandler when created, and
        /// sensor tuning posts to the same view. An existing window is only docked at the bottom
        /// again with the given dock state.
        /// </summary>
        void ShowCmdLogControl(bool dock)
        {
            if (_cmdLogWindow == null)
            {
                Control c;

                try
                {
                    _commandLogControl = new CommandLogView();
                    _touchDevice.CmdLogEventHandler += _commandLogControl.PostMessage;

                    c = _commandLogControl;
                }
                catch (Exception e)
                {
                    Logger.AddError("Failed to create command log control: {0}", e.Message);
                    c = CreateMsgTextBox(e.Message);
                }

                _cmdLogWindow = CreateToolWindow(c, "CommandLogWnd", " Command Log ", new Size(240, 200));
                DockBottom(_cmdLogWindow, dock);
            }
            else
            {
                
                DockBottom(_cmdLogWindow, dock);
            }
        }

        /// <summary>
        /// Creates the command control once and docks it on the right; later calls restore it.
        /// HideCmdWindow later tucks it away through DockRight.
        /// </summary>
        void ShowCmdControl(bool dock)
        {
            if (_cmdWindow == null)
            {
                Control c;

                try
                {
                    _cmdControl = new CmdControl.CmdCtrl();
                    _cmdControl.SetDevice(_touchDevice);

                    c = _cmdControl;
                }
                catch (Exception e)
                {
                    Logger.AddError("Failed to create command control: {0}", e.Message);
                    c = CreateMsgTextBox(e.Message);
                }

                _cmdWindow = CreateToolWindow(c, "CmdWnd", " Commands ", new Size(520, 300));
                DockRight(_cmdWindow, dock);
            }
            else
            {
                RestoreToolWindow(_cmdWindow);
            }
        }

        /// <summary>
        /// Toggle for panel analysis. Opening needs a MAXBRIDGE or data-bridge connection; it calls
        /// PowerOnChip(false), shows the distribution graphics and remembers the open project's
        /// name. Closing, after a dirty prompt outside wizard mode, restores frame events, closes
        /// both windows and, if analysis switched projects, closes the current one and reopens the
        /// remembered one. Returns true while the window stays open.
        /// </summary>
        public bool ShowPanelAnalysisWindow()
        {
            Control c;
            bool isOpen = false;

            // The bridge check runs only when this call would open the window; closing an open one
            // needs no connection.
            if (_panelAnalysisWindow == null || !_panelAnalysisWindow.IsOpen)
            {
                if (TouchDevice.BridgeType != (int)BridgeID.MAXBRIDGE && !TouchDevice.IsDataBridge)
                {
                    Support.ShowMessageBox("tormeVan Studio does not support this feature under current bridge connection.");
                    return isOpen;
                }
            }

            if (_panelAnalysisWindow == null)
            {
                try
                {
                    _panelAnalysisControl = new PanelAnalysisCtrl();
                    _panelAnalysisControl.OpenFileEvent += PanelAnalysisControl_OpenFileEvent;
                    _panelAnalysisControl.HookFrameEvent(TouchDevice);
                    c = _panelAnalysisControl;
                    _panelAnalysisControl.FilesChanged += PanelAnalysisControl_FilesChanged;
                }
                catch (Exception e)
                {
                    Logger.AddError("Failed to create panel data analysis control: {0}", e.Message);
                    c = CreateMsgTextBox(e.Message);
                }

                // The same opening steps as the reopen branch below: chip call, distribution
                // document, docking, then hiding command and log windows.
                TouchDevice.PowerOnChip(false);
                ShowDistributionGraphicsControl();
                _panelAnalysisWindow = CreateToolWindow(c, "PanelAnalysisWnd", "Panel Analysis", new Size(200, 300));
                DockRight(_panelAnalysisWindow);
                HideCmdWindow();
                HideLogWindow();
                isOpen = true;

                if (TouchDevice.AlravikProject != null)
                {
                    _lastOpenedALRAVIK = TouchDevice.AlravikProject.FileName;
                }
            }
            else if (_panelAnalysisWindow.IsOpen)
            {
                // Answering No returns true and leaves the window open. Otherwise the dirty flag
                // is cleared so the next open starts clean.
                if (_panelAnalysisControl.IsDirty==true)
                {
                    if (TouchDevice.IsInWizardMode == false && MessageBox.Show("Some changes have not been saved! Are you sure to exit?", "tormeVan Studio", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                    {
                        return true;
                    }
                }
                _panelAnalysisControl.IsDirty = false;

                _panelAnalysisControl.RestoreFrameEvent();
                CloseWindow(_distributionGraphicsWindow);
                CloseWindow(_panelAnalysisWindow);
                HideCmdWindow();

                HideLogWindow();

                // Taken only when the project changed during analysis, for example one opened
                // through PanelAnalysisControl_OpenFileEvent. An empty saved name reopens nothing.
                if (TouchDevice.AlravikProject != null && _lastOpenedALRAVIK != TouchDevice.AlravikProject.FileName)
                {
                    CloseAlravikFile();

                    if (string.IsNullOrEmpty(_lastOpenedALRAVIK) == false)
                    {
                        OpenAlravikFile(_lastOpenedALRAVIK);
                    }
                }

                ToggleWindowID = ToggleWindowID.None;
            }
            else
            {
                TouchDevice.PowerOnChip(false);
                ShowDistributionGraphicsControl();
                _panelAnalysisControl.Clear();
                _panelAnalysisControl.HookFrameEvent(TouchDevice);
                DockRight(_panelAnalysisWindow);
                HideCmdWindow();
                HideLogWindow();
                isOpen = true;

                if (TouchDevice.AlravikProject != null)
                {
                    _lastOpenedALRAVIK = TouchDevice.AlravikProject.FileName;
                }
            }

            return isOpen;
        }

        void PanelAnalysisControl_OpenFileEvent(object sender, OpenFilesEventArg e)
        {
            // An empty name makes OpenAlravikFile show its file dialog.
            OpenAlravikFile(string.Empty);
        }

        /// <summary>
        /// Toggle for the production step configuration document. Opening needs a MAXBRIDGE or data
        /// bridge and a production configuration; it replaces the graphics view and hides command
        /// and log windows. Closing, after a dirty prompt, brings the graphics view back, resets
        /// ToggleWindowID and runs CheckSync.
        /// </summary>
        public bool ShowTestStepSeqWindow()
        {
            Control c;
            bool isOpen=false;

            if (_testStepSeqWindow == null || !_testStepSeqWindow.IsOpen)
            {
                if (TouchDevice.BridgeType != (int)BridgeID.MAXBRIDGE && !TouchDevice.IsDataBridge)
                {
                    Support.ShowMessageBox("tormeVan Studio does not support this feature under current bridge connection.");
                    return isOpen;
                }

                if(TouchDevice.ProductionConfig==null)
                {
                    Support.ShowMessageBox("Please open a configuration file that contains production settings.");
                    return isOpen;
                }
            }

            if (_testStepSeqWindow == null)
            {
                try
                {
                    _testStepSeqControl = new TestStepSeqCtrl();
                    _testStepSeqControl.SetDevice(TouchDevice);

                    c = _testStepSeqControl;
                }
                catch (Exception e)
                {
                    Logger.AddError("Failed to create test step sequence control: {0}", e.Message);
                    c = CreateMsgTextBox("Test Step Sequence Control not available");
                }
                _testStepSeqWindow = CreateDocumentWindow(c, "TestStepSeqWnd", "Step Configuration");
                CloseWindow(_touchGraphicsWindow);
                HideCmdWindow();

                HideLogWindow();
                isOpen=true;
            }
            else if (_testStepSeqWindow.IsOpen)
            {
                if (_testStepSeqControl.IsDirty == true)
                {
                    if (TouchDevice.IsInWizardMode == false && MessageBox.Show("Some changes have not been saved! Are you sure to exit?", "tormeVan Studio", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                    {
                        return true;
                    }
                }
                _testStepSeqControl.IsDirty = false;
                CloseWindow(_testStepSeqWindow);
                _touchGraphicsWindow.Activate();
                ToggleWindowID = ToggleWindowID.None;

                CheckSync();
            }
            else
            {
                // Reopening binds the device again, since it may have changed while the document
                // was closed.
                _testStepSeqControl.SetDevice(TouchDevice);
                _testStepSeqWindow.Activate();                
                CloseWindow(_touchGraphicsWindow);
                HideCmdWindow();

                HideLogWindow();
                isOpen=true;
            }
            return isOpen;
        }

        /// <summary>
        /// Toggle for sensor mapping, made of a right-side tool window and a graphics document. It
        /// needs a ready device or an open project, and it replaces the configuration editor while
        /// open. Closing, after a dirty prompt outside wizard mode, closes both windows,
        /// reactivates the editor, resets ToggleWindowID and runs CheckSync.
        /// </summary>
        public bool ShowSensorSetupWindow()
        {
            Control c;
            bool isOpen=false;

            if (_sensorSetupWindow == null || !_sensorSetupWindow.IsOpen)
            {
                if (!TouchDevice.IsDeviceReady && TouchDevice.AlravikProject == null)
                {
                    Support.ShowMessageBox("No device or configuration is available for sensor mapping!");
                    return false;
                }
            }

            if (_sensorSetupWindow == null)
            {
                try
                {
                    _sensorSetupControl = new SensorSetupGraphicsControl.SensorSetupCtrl();
                    c = _sensorSetupControl;
                }
                catch (Exception e)
                {
                    Logger.AddError("Failed to create sensor mapping control: {0}", e.Message);
                    c = CreateMsgTextBox(e.Message);
                }

                // The graphics document is made before the tool control is bound, because each
                // control is handed the other. If the tool control failed, no graphics document is
                // made.
                if (_sensorSetupControl != null)
                {
                    ShowSensorSetupGraphicsControl();
                    _sensorSetupControl.SetDevice(_touchDevice, _sensorSetupGraphics);
                }

                _sensorSetupWindow = CreateToolWindow(c, "SensorSetupToolWnd", "Sensor Mapping", new Size(200, 300));
                DockRight(_sensorSetupWindow);
                CloseWindow(_configControlWindow);
                HideLogWindow();
                HideCmdWindow();
                isOpen=true;
            }
            else if (_sensorSetupGraphicsWindow.IsOpen)
            {
                if (_sensorSetupControl.IsDirty == true)
                {
                    if (TouchDevice.IsInWizardMode == false && MessageBox.Show("Some changes have not been saved! Are you sure to exit?", "tormeVan Studio", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                    {
                        return true;
                    }
                }
                _sensorSetupControl.IsDirty = false;

                CloseWindow(_sensorSetupGraphicsWindow);
                CloseWindow(_sensorSetupWindow);
                HideCmdWindow();
                HideLogWindow();

                if (TouchDevice.IsInWizardMode == false)
                {
                    if(_configControlWindow != null)
                        _configControlWindow.Activate();
                }
                ToggleWindowID = ToggleWindowID.None;
                CheckSync();
            }
            else
            {
                ShowSensorSetupGraphicsControl();
                _sensorSetupControl.SetDevice(_touchDevice, _sensorSetupGraphics);
                DockRight(_sensorSetupWindow);
                CloseWindow(_configControlWindow);
                HideLogWindow();
                HideCmdWindow();
                isOpen=true;
            }
            return isOpen;
        }

        /// <summary>
        /// Toggle for the setup wizard document. Opening needs a MAXBRIDGE or data bridge, a
        /// production configuration, a ready device and no production mode. While open, the wizard
        /// replaces the graphics view and hides command, matrix and log windows; closing brings the
        /// graphics view back and returns false.
        /// </summary>
        public bool ShowSetupWizardWindow()
        {
            Control c;
            bool isOpen=false;

            if (_setupWizardWindow == null || !_setupWizardWindow.IsOpen)
            {
                if (TouchDevice.BridgeType != (int)BridgeID.MAXBRIDGE && !TouchDevice.IsDataBridge)
                {
                    Support.ShowMessageBox("tormeVan Studio does not support this feature under current bridge connection.");
                    return isOpen;
                }

                if (TouchDevice.ProductionConfig == null)
                {
                    Support.ShowMessageBox("Please open a configuration file before starting bring-up wizard.");
                    return isOpen;
                }

                if (TouchDevice.IsDeviceReady == false)
                {
                    Support.ShowMessageBox("Please connect a device before starting bring-up wizard.");
                    return false;
                }

                if (TouchDevice.IsInProductionMode)
                {
                    Support.ShowMessageBox("Please exit production test before starting bring-up wizard.");
                    return false;
                }
            }

            // Every call that passes the checks above sets NA, whether it opens or closes the
            // wizard.
            SyncState = SyncGuideState.NA;

            if (_setupWizardWindow == null)
            {
                    try
                    {
                        _setupWizardControl = new SetupWizardCtrl();
                        c = _setupWizardControl;
                    }
                    catch (Exception e)
                    {
                        Logger.AddError("Failed to create wizard control: {0}", e.Message);
                        c = CreateMsgTextBox("Wizard Control not available");
                    }

                    _setupWizardWindow = CreateDocumentWindow(c, "WizardWnd", "Setup Wizard");
                    CloseWindow(_touchGraphicsWindow);
                    HideCmdWindow();
                    HideMatrixInfoWindow();
                    HideLogWindow();
                    isOpen=true;
            }
            else if (_setupWizardWindow.IsOpen)
            {
                CloseWindow(_setupWizardWindow);
                _touchGraphicsWindow.Activate();
                HideCmdWindow();
                HideMatrixInfoWindow();
                HideLogWindow();
                isOpen=false;
            }
            else
            {
                _setupWizardWindow.Activate();
                CloseWindow(_touchGraphicsWindow);
                HideCmdWindow();
                HideMatrixInfoWindow();
                HideLogWindow();
                isOpen=true;
            }
            return isOpen;
        }

        /// <summary>
        /// Toggle for the noise test tool. While a test runs the window stays and true is returned.
        /// A dirty test prompts outside wizard mode. Closing hides the command window, resets
        /// ToggleWindowID, runs CheckSync and returns false. Reopening binds the device again.
        /// </summary>
        public bool ShowNoiseTestWindow()
        {
            if (_noiseTestWindow == null || !_noiseTestWindow.IsOpen)
            {
                if (TouchDevice.BridgeType != (int)BridgeID.MAXBRIDGE && !TouchDevice.IsDataBridge)
                {
                    Support.ShowMessageBox("tormeVan Studio does not support this feature under current bridge connection.");
                    return false;
                }

                if (TouchDevice.ProductionConfig == null)
                {
                    Support.ShowMessageBox("Please open a configuration file that contains test limits.");
                    return false;
                }
            }

            if (_noiseTestWindow == null)
            {
                Control c;

                try
                {
                    _noiseTestControl = new NoiseTestCtrl();
                    _noiseTestControl.SetDevice(TouchDevice);
                    c = _noiseTestControl;
                }
                catch (Exception e)
                {
                    Logger.AddError("Failed to create noise test control: {0}", e.Message);
                    c = CreateMsgTextBox(e.Message);
                }

                // Newly created tool windows take the right anchor or join it as a tab, activated.
                _noiseTestWindow = CreateToolWindow(c, "NoiseTestWnd", "Noise Test", new Size(260, 300));
                DockRight(_noiseTestWindow);
            }
            else
            {
                if (_noiseTestControl.IsRunning == true)
                {
                    return true;
                }
                else if (_noiseTestWindow.IsOpen == true)
                {
                    if (_noiseTestControl.IsDirty == true)
                    {
                        if (TouchDevice.IsInWizardMode == false && MessageBox.Show("Some changes have not been saved! Are you sure to exit?", "tormeVan Studio", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        {
                            return true;
                        }
                    }

                    CloseWindow(_noiseTestWindow);
                    HideCmdWindow();
                    ToggleWindowID = ToggleWindowID.None;

                    CheckSync();
                    return false;
                }
                else
                {
                    _noiseTestControl.SetDevice(TouchDevice);
                    DockRight(_noiseTestWindow);
                }
            }

            return true;
        }

        /// <summary>
        /// Toggle for the sensitivity test, following the same running, dirty and close pattern as
        /// the noise test. At creation it also wires sensitivity events both ways with the graphics
        /// view, but only if the graphics control already exists.
        /// </summary>
        public bool ShowSensitivityTestWindow()
        {
            if (_sensitivityTestWindow == null || !_sensitivityTestWindow.IsOpen)
            {
                if (TouchDevice.BridgeType != (int)BridgeID.MAXBRIDGE && !TouchDevice.IsDataBridge)
                {
                    Support.ShowMessageBox("tormeVan Studio does not support this feature under current bridge connection.");
                    return false;
                }

                if (TouchDevice.ProductionConfig == null)
                {
                    Support.ShowMessageBox("Please open a configuration file that contains test limits.");
                    return false;
                }
            }

            if (_sensitivityTestWindow == null)
            {
                Control c;

                try
                {
                    _sensitivityTestControl = new SensitivityTestCtrl();
                    _sensitivityTestControl.SetDevice(TouchDevice, false);
                    c = _sensitivityTestControl;

                    if (_sensitivityTestControl != null && _touchGraphicsControl != null)
                    {
                        // The test sends its events to the graphics view, and the graphics view
                        // sends view events back to the test.
                        _sensitivityTestControl.Test.SensitivityTestEvent += _touchGraphicsControl.TouchGraphic.SensitivityTestEvent_Handler;
                        _touchGraphicsControl.TouchGraphic.SensitivityViewEvent += _sensitivityTestControl.Test.SensitivityViewEvent_Handler;
                    }
                }
                catch (Exception e)
                {
                    Logger.AddError("Failed to create sensitivity test control: {0}", e.Message);
                    c = CreateMsgTextBox(e.Message);
                }

                _sensitivityTestWindow = CreateToolWindow(c, "SensitivityTestWnd", "Sensitivity Test", new Size(360, 300));
                DockRight(_sensitivityTestWindow);
            }
            else
            {
                if (_sensitivityTestControl.IsRunning == true)
                {
                    return true;
                }
                else if (_sensitivityTestWindow.IsOpen == true)
                {
                    if (_sensitivityTestControl.IsDirty==true)
                    {
                        if (TouchDevice.IsInWizardMode == false && MessageBox.Show("Some changes have not been saved! Are you sure to exit?", "tormeVan Studio", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        {
                            return true;
                        }
                    }

                    CloseWindow(_sensitivityTestWindow);
                    HideCmdWindow();

                    ToggleWindowID = ToggleWindowID.None;

                    CheckSync();

                    return false;
                }
                else
                {
                    _sensitivityTestControl.SetDevice(TouchDevice, false);
                    DockRight(_sensitivityTestWindow);
                }
            }
            return true;
        }

        /// <summary>
        /// Toggle for gain scan: the sensitivity control in its second mode. It needs a ready
        /// device or an open project, and while open it replaces the editor with the graphics view.
        /// Closing, after a gain-table prompt, closes both windows, reactivates the editor outside
        /// wizard mode, resets ToggleWindowID and runs CheckSync.
        /// </summary>
        public bool ShowGainScanWindow()
        {
            if (_gainScanWindow == null || !_gainScanWindow.IsOpen)
            {
                if (!TouchDevice.IsDeviceReady && TouchDevice.AlravikProject == null)
                {
                    Support.ShowMessageBox("No device or configuration is available for gain scan!");
                    return false;
                }
            }

            if (_gainScanWindow == null)
            {
                Control c;

                try
                {
                    _gainScanControl = new SensitivityTestCtrl();
                    _gainScanControl.SetDevice(TouchDevice, true);
                    c = _gainScanControl;

                    // Wired to the graphics view the same way as the sensitivity test, when the
                    // graphics control exists at creation.
                    if (_touchGraphicsControl != null)
                    {
                        _gainScanControl.Test.SensitivityTestEvent += _touchGraphicsControl.TouchGraphic.SensitivityTestEvent_Handler;
                        _touchGraphicsControl.TouchGraphic.SensitivityViewEvent += _gainScanControl.Test.SensitivityViewEvent_Handler;
                    }
                }
                catch (Exception e)
                {
                    Logger.AddError("Failed to create gain scan control: {0}", e.Message);
                    c = CreateMsgTextBox(e.Message);
                }

                _gainScanWindow = CreateToolWindow(c, "GainScanWnd", "Digital Gain Scan", new Size(360, 300));
                CloseWindow(_configControlWindow);
                DockRight(_gainScanWindow);
                ShowTouchGraphicsControl();
            }
            else
            {
                if (_gainScanControl.IsRunning == true)
                {
                    return true;
                }
                else if (_gainScanWindow.IsOpen == true)
                {
                    if (_gainScanControl.IsDirty==true)
                    {
                        if(TouchDevice.IsInWizardMode == false && MessageBox.Show("Gain table has not been saved! Are you sure to exit?", "tormeVan Studio", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        {
                            return true;
                        }
                    }
                    
                    CloseWindow(_gainScanWindow);
                    CloseWindow(_touchGraphicsWindow);

                    if (TouchDevice.IsInWizardMode == false && _configControlWindow != null)
                    {
                        _configControlWindow.Activate();
                    }

                    HideCmdWindow();

                    ToggleWindowID = ToggleWindowID.None;

                    CheckSync();

                    return false;
                }
                else
                {
                    _gainScanControl.SetDevice(TouchDevice, true);
                    CloseWindow(_configControlWindow);
                    DockRight(_gainScanWindow);
                    ShowTouchGraphicsControl();
                }
            }

            return true;
        }

        /// <summary>
        /// Toggle for the pixel test, with the same prerequisites, running guard, dirty prompt and
        /// close steps as the noise test.
        /// </summary>
        public bool ShowPixelTestWindow()
        {
            if (_pixelTestWindow == null || !_pixelTestWindow.IsOpen)
            {
                if (TouchDevice.BridgeType != (int)BridgeID.MAXBRIDGE && !TouchDevice.IsDataBridge)
                {
                    Support.ShowMessageBox("tormeVan Studio does not support this feature under current bridge connection.");
                    return false;
                }

                if (TouchDevice.ProductionConfig == null)
                {
                    Support.ShowMessageBox("Please open a configuration file that contains test limits.");
                    return false;
                }
            }

            if (_pixelTestWindow == null)
            {
                Control c;

                try
                {
                    _pixelTestControl = new PixelTestCtrl();
                    _pixelTestControl.SetDevice(TouchDevice);
                    c = _pixelTestControl;
                }
                catch (Exception e)
                {
                    Logger.AddError("Failed to create pixel test control: {0}", e.Message);
                    c = CreateMsgTextBox(e.Message);
                }

                _pixelTestWindow = CreateToolWindow(c, "PixelTestWnd", "Pixel Test", new Size(360, 300));
                DockRight(_pixelTestWindow);
            }
            else
            {
                if (_pixelTestControl.IsRunning == true)
                {
                    return true;
                }
                else if (_pixelTestWindow.IsOpen == true)
                {
                    if (_pixelTestControl.IsDirty == true)
                    {
                        if (TouchDevice.IsInWizardMode == false && MessageBox.Show("Some changes have not been saved! Are you sure to exit?", "tormeVan Studio", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        {
                            return true;
                        }
                    }
                    CloseWindow(_pixelTestWindow);
                    HideCmdWindow();

                    ToggleWindowID = ToggleWindowID.None;

                    CheckSync();

                    return false;
                }
                else
                {
                    _pixelTestControl.SetDevice(TouchDevice);
                    DockRight(_pixelTestWindow);
                }
            }
            return true;
        }

        /// <summary>
        /// Toggle for the open/shorts test, with the same prerequisites and close steps as the
        /// noise test.
        /// </summary>
        public bool ShowOpenShortsTestWindow()
        {
            if (_openShortsTestWindow == null || !_openShortsTestWindow.IsOpen)
            {
                if (TouchDevice.BridgeType != (int)BridgeID.MAXBRIDGE && !TouchDevice.IsDataBridge)
                {
                    Support.ShowMessageBox("tormeVan Studio does not support this feature under current bridge connection.");
                    return false;
                }

                if (TouchDevice.ProductionConfig == null)
                {
                    Support.ShowMessageBox("Please open a configuration file that contains test limits.");
                    return false;
                }
            }

            if (_openShortsTestWindow == null)
            {
                Control c;

                try
                {
                    // The control object is created once and kept, even when building its window
                    // failed, and is reused on the next attempt.
                    if (_openShortsTestControl == null)
                    {
                        _openShortsTestControl = new OpenShortsTestCtrl();
                    }

                    _openShortsTestControl.SetDevice(TouchDevice);
                    c = _openShortsTestControl;
                }
                catch (Exception e)
                {
                    Logger.AddError("Failed to create open shorts test control: {0}", e.Message);
                    c = CreateMsgTextBox(e.Message);
                }

                _openShortsTestWindow = CreateToolWindow(c, "OpenShortsTestWnd", "OpenShorts Test", new Size(360, 300));
                DockRight(_openShortsTestWindow);
            }
            else
            {
                if (_openShortsTestControl.IsRunning == true)
                {
                    return true;
                }
                else if (_openShortsTestWindow.IsOpen == true)
                {
                    if (_openShortsTestControl.IsDirty == true)
                    {
                        if (TouchDevice.IsInWizardMode == false && MessageBox.Show("Some changes have not been saved! Are you sure to exit?", "tormeVan Studio", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        {
                            return true;
                        }
                    }
                    CloseWindow(_openShortsTestWindow);
                    HideCmdWindow();

                    ToggleWindowID = ToggleWindowID.None;

                    CheckSync();

                    return false;
                }
                else
                {
                    _openShortsTestControl.SetDevice(TouchDevice);
                    DockRight(_openShortsTestWindow);
                }
            }
            return true;
        }

        /// <summary>
        /// Toggle for noise scan. There is no connection or configuration check. While open it
        /// replaces the editor with the graphics view. Closing, after a prompt about unsaved
        /// results, closes both windows and reactivates the editor outside wizard mode; unlike the
        /// test toggles, it does not run CheckSync.
        /// </summary>
        public bool ShowNoiseScanWindow()
        {
            Control c = null;

            if (_noiseScanWindow == null)
            {
                try
                {
                    _noiseScanControl = new NoiseScanControl.NoiseScanCtrl();
                    _noiseScanControl.SetDevice(_touchDevice);
                    c = _noiseScanControl;
                }
                catch (Exception e)
                {
                    Logger.AddError(string.Format("Failed to create noise scan control: {0}", e.Message));
                    c = CreateMsgTextBox(e.Message);
                }

                _noiseScanWindow = CreateToolWindow(c, "NoiseScanWnd", "Noise Scan", new Size(260, 300));
                CloseWindow(_configControlWindow);
                DockRight(_noiseScanWindow);
                ShowTouchGraphicsControl();
            }
            else
            {
                if (_noiseScanControl.IsRunning == true)
                {
                    return true;
                }
                else if (_noiseScanWindow.IsOpen == true)
                {
                    if (_noiseScanControl.IsDirty==true)
                    {
                        if (TouchDevice.IsInWizardMode == false && MessageBox.Show("Noise scan results or frequency changes have not been saved! Are you sure to exit?", "tormeVan Studio", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        {
                            return true;
                        }
                    }
                    
                    CloseWindow(_noiseScanWindow);
                    CloseWindow(_touchGraphicsWindow);

                    if (TouchDevice.IsInWizardMode == false && _configControlWindow != null)
                    {
                        _configControlWindow.Activate();
                    }

                    HideCmdWindow();

                    ToggleWindowID = ToggleWindowID.None;

                    return false;
                }
                else
                {
                    _noiseScanControl.SetDevice(TouchDevice);
                    CloseWindow(_configControlWindow);
                    DockRight(_noiseScanWindow);
                    ShowTouchGraphicsControl();
                }
            }

            return true;
        }

        /// <summary>
        /// Toggle for the production test. Opening puts the device into production mode, closes the
        /// graphics view and shows results in the shared production result document. Closing leaves
        /// production mode, closes both windows, brings back the graphics view, and hides the
        /// command window only when none of the four test tools is open.
        /// </summary>
        public bool ShowProductionTestWindow()
        {
            if (_productionTestWindow == null || !_productionTestWindow.IsOpen)
            {
                if (TouchDevice.BridgeType != (int)BridgeID.MAXBRIDGE && !TouchDevice.IsDataBridge)
                {
                    Support.ShowMessageBox("tormeVan Studio does not support this feature under current bridge connection.");
                    return false;
                }

                if (TouchDevice.ProductionConfig == null)
                {
                    Support.ShowMessageBox("Please open a configuration file that contains test limits.");
                    return false;
                }
            }

            if (_productionTestWindow == null)
            {
                Control c;

                try
                {
                    if (_productionTestControl == null)
                    {
                        _productionTestControl = new ProductionTestCtrl();
                    }
                    _productionTestControl.SetModel(TouchDevice);

                    c = _productionTestControl;
                }
                catch (Exception e)
                {
                    Logger.AddError("Failed to create open production test control: {0}", e.Message);
                    c = CreateMsgTextBox(e.Message);
                }

                _productionTestWindow = CreateToolWindow(c, "ProductionTestWnd", "Production Test", new Size(300, 300));
                TouchDevice.IsInProductionMode = true;
                CloseWindow(_touchGraphicsWindow);
                // Shows the result document for this control's view model, replacing any
                // data-collection results shown there.
                ShowProductionResultView(_productionTestControl.ViewModel);
                DockRight(_productionTestWindow);
            }
            else
            {
                if (_productionTestControl.IsRunning == true)
                {
                    return true;
                }
                else if (_productionTestWindow.IsOpen == true)
                {
                    TouchDevice.IsInProductionMode = false;
                    CloseWindow(_productionResultWindow);
                    CloseWindow(_productionTestWindow);
                    _touchGraphicsWindow.Activate();

                    // Another test tool may still need the command window, so it is hidden only
                    // when all four are closed or never created.
                    if ((_noiseTestWindow == null || !_noiseTestWindow.IsOpen) &&
                        (_pixelTestWindow == null || !_pixelTestWindow.IsOpen) &&
                        (_openShortsTestWindow == null || !_openShortsTestWindow.IsOpen) &&
                        (_sensitivityTestWindow == null || !_sensitivityTestWindow.IsOpen))
                    {
                        HideCmdWindow();
                    }

                    ToggleWindowID = ToggleWindowID.None;

                    return false;
                }
                else
                {
                    _productionTestControl.SetModel(TouchDevice);
                    TouchDevice.IsInProductionMode = true;
                    CloseWindow(_touchGraphicsWindow);
                    ShowProductionResultView(_productionTestControl.ViewModel);
                    DockRight(_productionTestWindow);
                }
            }
            return true;
        }

        /// <summary>
        /// Toggle for data collection. It mirrors the production test toggle, except that in wizard
        /// mode the graphics view is kept on opening and closed on closing.
        /// </summary>
        public bool ShowDataCollectionWindow()
        {
            if (_dataCollectionWindow == null || !_dataCollectionWindow.IsOpen)
            {
                if (TouchDevice.BridgeType != (int)BridgeID.MAXBRIDGE && !TouchDevice.IsDataBridge)
                {
                    Support.ShowMessageBox("tormeVan Studio does not support this feature under current bridge connection.");
                    return false;
                }

                if (TouchDevice.ProductionConfig == null)
                {
                    Support.ShowMessageBox("Please open a configuration file that contains test limits.");
                    return false;
                }
            }

            if (_dataCollectionWindow == null)
            {
                Control c;

                try
                {
                    if (_dataCollectionControl == null)
                    {
                        _dataCollectionControl = new DataCollectionCtrl();
                    }
                    _dataCollectionControl.SetModel(TouchDevice);

                    c = _dataCollectionControl;
                }
                catch (Exception e)
                {
                    Logger.AddError("Failed to create open data collection control: {0}", e.Message);
                    c = CreateMsgTextBox(e.Message);
                }
  
                _dataCollectionWindow = CreateToolWindow(c, "DataCollectionWnd", "Data Collection", new Size(300, 300));
                TouchDevice.IsInProductionMode = true;

                if (TouchDevice.IsInWizardMode == false)
                {
                    CloseWindow(_touchGraphicsWindow);
                }

                ShowProductionResultView(_dataCollectionControl.ViewModel);
                DockRight(_dataCollectionWindow);
            }
            else
            {
                if (_dataCollectionControl.IsRunning == true)
                {
                    return true;
                }
                else if (_dataCollectionWindow.IsOpen == true)
                {
                    TouchDevice.IsInProductionMode = false;
                    CloseWindow(_productionResultWindow);
                    CloseWindow(_dataCollectionWindow);

                    if (TouchDevice.IsInWizardMode == false)
                    {
                        _touchGraphicsWindow.Activate();
                    }
                    else
                    {
                        CloseWindow(_touchGraphicsWindow);
                    }

                    if ((_noiseTestWindow == null || !_noiseTestWindow.IsOpen) &&
                        (_pixelTestWindow == null || !_pixelTestWindow.IsOpen) &&
                        (_openShortsTestWindow == null || !_openShortsTestWindow.IsOpen) &&
                        (_sensitivityTestWindow == null || !_sensitivityTestWindow.IsOpen))
                    {
                        HideCmdWindow();
                    }

                    ToggleWindowID = ToggleWindowID.None;

                    return false;
                }
                else
                {
                    _dataCollectionControl.SetModel(TouchDevice);
                    TouchDevice.IsInProductionMode = true;

                    if (TouchDevice.IsInWizardMode == false)
                    {
                        CloseWindow(_touchGraphicsWindow);
                    }

                    ShowProductionResultView(_dataCollectionControl.ViewModel);
                    DockRight(_dataCollectionWindow);
                }
            }
            return true;
        }

        /// <summary>
        /// Toggle for sensor tuning. It has no connection check. Opening also creates the command
        /// log and the tuning log and replaces the editor with the graphics view. Closing, after a
        /// prompt about unsaved results, closes both, reactivates the editor outside wizard mode,
        /// deals with the command log and runs CheckSync.
        /// </summary>
        public bool ShowSensorTuningWindow()
        {
            if (_sensorTuningWindow == null)
            {
                Control c;

                try
                {
                    _sensorTuningControl = new SensorTuningCtrl(TouchDevice);
                    SensorTuningViewModel model = _sensorTuningControl.DataContext as SensorTuningViewModel;
                    // Must come before the LogEvent subscription, because it creates
                    // _commandLogControl. If that view could not be built, the subscription throws
                    // and the tool window shows the error text instead.
                    ShowCmdLogControl(false);
                    model.LogEvent += _commandLogControl.PostMessage;
                    // State changes may save results to the project and show or close the graphics
                    // view; SensorTuningStateChange handles both.
                    model.StateChanged += SensorTuningStateChange;
                    ShowSensorTuningLogWindow(model);
                    c = _sensorTuningControl;
                }
                catch (Exception e)
                {
                    Logger.AddError(string.Format("Failed to create sensor tuning control: {0}", e.Message));
                    c = CreateMsgTextBox(e.Message);
                }

                _sensorTuningWindow = CreateToolWindow(c, "SensorTuningWnd", "Sensor Tuning", new Size(520, 300));
                DockRight(_sensorTuningWindow);
                CloseWindow(_configControlWindow);
                ShowTouchGraphicsControl();
            }
            else
            {
                if (_sensorTuningControl.IsRunning)
                {
                    return true;
                }
                else if (_sensorTuningWindow.IsOpen)
                {
                    if (_sensorTuningControl.IsDirty ==true)
                    {
                        if (TouchDevice.IsInWizardMode == false && MessageBox.Show("Sensor tuning results have not been saved! Are you sure to exit?", "tormeVan Studio", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        {
                            return true;
                        }
                    }
                    
                    CloseWindow(_sensorTuningWindow);
                    CloseWindow(_touchGraphicsWindow);

                    if (TouchDevice.IsInWizardMode == false && _configControlWindow != null)
                    {
                        _configControlWindow.Activate();
                    }

                    HideCmdWindow();
                    HideLogWindow();

                    // NORVAVAN devices keep the command log auto-hidden, and other devices close it,
                    // matching what the Init state does.
                    if (TouchDevice.IsNORVAVANProtocol)
                    {
                        DockBottom(_cmdLogWindow, false);
                    }
                    else
                    {
                        CloseCmdLogWindow();
                    }

                    ToggleWindowID = ToggleWindowID.None;

                    CheckSync();

                    return false;
                }
                else
                {
                    DockRight(_sensorTuningWindow);
                    CloseWindow(_configControlWindow);
                    ShowTouchGraphicsControl();
                    ShowCmdLogControl(false);
                    // Reopening initialises the control again and reloads its options, rather than
                    // calling SetDevice.
                    _sensorTuningControl.Init();
                    _sensorTuningControl.LoadOptions();
                }
            }

            return true;
        }

        /// <summary>
        /// Toggle for the algorithm tuning document. Opening requires BridgeID.TormeVan and
        /// replaces the editor. While tuning runs the document stays open. Closing, after a script
        /// prompt, reactivates the editor and resets ToggleWindowID. Reopening calls Reset on the
        /// control.
        /// </summary>
        public bool ShowAlgorithmTuningWindow()
        {
            if (_algorithmTuningWindow == null || !_algorithmTuningWindow.IsOpen)
            {
                if (TouchDevice.BridgeType != (int)BridgeID.TormeVan)
                {
                    Support.ShowMessageBox("tormeVan Studio does not support this feature under current bridge connection.");
                    return false;
                }
            }

            if (_algorithmTuningWindow == null)
            {
                Control c;

                try
                {
                    _algorithmTuningControl = new AlgorithmTuningControl.AlgorithmTuningCtrl();
                    _algorithmTuningControl.SetDevice(_touchDevice);
                    c = _algorithmTuningControl;
                }
                catch (Exception e)
                {
                    Logger.AddError("Failed to create Algorithm Tuning control: {0}", e.Message);
                    c = CreateMsgTextBox("Algorithm Tuning control not available");
                }

                _algorithmTuningWindow = CreateDocumentWindow(c, "AlgorithmTuningWnd", "Algorithm Tuning");
                CloseWindow(_configControlWindow);
                _algorithmTuningWindow.Activate();
            }
            else
            {
                if (_algorithmTuningWindow.IsOpen)
                {
                    if (_algorithmTuningControl.IsRunning)
                    {
                        return true;
                    }

                    if (_algorithmTuningControl.IsDirty == true && _algorithmTuningControl.IsDirty == true)
                    {
                        if (TouchDevice.IsInWizardMode == false && MessageBox.Show("Tuning script has not been saved! Are you sure to exit?", "tormeVan Studio", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        {
                            return true;
                        }
                    }
                    CloseWindow(_algorithmTuningWindow);

                    if (_configControlWindow != null)
                    {
                        _configControlWindow.Activate();
                    }

                    ToggleWindowID = ToggleWindowID.None;

                    return false;
                }
                else
                {
                    _algorithmTuningControl.Reset();
                    CloseWindow(_configControlWindow);
                    _algorithmTuningWindow.Activate();
                }
            }

            return true;
        }

        /// <summary>
        /// Toggle for the LCD tuning document. It replaces the editor and hides command and log
        /// windows while open. Closing, after a dirty prompt outside wizard mode, reactivates the
        /// editor, resets ToggleWindowID and runs CheckSync. Reopening binds the device again.
        /// </summary>
        public bool ShowLcdTuningWindow()
        {
            if (_lcdTuningWindow == null || !_lcdTuningWindow.IsOpen)
            {
                // Allowed with a ready NORVAVAN device (with no file or an SDTTP1 file), or with no
                // device and an SDTTP1 file. A file of any other protocol blocks it even with an
                // NORVAVAN device.
                if (TouchDevice.IsDeviceReady && TouchDevice.IsNORVAVANProtocol==false)
                {
                    Support.ShowMessageBox("Please open a compatible configuration file or connect a compatible device.");
                    return false;
                }
                else if (TouchDevice.IsDeviceReady==false && TouchDevice.AlravikProject==null)
                {
                    Support.ShowMessageBox("Please open a compatible configuration file or connect a compatible device.");
                    return false;
                }
                else if (TouchDevice.AlravikProject != null && TouchDevice.AlravikProject.ProtocolVersion !=ProtocolVersion.SDTTP1)
                {
                    Support.ShowMessageBox("Please open a compatible configuration file or connect a compatible device.");
                    return false;
                }
            }

            if (_lcdTuningWindow == null)
            {
                Control c;

                try
                {
                    _lcdTuningControl = new LcdTuningControl.LcdTuningCtrl();
                    _lcdTuningControl.SetDevice(_touchDevice);
                    c = _lcdTuningControl;
                }
                catch (Exception e)
                {
                    Logger.AddError("Failed to create LCD control: {0}", e.Message);
                    c = CreateMsgTextBox("LCD Tuning control not available");
                }

                _lcdTuningWindow = CreateDocumentWindow(c, "LCDTuningWnd", "LCD Tuning");
                CloseWindow(_configControlWindow);
                HideLogWindow();
                HideCmdWindow();
                _lcdTuningWindow.Activate();
            }
            else
            {
                if (_lcdTuningWindow.IsOpen)
                {
                    if (_lcdTuningControl.IsDirty == true && TouchDevice.IsInWizardMode == false && MessageBox.Show("Some changes have not been saved! Are you sure to exit?", "tormeVan Studio", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                    {
                        return true;
                    }
                    _lcdTuningControl.IsDirty = false;
                    CloseWindow(_lcdTuningWindow);
                    HideCmdWindow();
                    HideLogWindow();

                    if (TouchDevice.IsInWizardMode == false && _configControlWindow != null)
                    {
                            _configControlWindow.Activate();
                    }


                    ToggleWindowID = ToggleWindowID.None;

                    CheckSync();
                    return false;
                }
                else
                {
                    CloseWindow(_configControlWindow);
                    HideLogWindow();
                    HideCmdWindow();
                    _lcdTuningControl.SetDevice(_touchDevice);
                    _lcdTuningWindow.Activate();
                }
            }

            return true;
        }

        /// <summary>
        /// Restores an existing log window. Otherwise it checks device, user level, tuning control
        /// and its data context in that order; any failing check logs or shows a message and
        /// creates nothing. The log view is created from the tuning view model and docked at the
        /// bottom.
        /// </summary>
        void ShowSensorTuningLogWindow(SensorTuningViewModel vm)
        {
            if (_sensorTuningLogWindow != null)
            {
                RestoreToolWindow(_sensorTuningLogWindow);
                return;
            }

            if (TouchDevice == null)
            {
                Logger.AddError("TouchDevice is NULL in ShowSensorTuningLogWindow");
                return;
            }

            if (TouchDevice.CurrentUser.IsAdvancedUser == false)
            {
                Support.ShowMessageBox("Insufficient User Level: " + TouchDevice.CurrentUser.Name);
                return;
            }

            if (_sensorTuningControl == null)
            {
                return;
            }
            
            if (_sensorTuningControl.DataContext == null)
            {
                Logger.AddError("Can't show SensorTuningLogWindow: _sensorTuningControl.DataContext is NULL.");
                return;
            }

            try
            {
                SensorTuningLogViewModel model = new SensorTuningLogViewModel(vm);
                Control c = new SensorTuningLogView(model);
                _sensorTuningLogWindow = CreateToolWindow(c, "SensorTuningLog", "Sensor Tuning Log", new Size(240, 200));
                DockBottom(_sensorTuningLogWindow);
            }
            catch (Exception e)
            {
                Logger.AddError(e.Message);
            }
        }

        /// <summary>
        /// Runs when sensor tuning changes state. The optional save happens before any window work
        /// is posted to the UI thread. A Running state shows the graphics view; any other state
        /// closes it outside wizard mode.
        /// </summary>
        void SensorTuningStateChange(object sender, SensorTuningStateChangeEventArg e)
        {
            // When the project asks for it, results are saved to the file first. SaveAlravikFile still
            // asks before writing a dirty project.
            if (TouchDevice.AlravikProject != null && TouchDevice.AlravikProject.SensorTuning.AfterTuningResultsToPc)
            {
                SaveAlravikFile();
            }

            Support.BeginInvoke(new Action(() =>
            {
                if (e.State == StepState.Running)
                {
                    ShowTouchGraphicsControl();
                }
                else
                {
                    if (TouchDevice.IsInWizardMode == false)
                    {
                        CloseWindow(_touchGraphicsWindow);
                    }
                }
            }));
        }

        #endregion

        #region Window Close and Ready
        /// <summary>
        /// Modeless, so a visible loader is left as it is. A new loader gets the device, the open
        /// project if it carries firmware, a Closing handler that vetoes closing during a flash,
        /// and a Closed handler that lifts the sync block and replays a parked check.
        /// </summary>
        public void ShowFlashWindow()
        {
            if (_flashLoaderWindow != null && _flashLoaderWindow.IsVisible == true)
            {
                return;
            }

            _flashLoaderWindow = new FlashWindow();
            _flashLoaderWindow.FlashLoaderControl.SetDevice(TouchDevice);
            _flashLoaderWindow.Owner = Application.Current.MainWindow;
            _flashLoaderWindow.Closing += CloseFlashWindow;
            _flashLoaderWindow.Closed += FlashLoaderWindowClosed;
            FlashLoaderViewModel vm = _flashLoaderWindow.FlashLoaderControl.DataContext as FlashLoaderViewModel;

            // A project is offered to the loader only when firmware is attached to it.
            if (TouchDevice.AlravikProject != null && TouchDevice.AlravikProject.Flh != null)
            {
                vm.AlravikProjectInTTS = TouchDevice.AlravikProject;
                vm.MxmfileNameInTTS = TouchDevice.AlravikProject.FileName;
                vm.UseTTSAlravikFile = true;
            }

            // While the loader is up, an Init event only parks its sync check.
            // FlashLoaderWindowClosed replays it after the loader closes.
            _blockSyncGuide = true;
            _flashLoaderWindow.Show();
        }

        /// <summary>
        /// Lifts the block and unhooks both handlers first, so CheckSync here is not parked again
        /// and the old window holds no references back.
        /// </summary>
        void FlashLoaderWindowClosed(object sender, EventArgs e)
        {
            _blockSyncGuide = false;
            _flashLoaderWindow.Closing -= CloseFlashWindow;
            _flashLoaderWindow.Closed -= FlashLoaderWindowClosed;

            if (_hasPendingSyncRequest)
                CheckSync();

        }

        /// <summary>
        /// Cancels closing while FlashLoaderControl reports that a flash is in progress.
        /// </summary>
        void CloseFlashWindow(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_flashLoaderWindow.FlashLoaderControl.IsFlashing==true)
            {
                e.Cancel = true;
            }
        }
  
        /// <summary>
        /// Counterpart to the block set before the wizard was shown; it replays a check the Init
        /// handler parked meanwhile.
        /// </summary>
        void WizardWindowClosed(object sender, EventArgs e)
        {
            _blockSyncGuide = false;
            _wizardWindow.Closed -= WizardWindowClosed;

            if (_hasPendingSyncRequest)
                CheckSync();
         }
        #endregion

        #region Close Window
        /// <summary>
        /// Closes the four test tools and the production windows, clears full-screen production and
        /// raises CloseAllTestWindowsHandler last, so listeners see the windows already gone. For
        /// NORVAVAN devices the command log stays open.
        /// </summary>
        public void CloseTestWindowsInSetupTab()
        {
            CloseWindow(_noiseTestWindow);
            CloseWindow(_pixelTestWindow);
            CloseWindow(_openShortsTestWindow);
            CloseWindow(_sensitivityTestWindow);

            // NORVAVAN devices keep the command log.
            if(TouchDevice.IsNORVAVANProtocol==false)
            {
                CloseCmdLogWindow();
            }

            if (_productionWindow != null)
            {
                _productionWindow.Close();
                _productionWindow = null;
            }

            if (_productionServerWindow != null)
            {
                _productionServerWindow.CloseWindow();
                _productionServerWindow = null;
            }

            TouchDevice.IsProductionFullScreen = false;

            if (CloseAllTestWindowsHandler != null)
            {
                CloseAllTestWindowsHandler(this, new EventArgs());
            }
        }

        /// <summary>
        /// Closes whichever production window is open and forgets it. It does not change the
        /// device's production mode or full-screen flag.
        /// </summary>
        public void CloseProductionWindow()
        {
            if (_productionWindow != null)
            {
                _productionWindow.Close();
                _productionWindow = null;
            }

            if (_productionServerWindow != null)
            {
                _productionServerWindow.Close();
                _productionServerWindow = null;
            }
        }

        /// <summary>
        /// Reports unsaved changes in the active toggle panel, so a caller can warn before dropping
        /// it. In wizard mode it returns false. IDs without a case, such as None, production test
        /// and data collection, fall to default and return false.
        /// </summary>
        public bool IsToggleWindowDirty()
        {
            if (TouchDevice.IsInWizardMode == false)
            {
                switch (ToggleWindowID)
                {
                    case ToggleWindowID.LcdTuningWindow:
                        if (_lcdTuningControl != null && _lcdTuningControl.IsDirty == true)
                        {
                            return true;
                        }

                        break;
                    case ToggleWindowID.SensorMappingWindow:
                        if (_sensorSetupControl != null && _sensorSetupControl.IsDirty == true)
                        {
                            return true;
                        }

                        break;
                    case ToggleWindowID.AlgorithmTuningWindow:
                        if (_algorithmTuningControl != null && _algorithmTuningControl.IsDirty == true)
                        {
                            return true;
                        }

                        break;
                    case ToggleWindowID.SensorTuningWindow:
                        if (_sensorTuningControl != null && _sensorTuningControl.IsDirty == true)
                        {
                            return true;
                        }

                        break;
                    case ToggleWindowID.NoiseScanWindow:
                        if (_noiseScanControl != null && _noiseScanControl.IsDirty == true)
                        {
                            return true;
                        }

                        break;
                    case ToggleWindowID.GainScanWindow:
                        if (_gainScanControl != null && _gainScanControl.IsDirty == true)
                        {
                            return true;
                        }

                        break;
                    case ToggleWindowID.ProductionStepSetupWindow:
                        if (_testStepSeqControl != null && _testStepSeqControl.IsDirty == true)
                        {
                            return true;
                        }

                        break;
                    case ToggleWindowID.GoldenPanelSynthesisWindow:
                        if (_panelAnalysisControl != null && _panelAnalysisControl.IsDirty == true)
                        {
                            return true;
                        }

                        break;
                    case ToggleWindowID.OpenShortsTestWindow:
                        if (_openShortsTestControl != null && _openShortsTestControl.IsDirty == true)
                        {
                            return true;
                        }

                        break;
                    case ToggleWindowID.PixelTestWindow:
                        if (_pixelTestControl != null && _pixelTestControl.IsDirty == true)
                        {
                            return true;
                        }

                        break;
                    case ToggleWindowID.NoiseTestWindow:
                        if (_noiseTestControl != null && _noiseTestControl.IsDirty == true)
                        {
                            return true;
                        }

                        break;
                    case ToggleWindowID.SensitivityTestWindow:
                        if (_sensitivityTestControl != null && _sensitivityTestControl.IsDirty == true)
                        {
                            return true;
                        }

                        break;
                    default:
                        return false;
                }
            }

            return false;
        }
        #endregion

        /// <summary>
        /// Forwards to the graphics view; it does nothing until that control exists.
        /// </summary>
        public void ShowSNR(SNR.SNRTYPE option, bool toggle)
        {
            if (_touchGraphicsControl != null)
            {
                _touchGraphicsControl.ShowSNR(option, toggle);
            }
        }

        /// <summary>
        /// Modal and bound to this view model, so the settings-backed properties above are edited
        /// directly.
        /// </summary>
        public void ShowOptionWindow()
        {
            _optionWindow = new OptionWindow();
            _optionWindow.Owner = Application.Current.MainWindow;
            _optionWindow.DataContext = this;
            _optionWindow.ShowDialog();
        }

        #region Production Window
        /// <summary>
        /// Starts full production. It needs a MAXBRIDGE or data bridge and a production
        /// configuration. Multiple-board projects stop the board and open the server window;
        /// otherwise the single-board window is recreated, the device set to production mode and
        /// PowerOnChip(false) called. The window then goes full screen or to a second monitor.
        /// </summary>
        public void ShowProductionWindow(bool isGoldenPanelCollection=false)
        {
            if (TouchDevice.BridgeType != (int)BridgeID.MAXBRIDGE && !TouchDevice.IsDataBridge)
            {
                MessageBox.Show("tormeVan Studio does not run production under current bridge connection.", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (TouchDevice.ProductionConfig == null)
            {
                MessageBox.Show("Please open a configuration file that contains test limits.", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (MultipleBridgeProduction)
            {
                TouchDevice.IsInProductionMode = true;
                TouchDevice.StopBoard();
                _productionServerWindow = new ProductionServerWindow(TouchDevice, isGoldenPanelCollection);
                _productionServerWindow.Show();
                GC.Collect();

                // Operators always get the full-screen path. Other users go to the second monitor
                // only when ProductionOn2ndScreen is set.
                if (ProductionOn2ndScreen == true && TouchDevice.CurrentUser.IsOperator == false)
                {
                    SwitchMonitor(_productionServerWindow, false, true);
                    TouchDevice.IsProductionFullScreen = false;
                }
                else
                {
                    // Hiding the main window is posted rather than done here, so it happens after
                    // Show has completed, and the production window is activated in the same step.
                    Support.BeginInvoke(() =>
                    {
                        Application.Current.MainWindow.Hide();
                        _productionServerWindow.Activate();
                    });

                    TouchDevice.IsProductionFullScreen = true;
                }
            }
            else
            {
                // An existing production window is released and closed before a new one replaces
                // it.
                if (_productionWindow != null)
                {
                    _productionWindow.Release();
                    _productionWindow.Close();
                }

                _productionWindow = new ProductionWindow();
                _productionWindow.SetModel(TouchDevice, isGoldenPanelCollection);
                TouchDevice.IsInProductionMode = true;
                TouchDevice.PowerOnChip(false);
                _productionWindow.Show();

                if (ProductionOn2ndScreen == true && TouchDevice.CurrentUser.IsOperator == false)
                {
                    SwitchMonitor(_productionWindow, false, true);
                    TouchDevice.IsProductionFullScreen = false;
                }
                else
                {
                    Support.BeginInvoke(() =>
                    {
                        Application.Current.MainWindow.Hide();
                        _productionWindow.Activate();
                    });

                    TouchDevice.IsProductionFullScreen = true;
                }
            }
        }

        /// <summary>
        /// Moves a window onto the primary screen, or onto the first non-primary one. Screen bounds
        /// are in device pixels, so they are converted with the inverted device transform: at 150%
        /// scaling a 1920 x 1080 screen becomes 1280 x 720. If the screen or the window's
        /// presentation source is missing, it returns without changes.
        /// </summary>
        public static void SwitchMonitor(Window _window, bool primary, bool fitToScreen, int x0 = -1, int y0 = -1, int width = -1, int height = -1)
        {
            System.Windows.Forms.Screen[] screens = System.Windows.Forms.Screen.AllScreens;
            System.Windows.Forms.Screen screen;

            if (primary)
            {
                screen = screens.FirstOrDefault(x => x.Primary);
            }
            else
            {
                screen = screens.FirstOrDefault(x => !x.Primary);
            }

            PresentationSource source = PresentationSource.FromVisual(_window);

            if (source == null || screen == null)
            {
                return;
            }

            if (source.CompositionTarget == null)
            {
                return;
            }

            System.Windows.Media.Matrix transform = source.CompositionTarget.TransformToDevice;
            transform.Invert();

            Point topLeft = transform.Transform(new Point(screen.Bounds.Left, screen.Bounds.Top));
            Point size = transform.Transform(new Point(screen.Bounds.Width, screen.Bounds.Height));

            // Fitting makes the window borderless, fixed-size and topmost, so it covers the chosen
            // screen.
            if (fitToScreen)
            {
                _window.WindowStyle = WindowStyle.None;
                _window.ResizeMode = ResizeMode.NoResize;
                _window.SizeToContent = SizeToContent.Manual;
                _window.Topmost = true;
            }

            _window.WindowStartupLocation = WindowStartupLocation.Manual;
            _window.WindowState = WindowState.Normal;

            // Offsets and sizes apply only when positive; the -1 defaults, and 0, keep the
            // screen's own origin and size. For example, x0 = 100 on a screen whose left converts
            // to 1280 gives Left = 1380.
            _window.Left = x0 > 0 ? topLeft.X + x0 : topLeft.X;
            _window.Top = y0 > 0 ? topLeft.Y + y0 : topLeft.Y;
            _window.Width = width > 0 ? width : size.X;
            _window.Height = height > 0 ? height : size.Y;
        }
        #endregion

        #region Commands
        /// <summary>
        /// Export is enabled only while a project is open; the export window binds to this view
        /// model.
        /// </summary>
        public ICommand ExportCommand
        {
            get
            {
                if (_exportCommand == null)
                {
                    _exportCommand = new RelayCommand(param => ShowExportWindow(), param => TouchDevice.AlravikProject != null);
                }

                return _exportCommand;
            }
        }

        void ShowExportWindow()
        {
            _exportWindow = new ExportWindow();
            _exportWindow.DataContext = this;
            _exportWindow.Owner = Application.Current.MainWindow;
            _exportWindow.ShowDialog();
        }

        /// <summary>
        /// Always enabled. The logon window is modal.
        /// </summary>
        public ICommand UserLogonCommand
        {
            get
            {
                if (_userLogonCommand == null)
                {
                    _userLogonCommand = new RelayCommand(param => ShowUserLogon(), param => CanShowUserLogon);
                }

                return _userLogonCommand;
            }
        }

        bool CanShowUserLogon
        {
            get { return true; }
        }

        /// <summary>
        /// Shows the logon window modally with sync blocked; UserLogonWindow_Closed lifts the block
        /// and replays a parked check. Any exception is swallowed, so a failure leaves the user at
        /// their current level.
        /// </summary>
        void ShowUserLogon()
        {
            try
            {
                // Made on first use, after the licence check at start has set the device's user.
                if (_userLogonViewModel == null)
                {
                    _userLogonViewModel = new UserLogonViewModel(TouchDevice);
                }

                _userLogonWindow = new UserLogonWindow();
                _userLogonWindow.SetViewModel(_userLogonViewModel);
                _userLogonWindow.Owner = Application.Current.MainWindow;
                _userLogonWindow.Closed += UserLogonWindow_Closed;
                _blockSyncGuide = true;
                _userLogonWindow.ShowDialog();
            }
            catch
            {
            }
        }

        void UserLogonWindow_Closed(object sender, EventArgs e)
        {
            _blockSyncGuide = false;
            _userLogonWindow.Closed -= UserLogonWindow_Closed;

            if (_hasPendingSyncRequest)
                CheckSync();
        }

        public ICommand UserLogoutCommand
        {
            get
            {
                if (_userLogoutCommand == null)
                {
                    _userLogoutCommand = new RelayCommand(param => UserLogout(), param => CanShowUserLogout);
                }

                return _userLogoutCommand;
            }
        }

        /// <summary>
        /// Creates the shared logon view model on demand, then runs its logout command.
        /// </summary>
        void UserLogout()
        {
            if (_userLogonViewModel == null)
            {
                _userLogonViewModel = new UserLogonViewModel(TouchDevice);
            }

            _userLogonViewModel.LogOutCommand.Execute(null);
        }

        bool CanShowUserLogout
        {
            get { return true; }
        }

        public ICommand BrowseLogFolderCommand
        {
            get
            {
                if (_browseLogFolderCommand == null)
                {
                    _browseLogFolderCommand = new RelayCommand(param => BrowseLogFolder(), param => true);
                }

                return _browseLogFolderCommand;
            }
        }

        /// <summary>
        /// On OK it updates the setting, the logger's folder and the device's log path together;
        /// Cancel changes nothing.
        /// </summary>
        void BrowseLogFolder()
        {
            using (System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.Description = "Select a folder for Logging";
                dlg.ShowNewFolderButton = true;
                dlg.RootFolder = Environment.SpecialFolder.MyComputer;

                if (!string.IsNullOrEmpty(LogFolder))
                {
                    dlg.SelectedPath = LogFolder;
                }

                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    LogFolder = dlg.SelectedPath;
                    Logger.SetLogfolder(LogFolder);

                    if (TouchDevice != null)
                    {
                        TouchDevice.LogPath = LogFolder;
                    }
                }
            }
        }

        public ICommand BrowseADBFolderCommand
        {
            get
            {
                if (_browseADBFolderCommand == null)
                {
                    _browseADBFolderCommand = new RelayCommand(param => BrowseADBFolder(), param => true);
                }

                return _browseADBFolderCommand;
            }
        }

        /// <summary>
        /// A folder is accepted only when the device finds an ADB executable in it; otherwise an
        /// error is shown and the setting keeps its old value.
        /// </summary>
        void BrowseADBFolder()
        {
            using (System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.Description = "Select ADB executable folder";
                dlg.ShowNewFolderButton = true;
                dlg.RootFolder = Environment.SpecialFolder.MyComputer;

                if (!string.IsNullOrEmpty(ADBFolder))
                {
                    dlg.SelectedPath = ADBFolder;
                }

                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK && TouchDevice != null)
                {
                    if (string.IsNullOrEmpty(TouchDevice.GetAdbExecutable(dlg.SelectedPath)))
                    {
                        Support.ShowErrorMessageBox(string.Format("{0} does not contain ADB.exe", dlg.SelectedPath));
                    }
                    else
                    {
                        ADBFolder = dlg.SelectedPath;
                        TouchDevice.UpdateAdbExecutable(ADBFolder);
                    }
                }
            }
        }

        public ICommand BrowseCygwinFolderCommand
        {
            get
            {
                if (_browseCygwinFolderCommand == null)
                {
                    _browseCygwinFolderCommand = new RelayCommand(param => BrowseCygwinFolder(), param => true);
                }

                return _browseCygwinFolderCommand;
            }
        }

        /// <summary>
        /// Only the setting is updated; nothing else in this class is told of the change.
        /// </summary>
        void BrowseCygwinFolder()
        {
            using (System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.Description = "Select Cygwin executable folder";
                dlg.ShowNewFolderButton = true;
                dlg.RootFolder = Environment.SpecialFolder.MyComputer;

                if (!string.IsNullOrEmpty(CygwinFolder))
                {
                    dlg.SelectedPath = CygwinFolder;
                }

                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    CygwinFolder = dlg.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Enabled only after the graphics control exists.
        /// </summary>
        public ICommand SnapshotCmd
        {
            get
            {
                if (_snapshotCmd == null)
                {
                    _snapshotCmd = new RelayCommand(param => Snapshot(), param => CanSnapshot);
                }

                return _snapshotCmd;
            }
        }

        void Snapshot()
        {
            if (_touchGraphicsControl != null)
            {
                _touchGraphicsControl.Snapshot();
            }
        }

        bool CanSnapshot
        {
            get { return _touchGraphicsControl != null; }
        }

        public ICommand ClearDrawingCmd
        {
            get
            {
                if (_clearDrawingCmd == null)
                {
                    _clearDrawingCmd = new RelayCommand(param => ClearDrawing(), param => CanClearDrawing);
                }

                return _clearDrawingCmd;
            }
        }

        /// <summary>
        /// Manual re-check. While a flow blocks sync, the command does nothing and, unlike the Init
        /// path, parks no request.
        /// </summary>
        public ICommand SyncCmd
        {
            get
            {
                if (_syncCmd == null)
                {
                    _syncCmd = new RelayCommand(param =>
                    {
                        if (!_blockSyncGuide)
                        {
                            CheckSync();
                        }
                    }, param => true);
                }

                return _syncCmd;
            }
        }

        void ClearDrawing()
        {
            if (_touchGraphicsControl != null)
            {
                _touchGraphicsControl.ClearDrawing();
            }
        }

        bool CanClearDrawing
        {
            get { return _touchGraphicsControl != null; }
        }

        /// <summary>
        /// Always enabled, although ResizeDrawing does nothing until the graphics control exists.
        /// OpenAlravikFile and the Init handler call it directly.
        /// </summary>
        public ICommand ResizeDrawingCmd
        {
            get
            {
                if (_resizeDrawingCmd == null)
                {
                    _resizeDrawingCmd = new RelayCommand(param => ResizeDrawing(), param => CanResizeDrawing);
                }

                return _resizeDrawingCmd;
            }
        }

        void ResizeDrawing()
        {
            if (_touchGraphicsControl != null)
            {
                _touchGraphicsControl.ResizeDrawing();
            }
        }

        bool CanResizeDrawing
        {
            get { return true; }
        }

        /// <summary>
        /// Enabled only when the data bridge is stopped and the device is neither testing nor in
        /// production.
        /// </summary>
        public ICommand OpenDataFileCommand
        {
            get
            {
                if (_openDataFileCommand == null)
                {
                    _openDataFileCommand = new RelayCommand(param => OpenDataFile(),
                        param => TouchDevice.IsDataBridgeStopped && !TouchDevice.InTesting && !TouchDevice.IsInProductionMode);
                }

                return _openDataFileCommand;
            }
        }

        /// <summary>
        /// Refuses while a project is open. After a file is picked, a waiting window stays up while
        /// a worker opens it through the data bridge.
        /// </summary>
        void OpenDataFile()
        {
            if (TouchDevice.AlravikProject != null)
            {
                string msg = string.Format("Please close file {0} before opening a data file.", TouchDevice.AlravikProject.FileName);
                Support.ShowMessageBox(msg);
                return;
            }

            OpenFileDialog openDlg = new OpenFileDialog();
            openDlg.DefaultExt = "*.pkt|*.csv";
            openDlg.Filter = "Packet File (*.pkt)|*.pkt|CSV File (*.csv)|*.csv";

            if (openDlg.ShowDialog() != true)
            {
                return;
            }

            WaitingWindow wait = new WaitingWindow();
            wait.Owner = Application.Current.MainWindow;
            wait.Show();

            BackgroundWorker worker = new BackgroundWorker();

            worker.DoWork += (object o, DoWorkEventArgs e) =>
            {
                TouchDevice.OpenDataBridge(openDlg.FileName);
            };

            // BackgroundWorker raises this on the thread that started it, so the window can be
            // closed here. CanClose is set first so the window lets itself be closed.
            worker.RunWorkerCompleted += (object o, RunWorkerCompletedEventArgs e) =>
            {
                wait.CanClose = true;
                wait.Close();
            };

            worker.RunWorkerAsync();
        }

        public ICommand CloseDataFileCommand
        {
            get
            {
                if (_closeDataFileCommand == null)
                {
                    _closeDataFileCommand = new RelayCommand(param => CloseDataFile(),
                        param => TouchDevice.IsDataBridgeStopped && TouchDevice.IsDataBridge);
                }

                return _closeDataFileCommand;
            }
        }

        /// <summary>
        /// Clears the parser's error file and lets the device switch its bridge again.
        /// </summary>
        void CloseDataFile()
        {
            Logger.ParserErrorFile = string.Empty;
            TouchDevice.UpdateBridge();
        }
        #endregion

        #region File
        /// <summary>
        /// Opens the project wizard modally with sync blocked; WizardWindowClosed lifts the block
        /// and replays a parked check.
        /// </summary>
        public void NewAlravikFile()
        {
            _wizardWindow = new Wizard();
            _wizardWindow.Owner = Application.Current.MainWindow;
            _wizardWindow.SetDevice(TouchDevice);
            _wizardWindow.Closed += WizardWindowClosed;
            _blockSyncGuide = true;
            _wizardWindow.ShowDialog();
        }

        /// <summary>
        /// With no name it asks through a file dialog; cancelling ends quietly. It refuses the file
        /// already open and the one in ITBBCfgFile, then closes the current project through
        /// SaveAlravikFile(true). A loaded project with a configuration is installed on the device,
        /// the editor rebuilt from it and CheckSync run. One without a configuration is reported
        /// and closed. Any exception reports the file as corrupted.
        /// </summary>
        public void OpenAlravikFile(string fileName = null)
        {
            try
            {
                if (string.IsNullOrEmpty(fileName))
                {
                    OpenFileDialog openDlg = new OpenFileDialog();
                    openDlg.DefaultExt = "*.alravik | *.cfg";
                    openDlg.Filter = "Configuration Files (*.dat)|*.dat|Project Files (*.alravik)|*.alravik|JSON File (*.json)|*.json";

                    if (openDlg.ShowDialog() != true)
                    {
                        return;
                    }

                    fileName = openDlg.FileName;
                }

                if (TouchDevice.AlravikProject != null && TouchDevice.AlravikProject.FileName == fileName)
                {
                    Support.ShowMessageBox(string.Format("{0} is already opened!", fileName));
                    return;
                }

                if (TouchDevice.ITBBCfgFile == fileName)
                {
                    Support.ShowMessageBox(string.Format("{0} is currently used by tormeVan Studio!", fileName));
                    return;
                }

                // Panel analysis opens files for a while only, so those opens do not mark a
                // project as last opened.
                if (ToggleWindowID != ToggleWindowID.GoldenPanelSynthesisWindow)
                {
                    Properties.Settings.Default.HasOpenedALRAVIK = true;
                    Properties.Settings.Default.Save();
                }

                SaveAlravikFile(true);

                AlravikProject project = new AlravikProject();

                // When OpenAlravik returns false, nothing more happens and no project is
                // installed.
                if (project.OpenAlravik(fileName))
                {
                    if (project.Configuration == null)
                    {
                        Support.ShowMessageBox(string.Format("{0} is not supported by tormeVan Studio.", fileName));
                        CloseAlravikFile();
                    }
                    else
                    {
                        TouchDevice.AlravikProject = project;
                        TouchDevice.MemoryConfiguration = project.Configuration;
                        // The project can ask for an editor rebuild later through
                        // UpdateConfigControl.
                        TouchDevice.AlravikProject.UpdateConfigControl += AlravikProject_UpdateConfigControl;
                        ResizeDrawingCmd.Execute(null);
                        CreateConfigControl(false);
                        CheckSync();
                    }
                }
            }
            catch (Exception)
            {
                Support.ShowMessageBox(string.Format("{0} is corrupted.", fileName));
                // Clearing the flag also clears IsDirty on a project that may already be
                // installed, so the close below has nothing to ask about.
                IsPCMemoryDirty = false;
                CloseAlravikFile();
            }
        }

        void AlravikProject_UpdateConfigControl(object sender, EventArgs e)
        {
            CreateConfigControl(false);
        }

        /// <summary>
        /// Saves the device configuration's list to a file the user picks. A .dat name is encoded
        /// as binary; a .json name goes through the JSON writer. Internal users may choose either,
        /// others get a .dat-only filter. Returns true only when the .dat branch wrote.
        /// </summary>
        bool SaveNORVAVANConfigFile()
        {
            bool saved = false;
            SaveFileDialog saveDlg = new SaveFileDialog();
            saveDlg.AddExtension = true;

            if (TouchDevice.CurrentUser.IsInternal)
            {
                saveDlg.Filter = "Configuration Files (*.dat)|*.dat|JSON File (*.json)|*.json";
            }
            else
            {
                saveDlg.Filter = "Configuration Files (*.dat)|*.dat";
            }

            saveDlg.OverwritePrompt = true;

            if (saveDlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(saveDlg.FileName))
            {
                if (TouchDevice.CurrentUser.IsInternal || Support.IsNORVAVANCfgFile(saveDlg.FileName) || Support.IsALRAVIKFile(saveDlg.FileName))
                {
                    if (Support.IsNORVAVANCfgFile(saveDlg.FileName))
                    {
                        // FileMode.Create replaces any existing file; the dialog has already asked
                        // about overwriting.
                        using (BinaryWriter writer = new BinaryWriter(new FileStream(saveDlg.FileName, FileMode.Create)))
                        {
                            byte[] data;
                            ConfigParser.EncodeConfig(out data, TouchDevice.Configuration.ConfigList, 40960);
                            writer.Write(data);
                        }

                        saved = true;
                    }
                    else if (Support.IsJSONFile(saveDlg.FileName))
                    {
                        ConfigParser.SaveJSONFile(TouchDevice.Configuration.ConfigList, saveDlg.FileName);
                    }
                }
            }

            return saved;
        }

        /// <summary>
        /// With onClose true, asks to save a dirty project, then closes it. With onClose false,
        /// asks to save and keeps the project open. Without a project, it saves PC memory instead:
        /// NORVAVAN as a .dat or JSON file, others through the wizard as a new project. Sync checks are
        /// blocked for the duration, and a deferred one runs at the end.
        /// </summary>
        public void SaveAlravikFile(bool onClose = false)
        {
            try
            {
                string msg = string.Empty;
                _blockSyncGuide = true;

                if (TouchDevice.AlravikProject != null)
                {
                    // A clean project is neither asked about nor written.
                    if (TouchDevice.AlravikProject.IsDirty)
                    {
                        if (onClose)
                        {
                            msg = string.Format("Do you want to save changes to {0}?", TouchDevice.AlravikProject.FileName);
                        }
                        else
                        {
                            msg = string.Format("tormeVan Studio will save changes to {0}. \r\n\r\nDo you want to proceed?", TouchDevice.AlravikProject.FileName);
                        }

                        // Answering No skips writing, but with onClose the project is still closed
                        // below and PC memory marked clean.
                        if (MessageBox.Show(msg, "tormeVan Studio", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            TouchDevice.AlravikProject.CloneConfig(_configControl.Configuration);
                            TouchDevice.AlravikProject.SaveAlravik();
                            IsPCMemoryDirty = false;
                        }
                    }

                    if (onClose)
                    {
                        TouchDevice.AlravikProject.CloseAlravik();
                        TouchDevice.AlravikProject = null;
                        IsPCMemoryDirty = false;
                    }
                }
                else
                {
                    // No prompt is shown on the data bridge. Declining discards the PC-memory
                    // changes and returns; the finally block still runs.
                    if (onClose && IsPCMemoryDirty && !TouchDevice.IsDataBridge)
                    {
                        msg = "Changes made in PC memory have not been saved. Do you want to save the changes now?";

                        if (MessageBox.Show(msg, "tormeVan Studio", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        {
                            IsPCMemoryDirty = false;
                            return;
                        }
                    }

                    // Reached for an explicit save, or on close when memory is still dirty; with
                    // onClose and clean memory nothing is saved.
                    if (!onClose || IsPCMemoryDirty)
                    {
                        if (Support.IsNORVAVANProtocol(_configControl.Protocol))
                        {
                            bool saved = SaveNORVAVANConfigFile();

                            // Only a dirty flag is updated from the result, so an explicit save of
                            // clean memory leaves it clean either way.
                            if (IsPCMemoryDirty)
                            {
                                IsPCMemoryDirty = !saved;
                            }
                        }
                        else
                        {
                            _wizardWindow = new Wizard();
                            _wizardWindow.Owner = Application.Current.MainWindow;
                            _wizardWindow.SetDevice(TouchDevice);
                            _wizardWindow.Closed += WizardWindowClosed;
                            _blockSyncGuide = true;
                            _wizardWindow.SavePCMemory(_configControl);
                            _wizardWindow.ShowDialog();

                            if (IsPCMemoryDirty)
                            {
                                IsPCMemoryDirty = !_wizardWindow.AlravikSaved;
                            }
                        }
                    }

                    // A close without a project always ends with PC memory marked clean, whether
                    // or not it was saved.
                    if (onClose)
                    {
                        IsPCMemoryDirty = false;
                    }
                }
            }
            finally
            {
                // Runs on every exit, including the early return, so the block is lifted and a
                // check parked meanwhile is replayed.
                _blockSyncGuide = false;

                if (_hasPendingSyncRequest)
                    CheckSync();
            }
        }

        /// <summary>
        /// Enabled for a dirty project, or with no project when the device reports a known
        /// protocol; in both cases not during production or testing.
        /// </summary>
        public bool CanSaveAlravikFile()
        {
            return (TouchDevice.AlravikProject != null && TouchDevice.AlravikProject.IsDirty && !TouchDevice.IsInProductionMode && !TouchDevice.InTesting) ||
                (TouchDevice.AlravikProject == null && TouchDevice.ProtocolVersion != ProtocolVersion.Unknown && !TouchDevice.IsInProductionMode && !TouchDevice.InTesting);
        }

        /// <summary>
        /// Expects an open project, which CanSaveAsAlravikFile requires for the command. It copies
        /// the editor's configuration into the project, saves it under the new name and clears the
        /// dirty state. NORVAVAN editors get .dat filters (plus JSON for internal users); others
        /// get .alravik.
        /// </summary>
        public void SaveAsAlravikFile()
        {
            try
            {
                _blockSyncGuide = true;
                SaveFileDialog saveDlg = new SaveFileDialog();
                saveDlg.AddExtension = true;

                if (Support.IsNORVAVANProtocol(_configControl.Protocol))
                {
                    if (TouchDevice.CurrentUser.IsInternal)
                    {
                        saveDlg.Filter = "Configuration Files (*.dat)|*.dat|JSON File (*.json)|*.json";
                    }
                    else
                    {
                        saveDlg.Filter = "Configuration Files (*.dat)|*.dat";
                    }

                    saveDlg.OverwritePrompt = true;
                }
                else
                {
                    saveDlg.DefaultExt = "*.alravik";
                    saveDlg.Filter = "ALRAVIK (*.alravik)|*.alravik";
                    saveDlg.OverwritePrompt = true;
                }

                if (saveDlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(saveDlg.FileName))
                {
                    // Non-internal users may save only .dat or .alravik names; any other name is not
                    // saved.
                    if (TouchDevice.CurrentUser.IsInternal || Support.IsNORVAVANCfgFile(saveDlg.FileName) || Support.IsALRAVIKFile(saveDlg.FileName))
                    {
                        TouchDevice.AlravikProject.CloneConfig(_configControl.Configuration);
                        TouchDevice.AlravikProject.SaveAlravikAs(saveDlg.FileName);
                        IsPCMemoryDirty = false;
                    }
                }
            }
            finally
            {
                _blockSyncGuide = false;

                if (_hasPendingSyncRequest)
                    CheckSync();
            }
        }

        /// <summary>
        /// Needs an open project and no production or testing.
        /// </summary>
        public bool CanSaveAsAlravikFile()
        {
            return TouchDevice.AlravikProject != null && !TouchDevice.IsInProductionMode && !TouchDevice.InTesting;
        }

        /// <summary>
        /// Closes the guide, resets sync state and lets SaveAlravikFile(true) prompt and close the
        /// project. It clears the last-opened setting except at shutdown or during panel analysis.
        /// With a ready device the editor is rebuilt from the device. Without one, outside wizard
        /// mode, memory configuration is reset, and the editor and its document are torn down.
        /// </summary>
        public void CloseAlravikFile()
        {
            CloseSyncGuide();
            SyncState = SyncGuideState.NA;
            SaveAlravikFile(true);

            if (!IsShuttingDown && ToggleWindowID != ToggleWindowID.GoldenPanelSynthesisWindow)
            {
                Properties.Settings.Default.HasOpenedALRAVIK = false;
                Properties.Settings.Default.Save();
            }

            if (TouchDevice.IsDeviceReady)
            {
                if (!IsShuttingDown)
                {
                    CreateConfigControl(true);
                }
            }
            else
            {
                if (!TouchDevice.IsInWizardMode)
                {
                    TouchDevice.MemoryConfiguration = new ConfigSetBase();
                }

                // Destroy removes the document from the dock site entirely, so the next
                // CreateConfigWindow starts from a new window.
                if (_configControlWindow != null)
                {
                    CloseWindow(_configControlWindow);
                    DestoryConfigurationControl();
                    _configControlWindow.Destroy();
                    _configControlWindow = null;
                }
            }
        }

        /// <summary>
        /// Needs an open project and no production or testing.
        /// </summary>
        public bool CanCloseAlravikFile()
        {
            return TouchDevice.AlravikProject != null && !TouchDevice.IsInProductionMode && !TouchDevice.InTesting;
        }

        /// <summary>
        /// Needs a project with attached firmware. It embeds the project configuration into the
        /// firmware hex, saves that as a .hex next to the chosen .bin, loads it back into a
        /// fixed-size buffer, writes the whole buffer as the .bin and adds a C header file with the
        /// configuration. Errors are logged and shown.
        /// </summary>
        public void GenerateBin()
        {
            try
            {
                if (TouchDevice.AlravikProject == null)
                {
                    Support.ShowMessageBox("Please open a ALRAVIK file for processing.");
                    return;
                }

                if (TouchDevice.AlravikProject.Flh == null)
                {
                    Support.ShowMessageBox("tormeVan Studio cannot generate the BIN file. The ALRAVIK file does not have a firmware attached.");
                    return;
                }

                SaveFileDialog saveDlg = new SaveFileDialog();
                saveDlg.DefaultExt = "*.bin";
                saveDlg.Filter = "Bin Files (*.bin)|*.bin";

                if (saveDlg.ShowDialog() == true)
                {
                    IntelHexFile hex = TouchDevice.EmbedConfig2Hex(TouchDevice.AlravikProject.Flh, TouchDevice.AlravikProject.Configuration, TouchDevice.AlravikProject.ChipID, TouchDevice.AlravikProject.ProtocolVersion);
                    // The .hex keeps the .bin's base name in the same folder; fw.bin gives fw.hex.
                    string hexFile = Path.GetFileNameWithoutExtension(saveDlg.FileName) + ".hex";
                    hexFile = Path.Combine(Path.GetDirectoryName(saveDlg.FileName), hexFile);
                    hex.SaveHexFile(hexFile);

                    byte[] buf;

                    // 48 KiB for MAX11874 and MAX11876 projects and 32 KiB for any other chip. The
                    // whole buffer is written, whatever start and end are.
                    if (TouchDevice.AlravikProject.ChipID == ChipID.MAX11874 || TouchDevice.AlravikProject.ChipID == ChipID.MAX11876)
                    {
                        buf = new byte[48 * 1024];
                    }
                    else
                    {
                        buf = new byte[32 * 1024];
                    }

                    int start, end;
                    FLH.LoadHexFile(hexFile, buf, out start, out end);

                    using (FileStream fs = new FileStream(saveDlg.FileName, FileMode.Create))
                    {
                        using (BinaryWriter writer = new BinaryWriter(fs))
                        {
                            writer.Write(buf);
                            writer.Close();
                        }
                    }

                    // The header goes into the same folder, its name first passed through
                    // XFile.GetDateTimeFile.
                    string headerFile = Path.Combine(Path.GetDirectoryName(saveDlg.FileName), "GeneratedConfigFile.h");
                    headerFile = XFile.GetDateTimeFile(headerFile);
                    SaveConfigToHeaderFile(headerFile);
                }
            }
            catch (Exception e)
            {
                string msg = string.Format("Failed to generate BIN file: {0}", e.Message);
                Logger.AddError(msg);
                Support.ShowErrorMessageBox(msg);
            }
        }

        /// <summary>
        /// Writes the header block, then six C arrays in a fixed order, each built by FormatData4H
        /// from the project's text for one configuration part, with a blank line between them.
        /// </summary>
        void SaveConfigToHeaderFile(string filePath)
        {
            using (StreamWriter writer = new StreamWriter(filePath, false))
            {
                string text = GetHeader4H();
                writer.Write(text);

                text = FormatData4H("Touch_Configuration", TouchDevice.AlravikProject.Configuration.TouchConfig.Text.Trim());
                writer.WriteLine(text);
                writer.WriteLine();

                text = FormatData4H("Calibration_Table", TouchDevice.AlravikProject.Configuration.CalibrationTable.Text.Trim());
                writer.WriteLine(text);
                writer.WriteLine();

                text = FormatData4H("Private_Configuration", TouchDevice.AlravikProject.Configuration.PrivateConfig.Text.Trim());
                writer.WriteLine(text);
                writer.WriteLine();

                text = FormatData4H("Lookup_Table_X", TouchDevice.AlravikProject.Configuration.LookupTableX.Text.Trim());
                writer.WriteLine(text);
                writer.WriteLine();

                text = FormatData4H("Lookup_Table_Y", TouchDevice.AlravikProject.Configuration.LookupTableY.Text.Trim());
                writer.WriteLine(text);
                writer.WriteLine();

                text = FormatData4H("Image_Factor_Table", TouchDevice.AlravikProject.Configuration.TouchConfig.TextImageFactorTableCombined.Trim());
                writer.WriteLine(text);
            }
        }

        /// <summary>
        /// Builds a fixed comment block and #define lines that name the chip, project file, date
        /// and generator. Watch.Now supplies the date.
        /// </summary>
        string GetHeader4H()
        {
            string chip = TouchDevice.AlravikProject.ChipID.ToString();
            string generator = TTSVersionString;
            string date = Watch.Now.ToLongDateString();
            string project = TouchDevice.AlravikProject.FileName;

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("/* " + chip + " Generated configuration data strings");
            sb.AppendLine(" * ");
            sb.AppendLine(" * Generated by: " + generator);
            sb.AppendLine(" * Date generated: " + date);
            sb.AppendLine(" * Source project: " + project);
            sb.AppendLine(" * ");
            sb.AppendLine(" * Copyright (c) Welrevex Integrated");
            sb.AppendLine(" * This software is licensed under the terms of the GNU General Public");
            sb.AppendLine(" * License version 2, as published by the Free Software Foundation, and");
            sb.AppendLine(" * may be copied, distributed, and modified under those terms.");
            sb.AppendLine(" * ");
            sb.AppendLine(" * This program is distributed in the hope that it will be useful,");
            sb.AppendLine(" * but WITHOUT ANY WARRANTY;  without even the implied warranty of");
            sb.AppendLine(" * MERCHANTABILITY or FITNESS FOR A PARTICULAR PURPOSE.  See the");
            sb.AppendLine(" * GNU General Public License for more details.");
            sb.AppendLine(" * ");
            sb.AppendLine(" */");
            sb.AppendLine("#define CHIP = " + chip);
            sb.AppendLine("#define PROJECT = " + project);
            sb.AppendLine("#define DATE_GENERATED = " + date);
            sb.AppendLine("#define GENERATOR = " + generator);
            sb.AppendLine();
            sb.AppendLine();
            return sb.ToString();
        }

        /// <summary>
        /// Turns space-separated hex text into a C array. With "0001 0002" the length is 9,
        /// remainder 4, count (9 + 4) / 5 = 2, and the body becomes 0x0001, 0x0002. An empty name
        /// or empty data gives an empty string.
        /// </summary>
        string FormatData4H(string name, string data)
        {
            string result = string.Empty;

            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(data))
            {
                int length = data.Length;
                int remainder = length % 5;
                int count = (length + remainder) / 5;

                if (count > 0)
                {
                    result = "const u16 " + name + "_Data[" + count.ToString() + "]={\r\n0x" + data.Replace(" ", ", 0x") + "\r\n};";
                }
            }

            return result;
        }
        #endregion

        #region Tabs and Device Events
        /// <summary>
        /// Panel analysis reports new file statistics, which are drawn in the distribution
        /// graphics. The distribution control is created when panel analysis opens.
        /// </summary>
        void PanelAnalysisControl_FilesChanged(object sender, FilesChangedEventArg e)
        {
            _distributionGraphicsControl.SetDriveSenseMeanValues(e.Drive, e.Sense, e.Pixel, e.DriveStd, e.SenseStd, e.PixelStd);
        }

        /// <summary>
        /// Returns false until the graphics control exists, letting the caller handle the key
        /// itself.
        /// </summary>
        public bool OnKeyDown(Key key)
        {
            return _touchGraphicsControl != null && _touchGraphicsControl.OnKeyDown(key);
        }

        /// <summary>
        /// Rearranges windows for the selected tab and keeps any active toggle panel in a matching
        /// state. Unknown tab names are logged, and _currentTabName still changes.
        /// </summary>
        public void OnSwitchTabs(string tabName)
        {
            // The name is trimmed and upper-cased, so " touch " and "TOUCH" are the same tab, and
            // switching to the current tab does nothing.
            if (_currentTabName == tabName.Trim().ToUpper())
            {
                return;
            }

            // Leaving TOUCH records whether each info window was visible, so returning to TOUCH
            // can dock it again.
            if (_currentTabName == "TOUCH")
            {
                if (_matrixInfoWindow != null)
                {
                    _isMatrixWndPreviouslyOpen = _matrixInfoWindow.State == DockingWindowState.Floating || _matrixInfoWindow.State == DockingWindowState.Docked;
                }

                if (_touchInfoWindow != null)
                {
                    _isTouchInfoWndPreviouslyOpen = _touchInfoWindow.State == DockingWindowState.Floating || _touchInfoWindow.State == DockingWindowState.Docked;
                }
            }

            _currentTabName = tabName.Trim().ToUpper();

            switch (_currentTabName)
            {
                case "TOUCH":
                    // The TOUCH tab never shows the editor. The active toggle panel is tucked
                    // away: tool panels are auto-hidden on the right along with the command
                    // window, and document panels are closed.
                    CloseWindow(_configControlWindow);

                    switch (ToggleWindowID)
                    {
                        case ToggleWindowID.SensorMappingWindow:
                            _sensorSetupWindow.AutoHide(System.Windows.Controls.Dock.Right);
                            _cmdWindow.AutoHide(System.Windows.Controls.Dock.Right);
                            CloseWindow(_sensorSetupGraphicsWindow);
                            break;
                        case ToggleWindowID.LcdTuningWindow:
                            CloseWindow(_lcdTuningWindow);
                            break;
                        case ToggleWindowID.ProductionTestWindow:
                            _productionTestWindow.AutoHide(System.Windows.Controls.Dock.Right);
                            CloseWindow(_productionResultWindow);
                            _cmdWindow.AutoHide(System.Windows.Controls.Dock.Right);
                            break;
                        case ToggleWindowID.DataCollectionWindow:
                            _dataCollectionWindow.AutoHide(System.Windows.Controls.Dock.Right);
                            CloseWindow(_productionResultWindow);
                            _cmdWindow.AutoHide(System.Windows.Controls.Dock.Right);
                            break;
                        case ToggleWindowID.AlgorithmTuningWindow:
                            CloseWindow(_algorithmTuningWindow);
                            break;
                        case ToggleWindowID.NoiseTestWindow:
                            _noiseTestWindow.AutoHide(System.Windows.Controls.Dock.Right);
                            _cmdWindow.AutoHide(System.Windows.Controls.Dock.Right);
                            break;
                        case ToggleWindowID.PixelTestWindow:
                            _pixelTestWindow.AutoHide(System.Windows.Controls.Dock.Right);
                            _cmdWindow.AutoHide(System.Windows.Controls.Dock.Right);
                            break;
                        case ToggleWindowID.OpenShortsTestWindow:
                            _openShortsTestWindow.AutoHide(System.Windows.Controls.Dock.Right);
                            _cmdWindow.AutoHide(System.Windows.Controls.Dock.Right);
                            break;
                        case ToggleWindowID.SensitivityTestWindow:
                            _sensitivityTestWindow.AutoHide(System.Windows.Controls.Dock.Right);
                            _cmdWindow.AutoHide(System.Windows.Controls.Dock.Right);
                            break;
                        case ToggleWindowID.NoiseScanWindow:
                            _noiseScanWindow.AutoHide(System.Windows.Controls.Dock.Right);
                            _cmdWindow.AutoHide(System.Windows.Controls.Dock.Right);
                            break;
                        case ToggleWindowID.SensorTuningWindow:
                            _sensorTuningWindow.AutoHide(System.Windows.Controls.Dock.Right);
                            _cmdWindow.AutoHide(System.Windows.Controls.Dock.Right);
                            break;
                        case ToggleWindowID.GainScanWindow:
                            _gainScanWindow.AutoHide(System.Windows.Controls.Dock.Right);
                            _cmdWindow.AutoHide(System.Windows.Controls.Dock.Right);
                            break;
                    }

                    // Brings back whichever info window matches the data type, and only if it was
                    // visible when the tab was left.
                    if (TouchDevice.DataType == DataMode.Raw)
                    {
                        if (_isMatrixWndPreviouslyOpen)
                        {
                            DockLeft(_matrixInfoWindow);
                        }
                    }
                    else if (_isTouchInfoWndPreviouslyOpen)
                    {
                        DockLeft(_touchInfoWindow);
                    }

                    ShowTouchGraphicsControl();
                    OnPropertyChanged("ShowFrameTypeButton");
                    OnPropertyChanged("ShowStageButton");
                    break;

                // An active toggle panel comes forward in place of the editor. With none active,
                // the editor is shown and the graphics view closed.
                case "DEVICE":
                    switch (ToggleWindowID)
                    {
                        case ToggleWindowID.SensorMappingWindow:
                            _sensorSetupWindow.Activate();
                            _sensorSetupGraphicsWindow.Activate();
                            DockRight(_sensorSetupWindow);
                            CloseWindow(_configControlWindow);
                            CloseWindow(_touchGraphicsWindow);
                            break;
                        case ToggleWindowID.LcdTuningWindow:
                            _lcdTuningWindow.Activate();
                            CloseWindow(_configControlWindow);
                            CloseWindow(_touchGraphicsWindow);
                            break;
                        case ToggleWindowID.AlgorithmTuningWindow:
                            _algorithmTuningWindow.Activate();
                            CloseWindow(_configControlWindow);
                            CloseWindow(_touchGraphicsWindow);
                            break;
                        case ToggleWindowID.NoiseScanWindow:
                            DockRight(_noiseScanWindow);
                            CloseWindow(_configControlWindow);
                            ShowTouchGraphicsControl();
                            break;
                        case ToggleWindowID.SensorTuningWindow:
                            DockRight(_sensorTuningWindow);
                            CloseWindow(_configControlWindow);
                            ShowTouchGraphicsControl();
                            break;
                        case ToggleWindowID.GainScanWindow:
                            DockRight(_gainScanWindow);
                            CloseWindow(_configControlWindow);
                            ShowTouchGraphicsControl();
                            break;
                        default:
                            ShowConfigControlWindow();
                            CloseWindow(_touchGraphicsWindow);
                            break;
                    }

                    // Info windows docked on this tab are auto-hidden; floating ones stay where
                    // the user put them.
                    if (TouchDevice.DataType == DataMode.Raw)
                    {
                        if (_matrixInfoWindow == null || _matrixInfoWindow.State != DockingWindowState.Floating)
                        {
                            HideToolWindow(_matrixInfoWindow);
                        }
                    }
                    else if (_touchInfoWindow == null || _touchInfoWindow.State != DockingWindowState.Floating)
                    {
                        HideToolWindow(_touchInfoWindow);
                    }
                    break;

                // Forces raw data and hides a matrix window unless it floats. Outside wizard mode
                // it docks the active test panel again; production test and data collection also
                // bring the result document forward instead of the graphics view.
                case "TEST":
                    CloseWindow(_configControlWindow);
                    TouchDevice.DataMode = DataMode.Raw;

                    if (_matrixInfoWindow == null || _matrixInfoWindow.State != DockingWindowState.Floating)
                    {
                        HideToolWindow(_matrixInfoWindow);
                    }

                    if (TouchDevice.IsInWizardMode)
                    {
                        break;
                    }

                    switch (ToggleWindowID)
                    {
                        case ToggleWindowID.OpenShortsTestWindow:
                            DockRight(_openShortsTestWindow);
                            break;
                        case ToggleWindowID.PixelTestWindow:
                            DockRight(_pixelTestWindow);
                            break;
                        case ToggleWindowID.NoiseTestWindow:
                            DockRight(_noiseTestWindow);
                            break;
                        case ToggleWindowID.SensitivityTestWindow:
                            DockRight(_sensitivityTestWindow);
                            break;
                        case ToggleWindowID.DataCollectionWindow:
                            DockRight(_dataCollectionWindow);
                            _productionResultWindow.Activate();
                            CloseWindow(_touchGraphicsWindow);
                            break;
                        case ToggleWindowID.ProductionTestWindow:
                            DockRight(_productionTestWindow);
                            _productionResultWindow.Activate();
                            CloseWindow(_touchGraphicsWindow);
                            break;
                        default:
                            ShowTouchGraphicsControl();
                            break;
                    }
                    break;

                // Forces raw data and closes the editor and both info windows so the wizard has
                // the view; the graphics document must exist for the final Activate.
                case "WIZARD":
                    TouchDevice.DataMode = DataMode.Raw;
                    CloseWindow(_configControlWindow);
                    CloseWindow(_matrixInfoWindow);
                    CloseWindow(_touchInfoWindow);
                    HideCmdWindow();
                    _touchGraphicsWindow.Activate();
                    break;

                default:
                    Logger.AddError("Switch Tab: Unknown tab name");
                    break;
            }
        }

        /// <summary>
        /// Unhooks the editor's ConfigChanged and drops the reference. Its document window, if any,
        /// is left for the caller to close or reuse.
        /// </summary>
        void DestoryConfigurationControl()
        {
            if (_configControl != null)
            {
                _configControl.Configuration.ConfigChanged -= ConfigChanged;
                _configControl = null;
            }
        }

        /// <summary>
        /// Reacts to the device's chip state: Disconnected resets status and editors, Init rebuilds
        /// views and checks sync, and Ready starts a deferred recording.
        /// </summary>
        void TouchDevice_ChipStateChanged(object sender, StateChangeEventArg e)
        {
            switch (e.State)
            {
                case STATE.Disconnected:
                    StatusImage = "./Images/disconnected_status.png";
                    UpdatePowerButton();
                    CloseSyncGuide();
                    SyncState = SyncGuideState.NA;

                    // In production or testing the rest is skipped, so those flows keep their
                    // windows and the device's config file name.
                    if (TouchDevice.IsInProductionMode || TouchDevice.InTesting)
                    {
                        break;
                    }

                    TouchDevice.ITBBCfgFile = string.Empty;

                    Support.BeginInvoke(() =>
                    {
                        if (!IsShuttingDown)
                        {
                            UpdateDevice();
                        }

                        // With a project open, its editor stays and is refreshed. Without one, the
                        // device-based editor window is closed and forgotten.
                        if (TouchDevice.AlravikProject != null)
                        {
                            _configControl.Refresh(false);
                        }
                        else if (_configControlWindow != null)
                        {
                            CloseWindow(_configControlWindow);
                            _configControlWindow = null;
                        }
                    });
                    break;

                case STATE.Init:
                    StatusImage = "./Images/connected_status.png";
                    UpdatePowerButton();
                    OnPropertyChanged("ShowStageButton");
                    OnPropertyChanged("ShowFrameTypeButton");

                    // Window work is posted. The lines after this block run immediately on the
                    // event's thread, before the posted work.
                    Support.BeginInvoke(() =>
                    {
                        if (!TouchDevice.IsInProductionMode)
                        {
                            if (TouchDevice.AlravikProject == null)
                            {
                                CreateConfigControl(true);
                            }

                            UpdateDevice();
                        }

                        // The command log is shown for NORVAVAN devices or while sensor tuning is
                        // open, and closed otherwise.
                        if (TouchDevice.IsNORVAVANProtocol || (_sensorTuningWindow != null && _sensorTuningWindow.IsOpen))
                        {
                            if (_cmdLogWindow == null || !_cmdLogWindow.IsOpen)
                            {
                                ShowCmdLogControl(false);
                            }
                        }
                        else
                        {
                            CloseCmdLogWindow();
                        }

                        if (TouchDevice.DataMode == DataMode.Raw)
                        {
                            ShowMatrixInfoWindow(true);
                        }

                        ResizeDrawingCmd.Execute(null);
                        CommandManager.InvalidateRequerySuggested();
                    });

                    // The checks below need a project and normal mode; production and project-less
                    // devices stop here.
                    if (TouchDevice.IsInProductionMode || TouchDevice.AlravikProject == null)
                    {
                        break;
                    }

                    // Stores the chip's image factor table checksum in the open editor, which
                    // CreateConfigControl built when the project opened.
                    _configControl.Configuration.TouchConfig.ImageFactorTableChecksumFromChip = TouchDevice.GetImageFactorTableChecksum();

                    // Refreshes the editor only when the file type fits the device protocol;
                    // CheckSync reports the other case as incompatible.
                    if (TouchDevice.IsNORVAVANProtocol && (Support.IsNORVAVANCfgFile(TouchDevice.AlravikProject.FileName) || Support.IsJSONFile(TouchDevice.AlravikProject.FileName)) ||
                        !TouchDevice.IsNORVAVANProtocol && Support.IsALRAVIKFile(TouchDevice.AlravikProject.FileName))
                    {
                        _configControl.Refresh(false);
                    }

                    // Parked while a modal flow runs; that flow's close handler replays it.
                    if (_blockSyncGuide)
                    {
                        _hasPendingSyncRequest = true;
                        break;
                    }

                    CheckSync();
                    break;

                case STATE.Ready:
                    // Recording requested before the device was ready starts now. Only NORVAVAN
                    // devices support binary recording; for other devices the request is cancelled
                    // and recording is switched off.
                    if (IsDeferRecording)
                    {
                        if (TouchDevice.IsNORVAVANProtocol)
                        {
                            ResizeDrawingCmd.Execute(null);
                            // The requested stage mask goes to the device; the current
                            // configuration is encoded and turned into a packet, which
                            // Logger.StartBinaryRecording takes with DVRMin.
                            TouchDevice.EnableFrameType(RecordingStages, false);
                            byte[] config;
                            ConfigParser.EncodeConfig(out config, TouchDevice.Configuration.ConfigList, 40960);
                            Logger.StartBinaryRecording(ConfigParser.ConfigToPacket(config), DVRMin);
                            IsDeferRecording = false;
                        }
                        else
                        {
                            Support.ShowErrorMessageBox("The connected device does not support binary data recording!");
                            IsDeferRecording = false;
                            IsRecording = false;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Stage windows appear only for raw data with the stage or frame-type button shown, the
        /// stage setting on, and outside production. NORVAVAN and unknown MTP chips use frame-type
        /// flags 1 to 256, one window per enabled flag; other chips get stages 0 to 7. The combined
        /// matrix window is shown last and activated.
        /// </summary>
        public void ShowMatrixInfoWindow(bool bShow)
        {
            if (bShow)
            {
                if ((ShowStageButton || ShowFrameTypeButton) && ShowStageMatrixWindow && !TouchDevice.IsInProductionMode)
                {
                    if (TouchDevice.IsNORVAVANProtocol || (TouchDevice.ChipID == ChipID.Unknown && TouchDevice.UseMTPProtocol))
                    {
                        if (TouchDevice.ShowAlgoFrameType1)
                        {
                            ShowMatrixInfoControl(ref _stage0MatrixInfoWindow, 1, true, "Baseline Frame");
                        }

                        if (TouchDevice.ShowAlgoFrameType2)
                        {
                            ShowMatrixInfoControl(ref _stage1MatrixInfoWindow, 2, true, "After Baseline Frame");
                        }

                        if (TouchDevice.ShowAlgoFrameType4)
                        {
                            ShowMatrixInfoControl(ref _stage2MatrixInfoWindow, 4, true, "After Display Noise Filter Frame");
                        }

                        if (TouchDevice.ShowAlgoFrameType8)
                        {
                            ShowMatrixInfoControl(ref _stage3MatrixInfoWindow, 8, true, "After Charger Noise Filter Frame");
                        }

                        if (TouchDevice.ShowAlgoFrameType16)
                        {
                            ShowMatrixInfoControl(ref _stage4MatrixInfoWindow, 16, true, "After Palm Rejection Frame");
                        }

                        if (TouchDevice.ShowAlgoFrameType32)
                        {
                            ShowMatrixInfoControl(ref _stage5MatrixInfoWindow, 32, true, "Water Map Image");
                        }

                        if (TouchDevice.ShowAlgoFrameType64)
                        {
                            ShowMatrixInfoControl(ref _stage6MatrixInfoWindow, 64, true, "After Water Rejection Blob");
                        }

                        if (TouchDevice.ShowAlgoFrameType128)
                        {
                            ShowMatrixInfoControl(ref _stage7MatrixInfoWindow, 128, true, "After Water Rejection Frame");
                        }

                        if (TouchDevice.ShowAlgoFrameType256)
                        {
                            ShowMatrixInfoControl(ref _stage8MatrixInfoWindow, 256, true, "Baseline 2D Diff Frame");
                        }
                    }
                    else
                    {
                        ShowMatrixInfoControl(ref _stage0MatrixInfoWindow, 0, true, "Stage 0");
                        ShowMatrixInfoControl(ref _stage1MatrixInfoWindow, 1, true, "Stage 1");
                        ShowMatrixInfoControl(ref _stage2MatrixInfoWindow, 2, true, "Stage 2");
                        ShowMatrixInfoControl(ref _stage3MatrixInfoWindow, 3, true, "Stage 3");
                        ShowMatrixInfoControl(ref _stage4MatrixInfoWindow, 4, true, "Stage 4");
                        ShowMatrixInfoControl(ref _stage5MatrixInfoWindow, 5, true, "Stage 5");
                        ShowMatrixInfoControl(ref _stage6MatrixInfoWindow, 6, true, "Stage 6");
                        ShowMatrixInfoControl(ref _stage7MatrixInfoWindow, 7, true, "Stage 7");
                    }

                    ShowMatrixInfoControl(ref _matrixInfoWindow, -1, true, "Matrix Information");
                    _matrixInfoWindow.Activate();
                }
                else
                {
                    // When stage windows are not wanted, they close and only the combined window
                    // is ensured, created auto-hidden if it was not open.
                    CloseWindow(_stage8MatrixInfoWindow);
                    CloseWindow(_stage7MatrixInfoWindow);
                    CloseWindow(_stage6MatrixInfoWindow);
                    CloseWindow(_stage5MatrixInfoWindow);
                    CloseWindow(_stage4MatrixInfoWindow);
                    CloseWindow(_stage3MatrixInfoWindow);
                    CloseWindow(_stage2MatrixInfoWindow);
                    CloseWindow(_stage1MatrixInfoWindow);
                    CloseWindow(_stage0MatrixInfoWindow);

                    if (_matrixInfoWindow == null || !_matrixInfoWindow.IsOpen)
                    {
                        ShowMatrixInfoControl(false);
                    }
                }
            }
            else
            {
                // Hiding closes all ten matrix windows, including the combined one.
                CloseWindow(_stage8MatrixInfoWindow);
                CloseWindow(_stage7MatrixInfoWindow);
                CloseWindow(_stage6MatrixInfoWindow);
                CloseWindow(_stage5MatrixInfoWindow);
                CloseWindow(_stage4MatrixInfoWindow);
                CloseWindow(_stage3MatrixInfoWindow);
                CloseWindow(_stage2MatrixInfoWindow);
                CloseWindow(_stage1MatrixInfoWindow);
                CloseWindow(_stage0MatrixInfoWindow);
                CloseWindow(_matrixInfoWindow);
            }
        }

        /// <summary>
        /// Switches between the matrix and touch info windows on the UI thread. For NORVAVAN devices, a
        /// floating window of the other kind stays open.
        /// </summary>
        void TouchDevice_DataTypeChanged(object sender, EventArgs e)
        {
            Support.BeginInvoke(() =>
            {
                if (TouchDevice.DataType == DataMode.Raw)
                {
                    if (!TouchDevice.IsNORVAVANProtocol || (_touchInfoWindow != null && _touchInfoWindow.State != DockingWindowState.Floating))
                    {
                        CloseWindow(_touchInfoWindow);
                    }

                    ShowMatrixInfoWindow(true);
                }
                else
                {
                    if (!TouchDevice.IsNORVAVANProtocol || (_matrixInfoWindow != null && _matrixInfoWindow.State != DockingWindowState.Floating))
                    {
                        ShowMatrixInfoWindow(false);
                    }

                    ShowTouchInfoControl(true);
                }

                // The stage, frame-type and auto-clear options depend on the data type, so their
                // bindings are told to read them again.
                OnPropertyChanged("ShowStageButton");
                OnPropertyChanged("ShowFrameTypeButton");
                OnPropertyChanged("ShowAutoClearOption");
            });
        }

        /// <summary>
        /// Raised by the editor's configuration on edits. Changes during a frequency index change
        /// are ignored entirely. With a project and a ready device outside wizard mode, SyncState
        /// is recomputed from the editor CRC against the device's and, when the project carries
        /// firmware, from the parsed firmware version. Every change not ignored marks PC memory
        /// dirty.
        /// </summary>
        void ConfigChanged(object sender, EventArgs e)
        {
            if (TouchDevice.IsChangingFreqIndex)
            {
                return;
            }

            if (TouchDevice.AlravikProject != null && TouchDevice.IsDeviceReady)
            {
                FourLevelVersion ver = new FourLevelVersion();
                bool configMatch = _configControl.CRC == TouchDevice.ConfigCrcValue;
                bool firmwareMatch = true;

                if (TouchDevice.AlravikProject.Flh != null)
                {
                    ver.Parse(TouchDevice.AlravikProject.Flh.Version);
                    // FourLevelVersion equality decides the firmware match; a project without
                    // firmware counts as matching.
                    firmwareMatch = ver == TouchDevice.FirmwareVersion;
                }

                if (!TouchDevice.IsInWizardMode)
                {
                    if (configMatch && firmwareMatch)
                    {
                        SyncState = SyncGuideState.Sync;
                    }
                    else
                    {
                        SyncState = SyncGuideState.NotSync;
                    }
                }
            }

            IsPCMemoryDirty = true;
        }

        /// <summary>
        /// Binds each open tool to the device again after a connect or disconnect, and signals
        /// OriginImage. Only controls whose window is open are touched.
        /// </summary>
        public void UpdateDevice()
        {
            OnPropertyChanged("OriginImage");

            if (_noiseTestControl != null && _noiseTestWindow.IsOpen)
            {
                _noiseTestControl.SetDevice(TouchDevice);
            }

            if (_pixelTestControl != null && _pixelTestWindow.IsOpen)
            {
                _pixelTestControl.SetDevice(TouchDevice);
            }

            if (_openShortsTestControl != null && _openShortsTestWindow.IsOpen)
            {
                _openShortsTestControl.SetDevice(TouchDevice);
            }

            if (_sensitivityTestControl != null && _sensitivityTestWindow.IsOpen)
            {
                _sensitivityTestControl.SetDevice(TouchDevice, false);
            }

            // Sensor tuning initialises again and reloads options rather than taking the device
            // through SetDevice.
            if (_sensorTuningControl != null && _sensorTuningWindow.IsOpen)
            {
                _sensorTuningControl.Init();
                _sensorTuningControl.LoadOptions();
            }

            if (_gainScanControl != null && _gainScanWindow.IsOpen)
            {
                _gainScanControl.SetDevice(TouchDevice, true);
            }

            if (_noiseScanControl != null && _noiseScanWindow.IsOpen)
            {
                _noiseScanControl.SetDevice(TouchDevice);
            }

            if (_lcdTuningControl != null && _lcdTuningWindow.IsOpen)
            {
                _lcdTuningControl.SetDevice(TouchDevice);
            }

            // Both mapping controls are bound again, each given the other, when the mapping
            // graphics document is open.
            if (_sensorSetupControl != null && _sensorSetupGraphics != null && _sensorSetupGraphicsWindow.IsOpen)
            {
                _sensorSetupGraphics.SetDevice(TouchDevice, _sensorSetupControl);
                _sensorSetupControl.SetDevice(TouchDevice, _sensorSetupGraphics);
            }
        }
        #endregion
    }
}
