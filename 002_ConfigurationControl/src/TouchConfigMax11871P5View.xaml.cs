using System;
using System.Windows.Controls;
using System.Windows.Input;

namespace ConfigurationControl
{
    /// <summary>
    /// Interaction logic for TouchConfigMax11871P5View.xaml
    /// </summary>
    public partial class TouchConfigMax11871P5View : UserControl
    {
        public TouchConfigMax11871P5View()
        {
            InitializeComponent();
        }

        /// <summary>
        /// This tests the text as it was before the key is applied. While that text is not empty and
        /// does not parse as hex, such as with a 0x prefix, keys other than Back and Delete are swallowed.
        /// </summary>
        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox == null)
                return;

            int intTest;
            e.Handled = textBox.Text.Length != 0 && e.Key != Key.Back && e.Key != Key.Delete && !Int32.TryParse(
                            textBox.Text,
                            System.Globalization.NumberStyles.HexNumber,
                            System.Globalization.CultureInfo.CurrentCulture,
                            out intTest);
        }
    }
}
