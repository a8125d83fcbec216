/*
 * Runs an editor in which the user changes a touch device's panel geometry and sensor-layout
 * settings through two trees: an input tree of editable values and an output tree of values
 * derived from them. SetDevice stores the device and calls InitUI. InitUI clears the dirty state
 * and sets the ribbon buttons, then, through GetEntries, clones the relevant entries from the
 * device's in-memory configuration, computes eight millimetre entries from them and rebuilds both
 * trees. Input entries are subscribed with EntryChanged, which recomputes every output entry and
 * marks the control dirty. Save copies the cloned values back into the project configuration, the
 * device configuration or both, each after its own confirmation, and Undo reruns InitUI to throw
 * edits away.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Shared;
using ConfigurationControl;
using TouchController;

namespace LcdTuningControl
{
    public partial class LcdTuningCtrl : UserControl
    {
        // Member variables
        private Device _touchDevice = null;

        /// <summary>
        /// Backing field for IsDirty; the setter's queued callback reads this field when it runs,
        /// so it acts on the latest assignment, not necessarily the one that queued it.
        /// </summary>
        private bool _bDirty = false;

        /// <summary>
        /// Node last selected in the input tree; its Entries feed InputDataPane.
        /// </summary>
        private TreeContents _selectedInputContents;

        /// <summary>
        /// Node last selected in the output tree; its Entries feed OutputDataPane.
        /// </summary>
        private TreeContents _selectedOutputContents;

        /// <summary>
        /// Hidden holders whose SubTree lists are bound as ItemsSource; they are created once and
        /// only cleared and refilled on each rebuild, so the bound collection instance stays the
        /// same.
        /// </summary>
        private TreeContents _inputTreeRoot;

        private TreeContents _outputTreeRoot;

        /// <summary>
        /// Name of the runtime subpacket, set by GetEntries and used as the label of the visible
        /// root in both trees.
        /// </summary>
        private string _treeName;

        /// <summary>
        /// These eight entries exist only in this control: GetEntries builds them from stored
        /// values, the two first/last widths sit in the output tree and the rest in the input tree,
        /// and Save never writes them, so they are recomputed on every load.
        /// </summary>
        private ConfigEntry touchSensorActiveTx;
        private ConfigEntry touchSensorActiveRx;
        private ConfigEntry lcdTxWidth;
        private ConfigEntry lcdRxWidth;
        private ConfigEntry touchSensorTxWidth;
        private ConfigEntry touchSensorRxWidth;
        private ConfigEntry firstLastSensorTxWidth;
        private ConfigEntry firstLastSensorRxWidth;
        /// <summary>
        /// Clones of stored runtime entries; edits change only these copies until Save copies their
        /// Value strings into the project or device configuration under the same entry IDs.
        /// </summary>
        private ConfigEntry txEntry;
        private ConfigEntry rxEntry;
        private ConfigEntry txResolutionEntry;
        private ConfigEntry rxResolutionEntry;
        private ConfigEntry txPitchEntry;
        private ConfigEntry rxPitchEntry;
        private ConfigEntry txSensorPitchEntry;
        private ConfigEntry rxSensorPitchEntry;
        private ConfigEntry txSensorOffsetEntry;
        private ConfigEntry rxSensorOffsetEntry;
        private ConfigEntry xySwapEntry;
        private ConfigEntry horizontalFlipEntry;
        private ConfigEntry verticalFlipEntry;
        private ConfigEntry txSensorNoiseSensingEntry;
        private ConfigEntry rxSensorNoiseSensingEntry;
        private ConfigEntry backgroundScanRowCountEntry;
        private ConfigEntry sensorPositionTableEnabledEntry;
        private ConfigEntry txSensorPositionTableEntry;
        private ConfigEntry rxSensorPositionTableEntry;

        public LcdTuningCtrl()
        {
            InitializeComponent();

            _inputTreeRoot = new TreeContents();
            _outputTreeRoot = new TreeContents();
        }

        // Member properties
        public bool IsDirty
        {
            get => _bDirty;
            // The flag is stored at once, but clearing modification marks and updating buttons run
            // later through Support.BeginInvoke, so a caller reading IsDirty right after sees the
            // new value before the buttons change. The callback dereferences _touchDevice, so the
            // setter expects SetDevice to have run.
            set
            {
                _bDirty = value;
                Support.BeginInvoke((Action)(() =>
                {
                    // firstLastSensorRxWidth is the last field GetEntries assigns, so a non-null
                    // value means a full GetEntries pass has run and every entry field cleared
                    // below is non-null.
                    if (_bDirty == false && firstLastSensorRxWidth != null)
                    {
                        // Clear is modified
                        txEntry.IsModified = false;
                        rxEntry.IsModified = false;
                        txResolutionEntry.IsModified = false;
                        rxResolutionEntry.IsModified = false;
                        xySwapEntry.IsModified = false;
                        horizontalFlipEntry.IsModified = false;
                        verticalFlipEntry.IsModified = false;
                        backgroundScanRowCountEntry.IsModified = false;
                        sensorPositionTableEnabledEntry.IsModified = false;
                        txPitchEntry.IsModified = false;
                        rxPitchEntry.IsModified = false;
                        txSensorPitchEntry.IsModified = false;
                        rxSensorPitchEntry.IsModified = false;
                        txSensorOffsetEntry.IsModified = false;
                        rxSensorOffsetEntry.IsModified = false;
                        txSensorNoiseSensingEntry.IsModified = false;
                        rxSensorNoiseSensingEntry.IsModified = false;
                        txSensorPositionTableEntry.IsModified = false;
                        // Table entries carry a flag per item, so each item of both position
                        // tables is cleared in addition to the table itself.
                        for (int i = 0; i < txSensorPositionTableEntry.Items.Count; i++)
                        {
                            txSensorPositionTableEntry.Items[i].IsModified = false;
                        }
                        rxSensorPositionTableEntry.IsModified = false;
                        for (int i = 0; i < rxSensorPositionTableEntry.Items.Count; i++)
                        {
                            rxSensorPositionTableEntry.Items[i].IsModified = false;
                        }
                        touchSensorActiveTx.IsModified = false;
                        touchSensorActiveRx.IsModified = false;
                        lcdTxWidth.IsModified = false;
                        lcdRxWidth.IsModified = false;
                        touchSensorTxWidth.IsModified = false;
                        touchSensorRxWidth.IsModified = false;
                        firstLastSensorTxWidth.IsModified = false;
                        firstLastSensorRxWidth.IsModified = false;
                    }
                    // Save and Undo are enabled only when there is a target to save to (a loaded
                    // project or a ready device) and unsaved edits exist; otherwise both stay
                    // disabled.
                    if (_touchDevice.AlravikProject != null || _touchDevice.IsDeviceReady)
                    {
                        if (_bDirty)
                        {
                            SaveBtn.IsEnabled = true;
                            UndoBtn.IsEnabled = true;
                        }
                        else
                        {
                            SaveBtn.IsEnabled = false;
                            UndoBtn.IsEnabled = false;
                        }
                    }
                    else
                    {
                        SaveBtn.IsEnabled = false;
                        UndoBtn.IsEnabled = false;
                    }
                }));
            }
        }

        /// <summary>
        /// Every call reloads all entries from the given device and rebuilds both trees, discarding
        /// any unsaved edits.
        /// </summary>
        public void SetDevice(Device touchDevice)
        {
            _touchDevice = touchDevice;

            InitUI();
        }

        /// <summary>
        /// Reloading through InitUI replaces the edited clones with fresh copies from the device's
        /// in-memory configuration, which is how edits are discarded; nothing is written anywhere.
        /// </summary>
        private void UndoBtn_Click(object sender, ActiproSoftware.Windows.Controls.Ribbon.Controls.ExecuteRoutedEventArgs e)
        {
            if (_touchDevice != null && MessageBox.Show(
                $"imptoveTouch Studio will cancel changes, do you want to proceed?",
                "tormeVan Studio",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes)
            { // Undo value changes
                InitUI();
            }
        }

        /// <summary>
        /// The project and the device are saved independently: each block runs when its target
        /// exists and the user confirms, so one click can save to neither, either or both. Any
        /// exception from lookup, copying or saving is logged and shown, and values already copied
        /// before the failure stay in the target configuration.
        /// </summary>
        private void SaveBtn_Click(object sender, ActiproSoftware.Windows.Controls.Ribbon.Controls.ExecuteRoutedEventArgs e)
        {
            try
            {// Update value
                if (_touchDevice != null)
                {
                    if (_touchDevice.AlravikProject != null)
                    {
                        string message = $"tormeVan Studio will save changes to {_touchDevice.AlravikProject.FileName}, do you want to proceed?";
                        if (MessageBox.Show(
                            message,
                            "tormeVan Studio",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question) == MessageBoxResult.Yes)
                        { // Save configuration changes
                            // Runtime config
                            ConfigSubPacket rc = ConfigParser.GetConfigSubpacket(_touchDevice.AlravikProject.Configuration.ConfigList, 0xC100);
                            // Each cloned value goes back under the same entry ID it was read from
                            // in GetEntries.
                            ConfigParser.GetConfigEntry(rc, 0x100).Value = txEntry.Value;
                            ConfigParser.GetConfigEntry(rc, 0x101).Value = rxEntry.Value;
                            ConfigParser.GetConfigEntry(rc, 0x102).Value = txResolutionEntry.Value;
                            ConfigParser.GetConfigEntry(rc, 0x103).Value = rxResolutionEntry.Value;
                            ConfigParser.GetConfigEntry(rc, 0x10A).Value = xySwapEntry.Value;
                            ConfigParser.GetConfigEntry(rc, 0x10B).Value = horizontalFlipEntry.Value;
                            ConfigParser.GetConfigEntry(rc, 0x10C).Value = verticalFlipEntry.Value;
                            ConfigParser.GetConfigEntry(rc, 0x10F).Value = backgroundScanRowCountEntry.Value;
                            ConfigParser.GetConfigEntry(rc, 0x110).Value = sensorPositionTableEnabledEntry.Value;
                            ConfigParser.GetConfigEntry(rc, 0x104).Value = txPitchEntry.Value;
                            ConfigParser.GetConfigEntry(rc, 0x105).Value = rxPitchEntry.Value;
                            ConfigParser.GetConfigEntry(rc, 0x106).Value = txSensorPitchEntry.Value;
                            ConfigParser.GetConfigEntry(rc, 0x107).Value = rxSensorPitchEntry.Value;
                            ConfigParser.GetConfigEntry(rc, 0x108).Value = txSensorOffsetEntry.Value;
                            ConfigParser.GetConfigEntry(rc, 0x109).Value = rxSensorOffsetEntry.Value;
                            ConfigParser.GetConfigEntry(rc, 0x10D).Value = txSensorNoiseSensingEntry.Value;
                            ConfigParser.GetConfigEntry(rc, 0x10E).Value = rxSensorNoiseSensingEntry.Value;
                            // Position tables are copied item by item up to the clone's item
                            // count, so the target entry needs at least that many items or
                            // indexing throws into the catch below.
                            ConfigEntry configEntry = ConfigParser.GetConfigEntry(rc, 0x111);
                            for (int i = 0; i < txSensorPositionTableEntry.Items.Count; i++)
                            {
                                configEntry.Items[i].Value = txSensorPositionTableEntry.Items[i].Value;
                            }
                            configEntry = ConfigParser.GetConfigEntry(rc, 0x112);
                            for (int i = 0; i < rxSensorPositionTableEntry.Items.Count; i++)
                            {
                                configEntry.Items[i].Value = rxSensorPositionTableEntry.Items[i].Value;
                            }
                            // Nvm config
                            ConfigSubPacket nc = ConfigParser.GetConfigSubpacket(_touchDevice.AlravikProject.Configuration.ConfigList, 0x44194020);
                            // Both resolution values are also written into a second subpacket, so
                            // the two copies agree after saving.
                            ConfigParser.GetConfigEntry(nc, 0x80000).Value = txResolutionEntry.Value;
                            ConfigParser.GetConfigEntry(nc, 0x80001).Value = rxResolutionEntry.Value;

                            // Save config and update config ui
                            _touchDevice.AlravikProject.SaveAlravik();
                            // The project is saved and its configuration views refreshed before
                            // the dirty flag is cleared.
                            _touchDevice.AlravikProject.UpdateConfigUI();

                            // Clearing the flag also clears every IsModified mark and disables
                            // Save and Undo once the queued callback runs, even if the device
                            // block below runs afterwards.
                            IsDirty = false;
                        }
                    }
                    // Checked after the project block, so with both targets present the user is
                    // asked twice and the same values go to both.
                    if (_touchDevice.IsDeviceReady)
                    {
                        string message = $"tormeVan Studio will save changes to device, do you want to proceed?";
                        if (MessageBox.Show(
                            message,
                            "tormeVan Studio",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question) == MessageBoxResult.Yes)
                        { // Save configuration changes
                            // Runtime config
                            ConfigSubPacket rc = ConfigParser.GetConfigSubpacket(_touchDevice.Configuration.ConfigList, 0xC100);
                            // Same field-to-ID mapping as the project block, applied to the
                            // device's Configuration, whereas GetEntries reads from
                            // MemoryConfiguration.
                            ConfigParser.GetConfigEntry(rc, 0x100).Value = txEntry.Value;
                            ConfigParser.GetConfigEntry(rc, 0x101).Value = rxEntry.Value;
                            ConfigParser.GetConfigEntry(rc, 0x102).Value = txResolutionEntry.Value;
                            ConfigParser.GetConfigEntry(rc, 0x103).Value = rxResolutionEntry.Value;
                            ConfigParser.GetConfigEntry(rc, 0x10A).Value = xySwapEntry.Value;
                            ConfigParser.GetConfigEntry(rc, 0x10B).Value = horizontalFlipEntry.Value;
                            ConfigParser.GetConfigEntry(rc, 0x10C).Value = verticalFlipEntry.Value;
                            ConfigParser.GetConfigEntry(rc, 0x10F).Value = backgroundScanRowCountEntry.Value;
                            ConfigParser.GetConfigEntry(rc, 0x110).Value = sensorPositionTableEnabledEntry.Value;
                            ConfigParser.GetConfigEntry(rc, 0x104).Value = txPitchEntry.Value;
                            ConfigParser.GetConfigEntry(rc, 0x105).Value = rxPitchEntry.Value;
                            ConfigParser.GetConfigEntry(rc, 0x106).Value = txSensorPitchEntry.Value;
                            ConfigParser.GetConfigEntry(rc, 0x107).Value = rxSensorPitchEntry.Value;
                            ConfigParser.GetConfigEntry(rc, 0x108).Value = txSensorOffsetEntry.Value;
                            ConfigParser.GetConfigEntry(rc, 0x109).Value = rxSensorOffsetEntry.Value;
                            ConfigParser.GetConfigEntry(rc, 0x10D).Value = txSensorNoiseSensingEntry.Value;
                            ConfigParser.GetConfigEntry(rc, 0x10E).Value = rxSensorNoiseSensingEntry.Value;
                            ConfigEntry configEntry = ConfigParser.GetConfigEntry(rc, 0x111);
                            for (int i = 0; i < txSensorPositionTableEntry.Items.Count; i++)
                            {
                                configEntry.Items[i].Value = txSensorPositionTableEntry.Items[i].Value;
                            }
                            configEntry = ConfigParser.GetConfigEntry(rc, 0x112);
                            for (int i = 0; i < rxSensorPositionTableEntry.Items.Count; i++)
                            {
                                configEntry.Items[i].Value = rxSensorPositionTableEntry.Items[i].Value;
                            }
                            // Nvm config
                            ConfigSubPacket nc = ConfigParser.GetConfigSubpacket(_touchDevice.Configuration.ConfigList, 0x44194020);
                            ConfigParser.GetConfigEntry(nc, 0x80000).Value = txResolutionEntry.Value;
                            ConfigParser.GetConfigEntry(nc, 0x80001).Value = rxResolutionEntry.Value;

                            // Save to device
                            if (_touchDevice.Protocol is ProtocolNORVAVAN protocolNORVAVAN)
                            {
                                // Only this protocol type gets an explicit save call here; for
                                // other protocols the values are left in the device's
                                // Configuration object.
                                protocolNORVAVAN.SaveConfiguration();
                            }

                            IsDirty = false;
                        }
                    }
                    // Runs whether or not either save was confirmed.
                    this.Focus();
                }
            }
            catch (Exception exception)
            {
                string message = $"Failed to save changes: {exception.Message}";
                Logger.AddError(message);
                Support.ShowErrorMessageBox(message);
            }
        }

        private void ExitBtn_Click(object sender, ActiproSoftware.Windows.Controls.Ribbon.Controls.ExecuteRoutedEventArgs e)
        {
            if (_touchDevice != null)
            {
                // Closing is requested from the device by window ID instead of acting on this
                // control directly.
                _touchDevice.CloseToggleWindow(ToggleWindowID.LcdTuningWindow);
            }
        }

        /// <summary>
        /// Returns early with a logged error when no device is set, leaving trees and buttons as
        /// they were. Otherwise it resets the dirty state, shows Exit only outside wizard mode and
        /// sets the buttons. It then loads entries and rebuilds both trees, or unbinds both trees
        /// if loading fails.
        /// </summary>
        private void InitUI()
        { // Init and reset to default
            if (_touchDevice == null)
            {
                Logger.AddError("Failed to init UI: device is not set.");
                return;
            }

            Support.Invoke((Action)(() =>
            {
                IsDirty = false;

                // In wizard mode the Exit button is collapsed, so this control's own ribbon offers
                // no way to close it.
                if (_touchDevice.IsInWizardMode)
                {
                    ExitBtn.Visibility = Visibility.Collapsed;
                }
                else
                {
                    ExitBtn.Visibility = Visibility.Visible;
                }

                if (_touchDevice.AlravikProject != null || _touchDevice.IsDeviceReady)
                {
                    // IsDirty was set to false just above, so this branch normally disables both
                    // buttons, matching what the queued setter callback does.
                    if (IsDirty)
                    {
                        SaveBtn.IsEnabled = true;
                        UndoBtn.IsEnabled = true;
                    }
                    else
                    {
                        SaveBtn.IsEnabled = false;
                        UndoBtn.IsEnabled = false;
                    }
                }
                else
                {
                    SaveBtn.IsEnabled = false;
                    UndoBtn.IsEnabled = false;
                }

                // Get input controls
                if (GetEntries() == true)
                {
                    BuildInputTree();
                    BuildOutputTree();
                }
                else
                {
                    InputTreeView.ItemsSource = null;
                    OutputTreeView.ItemsSource = null;
                }
            }));
        }

        /// <summary>
        /// Returns false when the in-memory configuration list is null, or when any lookup, clone
        /// or number parse throws (logged); it returns true once every entry field is filled.
        /// </summary>
        private bool GetEntries()
        {
            try
            {
                List<ConfigSubPacket> rcc = _touchDevice.MemoryConfiguration.ConfigList;
                if (rcc == null)
                { // No configuration
                    return false;
                }

                ConfigSubPacket runtimeConfiguration = ConfigParser.GetConfigSubpacket(rcc, 0xC100);
                _treeName = runtimeConfiguration.Name;
                // Each entry is cloned so edits in the trees leave the device's configuration
                // unchanged until Save copies them back.
                txEntry = ConfigParser.GetConfigEntry(runtimeConfiguration, 0x100).Clone();
                rxEntry = ConfigParser.GetConfigEntry(runtimeConfiguration, 0x101).Clone();
                txResolutionEntry = ConfigParser.GetConfigEntry(runtimeConfiguration, 0x102).Clone();
                rxResolutionEntry = ConfigParser.GetConfigEntry(runtimeConfiguration, 0x103).Clone();
                xySwapEntry = ConfigParser.GetConfigEntry(runtimeConfiguration, 0x10A).Clone();
                horizontalFlipEntry = ConfigParser.GetConfigEntry(runtimeConfiguration, 0x10B).Clone();
                verticalFlipEntry = ConfigParser.GetConfigEntry(runtimeConfiguration, 0x10C).Clone();
                backgroundScanRowCountEntry = ConfigParser.GetConfigEntry(runtimeConfiguration, 0x10F).Clone();
                sensorPositionTableEnabledEntry = ConfigParser.GetConfigEntry(runtimeConfiguration, 0x110).Clone();
                txPitchEntry = ConfigParser.GetConfigEntry(runtimeConfiguration, 0x104).Clone();
                rxPitchEntry = ConfigParser.GetConfigEntry(runtimeConfiguration, 0x105).Clone();
                txSensorPitchEntry = ConfigParser.GetConfigEntry(runtimeConfiguration, 0x106).Clone();
                rxSensorPitchEntry = ConfigParser.GetConfigEntry(runtimeConfiguration, 0x107).Clone();
                txSensorOffsetEntry = ConfigParser.GetConfigEntry(runtimeConfiguration, 0x108).Clone();
                rxSensorOffsetEntry = ConfigParser.GetConfigEntry(runtimeConfiguration, 0x109).Clone();
                txSensorNoiseSensingEntry = ConfigParser.GetConfigEntry(runtimeConfiguration, 0x10D).Clone();
                rxSensorNoiseSensingEntry = ConfigParser.GetConfigEntry(runtimeConfiguration, 0x10E).Clone();
                txSensorPositionTableEntry = ConfigParser.GetConfigEntry(runtimeConfiguration, 0x111).Clone();
                rxSensorPositionTableEntry = ConfigParser.GetConfigEntry(runtimeConfiguration, 0x112).Clone();

                // LCD width = pitch × resolution / 1000, rounded to two places. Example: pitch 250
                // and resolution 1920 give 480000 / 1000 = 480.00.
                float tmp = float.Parse(txPitchEntry.Value) * float.Parse(txResolutionEntry.Value) / 1000;
                tmp = (float)Math.Round(tmp, 2);
                byte[] bytes = BitConverter.GetBytes(tmp);
                // Derived entries are built from the float's bytes with a fixed type code and the
                // runtime subpacket ID; their Value is read back as text and parsed as a float in
                // later steps.
                lcdTxWidth = new ConfigEntry(0x05FFFFFF, 0xC100, bytes);
                lcdTxWidth.Name = "LCD area (mm) Tx";
                lcdTxWidth.Group = "Panel Config";
                // Active area adds the offset on both sides: 2 × offset / 1000 + LCD width, using
                // the already rounded width. Example: offset 1500 and width 480 give 3 + 480 =
                // 483.00.
                tmp = 2 * float.Parse(txSensorOffsetEntry.Value) / 1000 + float.Parse(lcdTxWidth.Value);
                tmp = (float)Math.Round(tmp, 2);
                bytes = BitConverter.GetBytes(tmp);
                touchSensorActiveTx = new ConfigEntry(0x05FFFFFF, 0xC100, bytes);
                touchSensorActiveTx.Name = "Touch sensor active area (mm) Tx";
                touchSensorActiveTx.Group = "Panel Config";
                // Same two steps as for Tx, applied to the Rx pitch, resolution and offset.
                tmp = float.Parse(rxPitchEntry.Value) * float.Parse(rxResolutionEntry.Value) / 1000;
                tmp = (float)Math.Round(tmp, 2);
                bytes = BitConverter.GetBytes(tmp);
                lcdRxWidth = new ConfigEntry(0x05FFFFFF, 0xC100, bytes);
                lcdRxWidth.Name = "LCD area (mm) Rx";
                lcdRxWidth.Group = "Panel Config";
                tmp = 2 * float.Parse(rxSensorOffsetEntry.Value) / 1000 + float.Parse(lcdRxWidth.Value);
                tmp = (float)Math.Round(tmp, 2);
                bytes = BitConverter.GetBytes(tmp);
                touchSensorActiveRx = new ConfigEntry(0x05FFFFFF, 0xC100, bytes);
                touchSensorActiveRx.Name = "Touch sensor active area (mm) Rx";
                touchSensorActiveRx.Group = "Panel Config";
                // With a non-empty position table, the first/last width is twice the first sensor
                // position plus the offset, scaled by 1/1000. Example: first position 2000 and
                // offset 1500 give 2 × 3500 / 1000 = 7.00.
                if (txSensorPositionTableEntry.Items.Count > 0)
                {
                    tmp = 2 * (float.Parse(txSensorPositionTableEntry.Items[0].Value) + float.Parse(txSensorOffsetEntry.Value)) / 1000;
                }
                else
                {
                    tmp = float.Parse(txSensorPitchEntry.Value);
                }
                tmp = (float)Math.Round(tmp, 2);
                bytes = BitConverter.GetBytes(tmp);
                // When the Tx table is empty, both Tx width rows start from the stored Tx sensor pitch.
                firstLastSensorTxWidth = new ConfigEntry(0x05FFFFFF, 0xC100, bytes);
                firstLastSensorTxWidth.Name = "First / last sensor width Tx";
                firstLastSensorTxWidth.Group = "Panel Config";
                // Built from the same bytes as the first/last Tx width, so both begin with the
                // same value in either branch above.
                touchSensorTxWidth = new ConfigEntry(0x05FFFFFF, 0xC100, bytes);
                touchSensorTxWidth.Name = "Measured sensor width (middle) Tx";
                touchSensorTxWidth.Group = "Panel Config";
                // The Rx middle width is taken straight from the stored Rx sensor pitch; the Rx
                // position table is not read here.
                tmp = float.Parse(rxSensorPitchEntry.Value);
                tmp = (float)Math.Round(tmp, 2);
                bytes = BitConverter.GetBytes(tmp);
                touchSensorRxWidth = new ConfigEntry(0x05FFFFFF, 0xC100, bytes);
                touchSensorRxWidth.Name = "Measured sensor width (middle) Rx";
                touchSensorRxWidth.Group = "Panel Config";
                // The Rx first/last width is what remains of the active area after rx - 2 middle
                // sensors, split between the two ends. Example: active 270, middle width 6 and rx
                // 44 give (270 - 6 × 42) / 2 = 9.00.
                tmp = (float.Parse(touchSensorActiveRx.Value) - float.Parse(touchSensorRxWidth.Value) * (float.Parse(rxEntry.Value) - 2)) / 2;
                tmp = (float)Math.Round(tmp, 2);
                bytes = BitConverter.GetBytes(tmp);
                firstLastSensorRxWidth = new ConfigEntry(0x05FFFFFF, 0xC100, bytes);
                firstLastSensorRxWidth.Name = "First / last sensor width Rx";
                firstLastSensorRxWidth.Group = "Panel Config";
                return true;
            }
            catch (Exception exception)
            {
                Logger.AddError("Failed to get entry: {0}", exception.Message);
            }
            return false;
        }

        /// <summary>
        /// Rebuilds the input tree as one visible root under _inputTreeRoot and adds the input
        /// entries with editing forced on, so each is editable and subscribed with EntryChanged.
        /// </summary>
        private void BuildInputTree()
        { // Input tree
            try
            {
                bool force_edit = true; // Always editable
                // Create tree
                TreeContents rootNode = new TreeContents();
                rootNode.Name = _treeName;
                _inputTreeRoot.SubTree.Clear();
                _inputTreeRoot.SubTree.Add(rootNode);
                BuildSubTree(rootNode, touchSensorActiveTx, force_edit);
                BuildSubTree(rootNode, touchSensorActiveRx, force_edit);
                BuildSubTree(rootNode, lcdTxWidth, force_edit);
                BuildSubTree(rootNode, lcdRxWidth, force_edit);
                BuildSubTree(rootNode, touchSensorTxWidth, force_edit);
                BuildSubTree(rootNode, touchSensorRxWidth, force_edit);
                BuildSubTree(rootNode, txEntry, force_edit);
                BuildSubTree(rootNode, rxEntry, force_edit);
                BuildSubTree(rootNode, txResolutionEntry, force_edit);
                BuildSubTree(rootNode, rxResolutionEntry, force_edit);
                BuildSubTree(rootNode, xySwapEntry, force_edit);
                BuildSubTree(rootNode, horizontalFlipEntry, force_edit);
                BuildSubTree(rootNode, verticalFlipEntry, force_edit);
                BuildSubTree(rootNode, backgroundScanRowCountEntry, force_edit);
                BuildSubTree(rootNode, sensorPositionTableEnabledEntry, force_edit);
                // The root is expanded and its first child marked selected, or the root itself
                // when it has no children, so one node starts selected.
                if (rootNode.SubTree.Count > 0)
                {
                    rootNode.IsExpanded = true;
                    rootNode.SubTree[0].IsSelected = true;
                }
                else
                {
                    rootNode.IsSelected = true;
                }

                // Binding the holder's SubTree makes the visible root the tree's single top item.
                InputTreeView.ItemsSource = _inputTreeRoot.SubTree;
            }
            catch (Exception exception)
            {
                Logger.AddError("Failed to create tree: {0}", exception.Message);
            }
        }

        /// <summary>
        /// Same layout as the input tree, but entries keep IsTunable as their editability and are
        /// not subscribed with EntryChanged, so values written by EntryChanged do not re-enter it.
        /// </summary>
        private void BuildOutputTree()
        { // Output tree
            try
            {
                // Create tree
                TreeContents rootNode = new TreeContents();
                rootNode.Name = _treeName;
                _outputTreeRoot.SubTree.Clear();
                _outputTreeRoot.SubTree.Add(rootNode);
                BuildSubTree(rootNode, firstLastSensorTxWidth);
                BuildSubTree(rootNode, firstLastSensorRxWidth);
                BuildSubTree(rootNode, txPitchEntry);
                BuildSubTree(rootNode, rxPitchEntry);
                BuildSubTree(rootNode, txSensorPitchEntry);
                BuildSubTree(rootNode, rxSensorPitchEntry);
                BuildSubTree(rootNode, txSensorOffsetEntry);
                BuildSubTree(rootNode, rxSensorOffsetEntry);
                BuildSubTree(rootNode, txSensorNoiseSensingEntry);
                BuildSubTree(rootNode, rxSensorNoiseSensingEntry);
                BuildSubTree(rootNode, txSensorPositionTableEntry);
                BuildSubTree(rootNode, rxSensorPositionTableEntry);
                if (rootNode.SubTree.Count > 0)
                {
                    rootNode.IsExpanded = true;
                    rootNode.SubTree[0].IsSelected = true;
                }
                else
                {
                    rootNode.IsSelected = true;
                }

                OutputTreeView.ItemsSource = _outputTreeRoot.SubTree;
            }
            catch (Exception exception)
            {
                Logger.AddError("Failed to create tree: {0}", exception.Message);
            }
        }

        /// <summary>
        /// Places an entry under root, inside a group node named after entry.Group when it has one.
        /// FindGroup reuses an existing group node and a new one is made only on first use, so all
        /// eight derived entries, which share one group name, land in one node.
        /// </summary>
        private void BuildSubTree(TreeContents root, ConfigEntry entry, bool forceEdit = false)
        {
            // forceEdit overrides IsTunable; otherwise an entry is editable only when it is marked
            // tunable.
            if (forceEdit)
            {
                entry.IsEditable = true;
            }
            else
            {
                entry.IsEditable = entry.IsTunable;
            }

            TreeContents branch = root;
            if (!string.IsNullOrEmpty(entry.Group))
            {
                TreeContents node = root.FindGroup(entry.Group);
                if (node == null)
                {
                    node = new TreeContents();
                    node.Name = entry.Group;
                    root.SubTree.Add(node);
                    node.Parent = root;
                }
                branch = node;
            }

            // Scalar entries go into the branch's Entries list shown in the data pane; only these
            // are subscribed to ParamChanged, and only when forceEdit is set.
            if (entry.Type != "map" && entry.Type != "array")
            {
                branch.Entries.Add(entry);
                if (forceEdit)
                {
                    entry.ParamChanged += EntryChanged;
                }
            }
            else
            {
                // Arrays and maps become their own child node, named in square or angle brackets,
                // and their items are added under it recursively with the same forceEdit; an item
                // with a group gets a group node inside that child.
                TreeContents node = new TreeContents();
                if (entry.Type == "array")
                {
                    node.Name = "[" + entry.Name + "]";
                }
                else if (entry.Type == "map")
                {
                    node.Name = "<" + entry.Name + ">";
                }
                else
                {
                    node.Name = entry.Name;
                }
                node.Type = entry.Type;
                node.Parent = branch;
                branch.SubTree.Add(node);
                foreach (var item in entry.Items)
                {
                    BuildSubTree(node, item, forceEdit);
                }
            }
        }

        /// <summary>
        /// Marks the control dirty and recomputes every output entry from the current input values,
        /// formatting with "0.##" so at most two decimals are kept. The step order matters, because
        /// the position tables read the first/last widths and offsets written earlier in this
        /// method. A parse failure is logged and leaves the remaining outputs at their previous
        /// values.
        /// </summary>
        public void EntryChanged(object sender, EventArgs e)
        {
            try
            {
                IsDirty = true;

                // The Tx first/last width simply follows the Tx middle width; only Rx computes a
                // separate end width.
                firstLastSensorTxWidth.Value = touchSensorTxWidth.Value;
                // Same formula as in GetEntries: (active - middle × (rx - 2)) / 2.
                firstLastSensorRxWidth.Value = ((float.Parse(touchSensorActiveRx.Value) - float.Parse(touchSensorRxWidth.Value) * (float.Parse(rxEntry.Value) - 2)) / 2).ToString("0.##");
                // Inverse of the LCD width formula: width × 1000 / resolution. Example: 480 × 1000
                // / 1920 = 250.
                txPitchEntry.Value = (float.Parse(lcdTxWidth.Value) * 1000 / int.Parse(txResolutionEntry.Value)).ToString("0.##");
                rxPitchEntry.Value = (float.Parse(lcdRxWidth.Value) * 1000 / int.Parse(rxResolutionEntry.Value)).ToString("0.##");
                // Tx sensor pitch spreads the whole active area evenly over tx sensors. Example:
                // 483 / 70 = 6.9.
                txSensorPitchEntry.Value = (float.Parse(touchSensorActiveTx.Value) / int.Parse(txEntry.Value)).ToString("0.##");
                rxSensorPitchEntry.Value = touchSensorRxWidth.Value;
                // Offset is half the margin between active area and LCD width, times 1000.
                // Example: 1000 × (483 - 480) / 2 = 1500.
                txSensorOffsetEntry.Value = (1000 * (float.Parse(touchSensorActiveTx.Value) - float.Parse(lcdTxWidth.Value)) / 2).ToString("0.##");
                rxSensorOffsetEntry.Value = (1000 * (float.Parse(touchSensorActiveRx.Value) - float.Parse(lcdRxWidth.Value)) / 2).ToString("0.##");
                // Noise-sensing entries are kept equal to the tx and rx counts.
                txSensorNoiseSensingEntry.Value = txEntry.Value;
                rxSensorNoiseSensingEntry.Value = rxEntry.Value;
                // Item 0 sits half an end sensor in from the edge minus the offset, item 1 adds a
                // full end width, and each later item adds one middle width while it stays inside
                // the active area and the previous item is positive, else it is 0. Example with
                // width 7, offset 1500 and active 483: 3500 - 1500 = 2000, then 9000, 16000,
                // 23000, and so on below 483000.
                if (txSensorPositionTableEntry.Items.Count > 0)
                {
                    txSensorPositionTableEntry.Items[0].Value = (1000 * float.Parse(firstLastSensorTxWidth.Value) / 2 - float.Parse(txSensorOffsetEntry.Value)).ToString("0.##");
                    if (txSensorPositionTableEntry.Items.Count > 1)
                    {
                        txSensorPositionTableEntry.Items[1].Value = (1000 * float.Parse(firstLastSensorTxWidth.Value) + float.Parse(txSensorPositionTableEntry.Items[0].Value)).ToString("0.##");
                        for (int i = 2; i < txSensorPositionTableEntry.Items.Count; ++i)
                        {
                            float positionPrev = float.Parse(txSensorPositionTableEntry.Items[i - 1].Value);
                            float width = float.Parse(touchSensorTxWidth.Value);
                            float totalActive = float.Parse(touchSensorActiveTx.Value);
                            // Once an item is written as 0, the positionPrev > 0 test fails for
                            // every later item, so the rest of the table becomes 0 as well.
                            if (positionPrev + width * 1000 < totalActive * 1000 && positionPrev > 0)
                            {
                                txSensorPositionTableEntry.Items[i].Value = (positionPrev + width * 1000).ToString("0.##");
                            }
                            else
                            {
                                txSensorPositionTableEntry.Items[i].Value = "0";
                            }
                        }
                    }
                }
                // Rx uses its own end width for items 0 and 1 and the middle width after that.
                // Example with end width 9, middle width 6 and offset 1500: 4500 - 1500 = 3000,
                // then 12000, 18000, 24000, and so on.
                if (rxSensorPositionTableEntry.Items.Count > 0)
                {
                    rxSensorPositionTableEntry.Items[0].Value = (1000 * float.Parse(firstLastSensorRxWidth.Value) / 2 - float.Parse(rxSensorOffsetEntry.Value)).ToString("0.##");
                    if (rxSensorPositionTableEntry.Items.Count > 1)
                    {
                        rxSensorPositionTableEntry.Items[1].Value = (1000 * float.Parse(firstLastSensorRxWidth.Value) + float.Parse(rxSensorPositionTableEntry.Items[0].Value)).ToString("0.##");
                        for (int i = 2; i < rxSensorPositionTableEntry.Items.Count; ++i)
                        {
                            float positionPrev = float.Parse(rxSensorPositionTableEntry.Items[i - 1].Value);
                            float width = float.Parse(touchSensorRxWidth.Value);
                            float totalActive = float.Parse(touchSensorActiveRx.Value);
                            if (positionPrev + width * 1000 < totalActive * 1000 && positionPrev > 0)
                            {
                                rxSensorPositionTableEntry.Items[i].Value = (positionPrev + width * 1000).ToString("0.##");
                            }
                            else
                            {
                                rxSensorPositionTableEntry.Items[i].Value = "0";
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.AddError("Failed to set value: {0}", exception.Message);
            }
        }

        /// <summary>
        /// Scrolls the outer viewer by the raw wheel delta and marks the event handled, so inner
        /// controls such as the data grids do not consume the wheel. One notch of a standard wheel
        /// reports 120, moving the offset by 120.
        /// </summary>
        private void ScrollViewer_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            ScrollViewer scrollviewer = sender as ScrollViewer;
            scrollviewer.ScrollToVerticalOffset(scrollviewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        /// <summary>
        /// Shows the scalar entries of the selected node in the input data pane; a selection that
        /// is not a TreeContents clears the pane.
        /// </summary>
        private void InputTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            TreeView treeview = sender as TreeView;
            if (treeview.SelectedItem is TreeContents node)
            {
                _selectedInputContents = node;
                InputDataPane.ItemsSource = _selectedInputContents.Entries;
            }
            else
            {
                InputDataPane.ItemsSource = null;
            }
        }

        /// <summary>
        /// Output counterpart of the input selection handler, feeding OutputDataPane.
        /// </summary>
        private void OutputTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            TreeView treeview = sender as TreeView;
            if (treeview.SelectedItem is TreeContents node)
            {
                _selectedOutputContents = node;
                OutputDataPane.ItemsSource = _selectedOutputContents.Entries;
            }
            else
            {
                OutputDataPane.ItemsSource = null;
            }
        }

        /// <summary>
        /// Tab, Return and Down move focus to the next element below and Up to the one above, and
        /// the key is marked handled so the grid's own navigation does not also run. When focus
        /// lands on a cell in the column headed "Value", focus moves once more in the same
        /// direction; if a TextBox then has focus, its text is selected so typing replaces it.
        /// </summary>
        private void DataPane_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Tab || e.Key == Key.Return || e.Key == Key.Down)
            {
                e.Handled = true;
                if (System.Windows.Input.Keyboard.FocusedElement is UIElement element)
                {
                    element.MoveFocus(new TraversalRequest(FocusNavigationDirection.Down));
                    if (System.Windows.Input.Keyboard.FocusedElement is DataGridCell dataGridCell)
                    {
                        if (dataGridCell.Column.Header is string header)
                        {
                            if (string.Compare(header, "Value") == 0)
                            {
                                dataGridCell.MoveFocus(new TraversalRequest(FocusNavigationDirection.Down));
                                if (System.Windows.Input.Keyboard.FocusedElement is TextBox txt)
                                {
                                    txt.SelectAll();
                                }
                            }
                        }
                    }
                }
            }
            else if (e.Key == Key.Up)
            {
                e.Handled = true;
                if (System.Windows.Input.Keyboard.FocusedElement is UIElement element)
                {
                    element.MoveFocus(new TraversalRequest(FocusNavigationDirection.Up));
                    if (System.Windows.Input.Keyboard.FocusedElement is DataGridCell dataGridCell)
                    {
                        if (dataGridCell.Column.Header is string header)
                        {
                            if (string.Compare(header, "Value") == 0)
                            {
                                dataGridCell.MoveFocus(new TraversalRequest(FocusNavigationDirection.Up));
                                if (System.Windows.Input.Keyboard.FocusedElement is TextBox txt)
                                {
                                    txt.SelectAll();
                                }
                            }
                        }
                    }
                }
            }
            else if (e.Key == Key.Escape)
            {
                // Escape leaves a focused TextBox by moving focus to the previous element; the key
                // is not marked handled, so other handlers still receive it.
                if (System.Windows.Input.Keyboard.FocusedElement is TextBox txt)
                {
                    txt.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
                }
            }
        }

        private void DataPane_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double click that leaves a TextBox focused selects all of its text.
            if (System.Windows.Input.Keyboard.FocusedElement is TextBox txt)
            {
                txt.SelectAll();
            }
        }

        /// <summary>
        /// Cancels the whole input when any character is not a digit, so no part of a rejected
        /// composition is inserted. Char.IsDigit accepts any Unicode decimal digit, not only 0 to
        /// 9.
        /// </summary>
        private void PreviewUnsignedTextInput(object sender, TextCompositionEventArgs e)
        {
            if (e.Text == null)
            {
                return;
            }
            foreach (char c in e.Text.ToCharArray())
            {
                if (!Char.IsDigit(c))
                {
                    e.Handled = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Allows '-' next to digits; where the sign appears in the text is not checked here.
        /// </summary>
        private void PreviewSignedTextInput(object sender, TextCompositionEventArgs e)
        {
            if (e.Text == null)
            {
                return;
            }
            foreach (char c in e.Text.ToCharArray())
            {
                if (!(Char.IsDigit(c) || c == '-'))
                {
                    e.Handled = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Adds '.' and ',' to the signed set; number parsing in this class uses the current
        /// culture, whose decimal separator may be either.
        /// </summary>
        private void PreviewSingleTextInput(object sender, TextCompositionEventArgs e)
        {
            if (e.Text == null)
            {
                return;
            }
            foreach (char c in e.Text.ToCharArray())
            {
                if (!(Char.IsDigit(c) || c == '-' || c == '.' || c == ','))
                {
                    e.Handled = true;
                    break;
                }
            }
        }
    }
}
