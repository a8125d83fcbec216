using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DistributionGraphicsControl
{
    /// <summary>
    /// Draws the drive, sense and pixel distributions that panel analysis computes, one histogram
    /// above the other. Each array holds 14 counts of panel means, binned in half standard
    /// deviations around their mean: below -3, -3 to -2.5, ... 2.5 to 3, and 3 or more. A null
    /// array (no files) leaves its histogram empty.
    /// </summary>
    public class DistributionGraphics : Control
    {
        // Bin edges in standard deviations; bin i lies between edge i - 1 and edge i.
        private static readonly double[] _edges = { -3, -2.5, -2, -1.5, -1, -0.5, 0, 0.5, 1, 1.5, 2, 2.5, 3 };

        private double[] _drive;
        private double[] _sense;
        private double[] _pixel;
        private double _driveStd;
        private double _senseStd;
        private double _pixelStd;

        public DistributionGraphics()
        {
            Background = Brushes.White;
        }

        public void SetDriveSenseMeanValues(double[] drive, double[] sense, double[] pixel, double driveStd, double senseStd, double pixelStd)
        {
            _drive = drive;
            _sense = sense;
            _pixel = pixel;
            _driveStd = driveStd;
            _senseStd = senseStd;
            _pixelStd = pixelStd;

            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            Rect all = new Rect(0, 0, ActualWidth, ActualHeight);
            dc.DrawRectangle(Background, null, all);

            double rowHeight = ActualHeight / 3;
            DrawHistogram(dc, new Rect(0, 0, ActualWidth, rowHeight), "Drive", _drive, _driveStd, Brushes.SteelBlue);
            DrawHistogram(dc, new Rect(0, rowHeight, ActualWidth, rowHeight), "Sense", _sense, _senseStd, Brushes.SeaGreen);
            DrawHistogram(dc, new Rect(0, 2 * rowHeight, ActualWidth, rowHeight), "Pixel", _pixel, _pixelStd, Brushes.DarkOrange);
        }

        /// <summary>
        /// Title and standard deviation on top, bars scaled to the largest count with the count
        /// above each bar, and the bin edges (in standard deviations) under the axis.
        /// </summary>
        private void DrawHistogram(DrawingContext dc, Rect area, string name, double[] bins, double std, Brush fill)
        {
            const double margin = 8;
            const double fontSize = 11;
            Pen axisPen = new Pen(Brushes.Gray, 1);

            FormattedText title = CreateText(string.Format("{0}  (std {1:0.###})", name, std), fontSize + 1, Brushes.Black);
            dc.DrawText(title, new Point(area.Left + margin, area.Top + margin / 2));

            double plotLeft = area.Left + margin;
            double plotTop = area.Top + margin + title.Height + fontSize;
            double plotWidth = area.Width - 2 * margin;
            double plotBottom = area.Bottom - margin - fontSize - 4;
            double plotHeight = plotBottom - plotTop;
            if (plotWidth <= 0 || plotHeight <= 0)
            {
                return;
            }

            dc.DrawLine(axisPen, new Point(plotLeft, plotBottom), new Point(plotLeft + plotWidth, plotBottom));

            int binCount = _edges.Length + 1;
            double binWidth = plotWidth / binCount;

            // Edge labels sit on the boundaries between bins; the half steps are left unlabelled.
            for (int i = 0; i < _edges.Length; i++)
            {
                double x = plotLeft + (i + 1) * binWidth;
                dc.DrawLine(axisPen, new Point(x, plotBottom), new Point(x, plotBottom + 3));
                if (_edges[i] == Math.Floor(_edges[i]))
                {
                    FormattedText label = CreateText(_edges[i].ToString(CultureInfo.InvariantCulture), fontSize, Brushes.Gray);
                    dc.DrawText(label, new Point(x - label.Width / 2, plotBottom + 4));
                }
            }

            if (bins == null || bins.Length == 0)
            {
                return;
            }

            double max = 0;
            foreach (double count in bins)
            {
                max = Math.Max(max, count);
            }
            if (max <= 0)
            {
                return;
            }

            for (int i = 0; i < bins.Length && i < binCount; i++)
            {
                if (bins[i] <= 0)
                {
                    continue;
                }

                double height = bins[i] / max * plotHeight;
                double x = plotLeft + i * binWidth;
                dc.DrawRectangle(fill, null, new Rect(x + 1, plotBottom - height, Math.Max(binWidth - 2, 1), height));

                FormattedText countText = CreateText(bins[i].ToString(CultureInfo.InvariantCulture), fontSize, Brushes.Black);
                dc.DrawText(countText, new Point(x + (binWidth - countText.Width) / 2, plotBottom - height - countText.Height));
            }
        }

        private FormattedText CreateText(string text, double size, Brush brush)
        {
            return new FormattedText(
                text,
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface(FontFamily, FontStyle, FontWeight, FontStretch),
                size,
                brush);
        }
    }
}
