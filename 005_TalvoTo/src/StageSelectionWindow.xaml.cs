/*
 * Dialog that edits a 32-bit frame mask through nine check boxes, one for each bit value from 1 to
 * 256. SetStage ticks a box for each set bit, and OK ORs the bits of the ticked boxes into Stage
 * and closes with DialogResult true. Cancel closes with false. Frame_Checked clears the other
 * boxes when one is checked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ActiproSoftware.Windows.Controls.Ribbon;
using ActiproSoftware.Windows.Themes;

namespace TalvoTo
{
    /// <summary>
    /// StageSelectionWindow.xaml 的交互逻辑
    /// </summary>
    public partial class StageSelectionWindow : RibbonWindow
    {
        public StageSelectionWindow()
        {
            InitializeComponent();
            // Sets the theme through Actipro's static ThemeManager, so it applies beyond this
            // window.
            ThemeManager.CurrentTheme = CommonThemeName.Office2010Black.ToString();
        }

        public UInt32 Stage { get; set; }

        /// <summary>
        /// Only ticks boxes: it neither clears boxes for unset bits nor writes Stage, and bits
        /// above 256 are ignored.
        /// </summary>
        public void SetStage(UInt32 stage)
        {
            if ((stage & 1) != 0) Frame_1.IsChecked = true;
            if ((stage & 2) != 0) Frame_2.IsChecked = true;
            if ((stage & 4) != 0) Frame_4.IsChecked = true;
            if ((stage & 8) != 0) Frame_8.IsChecked = true;
            if ((stage & 16) != 0) Frame_16.IsChecked = true;
            if ((stage & 32) != 0) Frame_32.IsChecked = true;
            if ((stage & 64) != 0) Frame_64.IsChecked = true;
            if ((stage & 128) != 0) Frame_128.IsChecked = true;
            if ((stage & 256) != 0) Frame_256.IsChecked = true;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Bits are only added to Stage. With Stage at 0 and Frame_1 and Frame_4 checked, Stage
            // becomes 1 | 4 = 5. A bit already in Stage stays set even if its box is unchecked.
            if (Frame_1.IsChecked == true) Stage |= 1;
            if (Frame_2.IsChecked == true) Stage |= 2;
            if (Frame_4.IsChecked == true) Stage |= 4;
            if (Frame_8.IsChecked == true) Stage |= 8;
            if (Frame_16.IsChecked == true) Stage |= 16;
            if (Frame_32.IsChecked == true) Stage |= 32;
            if (Frame_64.IsChecked == true) Stage |= 64;
            if (Frame_128.IsChecked == true) Stage |= 128;
            if (Frame_256.IsChecked == true) Stage |= 256;

            // Setting DialogResult closes a window shown with ShowDialog and returns true to the
            // caller.
            this.DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void Frame_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            if (cb != null)
            {
                // Frame_1 is not cleared here, so it can stay checked beside one other box.
                if (Frame_2 != cb) Frame_2.IsChecked = false;
                if (Frame_4 != cb) Frame_4.IsChecked = false;
                if (Frame_8 != cb) Frame_8.IsChecked = false;
                if (Frame_16 != cb) Frame_16.IsChecked = false;
                if (Frame_32 != cb) Frame_32.IsChecked = false;
                if (Frame_64 != cb) Frame_64.IsChecked = false;
                if (Frame_128 != cb) Frame_128.IsChecked = false;
                if (Frame_256 != cb) Frame_256.IsChecked = false;
            }
        }
    }
}
