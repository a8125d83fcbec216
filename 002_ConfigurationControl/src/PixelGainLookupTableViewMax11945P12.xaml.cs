/*
 * Code-behind for the MAX11945 P12 pixel gain lookup table view; it holds no logic beyond loading
 * its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using TouchController;

namespace ConfigurationControl
{
#pragma warning disable 0108, 0114
    public partial class PixelGainLookupTableViewMax11945P12 : UserControl
#pragma warning restore 0108, 0114
    {
        public PixelGainLookupTableViewMax11945P12()
        {
            InitializeComponent();
        }
    }
}
