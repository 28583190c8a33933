/*
 * Edits a duration as text in Box, shown as total hours and minutes such as "26h 5m". ParseValue
 * runs on focus loss or Return. It accepts decimal hours ("1.5"), hour and minute forms ("9:30",
 * "2h 30m") and minutes only (":30", "30m"), then stores the result in Value. Text that cannot be
 * read is replaced by the current Value.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Peldenor.Core.Views.Wpf.Controls
{
    public partial class TimeSpanPicker : UserControlBase
    {
        /// <summary>
        /// The time separator, "h" and a space all split hours from minutes; the culture is read
        /// once, when the type is initialised.
        /// </summary>
        private static readonly string[] _separators = new[] { 
            CultureInfo.CurrentCulture.DateTimeFormat.TimeSeparator, "h", " " };

        #region DependencyProperty erstellen
        /// <summary>
        /// Binds two-way by default and pushes each change to the source at once; the callback
        /// reformats the text.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(TimeSpan), typeof(TimeSpanPicker), 
            new FrameworkPropertyMetadata(TimeSpan.Zero, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, ValuePropertyChangedCallback, null, false, System.Windows.Data.UpdateSourceTrigger.PropertyChanged));

        public TimeSpan Value
        {
            get { return (TimeSpan)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        private static void ValuePropertyChangedCallback(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            TimeSpanPicker picker = (TimeSpanPicker)obj;

            if(e.NewValue is TimeSpan)
                picker.FormatValue();
        }
        #endregion

        public TimeSpanPicker()
        {
            InitializeComponent();

            DataContextChanged += TimeSpanPicker_DataContextChanged;
        }

        void TimeSpanPicker_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            FormatValue();
        }

        void Box_LostFocus(object sender, RoutedEventArgs e)
        {
            ParseValue();
        }

        void Box_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
                ParseValue();
        }

        private void FormatValue()
        {
            // Days are folded into the hours, so 1 day 2 hours 5 minutes displays as "26h 5m".
            Box.Text = string.Format(CultureInfo.CurrentCulture, "{0}h {1}m", Value.Days * 24 + Value.Hours, Value.Minutes);
        }

        private void ParseValue()
        {
            bool valid = false;
            string text = Box.Text.Trim();
            int hours = 0;
            int minutes = 0;

            // Handle hours value as single, double hour value
            if(text.Contains('.'))
            {
                // Sanitize
                text = text.ReplaceAll(string.Empty, StringComparison.CurrentCultureIgnoreCase, " ", "h");

                // Read as a decimal with the point as decimal separator, whatever the culture's own.
                decimal hourValue;

                // For "1.5h", the text after stripping is "1.5", which gives 1 hour and 30
                // minutes.
                if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out hourValue))
                {
                    hours = (int)hourValue;
                    // The fraction of an hour is truncated to whole minutes: 1.26 gives 0.26 × 60
                    // = 15.6, stored as 15.
                    minutes = (int)((hourValue - hours) * 60);

                    valid = true;
                }
            }
            else
            {
                // Empty entries are dropped, so "2h 30m" splits to "2" and "30m", and empty text
                // gives no parts.
                string[] parts = text.Split(_separators, StringSplitOptions.RemoveEmptyEntries);

                // In the test that follows, && binds tighter than ||: a single part with a leading
                // separator, or an "m" in the first part, means minutes only.
                string hourPart = parts.Length > 0 ? parts[0] : string.Empty;

                // Handle :30 or 30m => minutes only
                if (parts.Length == 1 && 
                    text.StartsWith(CultureInfo.CurrentCulture.DateTimeFormat.TimeSeparator) ||
                    hourPart.ContainsAny(StringComparison.InvariantCultureIgnoreCase, "m"))
                {
                    string mm = hourPart.ReplaceAll(string.Empty,
                        StringComparison.CurrentCultureIgnoreCase, " ", "m");

                    // ":30" and "30m" both give 30 minutes; a value such as "90m" is rejected
                    // rather than carried into hours.
                    if (Int32.TryParse(mm, out minutes) && minutes >= 0 && minutes < 60)
                    {
                        valid = true;
                    }
                }
                else
                {
                    // Whole hours from 0 to 24 are accepted here.
                    hourPart = hourPart.Trim();

                    // Handle hours value as int
                    if (Int32.TryParse(hourPart, out hours) && hours >= 0 && hours <= 24)
                    {
                        if (parts.Length == 1)
                        {
                            // 09
                            valid = true;
                        }
                        else
                        {
                            // 09:30
                            string mm = parts[1].ReplaceAll(string.Empty,
                                StringComparison.CurrentCultureIgnoreCase, " ", "m");

                            // "9:30" and "2h 30m" both give hours and minutes this way.
                            if (Int32.TryParse(mm, out minutes) && minutes >= 0 && minutes < 60)
                            {
                                valid = true;
                            }
                        }
                    }
                }
            }

            if (valid)
            {
                // 24 hours becomes a span of one day, which FormatValue shows again as "24h 0m".
                TimeSpan span = new TimeSpan(hours, minutes, 0).Min(TimeSpan.FromHours(24));

                // Update the value.
                if (Value != span)
                {
                    Value = span;
                }
                else
                {
                    // The text is still reformatted, so "1.5" is shown as "1h 30m".
                    FormatValue();
                }
            }
            else
            {
                // Revert the text value since the new private value couldn't be created.
                FormatValue();
            }
        }
    }
}
