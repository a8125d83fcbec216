/*
 * Picks one of two shared brushes: red for an on pixel and black for off.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Shared
{
    public class OnOffToBackgroundConverter : IValueConverter
    {
        /// <summary>
        /// These brushes are static, so every converter instance returns the same brush objects.
        /// The constructor freezes them so they can be reused across bindings.
        /// </summary>
        static SolidColorBrush OffBrush = new SolidColorBrush(Colors.Black);
        static SolidColorBrush OnBrush = new SolidColorBrush(Colors.Red);

        public OnOffToBackgroundConverter()
        {
            OffBrush.Freeze();
            OnBrush.Freeze();
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a boxed bool, because null or any other type fails this cast.
            bool pixelOn = (bool)value;
            if (pixelOn)
                return OnBrush;
            return OffBrush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

}
