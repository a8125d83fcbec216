/*
 * Code-behind for a ribbon group whose menu items each carry an integer in their Tag; both click
 * handlers parse that Tag and pass the number to the view model's TouchDevice. StageButton_Click
 * hands the number straight to SetRawImageStage. FrameTypeButton_Click first runs the resize
 * command, then uses the number to choose a baseline mode, a frame type to enable, or a TormeVan
 * frame type. Each handler acts only when DataContext is a MainViewModel, the routed source is a
 * MenuItem and its Tag parses as an int, and in that case it then gives keyboard focus back to the
 * main window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Shared;
using TouchController;

namespace TalvoTo
{
    /// <summary>
    /// Interaction logic for ModeGroupView.xaml
    /// </summary>
    public partial class ModeGroupView
    {
        public ModeGroupView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Reads e.Source rather than sender, because the routed source is the MenuItem that was
        /// clicked, while sender is the element the handler is attached to.
        /// </summary>
        private void StageButton_Click(object sender, RoutedEventArgs e)
        {
            MainViewModel mainViewModel = DataContext as MainViewModel;
            if (mainViewModel != null)
            {
                MenuItem item = e.Source as MenuItem;
                if (item != null)
                {
                    // The -1 start value is never read: TryParse always assigns its out argument,
                    // and the value is used only when parsing succeeds.
                    int stage = -1;
                    if (Int32.TryParse(item.Tag.ToString(), out stage))
                    {
                        mainViewModel.TouchDevice.SetRawImageStage(stage);
                        // Moves keyboard focus off the ribbon menu and back to the main window
                        // once the stage is set.
                        Application.Current.MainWindow.Focus();
                    }
                }
            }
        }

        private void FrameTypeButton_Click(object sender, RoutedEventArgs e)
        {
            MainViewModel mainViewModel = DataContext as MainViewModel;
            if (mainViewModel != null)
            {
                // The resize runs before the Tag is checked, so it also happens for a source that
                // is not a MenuItem or a Tag that fails to parse.
                mainViewModel.ResizeDrawingCmd.Execute(null);   // Perform a triggered resize
                MenuItem item = e.Source as MenuItem;
                if (item != null)
                {
                    int stage = -1;
                    // Int32.TryParse reads only decimal text, so every Tag must be written in
                    // decimal: the 0x10 case needs the Tag "16" and the 0x100 case needs "256",
                    // and a Tag written as "0x10" fails to parse.
                    if (Int32.TryParse(item.Tag.ToString(), out stage))
                    {
                        // 0 and 2 switch the baseline mode. Single-bit values go to
                        // EnableFrameType, and the tags 20, 30, 40 and 50 set TormeVanFrameType.
                        // Every case resets DataBridgeFrameIndex to -1, and any other value
                        // changes nothing.
                        switch (stage)
                        {
                            case 0x00:
                                mainViewModel.TouchDevice.SetBaselineMode(BaselineMode.Off);
                                mainViewModel.TouchDevice.DataBridgeFrameIndex = -1;
                                break;
                            case 0x01:
                                // The value passed to EnableFrameType is the same value as the
                                // case label, and the second argument is false in every frame-type
                                // case.
                                mainViewModel.TouchDevice.EnableFrameType(0x01, false);
                                mainViewModel.TouchDevice.DataBridgeFrameIndex = -1;
                                break;
                            case 0x02:
                                mainViewModel.TouchDevice.SetBaselineMode(BaselineMode.Automatic);
                                mainViewModel.TouchDevice.DataBridgeFrameIndex = -1;
                                break;
                            case 0x04:
                                mainViewModel.TouchDevice.EnableFrameType(0x04, false);
                                mainViewModel.TouchDevice.DataBridgeFrameIndex = -1;
                                break;
                            case 0x08:
                                mainViewModel.TouchDevice.EnableFrameType(0x08, false);
                                mainViewModel.TouchDevice.DataBridgeFrameIndex = -1;
                                break;
                            case 0x10:
                                mainViewModel.TouchDevice.EnableFrameType(0x10, false);
                                mainViewModel.TouchDevice.DataBridgeFrameIndex = -1;
                                break;
                            case 0x20:
                                mainViewModel.TouchDevice.EnableFrameType(0x20, false);
                                mainViewModel.TouchDevice.DataBridgeFrameIndex = -1;
                                break;
                            // 0x14, 0x1E, 0x28 and 0x32 are 20, 30, 40 and 50, so a Tag of "30"
                            // parses to 0x1E and selects Noise.
                            case 0x14:
                                mainViewModel.TouchDevice.TormeVanFrameType = TormeVanFrameType.Hybrid;
                                mainViewModel.TouchDevice.DataBridgeFrameIndex = -1;
                                break;
                            case 0x1E:
                                mainViewModel.TouchDevice.TormeVanFrameType = TormeVanFrameType.Noise;
                                mainViewModel.TouchDevice.DataBridgeFrameIndex = -1;
                                break;
                            case 0x28:
                                mainViewModel.TouchDevice.TormeVanFrameType = TormeVanFrameType.IdleBaseline;
                                mainViewModel.TouchDevice.DataBridgeFrameIndex = -1;
                                break;
                            case 0x32:
                                mainViewModel.TouchDevice.TormeVanFrameType = TormeVanFrameType.IdleBaselineUpdate;
                                mainViewModel.TouchDevice.DataBridgeFrameIndex = -1;
                                break;
                            case 0x40:
                                mainViewModel.TouchDevice.EnableFrameType(0x40, false);
                                mainViewModel.TouchDevice.DataBridgeFrameIndex = -1;
                                break;
                            case 0x80:
                                mainViewModel.TouchDevice.EnableFrameType(0x80, false);
                                mainViewModel.TouchDevice.DataBridgeFrameIndex = -1;
                                break;
                            case 0x100:
                                mainViewModel.TouchDevice.EnableFrameType(0x100, false);
                                mainViewModel.TouchDevice.DataBridgeFrameIndex = -1;
                                break;
                        }
                        // Focus moves back even when the number matched no case.
                        Application.Current.MainWindow.Focus();
                    }
                }
            }
        }
    }
}
