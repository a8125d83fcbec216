/*
 * Opens the log file in Notepad when the user clicks the error text, but only if the bound view
 * model has a last error message and the log file exists on disk.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;
using System.IO;

namespace TalvoTo
{
	/// <summary>
	/// Interaction logic for ErrorGadget.xaml
	/// </summary>
	public partial class ErrorGadget : UserControl
	{
		public ErrorGadget()
		{
			InitializeComponent();
		}

		private void TextBlockMouseDown(object sender, MouseButtonEventArgs e)
		{
			ErrorGadgetViewModel viewModel = this.DataContext as ErrorGadgetViewModel;
			if (viewModel == null || string.IsNullOrEmpty(viewModel.LastErrorMessage))
				return;

			if (File.Exists(Shared.Logger.LogFile))
				Process.Start("notepad.exe", Shared.Logger.LogFile);
		}
	}
}
