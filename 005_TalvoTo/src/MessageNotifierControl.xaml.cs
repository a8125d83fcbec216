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
			// The XAML binds to a MessageNotifierViewModel set as DataContext by the host, so no
			// visual content is created here.
			InitializeComponent();
		}
	}
}
