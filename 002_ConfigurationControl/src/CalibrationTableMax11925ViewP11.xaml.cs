/*
 * Code-behind for a calibration table view with a frequency-configuration selector, a ribbon
 * command for default scan frequencies, and gain and offset fill buttons. The selector and default
 * handlers read the DataContext as ConfigMax11925ViewModelP11 into _viewModel on every call, while
 * the fill handlers read it as ConfigViewModel. The fill handlers parse a short and set every
 * channel inside an IsBatchUpdate window. They then call UpdateText once.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using ActiproSoftware.Windows.Controls.Ribbon.Controls;
using Shared;
using TouchController;
namespace ConfigurationControl
{
    /// <summary>
    /// Interaction logic for CalibrationTableMax11925ViewP11.xaml
    /// </summary>
    public partial class CalibrationTableMax11925ViewP11 : UserControl
    {
        /// <summary>
        /// Reassigned from the DataContext at the start of the selector and default handlers, so it
        /// holds whatever the DataContext was at the last such call, or null if it was another
        /// type.
        /// </summary>
        private ConfigMax11925ViewModelP11 _viewModel;

        public CalibrationTableMax11925ViewP11()
        {
            InitializeComponent();
        }

        private void FreqIndexSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _viewModel = this.DataContext as ConfigMax11925ViewModelP11;
            if (_viewModel != null)
            {
                ComboBox comboBox = sender as ComboBox;
                if (comboBox == null)
                    return;

                // The index is passed on only while the drop-down is open or the selection box is
                // highlighted; a change made while neither holds does not reach
                // SelectConfiguration.
                if (comboBox.IsDropDownOpen || comboBox.IsSelectionBoxHighlighted)
                {
                    _viewModel.SelectConfiguration(comboBox.SelectedIndex);
                }
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Runs for a ribbon command; nothing happens when the DataContext is not a
        /// ConfigMax11925ViewModelP11.
        /// </summary>
        private void SetDefault_Click(object sender, ExecuteRoutedEventArgs e)
        {
            _viewModel = this.DataContext as ConfigMax11925ViewModelP11;
            if (_viewModel != null)
            {
                _viewModel.SetDefaultScanFreq();
            }
        }

        private void Clone_Click(object sender, ExecuteRoutedEventArgs e)
        {

        }

        private void Delete_Click(object sender, ExecuteRoutedEventArgs e)
        {

        }

        private void New_Click(object sender, ExecuteRoutedEventArgs e)
        {

        }

        private void Gain_SetAll_Click(object sender, RoutedEventArgs e)
        {
            short result = 0;
            // Values outside -32768 to 32767, or with characters other than digits and a sign,
            // fail here and raise the error box.
            if (short.TryParse(GainValue.Text, out result))
            {
                ConfigViewModel vModel = this.DataContext as ConfigViewModel;
                if (vModel != null)
                {
                    vModel.CalibrationTable.IsBatchUpdate = true;
                    foreach (CalibrationChannel ch in vModel.CalibrationTable.Channels)
                    {
                        ch.Gain = result;
                    }
                    vModel.CalibrationTable.IsBatchUpdate = false;
                    // UpdateText runs once, after the flag is lowered and every channel holds the
                    // new gain.
                    vModel.CalibrationTable.UpdateText();
                }
                GainValue.Text = String.Empty;
            }
            else
            {
                MessageBox.Show("Invalid value for Channel Gain!", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Offset_SetAll_Click(object sender, RoutedEventArgs e)
        {
            short result = 0;
            if (short.TryParse(OffsetValue.Text, out result))
            {
                ConfigViewModel vModel = this.DataContext as ConfigViewModel;
                if (vModel != null)
                {
                    vModel.CalibrationTable.IsBatchUpdate = true;
                    foreach (CalibrationChannel ch in vModel.CalibrationTable.Channels)
                    {
                        ch.Offset = result;
                    }
                    vModel.CalibrationTable.IsBatchUpdate = false;
                    vModel.CalibrationTable.UpdateText();
                }
                // The box clears after any good parse, whether or not a ConfigViewModel was found.
                OffsetValue.Text = String.Empty;
            }
            else
            {
                MessageBox.Show("Invalid value for Channel Offset!", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
