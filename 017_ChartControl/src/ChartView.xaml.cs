using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Shared;

namespace ChartControl
{
    /// <summary>
    /// Interaction logic for ChartView.xaml
    /// Draws each DataChannel of DataList as a line, point i at x step i. The x axis spans
    /// DataRange points, or the longest channel when that is longer. The y range only grows while
    /// data come in, so the lines do not jump; Reset fits it to the data again. While visible it
    /// also redraws every 100 ms, since some writers (the touch graphics in tracking mode) add
    /// points without flipping UpdateRendering.
    /// </summary>
    public partial class ChartView : UserControl
    {
        public static readonly DependencyProperty DataListProperty =
            DependencyProperty.Register("DataList", typeof(List<DataChannel>), typeof(ChartView),
                new PropertyMetadata(null, OnChartChanged));

        public static readonly DependencyProperty UpdateRenderingProperty =
            DependencyProperty.Register("UpdateRendering", typeof(bool), typeof(ChartView),
                new PropertyMetadata(false, OnChartChanged));

        public static readonly DependencyProperty DataRangeProperty =
            DependencyProperty.Register("DataRange", typeof(int), typeof(ChartView),
                new PropertyMetadata(0, OnChartChanged));

        private double _yMin = double.MaxValue;
        private double _yMax = double.MinValue;
        private DispatcherTimer _timer;

        public ChartView()
        {
            InitializeComponent();
            _timer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(100) };
            _timer.Tick += (sender, e) => Redraw();
        }

        public List<DataChannel> DataList
        {
            get { return (List<DataChannel>)GetValue(DataListProperty); }
            set { SetValue(DataListProperty, value); }
        }

        /// <summary>
        /// The view models flip this flag after new data; every change redraws the chart.
        /// </summary>
        public bool UpdateRendering
        {
            get { return (bool)GetValue(UpdateRenderingProperty); }
            set { SetValue(UpdateRenderingProperty, value); }
        }

        public int DataRange
        {
            get { return (int)GetValue(DataRangeProperty); }
            set { SetValue(DataRangeProperty, value); }
        }

        private static void OnChartChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ChartView view = d as ChartView;
            if (e.Property == DataListProperty)
            {
                // New channels start a new y range.
                view._yMin = double.MaxValue;
                view._yMax = double.MinValue;
            }
            view.Redraw();
        }

        /// <summary>
        /// Fits the y range to the data now held and redraws.
        /// </summary>
        public void Reset_Click(object sender, RoutedEventArgs e)
        {
            _yMin = double.MaxValue;
            _yMax = double.MinValue;
            Redraw();
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                Redraw();
                _timer.Start();
            }
            else
            {
                _timer.Stop();
            }
        }

        private void PlotArea_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Redraw();
        }

        private void Redraw()
        {
            PlotArea.Children.Clear();
            Legend.Children.Clear();
            MaxLabel.Text = string.Empty;
            MinLabel.Text = string.Empty;

            List<DataChannel> channels = DataList;
            if (channels == null)
            {
                return;
            }

            // The writers change the channels on their own threads under this lock, so the points
            // are copied out under it.
            List<string> names = new List<string>();
            List<double[]> lines = new List<double[]>();
            lock (channels)
            {
                foreach (DataChannel channel in channels)
                {
                    names.Add(channel.Name);
                    lines.Add(channel.Data == null ? new double[0] : channel.Data.ToArray());
                }
            }

            int count = DataRange;
            foreach (double[] line in lines)
            {
                count = Math.Max(count, line.Length);
                foreach (double value in line)
                {
                    _yMin = Math.Min(_yMin, value);
                    _yMax = Math.Max(_yMax, value);
                }
            }

            for (int i = 0; i < names.Count; i++)
            {
                if (!String.IsNullOrEmpty(names[i]))
                {
                    Legend.Children.Add(new TextBlock() { Text = names[i], Margin = new Thickness(6, 0, 0, 0), Foreground = GetBrush(i) });
                }
            }

            if (_yMin > _yMax)
            {
                return;
            }
            MaxLabel.Text = _yMax.ToString();
            MinLabel.Text = _yMin.ToString();

            double width = PlotArea.ActualWidth;
            double height = PlotArea.ActualHeight;
            // A single point or a flat line still needs a step and a span to divide by.
            double xStep = (count > 1) ? width / (count - 1) : 0;
            double ySpan = (_yMax > _yMin) ? _yMax - _yMin : 1;

            for (int i = 0; i < lines.Count; i++)
            {
                Polyline polyline = new Polyline() { Stroke = GetBrush(i), StrokeThickness = 1.5 };
                for (int j = 0; j < lines[i].Length; j++)
                {
                    polyline.Points.Add(new Point(j * xStep, height - (lines[i][j] - _yMin) / ySpan * height));
                }
                PlotArea.Children.Add(polyline);
            }
        }

        private static Brush GetBrush(int index)
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(Model.GetColor(index)));
        }
    }
}
