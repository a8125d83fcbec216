/*
 * Code-behind for a user control that only loads its XAML layout and adds no handlers or state.
 */
using System.Windows;
using System.Windows.Controls;
using TouchController;

namespace ConfigurationControl
{
    /// <summary>
    /// Interaction logic for LookupTablesViewMax11925P11.xaml
    /// </summary>
    public partial class LookupTablesViewMax11925P11 : UserControl
    {
        public LookupTablesViewMax11925P11()
        {
            // Builds the element tree declared in XAML.
            InitializeComponent();
        }
    }
}
