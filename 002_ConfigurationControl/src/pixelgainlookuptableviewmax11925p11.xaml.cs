/*
 * Code-behind for a pixel gain lookup table user control; it only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using TouchController;

namespace ConfigurationControl
{
    /// <summary>
    /// Interaction logic for PixelGainLookupTableViewMax11925P11.xaml
    /// </summary>
    public partial class PixelGainLookupTableViewMax11925P11 : UserControl
    {
        public PixelGainLookupTableViewMax11925P11()
        {
            // Builds the XAML element tree; named elements stay unset until it runs.
            InitializeComponent();
        }
    }
}
