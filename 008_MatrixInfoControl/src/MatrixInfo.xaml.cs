/*
 * Shows one matrix view of touch-controller frames by passing chosen frame buffers to a
 * MatrixInfoViewModel, which is the control's data context. SetDevice sets the device and a stage
 * ID. FrameReceived_Handler then uses both to decide, for each frame, whether a buffer reaches the
 * view model and which one. For NORVAVAN devices the ID picks a stage buffer inside the frame; for
 * other devices it is matched against the frame's report ID and the raw buffer is shown. While the
 * control is hidden, frames are dropped unless the device's frame type is Logging, and becoming
 * visible on a data-bridge device resets the bridge frame index.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TouchController;
using Shared;

namespace MatrixInfoControl
{
    public partial class MatrixInfo : UserControl
    {
        /// <summary>
        /// The view model is created once in the constructor and shared with the bindings;
        /// SetDevice and the frame handler write into this instance rather than replacing it.
        /// </summary>
        MatrixInfoViewModel _viewModel;

        /// <summary>
        /// InitializeComponent runs first to build the XAML tree, and the DataContext is assigned
        /// afterwards so the bindings resolve against the new view model.
        /// </summary>
        public MatrixInfo()
        {
            InitializeComponent();
            _viewModel = new MatrixInfoViewModel();
            this.DataContext = _viewModel;
        }

        /// <summary>
        /// Stores the device and stage ID that every later frame is judged by. The default id of -1
        /// selects the raw view in both protocol paths. The frame handler and the visibility
        /// callback read TouchDevice properties, so the device should be set before frames or
        /// visibility changes arrive.
        /// </summary>
        public void SetDevice(Device device, int id = -1)
        {
            if (_viewModel != null)
            {
                _viewModel.TouchDevice = device;
                _viewModel.ID = id;
            }
        }    

        /// <summary>
        /// Filters and routes one incoming frame. Only the first ProcessFrame argument changes
        /// between calls. The self-capacitance TX/RX, button list, button self-capacitance and
        /// button noise buffers are always passed in the same order, each followed by its length
        /// and scan count.
        /// </summary>
        public void FrameReceived_Handler(object sender, DataFrame frame)
        {
            if (_viewModel != null)
            {
                // A hidden control skips the work and clears HasData. When the device's frame type
                // is Logging, frames are still processed while the control is hidden, so the view
                // model keeps receiving data off screen.
                if (this.IsVisible == false && _viewModel.TouchDevice.TormeVanFrameType != TormeVanFrameType.Logging)
                {
                    _viewModel.HasData = false;
                    return;
                }
                else if (_viewModel.TouchDevice.IsNORVAVANProtocol == true)
                {
                    // With the NORVAVAN protocol one frame carries every stage, so ID picks a buffer
                    // rather than filtering by report. The non-raw stages are single-bit values
                    // (1, 2, 4 ... 256), and -1 means raw data. Any other ID matches no case, so
                    // the frame is ignored.
                    switch (_viewModel.ID)
                    {
                        case -1:
                            // ID -1 shows RawData here too, but unlike the report-ID path further
                            // down it accepts every frame without looking at ReportID.
                            _viewModel.ProcessFrame(
                                frame.RawData,
                                frame.SelfCapTxData, frame.LenOfTxSelfCap, frame.NumOfTxScanSelfCap, 
                                frame.SelfCapRxData, frame.LenOfRxSelfCap, frame.NumOfRxScanSelfCap,
                                frame.ButtonList2, frame.LenOfButtonList2, frame.NumOfButtonScan,
                                frame.SelfCapTxButton, frame.LenOfTxSelfCapButton, frame.NumOfTxScanSelfCapButton,
                                frame.SelfCapRxButton, frame.LenOfRxSelfCapButton, frame.NumOfRxScanSelfCapButton,
                                frame.ButtonNoise, frame.LenOfButtonNoise, frame.NumOfScanButtonNoise);
                            break;
                        case 1:
                            _viewModel.ProcessFrame(
                                frame.BaselineFrame,
                                frame.SelfCapTxData, frame.LenOfTxSelfCap, frame.NumOfTxScanSelfCap, 
                                frame.SelfCapRxData, frame.LenOfRxSelfCap, frame.NumOfRxScanSelfCap,
                                frame.ButtonList2, frame.LenOfButtonList2, frame.NumOfButtonScan,
                                frame.SelfCapTxButton, frame.LenOfTxSelfCapButton, frame.NumOfTxScanSelfCapButton,
                                frame.SelfCapRxButton, frame.LenOfRxSelfCapButton, frame.NumOfRxScanSelfCapButton,
                                frame.ButtonNoise, frame.LenOfButtonNoise, frame.NumOfScanButtonNoise);
                            break;
                        case 2:
                            _viewModel.ProcessFrame(
                                frame.AfterBaselineFrame,
                                frame.SelfCapTxData, frame.LenOfTxSelfCap, frame.NumOfTxScanSelfCap, 
                                frame.SelfCapRxData, frame.LenOfRxSelfCap, frame.NumOfRxScanSelfCap,
                                frame.ButtonList2, frame.LenOfButtonList2, frame.NumOfButtonScan,
                                frame.SelfCapTxButton, frame.LenOfTxSelfCapButton, frame.NumOfTxScanSelfCapButton,
                                frame.SelfCapRxButton, frame.LenOfRxSelfCapButton, frame.NumOfRxScanSelfCapButton,
                                frame.ButtonNoise, frame.LenOfButtonNoise, frame.NumOfScanButtonNoise);
                            break;
                        case 4:
                            _viewModel.ProcessFrame(
                                frame.AfterDisplayNoiseFilterFrame,
                                frame.SelfCapTxData, frame.LenOfTxSelfCap, frame.NumOfTxScanSelfCap, 
                                frame.SelfCapRxData, frame.LenOfRxSelfCap, frame.NumOfRxScanSelfCap,
                                frame.ButtonList2, frame.LenOfButtonList2, frame.NumOfButtonScan,
                                frame.SelfCapTxButton, frame.LenOfTxSelfCapButton, frame.NumOfTxScanSelfCapButton,
                                frame.SelfCapRxButton, frame.LenOfRxSelfCapButton, frame.NumOfRxScanSelfCapButton,
                                frame.ButtonNoise, frame.LenOfButtonNoise, frame.NumOfScanButtonNoise);
                            break;
                        case 8:
                            _viewModel.ProcessFrame(
                                frame.AfterChargerNoiseFilterFrame,
                                frame.SelfCapTxData, frame.LenOfTxSelfCap, frame.NumOfTxScanSelfCap, 
                                frame.SelfCapRxData, frame.LenOfRxSelfCap, frame.NumOfRxScanSelfCap,
                                frame.ButtonList2, frame.LenOfButtonList2, frame.NumOfButtonScan,
                                frame.SelfCapTxButton, frame.LenOfTxSelfCapButton, frame.NumOfTxScanSelfCapButton,
                                frame.SelfCapRxButton, frame.LenOfRxSelfCapButton, frame.NumOfRxScanSelfCapButton,
                                frame.ButtonNoise, frame.LenOfButtonNoise, frame.NumOfScanButtonNoise);
                            break;
                        case 16:
                            _viewModel.ProcessFrame(
                                frame.AfterPalmRejectionFrame,
                                frame.SelfCapTxData, frame.LenOfTxSelfCap, frame.NumOfTxScanSelfCap,
                                frame.SelfCapRxData, frame.LenOfRxSelfCap, frame.NumOfRxScanSelfCap,
                                frame.ButtonList2, frame.LenOfButtonList2, frame.NumOfButtonScan,
                                frame.SelfCapTxButton, frame.LenOfTxSelfCapButton, frame.NumOfTxScanSelfCapButton,
                                frame.SelfCapRxButton, frame.LenOfRxSelfCapButton, frame.NumOfRxScanSelfCapButton,
                                frame.ButtonNoise, frame.LenOfButtonNoise, frame.NumOfScanButtonNoise);
                            break;
                        case 32:
                            _viewModel.ProcessFrame(
                                frame.WaterMapImage,
                                frame.SelfCapTxData, frame.LenOfTxSelfCap, frame.NumOfTxScanSelfCap,
                                frame.SelfCapRxData, frame.LenOfRxSelfCap, frame.NumOfRxScanSelfCap,
                                frame.ButtonList2, frame.LenOfButtonList2, frame.NumOfButtonScan,
                                frame.SelfCapTxButton, frame.LenOfTxSelfCapButton, frame.NumOfTxScanSelfCapButton,
                                frame.SelfCapRxButton, frame.LenOfRxSelfCapButton, frame.NumOfRxScanSelfCapButton,
                                frame.ButtonNoise, frame.LenOfButtonNoise, frame.NumOfScanButtonNoise);
                            break;
                        case 64:
                            _viewModel.ProcessFrame(
                                frame.AfterWaterRejectionBlob,
                                frame.SelfCapTxData, frame.LenOfTxSelfCap, frame.NumOfTxScanSelfCap,
                                frame.SelfCapRxData, frame.LenOfRxSelfCap, frame.NumOfRxScanSelfCap,
                                frame.ButtonList2, frame.LenOfButtonList2, frame.NumOfButtonScan,
                                frame.SelfCapTxButton, frame.LenOfTxSelfCapButton, frame.NumOfTxScanSelfCapButton,
                                frame.SelfCapRxButton, frame.LenOfRxSelfCapButton, frame.NumOfRxScanSelfCapButton,
                                frame.ButtonNoise, frame.LenOfButtonNoise, frame.NumOfScanButtonNoise);
                            break;
                        case 128:
                            _viewModel.ProcessFrame(
                                frame.AfterWaterRejectionFrame,
                                frame.SelfCapTxData, frame.LenOfTxSelfCap, frame.NumOfTxScanSelfCap,
                                frame.SelfCapRxData, frame.LenOfRxSelfCap, frame.NumOfRxScanSelfCap,
                                frame.ButtonList2, frame.LenOfButtonList2, frame.NumOfButtonScan,
                                frame.SelfCapTxButton, frame.LenOfTxSelfCapButton, frame.NumOfTxScanSelfCapButton,
                                frame.SelfCapRxButton, frame.LenOfRxSelfCapButton, frame.NumOfRxScanSelfCapButton,
                                frame.ButtonNoise, frame.LenOfButtonNoise, frame.NumOfScanButtonNoise);
                            break;
                        case 256:
                            // Stage 256 is the highest one handled and shows Baseline2DDiffFrame;
                            // a larger ID such as 512 falls through the switch and the frame is
                            // dropped.
                            _viewModel.ProcessFrame(
                                frame.Baseline2DDiffFrame,
                                frame.SelfCapTxData, frame.LenOfTxSelfCap, frame.NumOfTxScanSelfCap,
                                frame.SelfCapRxData, frame.LenOfRxSelfCap, frame.NumOfRxScanSelfCap,
                                frame.ButtonList2, frame.LenOfButtonList2, frame.NumOfButtonScan,
                                frame.SelfCapTxButton, frame.LenOfTxSelfCapButton, frame.NumOfTxScanSelfCapButton,
                                frame.SelfCapRxButton, frame.LenOfRxSelfCapButton, frame.NumOfRxScanSelfCapButton,
                                frame.ButtonNoise, frame.LenOfButtonNoise, frame.NumOfScanButtonNoise);
                            break;
                    }
                    // This return keeps an NORVAVAN frame from also reaching the report-ID filter
                    // below, which would process it a second time as raw data.
                    return;
                }
                else if (_viewModel.ID == -1 || (int)frame.ReportID == 2051 + _viewModel.ID ||
                    ((int)frame.ReportID == 2048 && _viewModel.ID == _viewModel.TouchDevice.RawStage))
                {
                    // Reached only for non-NORVAVAN devices. A frame passes when ID is -1, which
                    // accepts every frame; when its report ID equals 2051 plus ID, so ID 3 accepts
                    // report 2054; or when the report ID is 2048 and ID equals the device's
                    // RawStage. In every case RawData is shown, so the report ID alone decides
                    // which stage appears. Frames that match none of these are ignored and HasData
                    // is left as it was.
                    _viewModel.ProcessFrame(
                        frame.RawData,
                        frame.SelfCapTxData, frame.LenOfTxSelfCap, frame.NumOfTxScanSelfCap,
                        frame.SelfCapRxData, frame.LenOfRxSelfCap, frame.NumOfRxScanSelfCap,
                        frame.ButtonList2, frame.LenOfButtonList2, frame.NumOfButtonScan,
                        frame.SelfCapTxButton, frame.LenOfTxSelfCapButton, frame.NumOfTxScanSelfCapButton,
                        frame.SelfCapRxButton, frame.LenOfRxSelfCapButton, frame.NumOfRxScanSelfCapButton,
                        frame.ButtonNoise, frame.LenOfButtonNoise, frame.NumOfScanButtonNoise);
                }
            }
        }

        /// <summary>
        /// When the control becomes visible on a data-bridge device, DataBridgeFrameIndex is reset
        /// to -1. Hiding the control, or a device that is not a data bridge, leaves the index
        /// unchanged. e.NewValue holds the new IsVisible value as a boxed bool.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_viewModel != null && _viewModel.TouchDevice.IsDataBridge && (bool)e.NewValue)
            {
                _viewModel.TouchDevice.DataBridgeFrameIndex = -1;
            }
        }

    }
}
