using System.Windows;
using System.Windows.Controls;


namespace TalvoTo
{
    /// <summary>
    /// Interaction logic for WaitWindow.xaml
    /// </summary>
    public partial class WaitWindow : Window
    {
        /// <summary>
        /// Holds no logic. Title, size, owner-centred placement and text all come from XAML.
        /// </summary>
        public WaitWindow()
        {
            InitializeComponent();
        }
    }
}
