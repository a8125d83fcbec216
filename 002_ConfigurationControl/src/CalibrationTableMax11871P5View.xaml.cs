/*
 * Code-behind for a calibration table view whose buttons copy one typed value into the gain, or
 * the offset, of every channel. Each handler parses a short from its text box and finds the
 * ConfigViewModel in the DataContext. It writes every channel between raising and lowering
 * IsBatchUpdate, then calls UpdateText a single time. An unparsable entry brings up an error box
 * and stays in the box.
 */
using System;
using System.Windows.Controls;
using System.Windows;

namespace ConfigurationControl
{
    /// <summary>
    /// Interaction logic for CalibrationTableMax11871P5View.xaml
    /// </summary>
    public partial class CalibrationTableMax11871P5View : UserControl
    {
        public CalibrationTableMax11871P5View()
        {
            InitializeComponent();
        }
        private void Gain_SetAll_Click(object sender, RoutedEventArgs e)
        {
            short rs = 0;
            // Only whole numbers in the short range, -32768 to 32767, pass; text like 70000 or 2.5
            // goes to the else branch.
            if (short.TryParse(GainValue.Text, out rs))
            {
                ConfigViewModel vModel = this.DataContext as ConfigViewModel;
                if (vModel != null)
                {
                    vModel.CalibrationTable.IsBatchUpdate = true;
                    foreach (Shared.CalibrationChannel ch in vModel.CalibrationTable.Channels)
                    {
                        ch.Gain = rs;
                    }
                    // Lowering the flag before UpdateText means the text is refreshed once, after
                    // all channels carry the new gain.
                    vModel.CalibrationTable.IsBatchUpdate = false;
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
                    foreach (Shared.CalibrationChannel ch in vModel.CalibrationTable.Channels)
                    {
                        ch.Offset = result;
                    }
                    vModel.CalibrationTable.IsBatchUpdate = false;
                    vModel.CalibrationTable.UpdateText();
                }
                // The box clears after any good parse, even when no ConfigViewModel was found and
                // no offset changed.
                OffsetValue.Text = String.Empty;
            }
            else
            {
                MessageBox.Show("Invalid value for Channel Offset!", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

    }
}
