/*
 * Code-behind for a control that shows a configuration as a tree, with the selected node's entries
 * in a data grid. The view model raises UpdateUIControl, and the handler rebuilds the tree and
 * restores the earlier selection by node name. Preview handlers filter characters typed into
 * numeric cells. Key handlers move focus into the next or previous Value cell and select its text.
 * The frequency buttons change the operating-mode list through ConfigParser, then rebuild the tree
 * and call the view model's ParamChanged so the configuration reads as changed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Shared;
using TouchController;

namespace ConfigurationControl
{
    public partial class ConfigNORVAVANControl : UserControl, IConfigControl
    {
        /// <summary>
        /// The protocol is fixed and does not depend on the attached device.
        /// </summary>
        public ProtocolVersion Protocol { get { return ProtocolVersion.SDTTP1; } }
        public ChipID ChipID { get { return _viewModel.TouchDevice.ChipID; } }
        public string ConfigName { get { return _version; } }
        /// <summary>
        /// These two getters return null or an empty string rather than throwing when there is no
        /// view model.
        /// </summary>
        public TouchController.IConfiguration Configuration { get { return _viewModel == null ? null : _viewModel.Configuration; } }
        public string CRC { get { return _viewModel == null ? string.Empty : _viewModel.CRCValue; } }

        /// <summary>
        /// Created in the constructor and set as the DataContext, so XAML bindings and this code
        /// share one instance.
        /// </summary>
        private ConfigNORVAVANViewModel _viewModel;
        /// <summary>
        /// Remembered so the same node can be selected again after the tree is rebuilt. The match
        /// is by Name only.
        /// </summary>
        private TreeContents _selectedContents;
        private string _version = "Configuration";

        public void SetDevice(Device device)
        {
            if (_viewModel != null) { _viewModel.TouchDevice = device; }
        }

        public void CloneConfig(IConfiguration config)
        {
            if (_viewModel != null)
            {
                // The parameter info table is rebuilt from the incoming list before the view model
                // takes its copy.
                ConfigParser.CreateParamInfoTable(config.ConfigList);
                _viewModel.CloneConfig(config);
            }
        }

        /// <summary>
        /// With false, the view model compares the configuration to mark modified entries. With
        /// true, it clears the modified flags and skips the comparison.
        /// </summary>
        public void Refresh(bool bClearDirtyFlag = false)
        {
            if (_viewModel != null)
            {
                if (!bClearDirtyFlag)
                {
                    _viewModel.CompareConfig();
                }
                else
                {
                    _viewModel.ClearModifiedFlag();
                }
            }
        }

        public ConfigNORVAVANControl()
        {
            InitializeComponent();

            _viewModel = new ConfigNORVAVANViewModel();
            this.DataContext = _viewModel;
            _viewModel.UpdateUIControl += UpdateUIControl;
        }

        /// <summary>
        /// A non-null argument rebuilds the tree, and a null one empties it. Every call in this
        /// class passes a new EventArgs, so they always rebuild.
        /// </summary>
        private void UpdateUIControl(object sender, System.EventArgs e)
        {
            Support.Invoke(()=>
                {
                    if (e != null)
                    {
                        _viewModel.BuildTree();
                        ConfigTreeView.ItemsSource = _viewModel.TreeRoot.SubTree;
                    }
                    else
                    {
                        ConfigTreeView.ItemsSource = null;
                    }

                    // The rebuilt nodes are new objects, so the old selection is found again by
                    // name. The search stops at the first match in depth-first order.
                    if (_selectedContents != null)
                    {
                        foreach (var contents in _viewModel.TreeRoot.SubTree)
                        {
                            if (SetSelectedItem(contents))
                                break;
                        }
                    }
                });
        }

        /// <summary>
        /// Depth-first search that selects the first node whose Name equals the remembered one and
        /// expands only its direct parent. Name carries the "*" dirty marker, so a node whose
        /// marker changed since it was selected will not match.
        /// </summary>
        private bool SetSelectedItem(TreeContents item)
        {
            if (item.Name == _selectedContents.Name)
            {
                item.IsSelected = true;
                if (item.Parent != null)
                {
                    item.Parent.IsExpanded = true;
                }
                return true;
            }

            foreach (var subitem in item.SubTree)
            {
                if (SetSelectedItem(subitem))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The grid always shows the entries of the selected node. Clearing the selection empties
        /// the grid but leaves _selectedContents as it was, so a later rebuild can still restore
        /// that node.
        /// </summary>
        private void ConfigTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            TreeView tree = sender as TreeView;
            TreeContents selectedTree = tree.SelectedItem as TreeContents;
            if (selectedTree != null)
            {
                _selectedContents = selectedTree;
                DataPane.ItemsSource = _selectedContents.Entries;
            }
            else
            {
                DataPane.ItemsSource = null;
            }
        }

        /// <summary>
        /// Setting Handled stops the text from reaching the box. One bad character rejects the
        /// whole composition, so pasting "12a" inserts nothing.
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
        /// A '-' is accepted anywhere, so "1-2" can be typed. Whether the value is valid is settled
        /// later, when it is set.
        /// </summary>
        private void PreviewSignedTextInput(object sender, TextCompositionEventArgs e)
        {
            if (e.Text == null)
            {
                return;
            }

            foreach (char c in e.Text.ToCharArray())
            {
                if (!Char.IsDigit(c) && c != '-')
                {
                    e.Handled = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Both '.' and ',' are allowed, so either decimal separator can be typed.
        /// </summary>
        private void PreviewSingleTextInput(object sender, TextCompositionEventArgs e)
        {
            if (e.Text == null)
            {
                return;
            }

            foreach (char c in e.Text.ToCharArray())
            {
                if (!Char.IsDigit(c) && c != '-' && c != '.' && c != ',')
                {
                    e.Handled = true;
                    break;
                }
            }
        }

        /// <summary>
        /// The tree is rebuilt after the flag changes, so the grid is regenerated with the new
        /// editing setting.
        /// </summary>
        private void ForceEdit_Click(object sender, RoutedEventArgs e)
        {
            if (ForceEdit.IsChecked == true)
            {
                _viewModel.ForceEdit = true;
            }
            else
            {
                _viewModel.ForceEdit = false;
            }
            UpdateUIControl(this, new System.EventArgs());
        }

        /// <summary>
        /// Scrolls by the raw wheel delta, so one notch of 120 moves the offset by 120. A positive
        /// delta (wheel up) lowers the offset. Handled stops inner elements from also scrolling.
        /// </summary>
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scrollViewer = sender as ScrollViewer;
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        /// <summary>
        /// Tab, Enter and Down move focus one step down. If that step lands on a cell in the
        /// "Value" column, focus moves once more into its TextBox and the text is selected, so
        /// typing replaces the value.
        /// </summary>
        private void DataPane_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Tab || e.Key == Key.Return || e.Key == Key.Down)
            {
                e.Handled = true;
                UIElement element = Keyboard.FocusedElement as UIElement;
                element.MoveFocus(new TraversalRequest(FocusNavigationDirection.Down));
                DataGridCell cell = Keyboard.FocusedElement as DataGridCell;
                if (cell != null)
                {
                    // A header that is not a string gives null, and String.Compare(null, "Value")
                    // is nonzero, so such columns are skipped.
                    string header = cell.Column.Header as string;
                    if (String.Compare(header, "Value") == 0)
                    {
                        cell.MoveFocus(new TraversalRequest(FocusNavigationDirection.Down));
                        TextBox t = Keyboard.FocusedElement as TextBox;
                        if (t != null)
                        {
                            t.SelectAll();
                        }
                    }
                }
            }
            else if (e.Key == Key.Up)
            {
                e.Handled = true;
                UIElement element = Keyboard.FocusedElement as UIElement;
                element.MoveFocus(new TraversalRequest(FocusNavigationDirection.Up));
                DataGridCell cell = Keyboard.FocusedElement as DataGridCell;
                if (cell != null)
                {
                    string header = cell.Column.Header as string;
                    if (String.Compare(header, "Value") == 0)
                    {
                        cell.MoveFocus(new TraversalRequest(FocusNavigationDirection.Up));
                        TextBox t = Keyboard.FocusedElement as TextBox;
                        if (t != null)
                        {
                            t.SelectAll();
                        }
                    }
                }
            }
            else if (e.Key == Key.Escape)
            {
                TextBox tb = Keyboard.FocusedElement as TextBox;
                if (tb != null)
                {
                    tb.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
                }
            }
        }

        private void DataPane_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            TextBox t = Keyboard.FocusedElement as TextBox;
            if (t != null)
            {
                t.SelectAll();
            }
        }

        /// <summary>
        /// Writes the SetAllValue text into every editable entry now in the grid and skips
        /// read-only ones. Refresh is then called on the first item only.
        /// </summary>
        private void SetAllButton_Click(object sender, RoutedEventArgs e)
        {
            ItemCollection items = DataPane.Items;
            if (items != null && items.Count > 0)
            {
                ConfigEntry entry;
                for (int i = 0; i < items.Count; i++)
                {
                    entry = items[i] as ConfigEntry;
                    if (entry != null && entry.IsEditable)
                    {
                        entry.SetValue(SetAllValue.Text);
                    }
                }
                entry = items[0] as ConfigEntry;
                if (entry != null) entry.Refresh();
            }
        }

        /// <summary>
        /// At least two modes must be listed, so a delete always leaves one behind. DeleteFreqList
        /// returns null when nothing was removed.
        /// </summary>
        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (Freq2Delete.SelectedIndex < 0)
            {
                Support.ShowErrorMessageBox("Please select a frequency to delete!");
                return;
            }

            if (Freq2Delete.Items.Count < 2)
            {
                Support.ShowErrorMessageBox("tormeVan needs to have at least one TSC Operating Mode!");
                return;
            }

            // Read before the delete so the message can name the removed mode.
            string scan_rate = Freq2Delete.SelectedItem as string;
            ConfigEntry entry = ConfigParser.DeleteFreqList(Configuration, Freq2Delete.SelectedIndex);
            if (entry != null)
            {
                UpdateUIControl(this, new System.EventArgs());
                string msg = string.Format("\"{0}\" is deleted from TSC Operating Modes. " +
                    "To save the changes, click PC-Chip and/or save the opened configuration file.", scan_rate);
                Support.ShowMessageBox(msg);

                // set dirty flag
                _viewModel.ParamChanged(this, null);
            }
            else
            {
                Support.ShowErrorMessageBox("Failed to delete frequency to TSC Operating Modes: entry is not found!");
            }

        }

        /// <summary>
        /// int.TryParse rejects empty text or text like "100k". No range check is done here. For
        /// "100" the message shows "100kHz".
        /// </summary>
        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            int freq = 0;
            if (!int.TryParse(Freq2Add.Text, out freq))
            {
                Support.ShowErrorMessageBox("Please enter a valid frequency!");
                return;
            }
            // A null result means nothing was added, and the tree is left as it was.
            ConfigEntry entry = ConfigParser.AddFreqList(Configuration, freq);
            if (entry != null)
            {
                UpdateUIControl(this, new System.EventArgs());
                string msg = string.Format("\"{0}kHz\" is added to TSC Operating Modes. " +
                    "To save the changes, click PC-Chip and/or save the opened configuration file.", freq);
                Support.ShowMessageBox(msg);

                // set dirty flag
                _viewModel.ParamChanged(this, null);
            }
            else
            {
                Support.ShowErrorMessageBox("Failed to add frequency to TSC Operating Modes: TSC Operating Modes is empty or incompete!");
            }
        }
    }
}
