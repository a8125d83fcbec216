/*
 * Produces a brush whose color is faded unless a bound flag is true, such as a hover state. The
 * first binding value must be a Color and the second a bool. If either type does not match, white
 * is passed on unchanged.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Shared
{
    public class ColorFadeMultiConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            Color outColor = Colors.White;

            if (values[0] is Color && values[1] is bool)
            {
                Color incomingColor = (Color)values[0];
                bool isMouseOver = (bool)values[1];

                // The converter parameter is required and must be an integer string, where 100
                // keeps full opacity.
                int fadePercentage = int.Parse((string)parameter);

                // Only alpha is scaled. With A = 255 and parameter "40", 255 * 0.4 = 102 becomes
                // the new alpha, while R, G and B stay the same.
                byte calculatedAlpha = (byte)(incomingColor.A * ((float)fadePercentage / 100));

                if (!isMouseOver)
                {
                    outColor = Color.FromArgb(calculatedAlpha, incomingColor.R, incomingColor.G, incomingColor.B);
                }
                else
                {
                    outColor = incomingColor;
                }
            }

            return MyBrushes.BrushPlease(outColor);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
