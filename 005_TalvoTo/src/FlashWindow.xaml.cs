using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Shared;

namespace TalvoTo
{
	/// <summary>
	/// Interaction logic for FlashWindow.xaml
	/// </summary>
	public partial class FlashWindow : Window
	{
		public FlashWindow()
		{
			// The flash loader control is declared in XAML and carries the flashing behaviour;
			// this window only hosts it.
			InitializeComponent();
		}
	}
}
