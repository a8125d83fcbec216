/*
 * Private configuration user control whose code-behind only loads its XAML and defines no
 * handlers.
 */
using System.Windows;
using System.Windows.Controls;
using TouchController;

namespace ConfigurationControl
{
    /// <summary>
    /// Interaction logic for PrivateConfigView.xaml
    /// </summary>
    public partial class PrivateConfigMax11925ViewP11 : UserControl
    {
        public PrivateConfigMax11925ViewP11()
        {
            // Builds the element tree declared in the XAML markup.
            InitializeComponent();
        }
    }
}
