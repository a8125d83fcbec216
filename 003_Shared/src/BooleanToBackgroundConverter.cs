/*
 * Maps a boolean binding value to a frozen background brush, yellow for true. The two converters
 * differ only in their fallback color: white for the first and light gray for the second. Null and
 * any non-bool value both get the fallback. A new brush is created and frozen on every call.
 * Conversion works one way only, so these converters suit OneWay or OneTime bindings.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Shared
{
    public class BooleanToBackgroundConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                var tempBrush1 = new SolidColorBrush(Colors.White);
                // Freezing makes the brush read-only, so it can be shared across threads and WPF
                // does not track changes to it.
                tempBrush1.Freeze();
                return tempBrush1;
            }

            bool passedValue;

            if (value is bool)
            {
                passedValue = (bool)value;
            }
            else
            {
                // A non-bool value, such as the string "true", is not parsed and simply gets the
                // unhighlighted color.
                passedValue = false;
            }

            SolidColorBrush tempBrush;

            if (passedValue)
            {
                tempBrush = new SolidColorBrush(Colors.Yellow);
            }
            else
            {
                tempBrush = new SolidColorBrush(Colors.White);
            }

            tempBrush.Freeze();
            return tempBrush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A TwoWay binding through this converter throws here when the target pushes a value
            // back.
            throw new NotSupportedException();
        }
    }

    public class BooleanToBackgroundConverter2 : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                var tempBrush = new SolidColorBrush(Colors.LightGray);
                tempBrush.Freeze();
                return tempBrush;
            }

            bool passedValue;

            if (value is bool)
            {
                passedValue = (bool)value;
            }
            else
            {
                passedValue = false;
            }

            SolidColorBrush tempBrush2;

            if (passedValue)
            {
                tempBrush2 = new SolidColorBrush(Colors.Yellow);
            }
            else
            {
                tempBrush2 = new SolidColorBrush(Colors.LightGray);
            }

            tempBrush2.Freeze();
            return tempBrush2;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
