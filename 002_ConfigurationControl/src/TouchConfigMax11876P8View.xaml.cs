using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace ConfigurationControl
{
#pragma warning disable 0108, 0114
    public partial class TouchConfigMax11876P8View : UserControl
#pragma warning restore 0108, 0114
    {
        public TouchConfigMax11876P8View()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs before the key changes the text, so it checks the text as it stood.
        /// </summary>
        void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox == null) return;
            int i;
            // Any key but Backspace or Delete is swallowed while that text is not empty and not hex
            // fitting an int, e.g. "G1" or nine digits.
            e.Handled = e.Key != Key.Back && e.Key != Key.Delete && textBox.Text.Length > 0
                && !int.TryParse(textBox.Text, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out i);
        }
    }
}
