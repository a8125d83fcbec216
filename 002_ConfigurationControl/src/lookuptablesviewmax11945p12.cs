/*
 * Code-behind that only loads the control's XAML through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace ConfigurationControl
{
    public partial class LookupTablesViewMax11945P12 : UserControl
    {
        public LookupTablesViewMax11945P12()
        {
            this.InitializeComponent();                    
        }
    }
}
