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
    public partial class ConfigMax11936Control : UserControl, IConfigControl
    {
        /// <summary>
        /// Never null after construction; the null checks below return empty results if it were.
        /// </summary>
        private ConfigMax11936ViewModel _viewModel;

        public ConfigMax11936Control()
        {
            InitializeComponent();
            _viewModel = new ConfigMax11936ViewModel();
            this.DataContext = _viewModel;
        }

        #region ≡≡≡ IConfigControl ≡≡≡

        // Get the protocol
        public ProtocolVersion Protocol { get { return ProtocolVersion.TouchImager; } }

        // Get the chip id
        public ChipID ChipID { get { return ChipID.MAX11936; } }

        // Get the configuration name
        public string ConfigName { get { return "MAX11936 Configuration"; } }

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
