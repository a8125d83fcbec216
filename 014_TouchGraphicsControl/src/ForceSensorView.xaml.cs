using System.Windows.Controls;

namespace TouchGraphicsControl
{
    /// <summary>
    /// Interaction logic for ForceSensorView.xaml
    /// Shows the force sensors of the TouchGraphicsViewModel it inherits as DataContext.
    /// </summary>
    public partial class ForceSensorView : UserControl
    {
        public ForceSensorView()
        {
            InitializeComponent();
        }
    }
}
