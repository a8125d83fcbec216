using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Shared;
using TouchController;

namespace ConfigurationControl
{
    /// <summary>
    /// Interaction logic for ConfigControl.xaml
    /// </summary>
    public partial class ConfigMax11925ControlP11 : UserControl, IConfigControl
    {
        private ConfigMax11925ViewModelP11 _viewModel;

        public ConfigMax11925ControlP11()
        {
            InitializeComponent();
            _viewModel = new ConfigMax11925ViewModelP11();
            this.DataContext = _viewModel;
        }

        #region ≡≡≡ IConfigControl ≡≡≡

        // Get the protocol
        public ProtocolVersion Protocol { get { return ProtocolVersion.P11; } }

        // Get the chip id
        public ChipID ChipID { get { return ChipID.MAX11925; } }

        // Get the configuration name
        public string ConfigName { get { return "MAX11925 Configuration"; } }

        // Gets the configuration
        public IConfiguration Configuration { get { return _viewModel == null ? null : _viewModel.Configuration; } }

        // Set the device that this config view is mapped to
        public void SetDevice(Device device) 
        {
            if (_viewModel != null)
            {
                _viewModel.TouchDevice = device;
            }
        }

        // Get the CRC Value from the viewmodel
        public string CRC
        {
            get
            {
                // Empty string when there is no view model.
                return _viewModel == null ? string.Empty : _viewModel.CRCValue;
            }
        }

        // Set another configs values to this view's ViewModel, with all side effects.
        public void CloneConfig(IConfiguration config)
        {
            if (_viewModel != null)
            {
                _viewModel.CloneConfig(config);
            }
        }

        // Refresh config with side effects
        public void Refresh(bool bClearDirtyFlag = false)
        {
            if (_viewModel != null)
            {
                _viewModel.CompareConfig();
            }
        }

        #endregion
    }
}
