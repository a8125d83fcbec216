/*
 * Production test panel that owns one ProductionViewModel, serves as its data context and hands
 * the model a device through SetModel. Pressing Enter in the barcode box commits the typed text to
 * the view model and then calls Switch. The view model's FoucsBarCode event and the Loaded handler
 * both return keyboard focus to the barcode box, so the next scan lands there.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System;
using Shared;
using System.Diagnostics;
using TouchController;

namespace TalvoTo
{
	/// <summary>
	/// Interaction logic for ProductionTestCtrl.xaml
	/// </summary>
	public partial class ProductionTestCtrl : UserControl
	{
        ProductionViewModel _viewModel;      

		public ProductionTestCtrl()
		{
			// Required to initialize variables
			InitializeComponent();

            // The view model is created with no argument; a device only reaches its model later,
            // through SetModel.
            _viewModel = new ProductionViewModel(null);

            this.DataContext = _viewModel;
            _viewModel.FoucsBarCode += OnFoucsBarCode;
		}

        public void SetModel(Device touchDevice)
        {
            // In wizard mode the exit button is collapsed, so it takes no layout space.
            if (touchDevice.IsInWizardMode)
            {
                ExitButton.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                ExitButton.Visibility = System.Windows.Visibility.Visible;
            }

            if (_viewModel != null)
            {
                // Loads the device's production steps into the model; the false argument is passed
                // through unchanged.
                _viewModel.Model.LoadProductionSteps(touchDevice, false);
            }
        }

        public ProductionViewModel ViewModel
        {
            get { return _viewModel; }
        }

        public bool IsRunning 
        {
            get 
            {
                // True only when a view model exists, it can stop and the device reports ready;
                // short-circuiting means the device is read only after CanStop is true.
                return (_viewModel != null) && 
                        (_viewModel.CanStop && 
                        _viewModel.Model.TouchDevice.IsDeviceReady);
            }
        }

        private void BarCodeBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // TextBox bindings normally update their source on focus loss, so the text is
                // pushed to the view model by hand before Switch runs on the scanned barcode.
                System.Windows.Data.BindingExpression binding = System.Windows.Data.BindingOperations.GetBindingExpression(BarCodeBox, TextBox.TextProperty);
                binding.UpdateSource();
                _viewModel.Switch();
            }
        }

        private void ExitButton_Click(object sender, ActiproSoftware.Windows.Controls.Ribbon.Controls.ExecuteRoutedEventArgs e)
        {
            if (_viewModel != null)
            {
                _viewModel.Model.TouchDevice.CloseToggleWindow(ToggleWindowID.ProductionTestWindow);
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            BarCodeBox.Focus();
        }

        private void OnFoucsBarCode(object sender, EventArgs e)
        {
            // FoucsBarCode may come from the view model's own code, so focusing goes through
            // Support.Invoke.
            Support.Invoke (() => 
            {
                BarCodeBox.Focus();
            });
             
        }
    }
}
