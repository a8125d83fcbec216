/*
 * Hosts a command panel and eight debug panels, each with its own view model, and keeps each debug
 * panel's Cmd text in matching user settings: read once in the constructor, written back by
 * SaveCmds when the dispatcher shuts down or the control is finalized. SetDevice gives the same
 * device to every view model. The ComboBox and Button handlers send the RuntimeCmd bound to the
 * sender through the main view model's TouchDevice, so SetDevice must run before any send reaches
 * a device.
 */
using System.Windows;
using System.Windows.Controls;
using TouchController;

namespace CmdControl {
    /// <summary>
    /// Interaction logic for CmdCtrl.xaml
    /// </summary>
    public partial class CmdCtrl : System.Windows.Controls.UserControl  {
        #region My specific declarations
        /// <summary>
        /// Main view model and DataContext of the whole control; both send handlers read its
        /// TouchDevice.
        /// </summary>
        private CmdCtrlViewModel _viewModel;
        /// <summary>
        /// Debug panel view models, one per named panel Debug0 to Debug7, each paired by index with
        /// the setting Cmd0 to Cmd7.
        /// </summary>
        private DebugCtrlViewModel _debugVM0;
        private DebugCtrlViewModel _debugVM1;
        private DebugCtrlViewModel _debugVM2;
        private DebugCtrlViewModel _debugVM3;
        private DebugCtrlViewModel _debugVM4;
        private DebugCtrlViewModel _debugVM5;
        private DebugCtrlViewModel _debugVM6;
        private DebugCtrlViewModel _debugVM7;
        #endregion
        public CmdCtrl() {
            InitializeComponent();

            _viewModel = new CmdCtrlViewModel();
            DataContext = _viewModel;

            _debugVM0 = new DebugCtrlViewModel();
            Debug0.DataContext = _debugVM0;
            // Restores the panel text saved at shutdown on the previous run.
            _debugVM0.Cmd = Properties.Settings.Default.Cmd0;

            _debugVM1 = new DebugCtrlViewModel();
            Debug1.DataContext = _debugVM1;
            _debugVM1.Cmd = Properties.Settings.Default.Cmd1;

            _debugVM2 = new DebugCtrlViewModel();
            Debug2.DataContext = _debugVM2;
            _debugVM2.Cmd = Properties.Settings.Default.Cmd2;

            _debugVM3 = new DebugCtrlViewModel();
            Debug3.DataContext = _debugVM3;
            _debugVM3.Cmd = Properties.Settings.Default.Cmd3;

            _debugVM4 = new DebugCtrlViewModel();
            Debug4.DataContext = _debugVM4;
            _debugVM4.Cmd = Properties.Settings.Default.Cmd4;

            _debugVM5 = new DebugCtrlViewModel();
            Debug5.DataContext = _debugVM5;
            _debugVM5.Cmd = Properties.Settings.Default.Cmd5;

            _debugVM6 = new DebugCtrlViewModel();
            Debug6.DataContext = _debugVM6;
            _debugVM6.Cmd = Properties.Settings.Default.Cmd6;

            _debugVM7 = new DebugCtrlViewModel();
            Debug7.DataContext = _debugVM7;
            _debugVM7.Cmd = Properties.Settings.Default.Cmd7;

            // Saves when the dispatcher shuts down; the lambda keeps a reference to this control
            // for as long as the dispatcher holds the handler.
            Dispatcher.ShutdownStarted += (s, e) => SaveCmds();
        }
        /// <summary>
        /// A second save path, used if the control is finalized; it writes the same values as the
        /// shutdown handler.
        /// </summary>
        ~CmdCtrl() {
            SaveCmds();
        }
        /// <summary>
        /// Copies each panel's Cmd into its setting by index and persists them with Save; this
        /// index pairing must match the one used in the constructor.
        /// </summary>
        private void SaveCmds() {
            Properties.Settings.Default.Cmd0 = _debugVM0.Cmd;
            Properties.Settings.Default.Cmd1 = _debugVM1.Cmd;
            Properties.Settings.Default.Cmd2 = _debugVM2.Cmd;
            Properties.Settings.Default.Cmd3 = _debugVM3.Cmd;
            Properties.Settings.Default.Cmd4 = _debugVM4.Cmd;
            Properties.Settings.Default.Cmd5 = _debugVM5.Cmd;
            Properties.Settings.Default.Cmd6 = _debugVM6.Cmd;
            Properties.Settings.Default.Cmd7 = _debugVM7.Cmd;
            Properties.Settings.Default.Save();
        }
        /// <summary>
        /// Each view model receives the same device. The constructor assigns every field, so the
        /// null checks only matter if a field is later cleared.
        /// </summary>
        public void SetDevice(Device device) {
            if (_viewModel != null) _viewModel.TouchDevice = device;
            if (_debugVM0 != null) _debugVM0.TouchDevice = device;
            if (_debugVM1 != null) _debugVM1.TouchDevice = device;
            if (_debugVM2 != null) _debugVM2.TouchDevice = device;
            if (_debugVM3 != null) _debugVM3.TouchDevice = device;
            if (_debugVM4 != null) _debugVM4.TouchDevice = device;
            if (_debugVM5 != null) _debugVM5.TouchDevice = device;
            if (_debugVM6 != null) _debugVM6.TouchDevice = device;
            if (_debugVM7 != null) _debugVM7.TouchDevice = device;
        }
        private void ComboBoxSelectionChanged(object sender, SelectionChangedEventArgs e) {
            var myComboBox = sender as ComboBox;
            if (myComboBox == null) return;

            // A selection change that happens while the box is neither open nor highlighted, such
            // as one set through a binding, sends nothing.
            if (myComboBox.IsDropDownOpen || myComboBox.IsSelectionBoxHighlighted) {
                var fe = sender as FrameworkElement;
                // Only a sender whose DataContext is a RuntimeCmd sends; any other DataContext is
                // ignored.
                var cmd = fe.DataContext as RuntimeCmd;
                if (cmd != null) cmd.SendCommand(RuntimeCmd.Types.ComboBox, _viewModel.TouchDevice);
            }
        }

        private void ButtonClick(object sender, RoutedEventArgs e) {
            var myButton = sender as System.Windows.Controls.Button;
            if (myButton == null) return;

            // A click on a button that is not yet loaded sends no command.
            if (myButton.IsLoaded) {
                var fe = sender as FrameworkElement;
                var cmd = fe.DataContext as RuntimeCmd;
                if (cmd != null) cmd.SendCommand(RuntimeCmd.Types.Button, _viewModel.TouchDevice);
            }
        }

        private void TextBoxTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) {
        }

    }
}
