/*
 * A WPF user control that builds a TouchGraphicsViewModel over its XAML canvas, makes it the data
 * context and passes device setup, touches, data frames, resizing, snapshots and clearing on to
 * it. Frames also reach the SNR view's model while the device is in raw data mode, and a chip
 * turning Ready clears that model's frame. Keyboard input goes to the 3D chart only while the
 * chart is visible. FrameReceived_Handler and ResizeDrawing read TouchDevice without a null check,
 * so a device should be set first, as through SetDevice.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Shared;
using TouchController;
using NoiseScanControl;

namespace TouchGraphicsControl
{
    /// <summary>
    /// Interaction logic for TouchGraphics.xaml
    /// </summary>
    public partial class TouchGraphics : UserControl
    {
        private TouchGraphicsViewModel _viewModel;

        /// <summary>
        /// Gives the same result as returning _viewModel directly: the instance, or null when none
        /// exists.
        /// </summary>
        public TouchGraphicsViewModel TouchGraphic
        {
            get
            {
                if (_viewModel != null)
                {
                    return _viewModel;
                }
                return null;
            }
        }

        public SNRViewModel SnrViewModel
        {
            get
            {
                return SNRView.ViewModel;
            }
        }

        public TouchGraphics()
        {
            InitializeComponent();
            // The view model takes the canvas element from the XAML, so InitializeComponent has to
            // run first or canvas would still be null.
            _viewModel = new TouchGraphicsViewModel(canvas); ;
            this.DataContext = _viewModel;
        }

        public DrawingOption Option
        {
            get 
            {
                if(_viewModel != null)
                {
                    return _viewModel.Option;
                }
                // With no view model, the getter reports Points and the setter drops the value.
                return DrawingOption.Points;
            }
            set
            {
                if (_viewModel != null)
                {
                    _viewModel.Option = value;
                }
            }
        }

        public bool AutoClearOption
        {
            get
            {
                return (_viewModel != null) && (_viewModel.AutoClearOption);
            }
            set
            {
                if (_viewModel != null)
                {
                    _viewModel.AutoClearOption = value;
                }
            }
        }

        public void SetDevice(Device device)
        {
            if (_viewModel != null)
            {
                // The same device goes to both the touch view model and the SNR model, so both
                // read from one device.
                device.ChipStateChanged += Device_ChipStateChanged;
                _viewModel.TouchDevice = device;
                SNRView.ViewModel.Model.TouchDevice = device;
            }
        }

        private void Device_ChipStateChanged(object sender, StateChangeEventArg e)
        {
            // Only a change to Ready clears the SNR frame; every other state leaves it as it is.
            if ((_viewModel != null) && (e.State == STATE.Ready))
            {
                SNRView.ViewModel.ClearFrame();
            }
        }

        public void TouchReceived_Handler(object sender, TouchEventArg e)
        {
            if (_viewModel != null)
            {
                _viewModel.ProcessTouch(e);
            }
        }

        public void FrameReceived_Handler(object sender, DataFrame frame)
        {
            if (_viewModel != null)
            {
                _viewModel.ProcessFrame(frame);
                // The touch view model draws every frame, but the SNR view gets frames only in raw
                // data mode.
                if (_viewModel.TouchDevice.DataMode == DataMode.Raw)
                {
                    SNRView.ViewModel.ProcessFrame(frame);
                }
            }
        }

        public void ResizeDrawing()
        {
            if (_viewModel != null)
            {
                _viewModel.ReszieDrawing();
                // In production mode the drawing is resized, but the three graphs are not reset.
                if (!_viewModel.TouchDevice.IsInProductionMode)
                {
                    // The reset handlers are called directly, with this control as sender and no
                    // event args.
                    ButtonGraph.Reset_Click(this, null);
                    SelfCapTxGraph.Reset_Click(this, null);
                    SelfCapRxGraph.Reset_Click(this, null);
                }
            }
        }

        public void ShowSNR(SNR.SNRTYPE option, bool toggle)
        {
            SNRView.ViewModel.ShowSNR(option, toggle);
        }

        public void Snapshot()
        {
            if (_viewModel != null)
            {
            _viewModel.Snapshot();
                }
        }

        public void ClearDrawing()
        {
            if (_viewModel != null)
            {
                _viewModel.ClearDrawing();
            }
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_viewModel != null)
            {
                // For example, a new size of 600 high by 800 wide gives ChangeSize a height of 480
                // and a width of 700.
                _viewModel.ChangeSize((int)(e.NewSize.Height - 120), (int)(e.NewSize.Width - 100), false);
            }
        }

        private void UserControl_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            //key board input
            if (Wpf3DChart.IsVisible)
            {
                // The chart's return value is dropped here, unlike in OnKeyDown below.
                Wpf3DChart.OnKeyDown(e.Key);
            }
        }

        /// <summary>
        /// Returns the chart's result while it is visible and false otherwise, so the caller can
        /// tell whether the key was handled.
        /// </summary>
        public bool OnKeyDown(Key key)
        {
            if (Wpf3DChart.IsVisible)
            {
                return Wpf3DChart.OnKeyDown(key);
            }
            return false;
        }
    }
}
