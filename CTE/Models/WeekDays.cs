using System;


namespace CTE.Models
{
  /// <summary>Days of the week, one bit each, in the order of <see cref="DayOfWeek"/>.</summary>
  [Flags]
  public enum WeekDays
  {
    Sun = 1,
    Mon = 2,
    Tue = 4,
    Wed = 8,
    Thu = 16,
    Fri = 32,
    Sat = 64
  }
}
