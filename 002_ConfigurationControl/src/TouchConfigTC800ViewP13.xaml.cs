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
            // The check runs on the text before the pressed key is applied, so every key is
            // blocked while that text is not hex.
            e.Handled = !int.TryParse(textBox.Text, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out value);
        }
    }
}
