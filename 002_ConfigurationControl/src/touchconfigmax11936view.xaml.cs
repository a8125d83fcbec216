using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ConfigurationControl
{
    /// <summary>
    /// Interaction logic for TouchConfigView.xaml
    /// </summary>
    public partial class TouchConfigMax11936View : UserControl
    {
        public TouchConfigMax11936View()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Tests the text as it is before this key is applied, as a hex int, so "1A" gives 26; when
        /// it does not parse, the key is marked handled and dropped.
        /// </summary>
        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox == null)
            {
                return;
            }

            int intNum;
            e.Handled = !int.TryParse(textBox.Text, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out intNum);
        }
    }
}
