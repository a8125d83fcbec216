/*
 * Code-behind for the MAX11876 P8 private configuration view; its only work is loading the XAML
 * layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace ConfigurationControl
{
#pragma warning disable 0108, 0114
    public partial class PrivateConfigMax11876P8View : UserControl
#pragma warning restore 0108, 0114
    {
        public PrivateConfigMax11876P8View()
        {
            InitializeComponent();
        }
    }
}
