/*
 * Code-behind for a private-configuration view that only loads its XAML layout, with no handlers
 * of its own.
 */
using System.Windows.Controls;

namespace ConfigurationControl
{
    /// <summary>
    /// Interaction logic for PrivateConfigMax11871P5View.xaml
    /// </summary>
    public partial class PrivateConfigMax11871P5View : UserControl
    {
        public PrivateConfigMax11871P5View()
        {
            InitializeComponent();
        }
    }
}
