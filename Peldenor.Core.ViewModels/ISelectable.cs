namespace Peldenor.Core.ViewModels
{
    /// <summary>
    /// An entry of a list that the user can select, such as a check list item.
    /// </summary>
    public interface ISelectable
    {
        bool IsSelected { get; set; }
    }
}
