using System.Windows;
using System.Windows.Controls;

namespace CmdControl {
    /// <summary>
    /// Interaction logic for DebugControl.xaml
    /// </summary>
    public partial class DebugControl : System.Windows.Controls.UserControl {
        /// <summary>
        /// Its TextBox binds to Cmd of whatever DataContext the parent assigns.
        /// </summary>
        public DebugControl() {
            InitializeComponent();
        }
    }
}
