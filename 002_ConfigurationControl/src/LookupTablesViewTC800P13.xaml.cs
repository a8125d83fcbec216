/*
 * Code-behind for a user control that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace ConfigurationControl
{
    public partial class LookupTablesViewTC800P13 : UserControl
    {
        public LookupTablesViewTC800P13()
        {
            InitializeComponent();
        }
    }
}
