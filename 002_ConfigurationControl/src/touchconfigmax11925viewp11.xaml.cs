using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ConfigurationControl
{
    /// <summary>
    /// Interaction logic for TouchConfigView.xaml
    /// </summary>
    public partial class TouchConfigMax11925ViewP11 : UserControl
    {
        public TouchConfigMax11925ViewP11()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Tests the text as it is before this key is applied, as a hex int, so "1A" gives 26; when
        /// it is not empty and does not parse, any key but Back and Delete is marked handled and dropped.
        /// </summary>
        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox == null)
            {
                return;
            }

            int intNum;
            e.Handled = textBox.Text.Length > 0 && e.Key != Key.Back && e.Key != Key.Delete
                && !int.TryParse(textBox.Text, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out intNum);
        }
    }
}
