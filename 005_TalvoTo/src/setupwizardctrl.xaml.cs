using System.Windows.Controls;
using System.Windows;
using Microsoft.Win32;
using TouchController;
using Shared;

namespace TalvoTo
{
    public partial class SetupWizardCtrl : UserControl
    {
        /// <summary>
        /// The markup only shows the device and file of the inherited MainViewModel and the wizard
        /// pages; the ribbon's Wizard tab drives the pages.
        /// </summary>
        public SetupWizardCtrl()
        {
            InitializeComponent();
        }
    }
}
