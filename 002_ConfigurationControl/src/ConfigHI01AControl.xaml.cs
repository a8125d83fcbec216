using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.IO.Ports;
using TouchController;
using Shared;

namespace ConfigurationControl
{
#pragma warning disable 0108, 0114
    public partial class ConfigHI01AControl : UserControl, IConfigControl
#pragma warning restore 0108, 0114
    {
        /// <summary>
        /// Created once in the constructor; every member below delegates to it. Protocol and chip
        /// are fixed values, independent of the connected device.
        /// </summary>
        private ConfigHI01AViewModel _viewModel;

        public ConfigHI01AControl()
        {
            InitializeComponent();

            // Initialize the DataContext to pass state to the view
            _viewModel = new ConfigHI01AViewModel();
            // Set after the view model exists so bindings in the XAML resolve against it.
            DataContext = _viewModel;
        }

        /// <summary>
        /// Get the protocol version of the active configuration.
        /// </summary>
        public ProtocolVersion Protocol { get { return ProtocolVersion.TouchImager; } }

        /// <summary>
        /// Get the chip ID of the active configuration.
        /// </summary>
        public ChipID ChipID { get { return ChipID.MAX11925; } }

        /// <summary>
        /// Get the configuration name of the active configuration.
        /// </summary>
        public string ConfigName { get { return "Touch Imager Configuration"; } }

        /// <summary>
        /// Get the active configuration object.
        /// </summary>
        public IConfiguration Configuration 
        {
            // Null when no view model is attached; otherwise the MAX11925 P11 settings set.
            get { return _viewModel == null ? null : (IConfiguration)_viewModel.Configuration; }
        }

        /// <summary>
        /// Give the control a reference to the touch device.
        /// </summary>
        public void SetDevice(Device device)
        {
            // The device is stored on the view model; without one this call is ignored.
            if (_viewModel != null)
                _viewModel.TouchDevice = device;
        }

        /// <summary>
        /// Get the configuration CRC string for display in the UI.
        /// </summary>
        public string CRC
        {
            // Empty string rather than null when there is no view model, so the UI can show it
            // directly.
            get { return _viewModel == null ? string.Empty : _viewModel.CRCValue; }
        }

        /// <summary>
        /// Clone a configuration to the current configuration.
        /// </summary>
        public void CloneConfig(IConfiguration config)
        {
            // Copies the given settings into the current set; ignored without a view model.
            if (_viewModel != null)
                _viewModel.CloneConfig(config);
        }

        public void Refresh(bool bClearDirtyFlag = false)
        {
            // Reruns the comparison of the current settings.
            if (_viewModel != null)
                _viewModel.CompareConfig();
        }
    }
}
