/*
 * Wraps one item together with a selected flag and an enabled flag, so a list of items can be
 * shown with selection. Each setter raises a change notification only when its value actually
 * changes. A change to IsSelected also calls the optional handler with this wrapper, after the
 * notification. The full constructor writes the fields directly, so the starting values raise no
 * notifications and do not call the handler.
 */
using System;

namespace Peldenor.Core.ViewModels
{
    public class ItemSelectionViewModel<TItem> : ViewModelBase<ItemSelectionViewModel<TItem>>, ISelectable
    {
        private Action<ItemSelectionViewModel<TItem>> _isSelectedChangedHandler;

        public Action<ItemSelectionViewModel<TItem>> IsSelectedChangedHandler
        {
            get { return _isSelectedChangedHandler; }
            set
            {
                if (_isSelectedChangedHandler != value)
                {
                    _isSelectedChangedHandler = value;
                    OnPropertyChanged(o => o.IsSelectedChangedHandler);
                }
            }
        }
        
        private TItem _item;
        public TItem Item
        {
            get { return _item; }
            set
            {
                // Null-aware comparison through TItem.Equals: null to null is no change, and an
                // item replaced by an equal one raises nothing.
                if (_item == null && value != null || _item != null && !_item.Equals(value))
                {
                    _item = value;
                    OnPropertyChanged(o => o.Item);
                }
            }
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged(o => o.IsSelected);

                    // Called after the notification, so the handler already sees the new value.
                    if (_isSelectedChangedHandler != null)
                        _isSelectedChangedHandler(this);
                }
            }
        }

        /// <summary>
        /// Starts as true, so a new wrapper is enabled unless set otherwise.
        /// </summary>
        private bool _isEnabled = true;
        public bool IsEnabled
        {
            get { return _isEnabled; }
            set
            {
                if (_isEnabled != value)
                {
                    _isEnabled = value;
                    OnPropertyChanged(o => o.IsEnabled);
                }
            }
        }

        public ItemSelectionViewModel()
        {
        }

        public ItemSelectionViewModel(TItem item, bool isSelected, Action<ItemSelectionViewModel<TItem>> isSelectedChangedHandler)
        {
            _item = item;
            _isSelected = isSelected;
            _isSelectedChangedHandler = isSelectedChangedHandler;
        }
    }
}
