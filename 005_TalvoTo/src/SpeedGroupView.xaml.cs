/*
 * Code-behind for a user control whose constructor only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace TalvoTo
{
    /// <summary>
    /// SpeedGroupView.xaml 的交互逻辑
    /// </summary>
    public partial class SpeedGroupView : UserControl
    {
        public SpeedGroupView()
        {
            InitializeComponent();
        }
    }
}
