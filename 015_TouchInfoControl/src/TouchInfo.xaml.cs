/*
 * Hosts the touch list view and creates its own TouchInfoViewModel as DataContext. It forwards a
 * device, touch events and frames to that view model, and drops events and frames while the
 * control is not visible.
 */
using System.Windows;
using System.Windows.Controls;
using TouchController;

using Shared;

namespace TouchInfoControl
{
    /// <summary>
    /// TouchInfo.xaml 的交互逻辑
    /// </summary>
    public partial class TouchInfo : UserControl
    {
        private TouchInfoViewModel _viewModel;
        public TouchInfo()
        {
            InitializeComponent();
            _viewModel = new TouchInfoViewModel();
            DataContext = _viewModel;
        }

        public void SetDevice(Device device)
        {
            if (_viewModel != null)
            {
                // Setting the device also subscribes the view model to the device's chip state
                // changes.
                _viewModel.TouchDevice = device;
            }
        }

        /// <summary>
        /// Public so that the host can subscribe it to a device's touch event.
        /// </summary>
        public void TouchReceived_Handler(object sender, TouchEventArg e)
        {
            if (_viewModel != null && IsVisible)
            {
                _viewModel.ProcessTouch(e);
            }
        }

        public void FrameReceived_Handler(object sender, DataFrame frame)
        {
            if (_viewModel != null && IsVisible)
            {
                _viewModel.ProcessFrame(frame);
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_viewModel != null)
            {
                // TouchDevice is read without a null check, so SetDevice must be called before the
                // control's visibility changes. DataBridgeFrameIndex is reset only when the
                // control becomes visible.
                if (_viewModel.TouchDevice.IsDataBridge && (bool)e.NewValue == true)
                {
                    _viewModel.TouchDevice.DataBridgeFrameIndex = -1;
                }
            }
        }
    }
}
