/*
 * Code-behind for a calibration table view that passes user actions on to the view model held in
 * DataContext. Each handler reads DataContext again when it runs. Frequency-table selection and
 * the default-frequency command cast it to ConfigMax11945ViewModelP12, while the gain and offset
 * set-all buttons cast it to the base ConfigViewModel, so a DataContext of another type makes
 * those handlers do nothing. The set-all buttons parse one short value, write it to every channel
 * of the current calibration table while IsBatchUpdate is set, and then call UpdateText once.
 */
using System.Windows;
using System.Windows.Controls;
using Shared;

namespace ConfigurationControl
{
    /// <summary>
    /// Interaction logic for CalibrationTableMax11945ViewP12.xaml
    /// </summary>
    public partial class CalibrationTableMax11945ViewP12 : UserControl
    {
        /// <summary>
        /// Reassigned from DataContext by each handler that uses it, so it is null whenever
        /// DataContext is not a ConfigMax11945ViewModelP12.
        /// </summary>
        ConfigMax11945ViewModelP12 _viewModel;

        public CalibrationTableMax11945ViewP12()
        {
            this.InitializeComponent();            
        }

        private void FreqIndexSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _viewModel = this.DataContext as ConfigMax11945ViewModelP12;
            if (_viewModel != null)
            {
                var item = sender as ComboBox;

                if (item == null) 
                { 
                    return;
                }
                // A change is passed on only while the drop-down is open or the selection box is
                // highlighted; selection changes made while the box is in neither state do not
                // call SelectConfiguration.
                if (item.IsDropDownOpen || item.IsSelectionBoxHighlighted) 
                {
                   
                    _viewModel.SelectConfiguration(item.SelectedIndex);
                }
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }

        #region Ribbon Menu Click events handler
        /// <summary>
        /// Delegates to SetDefaultScanFreq, which copies the DefaultScanDiv10 of the table at the
        /// device's selected index into the touch configuration, or does nothing if that index is
        /// out of range.
        /// </summary>
        private void SetDefault_Click(object sender, ActiproSoftware.Windows.Controls.Ribbon.Controls.ExecuteRoutedEventArgs e)
        {
            _viewModel = this.DataContext as ConfigMax11945ViewModelP12;
            if (_viewModel != null)
            {
                _viewModel.SetDefaultScanFreq();
            }
        }

        private void Clone_Click(object sender, ActiproSoftware.Windows.Controls.Ribbon.Controls.ExecuteRoutedEventArgs e)
        {
        }

        private void Delete_Click(object sender, ActiproSoftware.Windows.Controls.Ribbon.Controls.ExecuteRoutedEventArgs e)
        {
        }

        private void New_Click(object sender, ActiproSoftware.Windows.Controls.Ribbon.Controls.ExecuteRoutedEventArgs e)
        {
        }

        #endregion

        #region "Gain and Offset Set All Buttons "
        private void Gain_SetAll_Click(object sender, RoutedEventArgs e)
        {
            short v;
            // short.TryParse fails on text outside -32768 to 32767 or on non-integer text, for
            // example "40000" or "1.5"; then only the message box appears and the text box keeps
            // what the user typed.
            if (short.TryParse(GainValue.Text, out v))
            {
                var viewModel = this.DataContext as ConfigViewModel;
                if (viewModel != null)
                {
                    // IsBatchUpdate stays set while the channels are written and is cleared before
                    // the single UpdateText call, so UpdateText runs once, after every channel
                    // holds v.
                    viewModel.CalibrationTable.IsBatchUpdate = true;
                    foreach (var ch in viewModel.CalibrationTable.Channels)
                    {
                        ch.Gain = v;
                    }
                    viewModel.CalibrationTable.IsBatchUpdate = false;
                    viewModel.CalibrationTable.UpdateText();
                }
                // The input box is cleared after a valid parse even when DataContext is not a
                // ConfigViewModel and no channel was written.
                GainValue.Text = string.Empty;
            }
            else
            {
                MessageBox.Show("Invalid value for Channel Gain!", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void Offset_SetAll_Click(object sender, RoutedEventArgs e)
        {
            short v;
            // Same flow as the gain handler, but it writes each channel's Offset; an invalid entry
            // shows its own message and leaves every channel unchanged.
            if (short.TryParse(OffsetValue.Text, out v))
            {
                var viewModel = this.DataContext as ConfigViewModel;
                if (viewModel != null)
                {
                    viewModel.CalibrationTable.IsBatchUpdate = true;
                    foreach (var ch in viewModel.CalibrationTable.Channels)
                    {
                        ch.Offset = v;
                    }
                    viewModel.CalibrationTable.IsBatchUpdate = false;
                    viewModel.CalibrationTable.UpdateText();
                }
                OffsetValue.Text = string.Empty;
            }
            else
            {
                MessageBox.Show("Invalid value for Channel Offset!", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
        #endregion
    }
}
