using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Input;
using Peldenor.Core.ViewModels;
using AppReadyState = Peldenor.Core.ViewModels.AppReadyState;

namespace Peldenor.Core.Views.Wpf.Converters
{
    /// <summary>
    /// Defines a converter that converts <c>AppReadyState</c> values to cursor values.
    /// </summary>
    /// <remarks>
    /// This converter is typically used in combination with binding a view's <c>CursorProperty</c>
    /// to a view model's <c>ReadyState</c> property.
    /// </remarks>
    public class AppReadyStateToCursorConverter : IValueConverter
    {
        #region IValueConvert Members

        /// <summary>
        /// Converts <c>AppReadyState</c> values to cursor values.
        /// </summary>
        /// <param name="value">Value to convert.</param>
        /// <param name="targetType">Target type to convert to. This parameter is ignored.</param>
        /// <param name="parameter">Optional parameters. This parameter is ignored.</param>
        /// <param name="culture">Culture to use. This parameter is ignored.</param>
        /// <returns>Converted value.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The designer always shows the arrow cursor.
            if (Designer.IsInDesigner)
                return Cursors.Arrow;

            if (value is AppReadyState)
            {
                var state = (AppReadyState) value;
                switch (state)
                {
                    // Busy shows the wait cursor. Every other state, and any value that is not an
                    // AppReadyState, shows the arrow.
                    case AppReadyState.Busy:
                        return Cursors.Wait;
                    case AppReadyState.Normal:
                        return Cursors.Arrow;
                }
            }
            return Cursors.Arrow; // Since value was probably null
        }

        /// <summary>
        /// Converting cursor values back to <c>AppReadyState</c> values is not supported.
        /// </summary>
        /// <param name="value">Value to convert.</param>
        /// <param name="targetType">Target type to convert to. This parameter is ignored.</param>
        /// <param name="parameter">Optional parameters. This parameter is ignored.</param>
        /// <param name="culture">Culture to use. This parameter is ignored.</param>
        /// <returns>Never returns.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion // IValueConverter Members
    }
}
