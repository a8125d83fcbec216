using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Shared;
using System.Globalization;

namespace ConfigurationControl
{
    /// <summary>
    /// Interaction logic for TabView.xaml
    /// </summary>
    public partial class TabView : UserControl
    {
        public TabView()
        {
            InitializeComponent();
        }

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            TextBox t = sender as TextBox;

            if ((t) == null)
                return;

            int value;

            // Apart from Back and Delete, the key is blocked when the non-empty text before the key is
            // applied fails to parse as hex. For example, "1F" passes and "1G" blocks.
            e.Handled = t.Text.Length > 0 && e.Key != Key.Back && e.Key != Key.Delete
                && !int.TryParse(t.Text, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out value);
        }
    }
}
