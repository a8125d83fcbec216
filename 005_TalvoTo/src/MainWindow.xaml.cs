/*
 * Drives the main ribbon window of a touch-device tuning and test application and forwards almost
 * every ribbon action to a MainViewModel, which it creates with the dock site and sets as
 * DataContext. The constructor sets up logging, the theme, file command bindings and a splash
 * screen. The Loaded handler then checks the user's license, restores the recent-project list from
 * isolated storage, may open a project, and starts the board. Tool buttons open one exclusive
 * toggle window at a time and disable other ribbon tabs until it closes, while a setup wizard
 * moves a page index through the same windows in a fixed order. Most device actions are refused
 * with a message while the device is testing or in production mode, and closing the window asks
 * about unsaved work and shuts the device down in a set order.
 */
using ActiproSoftware.Windows.Controls.Ribbon;
using ActiproSoftware.Windows.Controls.Ribbon.Controls;
using ActiproSoftware.Windows.DocumentManagement;
using ActiproSoftware.Windows.Themes;
using Microsoft.Win32;
using Shared;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace TalvoTo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : RibbonWindow
    {
        /// <summary>
        /// Path of the newest entry in the stored recent-project list whose file still exists, set
        /// by InitDocumentManager. It stays empty on a first run, after a parse failure, or when
        /// that newest file is gone. RibbonWindow_Loaded auto-opens it only when it is non-empty.
        /// </summary>
        private string _lastOpenedALRAVIK = string.Empty;

        /// <summary>
        /// Runs before the window is shown. DataContext is set here, but any setup that needs the
        /// loaded window (InitWindows, event hookups, the license check) waits for
        /// RibbonWindow_Loaded.
        /// </summary>
        public MainWindow()
        {
            // A stored log folder that does not exist is replaced by the built-in default and
            // saved, so later starts go straight to that default instead of checking the missing
            // path again.
            if (!Directory.Exists(Properties.Settings.Default.LogFileFolder))
            {
                Properties.Settings.Default.LogFileFolder = @"C:\Qlogs";
                Properties.Settings.Default.Save();
            }
            Logger.SetLogfolder(Properties.Settings.Default.LogFileFolder);
            // The setting is multiplied by 1024 twice, so a value of 10 gives a limit of 10485760
            // bytes; the ul suffixes make the product an unsigned 64-bit value.
            Logger.MaxRecordingFileSize = Properties.Settings.Default.MaxRecordingFileSize * 1024ul * 1024ul;
            // The folder and size limit are set first so this startup message is written to the
            // configured folder.
            Logger.AddMessage("Starting tormeVan Studio {0} {1}...", FourLevelVersion.GetAppVersionMajMin(), FourLevelVersion.GetAppProductVersionRev());
            InitializeComponent();

            ThemeManager.CurrentTheme = ActiproSoftware.Windows.Themes.CommonThemeName.Office2010Black.ToString();
            // The view model receives dockSite, which exists only after InitializeComponent has
            // run, so this line must stay below that call.
            DataContext = new MainViewModel(dockSite);

            // Standard application commands are routed to the handlers in the File Commands
            // region, and each Can handler decides from the view model whether the ribbon enables
            // the command.
            CommandBindings.Add(new CommandBinding(ApplicationCommands.New, OnNewExecute, CanNew));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Open, OnOpenExecute, CanOpen));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Save, OnSaveExecute, CanSave));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.SaveAs, OnSaveAsExecute, CanSaveAs));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Close, OnCloseExecute, CanClose));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Properties, OnPropertiesExecute, CanProperties));

            SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;

            // A hidden tooltip is attached to TestTab, opened and closed once, then detached
            // again, so TestTab ends up with no tooltip.
            ToolTip t = new ToolTip();
            TestTab.ToolTip = t;
            t.Visibility = Visibility.Hidden;
            t.IsOpen = true;
            t.IsOpen = false;
            TestTab.ToolTip = null;

             // The splash window created here is closed by RibbonWindow_Loaded, either at its end
             // or early on the file-count errors just before shutdown.
             App.Splash = new SplashWindow();
            App.Splash.Show();
        }

        /// <summary>
        /// True when any of the eight test or tuning toggle buttons is checked. IsChecked is a
        /// nullable bool, so a null state counts as not checked.
        /// </summary>
        private bool IsTestingWindowOpen
        { 
            get 
            { 
                return AlgorithmTuning_Button.IsChecked == true ||
                   GainScanButton.IsChecked == true ||
                    SensorTuning_Button.IsChecked == true ||
                    NoiseScan_Button.IsChecked == true ||
                    OpenShortsTestButton.IsChecked == true || 
                    PixelTestButton.IsChecked == true ||
                    NoiseTestButton.IsChecked == true ||
                    SensitivityTestButton.IsChecked == true;            
            }
        }

        private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Startup work that needs the loaded window: it builds the view-model windows, hooks the
        /// close events, checks the license, restores the recent list and opens a project according
        /// to the user role or command line, then starts the board and closes the splash.
        /// </summary>
        private void RibbonWindow_Loaded(object sender, RoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            // Set only by a /PRODUCTION launch. Together with MultipleBridgeProduction it decides
            // below whether StartBoard is skipped.
            bool bIsSkip = false;
            if (dataContext != null)
            {
                // InitWindows runs first; then the view model's close-all event and the device's
                // close-toggle event are wired to the handlers below, so later requests from the
                // view model can reset ribbon buttons.
                dataContext.InitWindows();
                dataContext.CloseAllTestWindowsHandler += CloseAllTestWindowsHandler;
                dataContext.TouchDevice.CloseToggleWindowEventHandler += TouchDevice_CloseToggleWindowEventHandler;

                // A new User is built here, and its Name and Days2Expire decide the license
                // outcome: Invalid shuts the application down, while a short remaining period only
                // warns.
                dataContext.TouchDevice.CurrentUser = new User();
                if (dataContext.TouchDevice.CurrentUser.Name == UserName.Invalid)
                {
                    MessageBox.Show(Application.Current.MainWindow, "tormeVan Studio does not have a valid license and must be closed.", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    Application.Current.Shutdown();
                    return;
                }
                else if (dataContext.TouchDevice.CurrentUser.Days2Expire <= 30)
                {
                    string msg = string.Format("tormeVan Studio will expire in {0} days. Please renew the license.", dataContext.TouchDevice.CurrentUser.Days2Expire);
                    MessageBox.Show(Application.Current.MainWindow, msg, "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }

                // Must run before the auto-open branch below, because it fills _lastOpenedALRAVIK from
                // the stored recent list.
                InitDocumentManager();
                if (dataContext.TouchDevice.CurrentUser.Name == UserName.Operator ||
                        (!string.IsNullOrEmpty(App.Argument) && App.Argument.ToUpper() == "/PRODUCTION"))
                {
                    // Operator users and /PRODUCTION launches open the project that sits next to
                    // the executable. The folder must hold exactly one .alravik file for the Max bridge
                    // or one .dat file for the tormeVan bridge. Zero or several files close the splash
                    // and shut the application down. Other bridge types leave mxms null, so
                    // nothing is opened.
                    string exeFilePath = System.Windows.Forms.Application.ExecutablePath;
                    string exeFolder = System.IO.Path.GetDirectoryName(exeFilePath);
                    IEnumerable<string> mxms = null;

                    if (dataContext.TouchDevice.BridgeType == (int)TouchController.BridgeID.MAXBRIDGE)
                    {
                        mxms = Directory.EnumerateFiles(exeFolder, "*.alravik");
                        if (mxms.Count() != 1)
                        {
                            App.Splash.Close(TimeSpan.FromSeconds(0));
                            MessageBox.Show(Application.Current.MainWindow, "Please make sure that there is one and only one ALRAVIK file in the executable folder.", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            Application.Current.Shutdown();
                            return;
                        }
                    }
                    else if (dataContext.TouchDevice.BridgeType == (int)TouchController.BridgeID.TormeVan)
                    {
                        mxms = Directory.EnumerateFiles(exeFolder, "*.dat");
                        if (mxms.Count() != 1)
                        {
                            App.Splash.Close(TimeSpan.FromSeconds(0));
                            MessageBox.Show(Application.Current.MainWindow, "Please make sure that there is one and only one .dat file in the executable folder.", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            Application.Current.Shutdown();
                            return;
                        }
                    }
    
                    // A project opened on this path is not added to the recent-document list,
                    // unlike the auto-open branch below.
                    if (mxms != null && mxms.Count() > 0)
                    {
                        //open alravik file or dat file
                        dataContext.OpenAlravikFile(mxms.First());
                    }

                    // A /PRODUCTION argument, matched without regard to case through ToUpper,
                    // locks the device into production mode and opens the production window. An
                    // operator started without the argument has IsProductionModeOnly cleared
                    // instead.
                    if (!string.IsNullOrEmpty(App.Argument) &&
                        App.Argument.ToUpper() == "/PRODUCTION")
                    {
                        dataContext.TouchDevice.IsProductionModeOnly = true;
                        dataContext.TouchDevice.IsInProductionMode = true;
                        bIsSkip = true;
                        dataContext.ShowProductionWindow(false);
                    }
                    else
                    {
                        dataContext.TouchDevice.IsProductionModeOnly = false;
                    }
                }
                else if (dataContext.AutoOpenALRAVIK && 
                         dataContext.HasLastOnpnedALRAVIK &&
                         !string.IsNullOrEmpty(_lastOpenedALRAVIK))
                {
                    dataContext.OpenAlravikFile(_lastOpenedALRAVIK);
                    if (dataContext.TouchDevice.AlravikProject != null)
                    {
                        AddRecentDocument(dataContext.TouchDevice.AlravikProject.FileName);
                    }
                }

                // StartBoard is skipped only when both hold: this was a /PRODUCTION launch and
                // MultipleBridgeProduction is true. For example, an operator start without the
                // argument leaves bIsSkip false, so the board starts whatever the multiple-bridge
                // setting is.
                if (!bIsSkip ||
                    !dataContext.MultipleBridgeProduction)
                {
                    dataContext.TouchDevice.StartBoard();
                }
            }

            // This normal path closes the splash with a 0.1 second delay. The file-count failures
            // return earlier and close it themselves with no delay.
            App.Splash.Close(TimeSpan.FromSeconds(0.1));
        }

        /// <summary>
        /// Raised by the device to close the current toggle window. Each ID calls the same click
        /// handler as its ribbon button; that handler makes the Show call again and restores tabs
        /// and button state from its result. The handlers do not read their event arguments, so
        /// null is passed, and IDs with no case are ignored.
        /// </summary>
        private void TouchDevice_CloseToggleWindowEventHandler(object sender, ToggleWindowEventArg e)
        {
            switch(e.ID)
            {
                case ToggleWindowID.SensorMappingWindow:
                    SensorSetup_Click(this, null);
                    break;

                case ToggleWindowID.LcdTuningWindow:
                    LcdTuning_Click(this, null);
                    break;

                case ToggleWindowID.ProductionStepSetupWindow:
                    TestStepSeq_Click(this, null);
                    break;

                case ToggleWindowID.GoldenPanelSynthesisWindow:
                    AnalysisPanelData_Click(this, null);
                    break;

                case ToggleWindowID.ProductionTestWindow:
                    ProductionTest_Click(this, null);
                    break;

                case ToggleWindowID.DataCollectionWindow:
                    CollectPanelData_Click(this, null);
                    break;

                case ToggleWindowID.NoiseTestWindow:
                    NoiseTest_Click(this, null);
                    break;

                case ToggleWindowID.OpenShortsTestWindow:
                    OpenShorts_Click(this, null);
                    break;

                case ToggleWindowID.PixelTestWindow:
                    PixelTest_Click(this, null);
                    break;

                case ToggleWindowID.SensitivityTestWindow:
                    SensitivityTest_Click(this, null);
                    break;

                case ToggleWindowID.AlgorithmTuningWindow:
                    AlgorithmTuning_Click(this, null);
                    break;

                case ToggleWindowID.SensorTuningWindow:
                    SensorTuning_Click(this, null);
                    break;

                case ToggleWindowID.NoiseScanWindow:
                    NoiseScan_Click(this, null);
                    break;

                case ToggleWindowID.GainScanWindow:
                    GainScan_Click(this, null);
                    break;
            }
        }

        /// <summary>
        /// Always unchecks the four test-tab buttons. A null EventArgs also unchecks the four
        /// tuning buttons. Only the buttons' checked state changes here, not the windows
        /// themselves.
        /// </summary>
        private void CloseAllTestWindowsHandler(object sender, EventArgs e)
        {
            PixelTestButton.IsChecked = false;
            NoiseTestButton.IsChecked = false;
            OpenShortsTestButton.IsChecked = false;
            SensitivityTestButton.IsChecked = false;

            if (e == null)
            {
                AlgorithmTuning_Button.IsChecked = false;
                GainScanButton.IsChecked = false;
                SensorTuning_Button.IsChecked = false;
                NoiseScan_Button.IsChecked = false;
            }
        }

        /// <summary>
        /// Runs on every close request, including the one made by AppExitBtn_Click.
        /// </summary>
        private void RibbonWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                // Answering No sets Cancel and returns before any shutdown step, so the device,
                // the project and the recent list are all left as they are.
                if (dataContext.IsToggleWindowDirty())
                {
                    if (MessageBox.Show("Some changes or tuning results have not been saved! Are you sure to exit tormeVan Studio?", "tormeVan Studio", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                    {
                        e.Cancel = true;
                        return;
                    }
                }

                // IsShuttingDown is set before the production window and project are closed. An
                // Max bridge device is reset only while it is still connected. The project is closed
                // before the board stops, and the server connection and IPC server are stopped
                // last.
                dataContext.IsShuttingDown = true;
                dataContext.CloseProductionWindow();
                if (dataContext.TouchDevice.BridgeType == (int)TouchController.BridgeID.MAXBRIDGE && dataContext.TouchDevice.IsBridgeConnected)
                {
                    dataContext.TouchDevice.ResetDevice();
                }
                dataContext.CloseAlravikFile();
                dataContext.TouchDevice.StopBoard();

                dataContext.TouchDevice.DisconnectServer();
                dataContext.TouchDevice.StopIPCServer();
            }

            // These two steps run even when DataContext is not a MainViewModel, so the
            // recent-project list is saved on every close that is not cancelled.
            Logger.AddMessage("Exit tormeVan Studio...");
            SaveRecentDocumentList();
        }

        /// <summary>
        /// Tells the view model which tab is now selected by passing the tab's Label. A change to
        /// no tab, where NewValue is null, is ignored.
        /// </summary>
        private void RibbonSelectedTabChanged(object sender, TabPropertyChangedRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null && e.NewValue != null)
            {
                dataContext.OnSwitchTabs(e.NewValue.Label);
            }
        }

        /// <summary>
        /// Device queries like this one do nothing when the view model or its device is missing,
        /// and are refused with a message while a test runs or production mode is active. Otherwise
        /// the scan frequency is requested from the device.
        /// </summary>
        private void GetScanFrequencyClick(object sender, ExecuteRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null && dataContext.TouchDevice != null)
            {
                if(dataContext.TouchDevice.InTesting ||
                   dataContext.TouchDevice.IsInProductionMode)
                {
                    Support.ShowMessageBox("Please wait while the device is running the test.");
                    return;
                }
                dataContext.TouchDevice.GetScanFreq();
            } 
        }

        /// <summary>
        /// Same busy guard as GetScanFrequencyClick, then the power mode is requested.
        /// </summary>
        private void GetPowerModeClick(object sender, ExecuteRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null && dataContext.TouchDevice != null)
            {
                if (dataContext.TouchDevice.InTesting ||
                    dataContext.TouchDevice.IsInProductionMode)
                {
                    Support.ShowMessageBox("Please wait while the device is running the test.");
                    return;
                }
                dataContext.TouchDevice.GetPowerMode();
            } 
        }

        /// <summary>
        /// Same busy guard, then the bridge version is requested from the device.
        /// </summary>
        private void GetBridgeVersionClick(object sender, ExecuteRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null && dataContext.TouchDevice != null)
            {
                if (dataContext.TouchDevice.InTesting ||
                    dataContext.TouchDevice.IsInProductionMode)
                {
                    Support.ShowMessageBox("Please wait while the device is running the test.");
                    return;
                }
                dataContext.TouchDevice.GetBirdgeVersion();
            }
        }

        /// <summary>
        /// Same busy guard, then UpdateFirmwareVersion is called on the device.
        /// </summary>
        private void GetFirmwareVersionClick(object sender, ExecuteRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null && dataContext.TouchDevice != null)
            {
                if (dataContext.TouchDevice.InTesting ||
                    dataContext.TouchDevice.IsInProductionMode)
                {
                    Support.ShowMessageBox("Please wait while the device is running the test.");
                    return;
                }
                dataContext.TouchDevice.UpdateFirmwareVersion();
            }
        }

        /// <summary>
        /// While its window is open a handler sets the button's IsEnabled directly, and in WPF a
        /// local value replaces an existing binding. Calling this after the window closes binds
        /// IsEnabled to the view model's IsToggleWindowOpen again, through
        /// InvertableBooleanConverter with parameter "TRUE". Without a MainViewModel nothing is
        /// bound.
        /// </summary>
        private void SetEnableBinding(RibbonToggleButton button)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                System.Windows.Data.Binding binding = new System.Windows.Data.Binding("IsToggleWindowOpen");
                binding.Converter = new InvertableBooleanConverter();
                binding.ConverterParameter = "TRUE";
                binding.Source = dataContext;
                button.SetBinding(UIElement.IsEnabledProperty, binding);
            }
        }

        /// <summary>
        /// Opens the flash window only when the device is idle. Unlike the toggle tools, it changes
        /// no tab or button state.
        /// </summary>
        private void Flash_Click(object sender, ExecuteRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null && dataContext.TouchDevice != null)
            {
                if (dataContext.TouchDevice.InTesting ||
                   dataContext.TouchDevice.IsInProductionMode)
                {
                    Support.ShowMessageBox("Please wait while the device is running the test.");
                    return;
                }
                dataContext.ShowFlashWindow();
            }
        }

        /// <summary>
        /// Generates the bin through the view model behind the same busy guard. No tab or button
        /// state changes.
        /// </summary>
        private void BinGenerator_Click(object sender, ExecuteRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null && dataContext.TouchDevice != null)
            {
                if (dataContext.TouchDevice.InTesting ||
                   dataContext.TouchDevice.IsInProductionMode)
                {
                    Support.ShowMessageBox("Please wait while the device is running the test.");
                    return;
                }
                dataContext.GenerateBin();
            }
        }

        /// <summary>
        /// Pattern shared by the toggle-window handlers: the result of the Show call is stored as
        /// IsToggleWindowOpen. On true, the window ID is recorded, other ribbon tabs are disabled,
        /// and this button stays enabled and checked. On false, the tabs are enabled again, the
        /// button's binding is restored and the button is unchecked. This handler has no busy
        /// check, so it also runs during a test.
        /// </summary>
        private void SensorSetup_Click(object sender, ExecuteRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                dataContext.IsToggleWindowOpen = dataContext.ShowSensorSetupWindow();

                if (!dataContext.IsToggleWindowOpen)
                {
                    TestTab.IsEnabled = true;
                    WizardTab.IsEnabled = true;
                    SetEnableBinding(SensorSetupButton);
                    SensorSetupButton.IsChecked = false;
                }
                else
                {
                    dataContext.ToggleWindowID = ToggleWindowID.SensorMappingWindow;
                    TestTab.IsEnabled = false;
                    WizardTab.IsEnabled = false;
                    SensorSetupButton.IsEnabled = true;
                    SensorSetupButton.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// While the device is busy the request is refused and the button is unchecked before
        /// returning.
        /// </summary>
        private void LcdTuning_Click(object sender, ExecuteRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                if (dataContext.TouchDevice.InTesting ||
                   dataContext.TouchDevice.IsInProductionMode)
                {
                    Support.ShowMessageBox("Please wait while the device is running the test.");
                    LcdTuningButton.IsChecked = false;
                    return;
                }

                dataContext.IsToggleWindowOpen = dataContext.ShowLcdTuningWindow();
                if (!dataContext.IsToggleWindowOpen)
                {
                    TestTab.IsEnabled = true;
                    WizardTab.IsEnabled = true;
                    SetEnableBinding(LcdTuningButton);
                    LcdTuningButton.IsChecked = false;
                }
                else
                {
                    dataContext.ToggleWindowID = ToggleWindowID.LcdTuningWindow;
                    TestTab.IsEnabled = false;
                    WizardTab.IsEnabled = false;
                    LcdTuningButton.IsEnabled = true;
                    LcdTuningButton.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// While the device is busy the button is set checked, unlike in LcdTuning_Click, and
        /// nothing else changes.
        /// </summary>
        private void AlgorithmTuning_Click(object sender, ExecuteRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                if (dataContext.TouchDevice.InTesting || 
                    dataContext.TouchDevice.IsInProductionMode)
                {
                    AlgorithmTuning_Button.IsChecked = true;
                    Support.ShowMessageBox("Please wait while the device is running the test.");
                    return;
                }

                dataContext.IsToggleWindowOpen = dataContext.ShowAlgorithmTuningWindow();
                if (!dataContext.IsToggleWindowOpen)
                {
                    TestTab.IsEnabled = true;
                    WizardTab.IsEnabled = true;
                    SetEnableBinding(AlgorithmTuning_Button);
                    AlgorithmTuning_Button.IsChecked = false;
                }
                else
                {
                    dataContext.ToggleWindowID = ToggleWindowID.AlgorithmTuningWindow;
                    TestTab.IsEnabled = false;
                    WizardTab.IsEnabled = false;
                    AlgorithmTuning_Button.IsEnabled = true;
                    AlgorithmTuning_Button.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// Opening this window also switches the device DataMode to Raw; closing it leaves DataMode
        /// as it is.
        /// </summary>
        private void SensorTuning_Click(object sender, ExecuteRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                if (dataContext.TouchDevice.InTesting ||
                   dataContext.TouchDevice.IsInProductionMode)
                {
                    SensorTuning_Button.IsChecked = true;
                    Support.ShowMessageBox("Please wait while the device is running the test.");
                    return;
                }

                dataContext.IsToggleWindowOpen = dataContext.ShowSensorTuningWindow();
                if (!dataContext.IsToggleWindowOpen)
                {
                    TestTab.IsEnabled = true;
                    WizardTab.IsEnabled = true;
                    SetEnableBinding(SensorTuning_Button);
                    SensorTuning_Button.IsChecked = false;
                }
                else
                {
                    dataContext.ToggleWindowID = ToggleWindowID.SensorTuningWindow;
                    TestTab.IsEnabled = false;
                    WizardTab.IsEnabled = false;
                    SensorTuning_Button.IsEnabled = true;
                    SensorTuning_Button.IsChecked = true;
                    dataContext.TouchDevice.DataMode = DataMode.Raw;
                }
            }
        }

        /// <summary>
        /// Same busy handling as SensorTuning_Click, and DataMode is also set to Raw when the
        /// window opens.
        /// </summary>
        private void NoiseScan_Click(object sender, ExecuteRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                if (dataContext.TouchDevice.InTesting ||
                   dataContext.TouchDevice.IsInProductionMode)
                {
                    NoiseScan_Button.IsChecked = true;
                    Support.ShowMessageBox("Please wait while the device is running the test.");
                    return;
                }

                dataContext.IsToggleWindowOpen = dataContext.ShowNoiseScanWindow();
                if (!dataContext.IsToggleWindowOpen)
                {
                    TestTab.IsEnabled = true;
                    WizardTab.IsEnabled = true;
                    SetEnableBinding(NoiseScan_Button);
                    NoiseScan_Button.IsChecked = false;
                }
                else
                {
                    dataContext.ToggleWindowID = ToggleWindowID.NoiseScanWindow;
                    TestTab.IsEnabled = false;
                    WizardTab.IsEnabled = false;
                    NoiseScan_Button.IsEnabled = true;
                    NoiseScan_Button.IsChecked = true;
                    dataContext.TouchDevice.DataMode = DataMode.Raw;
                }
            }
        }

        /// <summary>
        /// Gain scan follows the same pattern and also sets DataMode to Raw when its window opens.
        /// </summary>
        private void GainScan_Click(object sender, ExecuteRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                if (dataContext.TouchDevice.InTesting ||
                   dataContext.TouchDevice.IsInProductionMode)
                {
                    GainScanButton.IsChecked = true;
                    Support.ShowMessageBox("Please wait while the device is running the test.");
                    return;
                }

                dataContext.IsToggleWindowOpen = dataContext.ShowGainScanWindow();
                if (!dataContext.IsToggleWindowOpen)
                {
                    TestTab.IsEnabled = true;
                    WizardTab.IsEnabled = true;
                    SetEnableBinding(GainScanButton);
                    GainScanButton.IsChecked = false;
                }
                else
                {
                    dataContext.ToggleWindowID = ToggleWindowID.GainScanWindow;
                    TestTab.IsEnabled = false;
                    WizardTab.IsEnabled = false;
                    GainScanButton.IsEnabled = true;
                    GainScanButton.IsChecked = true;
                    dataContext.TouchDevice.DataMode = DataMode.Raw;
                }
            }
        }

        /// <summary>
        /// Test-tab windows disable DeviceTab and WizardTab while open, instead of the TestTab and
        /// WizardTab that the device tools disable.
        /// </summary>
        private void NoiseTest_Click(object sender, ExecuteRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                if (dataContext.TouchDevice.InTesting ||
                   dataContext.TouchDevice.IsInProductionMode)
                {
                    NoiseTestButton.IsChecked = true;
                    Support.ShowMessageBox("Please wait while the device is running the test.");
                    return;
                }

                dataContext.IsToggleWindowOpen = dataContext.ShowNoiseTestWindow();
                if (!dataContext.IsToggleWindowOpen)
                {
                    DeviceTab.IsEnabled = true;
                    WizardTab.IsEnabled = true;
                    SetEnableBinding(NoiseTestButton);
                    NoiseTestButton.IsChecked = false;
                }
                else
                {
                    dataContext.ToggleWindowID = ToggleWindowID.NoiseTestWindow;
                    DeviceTab.IsEnabled = false;
                    WizardTab.IsEnabled = false;
                    NoiseTestButton.IsEnabled = true;
                    NoiseTestButton.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// Same handling as NoiseTest_Click, for the open/shorts test window.
        /// </summary>
        private void OpenShorts_Click(object sender, ExecuteRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                if (dataContext.TouchDevice.InTesting ||
                   dataContext.TouchDevice.IsInProductionMode)
                {
                    OpenShortsTestButton.IsChecked = true;
                    Support.ShowMessageBox("Please wait while the device is running the test.");
                    return;
                }

                dataContext.IsToggleWindowOpen = dataContext.ShowOpenShortsTestWindow();
                if (!dataContext.IsToggleWindowOpen)
                {
                    DeviceTab.IsEnabled = true;
                    WizardTab.IsEnabled = true;
                    SetEnableBinding(OpenShortsTestButton);
                    OpenShortsTestButton.IsChecked = false;
                }
                else
                {
                    dataContext.ToggleWindowID = ToggleWindowID.OpenShortsTestWindow;
                    DeviceTab.IsEnabled = false;
                    WizardTab.IsEnabled = false;
                    OpenShortsTestButton.IsEnabled = true;
                    OpenShortsTestButton.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// Same handling as NoiseTest_Click, for the pixel test window.
        /// </summary>
        private void PixelTest_Click(object sender, ExecuteRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                if (dataContext.TouchDevice.InTesting ||
                   dataContext.TouchDevice.IsInProductionMode)
                {
                    PixelTestButton.IsChecked = true;
                    Support.ShowMessageBox("Please wait while the device is running the test.");
                    return;
                }

                dataContext.IsToggleWindowOpen = dataContext.ShowPixelTestWindow();
                if (!dataContext.IsToggleWindowOpen)
                {
                    DeviceTab.IsEnabled = true;
                    WizardTab.IsEnabled = true;
                    SetEnableBinding(PixelTestButton);
                    PixelTestButton.IsChecked = false;
                }
                else
                {
                    dataContext.ToggleWindowID = ToggleWindowID.PixelTestWindow;
                    DeviceTab.IsEnabled = false;
                    WizardTab.IsEnabled = false;
                    PixelTestButton.IsEnabled = true;
                    PixelTestButton.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// Same handling as NoiseTest_Click, for the sensitivity test window.
        /// </summary>
        private void SensitivityTest_Click(object sender, ExecuteRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                if (dataContext.TouchDevice.InTesting ||
                   dataContext.TouchDevice.IsInProductionMode)
                {
                    SensitivityTestButton.IsChecked = true;
                    Support.ShowMessageBox("Please wait while the device is running the test.");
                    return;
                }

                dataContext.IsToggleWindowOpen = dataContext.ShowSensitivityTestWindow();
                if (!dataContext.IsToggleWindowOpen)
                {
                    DeviceTab.IsEnabled = true;
                    WizardTab.IsEnabled = true;
                    SetEnableBinding(SensitivityTestButton);
                    SensitivityTestButton.IsChecked = false;
                }
                else
                {
                    dataContext.ToggleWindowID = ToggleWindowID.SensitivityTestWindow;
                    DeviceTab.IsEnabled = false;
                    WizardTab.IsEnabled = false;
                    SensitivityTestButton.IsEnabled = true;
                    SensitivityTestButton.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// Opens the production window with false, the same call a /PRODUCTION launch makes at
        /// startup. It does not touch IsToggleWindowOpen or the tabs.
        /// </summary>
        private void ProductionStation_Click(object sender, ExecuteRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                if (dataContext.TouchDevice.InTesting ||
                   dataContext.TouchDevice.IsInProductionMode)
                {
                    Support.ShowMessageBox("Please wait while the device is running the test.");
                    return;
                }

                dataContext.ShowProductionWindow(false);
            }
        }

        /// <summary>
        /// Only InTesting blocks this window, so it can be toggled while production mode is active.
        /// Opening it calls PowerOnChip(false) and closing it calls PowerOnChip(true).
        /// </summary>
        private void ProductionTest_Click(object sender, ExecuteRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                if (dataContext.TouchDevice.InTesting)
                {
                    ProductionTestButton.IsChecked = true;
                    Support.ShowMessageBox("Please wait while the device is running the test.");
                    return;
                }

                dataContext.IsToggleWindowOpen = dataContext.ShowProductionTestWindow();
                if (!dataContext.IsToggleWindowOpen)
                {
                    DeviceTab.IsEnabled = true;
                    WizardTab.IsEnabled = true;
                    dataContext.TouchDevice.PowerOnChip(true);
                    SetEnableBinding(ProductionTestButton);
                    ProductionTestButton.IsChecked = false;
                }
                else
                {
                    dataContext.ToggleWindowID = ToggleWindowID.ProductionTestWindow;
                    DeviceTab.IsEnabled = false;
                    WizardTab.IsEnabled = false;
                    dataContext.TouchDevice.PowerOnChip(false);
                    ProductionTestButton.IsEnabled = true;
                    ProductionTestButton.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// Same shape as ProductionTest_Click: only InTesting blocks it, and PowerOnChip is called
        /// with false on open and with true on close.
        /// </summary>
        private void CollectPanelData_Click(object sender, ExecuteRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                if (dataContext.TouchDevice.InTesting)
                {
                    CollectPanelDataButton.IsChecked = true;
                    Support.ShowMessageBox("Please wait while the device is running the test.");
                    return;
                }

                dataContext.IsToggleWindowOpen = dataContext.ShowDataCollectionWindow();
                if (!dataContext.IsToggleWindowOpen)
                {
                    DeviceTab.IsEnabled = true;
                    WizardTab.IsEnabled = true;
                    dataContext.TouchDevice.PowerOnChip(true);
                    SetEnableBinding(CollectPanelDataButton);
                    CollectPanelDataButton.IsChecked = false;                   
                }
                else
                {
                    dataContext.ToggleWindowID = ToggleWindowID.DataCollectionWindow;
                    DeviceTab.IsEnabled = false;
                    WizardTab.IsEnabled = false;
                    dataContext.TouchDevice.PowerOnChip(false);
                    CollectPanelDataButton.IsEnabled = true;
                    CollectPanelDataButton.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// Panel tools have no busy check and disable all three other tabs, PanelTab included,
        /// while their window is open.
        /// </summary>
        private void AnalysisPanelData_Click(object sender, ExecuteRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                dataContext.IsToggleWindowOpen = dataContext.ShowPanelAnalysisWindow();
                if (!dataContext.IsToggleWindowOpen)
                {
                    PanelTab.IsEnabled = true;
                    DeviceTab.IsEnabled = true;
                    WizardTab.IsEnabled = true;
                    SetEnableBinding(AnalysisPanelDataButton);
                    AnalysisPanelDataButton.IsChecked = false;
                }
                else
                {
                    dataContext.ToggleWindowID = ToggleWindowID.GoldenPanelSynthesisWindow;
                    PanelTab.IsEnabled = false;
                    DeviceTab.IsEnabled = false;
                    WizardTab.IsEnabled = false;
                    AnalysisPanelDataButton.IsEnabled = true;
                    AnalysisPanelDataButton.IsChecked = true;
                }
            }  
        }

        /// <summary>
        /// Same handling as AnalysisPanelData_Click, for the test step sequence window.
        /// </summary>
        private void TestStepSeq_Click(object sender, ExecuteRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                dataContext.IsToggleWindowOpen = dataContext.ShowTestStepSeqWindow();
                if (!dataContext.IsToggleWindowOpen)
                {
                    PanelTab.IsEnabled = true;
                    DeviceTab.IsEnabled = true;
                    WizardTab.IsEnabled = true;
                    SetEnableBinding(StepSeqButton);
                    StepSeqButton.IsChecked = false;
                }
                else
                {
                    dataContext.ToggleWindowID = ToggleWindowID.ProductionStepSetupWindow;
                    PanelTab.IsEnabled = false;
                    DeviceTab.IsEnabled = false;
                    WizardTab.IsEnabled = false;
                    StepSeqButton.IsEnabled = true;
                    StepSeqButton.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// Starts the wizard at page 0 with IsInWizardMode set. The three non-wizard tabs and the
        /// Wizard button are disabled, Back is off and Next is on. If the setup wizard window does
        /// not open, the tabs are enabled again but Back and Next both stay disabled.
        /// </summary>
        private void WizardStart_Click(object sender, ExecuteRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                dataContext.IsToggleWindowOpen = dataContext.ShowSetupWizardWindow();
                if (!dataContext.IsToggleWindowOpen)
                {
                    PanelTab.IsEnabled = true;
                    DeviceTab.IsEnabled = true;
                    TestTab.IsEnabled = true;
                    BackButton.IsEnabled = false;
                    NextButton.IsEnabled = false;
                }
                else
                {
                    dataContext.TouchDevice.WizardPageIndex = 0;
                    dataContext.TouchDevice.IsInWizardMode = true;
                    PanelTab.IsEnabled = false;
                    DeviceTab.IsEnabled = false;
                    TestTab.IsEnabled = false;
                    BackButton.IsEnabled = false;
                    NextButton.IsEnabled = true;
                    WizardButton.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Moves one page back. The Show call for the previous page is made first, and only if it
        /// returns true is the Show call for the page being left made again and the index
        /// decremented, so a false result keeps the wizard where it is. Page numbers follow the
        /// order listed in WizardFinish_Click.
        /// </summary>
        private void WizardBack_Click(object sender, ExecuteRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                if (dataContext.TouchDevice.InTesting)
                {
                    Support.ShowMessageBox("Please wait while the device is running the test.");
                    return;
                }

                switch(dataContext.TouchDevice.WizardPageIndex)
                {
                    case 1:
                        if (!dataContext.ShowSetupWizardWindow())
                        {
                            break;
                        }
                        dataContext.ShowSensorSetupWindow();
                        // Hides the touch graphics window, as Next does on the step between pages
                        // 0 and 1, and disables Back because page 0 is the first page.
                        dataContext.HideTouchGraphicsWindow();
                        dataContext.TouchDevice.WizardPageIndex--;
                        BackButton.IsEnabled = false;
                        break;

                    case 2:
                        if (!dataContext.ShowSensorSetupWindow())
                        {
                            break;
                        }
                        dataContext.ShowLcdTuningWindow();
                        dataContext.TouchDevice.WizardPageIndex--;
                        break;

                    case 3:
                        if (dataContext.TouchDevice.AlravikProject != null &&
                            Support.IsALRAVIKFile(dataContext.TouchDevice.AlravikProject.FileName))
                        {
                            if (!dataContext.ShowSensorSetupWindow())
                            {
                                break;
                            }
                            dataContext.ShowNoiseScanWindow();
                            // Mirror of the ALRAVIK skip in Next: from noise scan straight back to
                            // sensor setup, two pages at once.
                            dataContext.TouchDevice.WizardPageIndex-= 2;
                        }
                        else
                        {
                            if (!dataContext.ShowLcdTuningWindow())
                            {
                                break;
                            }
                            dataContext.ShowNoiseScanWindow();
                            dataContext.TouchDevice.WizardPageIndex--;
                        }
                        break;

                    case 4:
                        if (!dataContext.ShowNoiseScanWindow())
                        {
                            break;
                        }
                        dataContext.ShowSensorTuningWindow();
                        dataContext.ShowTouchGraphicsControl();
                        dataContext.TouchDevice.WizardPageIndex--;
                        break;

                    case 5:
                        if (!dataContext.ShowSensorTuningWindow())
                        {
                            break;
                        }
                        dataContext.ShowGainScanWindow();
                        dataContext.TouchDevice.WizardPageIndex--;
                        break;

                    case 6:
                        if (!dataContext.ShowGainScanWindow())
                        {
                            break;
                        }
                        dataContext.ShowTestStepSeqWindow();
                        dataContext.TouchDevice.WizardPageIndex--;
                        break;

                    case 7:
                        if (!dataContext.ShowTestStepSeqWindow())
                        {
                            break;
                        }
                        // Leaving data collection (page 7) for page 6 collapses the four wizard
                        // groups, which are visible only on page 7, and calls PowerOnChip(true).
                        dataContext.ShowDataCollectionWindow();
                        WizardModeGroup.Visibility = Visibility.Collapsed;
                        WizardSpeedGroup.Visibility = Visibility.Collapsed;
                        WizardViewingGroup.Visibility = Visibility.Collapsed;
                        WizardToolGroup.Visibility = Visibility.Collapsed;
                        dataContext.TouchDevice.PowerOnChip(true);
                        dataContext.TouchDevice.WizardPageIndex--;
                        break;

                    case 8:
                        // ShowTouchGraphicsControl runs before the guard, so it happens even when
                        // the data collection window does not open. On success, returning to page
                        // 7 makes the wizard groups visible again.
                        dataContext.ShowTouchGraphicsControl();
                        if (!dataContext.ShowDataCollectionWindow())
                        {
                            break;
                        }
                        dataContext.ShowPanelAnalysisWindow();
                        dataContext.TouchDevice.WizardPageIndex--;
                        WizardModeGroup.Visibility = Visibility.Visible;
                        WizardSpeedGroup.Visibility = Visibility.Visible;
                        WizardViewingGroup.Visibility = Visibility.Visible;
                        WizardToolGroup.Visibility = Visibility.Visible;
                        break;

                    case 9:
                        if (!dataContext.ShowPanelAnalysisWindow())
                        {
                            break;
                        }
                        dataContext.ShowNoiseTestWindow();
                        // Going back from noise test to panel analysis calls PowerOnChip(false),
                        // the reverse of Next's case 8, which calls PowerOnChip(true).
                        dataContext.TouchDevice.PowerOnChip(false);
                        dataContext.TouchDevice.WizardPageIndex--;
                        break;

                    case 10:
                        if (!dataContext.ShowNoiseTestWindow())
                        {
                            break;
                        }
                        dataContext.ShowOpenShortsTestWindow();
                        dataContext.TouchDevice.WizardPageIndex--;
                        break;

                    case 11:
                        if (!dataContext.ShowOpenShortsTestWindow())
                        {
                            break;
                        }
                        dataContext.ShowPixelTestWindow();
                        dataContext.TouchDevice.WizardPageIndex--;
                        break;

                    case 12:
                        if (!dataContext.ShowPixelTestWindow())
                        {
                            break;
                        }
                        dataContext.ShowSensitivityTestWindow();
                        dataContext.TouchDevice.WizardPageIndex--;
                        // Leaving page 12, the last page, enables Next again, which Next's case 11
                        // disabled on arrival.
                        NextButton.IsEnabled = true;
                        break;

                    // Indexes without a case only step the index down by one, with no window
                    // calls.
                    default:
                        dataContext.TouchDevice.WizardPageIndex--;
                        break;
                }
            }
        }

        /// <summary>
        /// Moves one page forward by the same rule as WizardBack_Click: the Show call for the next
        /// page must return true before the Show call for the current page is made again and the
        /// index incremented.
        /// </summary>
        private void WizardNext_Click(object sender, ExecuteRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                if (dataContext.TouchDevice.InTesting)
                {
                    Support.ShowMessageBox("Please wait while the device is running the test.");
                    return;
                }

                switch (dataContext.TouchDevice.WizardPageIndex)
                {
                    case 0:
                        if (!dataContext.ShowSensorSetupWindow())
                        {
                            break;
                        }
                        // Enables Back now that the wizard has left its first page.
                        dataContext.ShowSetupWizardWindow();
                        dataContext.HideTouchGraphicsWindow();
                        dataContext.TouchDevice.WizardPageIndex++;
                        BackButton.IsEnabled = true;
                        break;

                    case 1:
                        // Projects whose file is an ALRAVIK file skip LCD tuning. The index jumps from
                        // 1 to 3 here, and Back's case 3 jumps from 3 to 1 to match.
                        if (dataContext.TouchDevice.AlravikProject != null &&
                            Support.IsALRAVIKFile(dataContext.TouchDevice.AlravikProject.FileName))
                        {
                            if (!dataContext.ShowNoiseScanWindow())
                            {
                                break;
                            }
                            dataContext.ShowSensorSetupWindow();
                            dataContext.TouchDevice.WizardPageIndex += 2;
                        }
                        else
                        {
                            if (!dataContext.ShowLcdTuningWindow())
                            {
                                break;
                            }
                            dataContext.ShowSensorSetupWindow();
                            dataContext.TouchDevice.WizardPageIndex++;
                        }
                        break;

                    case 2:
                        if (!dataContext.ShowNoiseScanWindow())
                        {
                            break;
                        }

                        dataContext.ShowLcdTuningWindow();
                        dataContext.ShowTouchGraphicsControl();
                        dataContext.TouchDevice.WizardPageIndex++;
                        break;

                    case 3:
                        if (!dataContext.ShowSensorTuningWindow())
                        {
                            break;
                        }
                        dataContext.ShowNoiseScanWindow();
                        dataContext.ShowTouchGraphicsControl();
                        dataContext.TouchDevice.WizardPageIndex++;
                        break;

                    case 4:
                        if (!dataContext.ShowGainScanWindow())
                        {
                            break;
                        }
                        dataContext.ShowSensorTuningWindow();
                        dataContext.ShowTouchGraphicsControl();
                        dataContext.TouchDevice.WizardPageIndex++;
                        break;

                    case 5:
                        if (!dataContext.ShowTestStepSeqWindow())
                        {
                            break;
                        }
                        dataContext.ShowGainScanWindow();
                        dataContext.TouchDevice.WizardPageIndex++;
                        break;

                    case 6:
                        // Here the test step call comes before the guard, so it runs even when the
                        // data collection window does not open. On success PowerOnChip(false) is
                        // called and the four wizard groups, used only on page 7, become visible.
                        dataContext.ShowTestStepSeqWindow();
                        if (!dataContext.ShowDataCollectionWindow())
                        {
                            break;
                        }
                        dataContext.TouchDevice.PowerOnChip(false);
                        WizardModeGroup.Visibility = Visibility.Visible;
                        WizardSpeedGroup.Visibility = Visibility.Visible;
                        WizardViewingGroup.Visibility = Visibility.Visible;
                        WizardToolGroup.Visibility = Visibility.Visible;
                        dataContext.TouchDevice.WizardPageIndex++;
                        break;

                    case 7:
                        // Going from data collection to panel analysis shows touch graphics and
                        // collapses the four wizard groups. The chip power call stays as page 7
                        // left it until case 8 calls PowerOnChip(true).
                        if (!dataContext.ShowPanelAnalysisWindow())
                        {
                            break;
                        }
                        dataContext.ShowDataCollectionWindow();
                        dataContext.ShowTouchGraphicsControl();
                        WizardModeGroup.Visibility = Visibility.Collapsed;
                        WizardSpeedGroup.Visibility = Visibility.Collapsed;
                        WizardViewingGroup.Visibility = Visibility.Collapsed;
                        WizardToolGroup.Visibility = Visibility.Collapsed;
                        dataContext.TouchDevice.WizardPageIndex++;
                        break;

                    case 8:
                        if (!dataContext.ShowNoiseTestWindow())
                        {
                            break;
                        }
                        dataContext.ShowPanelAnalysisWindow();
                        dataContext.TouchDevice.PowerOnChip(true);
                        dataContext.TouchDevice.WizardPageIndex++;
                        break;

                    case 9:
                        if (!dataContext.ShowOpenShortsTestWindow())
                        {
                            break;
                        }
                        dataContext.ShowNoiseTestWindow();
                        dataContext.TouchDevice.WizardPageIndex++;
                        break;

                    case 10:
                        if (!dataContext.ShowPixelTestWindow())
                        {
                            break;
                        }
                        dataContext.ShowOpenShortsTestWindow();
                        dataContext.TouchDevice.WizardPageIndex++;
                        break;

                    case 11:
                        if (!dataContext.ShowSensitivityTestWindow())
                        {
                            break;
                        }
                        dataContext.ShowPixelTestWindow();
                        dataContext.TouchDevice.WizardPageIndex++;
                        // Arriving on page 12, the last page, disables Next.
                        NextButton.IsEnabled = false;
                        break;

                    // Indexes without a case only step the index up by one, with no window calls.
                    default:
                        dataContext.TouchDevice.WizardPageIndex++;
                        break;
                }
            }
        }

        /// <summary>
        /// Ends the wizard from any page. The Show call for the current page is made once more;
        /// then the wizard groups are collapsed, the tabs and Wizard button are enabled,
        /// IsToggleWindowOpen is cleared, the command window is hidden and touch graphics are
        /// shown.
        /// </summary>
        private void WizardFinish_Click(object sender, ExecuteRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                if (dataContext.TouchDevice.InTesting)
                {
                    Support.ShowMessageBox("Please wait while the device is running the test.");
                    return;
                }

                // Page order used throughout the wizard: 0 setup wizard, 1 sensor setup, 2 Lcd
                // tuning, 3 noise scan, 4 sensor tuning, 5 gain scan, 6 test steps, 7 data
                // collection, 8 panel analysis, 9 noise test, 10 open/shorts, 11 pixel test, 12
                // sensitivity test.
                switch (dataContext.TouchDevice.WizardPageIndex)
                {
                    case 0:
                        dataContext.ShowSetupWizardWindow();
                        break;

                    case 1:
                        dataContext.ShowSensorSetupWindow();
                        break;

                    case 2:
                        dataContext.ShowLcdTuningWindow();
                        break;

                    case 3:
                        dataContext.ShowNoiseScanWindow();
                        break;

                    case 4:
                        dataContext.ShowSensorTuningWindow();
                        break;

                    case 5:
                        dataContext.ShowGainScanWindow();
                        break;

                    case 6:
                        dataContext.ShowTestStepSeqWindow();
                        break;

                    case 7:
                        dataContext.ShowDataCollectionWindow();
                        dataContext.TouchDevice.PowerOnChip(true);
                        break;

                    case 8:
                        dataContext.ShowPanelAnalysisWindow();
                        dataContext.TouchDevice.PowerOnChip(true);
                        break;

                    case 9:
                        dataContext.ShowNoiseTestWindow();
                        break;

                    case 10:
                        dataContext.ShowOpenShortsTestWindow();
                        break;

                    case 11:
                        dataContext.ShowPixelTestWindow();
                        break;

                    case 12:
                        dataContext.ShowSensitivityTestWindow();
                        break;
                }
                WizardModeGroup.Visibility = Visibility.Collapsed;
                WizardSpeedGroup.Visibility = Visibility.Collapsed;
                WizardViewingGroup.Visibility = Visibility.Collapsed;
                WizardToolGroup.Visibility = Visibility.Collapsed;
                PanelTab.IsEnabled = true;
                DeviceTab.IsEnabled = true;
                TestTab.IsEnabled = true;
                WizardButton.IsEnabled = true;
                dataContext.IsToggleWindowOpen = false;
                dataContext.HideCmdWindow();
                dataContext.ShowTouchGraphicsControl();

                // Pages 7 and 8 already called PowerOnChip(true) in the switch; every other page
                // gets PowerOnChip(false) followed by PowerOnChip(true). This test reads
                // WizardPageIndex, so it must come before the index is reset to 0 below.
                if (dataContext.TouchDevice.WizardPageIndex != 8 && 
                    dataContext.TouchDevice.WizardPageIndex != 7)
                {
                        dataContext.TouchDevice.PowerOnChip(false);
                        dataContext.TouchDevice.PowerOnChip(true);
                }

                dataContext.TouchDevice.WizardPageIndex = 0;
                dataContext.TouchDevice.IsInWizardMode = false;
            }
        }

        /// <summary>
        /// Closing the window raises Closing, so the unsaved-changes prompt and the device
        /// shutdown steps still run, and answering No keeps the application open.
        /// </summary>
        private void AppExitBtn_Click(object sender, ExecuteRoutedEventArgs e)
        {
            Close();
            // IsVisible is still true when Closing was cancelled, so Shutdown runs only after the
            // close has gone through.
            if (!IsVisible)
            {
                Application.Current.Shutdown();
            }
        }

        #region File Commands

        private void OnOpenExecute(object sender, ExecutedRoutedEventArgs e)
        {         
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                // Recent-list entries pass their DocumentReference as the command parameter. Any
                // other source passes null to OpenAlravikFile. Whatever project is loaded afterwards
                // is recorded in the recent list.
                if (e.Parameter is IDocumentReference)
                {
                    DocumentReference fileReference = e.Parameter as DocumentReference;
                    dataContext.OpenAlravikFile(fileReference.Location.OriginalString);
                }
                else
                {
                    dataContext.OpenAlravikFile(null);
                }

                if (dataContext.TouchDevice.AlravikProject != null)
                {
                    AddRecentDocument(dataContext.TouchDevice.AlravikProject.FileName);
                }
            }
        }

        /// <summary>
        /// Open is disabled in production mode or while testing. When DataContext is not a
        /// MainViewModel, CanExecute keeps its default of false.
        /// </summary>
        private void CanOpen(object sender, CanExecuteRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                e.CanExecute = !dataContext.TouchDevice.IsInProductionMode &&
                               !dataContext.TouchDevice.InTesting;
            }
        }

        /// <summary>
        /// Refused while the device is busy. Otherwise ImportLicense returns a nullable bool: false
        /// reports failure, true reports success and asks for a restart, and null shows no message.
        /// </summary>
        private void License_Click(object sender, ExecuteRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                if (dataContext.TouchDevice.InTesting ||
                   dataContext.TouchDevice.IsInProductionMode)
                {
                    Support.ShowMessageBox("Please wait while the device is running the test.");
                    return;
                }

                bool? bResult = dataContext.TouchDevice.CurrentUser.ImportLicense();
                if(bResult == false)
                {
                    MessageBox.Show("Import license failed!", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                else if(bResult == true)
                {
                    MessageBox.Show("Import license succeeded! Please restart tormeVan Studio to make the license effective.", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
        }

        /// <summary>
        /// Creates a new project through the view model. Unlike Open and Save As, it does not touch
        /// the recent-document list.
        /// </summary>
        private void OnNewExecute(object sender, ExecutedRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                dataContext.NewAlravikFile();
            }
        }

        /// <summary>
        /// New is disabled for devices on protocol version SDTTP1 or SDTTP2, and while a test or
        /// production mode is running.
        /// </summary>
        private void CanNew(object sender, CanExecuteRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                if (dataContext.TouchDevice.ProtocolVersion == ProtocolVersion.SDTTP1 ||
                    dataContext.TouchDevice.ProtocolVersion == ProtocolVersion.SDTTP2 ||
                    dataContext.TouchDevice.InTesting ||
                    dataContext.TouchDevice.IsInProductionMode)
                {
                    e.CanExecute = false;
                }
                else
                {
                    e.CanExecute = !dataContext.TouchDevice.IsInProductionMode;
                }
            }
        }

        /// <summary>
        /// Plain Save passes false and, unlike Save As, leaves the recent-document list unchanged.
        /// </summary>
        private void OnSaveExecute(object sender, ExecutedRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                dataContext.SaveAlravikFile(false);
            }
        }

        /// <summary>
        /// Whether Save is available, like Save As below, is decided entirely by the view model.
        /// </summary>
        private void CanSave(object sender, CanExecuteRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                e.CanExecute = dataContext.CanSaveAlravikFile();
            }
        }

        /// <summary>
        /// After Save As, the project's current file name, which may be new, is added to the recent
        /// list or has its entry refreshed.
        /// </summary>
        private void OnSaveAsExecute(object sender, ExecutedRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                dataContext.SaveAsAlravikFile();

                if (dataContext.TouchDevice.AlravikProject != null)
                {
                    AddRecentDocument(dataContext.TouchDevice.AlravikProject.FileName);
                }
            }
        }

        private void CanSaveAs(object sender, CanExecuteRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                e.CanExecute = dataContext.CanSaveAsAlravikFile();
            }
        }
        
        /// <summary>
        /// Closes the project through the view model; its entry stays in the recent list.
        /// </summary>
        private void OnCloseExecute(object sender, ExecutedRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                dataContext.CloseAlravikFile();
            }
        }

        /// <summary>
        /// Whether Close is available comes from the view model's CanCloseAlravikFile.
        /// </summary>
        private void CanClose(object sender, CanExecuteRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                e.CanExecute = dataContext.CanCloseAlravikFile();
            }
        }

        /// <summary>
        /// Uses the same rule as CanClose, so Edit is available exactly when the project can be
        /// closed.
        /// </summary>
        private void CanEdit(object sender, CanExecuteRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                e.CanExecute = dataContext.CanCloseAlravikFile();
            }
        }

        /// <summary>
        /// The Properties command opens the options window; CanProperties keeps it disabled while
        /// testing or in production mode.
        /// </summary>
        private void OnPropertiesExecute(object sender, ExecutedRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                dataContext.ShowOptionWindow();
            }
        }

        /// <summary>
        /// Unlike the other Can handlers, the case with no view model sets false explicitly, which
        /// matches the default.
        /// </summary>
        private void CanProperties(object sender, CanExecuteRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                e.CanExecute = !dataContext.TouchDevice.InTesting &&
                               !dataContext.TouchDevice.IsInProductionMode;
            }
            else
            {
                e.CanExecute = false;
            }
        }
        #endregion

        /// <summary>
        /// Adds the path to the recent-document list, or, if an entry with an equal Uri already
        /// exists, only refreshes that entry's description with the current local time. It then
        /// marks the document opened and writes the whole list to isolated storage at once. Any
        /// failure, such as a path the Uri constructor rejects, is logged and the list keeps
        /// whatever changes were already made.
        /// </summary>
        private void AddRecentDocument(string filePath)
        {
            try
            {
                bool bchanged = false;
                Uri location = new Uri(filePath);
                int i;
                for (i = 0; i < BackStageView.RecentDocManager.Documents.Count; i++)
                {
                    // Entries are matched by Uri value equality rather than by reference, so a
                    // file opened again updates its existing entry instead of adding a duplicate.
                    if (BackStageView.RecentDocManager.Documents[i].Location == location)
                    {
                        // The description reads "Last opened: " followed by DateTime.Now in the
                        // current culture's default format.
                        BackStageView.RecentDocManager.Documents[i].Description = string.Format("Last opened: {0}", DateTime.Now.ToString());
                        bchanged = true;
                        break;
                    }
                }

                if (!bchanged)
                {
                    var reference = new DocumentReference(location);
                    reference.ImageSourceLarge = new BitmapImage(new Uri("/Images/TalvoTo.png", UriKind.RelativeOrAbsolute));
                    reference.Description = string.Format("Last opened: {0}", DateTime.Now.ToString());
                    BackStageView.RecentDocManager.Documents.Add(reference);
                }

                // The document manager is notified for both new and existing entries, and the list
                // is saved straight away rather than only when the window closes.
                BackStageView.RecentDocManager.NotifyDocumentOpened(location);
                SaveRecentDocumentList();
            }
            catch (Exception exp)
            {
                Logger.AddError("Add recent document failed: {0}", exp.Message);
            }
        }

        /// <summary>
        /// Serializes the recent-document manager and writes it to the RecentAlravikProjects file
        /// in the per-user, per-domain isolated store. FileMode.Create truncates any earlier copy,
        /// so the file holds only the latest list. There is no catch here: failures reach the
        /// caller, and when the caller is AddRecentDocument they end in its handler.
        /// </summary>
        private void SaveRecentDocumentList()
        {
            using (IsolatedStorageFile isolatedStorage = IsolatedStorageFile.GetUserStoreForDomain())
            {
                using (IsolatedStorageFileStream fileStream = new IsolatedStorageFileStream("RecentAlravikProjects", FileMode.Create, isolatedStorage))
                {
                    using (StreamWriter streamWriter = new StreamWriter(fileStream))
                    {                                               
                        var xml = BackStageView.RecentDocManager.Serialize();
                        streamWriter.Write(xml);                        
                    } // EO StreamWriter
                } // EO isolatedStorageFileStream
            } // EO IsolatedStorageFile
        }

        /// <summary>
        /// Loads the RecentAlravikProjects file written by SaveRecentDocumentList, picks the newest
        /// entry as _lastOpenedALRAVIK, and removes entries whose files are gone.
        /// RibbonWindow_Loaded calls it before the auto-open check.
        /// </summary>
        private void InitDocumentManager()
        {
            using (IsolatedStorageFile isolatedStorage = IsolatedStorageFile.GetUserStoreForDomain())
            {                
                // The file name is used as the search pattern, so the array is non-empty only if
                // the file exists. On a first run nothing is loaded and _lastOpenedALRAVIK stays
                // empty.
                string[] files = isolatedStorage.GetFileNames("RecentAlravikProjects");
                if (files.Length > 0)
                {
                    using (IsolatedStorageFileStream fileStream = new IsolatedStorageFileStream("RecentAlravikProjects", FileMode.Open, isolatedStorage))
                    {                                            
                        using (StreamReader streamReader = new StreamReader(fileStream))
                        {
                            try
                            {
                                BackStageView.RecentDocManager.Deserialize(streamReader.ReadToEnd());
                            }
                            catch (Exception exp)
                            {
                                Logger.AddError("Parse recent document failed: {0}", exp.Message);
                                // A parse failure returns early. _lastOpenedALRAVIK stays empty and
                                // missing files are not pruned.
                                return;
                            }
                        } // EO StreamReader
                    } // EO isolatedStorageFileStream

                    // The sort works on a copy, so the manager's own order is left alone.
                    // Ascending LastOpenedDateTime puts the newest entry last: for entries opened
                    // at 09:00 and 11:00, the 11:00 path is chosen.
                    List<IDocumentReference> tmpList = BackStageView.RecentDocManager.Documents.ToList();
                    tmpList.Sort((f1, f2) =>
                    {
                        return DateTime.Compare(f1.LastOpenedDateTime, f2.LastOpenedDateTime);
                    });

                    // An empty list after deserializing leaves _lastOpenedALRAVIK empty, and the
                    // removal loop below then has nothing to visit.
                    if (tmpList.Count > 0)
                    {
                        _lastOpenedALRAVIK = tmpList[tmpList.Count - 1].Location.OriginalString;
                    }
                    // Walking backwards keeps RemoveAt from shifting entries not yet visited. If
                    // the newest file no longer exists, _lastOpenedALRAVIK is cleared rather than
                    // falling back to an older entry, so nothing is auto-opened.
                    for (int i = BackStageView.RecentDocManager.Documents.Count - 1; i >= 0; i--)
                    {
                        IDocumentReference doc = BackStageView.RecentDocManager.Documents[i];
                        if (!File.Exists(doc.Location.OriginalString))
                        {
                            if (_lastOpenedALRAVIK == doc.Location.OriginalString)
                            {
                                _lastOpenedALRAVIK = string.Empty;
                            }
                            BackStageView.RecentDocManager.Documents.RemoveAt(i);
                        }
                    }
                }
            } // EO IsolatedStorageFile
        }

        /// <summary>
        /// A change of encryption level reloads the device only when it is ready; otherwise the
        /// selection changes with no device call.
        /// </summary>
        private void EncryptionLevelChoice_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if(dataContext != null && dataContext.TouchDevice.IsDeviceReady)
            {
                dataContext.TouchDevice.ReloadDevice();
            }
        }

        /// <summary>
        /// While the device is a data bridge that is not playing, PageUp moves the frame slider one
        /// frame back and PageDown one frame forward, and the key is marked handled without
        /// reaching the view model. All other keys, and these two during playback, go to the view
        /// model's OnKeyDown, whose return value sets Handled.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                if (dataContext.TouchDevice.IsDataBridge &&
                    !dataContext.TouchDevice.IsDataBridgeRunning)
                {
                    if (e.Key == Key.PageUp)
                    {
                        e.Handled = true;  
                        Backward_Click(this, null);
                        return;
                    }
                    else if (e.Key == Key.PageDown)
                    {
                        e.Handled = true;  
                        Forward_Click(this, null);
                        return;
                    }
                }
                e.Handled = dataContext.OnKeyDown(e.Key);                
            }
        }

        /// <summary>
        /// Clears the drawing before playback starts. The speed passed to PlayDataFile is the
        /// selected index plus one, so the first item gives 1 and the third gives 3; with no
        /// selection the index is -1 and 0 is passed.
        /// </summary>
        private void PlayDataBridge_Click(object sender, ExecuteRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                dataContext.ClearDrawingCmd.Execute(null);
                dataContext.TouchDevice.PlayDataFile((uint)(SpeedSelection.SelectedIndex + 1));
            }
        }

        /// <summary>
        /// Stops playback of the data file; the frame slider position is not reset here.
        /// </summary>
        private void StopDataBridge_Click(object sender, ExecuteRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null)
            {
                dataContext.TouchDevice.StopPlayDataFile();
            }
        }

        /// <summary>
        /// Moves the frame slider down by one and never below 0, so at 0 nothing changes. It does
        /// nothing without a MainViewModel.
        /// </summary>
        private void Backward_Click(object sender, ExecuteRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null && 
                FrameSlider.Value > 0)
            {
                FrameSlider.Value = FrameSlider.Value - 1;
            }
        }

        /// <summary>
        /// Moves the frame slider up by one and stops at MaxFrameIndexInDataFile: with a maximum of
        /// 99, a value of 99 stays put while 98 becomes 99.
        /// </summary>
        private void Forward_Click(object sender, ExecuteRoutedEventArgs e)
        {
            MainViewModel dataContext = DataContext as MainViewModel;
            if (dataContext != null &&
                FrameSlider.Value < dataContext.TouchDevice.MaxFrameIndexInDataFile)
            {
                FrameSlider.Value = FrameSlider.Value + 1;
            }
        }

    }
}
