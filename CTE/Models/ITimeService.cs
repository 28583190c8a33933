using System;


namespace CTE.Models
{
  /// <summary>Gives the current time.</summary>
  public interface ITimeService
  {
    DateTime Now { get; }
  }
}
