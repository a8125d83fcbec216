using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace TalvoTo
{
	/// <summary>
	/// Interaction logic for MessageNotifierControl.xaml
	/// </summary>
	public partial class MessageNotifierControl : UserControl
	{
		public MessageNotifierControl()
		{
			// The control's XAML declares only an empty grid, so no visual content is created
			// here.
			InitializeComponent();
		}
	}
}
