/*
 * Hosts the P12 configuration editor and exposes it through IConfigControl. The constructor
 * creates a ConfigMax11945ViewModelP12 and sets it as DataContext. Every member then either
 * returns a fixed protocol, chip or name, or forwards to that view model. Device assignment,
 * cloning and refresh reach the view model only through these members.
 */
using System.Windows;
using System.Windows.Controls;
using Shared;
using TouchController;

namespace ConfigurationControl
{
    public partial class ConfigMax11945ControlP12 : UserControl, IConfigControl
    {
        ConfigMax11945ViewModelP12 _viewModel;

        public ConfigMax11945ControlP12()
        {
            this.InitializeComponent();

            // The view model exists from construction on, so the null checks in the members below
            // find it set unless something later clears the field.
            _viewModel = new ConfigMax11945ViewModelP12();
            this.DataContext = _viewModel;
        }

        public ProtocolVersion Protocol
        {
            get { return ProtocolVersion.P12; }
        }

        /// <summary>
        /// A fixed value that does not depend on the device given to SetDevice.
        /// </summary>
        public ChipID ChipID
        {
            get
            {
                return ChipID.QTC800T;
            }
        }

        public string ConfigName
        {
            get
            {
                return "QTC800T Configuration";
            }
        }

        public IConfiguration Configuration
        {
            get
            {
                if (_viewModel != null)
                {
                    return _viewModel.Configuration;
                }
                return null;
            }
        }

        public void SetDevice(Device device)
        {
            if (_viewModel != null)
            {
                _viewModel.TouchDevice = device;
            }
        }

        /// <summary>
        /// Returns an empty string, not null, when there is no view model.
        /// </summary>
        public string CRC
        {
            get
            {
                if (_viewModel != null)
                {
                    return _viewModel.CRCValue;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public void CloneConfig(IConfiguration config)
        {
            if (_viewModel != null)
            {
                _viewModel.CloneConfig(config);
            }
        }

        /// <summary>
        /// Runs the comparison first and then rebuilds the frequency-table list. The
        /// bClearDirtyFlag argument is not read here.
        /// </summary>
        public void Refresh(bool bClearDirtyFlag = false)
        {
            if (_viewModel != null)
            {                
                _viewModel.CompareConfig();
                _viewModel.UpdateFreqBox();
            }
        }
    }
}
