namespace Peldenor.Core.ComponentModel
{
    /// <summary>
    /// Severity of a user message; it picks the caption, icon and buttons a view shows.
    /// </summary>
    public enum MessageType
    {
        Default,
        Info,
        Question,
        Warning,
        Error
    }
}
