/*
 * Hosts a user control whose only logic is loading its markup; its visibility-change handler does
 * nothing.
 */
using System.Windows;
using System.Windows.Controls;

namespace LogControl
{
    public partial class Watchview : UserControl
    {
        public Watchview()
        {
            InitializeComponent();
        }
        private void EventLog_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {            
        }
    }
}
