/*
 * Drives a step-by-step sync guide window that is bound to a MainViewModel in DataContext. The
 * option handlers retitle and enable OptionButton2 as Write, Read or Continue for the chosen step,
 * and that button then calls the view model's Continue. OptionButton1 closes the ALRAVIK file
 * unless the device is in wizard mode. Each time the window is shown, it clears the view model's
 * four sync flags and resets the button. Closing is refused while EnableSyncGuideClose is false.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using Shared;

namespace TalvoTo
{
    public partial class SyncWindow : Window
    {

        public SyncWindow()
        {
            InitializeComponent();
        }

        //
        // protocol option switch
        //
        private void ProtocolOption_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire while InitializeComponent is still building the tree, before
            // OptionButton2 has been created.
            if (OptionButton2 == null) return;

            // IsChecked is a nullable bool, so an indeterminate null state counts as not checked.
            // Picking firmware enables Write, and picking edit shows Continue disabled.
            if (ProtocolFirmwareOption.IsChecked == true && ProtocolFirmwareOption.IsChecked.HasValue)
            {
                OptionButton2.Content = "Write";
                OptionButton2.IsEnabled = true;
            }

            if (ProtocolEditOption.IsChecked == true && ProtocolEditOption.IsChecked.HasValue)
            {
                OptionButton2.Content = "Continue";
                OptionButton2.IsEnabled = false;
            }
        }

        //
        // write firmware option switch
        //
        private void FirmwareOption_Checked(object sender, RoutedEventArgs e)
        {
            if (OptionButton2 == null) return;

            if (UpdateFirmwareOption.IsChecked == true && UpdateFirmwareOption.IsChecked.HasValue)
            {
                OptionButton2.Content = "Write";
                OptionButton2.IsEnabled = true;
            }

            // Going on without updating the firmware is allowed only for internal users; others
            // see Continue disabled.
            if (NotUpdateFirmwareOption.IsChecked == true && NotUpdateFirmwareOption.IsChecked.HasValue)
            {
                OptionButton2.Content = "Continue";
                OptionButton2.IsEnabled = (this.DataContext as MainViewModel).TouchDevice.CurrentUser.IsInternal;
            }
        }

        //
        // write config option switch
        //
        private void ConfigOption_Checked(object sender, RoutedEventArgs e)
        {
            if (OptionButton2 == null) return;

            if (WriteConfigOption.IsChecked == true && WriteConfigOption.IsChecked.HasValue)
            {
                OptionButton2.Content = "Write";
                OptionButton2.IsEnabled = true;
            }

            if (NotChangeConfigOption.IsChecked == true && NotChangeConfigOption.IsChecked.HasValue)
            {
                OptionButton2.Content = "Continue";
                OptionButton2.IsEnabled = (this.DataContext as MainViewModel).TouchDevice.CurrentUser.IsInternal;
            }

            // The branches run in order, so if more than one option reads true, the last matching
            // one sets the label.
            if (ReadConfigOption.IsChecked == true && ReadConfigOption.IsChecked.HasValue)
            {
                OptionButton2.Content = "Read";
                OptionButton2.IsEnabled = true;
            }
        }

        //
        // close project result button
        //
        private void OptionButton1_Click(object sender, RoutedEventArgs e)
        {
            MainViewModel vm = this.DataContext as MainViewModel;
            if (vm != null)
            {
                //
                // Do not allow to disconnect device when the file is opened from setup wizard.
                //
                if (vm.TouchDevice.IsInWizardMode)
                {
                    Support.ShowMessageBox("The ALRAVIK file is opened in setup wizard. Please disconnect the device.");
                }
                else
                {
                    vm.CloseAlravikFile();
                }
            }
        }

        //
        // Next button for procotol selection
        //
        private void OptionButton2_Click(object sender, RoutedEventArgs e)
        {
            MainViewModel vm = this.DataContext as MainViewModel;
            if (vm != null)
            {
                vm.Continue();
            }
        }

        //
        // Close sync window event handler
        //
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            MainViewModel vm = this.DataContext as MainViewModel;

            if (vm != null)
            {
                // Cancelling keeps the window open, and the early return also skips CheckSync.
                if (vm.EnableSyncGuideClose == false)
                {
                    e.Cancel = true;
                    return;
                }

                // CheckSync runs on close only for non-internal users; internal users close
                // without it.
                if (vm.TouchDevice.CurrentUser.IsInternal == false)
                {
                    vm.CheckSync();
                }
            }
        }

        //
        // Reset options when window became visible.
        //
        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // NewValue is true when the window becomes visible; hiding it changes nothing here.
            if ((bool)e.NewValue)
            {
                OptionButton2.Content = "Continue";

                MainViewModel vm = this.DataContext as MainViewModel;

                if (vm != null)
                {
                    //
                    // reset step option
                    //
                    vm.SyncReadConfig = false;
                    vm.SyncWriteConfig = false;
                    vm.SyncFirmwareIncludeConfig = false;
                    vm.SyncFlashFirmware = false;

                    // On the chip and protocol pages the button stays disabled until an option
                    // handler enables it. On any other page, only internal users can continue
                    // without choosing an option.
                    if (vm.SyncPage == MainViewModel.SyncGuidePage.ChipPage || vm.SyncPage == MainViewModel.SyncGuidePage.ProtocolPage)
                    {
                        OptionButton2.IsEnabled = false;
                    }
                    else
                    {
                        OptionButton2.IsEnabled = vm.TouchDevice.CurrentUser.IsInternal;
                    }
                }
            }
        }
    }
}
