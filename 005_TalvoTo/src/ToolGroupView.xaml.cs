/*
 * Code-behind for a ribbon tool group that starts and stops recordings through the static Logger,
 * switches the chip's power, and asks the view model to show SNR. The communication, raw, matrix
 * and touch handlers pass Logger a record type, the DVR period from GetDVRMin, the device's Tx/Rx
 * sequences and swap flag, and a CSV header line or an empty string. The production handlers pass
 * -1 as the period, and screen recording calls Logger.RecordScreen. After starting, each handler
 * sets IsRecording and refreshes the record button. Binary recording first asks for a stage in a
 * dialog and either starts at once when the device is ready or stores the stage, period and type
 * on the view model and sets IsDeferRecording. StopRecord_Click chooses how to finish from
 * Logger.RecordType.
 */
using System;
using ActiproSoftware.Windows.Controls.Ribbon.Controls;
using Shared;
using System.Text;
using TouchController;
using System.Windows;


namespace TalvoTo
{
    /// <summary>
    /// Interaction logic for ToolGroupView.xaml
    /// </summary>
    public partial class ToolGroupView
    {
        public ToolGroupView() { InitializeComponent(); }

        /// <summary>
        /// The toolbar button passes toggle true, while SNROption_Checked passes false.
        /// </summary>
        private void SNR_Click(object sender, ExecuteRoutedEventArgs e)
        {
            ShowSNR(true);
        }

        /// <summary>
        /// The SNR type comes from the first checked option, tested in the order RMS, P2P, Diff. If
        /// none is checked, the view model is not called.
        /// </summary>
        private void ShowSNR(bool toggle)
        {
            MainViewModel mainViewModel = DataContext as MainViewModel;
            if (mainViewModel == null || mainViewModel.TouchDevice == null)
                return;

            if (RMSOption.IsChecked.Value)
            {
                mainViewModel.ShowSNR(NoiseScanControl.SNR.SNRTYPE.RMS, toggle);
            }
            else if (P2POption.IsChecked.Value)
            {
                mainViewModel.ShowSNR(NoiseScanControl.SNR.SNRTYPE.P2P, toggle);
            }
            else if (DiffOption.IsChecked.Value)
            {
                mainViewModel.ShowSNR(NoiseScanControl.SNR.SNRTYPE.DIFF, toggle);
            }
        }

        /// <summary>
        /// Switches power to the opposite of IsPowerOn: a powered chip is turned off and an
        /// unpowered one turned on.
        /// </summary>
        private void PowerButton_Click(object sender, ExecuteRoutedEventArgs e)
        {
            MainViewModel mainViewModel = DataContext as MainViewModel;
            if (mainViewModel == null || mainViewModel.TouchDevice == null)
                return;

            if (mainViewModel.TouchDevice.IsPowerOn)
            {
                // Power off the device
                mainViewModel.TouchDevice.PowerOnChip(false);
            }
            else
            {
                // Power on the device
                mainViewModel.TouchDevice.PowerOnChip(true);
            }
            // Refreshes the power button after the chip call, whichever way power was switched.
            mainViewModel.UpdatePowerButton();
        }

        private void StopRecord_Click(object sender, ExecuteRoutedEventArgs e)
        {
            MainViewModel mainViewModel = DataContext as MainViewModel;
            try
            {
                // Set before any branch and before the save dialog opens. This method never clears
                // it.
                Logger.PauseRecording = true;
                if (mainViewModel !=null)
                {
                    // Production recordings end here with no file name. No save dialog is shown,
                    // and the method returns before the defer flag is updated.
                    if (Logger.RecordType == Record_Type.ProductionCommunication ||
                        Logger.RecordType == Record_Type.Production)
                    {
                        Logger.StopRecording(null);
                        mainViewModel.IsRecording = false;
                        mainViewModel.UpdateRecordingButton();
                        return;
                    }
                    // Save data file
				    Microsoft.Win32.SaveFileDialog saveFileDlg = new Microsoft.Win32.SaveFileDialog();
                    // Screen recordings are saved as .wmv and Binary as .pkt. Every other type,
                    // such as Communication, Raw, RawMatrix or Touch, is saved as .csv.
                    if (Logger.RecordType != Record_Type.Screen)
                    {
                        if (Logger.RecordType == Record_Type.Binary)
                        {
                            saveFileDlg.DefaultExt = "*.pkt";
                            saveFileDlg.Filter = "Packet File (*.pkt)|*.pkt";
                        }
                        else
                        {
                            saveFileDlg.DefaultExt = "*.csv";
                            saveFileDlg.Filter = "CSV File (*.csv)|*.csv";
                        }
                    }
                    else
                    {
                        saveFileDlg.DefaultExt = "*.wmv";
                        saveFileDlg.Filter = "Video Files (*.wmv)|*.wmv";
                    }

				    // ShowDialog returns a nullable bool, and only true counts as a chosen file.
				    var resultOpen = saveFileDlg.ShowDialog();
				    if (resultOpen == true)
				    {
                        if (Logger.RecordType != Record_Type.Screen)
                        {
                            Logger.StopRecording(saveFileDlg.FileName);
                        }
                        else
                        {
                            Logger.StopRecordingScreen(saveFileDlg.FileName);
                        }
                    }
                    else
                    {
                        // A cancelled dialog still stops the recording, with a null file name, so
                        // the recording ends and is not resumed.
                        if (Logger.RecordType != Record_Type.Screen)
                        {
                            Logger.StopRecording(null);
                        }
                        else
                        {
                            Logger.StopRecordingScreen(null);
                        }

                    }

                    // Also clears the flag that RecordBinaryData_Click sets when the device was
                    // not ready.
                    mainViewModel.IsDeferRecording = false;
                    mainViewModel.IsRecording = false;
                    mainViewModel.UpdateRecordingButton();
                }
            }
            catch (Exception exc)
            {
                // If the dialog or Logger throws, the lines that reset IsDeferRecording,
                // IsRecording and the button are skipped, so the view model keeps its recording
                // state.
                string message = string.Format("Failed to save recorded data: {0}", exc.Message);
                Logger.AddError(message);
                Support.ShowErrorMessageBox(message);
            }

        }

        /// <summary>
        /// Records communication with an empty header string.
        /// </summary>
        private void RecordCommunication_Click(object sender, RoutedEventArgs e)
        {
            MainViewModel mainViewModel = DataContext as MainViewModel;
            if (mainViewModel != null)
            {
                // Start recording communication
                Logger.StartRecording(Record_Type.Communication, GetDVRMin(), mainViewModel.TouchDevice.TxSeq, mainViewModel.TouchDevice.RxSeq, mainViewModel.TouchDevice.IsSwapXY, string.Empty);
                // Change record button style
                mainViewModel.IsRecording = true;
                mainViewModel.UpdateRecordingButton();
            }
        }

        /// <summary>
        /// Logger.RecordScreen takes no arguments, so the DVR setting is not used here.
        /// </summary>
        private void RecordScreen_Click(object sender, RoutedEventArgs e)
        {
            MainViewModel mainViewModel = DataContext as MainViewModel;
            if (mainViewModel != null)
            {
                Logger.RecordScreen();
                // Change record button style
                mainViewModel.IsRecording = true;
                mainViewModel.UpdateRecordingButton();
            }
        }

        /// <summary>
        /// The only handler that sends the per-cell header from GenerateRawDataHeader.
        /// </summary>
        private void RecordRawData_Click(object sender, RoutedEventArgs e)
        {
            MainViewModel mainViewModel = DataContext as MainViewModel;
            if (mainViewModel != null)
            {
                // Start recording raw data
                Logger.StartRecording(Record_Type.Raw, GetDVRMin(), mainViewModel.TouchDevice.TxSeq, mainViewModel.TouchDevice.RxSeq, mainViewModel.TouchDevice.IsSwapXY, GenerateRawDataHeader());
                // Change record button style
                mainViewModel.IsRecording = true;
                mainViewModel.UpdateRecordingButton();
            }
        }


        /// <summary>
        /// Same call as communication recording, with the RawMatrix type and no header.
        /// </summary>
        private void RecordRawMatrix_Click(object sender, RoutedEventArgs e)
        {
            MainViewModel mainViewModel = DataContext as MainViewModel;
            if (mainViewModel != null)
            {
                // Start recording raw matrix
                Logger.StartRecording(Record_Type.RawMatrix, GetDVRMin(), mainViewModel.TouchDevice.TxSeq, mainViewModel.TouchDevice.RxSeq, mainViewModel.TouchDevice.IsSwapXY, string.Empty);

                // Change record button style
                mainViewModel.IsRecording = true;
                mainViewModel.UpdateRecordingButton();
            }
        }

		private void RecordTouchData_Click(object sender, RoutedEventArgs e)
        {
            MainViewModel mainViewModel = DataContext as MainViewModel;
            if (mainViewModel != null)
            {
                // Start recording touchdata
                Logger.StartRecording(Record_Type.Touch, GetDVRMin(), mainViewModel.TouchDevice.TxSeq, mainViewModel.TouchDevice.RxSeq, mainViewModel.TouchDevice.IsSwapXY, GenerateTouchDataHeader());
                // Change record button style
                mainViewModel.IsRecording = true;
                mainViewModel.UpdateRecordingButton();
            }
        }

        /// <summary>
        /// Returns -1 when UseDVR is not checked. Otherwise it maps DVRPeriod indexes 0 to 3 onto
        /// 1, 5, 10 and 20. For example, index 2 gives 10.
        /// </summary>
        private int GetDVRMin()
        {
            int dvrMin = -1;

            if (UseDVR.IsChecked == true && UseDVR.IsChecked.HasValue)
            {
                if (DVRPeriod.SelectedIndex == 0)
                {
                    dvrMin = 1;
                }
                else if (DVRPeriod.SelectedIndex == 1)
                {
                    dvrMin = 5;
                }
                else if (DVRPeriod.SelectedIndex == 2)
                {
                    dvrMin = 10;
                }
                else if (DVRPeriod.SelectedIndex == 3)
                {
                    dvrMin = 20;
                }
                else
                {
                    // Any other index, including -1 when nothing is selected, gives 30.
                    dvrMin = 30;
                }
            }

            return dvrMin;
        }

        private void RecordBinaryData_Click(object sender, RoutedEventArgs e)
        {
            MainViewModel mainViewModel = DataContext as MainViewModel;
            if (mainViewModel != null)
            {
                // The dialog starts from the device's current AlgoFrameMask.
                StageSelectionWindow stageWindow = new StageSelectionWindow();
                stageWindow.Owner = Application.Current.MainWindow;
                stageWindow.SetStage(mainViewModel.TouchDevice.AlgoFrameMask);
                if (stageWindow.ShowDialog() == true && stageWindow.DialogResult==true)
                {
                    // Set before the readiness check, so the ready branch and the deferred branch
                    // both leave IsRecording true.
                    mainViewModel.IsRecording = true;
                    if (mainViewModel.TouchDevice.IsDeviceReady)
                    {
                        byte[] configFrames;

                        // Ready device: resize, enable the chosen stage's frame type, encode the
                        // configuration list into frames, and give Logger those frames as a packet
                        // together with the DVR period.
                        mainViewModel.ResizeDrawingCmd.Execute(null);  // Perform a triggered resize
                        mainViewModel.TouchDevice.EnableFrameType(stageWindow.Stage, false);
                        ConfigParser.EncodeConfig(out configFrames, mainViewModel.TouchDevice.Configuration.ConfigList, Const.PACKET_ID);
                        Logger.StartBinaryRecording(ConfigParser.ConfigToPacket(configFrames), GetDVRMin());
                    }
                    else
                    {
                        // Not ready: nothing starts here. The view model keeps the stage and DVR
                        // period, IsDeferRecording is set, and Logger.RecordType is set to Binary,
                        // so StopRecord_Click treats the recording as binary.
                        mainViewModel.RecordingStages = stageWindow.Stage;
                        mainViewModel.IsDeferRecording = true;
                        mainViewModel.DVRMin = GetDVRMin();
                        Logger.RecordType = Record_Type.Binary;
                    }
                    mainViewModel.UpdateRecordingButton();
                }
            }
        }

        private void RecordProductionData_Click(object sender, RoutedEventArgs e)
        {
            MainViewModel mainViewModel = DataContext as MainViewModel;
            if (mainViewModel != null)
            {
                // Unchecking UseDVR makes the checkbox match the -1 period passed to Logger.
                UseDVR.IsChecked = false;
                Logger.StartRecording(Record_Type.Production, -1, mainViewModel.TouchDevice.TxSeq, mainViewModel.TouchDevice.RxSeq, mainViewModel.TouchDevice.IsSwapXY, string.Empty);
                // Change record button style
                mainViewModel.IsRecording = true;
                mainViewModel.UpdateRecordingButton();
            }
        }

        /// <summary>
        /// Like RecordProductionData_Click but with the ProductionCommunication type. Both are
        /// stopped without a save dialog.
        /// </summary>
        private void RecordProductionCommunication_Click(object sender, RoutedEventArgs e)
        {
            MainViewModel mainViewModel = DataContext as MainViewModel;
            if (mainViewModel != null)
            {
                UseDVR.IsChecked = false;
                Logger.StartRecording(Record_Type.ProductionCommunication, -1, mainViewModel.TouchDevice.TxSeq, mainViewModel.TouchDevice.RxSeq, mainViewModel.TouchDevice.IsSwapXY, string.Empty);
                // Change record button style
                mainViewModel.IsRecording = true;
                mainViewModel.UpdateRecordingButton();
            }
        }

        /// <summary>
        /// 10 fixed columns, then 20 groups of 10 columns each, 210 in all. Only X, Y and Z carry
        /// the group index: group 0 gives "Touch Status, Touch ID, X0, Y0, Z0, InterPoints, …".
        /// Each column, the last one too, ends with ", ".
        /// </summary>
        private string GenerateTouchDataHeader()
        {
            StringBuilder touchHeader = new StringBuilder();
            touchHeader.Append("Time, ");
            touchHeader.Append("FrameCount, ");
            touchHeader.Append("xRange, ");
            touchHeader.Append("yRange, ");
            touchHeader.Append("Touch Status, ");
            touchHeader.Append("Number of Touches, ");
            touchHeader.Append("Button 1, ");
            touchHeader.Append("Button 2, ");
            touchHeader.Append("Button 3, ");
            touchHeader.Append("Button 4, ");
            for (int i = 0; i < 20; i++)
            {
                touchHeader.Append("Touch Status, ");
                touchHeader.Append("Touch ID, ");
                touchHeader.AppendFormat("X{0}, ", i);
                touchHeader.AppendFormat("Y{0}, ", i);
                touchHeader.AppendFormat("Z{0}, ", i);
                touchHeader.AppendFormat("InterPoints, ");
                touchHeader.AppendFormat("HasOrientation, ");
                touchHeader.AppendFormat("Orientation, ");
                touchHeader.AppendFormat("Major, ");
                touchHeader.AppendFormat("Minor, ");
            }
            return touchHeader.ToString();
        }

        /// <summary>
        /// Three fixed columns, then one column per Tx×Rx cell. The result is empty if DataContext
        /// is not a MainViewModel.
        /// </summary>
        private string GenerateRawDataHeader()
        {
            MainViewModel vm = DataContext as MainViewModel;
            StringBuilder sb = new StringBuilder();
            if (vm != null)
            {
                sb.Append("Time, FrameCount, UInt16, ");
                int txLen = vm.TouchDevice.Configuration.TouchConfig.TxCount;
                int rxLen = vm.TouchDevice.Configuration.TouchConfig.RxCount;
                for (int i = 0; i < txLen; i++)
                {
                    for (int j = 0; j < rxLen; j++)
                    {
                        // Labels put the Rx index first, and Rx changes fastest. With Tx=2 and
                        // Rx=3 the labels are [0-0], [1-0], [2-0], [0-1], [1-1], [2-1].
                        sb.AppendFormat("[{0}-{1}], ", j, i);
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Choosing another SNR type redraws SNR only while SNR is already shown. It passes false
        /// instead of toggling.
        /// </summary>
        private void SNROption_Checked(object sender, RoutedEventArgs e)
        {
            MainViewModel mainViewModel = DataContext as MainViewModel;
            if (mainViewModel != null && mainViewModel.IsSNRChecked)
                ShowSNR(false);
        }
    }
}
