/*
 * Configuration control for the MAX11871 chip on protocol P4 that returns fixed identity values.
 * It forwards everything else to a ConfigMax11871P4ViewModel, which it creates and sets as its
 * DataContext. Device, clone and refresh calls pass straight through, each guarded by a null check
 * on the view model.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Shared;
using TouchController;

namespace ConfigurationControl
{
    /// <summary>
    /// Interaction logic for ConfigMax11871P4Control.xaml
    /// </summary>
    public partial class ConfigMax11871P4Control : UserControl, IConfigControl
    {
        private ConfigMax11871P4ViewModel _viewModel;

        public ConfigMax11871P4Control()
        {
            InitializeComponent();

            _viewModel = new ConfigMax11871P4ViewModel();
            this.DataContext = _viewModel;
        }

        public ProtocolVersion Protocol
        {
            get { return ProtocolVersion.P4; }
        }

        public ChipID ChipID
        {
            get { return ChipID.MAX11871; }
        }

        public String ConfigName
        {
            get { return "MAX11871 P4 Configuration"; }
        }

        public TouchController.IConfiguration Configuration
        {
            get
            {
                // The null-conditional gives null when there is no view model instead of throwing.
                return _viewModel?.Configuration;
            }
        }

        public String CRC
        {
            get
            {
                // Gives an empty string rather than null when there is no view model.
                return _viewModel != null ? _viewModel.CRCValue : String.Empty;
            }
        }

        public void SetDevice(TouchController.Device device)
        {
            if (_viewModel != null)
            {
                _viewModel.TouchDevice = device;
            }
        }

        public void CloneConfig(TouchController.IConfiguration config)
        {
            if (_viewModel != null)
            {
                _viewModel.CloneConfig(config);
            }
        }

        /// <summary>
        /// bClearDirtyFlag is ignored; every call runs CompareConfig whatever its value.
        /// </summary>
        public void Refresh(Boolean bClearDirtyFlag = false)
        {
            if (_viewModel != null)
            {
                _viewModel.CompareConfig();
            }
        }
    }
}
