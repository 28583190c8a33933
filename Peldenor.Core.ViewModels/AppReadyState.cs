namespace Peldenor.Core.ViewModels
{
    /// <summary>
    /// Readiness of a view model; views show the wait cursor and block input while it is Busy.
    /// </summary>
    public enum AppReadyState
    {
        Ready,
        Normal,
        Busy
    }
}
