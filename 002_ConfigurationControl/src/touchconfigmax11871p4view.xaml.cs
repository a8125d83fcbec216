/*
 * Code-behind for a touch configuration view that does nothing beyond loading its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace ConfigurationControl
{
    /// <summary>
    /// Interaction logic for TouchConfigView.xaml
    /// </summary>
    public partial class TouchConfigMax11871P4View : UserControl
    {
        public TouchConfigMax11871P4View()
        {
            // Loads the XAML-declared element tree for this view.
            InitializeComponent();
        }
    }
}
