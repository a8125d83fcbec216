/*
 * Turns a z value into a frozen background brush, using its own PseudoColor method, which has the
 * same blue, green and red ramp as PseudoColor.GetColor. A null value gives white.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Shared
{
    public class ZValueToBackgroundConverter : IValueConverter
    {
        public object Convert(object value,  Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                var tempBrush1 = new SolidColorBrush(Colors.White);
                tempBrush1.Freeze();
                return tempBrush1;
            }

            // The boxed value must be a double, since an int or float fails this unboxing cast.
            var tempBrush = new SolidColorBrush(PseudoColor((double)value));
            tempBrush.Freeze();
            return tempBrush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        public System.Windows.Media.Color PseudoColor(double k)
        {
            // Out-of-range values are clamped, so 1.7 gives pure red and -0.3 gives pure blue.
            k = k > 1 ? 1 : k;
            k = k < 0 ? 0 : k;

            double a, b, c;

            // Below the midpoint, red stays 0 while blue fades and green rises. At k = 0.5, green
            // alone is 255.
            if (k < 0.5)
            {
                c = Math.Sqrt(.25 - k * k);
                b = Math.Sqrt(.25 - (.5 - k) * (.5 - k));
                a = 0;
            }
            else
            {
                c = 0;
                b = Math.Sqrt(.25 - (k - .5) * (k - .5));
                a = Math.Sqrt(.25 - (1 - k) * (1 - k));
            }

            return System.Windows.Media.Color.FromRgb((byte)(a  * 510), (byte)(b * 510), (byte)(c * 510));
          }
     }
}
