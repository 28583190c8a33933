/*
 * Passes the value through unchanged in both directions when it already fits the target type.
 * Otherwise it returns null: a string bound to an object target passes, while an int bound to a
 * string target becomes null.
 */
using System;
using System.Windows.Data;

namespace Peldenor.Core.Views.Wpf.Converters
{
    public class PassiveConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value != null && targetType.IsAssignableFrom(value.GetType()))
            {
                return value;
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value != null && targetType.IsAssignableFrom(value.GetType()))
            {
                return value;
            }
            return null;
        }
    }
}
