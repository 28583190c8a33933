using System;


namespace CTE.Models
{
  /// <summary>Tips that are still to be shown to a user.</summary>
  [Flags]
  public enum UserFlags
  {
    ShowAdminIntro = 1,
    ShowAdminWindowClosedTip = 2
  }
}
