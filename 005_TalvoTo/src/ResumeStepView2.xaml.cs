/*
 * Displays a ResumeStep bound as DataContext, with a results tab control and labels for its drive,
 * sense and pixel matrices. Resizing recomputes the step's PixelSize so the larger matrix fits.
 * Becoming visible hides the labels of empty or null matrices, and switching tabs asks the step to
 * build the matrix for the selected tab index.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace TalvoTo
{
    /// <summary>
    /// Interaction logic for ResumeStepView2.xaml
    /// </summary>
    public partial class ResumeStepView2 : UserControl
    {
        public ResumeStepView2()
        {
            InitializeComponent();
            ResultsTab.SelectionChanged += new SelectionChangedEventHandler(ResultsTab_SelectionChanged);
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Any exception while measuring, for example from a null matrix, is swallowed, and
            // PixelSize keeps its previous value.
            try
            {
                ResumeStep rs = DataContext as ResumeStep;
                if (rs != null)
                {
                    // Only the sense and pixel matrices set the grid size, and the column count
                    // comes from the first row alone.
                    if (rs.SenseMatrix.Count != 0 || rs.PixelMatrix.Count != 0)  // need at least one to display
                    {
                        int rows;
                        int cols;
                       
                        if (rs.SenseMatrix.Count == 0 )
                        {
                            rows = rs.PixelMatrix.Count;
                            cols = rs.PixelMatrix[0].Count;
                        }
                        else if (rs.PixelMatrix.Count == 0)
                        {
                            rows = rs.SenseMatrix.Count;
                            cols = rs.SenseMatrix[0].Count;   // all are the same ergo 'count' = size
                        }
                        else
                        {
                            // With both matrices present, rows and columns are each the larger of
                            // the two, taken independently.
                            rows = rs.SenseMatrix.Count > rs.PixelMatrix.Count ? rs.SenseMatrix.Count : rs.PixelMatrix.Count;
                            cols = rs.SenseMatrix[0].Count > rs.PixelMatrix[0].Count ? rs.SenseMatrix[0].Count : rs.PixelMatrix[0].Count;   // all are the same ergo 'count' = size
                        }

                        // For a 700 by 960 control with 10 rows and 10 columns, rh = round(400/10)
                        // - 1 = 39 and rw = round(900/30) - 3 = 27, so PixelSize becomes the
                        // smaller value, 27, used for both dimensions.
                        int rh = (int)Math.Round((e.NewSize.Height - 300) / rows) - 1;
                        int rw = (int)Math.Round((e.NewSize.Width - 60) / (3 * cols)) - 3;
                        // Clamped so a control smaller than the subtracted margins gives 0 rather
                        // than a negative size.
                        rh = rh > 0 ? rh : 0;
                        rw = rw > 0 ? rw : 0;
                        rs.PixelSize = rh < rw ? rh : rw;
                    }
                }
            }
            catch { }  
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ResumeStep rs = DataContext as ResumeStep;
            // Labels are refreshed only when the control becomes visible, so later matrix changes
            // show only after it is shown again.
            if ((((bool)e.NewValue) == true) && (rs != null))
            {
                if ((rs.DriveMatrix == null) || (rs.DriveMatrix.Count == 0))
                    DriveMatrixLabel.Visibility = System.Windows.Visibility.Collapsed;
                else
                    DriveMatrixLabel.Visibility = System.Windows.Visibility.Visible;

                if ((rs.SenseMatrix == null) || (rs.SenseMatrix.Count == 0))
                    SenseMatrixLabel.Visibility = System.Windows.Visibility.Collapsed;
                else
                    SenseMatrixLabel.Visibility = System.Windows.Visibility.Visible;

                if ((rs.PixelMatrix == null) || (rs.PixelMatrix.Count == 0))
                    PixelMatrixLabel.Visibility = System.Windows.Visibility.Collapsed;
                else
                    PixelMatrixLabel.Visibility = System.Windows.Visibility.Visible;

            }
        }

        private void ResultsTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ResumeStep rs = DataContext as ResumeStep;
            if (rs != null)
            {
                TabControl tb = (TabControl)sender;
                rs.MakeMatrix(tb.SelectedIndex);
            }
        }
    }
}
