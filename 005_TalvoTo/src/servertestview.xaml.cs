/*
 * Code-behind for a production-server view that switches among three panels: test status, test
 * results and configuration. Each panel-switching step looks up the hosting ProductionServerWindow
 * again through FindMainWnd. Clicking a node's item fills the result panel with that node's
 * summary, steps and averaged drive, sense and pixel matrices. The matrices are copied, turned on
 * their side when the device rotates frames, and mirrored by the flip settings. The configuration
 * buttons power off every node's chip, OK also rebuilds the node list by bridge ID, and both
 * finish in RestoreWnd, which brings back the status panel.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TalvoTo
{    
    /// <summary>
    /// ServerTestView.xaml 的交互逻辑。
    /// </summary>
    public partial class ServerTestView
    {
        #region Common

        public ServerTestView()
        {
            InitializeComponent();            
        }

        /// <summary>
        /// Builds a new matrix of cloned pixels, so the caller can reorder it without touching the
        /// node's stored data. A null input gives an empty list. The size comes from GetMatrixSize,
        /// so every row of m must hold at least col entries.
        /// </summary>
        List<List<Shared.TestPixel>> GetMatrix(TouchController.Device touchDevice, List<List<Shared.TestPixel>> m)
        {
            var ret = new List<List<Shared.TestPixel>>();
            if(m != null)
            {
                int row = 0, col = 0;
                Shared.XMatrix.GetMatrixSize(m, out row, out col);
                if(!touchDevice.IsRotateFrame)
                {
                    for(var r = 0; r < row; ++r)
                    {
                        var vector = new List<Shared.TestPixel>();
                        for (var c = 0; c < col; ++c)
                        {
                            var px = new Shared.TestPixel();
                            px.Clone(m[r][c]);
                            vector.Add(px);
                        }
                        ret.Add(vector);
                    }
                }
                else
                {
                    // Rotated frames are transposed: a 2-row by 3-column input becomes 3 lists of
                    // 2 pixels each, with output[c][r] = m[r][c].
                    for (var c = 0; c < col; ++c)
                    {
                        var vector = new List<Shared.TestPixel>();
                        for (var r = 0; r < row; ++r)
                        {
                            var px = new Shared.TestPixel();
                            px.Clone(m[r][c]);
                            vector.Add(px);
                        }
                        ret.Add(vector);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Each node's ItemsControl raises this, and its DataContext is the clicked ProductionNode.
        /// A node with an empty or null TestSummary is ignored, so the result panel opens only for
        /// nodes that have been tested.
        /// </summary>
        void ItemsControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var itemsControl = (ItemsControl)sender;
            var node = (TouchController.ProductionNode)itemsControl.DataContext;
            var viewModel = (ProductionServerViewModel)DataContext;
            if (!string.IsNullOrEmpty(node.TestSummary))
            {
                // Every opening starts on the first tab, whichever tab was left selected last
                // time.
                TestResultView.ResultsTab.SelectedIndex = 0;
                // The ConnectionTest is created once from the server device and then reused for
                // every later node.
                if (TestResultView.Test == null)
                    TestResultView.Test = new Test.ConnectionTest(viewModel.ServerTouchDevice);

                TestResultView.UseTabScreen = viewModel.UseTabScreen;
                TestResultView.Summary = node.TestSummary;
                TestResultView.ID = node.Serial;
                // The matrices are fresh copies from GetMatrix, so the Reverse calls below reorder
                // only the displayed lists and never the node's averages.
                TestResultView.DriveMatrix = GetMatrix(viewModel.ServerTouchDevice, node.DriveAvgMatrix);
                TestResultView.SenseMatrix = GetMatrix(viewModel.ServerTouchDevice, node.SenseAvgMatrix);
                TestResultView.PixelMatrix = GetMatrix(viewModel.ServerTouchDevice, node.PixelAvgMatrix);

                // Mirroring applies only when the tab screen is off. Horizontal flip reverses each
                // row, and vertical flip reverses the row order. With both set, the matrix is
                // turned 180 degrees: row 0 column 0 ends up at the last row and last column.
                if(!viewModel.UseTabScreen)
                {
                    if (viewModel.FlipHorizontal)
                    {
                        foreach (var row in TestResultView.DriveMatrix)
                        {
                            row.Reverse();
                        }
                        foreach (var row in TestResultView.SenseMatrix)
                        {
                            row.Reverse();
                        }
                        foreach (var row in TestResultView.PixelMatrix)
                        {
                            row.Reverse();
                        }
                    }
                    if (viewModel.FlipVertical)
                    {
                        TestResultView.DriveMatrix.Reverse();
                        TestResultView.SenseMatrix.Reverse();
                        TestResultView.PixelMatrix.Reverse();
                    }
                }

                TestResultView.TestSteps = node.TestStepList;
                TestResultView.TestResults = node.TestDetailsList;
                // Switches to result mode: the left command window and config button are hidden,
                // the return button is shown, and the status panel gives way to the result panel.
                // RestoreWnd undoes this.
                var mainWnd = FindMainWnd();
                if (mainWnd != null)
                {
                    mainWnd.LeftCmdWnd.Visibility = Visibility.Hidden;
                    mainWnd.CfgBtn.Visibility = Visibility.Hidden;
                    mainWnd.ReturnBtn.Visibility = Visibility.Visible;
                }
                TestStatusView.Visibility = Visibility.Hidden;
                TestResultView.Visibility = Visibility.Visible;
            }
        }
        /// <summary>
        /// Walks up the visual tree starting from this view's parent and returns the first
        /// ProductionServerWindow found. It returns null when the view is not hosted in one,
        /// because GetParent eventually yields null and ends the loop.
        /// </summary>
        private ProductionServerWindow FindMainWnd()
        {
            DependencyObject instance = this;
            while (instance != null)
            {
                instance = System.Windows.Media.VisualTreeHelper.GetParent(instance);
                var mainWnd = instance as ProductionServerWindow;
                if (mainWnd != null)
                {
                    return mainWnd;
                }
            }
            return null;
        }

        /// <summary>
        /// Every node with a communicator gets a power-off command first, so at most one chip is
        /// powered afterwards: the one belonging to the clicked button.
        /// </summary>
        private void PowerButton_Click(object sender, RoutedEventArgs e)
        {
            var mainWnd = FindMainWnd();
            TouchController.ProductionNode node = null;
            if (mainWnd != null)
            {
                foreach (var kvp in mainWnd.ViewModel.ProductionCluster)
                {
                    node = kvp.Value;
                    if (node.Communicator != null)
                        node.Communicator.SendCommand(Shared.ProductionNodeCommand.POWER_ONOFF_CHIP, "Off", false);
                }
            }

            // The node to power on is read from the DataContext of the RadioButton's direct visual
            // parent. If that parent is not a Border, only the power-off commands are sent.
            var container = System.Windows.Media.VisualTreeHelper.GetParent((RadioButton)sender);
            var border = container as Border;
            if (border != null)
            {
                node = (TouchController.ProductionNode)border.DataContext;
                if (node.Communicator != null)
                    node.Communicator.SendCommand(Shared.ProductionNodeCommand.POWER_ONOFF_CHIP, "on", false);
            }
        }
        #endregion Common

        #region Configuration

        /// <summary>
        /// Discards nothing and saves nothing. It only powers off all chips and returns to the
        /// status panel.
        /// </summary>
        private void ConfigCancelButton_Click(object sender, RoutedEventArgs e)
        {
            var mainWnd = FindMainWnd();
            if (mainWnd != null)
            {
                foreach (var kvp in mainWnd.ViewModel.ProductionCluster)
                {
                    var node = kvp.Value;
                    if (node.Communicator != null)
                        node.Communicator.SendCommand(Shared.ProductionNodeCommand.POWER_ONOFF_CHIP, "Off", false);
                }
            }
            RestoreWnd();
        }

        private void ConfigOKButton_Click(object sender, RoutedEventArgs e)
        {
            var mainWnd = FindMainWnd();
            if (mainWnd != null)
            {
                // The dictionary serves as a set of bridge IDs. On the first duplicate an error is
                // shown and the method returns, leaving the node list, the bridge configs and the
                // panels untouched.
                var map = new Dictionary<int, string>();
                foreach (var kvp in mainWnd.ViewModel.ProductionCluster)
                {
                    var bid = kvp.Value.BridgeID;
                    if (map.ContainsKey(bid))
                    {
                        Shared.Support.ShowErrorMessageBox("Bridge ID cannot be same!");
                        return;
                    }
                    map.Add(bid, string.Empty);
                }
                // The list is reset to five default nodes, indexed 0 to 4, before the configured
                // nodes are placed by bridge ID.
                mainWnd.ViewModel.ProductionNodeList.Clear();
                mainWnd.ViewModel.ProductionNodeList.Add(mainWnd.ViewModel.CreateDefaultProductionNode(0));
                mainWnd.ViewModel.ProductionNodeList.Add(mainWnd.ViewModel.CreateDefaultProductionNode(1));
                mainWnd.ViewModel.ProductionNodeList.Add(mainWnd.ViewModel.CreateDefaultProductionNode(2));
                mainWnd.ViewModel.ProductionNodeList.Add(mainWnd.ViewModel.CreateDefaultProductionNode(3));
                mainWnd.ViewModel.ProductionNodeList.Add(mainWnd.ViewModel.CreateDefaultProductionNode(4));
                foreach (var kvp in mainWnd.ViewModel.ProductionCluster)
                {
                    var node = kvp.Value;
                    mainWnd.ViewModel.WriteBridgeCfg(node.USBID, node.BridgeID);
                    // Pads the list for larger bridge IDs. For example, BridgeID 7 appends
                    // defaults 5, 6 and 7, and slot 7 is then replaced by the node.
                    while (mainWnd.ViewModel.ProductionNodeList.Count <= node.BridgeID)
                        mainWnd.ViewModel.ProductionNodeList.Add(mainWnd.ViewModel.CreateDefaultProductionNode(mainWnd.ViewModel.ProductionNodeList.Count));
                    mainWnd.ViewModel.ProductionNodeList[node.BridgeID] = node;
                    // The first entry of the node's test-result list is labelled with its bridge
                    // ID, for example "#3".
                    node.TestResultList[0].Value = string.Format("#{0}", node.BridgeID);
                    if (node.Communicator != null)
                        node.Communicator.SendCommand(Shared.ProductionNodeCommand.POWER_ONOFF_CHIP, "Off", false);
                }
            }
            // Runs whether or not the main window was found, so the panels are reset in every case
            // except a duplicate bridge ID.
            RestoreWnd();
        }

        /// <summary>
        /// Leaves configuration or result mode: the command window, config button and return button
        /// are shown, the status panel is made visible, and the result and configuration panels are
        /// hidden.
        /// </summary>
        private void RestoreWnd()
        {
            var mainWnd = FindMainWnd();
            if (mainWnd != null)
            {
                mainWnd.LeftCmdWnd.Visibility = Visibility.Visible;
                mainWnd.CfgBtn.Visibility = Visibility.Visible;
                mainWnd.ReturnBtn.Visibility = Visibility.Visible;
            }
            TestStatusView.Visibility = Visibility.Visible;
            TestResultView.Visibility = Visibility.Hidden;
            TestConfigView.Visibility = Visibility.Hidden;
        }
        #endregion Configuration
    }
}
