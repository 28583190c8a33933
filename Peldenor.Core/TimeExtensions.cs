using System;

namespace Peldenor.Core
{
    /// <summary>
    /// Minimum and maximum of time values.
    /// </summary>
    public static class TimeExtensions
    {
        public static TimeSpan Min(this TimeSpan value, TimeSpan other)
        {
            return value <= other ? value : other;
        }

        public static TimeSpan Max(this TimeSpan value, TimeSpan other)
        {
            return value >= other ? value : other;
        }

        public static DateTime Max(this DateTime value, DateTime other)
        {
            return value >= other ? value : other;
        }
    }
}
