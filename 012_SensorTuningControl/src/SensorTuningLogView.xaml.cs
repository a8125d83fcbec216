/*
 * Shows tuning log messages in a rich text box. It handles the view model's PostMessage event by
 * appending each message as a colored line on the UI thread. It grows the document's page width to
 * the widest line measured so far. The clear button empties the text and resets that width.
 */
using System.Windows;
using System.Windows.Controls;

using Shared;
using System.Windows.Media;
using System.Windows.Documents;
using System.Globalization;

namespace SensorTuningControl
{
    /// <summary>
    /// Interaction logic for SensorTuningLogView.xaml
    /// </summary>
    public partial class SensorTuningLogView : UserControl
    {
        public SensorTuningLogView(SensorTuningLogViewModel viewModel)
        {
            InitializeComponent();
            // This check runs after InitializeComponent and throws a plain Exception.
            if (viewModel == null)
            {
                throw new System.Exception("Can't create SensorTuningLogView: viewModel is NULL.");
            }

            this.DataContext = viewModel;
            viewModel.PostMessage += new System.EventHandler<CommandLogEventArg>(PostMessage);
        }

        private void PostMessage(object sender, CommandLogEventArg e)
        {
            // Dispatcher.Invoke runs the append on the UI thread whichever thread raised the
            // event, and the caller waits until it finishes.
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, new System.Action(() =>
            {
                if (richTextBox == null)
                {
                    return;
                }
                // Any color other than these three leaves foreColor null.
                SolidColorBrush foreColor = null;
                switch (e.MessageColor)
                {
                    case LogColors.Black:
                        foreColor = new SolidColorBrush(Colors.Black);
                        break;
                    case LogColors.Blue:
                        foreColor = new SolidColorBrush(Colors.Blue);
                        break;
                    case LogColors.Red:
                        foreColor = new SolidColorBrush(Colors.Red);
                        break;
                }

                // An empty range at ContentEnd, so setting its Text appends at the end of the
                // document.
                TextRange tr = new TextRange(richTextBox.Document.ContentEnd, richTextBox.Document.ContentEnd);
                tr.Text = e.Message + "\r\n";

                tr.ApplyPropertyValue(TextElement.ForegroundProperty, foreColor);

                // The FontSize = 14 argument also assigns 14 to this control's FontSize before it
                // is passed to the measurement.
                FormattedText formattedText = new FormattedText(
                    tr.Text,
                    CultureInfo.GetCultureInfo("en-us"),
                    FlowDirection.LeftToRight,
                    new Typeface("Courier New"),
                    FontSize = 14,
                    foreColor);

                // A NaN page width means automatic width. Setting it to the measured line width,
                // and only ever raising it, stops long lines from wrapping.
                if (double.IsNaN(richTextBox.Document.PageWidth) || richTextBox.Document.PageWidth < formattedText.Width)
                {
                    richTextBox.Document.PageWidth = formattedText.Width;
                }
            }));
        }


        #region Events

        private void ButtonClear_Click(object sender, RoutedEventArgs e)
        {
            // Only index 0 is handled, so any other selection makes the button do nothing.
            int index = outputComboBox.SelectedIndex;
            switch (index)
            {
                case 0:     //Text Output
                    richTextBox.Document.Blocks.Clear();
                    richTextBox.ScrollToEnd();
                    // Resets the width so it grows again from the next message.
                    richTextBox.Document.PageWidth = 0;
                    break;
            }
        }

        private void richTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Keeps the newest line in view after each change.
            richTextBox.ScrollToEnd();
        }

        #endregion

    }
}
