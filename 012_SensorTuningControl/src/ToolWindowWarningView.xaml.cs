/*
 * Code-behind for a WPF user control whose constructor just loads the content declared in its
 * XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace SensorTuningControl
{
    /// <summary>
    /// Interaction logic for ToolWindowWarningView.xaml
    /// </summary>
    public partial class ToolWindowWarningView : UserControl
    {
        public ToolWindowWarningView()
        {
            // Must run first, so elements declared in the markup exist before any code uses them.
            InitializeComponent();
        }
    }
}
