using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TouchController;

namespace ConfigurationControl
{
#pragma warning disable 0108, 0114
    public partial class TouchConfigMax11945ViewP12 : UserControl
#pragma warning restore 0108, 0114
    {
        public TouchConfigMax11945ViewP12()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs before the key changes the text, so the text it checks is what the box held before
        /// this key.
        /// </summary>
        void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox == null) return;
            int i;
            // Apart from Backspace and Delete, a key is swallowed while that text is non-empty and
            // not hex that fits an int: "1A2B" passes, "G1" blocks.
            e.Handled = e.Key != Key.Back && e.Key != Key.Delete && textBox.Text.Length > 0
                && !int.TryParse(textBox.Text, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out i);
        }
    }
}
