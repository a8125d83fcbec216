using System.Windows;
using System.Windows.Controls;
using TouchController;

namespace AlgorithmTuningControl
{
	/// <summary>
	/// Algorithm parameters of the touch fusion configuration on the tormeVan bridge. Save sends
	/// them to the device; Undo reads them back from it.
	/// </summary>
	public partial class AlgorithmTuningCtrl : UserControl
	{
		private AlgorithmTuningViewModel _viewModel;

		public AlgorithmTuningCtrl()
		{
			InitializeComponent();
			_viewModel = new AlgorithmTuningViewModel();
			this.DataContext = _viewModel;
		}

		public void SetDevice(Device device)
		{
			_viewModel.TouchDevice = device;
		}

		public bool IsRunning
		{
			get { return _viewModel.IsRunning; }
		}

		public bool IsDirty
		{
			get { return _viewModel.IsDirty; }
		}

		/// <summary>
		/// Drops unsaved edits and reads the parameters from the device again.
		/// </summary>
		public void Reset()
		{
			_viewModel.Load();
		}

		private void SaveBtn_Click(object sender, RoutedEventArgs e)
		{
			if (_viewModel.IsRunning)
			{
				return;
			}

			if (MessageBox.Show(
				"tormeVan Studio will save changes to device, do you want to proceed?",
				"tormeVan Studio",
				MessageBoxButton.YesNo,
				MessageBoxImage.Question) == MessageBoxResult.Yes)
			{
				_viewModel.StartSave();
			}
		}

		private void UndoBtn_Click(object sender, RoutedEventArgs e)
		{
			if (_viewModel.IsRunning)
			{
				return;
			}

			if (MessageBox.Show(
				"tormeVan Studio will cancel changes, do you want to proceed?",
				"tormeVan Studio",
				MessageBoxButton.YesNo,
				MessageBoxImage.Question) == MessageBoxResult.Yes)
			{
				_viewModel.Load();
			}
		}
	}
}
