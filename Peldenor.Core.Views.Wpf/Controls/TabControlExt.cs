/*
 * Mirrors the items of a collection into generated TabItems and keeps the tab selection and the
 * collection's current item in step. Each tab gets a header control created from
 * HeaderControlType, and content bound to the item itself. While loaded, the control subscribes to
 * the default collection view of TabItemsSource. Adds, removes, replaces and resets in that view
 * update the tabs, and a change of the source or the header type rebuilds them. The
 * _isChangingSelectedItem flag stops a selection pushed from the view from being sent back to it.
 * Tabs are matched to items by the reference held in each tab's DataContext.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Peldenor.Core.Views.Wpf.Controls
{
    public class TabControlExt : TabControl
    {
        /// <summary>
        /// Setting this re-attaches to the default view of the new collection and rebuilds the
        /// tabs.
        /// </summary>
        public static readonly DependencyProperty TabItemsSourceProperty = DependencyProperty.Register("TabItemsSource", typeof(ICollection), typeof(TabControlExt), new FrameworkPropertyMetadata(TabItemsSource_Changed));
        /// <summary>
        /// No tabs are built while this is null; changing it clears and rebuilds every tab.
        /// </summary>
        public static readonly DependencyProperty HeaderControlTypeProperty = DependencyProperty.Register("HeaderControlType", typeof(Type), typeof(TabControlExt), new FrameworkPropertyMetadata(HeaderControlType_Changed));

        /// <summary>
        /// True while CurrentChanged is setting SelectedItem, so OnSelectionChanged does not move
        /// the view's current item back in response.
        /// </summary>
        bool _isChangingSelectedItem;
        /// <summary>
        /// The view whose events are subscribed, kept so that the handlers are removed from that
        /// same instance.
        /// </summary>
        ICollectionView _collectionView;

        #region TabItemsSource
        static void TabItemsSource_Changed(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                TabControlExt self = (TabControlExt)sender;

                self.AttachToCollectionView();
            }
            catch (Exception ex)
            {
                // The exception is passed to Diagnostics.Tracer.WriteUnhandled instead of
                // propagating out of the property callback.
                Diagnostics.Tracer.WriteUnhandled(ex);
            }
        }

        public ICollection TabItemsSource
        {
            get { return (ICollection)GetValue(TabItemsSourceProperty); }
            set { SetValue(TabItemsSourceProperty, value); }
        }
        #endregion

        #region HeaderControlType
        static void HeaderControlType_Changed(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                TabControlExt self = (TabControlExt)sender;

                // Old tabs are cleared first; BuildTabItems adds nothing unless the control is
                // loaded and a source is set.
                self.Items.Clear();
                self.BuildTabItems();
            }
            catch (Exception ex)
            {
                Diagnostics.Tracer.WriteUnhandled(ex);
            }
        }

        public Type HeaderControlType
        {
            get { return (Type)GetValue(HeaderControlTypeProperty); }
            set { SetValue(HeaderControlTypeProperty, value); }
        }
        #endregion

        /// <summary>
        /// Subscribing only happens while IsLoaded is true, so Loaded and Unloaded drive the attach
        /// and detach.
        /// </summary>
        public TabControlExt()
        {
            Loaded += TabControlExt_Loaded;
            Unloaded += TabControlExt_Unloaded;
        }

        private void TabControlExt_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                AttachToCollectionView();
            }
            catch (Exception ex)
            {
                Diagnostics.Tracer.WriteUnhandled(ex);
            }
        }

        private void TabControlExt_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // This drops the view subscriptions; the rebuild branch only runs if IsLoaded
                // still reports true.
                AttachToCollectionView();
            }
            catch (Exception ex)
            {
                Diagnostics.Tracer.WriteUnhandled(ex);
            }
        }

        #region TabItemsSource
        /// <summary>
        /// Detaches from the previous view and, when loaded, clears the tabs, subscribes to the
        /// default view of TabItemsSource and builds one tab per item.
        /// </summary>
        void AttachToCollectionView()
        {
            if (_collectionView != null)
            {
                // The handlers are removed before anything else, so repeated calls never subscribe
                // twice to one view.
                _collectionView.CollectionChanged -= TabItemsSource_CollectionChanged;
                _collectionView.CurrentChanged -= TabItemsSource_CurrentChanged;
                _collectionView = null;
            }

            if (IsLoaded)
            {
                this.Items.Clear();
                // A null TabItemsSource yields no view, leaving the control empty and
                // unsubscribed.
                _collectionView = CollectionViewSource.GetDefaultView(TabItemsSource);
                if (_collectionView != null)
                {
                    _collectionView.CollectionChanged += TabItemsSource_CollectionChanged;
                    _collectionView.CurrentChanged += TabItemsSource_CurrentChanged;

                    BuildTabItems();
                }
            }
        }

        /// <summary>
        /// New tabs are always appended, so after a Replace the new item's tab sits at the end
        /// rather than in the old position.
        /// </summary>
        void TabItemsSource_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            try
            {
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        foreach (var item in e.NewItems)
                            AddTabItem(item);
                        break;
                    case NotifyCollectionChangedAction.Remove:
                        foreach (var item in e.OldItems)
                            RemoveTabItem(item);
                        break;
                    case NotifyCollectionChangedAction.Reset:
                        // A Reset carries no NewItems, so the tabs are rebuilt from the source.
                        this.Items.Clear();
                        BuildTabItems();
                        break;
                    case NotifyCollectionChangedAction.Replace:
                        foreach (var item in e.OldItems)
                            RemoveTabItem(item);
                        foreach (var item in e.NewItems)
                            AddTabItem(item);
                        break;
                    // Move is ignored, and a new tab is appended, so the tab order follows only
                    // adds, removes and replaces.
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                Diagnostics.Tracer.WriteUnhandled(ex);
            }
        }

        /// <summary>
        /// Selects the tab of the view's new current item; a null IsSynchronizedWithCurrentItem
        /// counts as true.
        /// </summary>
        void TabItemsSource_CurrentChanged(object sender, EventArgs e)
        {
            try
            {
                if (!_isChangingSelectedItem && (IsSynchronizedWithCurrentItem ?? true))
                {
                    var item = CollectionViewSource.GetDefaultView(TabItemsSource).CurrentItem;
                    // With no current item the selection is left as it is.
                    if (item != null)
                    {
                        TabItem tabItem = GetTabItem(item);
                        if (tabItem != null && SelectedItem != tabItem)
                        {
                            // While the flag is set, OnSelectionChanged skips MoveCurrentTo, so
                            // selecting the tab does not feed back into the view.
                            _isChangingSelectedItem = true;
                            try
                            {
                                SelectedItem = tabItem;

                                // Set the keyboard focus to the selected item;
                                // without it, keyboard navigation would be dead
                                // after selection.
                                if (SelectedItem is UIElement && ((UIElement)SelectedItem).Focusable)
                                    ((UIElement)SelectedItem).Focus();
                            }
                            finally
                            {
                                _isChangingSelectedItem = false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Diagnostics.Tracer.WriteUnhandled(ex);
            }
        }
        #endregion

        /// <summary>
        /// Only selection changes raised by this control itself reach the base and the sync; the
        /// event is then marked handled.
        /// </summary>
        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            try
            {
                if (e.OriginalSource == this)
                {
                    base.OnSelectionChanged(e);
                    if (!_isChangingSelectedItem && !e.Handled)
                    {
                        if ((IsSynchronizedWithCurrentItem ?? true) && TabItemsSource != null && e.AddedItems.Count > 0)
                        {
                            // Every item comes from AddTabItem, so the first added item is a
                            // TabItem whose DataContext is its source item.
                            TabItem tabItem = (TabItem)e.AddedItems[0];

                            // MoveCurrentTo raises CurrentChanged; the handler then finds
                            // SelectedItem already equal to the tab and does nothing, so there is
                            // no loop.
                            if (tabItem.DataContext != null && _collectionView != null)
                                _collectionView.MoveCurrentTo(tabItem.DataContext);
                        }
                    }
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                Diagnostics.Tracer.WriteUnhandled(ex);
            }
        }

        /// <summary>
        /// Builds tabs only when the control is loaded, a source is set and a header type is set;
        /// otherwise it does nothing.
        /// </summary>
        void BuildTabItems()
        {
            if (IsLoaded && TabItemsSource != null && HeaderControlType != null)
                foreach (var item in TabItemsSource)
                    AddTabItem(item);
        }

        /// <summary>
        /// Throws when HeaderControlType is null or is not a Control type; the calling event
        /// handlers catch and trace the exception.
        /// </summary>
        void AddTabItem(object viewModel)
        {
            if (HeaderControlType == null)
                throw new Exception("HeaderControlType cannot be null.");
            if (!typeof(Control).IsAssignableFrom(HeaderControlType))
                throw new Exception("HeaderControlType must be a Control type.");

            // The view model in DataContext is the key that GetTabItem and RemoveTabItem search
            // for.
            TabItem tabItem = new TabItem() { DataContext = viewModel };

            // The header type needs a public parameterless constructor for
            // Activator.CreateInstance.
            Control header = (Control)Activator.CreateInstance(HeaderControlType);
            header.DataContext = viewModel;

            tabItem.Header = header;

            ContentControl view = new ContentControl
            {
                Focusable = false,
                FontWeight = FontWeights.Normal,
            };
            // Both scroll bars are disabled, so the content is laid out within the tab's size.
            ScrollViewer scrollViewer = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            // A Binding with no path binds Content to the inherited DataContext, so the scroll
            // viewer shows the view model itself.
            scrollViewer.SetBinding(ScrollViewer.ContentProperty, new Binding());
            view.Content = scrollViewer;

            tabItem.Content = view;

            Items.Add(tabItem);
        }

        void RemoveTabItem(object viewModel)
        {
            TabItem tabItem = GetTabItem(viewModel);
            if (tabItem != null)
                Items.Remove(tabItem);
        }

        /// <summary>
        /// The search is linear and compares references; with the same item present twice, only the
        /// first tab is found, and each Remove takes out one tab.
        /// </summary>
        TabItem GetTabItem(object viewModel)
        {
            foreach (TabItem tabItem in Items)
                if (tabItem.DataContext == viewModel)
                    return tabItem;
            return null;
        }
    }
}
