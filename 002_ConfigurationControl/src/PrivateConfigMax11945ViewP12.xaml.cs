using System.Windows;
using System.Windows.Controls;

namespace ConfigurationControl
{
#pragma warning disable 0108, 0114
    public partial class PrivateConfigMax11945ViewP12 : UserControl
#pragma warning restore 0108, 0114
    {
        /// <summary>
        /// Layout only; the XAML shows the private configuration values in a named grid.
        /// </summary>
        public PrivateConfigMax11945ViewP12()
        {
            InitializeComponent();
        }
    }
}
