/*
 * Configuration control for the MAX11871 chip on protocol P6 that returns fixed identity values.
 * It delegates the rest to a ConfigMax11871P6ViewModel, which it builds and sets as its
 * DataContext. Device, clone and refresh requests pass through to the view model, each behind a
 * null check.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using TouchController;
using Shared;

namespace ConfigurationControl
{
    /// <summary>
    /// Interaction logic for ConfigMax11871P6Control.xaml
    /// </summary>
    public partial class ConfigMax11871P6Control : UserControl, IConfigControl
    {
        private ConfigMax11871P6ViewModel _viewModel;

        public ConfigMax11871P6Control()
        {
            InitializeComponent();

            _viewModel = new ConfigMax11871P6ViewModel();
            this.DataContext = _viewModel;
        }

        public ProtocolVersion Protocol
        {
            get { return ProtocolVersion.P6; }
        }

        public ChipID ChipID
        {
            get { return ChipID.MAX11871; }
        }

        public String ConfigName
        {
            get { return "MAX11871 P6 Configuration"; }
        }

        public TouchController.IConfiguration Configuration
        {
            get
            {
                // Null rather than an exception when the view model is absent.
                return _viewModel?.Configuration;
            }
        }

        public void SetDevice(TouchController.Device device)
        {
            if (_viewModel != null)
            {
                _viewModel.TouchDevice = device;
            }
        }

        public String CRC
        {
            get
            {
                // Returns an empty string instead of null if no view model exists.
                return _viewModel != null ? _viewModel.CRCValue : String.Empty;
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
        /// Whatever bClearDirtyFlag holds, each call just runs CompareConfig.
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
