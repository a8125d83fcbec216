/*
 * Hosts the P13 configuration editor behind IConfigControl. The constructor creates a
 * ConfigTC800ViewModelP13 and makes it the DataContext, and the members pass device assignment,
 * cloning, CRC and refresh on to that view model. Unlike the P12 control, the chip is read from
 * the view model's TouchDevice, and the display name is chosen from that chip. ChipID and
 * ConfigName therefore depend on SetDevice having been called first.
 */
using System.Windows;
using System.Windows.Controls;
using Shared;
using TouchController;

namespace ConfigurationControl
{
    public partial class ConfigTC800ControlP13 : UserControl, IConfigControl
    {
        ConfigTC800ViewModelP13 _viewModel;

        public ConfigTC800ControlP13()
        {
            this.InitializeComponent();

            // The view model is created once in the constructor, so the null checks below only
            // matter if the field is cleared later.
            _viewModel = new ConfigTC800ViewModelP13();
            this.DataContext = _viewModel;
        }

        public ProtocolVersion Protocol
        {
            get { return ProtocolVersion.P13; }
        }

        public ChipID ChipID
        {
            get
            {
                // Reads the chip from the device given to SetDevice, with no null check on the
                // view model or its TouchDevice.
                return _viewModel.TouchDevice.ChipID;
            }
        }

        public string ConfigName
        {
            get
            {
                // QTC800S gives "QTC800S Configuration"; every other chip value, not only QTC801S,
                // gives "QTC801S Configuration".
                if (this.ChipID == ChipID.QTC800S)
                { 
                    return "QTC800S Configuration"; 
                }
                else
                {
                    return "QTC801S Configuration";
                }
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
        /// Returns an empty string instead of null when there is no view model.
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
        /// Compares first and then rebuilds the frequency-table labels. bClearDirtyFlag is accepted
        /// but not used here.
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
