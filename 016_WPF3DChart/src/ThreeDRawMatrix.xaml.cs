using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Shared;
using WPF3DChart;

namespace TouchGraphicsControl
{
    /// <summary>
    /// Interaction logic for ThreeDRawMatrix.xaml
    /// Shows SourceMatrix as a 3D surface (or bars) on a MapWidth x MapHeight base, rebuilt each
    /// time UpdateRendering flips while the view is visible. The heat map spans each report's own
    /// raw range.
    /// </summary>
    public partial class ThreeDRawMatrix : UserControl
    {
        /// <summary>
        /// The camera in the XAML sits 2.5 view cubes in front of the origin.
        /// </summary>
        private const double VIEW_CUBE = 100;
        private const double ROTATE_STEP = 5;
        private const double ZOOM_STEP = 10;

        public static readonly DependencyProperty SourceMatrixProperty =
            DependencyProperty.Register("SourceMatrix", typeof(RawReport), typeof(ThreeDRawMatrix),
                new PropertyMetadata(null, OnChartChanged));

        public static readonly DependencyProperty UpdateRenderingProperty =
            DependencyProperty.Register("UpdateRendering", typeof(bool), typeof(ThreeDRawMatrix),
                new PropertyMetadata(false, OnChartChanged));

        public static readonly DependencyProperty MapWidthProperty =
            DependencyProperty.Register("MapWidth", typeof(int), typeof(ThreeDRawMatrix),
                new PropertyMetadata(0, OnChartChanged));

        public static readonly DependencyProperty MapHeightProperty =
            DependencyProperty.Register("MapHeight", typeof(int), typeof(ThreeDRawMatrix),
                new PropertyMetadata(0, OnChartChanged));

        private SurfaceChart _chart;
        private bool _showBars;
        private int _rows, _cols, _width, _height;

        public ThreeDRawMatrix()
        {
            InitializeComponent();
            _chart = new SurfaceChart(VIEW_CUBE, 1);
            _chart.SetDefaultView();
            ChartVisual.Content = _chart.Model3D;
        }

        public RawReport SourceMatrix
        {
            get { return (RawReport)GetValue(SourceMatrixProperty); }
            set { SetValue(SourceMatrixProperty, value); }
        }

        /// <summary>
        /// The view model flips this flag after new frames; every change redraws the chart.
        /// </summary>
        public bool UpdateRendering
        {
            get { return (bool)GetValue(UpdateRenderingProperty); }
            set { SetValue(UpdateRenderingProperty, value); }
        }

        public int MapWidth
        {
            get { return (int)GetValue(MapWidthProperty); }
            set { SetValue(MapWidthProperty, value); }
        }

        public int MapHeight
        {
            get { return (int)GetValue(MapHeightProperty); }
            set { SetValue(MapHeightProperty, value); }
        }

        /// <summary>
        /// Arrows turn the chart, Page Up/Down move it nearer or farther, Space switches between
        /// surface and bars, and Home brings back the default view fitted to the current data.
        /// Returns whether the key was used.
        /// </summary>
        public bool OnKeyDown(Key key)
        {
            switch (key)
            {
                case Key.Left:
                    _chart.RotateChart(0, 0, -ROTATE_STEP);
                    break;
                case Key.Right:
                    _chart.RotateChart(0, 0, ROTATE_STEP);
                    break;
                case Key.Up:
                    _chart.RotateChart(-ROTATE_STEP, 0, 0);
                    break;
                case Key.Down:
                    _chart.RotateChart(ROTATE_STEP, 0, 0);
                    break;
                case Key.PageUp:
                    _chart.TranslateChart(0, 0, ZOOM_STEP);
                    break;
                case Key.PageDown:
                    _chart.TranslateChart(0, 0, -ZOOM_STEP);
                    break;
                case Key.Space:
                    _showBars = !_showBars;
                    Redraw();
                    break;
                case Key.Home:
                    _chart.SetDefaultView();
                    FitChart();
                    break;
                default:
                    return false;
            }
            return true;
        }

        private static void OnChartChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ThreeDRawMatrix)d).Redraw();
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Redraw();
        }

        /// <summary>
        /// The chart is set up again, and fitted, whenever the matrix or base size changes.
        /// </summary>
        private void Redraw()
        {
            RawReport report = SourceMatrix;
            if (!IsVisible || report == null || MapWidth <= 0 || MapHeight <= 0)
            {
                return;
            }

            // The view model copies each frame into the report under this lock.
            lock (report)
            {
                bool init = (report.TxCount != _rows || report.RxCount != _cols || MapWidth != _width || MapHeight != _height);
                if (init)
                {
                    _rows = report.TxCount;
                    _cols = report.RxCount;
                    _width = MapWidth;
                    _height = MapHeight;
                    _chart.InitChart(_rows, _cols, _width, _height);
                }

                if (_showBars)
                {
                    _chart.BuildChartBar(report, 0, 0);
                }
                else
                {
                    _chart.BuildChart(report, 0, 0);
                }

                if (init)
                {
                    FitChart();
                }
            }
        }

        /// <summary>
        /// A flat report would give no z range to scale by, so the range is at least 1.
        /// </summary>
        private void FitChart()
        {
            _chart.FitChart(_chart.ZMin, Math.Max(_chart.ZMax, _chart.ZMin + 1));
        }
    }
}
