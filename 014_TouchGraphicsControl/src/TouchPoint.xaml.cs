/*
 * Code-behind for a user control that only loads its XAML layout through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Shared;

namespace TouchGraphicsControl
{
    /// <summary>
    /// Interaction logic for TouchPoint.xaml
    /// </summary>
    public partial class TouchPoint : UserControl
    {
        public TouchPoint()
        {
            InitializeComponent();
        }
    }
}
