/*
 * Hosts the ALRAVIK wizard and forwards its events to a WizardViewModel it creates itself. Loading
 * lists the templates, Finish saves the project, and Closing is either blocked once or releases
 * the project. Callers supply the device through SetDevice and can start from a configuration held
 * in memory through SavePCMemory. AlravikSaved reports whether Finish produced a file.
 */
using System.ComponentModel;
using System.Windows;
using ActiproSoftware.Windows.Controls.Ribbon;
using ActiproSoftware.Windows.Controls.Wizard;
using TouchController;

namespace TalvoTo
{
    /// <summary>
    /// Interaction logic for Wizard.xaml
    /// </summary>
    public partial class Wizard : RibbonWindow
    {
        public bool AlravikSaved { get; set; }

        public Wizard()
        {
            InitializeComponent();

            WizardViewModel vm = new WizardViewModel();
            vm.CanClose = true;
            this.DataContext = vm;
        }

        /// <summary>
        /// The view model keeps only the first device it is given, so later calls have no effect.
        /// </summary>
        public void SetDevice(Device touchController)
        {
            WizardViewModel vm = DataContext as WizardViewModel;
            if (vm != null)
            {
                vm.TouchDevice = touchController;
            }
        }

        public void SavePCMemory(ConfigurationControl.IConfigControl configControl)
        {
            // Moves past the current page with Back disabled, then builds the project from the
            // control's configuration instead of the device's.
            wizard.BackButtonEnabled = false;
            wizard.GoToNextPage();
            WizardViewModel vm = DataContext as WizardViewModel;
            if (vm != null)
            {
                vm.LoadMemory(configControl);
            }            
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            WizardViewModel vm = DataContext as WizardViewModel;
            if (vm != null)
            {
                vm.InitWizard();
            }
        }

        private void Wizard_Closing(object sender, CancelEventArgs e)
        {
            WizardViewModel vm = DataContext as WizardViewModel;
            if (vm != null)
            {
                // CanClose is false only after a Finish whose save was cancelled. That close is
                // blocked once and the flag is reset, so the next attempt goes through.
                if (!vm.CanClose)
                {
                    e.Cancel = true;
                    vm.CanClose = true;
                }
                else
                {
                    //When you close wizard, close current alravik.
                    vm.CloseAlravik();
                }
            }  
        }

        private void wizard_Finish(object sender, RoutedEventArgs e)
        {
            WizardViewModel vm = DataContext as WizardViewModel;
            if (vm != null)
            {
                AlravikSaved = vm.SaveAlravik();
                vm.CanClose = AlravikSaved;
            }
        }

        private void CreateFromDeviceChecked(object sender, RoutedEventArgs e)
        {
            WizardViewModel vm = DataContext as WizardViewModel;
            if (vm != null)
            {
                vm.LoadDevice();
            }
        }
    }
}
