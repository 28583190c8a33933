/*
 * Edits a time of day as text in Box. FormatValue writes Value in the culture's short time
 * pattern. ParseValue runs on focus loss or Return and reads the text back into Value; it accepts
 * forms such as "9", "930", "0015", "9:30", and AM or PM markers. A Value change or a DataContext
 * change rewrites the text, and text that cannot be read is replaced by the current Value.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Peldenor.Core.Views.Wpf.Controls
{
    /// <summary>
    /// Interaction logic for TimePicker.xaml
    /// </summary>
    public partial class TimePicker : UserControlBase
    {
        /// <summary>
        /// The current culture is read once, when the type is initialised, so a later culture
        /// change is not seen here.
        /// </summary>
        private static readonly string[] _separators = new[] { 
            CultureInfo.CurrentCulture.DateTimeFormat.TimeSeparator };

        /// <summary>
        /// The culture's own designator plus a single letter, so "9A" and "9P" are read as well.
        /// </summary>
        private static readonly string[] _amDesignators = new[] { 
            CultureInfo.CurrentCulture.DateTimeFormat.AMDesignator, "A" };

        private static readonly string[] _pmDesignators = new[] { 
            CultureInfo.CurrentCulture.DateTimeFormat.PMDesignator, "P" };
        private DateTime _dateTime = new DateTime();

        #region DependencyProperty erstellen
        /// <summary>
        /// Binds two-way by default and pushes each change to the source at once; the callback
        /// reformats the text.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(TimeSpan), typeof(TimePicker),
            new FrameworkPropertyMetadata(TimeSpan.Zero, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, ValuePropertyChangedCallback, null, false, System.Windows.Data.UpdateSourceTrigger.PropertyChanged));

        public TimeSpan Value
        {
            get { return (TimeSpan)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        private static void ValuePropertyChangedCallback(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            TimePicker picker = (TimePicker)obj;

            if (e.NewValue is TimeSpan)
                picker.FormatValue();
        }
        #endregion

        public TimePicker()
        {
            InitializeComponent();

            DataContextChanged += TimePicker_DataContextChanged;
        }

        void TimePicker_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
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
            // Only Hours and Minutes are used, so a Value of 1.02:30 displays as 02:30.
            _dateTime = new DateTime().AddHours(Value.Hours).AddMinutes(Value.Minutes);

            Box.Text = String.Format(CultureInfo.CurrentCulture, "{0:t}", _dateTime);
        }

        private void ParseValue()
        {
            string text = Box.Text.Trim();

            bool valid = false;
            bool pm = false;

            // Clean up the format of time a little bit, because on Dutch systems am designators can be a.m. and p.m.
            text = text.ReplaceAll(string.Empty, StringComparison.CurrentCultureIgnoreCase, " ");
            text = text.ReplaceAll(string.Empty, StringComparison.CurrentCultureIgnoreCase, _amDesignators);

            if (text.ContainsAny(StringComparison.CurrentCultureIgnoreCase, _pmDesignators))
            {
                pm = true;
                text = text.ReplaceAll(string.Empty, StringComparison.CurrentCultureIgnoreCase, _pmDesignators);
            }

            string[] parts = text.Split(_separators, StringSplitOptions.None);

            int hh = 0;
            int mm = 0;
            string hours;

            // hours or hhmm
            if (Int32.TryParse(hours = parts[0], out hh) && hh >= 0)
            {
                if (parts.Length == 1)
                {
                    // Three or more digits are hhmm, also with leading zeros, so "0015" is 00:15.
                    if (hh <= 24 && hours.Length < 3)
                    {
                        valid = true;
                    }
                    else if (hh >= 100 || hours[0] == '0')
                    {
                        string minutes;
                        // For "930", three digits split as hour "9" and minutes "30"; for "0015",
                        // four digits split as "00" and "15".
                        if (hours.Length < 4)
                        {
                            minutes = hours.Substring(1);
                            hours = hours.Substring(0, 1);
                        }
                        else
                        {
                            minutes = hours.Substring(2);
                            hours = hours.Substring(0, 2);
                        }

                        if ((hh = int.Parse(hours)) <= 24)
                        {
                            if ((mm = int.Parse(minutes)) < 60)
                            {
                                valid = true;
                            }
                        }
                    }
                }
                else if (Int32.TryParse(parts[1], out mm) && mm < 60)
                {
                    valid = true;
                }
            }

            if (valid)
            {
                if (pm)
                {
                    // PM adds 12 only below noon; AM or no marker turns 12 into 0 where the short
                    // time pattern is 12-hour, so "12" without a marker means midnight there.
                    if (hh < 12) hh += 12;
                }
                else if (hh == 12 && !CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Contains("H")) hh = 0;

                // "24" gives a span of one day, which FormatValue shows as midnight because it
                // reads only Hours and Minutes.
                TimeSpan span = new TimeSpan(hh, mm, 0);

                // Update the value.
                if (Value != span)
                {
                    // Setting Value runs the property callback, which reformats the text.
                    Value = span;
                }
                else
                {
                    // The text is reformatted anyway, so input such as "930" is shown in the short
                    // time form.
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
