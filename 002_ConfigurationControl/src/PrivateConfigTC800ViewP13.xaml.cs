/*
 * Code-behind for a user control that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace ConfigurationControl
{
    public partial class PrivateConfigTC800ViewP13 : UserControl
    {
        public PrivateConfigTC800ViewP13()
        {
            InitializeComponent();
        }
    }
}
