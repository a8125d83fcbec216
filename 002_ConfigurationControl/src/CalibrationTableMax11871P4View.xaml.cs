/*
 * Code-behind for a calibration table view whose two buttons write one typed value into the gain,
 * or the offset, of every channel. Each handler parses its text box as a short and takes the
 * ConfigViewModel from the DataContext. It sets all channels while IsBatchUpdate is true, then
 * clears the flag and calls UpdateText once. A failed parse shows an error box and leaves the text
 * in place.
 */
using System;
using System.Windows.Controls;
using System.Windows;

namespace ConfigurationControl
{
    /// <summary>
    /// Interaction logic for CalibrationTableMax11871P4View.xaml
    /// </summary>
    public partial class CalibrationTableMax11871P4View : UserControl
    {
        public CalibrationTableMax11871P4View()
        {
            InitializeComponent();
        }

        private void Gain_SetAll_Click(object sender, RoutedEventArgs e)
        {
            short result = 0;
            // TryParse accepts only whole numbers from -32768 to 32767, so input such as 40000 or
            // 1.5 falls through to the error box.
            if (short.TryParse(GainValue.Text, out result))
            {
                ConfigViewModel vModel = this.DataContext as ConfigViewModel;
                if (vModel != null)
                {
                    vModel.CalibrationTable.IsBatchUpdate = true;
                    foreach (Shared.CalibrationChannel ch in vModel.CalibrationTable.Channels)
                    {
                        ch.Gain = result;
                    }
                    // The flag is cleared before UpdateText, so that call comes after every
                    // channel holds the new gain.
                    vModel.CalibrationTable.IsBatchUpdate = false;
                    vModel.CalibrationTable.UpdateText();
                }
                // Cleared only after a good parse, even if the DataContext was not a
                // ConfigViewModel and no channel changed.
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
                    foreach (Shared.CalibrationChannel ch in vModel.CalibrationTable.Channels)
                    {
                        ch.Offset = result;
                    }
                    vModel.CalibrationTable.IsBatchUpdate = false;
                    vModel.CalibrationTable.UpdateText();
                }
                OffsetValue.Text = String.Empty;
            }
            else
            {
                MessageBox.Show("Invalid value for Channel Offset!", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

    }
}
