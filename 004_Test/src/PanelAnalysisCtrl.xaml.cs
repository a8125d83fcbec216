/*
 * Hosts the golden panel synthesis panel, which loads folders of golden panel samples, lets the
 * user pick which samples feed the drive, sense and pixel uniformity matrices, and writes those
 * matrices into the open AlravikProject. The control owns a PanelAnalysisViewModel that does the
 * computation, and it relays results outward through three events: FrameReceived carries a
 * sample's raw frame, FilesChanged carries the recomputed distributions, and OpenFileEvent asks
 * listeners to open a configuration file. HookFrameEvent must run before the other handlers,
 * because they all read TouchDevice, and RestoreFrameEvent undoes the hook. The enabled state of
 * the three Save buttons follows data events from the view model, and it also drives IsDirty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using ActiproSoftware.Windows.Controls.Ribbon.Controls.Primitives;
using ActiproSoftware.Windows.Controls.Ribbon.Controls;
using System.Windows.Forms;
using Shared;

namespace Test
{
    /// <summary>
    /// Interaction logic for PanelAnalysisCtrl.xaml
    /// </summary>
    public partial class PanelAnalysisCtrl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Created once in the constructor and also used as the DataContext, so XAML bindings and
        /// code-behind share the same instance.
        /// </summary>
        private PanelAnalysisViewModel _viewModel;
        /// <summary>
        /// Passed by ref to TouchDevice in HookFrameEvent and RestoreFrameEvent, so the device can
        /// attach to or detach from this delegate field directly. ProcessSelection also raises it
        /// with a stored sample frame.
        /// </summary>
        public event EventHandler<FrameEventArg> FrameReceived;
        /// <summary>
        /// Raised with an empty argument when the user asks to open a configuration file. The
        /// handler runs synchronously, and the caller inspects AlravikProject afterwards.
        /// </summary>
        public event EventHandler<OpenFilesEventArg> OpenFileEvent;
        /// <summary>
        /// Carries the per-sample distributions and standard deviations for drive, sense and pixel.
        /// The arrays are null and the deviations are 0.0 whenever the data has been reset.
        /// </summary>
        public event EventHandler<FilesChangedEventArg> FilesChanged;

        /// <summary>
        /// Starts with every Save button disabled. DataChangedHandler enables each one only after
        /// the view model reports matching data.
        /// </summary>
        public PanelAnalysisCtrl()
        {
            InitializeComponent();

            SaveDriveButton.IsEnabled = false;
            SaveSenseButton.IsEnabled = false;
            SavePixelButton.IsEnabled = false;

            _viewModel = new PanelAnalysisViewModel();
            // The handler is attached before DataContext is assigned, so data events raised while
            // bindings settle still reach the Save buttons.
            _viewModel.DataChangedEvent += DataChangedHandler;
            DataContext = _viewModel;
        }


        /// <summary>
        /// Maintained by SetDirtyFlag as true while at least one matrix is generated but unsaved.
        /// Outside code may also set it.
        /// </summary>
        public bool IsDirty { get; set; }

        /// <summary>
        /// Assigned by HookFrameEvent. Most handlers dereference it without a null check, so they
        /// depend on the hook having run first.
        /// </summary>
        public TouchController.Device TouchDevice { get; set; }

        /// <summary>
        /// Maps view model data events to the Save buttons. Drive, Sense or Pixel means that matrix
        /// can be saved, NoDrive, NoSense or NoPixel means it is gone; None disables all three
        /// together.
        /// </summary>
        private void DataChangedHandler(object sender, PanelAnalysisEventArg e)
        {
            switch (e.ID)
            {
                case PanelAnalysisDataID.Drive:
                    SaveDriveButton.IsEnabled = true;
                    break;

                case PanelAnalysisDataID.Sense:
                    SaveSenseButton.IsEnabled = true;
                    break;

                case PanelAnalysisDataID.Pixel:
                    SavePixelButton.IsEnabled = true;
                    break;

                case PanelAnalysisDataID.NoDrive:
                    SaveDriveButton.IsEnabled = false;
                    break;

                case PanelAnalysisDataID.NoSense:
                    SaveSenseButton.IsEnabled = false;
                    break;

                case PanelAnalysisDataID.NoPixel:
                    SavePixelButton.IsEnabled = false;
                    break;

                case PanelAnalysisDataID.None:
                    SaveDriveButton.IsEnabled = false;
                    SaveSenseButton.IsEnabled = false;
                    SavePixelButton.IsEnabled = false;
                    break;
            }

            // The dirty flag is recomputed from the final button states, so one event such as None
            // can clear it in a single step.
            SetDirtyFlag();
        }

        /// <summary>
        /// Sets IsDirty to true when any Save button is enabled. For example, if only Pixel was
        /// enabled and the user saves it, all three are disabled and IsDirty becomes false.
        /// </summary>
        private void SetDirtyFlag()
        {
            if (SaveDriveButton.IsEnabled == false &&
                SaveSenseButton.IsEnabled == false &&
                SavePixelButton.IsEnabled == false)
            {
                this.IsDirty = false;
                return;
            }

            this.IsDirty = true;
        }

        //
        // Frame event hook/restore
        //
        public void HookFrameEvent(TouchController.Device touchDevice)
        {
            // The device is stored before hooking, because later handlers and SetupViewModel all
            // go through this property.
            this.TouchDevice = touchDevice;
            this.TouchDevice.HookFrameEvent(ref FrameReceived);

            // In wizard mode the Exit button is hidden rather than collapsed, so the layout keeps
            // its space.
            if (TouchDevice.IsInWizardMode)
                ExitButton.Visibility = Visibility.Hidden;
            else
                ExitButton.Visibility = Visibility.Visible;

            // If a configuration file has opened, we can setup the protocol.
            if (this.TouchDevice.AlravikProject != null)
            {
                // With a project loaded, SetupViewModel assigns the device, subscribes to
                // ignore-matrix changes and rebuilds the protocol, then returns early.
                SetupViewModel();
                return;
            }

            // Without a project, the view model still needs the device, but no protocol is chosen
            // and no ignore-matrix subscription is made.
            _viewModel.TouchDevice = this.TouchDevice;
            this.TouchDevice.UpdateButtonInfo();
        }

        /// <summary>
        /// The view model receives the device before its Production object is read for the
        /// subscription. IgnoreMatrixChanged then triggers a full recalculation through
        /// OpenShortsTestConfig_IgnoreMatrixChanged.
        /// </summary>
        private void SetupViewModel()
        {
            _viewModel.TouchDevice = this.TouchDevice;    
            _viewModel.Production.OpenShortsTestConfig.IgnoreMatrixChanged += OpenShortsTestConfig_IgnoreMatrixChanged;
            SetupTouchDevice();
        }

        private void SetupTouchDevice()
        {
            // Copies the project's chip and protocol choice onto the device, then refreshes
            // mappings that depend on them.
            TouchDevice.ChipID = TouchDevice.AlravikProject.ChipID;

            switch (TouchDevice.AlravikProject.ProtocolVersion)
            {
                case ProtocolVersion.P4:
                    TouchDevice.Protocol = new TouchController.ProtocolMax11871P4(TouchDevice);
                    break;

                case ProtocolVersion.P5:
                    TouchDevice.Protocol = new TouchController.ProtocolMax11871P5(TouchDevice);
                    break;

                case ProtocolVersion.P6:
                    TouchDevice.Protocol = new TouchController.ProtocolMax11871P6(TouchDevice);
                    break;

                case ProtocolVersion.P7:
                    TouchDevice.Protocol = new TouchController.ProtocolMax11871P7(TouchDevice);
                    break;

                case ProtocolVersion.P8:
                    // P8 is the one version whose class depends on the chip: MAX11874 gets
                    // ProtocolMax11874P8, and any other chip gets ProtocolMax11876P8.
                    if (TouchDevice.AlravikProject.ChipID == ChipID.MAX11874)
                    {
                        TouchDevice.Protocol = new TouchController.ProtocolMax11874P8(TouchDevice);
                    }
                    else
                    {
                        TouchDevice.Protocol = new TouchController.ProtocolMax11876P8(TouchDevice);
                    }
                    break;

                case ProtocolVersion.P11:
                    TouchDevice.Protocol = new TouchController.ProtocolMax11925P11(TouchDevice);
                    break;

                case ProtocolVersion.P12:
                    TouchDevice.Protocol = new TouchController.ProtocolMax11945P12(TouchDevice);
                    break;

                case ProtocolVersion.P13:
                    TouchDevice.Protocol = new TouchController.ProtocolTC800P13(TouchDevice);
                    break;

                // NORVAVAN and SDTTP2 projects both use the SDTTP2 protocol.
                case ProtocolVersion.SDTTP1:
                case ProtocolVersion.SDTTP2:
                    TouchDevice.Protocol = new TouchController.ProtocolSDTTP2(TouchDevice);
                    break;

                // An unlisted version falls back to ProtocolBase, so Protocol is never left unset
                // after this switch.
                default:
                    TouchDevice.Protocol = new TouchController.ProtocolBase(TouchDevice);
                    break;
            }

            // This assignment must follow the switch, because the newly built protocol replaces
            // any previous configuration. The project's touch configuration is copied onto it
            // here.
            TouchDevice.Protocol.Configuration.TouchConfig = TouchDevice.AlravikProject.Configuration.TouchConfig;
            TouchDevice.UpdateRowColMappingInfo();
            TouchDevice.UpdateButtonInfo();
            // The Tx and Rx order are set to null after the mapping updates run. The view model
            // then refreshes its own mapping from the device state just rebuilt.
            TouchDevice.TxOrder = null;
            TouchDevice.RxOrder = null;
            _viewModel.UpdateRowColMappingInfo();
        }

        /// <summary>
        /// Reverses HookFrameEvent. Removing the ignore-matrix handler is harmless even when it was
        /// never added, because C# ignores removal of an unsubscribed delegate.
        /// </summary>
        public void RestoreFrameEvent()
        {
            if (_viewModel.Production != null)
            {
                _viewModel.Production.OpenShortsTestConfig.IgnoreMatrixChanged -= OpenShortsTestConfig_IgnoreMatrixChanged;
            }
            this.TouchDevice.RestoreFrameEvent(ref FrameReceived);
            // If no device is ready, the device drops its project-specific chip, sequences and
            // protocol and returns to a base protocol, so the project's setup does not outlive
            // this panel.
            if (!TouchDevice.IsDeviceReady)
            {
                TouchDevice.ChipID = ChipID.Unknown;
                TouchDevice.RxSeq = null;
                TouchDevice.TxSeq = null;
                TouchDevice.Protocol = new TouchController.ProtocolBase(TouchDevice);
                TouchDevice.UpdateRowColMappingInfo();
                TouchDevice.UpdateButtonInfo();
            }
        }


        //
        // Clear all.
        //
        public void Clear()
        {
            // Clears both the folder list and the view model. Listeners then receive a
            // null-and-zero FilesChanged so they can show empty data.
            FileList.Items.Clear();
            _viewModel.Clear();

            if (FilesChanged != null)
            {
                FilesChanged(this, new FilesChangedEventArg
                {
                    Drive = null,
                    Sense = null,
                    Pixel = null,
                    DriveStd = 0.0,
                    SenseStd = 0.0,
                    PixelStd = 0.0
                });
            }
        }

        //
        // File list
        //
        private void OpenConfigFile_Click(object sender, RoutedEventArgs e)
        {
            // Listeners open the configuration file synchronously; AlravikProject is read right after
            // the event returns.
            if (OpenFileEvent != null)
            {
                OpenFileEvent(this, new OpenFilesEventArg());
            }

            // A null project means the open was cancelled or failed, and nothing else changes in
            // that case.
            if (this.TouchDevice.AlravikProject != null)
            {
                SetupViewModel();
                // The folders already in FileList are kept. After the view model is cleared, each
                // one is recalculated against the newly loaded configuration, and every
                // recalculation raises its own FilesChanged.
                _viewModel.Clear();

                if (FilesChanged != null)
                {
                    FilesChanged(this, new FilesChangedEventArg
                    {
                        Drive = null,
                        Sense = null,
                        Pixel = null,
                        DriveStd = 0.0,
                        SenseStd = 0.0,
                        PixelStd = 0.0
                    });
                }

                for (int i = 0; i < FileList.Items.Count; i++)
                {
                    string filePath = FileList.Items[i] as string;
                    if (!string.IsNullOrEmpty(filePath))
                    {
                        CalculateGoldenPanels(filePath);
                    }
                }
            }
        }

        /// <summary>
        /// Adds one folder of samples at a time and computes its distributions. Test limits from
        /// ProductionConfig are required before any folder can be added.
        /// </summary>
        private void OpenFiles_Click(object sender, RoutedEventArgs e)
        {
            // Touch configuration file must be opened first. 
            if (TouchDevice.ProductionConfig == null)
            {
                Support.ShowMessageBox("Please open a configuration file that contains test limits.");
                return;
            }

            using (FolderBrowserDialog folderDialog = new FolderBrowserDialog())
            {
                // The dialog starts at the last folder chosen. The setting is saved on every OK,
                // even when the folder is then rejected as a duplicate.
                if (!string.IsNullOrEmpty(Test.Properties.Settings.Default.LastDirectory))
                {
                    folderDialog.SelectedPath = Test.Properties.Settings.Default.LastDirectory;
                }
                folderDialog.Description = "Select a folder containing golden panel samples.";

                DialogResult result = folderDialog.ShowDialog();
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    string folder = folderDialog.SelectedPath;
                    Test.Properties.Settings.Default.LastDirectory = folder;
                    Test.Properties.Settings.Default.Save();
                    if (!FileList.Items.Contains(folder))
                    {
                        FileList.Items.Add(folder);
                    }
                    else
                    {
                        // A folder already in the list is ignored without a recalculation, so each
                        // folder contributes its samples once.
                        return;
                    }

                    CalculateGoldenPanels(folder);
                }
            }
        }

        private void RemoveFiles_Click(object sender, RoutedEventArgs e)
        {
            // SelectedValue is read as a string. With nothing selected it is null and the method
            // returns before anything changes.
            string removedFile = (string)FileList.SelectedValue;
            if (removedFile == null)
                return;

            // The entry is removed by index, so the selected index and the selected value must
            // refer to the same item.
            FileList.Items.RemoveAt(FileList.SelectedIndex);

            double[] drive, sense, pixel;
            double driveStd, senseStd, pixelStd;
            // The view model removes the folder's samples and returns the recomputed distributions
            // through the out parameters, which are then forwarded unchanged to FilesChanged.
            _viewModel.RemoveFiles(removedFile, out drive, out sense, out pixel, out driveStd, out senseStd, out pixelStd);

            FilesChanged(this, new FilesChangedEventArg
            {
                Drive = drive,
                Sense = sense,
                Pixel = pixel,
                DriveStd = driveStd,
                SenseStd = senseStd,
                PixelStd = pixelStd
            });

            // Selects the first item of the first non-empty list, in the order Drive,
            // DriveSelected, Sense, SenseSelected, Pixel, PixelSelected. Only one list gets a
            // selection. If every list is empty, nothing is selected.
            if (DriveList.Items.Count > 0)
            {
                DriveList.SelectedIndex = 0;
            }
            else if (DriveSelectedList.Items.Count > 0)
            {
                DriveSelectedList.SelectedIndex = 0;
            }
            else if (SenseList.Items.Count > 0)
            {
                SenseList.SelectedIndex = 0;
            }
            else if (SenseSelectedList.Items.Count > 0)
            {
                SenseSelectedList.SelectedIndex = 0;
            }
            else if (PixelList.Items.Count > 0)
            {
                PixelList.SelectedIndex = 0;
            }
            else if (PixelSelectedList.Items.Count > 0)
            {
                PixelSelectedList.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Shared by folder add, configuration reload and ignore-matrix change. The view model
        /// computes the folder's distributions, listeners receive them, and then the same
        /// first-non-empty-list selection as RemoveFiles_Click is applied.
        /// </summary>
        private void CalculateGoldenPanels(string folder)
        {
            double[] drive, sense, pixel;
            double driveStd, senseStd, pixelStd;
            _viewModel.CalculateGoldenPanelDistribution(folder, out drive, out sense, out pixel, out driveStd, out senseStd, out pixelStd);

            FilesChanged(this, new FilesChangedEventArg
            {
                Drive = drive,
                Sense = sense,
                Pixel = pixel,
                DriveStd = driveStd,
                SenseStd = senseStd,
                PixelStd = pixelStd
            });

            if (DriveList.Items.Count > 0)
            {
                DriveList.SelectedIndex = 0;
            }
            else if (DriveSelectedList.Items.Count > 0)
            {
                DriveSelectedList.SelectedIndex = 0;
            }
            else if (SenseList.Items.Count > 0)
            {
                SenseList.SelectedIndex = 0;
            }
            else if (SenseSelectedList.Items.Count > 0)
            {
                SenseSelectedList.SelectedIndex = 0;
            }
            else if (PixelList.Items.Count > 0)
            {
                PixelList.SelectedIndex = 0;
            }
            else if (PixelSelectedList.Items.Count > 0)
            {
                PixelSelectedList.SelectedIndex = 0;
            }
        }

        //
        // Drive list
        //
        private void DriveSelectButton_Click(object sender, RoutedEventArgs e)
        {
            // Moves the highlighted drive sample into the selected set. When the Exclude option is
            // on, a sample outside the drive warning range is refused with a message and stays
            // unselected.
            string data = (string)DriveList.SelectedValue;
            if (!string.IsNullOrEmpty(data))
            {
                if (_viewModel.ExcludeDriveRangeWarning)
                {
                    if (_viewModel.PanelHasWarning(data, _viewModel.DriveRangeMin, _viewModel.DriveRangeMax, false))
                    {
                        Support.ShowErrorMessageBox("This panel exceeds uniformity warning levels. If you want to use this panel as a golden panel, un-check Exclude Panels check box.");
                        return;
                    }
                }
                _viewModel.DriveSelection(data);
            }
        }

        private void DriveDeselectButton_Click(object sender, RoutedEventArgs e)
        {
            string data = (string)DriveSelectedList.SelectedValue;
            if (!string.IsNullOrEmpty(data))
            {
                _viewModel.DriveDeselection(data);
            }
        }

        /// <summary>
        /// All samples are selected first. When Exclude is on, ExcludeDriveWarningSamples(false)
        /// then runs, and a true result shows the message about panels left unselected.
        /// </summary>
        private void DriveSelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.DriveSelectionAll();
            if (_viewModel.ExcludeDriveRangeWarning)
            {
                if (_viewModel.ExcludeDriveWarningSamples(false))
                {
                    Support.ShowErrorMessageBox("Some panels exceed uniformity warning levels and are not selected to golden panels. If you want to use these panels as golden panels, un-check Exclude Panels check box.");
                }
            }
        }

        private void DriveDeselectAllButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.DriveDeselectionAll();
        }


        //
        // Sense list
        //
        private void SenseSelectButton_Click(object sender, RoutedEventArgs e)
        {
            // Same flow as the drive select button, but checked against the sense range limits.
            string data = (string)SenseList.SelectedValue;
            if (!string.IsNullOrEmpty(data))
            {
                if (_viewModel.ExcludeSenseRangeWarning)
                {
                    if (_viewModel.PanelHasWarning(data, _viewModel.SenseRangeMin, _viewModel.SenseRangeMax, false))
                    {
                        Support.ShowErrorMessageBox("This panel exceeds uniformity warning levels. If you want to use this panel as a golden panel, un-check Exclude Panels check box.");
                        return;
                    }
                }
                _viewModel.SenseSelection(data);
            }
        }

        private void SenseDeselectButton_Click(object sender, RoutedEventArgs e)
        {
            string data = (string)SenseSelectedList.SelectedValue;
            if (!string.IsNullOrEmpty(data))
            {
                _viewModel.SenseDeselection(data);
            }
        }

        /// <summary>
        /// Selects all sense samples. When Exclude is on, a true result from
        /// ExcludeSenseWarningSamples(false) triggers the warning.
        /// </summary>
        private void SenseSelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.SenseSelectionAll();
            if (_viewModel.ExcludeSenseRangeWarning)
            {
                if (_viewModel.ExcludeSenseWarningSamples(false))
                {
                    Support.ShowErrorMessageBox("Some panels exceed uniformity warning levels and are not selected to golden panels. If you want to use these panels as golden panels, un-check Exclude Panels check box.");
                }
            }
        }

        private void SenseDeselectAllButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.SenseDeselectionAll();
        }

        //
        // Pixel list
        //
        private void PixelSelectButton_Click(object sender, RoutedEventArgs e)
        {
            // Same flow as drive and sense, except that PanelHasWarning receives true as its last
            // argument here, where the drive and sense calls pass false.
            string data = (string)PixelList.SelectedValue;
            if (!string.IsNullOrEmpty(data))
            {
                if (_viewModel.ExcludePixelRangeWarning)
                {
                    if (_viewModel.PanelHasWarning(data, _viewModel.PixelRangeMin, _viewModel.PixelRangeMax, true))
                    {
                        Support.ShowErrorMessageBox("This panel exceeds uniformity warning levels. If you want to use this panel as a golden panel, un-check Exclude Panels check box.");
                        return;
                    }
                }
                _viewModel.PixelSelection(data);
            }
        }

        private void PixelDeselectButton_Click(object sender, RoutedEventArgs e)
        {
            string data = (string)PixelSelectedList.SelectedValue;
            if (!string.IsNullOrEmpty(data))
            {
                _viewModel.PixelDeselection(data);
            }
        }

        /// <summary>
        /// Selects all pixel samples. When Exclude is on, a true result from
        /// ExcludePixelWarningSamples(false) triggers the warning.
        /// </summary>
        private void PixelSelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.PixelSelectionAll();
            if (_viewModel.ExcludePixelRangeWarning)
            {
                if (_viewModel.ExcludePixelWarningSamples(false))
                {
                    Support.ShowErrorMessageBox("Some panels exceed uniformity warning levels and are not selected to golden panels. If you want to use these panels as golden panels, un-check Exclude Panels check box.");
                }
            }
        }

        private void PixelDeselectAllButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.PixelDeselectionAll();
        }

        //
        // List selection event
        //

        private void List_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Runs before the ListBox handles the click, so SelectedValue still holds the previous
            // item. This also re-sends the frame when an item that is already selected is clicked,
            // a case SelectionChanged does not raise.
            ProcessSelection(sender);
        }

        private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ProcessSelection(sender);
        }

        /// <summary>
        /// Sends the stored frame of the selected sample to FrameReceived listeners, always with
        /// BoardID 0.
        /// </summary>
        private void ProcessSelection(object sender)
        {
            try
            {
                System.Windows.Controls.ListBox list = sender as System.Windows.Controls.ListBox;

                if (list != null && !string.IsNullOrEmpty((string)list.SelectedValue))
                {
                    // The key is the list's selected string, and the view model looks up that
                    // sample's raw bytes. The bytes are copied into a new list for the event.
                    byte[] bytes = _viewModel.GetFrame((string)list.SelectedValue);

                    if (FrameReceived != null)
                    {
                        FrameReceived(this, new FrameEventArg
                        {
                            BoardID = 0,
                            Bytes = new List<byte>(bytes)
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a missing frame, is only logged. The selection itself
                // stays as it is.
                Logger.AddError("Failed to select a file: {0}", ex.Message);
            }
        }

        //
        // Save
        //
        private void SaveDriveButton_Click(object sender, ExecuteRoutedEventArgs e)
        {
            // An empty uniformity string means no drive matrix has been computed, so there is
            // nothing to save.
            if (string.IsNullOrEmpty(_viewModel.DriveUniformityString))
            {
                Support.ShowErrorMessageBox("Drive uniformity matrix has not been generated.");
                return;
            }

            string msg;
            msg = string.Format("tormeVan Studio will save changes to {0}. \r\n\r\nDo you want to proceed?",
                                this.TouchDevice.AlravikProject.FileName);

            // The first prompt confirms writing to the project file. Answering No leaves the
            // button enabled and the flag unchanged.
            if (System.Windows.MessageBox.Show(msg, "tormeVan Studio", MessageBoxButton.YesNo, MessageBoxImage.Question) ==
                MessageBoxResult.Yes)
            {
                // ExcludeDriveWarningSamples(true) returning true raises a second prompt.
                // Answering No there also leaves everything unsaved.
                if (_viewModel.ExcludeDriveWarningSamples(true))
                {
                    msg = string.Format("Some golden drive panels exceed uniformity warning levels. \r\n\r\nDo you want to proceed?");

                    if (System.Windows.MessageBox.Show(msg, "tormeVan Studio", MessageBoxButton.YesNo, MessageBoxImage.Question) ==
                        MessageBoxResult.No)
                    {
                        return;
                    }
                }

                // The matrix, the open/shorts ignore matrix, its enable flag and the button data
                // are stored in the project. SaveAlravik then writes the project, and
                // UpdateConfigUI refreshes the configuration views.
                this.TouchDevice.AlravikProject.SaveDriveUniformityMatrix(_viewModel.DriveUniformity, _viewModel.OpenShortsIgnoreMatrix, _viewModel.EnableIgnoreMatrix, _viewModel.DriveButton);
                this.TouchDevice.AlravikProject.SaveAlravik();
                this.TouchDevice.AlravikProject.UpdateConfigUI();
                // The button is disabled only after a successful save path, and IsDirty is then
                // recomputed from the remaining buttons.
                SaveDriveButton.IsEnabled = false;
                SetDirtyFlag();
            }
        }

        private void SaveSenseButton_Click(object sender, ExecuteRoutedEventArgs e)
        {
            // An empty sense uniformity string blocks the save before any prompt is shown.
            if (string.IsNullOrEmpty(_viewModel.SenseUniformityString))
            {
                Support.ShowErrorMessageBox("Sense uniformity matrix has not been generated.");
                return;
            }

            string msg;
            msg = string.Format("tormeVan Studio will save changes to {0}. \r\n\r\nDo you want to proceed?",
                                this.TouchDevice.AlravikProject.FileName);

            if (System.Windows.MessageBox.Show(msg, "tormeVan Studio", MessageBoxButton.YesNo, MessageBoxImage.Question) ==
                MessageBoxResult.Yes)
            {
                // ExcludeSenseWarningSamples(true) returning true asks for a second confirmation
                // before anything is written.
                if (_viewModel.ExcludeSenseWarningSamples(true))
                {
                    msg = string.Format("Some golden sense panels exceed uniformity warning levels. \r\n\r\nDo you want to proceed?");

                    if (System.Windows.MessageBox.Show(msg, "tormeVan Studio", MessageBoxButton.YesNo, MessageBoxImage.Question) ==
                        MessageBoxResult.No)
                    {
                        return;
                    }
                }

                // Sense data is stored together with the same ignore-matrix arguments that the
                // drive save uses.
                this.TouchDevice.AlravikProject.SaveSenseUniformityMatrix(_viewModel.SenseUniformity, _viewModel.OpenShortsIgnoreMatrix, _viewModel.EnableIgnoreMatrix, _viewModel.SenseButton);
                this.TouchDevice.AlravikProject.SaveAlravik();
                this.TouchDevice.AlravikProject.UpdateConfigUI();
                SaveSenseButton.IsEnabled = false;
                SetDirtyFlag();
            }
        }

        private void SavePixelButton_Click(object sender, ExecuteRoutedEventArgs e)
        {
            // An empty pixel uniformity string blocks the save before any prompt is shown.
            if (string.IsNullOrEmpty(_viewModel.PixelUniformityString))
            {
                Support.ShowErrorMessageBox("Pixel uniformity matrix has not been generated.");
                return;
            }

            string msg;
            msg = string.Format("tormeVan Studio will save changes to {0}. \r\n\r\nDo you want to proceed?",
                                this.TouchDevice.AlravikProject.FileName);

            if (System.Windows.MessageBox.Show(msg, "tormeVan Studio", MessageBoxButton.YesNo, MessageBoxImage.Question) ==
                MessageBoxResult.Yes)
            {
                // ExcludePixelWarningSamples(true) returning true asks for a second confirmation
                // before anything is written.
                if (_viewModel.ExcludePixelWarningSamples(true))
                {
                    msg = string.Format("Some golden pixel panels exceed uniformity warning levels. \r\n\r\nDo you want to proceed?");

                    if (System.Windows.MessageBox.Show(msg, "tormeVan Studio", MessageBoxButton.YesNo, MessageBoxImage.Question) ==
                        MessageBoxResult.No)
                    {
                        return;
                    }
                }

                // The pixel matrix is saved through SavePixelAvgDiffMatrix with only the matrix
                // and the button data, without the ignore-matrix arguments.
                this.TouchDevice.AlravikProject.SavePixelAvgDiffMatrix(_viewModel.PixelUniformity, _viewModel.PixelButton);
                this.TouchDevice.AlravikProject.SaveAlravik();
                this.TouchDevice.AlravikProject.UpdateConfigUI();
                SavePixelButton.IsEnabled = false;
                SetDirtyFlag();
            }
        }

        /// <summary>
        /// Closes the toggle window registered under GoldenPanelSynthesisWindow. This does nothing
        /// when no device has been hooked.
        /// </summary>
        private void ExitButton_Click(object sender, ExecuteRoutedEventArgs e)
        {
            if (this.TouchDevice != null)
                this.TouchDevice.CloseToggleWindow(ToggleWindowID.GoldenPanelSynthesisWindow);
        }

        /// <summary>
        /// A change to the open/shorts ignore matrix clears the view model and recomputes every
        /// listed folder. Each folder raises its own FilesChanged, so listeners see several updates
        /// in turn.
        /// </summary>
        private void OpenShortsTestConfig_IgnoreMatrixChanged(object sender, EventArgs e)
        {
            _viewModel.Clear();
            foreach (string item in FileList.Items)
            {
                CalculateGoldenPanels(item);
            }
        }
    }
}
