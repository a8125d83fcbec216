using System.Windows.Controls;

namespace TalvoTo
{
    /// <summary>
    /// Interaction logic for WizardButtonPage.xaml
    /// </summary>
    public partial class WizardButtonPage : UserControl
    {
        /// <summary>
        /// Holds no logic beyond loading its XAML.
        /// </summary>
        public WizardButtonPage()
        {
            InitializeComponent();
        }
    }
}
