using System.Globalization;
using System.Windows.Controls;
using System.Windows.Input;

namespace ConfigurationControl
{
    public partial class TouchConfigTC800ViewP13 : UserControl
    {
        public TouchConfigTC800ViewP13()
        {
            InitializeComponent();
        }

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox == null)
                return;

            int value;
            // The check runs on the text before the pressed key is applied, so while non-empty
            // text is not hex only Backspace and Delete get through.
            e.Handled = textBox.Text.Length > 0 && e.Key != Key.Back && e.Key != Key.Delete
                && !int.TryParse(textBox.Text, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out value);
        }
    }
}
