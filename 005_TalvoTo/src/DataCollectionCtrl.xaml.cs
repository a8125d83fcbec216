/*
 * A WPF user control for collecting production data: the constructor creates a
 * ProductionViewModel, makes it the DataContext and subscribes to its model's TestCompleted event
 * and its FoucsBarCode event. SetModel must be called with a device before use, since it clears
 * the log list and loads that device's production steps. Each completed test appends its log file
 * names to LogFileList and records their folder, which later deletions from the list rely on.
 * Pressing Return in the barcode box pushes the text to the view model before calling Switch, and
 * BarcodeValidationRule checks barcodes against a pattern from the main window's device
 * configuration.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using ActiproSoftware.Windows.Controls.Ribbon.Controls;
using Shared;
using TouchController;

namespace TalvoTo
{
    /// <summary>
    /// Interaction logic for DataCollectionCtrl.xaml
    /// </summary>
    public partial class DataCollectionCtrl : UserControl
    {
        public DataCollectionCtrl()
        {
            InitializeComponent();

            _viewModel = new ProductionViewModel(null);
            _viewModel.Model.TestCompleted += new EventHandler<TestCompleteEventArg>(OnTestPassed);

            this.DataContext = _viewModel;

            _viewModel.FoucsBarCode += new EventHandler(OnFoucsBarCode);
        }
        public ProductionViewModel ViewModel
        {
            get { return _viewModel; }
        }

        public void SetModel(TouchController.Device touchDevice)
        {
            if (touchDevice.IsInWizardMode)
            {
                this.ExitButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.ExitButton.Visibility = Visibility.Visible;
            }
            

            // Log names listed for an earlier device are cleared before the new steps load.
            LogFileList.Items.Clear();
            if (_viewModel != null)
            {
                _viewModel.Model.LoadProductionSteps(touchDevice, true);
            }
        }

        public bool IsRunning
        {
            // Returns true only when the view model exists, CanStop is true and the model's device
            // reports ready.
            get { return (_viewModel != null) && _viewModel.CanStop && _viewModel.Model.TouchDevice.IsDeviceReady; }
        }

        void OnTestPassed(object sender, TestCompleteEventArg e)
        {
            Support.BeginInvoke(new Action(() =>
            {
                // The folder is overwritten on each completed test, so a later delete resolves
                // every listed name against the folder of the most recent test.
                ProductionLogFolder = e.Info.ProductionLogFolder;
                // Each of the three names is added only when non-empty, so one test adds zero to
                // three entries, always in drive, sense, pixel order.
                if (!string.IsNullOrEmpty(e.Info.DriveLogFile))
                {
                    LogFileList.Items.Add(e.Info.DriveLogFile);
                }

                if (!string.IsNullOrEmpty(e.Info.SenseLogFile))
                {
                    LogFileList.Items.Add(e.Info.SenseLogFile);
                }

                if (!string.IsNullOrEmpty(e.Info.PixelLogFile))
                {
                    LogFileList.Items.Add(e.Info.PixelLogFile);
                }

                // Making the last entry current and scrolling to it keeps the newest log in view.
                LogFileList.Items.MoveCurrentToLast();
                LogFileList.ScrollIntoView(LogFileList.Items.CurrentItem);
            }));
        }

        private void BarCodeBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Pushes the box text into the bound view model property before Switch runs, so
                // Switch sees the scanned barcode rather than the previous value.
                BindingExpression expr = BindingOperations.GetBindingExpression(BarCodeBox, TextBox.TextProperty);
                expr.UpdateSource();

                _viewModel.Switch();
            }
        }

        private void RemoveLogFile_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected this is null and the handler does nothing.
            string name = (string)LogFileList.SelectedValue;
            if (!string.IsNullOrEmpty(name))
            {
                string message = string.Format("Are you sure to delete the log file {0}?", name);
                if (MessageBox.Show(message, "tormeVan Studio", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {

                    // Any exception from the delete is swallowed, and the finally block still
                    // removes the entry, so the name leaves the list even if the file remains.
                    try
                    {
                        string file = System.IO.Path.Combine(ProductionLogFolder, name);
                        System.IO.File.Delete(file);
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        LogFileList.Items.RemoveAt(LogFileList.SelectedIndex);
                        LogFileList.Items.MoveCurrentToLast();
                        LogFileList.ScrollIntoView(LogFileList.Items.CurrentItem);
                    }
                }
            }
        }

        private void ExitButton_Click(object sender, ActiproSoftware.Windows.Controls.Ribbon.Controls.ExecuteRoutedEventArgs e)
        {
            if (_viewModel != null)
            {
                _viewModel.Model.TouchDevice.CloseToggleWindow(ToggleWindowID.DataCollectionWindow);
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            BarCodeBox.Focus();
        }

        private void OnFoucsBarCode(object sender, EventArgs e)
        {
            Support.Invoke(new Action(() =>
            {
                BarCodeBox.Focus();
            }));
        }

        ProductionViewModel _viewModel;
        string ProductionLogFolder;
    }

    public class BarcodeValidationRule : ValidationRule
    {
        /// <summary>
        /// Reaches the barcode pattern through the main window's MainViewModel; an empty or missing
        /// pattern accepts any input.
        /// </summary>
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            try
            {
                MainWindow wnd = System.Windows.Application.Current.MainWindow as MainWindow;
                MainViewModel vm = wnd.DataContext as MainViewModel;

                string pattern = vm.TouchDevice.ProductionConfig.Globals.BarcodeRegex;
                if (string.IsNullOrEmpty(pattern))
                {
                    return new ValidationResult(true, null);
                }

                System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(pattern);
                string barcode = (string)value;
                barcode = barcode.Trim().Trim(Environment.NewLine.ToCharArray());
                System.Text.RegularExpressions.Match match = regex.Match(barcode);
                // The first match must equal the whole trimmed text: with pattern \d+, "123" is
                // accepted, but "12a" matches only "12" and is rejected.
                if (match.Value == barcode)
                {
                    return new ValidationResult(true, null);
                }

                return new ValidationResult(false, "Illegal bar code!");
            }
            catch
            { 
            }
            // Reached when anything above throws, such as a null value, a missing main window or
            // view model, or an invalid pattern, so those cases count as valid.
            return new ValidationResult(true, null);
        }
    }
}
