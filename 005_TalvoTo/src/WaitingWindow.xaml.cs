/*
 * Window that refuses to close until its owner sets CanClose to true; the Closing handler cancels
 * every close attempt made before that.
 */
using System.Windows;
using ActiproSoftware.Windows.Controls.Ribbon;
using System.ComponentModel;

namespace TalvoTo
{
    /// <summary>
    /// Interaction logic for WaitingWindow.xaml
    /// </summary>
    public partial class WaitingWindow : RibbonWindow
    {
        public WaitingWindow()
        {
            InitializeComponent();
        }

        public bool CanClose { get; set; }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!CanClose)
            {
                e.Cancel = true;
            }
        }
    }
}
