/*
 * Returns true when a data grid row holds the grid's new-item placeholder, found by the end of its
 * DataContext's string form; it is one-way only.
 */
using System;
using System.Windows.Controls;
using System.Windows.Data;

namespace Peldenor.Core.Views.Wpf.Converters
{
    public class DataGridNewRowToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            DataGridRow row = value as DataGridRow;

            // Any value that is not a DataGridRow, or a row with no DataContext, gives false.
            return (row != null) && row.DataContext != null
                && row.DataContext.ToString().EndsWith("NewItemPlaceholder}");
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
