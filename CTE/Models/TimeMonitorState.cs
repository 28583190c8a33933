namespace CTE.Models
{
  public enum TimeMonitorState
  {
    Stopped,
    Started
  }
}
