/*
 * Code-behind for a user control that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace ConfigurationControl
{
    public partial class PixelGainLookupTableViewTC800P13 : UserControl
    {
        public PixelGainLookupTableViewTC800P13()
        {
            InitializeComponent();
        }
    }
}
