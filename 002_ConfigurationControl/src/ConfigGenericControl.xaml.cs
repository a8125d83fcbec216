/*
 * Fallback configuration control that reports an unknown protocol and chip. It forwards its work
 * to a ConfigGenericViewModel it creates and sets as its own DataContext. Configuration, CRC and
 * SetDevice pass through to that view model. The Set and Default buttons apply or restore generic
 * parameters, and Refresh does nothing.
 */
using TouchController;
using Shared;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Xml.XPath;

namespace ConfigurationControl
{
    /// <summary>
    /// Interaction logic for ConfigGenericControl.xaml
    /// </summary>
    public partial class ConfigGenericControl : UserControl, IConfigControl
    {
        private ConfigGenericViewModel _viewModel;

        public ConfigGenericControl()
        {
            InitializeComponent();

            _viewModel = new ConfigGenericViewModel();
            this.DataContext = _viewModel;
        }

        public ProtocolVersion Protocol
        {
            // Both identity properties return Unknown, so this control names no specific protocol
            // or chip.
            get { return ProtocolVersion.Unknown; }
        }

        public ChipID ChipID
        {
            get { return ChipID.Unknown; }
        }

        public String ConfigName
        {
            get { return "Generic Configuration"; }
        }

        public TouchController.IConfiguration Configuration
        {
            get
            {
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
                // An empty string is returned instead of null when there is no view model.
                return _viewModel != null ? _viewModel.CRCValue : String.Empty;
            }
        }

        public void CloneConfig(TouchController.IConfiguration config)
        {

            if (_viewModel != null)
            {
                // Only the touch part of the given configuration is copied; a null config throws a
                // NullReferenceException here because it is dereferenced without a check.
                _viewModel.CloneGenericParams(config.TouchConfig);
            }
        }

        private void Set_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel != null)
            {
                _viewModel.SetGenericParams();
            }
        }

        private void Default_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel != null)
            {
                _viewModel.RestoreGenericParame();
            }
        }

        /// <summary>
        /// bClearDirtyFlag has no effect here.
        /// </summary>
        public void Refresh(Boolean bClearDirtyFlag = false)
        {
            // not implemented on purpose;
        }
    }
}
