/*
 * WPF value converter that shows a minutes value as text and turns typed text back into a whole
 * number of minutes.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace CTE.Views.Converters
{
    class StringToMinutesConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null ? value.ToString() : "0";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int minutes = 0;
            // Null or unparseable text leaves minutes at 0, which the clamp raises to 1; "90"
            // becomes 60.
            int.TryParse((value ?? string.Empty).ToString(), out minutes);

            return Math.Min(Math.Max(minutes, 1), 60);
        }
    }
}
