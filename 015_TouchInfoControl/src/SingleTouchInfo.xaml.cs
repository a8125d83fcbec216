/*
 * Code-behind for one touch slot's display control; it only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace TouchInfoControl
{
    /// <summary>
    /// SingleTouchInfo.xaml 的交互逻辑
    /// </summary>
    public partial class SingleTouchInfo : UserControl
    {
        public SingleTouchInfo()
        {
            InitializeComponent();
        }
    }
}
