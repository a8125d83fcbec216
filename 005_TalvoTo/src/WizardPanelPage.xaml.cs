/*
 * Code-behind for a wizard page control; it only loads the page's XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;
using TouchController;

namespace TalvoTo
{
    /// <summary>
    /// Interaction logic for WizardPanelPage.xaml
    /// </summary>
    public partial class WizardPanelPage : UserControl
    {
        public WizardPanelPage()
        {
            InitializeComponent();
        }
    }
}
