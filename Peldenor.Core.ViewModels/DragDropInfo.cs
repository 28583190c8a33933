/*
 * Holds the state of one drag-and-drop operation in a single shared instance. It also declares
 * attached properties that let elements name their drag data, drop target and drop indicator.
 * Initialize records the source, the data and which mouse buttons are down at that moment.
 * IsDragging then reports true only while one of those recorded buttons is still held and a source
 * or data is set. Clear resets everything, and ViewModelBase calls it when a drop completes or is
 * canceled. Changes to Source and Data raise PropertyChanged for themselves and also for IsSet.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace Peldenor.Core.ViewModels
{
    public class DragDropInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// Flags, so both buttons can be recorded when both are down at Initialize.
        /// </summary>
        [Flags]
        private enum MouseDownButton
        {
            None = 0x00,
            Left = 0x01,
            Right = 0x02
        }

        public static readonly DependencyProperty DragDataProperty = DependencyProperty.RegisterAttached("DragData", typeof(object), typeof(DragDropInfo), new FrameworkPropertyMetadata(null));

        public static object GetDragData(UIElement element)
        {
            return element.GetValue(DragDataProperty);
        }
        
        public static void SetDragData(UIElement element, object value)
        {
            element.SetValue(DragDataProperty, value);
        }

        /// <summary>
        /// Inherits passes a value set on a container down to all its descendants, so one
        /// DropTarget on a panel covers its children. OverridesInheritanceBehavior lets the value
        /// also reach separate visual trees such as popups.
        /// </summary>
        public static readonly DependencyProperty DropTargetProperty = DependencyProperty.RegisterAttached("DropTarget", typeof(object), typeof(DragDropInfo), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.OverridesInheritanceBehavior | FrameworkPropertyMetadataOptions.Inherits));

        public static object GetDropTarget(UIElement element)
        {
            return element.GetValue(DropTargetProperty);
        }
        
        public static void SetDropTarget(UIElement element, object value)
        {
            element.SetValue(DropTargetProperty, value);
        }

        /// <summary>
        /// Inherited in the same way as DropTarget, but typed as FrameworkElement.
        /// </summary>
        public static readonly DependencyProperty DropIndicatorProperty = DependencyProperty.RegisterAttached("DropIndicator", typeof(FrameworkElement), typeof(DragDropInfo), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.OverridesInheritanceBehavior | FrameworkPropertyMetadataOptions.Inherits));

        public static FrameworkElement GetDropIndicator(UIElement element)
        {
            return (FrameworkElement)element.GetValue(DropIndicatorProperty);
        }

        public static void SetDropIndicator(UIElement element, FrameworkElement value)
        {
            element.SetValue(DropIndicatorProperty, value);
        }

        private object _source;

        public object Source
        {
            get { return _source; }
            private set
            {
                // Compares references, so setting the same object again raises no notification.
                if (_source != value)
                {
                    _source = value;
                    OnPropertyChanged("Source");
                    OnPropertyChanged("IsSet");
                }
            }
        }

        private object _data;

        public object Data
        {
            get { return _data; }
            set
            {
                if (_data != value)
                {
                    _data = value;
                    OnPropertyChanged("Data");
                    OnPropertyChanged("IsSet");
                }
            }
        }

        private object _target;

        public object Target
        {
            get { return _target; }
            set
            {
                if (_target != value)
                {
                    _target = value;
                    OnPropertyChanged("Target");
                }
            }
        }

        /// <summary>
        /// Example: Initialize is called while only the left button is down, so _button is Left.
        /// Once the left button is released, this returns false even if the right button is
        /// pressed, because Right was never recorded.
        /// </summary>
        public bool IsDragging
        {
            get
            {
                // With neither a source nor data there is nothing to drag, whatever the buttons
                // are doing.
                if (Source == null && Data == null)
                    return false;

                return
                    ((Mouse.LeftButton == MouseButtonState.Pressed && ((_button & MouseDownButton.Left) == MouseDownButton.Left)) ||
                        (Mouse.RightButton == MouseButtonState.Pressed && ((_button & MouseDownButton.Right) == MouseDownButton.Right)));
            }
        }

        /// <summary>
        /// The one instance; the private constructor stops other code from creating more.
        /// </summary>
        public static DragDropInfo Instance = new DragDropInfo();

        private MouseDownButton _button;

        private DragDropInfo()
        {
        }

        /// <summary>
        /// Must be called while the button that starts the drag is still down. If no button is
        /// down, _button stays None and IsDragging stays false.
        /// </summary>
        public void Initialize(object source, object data)
        {
            Source = source;
            Data = data;

            // Reset before the buttons are added, so no button from an earlier drag is kept.
            _button = MouseDownButton.None;
            if (Mouse.LeftButton == MouseButtonState.Pressed)
                _button |= MouseDownButton.Left;
            if (Mouse.RightButton == MouseButtonState.Pressed)
                _button |= MouseDownButton.Right;
        }

        /// <summary>
        /// Target is reset only here and not in Initialize, so a new drag started without Clear
        /// keeps the previous target.
        /// </summary>
        public void Clear()
        {
            Source = null;
            Data = null;
            Target = null;
            _button = MouseDownButton.None;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// Copies the handler to a local first, so a subscriber removed between the null check and
        /// the call cannot leave a null delegate to invoke.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            if (propertyName == null)
                throw new ArgumentNullException("propertyName");

            var handler = PropertyChanged;
            if (handler == null)
                return;

            handler.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
