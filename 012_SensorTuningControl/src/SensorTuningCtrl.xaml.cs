/*
 * Hosts the sensor tuning view and passes all the work to a SensorTuningViewModel, which is built
 * for the given device and set as the data context. Its public members forward to that view model.
 * When the scan frequency box loses focus, its value becomes the view model's CurrentScanFreq,
 * taken either from a listed "[NNkHz]" entry or from a typed number.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using ActiproSoftware.Windows.Controls.Ribbon;
using Microsoft.Win32;
using Shared;
using TouchController;

namespace SensorTuningControl
{
    /// <summary>
    /// Interaction logic for SensorTuningCtrl.xaml
    /// </summary>
    public partial class SensorTuningCtrl : UserControl
    {
        private SensorTuningViewModel _viewModel;

        public SensorTuningCtrl(Device device)
        {
            InitializeComponent();

            _viewModel = new SensorTuningViewModel(device);
            DataContext = _viewModel;
        }

        public void LoadOptions()
        {
            if (_viewModel != null)
            {
                _viewModel.LoadOptions();
            }
        }

        private void Option_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel == null)
            {
                return;
            }
        }

        public bool IsDirty
        {
            get { return _viewModel.IsDirty; }
        }
        public bool IsRunning
        {
            get
            {
                // Reports false when there is no view model, and true only while a run is in
                // progress.
                return _viewModel != null && _viewModel.State == StepState.Running;
            }
        }

        public void Init()
        {
            if (_viewModel != null)
            {
                _viewModel.Init();

                // Clears the box to match the view model, whose Init sets CurrentScanFreq back to
                // 0 (the default frequency).
                ScanFreqBox.SelectedIndex = -1;
                ScanFreqBox.Text = string.Empty;
            }
        }

        private void ScanFreqComboBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_viewModel != null)
            {
                string text = (string)ScanFreqBox.SelectedItem;
                // No listed entry selected means the user typed a value; text that is not a number
                // is wiped, and CurrentScanFreq keeps its previous value.
                if (string.IsNullOrEmpty(text))
                {
                    double freq = 0;
                    if (Double.TryParse(ScanFreqBox.Text, out freq))
                    {
                        _viewModel.CurrentScanFreq = freq;
                    }
                    else
                    {
                        ScanFreqBox.Text = string.Empty;
                    }
                }
                else
                {
                    // For a listed entry such as "[250kHz]" the match is "[250kHz]"; stripping
                    // everything but digits and dots leaves "250", which parses to 250.
                    string m = Regex.Match(text, @"\[(\d+)kHz\]").Value;
                    string freq = Regex.Replace(m, "[^0-9.]", "");
                    _viewModel.CurrentScanFreq = Double.Parse(freq);
                }
            }
        }
    }
}
