/*
 * Inverts a boolean in both directions; a null or non-boolean value throws at the cast.
 */
using System;
using System.Windows.Data;

namespace Peldenor.Core.Views.Wpf.Converters
{
    public class BooleanToReverseConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return !(bool)value;

        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return !(bool)value;
        }
    }
}
