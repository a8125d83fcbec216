/*
 * Shows a scrolling, colour-coded log of command messages and lets the user clear it or save it as
 * text. PostMessage can be handed to an event as its handler; each call indents, colours and
 * appends one line to the rich text box on the UI thread, and may also copy that line into the
 * event's report list. The page width only grows to fit the widest line so far, until Clear resets
 * it to zero.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Shared;
using Microsoft.Win32;
using System.Windows.Documents;
using System.Windows.Threading;

namespace LogControl
{
    /// <summary>
    /// Interaction logic for CommandLogView.xaml
    /// </summary>
    public partial class CommandLogView : UserControl
    {
        public CommandLogView()
        {
            InitializeComponent();
        }
        public void PostMessage(object sender, CommandLogEventArg e)
        {
            // Invoke is synchronous, so a caller on a worker thread blocks until the line has been
            // appended at Render priority.
            Dispatcher.Invoke(DispatcherPriority.Render, new System.Action(
                delegate
                {         
                    if (null == richTextBox) {
                        return;
                    }
                    SolidColorBrush foreground = null;
                    switch (e.MessageColor)
                    {
                        case LogColors.Black:
                            foreground = new SolidColorBrush(Colors.Black);
                            break;
                        case LogColors.Blue:
                            foreground = new SolidColorBrush(Colors.Blue);
                            break;
                        case LogColors.Red:
                            foreground = new SolidColorBrush(Colors.Red);
                            break;
                    }
                    TextRange tr = new TextRange(richTextBox.Document.ContentEnd, richTextBox.Document.ContentEnd);
                    // Each level above One adds three spaces; for example, if (int)e.Level is 3,
                    // the prefix is 6 spaces.
                    string space = (e.Level == LogLevels.One) ? "" : new string(' ', ((int)e.Level - 1) * 3);
                    string message = space + e.Message;
                    // The report receives the indented text without the trailing line break.
                    if (e.DetailedReport != null) {
                        e.DetailedReport.Add(message);
                    }
                    
                    // The range is empty and sits at ContentEnd, so setting its Text appends
                    // rather than replaces.
                    tr.Text = message + "\r\n";
                    tr.ApplyPropertyValue(TextElement.ForegroundProperty, foreground);
                    FormattedText ft = new FormattedText(tr.Text, System.Globalization.CultureInfo.GetCultureInfo("en-us"),
                        FlowDirection.LeftToRight, new Typeface("Courier New"), this.FontSize = 14, foreground);
                    // The text is measured in Courier New so the page can be widened to fit the
                    // longest line.
                    if (Double.IsNaN(richTextBox.Document.PageWidth) || richTextBox.Document.PageWidth < ft.Width)
                    {
                        richTextBox.Document.PageWidth = ft.Width;
                    }
                }));
        }

        private void ButtonClear_Click(object sender, RoutedEventArgs e)
        {
            richTextBox.Document.Blocks.Clear();
            // Resetting the width to zero lets the growth check in PostMessage start over from the
            // next message.
            richTextBox.Document.PageWidth = 0;
            TextRange newLineTr = new TextRange(richTextBox.Document.ContentEnd, richTextBox.Document.ContentEnd);
            newLineTr.Text = "\r\n";
            richTextBox.ScrollToEnd();
        }

        private void ButtonSave_Click(object sender, RoutedEventArgs e)
        {
            var saveFileDialog = new SaveFileDialog();
            saveFileDialog.AddExtension = true;
            saveFileDialog.DefaultExt = "*.txt";
            saveFileDialog.Filter = "TXT (*.txt)|*.txt";
            saveFileDialog.OverwritePrompt = true;
            if (saveFileDialog.ShowDialog() == true)
            {
                using (StreamWriter writer = new StreamWriter(saveFileDialog.FileName))
                {                   
                    // The range covers the whole document, so each saved line keeps the line break
                    // it was appended with.
                    TextRange range = new TextRange(richTextBox.Document.ContentStart,richTextBox.Document.ContentEnd);
                    String s = range.Text;                     
                    writer.Write(s);
                }
            }
        }

        private void richTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Every append raises TextChanged, so the view keeps following the newest message.
            richTextBox.ScrollToEnd();
        }
    }
}
