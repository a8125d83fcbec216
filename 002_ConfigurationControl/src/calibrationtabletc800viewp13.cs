/*
 * Code-behind for the TC800 calibration table view, which sends selections and commands to the
 * view model found in DataContext. Frequency-table selection and the default-frequency command
 * need a ConfigTC800ViewModelP13, and the gain and offset set-all buttons need only a
 * ConfigViewModel. If DataContext is of some other type, these handlers return without effect.
 * Each set-all button turns the text box content into a short, assigns it to every channel of the
 * current calibration table while IsBatchUpdate is set, and then calls UpdateText once.
 */
using System.Windows;
using System.Windows.Controls;
using Shared;

namespace ConfigurationControl
{
    /// <summary>
    /// Interaction logic for CalibrationTableTC800ViewP13.xaml
    /// </summary>
    public partial class CalibrationTableTC800ViewP13 : UserControl
    {
        /// <summary>
        /// Overwritten from DataContext by each handler that uses it; it becomes null if
        /// DataContext is not a ConfigTC800ViewModelP13.
        /// </summary>
        private ConfigTC800ViewModelP13 _viewModel;

        public CalibrationTableTC800ViewP13()
        {
            this.InitializeComponent();            
        }

        private void FreqIndexSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _viewModel = this.DataContext as ConfigTC800ViewModelP13;
            if (_viewModel != null)
            {
                var item = sender as ComboBox;

                if (item == null) 
                { 
                    return;
                }
                // SelectConfiguration is called only while the drop-down is open or the selection
                // box is highlighted; a selection change that happens while the box is in neither
                // state is ignored.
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
        /// Calls SetDefaultScanFreq, which copies the DefaultScanDiv10 of the table at the device's
        /// selected index into the touch configuration; an out-of-range index makes it a no-op.
        /// </summary>
        private void SetDefault_Click(object sender, ActiproSoftware.Windows.Controls.Ribbon.Controls.ExecuteRoutedEventArgs e)
        {
            _viewModel = this.DataContext as ConfigTC800ViewModelP13;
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
            // The entry must parse as a whole number from -32768 to 32767; text such as "70000" or
            // "abc" fails, shows the message and keeps the text box content for correction.
            if (short.TryParse(GainValue.Text, out v))
            {
                var viewModel = this.DataContext as ConfigViewModel;
                if (viewModel != null)
                {
                    // Every channel is written while IsBatchUpdate is set, and the flag is cleared
                    // before UpdateText, so UpdateText runs once after all channels carry v.
                    viewModel.CalibrationTable.IsBatchUpdate = true;
                    foreach (var ch in viewModel.CalibrationTable.Channels)
                    {
                        ch.Gain = v;
                    }
                    viewModel.CalibrationTable.IsBatchUpdate = false;
                    viewModel.CalibrationTable.UpdateText();
                }
                // Cleared after any valid parse, even when DataContext is not a ConfigViewModel
                // and nothing was assigned.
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
            // Mirrors the gain handler for each channel's Offset, with its own error message when
            // the entry does not parse.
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
