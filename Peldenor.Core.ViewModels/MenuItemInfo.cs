/*
 * Describes one entry of a menu tree that views bind to: its text, tip, image and tag, the
 * delegates that decide visibility, enablement and the action to run, and its child entries in
 * Items. Each setter stores a value only when it differs and then raises a change notification
 * through the base class. Image is the source for pictures: setting it drops the cached
 * BitmapImage, which ImageSource rebuilds on its next read. Disposal clears both image fields and
 * disposes every child entry.
 */
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq.Expressions;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Peldenor.Core.ComponentModel;
using Peldenor.Core.ViewModels.Wpf.Media;

namespace Peldenor.Core.ViewModels
{
    public class MenuItemInfo : BindingObjectBase<MenuItemInfo>
    {
        public bool IsSeparator { get; protected set; }

        /// <summary>
        /// One RoutedCommand shared by every MenuItemInfo and named after the type, so views can
        /// bind all entries to a single command.
        /// </summary>
        private static readonly ICommand _command = new RoutedCommand(typeof(MenuItemInfo).Name, typeof(MenuItemInfo));
        public static ICommand Command
        {
            get { return _command; }
        }

        private string _text;
        public string Text
        {
            get { return _text; }
            set
            {
                if (_text != value)
                {
                    _text = value;
                    OnPropertyChanged(o => o.Text);
                }
            }
        }

        private string _tip;
        public string Tip
        {
            get { return _tip; }
            set
            {
                if (_tip != value)
                {
                    _tip = value;
                    OnPropertyChanged(o => o.Tip);
                }
            }
        }

        private Image _image;
        public Image Image
        {
            get { return _image; }
            set
            {
                // Compares by reference, so assigning a different Image object with the same
                // pixels still counts as a change.
                if (!ReferenceEquals(_image, value))
                {
                    _image = value;
                    // Clearing the cache forces ImageSource to rebuild from the new Image;
                    // ImageSource and ImageControl are notified as well because both are derived
                    // from Image.
                    _imageSource = null;

                    OnPropertyChanged(o => o.Image);
                    OnPropertyChanged(o => o.ImageSource);
                    OnPropertyChanged(o => o.ImageControl);
                }
            }
        }

        private BitmapImage _imageSource;
        public BitmapImage ImageSource
        {
            get
            {
                // Built lazily and cached; stays null while Image is null, and a value assigned
                // through the setter is returned until Image changes again.
                if (_imageSource == null && Image != null)
                {
                    _imageSource = new BitmapImage();
                    _imageSource.InitFromImage(Image);
                }
                return _imageSource;
            }
            set
            {
                if (!ReferenceEquals(_imageSource, value))
                {
                    _imageSource = value;
                    OnPropertyChanged(o => o.ImageSource);
                }
            }
        }

        public System.Windows.Controls.Image ImageControl
        {
            get
            {
                // Creates a new control on every read, so two bindings never share one control
                // instance; returns null when there is no image source.
                if (ImageSource != null)
                {
                    var image = new System.Windows.Controls.Image();
                    image.Source = ImageSource;
                    return image;
                }
                return null;
            }
        }

        private object _tag;
        public object Tag
        {
            get { return _tag; }
            set
            {
                if (_tag != value)
                {
                    _tag = value;
                    OnPropertyChanged(o => o.Tag);
                }
            }
        }

        /// <summary>
        /// Reads evaluate the CanShow predicate against this entry; writes replace that predicate
        /// with one that always returns the written value, discarding any custom predicate.
        /// </summary>
        public bool IsVisible
        {
            get { return CanShow(this); }
            set { _canShow = i => value; }
        }

        /// <summary>
        /// Same pattern as IsVisible, applied to CanExecute.
        /// </summary>
        public bool IsEnabled
        {
            get { return CanExecute(this); }
            set { _canExecute = i => value; }
        }

        private bool _appliesToContextMenu = true;

        private Func<MenuItemInfo, bool> _canShow;
        public Func<MenuItemInfo, bool> CanShow
        {
            // An unset predicate is reported as one that always returns true, so callers can
            // invoke CanShow without a null check.
            get { return _canShow ?? ((i) => true); }
            set
            {
                if (_canShow != value)
                {
                    _canShow = value;
                    OnPropertyChanged(o => o.CanShow);
                }
            }
        }

        private Func<MenuItemInfo, bool> _canExecute;
        public Func<MenuItemInfo, bool> CanExecute
        {
            get { return _canExecute ?? ((i) => true); }
            set
            {
                if (_canExecute != value)
                {
                    _canExecute = value;
                    OnPropertyChanged(o => o.CanExecute);
                }
            }
        }

        private Action<MenuItemInfo> _execute;
        /// <summary>
        /// Unlike the predicates, Execute has no default and returns null when unset.
        /// </summary>
        public Action<MenuItemInfo> Execute
        {
            get { return _execute; }
            set
            {
                if (_execute != value)
                {
                    _execute = value;
                    OnPropertyChanged(o => o.Execute);
                }
            }
        }

        public bool AppliesToContextMenu
        {
            get { return _appliesToContextMenu; }
            set
            {
                if (_appliesToContextMenu != value)
                {
                    _appliesToContextMenu = value;
                    OnPropertyChanged(o => o.AppliesToContextMenu);
                }
            }
        }

        private ObservableCollection<MenuItemInfo> _items = new ObservableCollection<MenuItemInfo>();
        public ObservableCollection<MenuItemInfo> Items { get { return _items; } }

        public MenuItemInfo()
        {
            _items = new ObservableCollection<MenuItemInfo>();
        }

        public MenuItemInfo Copy()
        {
            // MemberwiseClone is shallow: the copy shares the same Items collection, Tag object
            // and delegates with the original.
            return (MenuItemInfo) MemberwiseClone();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing && !IsDisposed)
            {
                _image = null;
                _imageSource = null;

                // Each child is itself a MenuItemInfo, so disposal runs down the whole tree.
                foreach (IDisposable item in Items)
                {
                    item.Dispose();
                }
            }
        }
        
    }
}
