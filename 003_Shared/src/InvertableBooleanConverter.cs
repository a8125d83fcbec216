/*
 * Passes a boolean through a binding and inverts it in both directions when the converter
 * parameter reads "True".
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Shared
{
    public class InvertableBooleanConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null or any non-boolean value counts as false.
            bool flag = false;

            if (value is bool)
            {
                flag = (bool)value;
            }
            else if (value is bool?)
            {
                bool? tmp = (bool?)value;
                flag = tmp.GetValueOrDefault();
            }

            if (parameter != null)
            {
                // An unparsable parameter such as "yes" throws a FormatException here. ConvertBack
                // uses TryParse instead and just skips the inversion.
                if (bool.Parse((string)parameter))
                    flag = !flag;
            }

            if (flag)
                return true;
            else
                return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Converting back with the same parameter undoes the forward inversion, so a TwoWay
            // binding round-trips the value.
            bool flag = value is bool && (bool)value;

            bool invert;
            if (bool.TryParse(parameter as string, out invert) && invert)
                flag = !flag;

            return flag;
        }

        #endregion
    }
}
