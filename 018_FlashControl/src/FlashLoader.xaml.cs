using System.Windows;
using System.Windows.Controls;
using Shared;
using TouchController;

namespace FlashControl
{
	/// <summary>
	/// Interaction logic for FlashLoader.xaml
	/// </summary>
	public partial class FlashLoader : UserControl
	{
		private FlashLoaderViewModel _viewModel;

		public FlashLoader()
		{
			InitializeComponent();
			_viewModel = new FlashLoaderViewModel();
			this.DataContext = _viewModel;
		}

		public void SetDevice(Device device)
		{
			_viewModel.TouchDevice = device;
		}

		public bool IsFlashing
		{
			get { return _viewModel.IsFlashing; }
		}

		/// <summary>
		/// Picking a file switches the source to it and reads it at once, so its version shows
		/// before flashing.
		/// </summary>
		private void BrowseButton_Click(object sender, RoutedEventArgs e)
		{
			var dialog = new Microsoft.Win32.OpenFileDialog
			{
				Filter = Const.FirmwareFileFilter + "|" + Const.HexFileFilter,
				Title = "Open firmware file"
			};

			if (dialog.ShowDialog() != true)
			{
				return;
			}

			_viewModel.FirmwareFileName = dialog.FileName;
			_viewModel.UseTTSAlravikFile = false;
			_viewModel.LoadFirmware();
		}
	}
}
