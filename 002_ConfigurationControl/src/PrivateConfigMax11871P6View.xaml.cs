/*
 * Code-behind for a private-configuration view that only loads its XAML, with no handlers of its
 * own.
 */
using System.Windows.Controls;

namespace ConfigurationControl
{
    /// <summary>
    /// Interaction logic for PrivateConfigFP31P6View.xaml
    /// </summary>
    public partial class PrivateConfigMax11871P6View : UserControl
    {
        public PrivateConfigMax11871P6View()
        {
            InitializeComponent();
        }
    }
}
