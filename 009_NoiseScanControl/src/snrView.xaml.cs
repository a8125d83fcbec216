/*
 * SNRView hosts an SNRViewModel that wraps one SNR model. ProcessFrame passes touch frames to the
 * model and calls GoThread. OnThreadedTick, run by the thread that StartThread(200,
 * ThreadPriority.Normal) sets up, copies the model's Min and Max into bindable properties.
 */
using Shared;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Controls;

namespace NoiseScanControl
{
	/// <summary>
	/// Interaction logic for SNRView.xaml
	/// </summary>
	public partial class SNRView : UserControl
	{
		private SNRViewModel _viewModel;

		public SNRView()
		{
			InitializeComponent();
			_viewModel = new SNRViewModel();
			this.DataContext = _viewModel;
		}

		public SNRViewModel ViewModel { get { return _viewModel; } }
	}

	public class SNRViewModel : ViewModel
	{
		int _min;
		int _max;
		List<double> _colorBarList = new List<double>();
		SNR _model = new SNR();

		public SNRViewModel()
		{
			// Builds 100 color bar stops from 1.0 down to 0.01 in steps of 0.01.
			for (int i = 0; i < 100; i++)
			{
				_colorBarList.Add(1 - 0.01 * i);
			}
			StartThread(200, ThreadPriority.Normal);
		}

		public List<double> ColorBarList { get { return _colorBarList; } }
		public int Min
		{
			get { return _min; }
			set
			{
				if (_min != value)
				{
					_min = value;
					OnPropertyChanged("Min");
				}
			}
		}

		public int Max
		{
			get { return _max; }
			set
			{
				if (_max != value)
				{
					_max = value;
					OnPropertyChanged("Max");
				}
			}
		}

		public SNR Model { get { return _model; } }

		public void ShowSNR(SNR.SNRTYPE option, bool toggle)
		{
			Model.SNRType = option;
			if (toggle)
			{
				// With toggle false only the type changes; with toggle true visibility also flips.
				Model.IsSNRVisible = !Model.IsSNRVisible;
			}
		}

		public void ProcessFrame(DataFrame frame)
		{
			// Only Touch frames reach the model; all other frame types are ignored.
			if(frame.FrameType == DataFrame.Type.Touch)
			{
				Model.AddFrame(frame);
				GoThread();
			}
		}

		public void ClearFrame()
		{
			// Clears the buffer, and the model rebuilds it on the next frame.
			Model.Init();
		}

		protected override void OnThreadedTick()
		{
			Max = Model.Max;
			Min = Model.Min;
		}
	}
}
