/*
 * Code-behind for a private configuration user control that holds no logic beyond loading its
 * layout.
 */
using System.Windows;
using System.Windows.Controls;
using TouchController;

namespace ConfigurationControl
{
    /// <summary>
    /// Interaction logic for PrivateConfigView.xaml
    /// </summary>
    public partial class PrivateConfigMax11936View : UserControl
    {
        public PrivateConfigMax11936View()
        {
            // Creates the elements declared in this control's XAML.
            InitializeComponent();
        }
    }
}
