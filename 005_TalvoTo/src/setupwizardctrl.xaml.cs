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
        /// This control's markup is an empty grid.
        /// </summary>
        public SetupWizardCtrl()
        {
            InitializeComponent();
        }
    }
}
