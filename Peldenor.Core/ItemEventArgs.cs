using System;

namespace Peldenor.Core
{
    /// <summary>
    /// Event arguments that carry one item.
    /// </summary>
    public class ItemEventArgs<TItem> : EventArgs
    {
        public TItem Item { get; private set; }

        public ItemEventArgs(TItem item)
        {
            Item = item;
        }
    }
}
