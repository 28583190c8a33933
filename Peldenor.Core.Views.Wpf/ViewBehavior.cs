using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Peldenor.Core.Views.Wpf.Controls;
using Peldenor.Core.Views.Wpf.Converters;
using Peldenor.Core.ViewModels;
using Peldenor.Core.ViewModels.Properties;
using Peldenor.Core.ComponentModel;

namespace Peldenor.Core.Views.Wpf
{
    /// <summary>
    /// Defines the behavior for a Window or UserControl, to support binding
    /// to a ViewModelBase.
    /// </summary>
    internal class ViewBehavior
    {
        #region Fields

        #region Target Element

        /// <summary>
        /// The ContentControl containing the view.
        /// </summary>
        private ContentControl _control;

        #endregion // Target Element

        #region ViewModel

        /// <summary>
        /// The bound view model.
        /// </summary>
        private ViewModelBase _viewModel;

        #endregion // ViewModel

        #region Window

        /// <summary>
        /// The window containing the view.
        /// </summary>
        private Window _window;

        /// <summary>
        /// Content control containing all command bindings.
        /// </summary>
        private ContentControl _commandBindingControl;

        #endregion // Window

        #region Drag & Drop

        /// <summary>
        /// Mouse cursor position when drag and drop starts.
        /// </summary>
        private Point _startPoint;

        /// <summary>
        /// <c>true</c> when dragging is ongoing; otherwise, <c>false</c>.
        /// </summary>
        private bool _isDragging;

        /// <summary>
        /// View (element) being dragged.
        /// </summary>
        private FrameworkElement _sourceElement;

        /// <summary>
        /// Layer that shows the adorner used during drag and drop.
        /// </summary>
        private AdornerLayer _adornerLayer;

        /// <summary>
        /// Adorner used during drag and drop.
        /// </summary>
        private DragDropAdorner _adornerElement;

        /// <summary>
        /// View (element) acting as the drag and drop indicator.
        /// </summary>
        private FrameworkElement _dropIndicatorElement;

        /// <summary>
        /// Data element being dragged into a drop target.
        /// </summary>
        private object _dragData;

        /// <summary>
        /// Scroll viewers containing the element where the drag started.
        /// </summary>
        private List<ScrollViewer> _scrollViewers;

        /// <summary>
        /// Tick count when mouse left button was pressed during a potential drag and drop.
        /// </summary>
        private int _startTimeTicks;

        #endregion // Drag & Drop

        #endregion // Fields

        #region Properties

        /// <summary>
        /// Returns the bound viewModel.
        /// </summary>
        protected ViewModelBase ViewModel
        {
            get
            {
                // The view model is resolved lazily from the data context and cached; the data
                // context handler resets the cache whenever the data context changes.
                if (_viewModel == null)
                    _viewModel = _control.DataContext as ViewModelBase;
                return _viewModel;
            }
        }

        /// <summary>
        /// Gets the window containing this view.
        /// </summary>
        protected Window Window
        {
            get
            {
                // A Window control is its own window; a user control looks up its host, which is
                // null until the control is placed in a window.
                if (_window == null)
                    _window = _control as Window ?? Window.GetWindow(_control);
                return _window;
            }
        }

        /// <summary>
        /// Returns whether this view behaviour should be enabled to reduce
        /// input conflicts when using multiple windows.
        /// </summary>
        protected bool ShouldHandleTopLevelInputEvents
        {
            get
            {
                // When a WindowBase hosts this control, the window's own behavior already handles
                // input and the nested one stays out, so each mouse or key event is handled once.
                // Plain windows, and controls not yet in a window, handle input themselves.
                return _control is WindowBase || Window == null || !Window.GetType().IsSubclassOf(typeof (WindowBase));
            }
        }

        /// <summary>
        /// Gets the command binding control to use.
        /// </summary>
        protected ContentControl CommandBindingControl
        {
            get
            {
                // Command bindings go on the window when there is one, so the view model's
                // commands reach every element in it; otherwise they go on the control itself. The
                // choice is cached the first time it is made.
                if (_commandBindingControl == null)
                {
                    if (Window != null)
                        _commandBindingControl = Window;
                    else
                        _commandBindingControl = _control;
                }
                return _commandBindingControl;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this view has been attached to its bound ViewModel.
        /// </summary>
        internal bool IsAttached { get; set; }

        #endregion // Properties

        #region Constructors

        /// <summary>
        /// Initializes a new instance of this class.
        /// </summary>
        /// <param name="control">
        /// Content control containing the view to initialize this
        /// view behavior with.
        /// </param>
        /// <param name="resources">
        /// A collection of resource dictionary source URIs to merge into
        /// the application resources in case this is used for a window
        /// that hosts a WinForms UI.
        /// </param>
        public ViewBehavior(ContentControl control, IEnumerable<string> resources)
        {
            if (control == null)
                throw new ArgumentNullException(nameof(control));

            // These handlers are never removed, so this behavior lives as long as the control it
            // is attached to.
            _control = control;
            _control.DataContextChanged += Control_DataContextChanged;
            _control.PreviewMouseLeftButtonDown += Control_PreviewMouseLeftButtonDown;
            _control.PreviewMouseMove += Control_PreviewMouseMove;
            _control.PreviewMouseDown += Control_PreviewMouseDown;
            _control.PreviewMouseLeftButtonUp += Control_PreviewMouseLeftButtonUp;
            _control.PreviewKeyDown += Control_PreviewKeyDown;

            // The cursor binding follows the same rule as input handling: a control nested in a
            // WindowBase relies on the window's wait cursor.
            if (_control is WindowBase || Window is WindowBase == false)
            {
                _control.SetBinding(FrameworkElement.CursorProperty,
                    new Binding("ReadyState") { Converter = new AppReadyStateToCursorConverter() });
            }

            // Runs for every view, including ones whose resources argument is null.
            WinFormsHostManager.EnsureApplicationResources(resources);
        }

        #endregion // Constructors

        #region Event Handlers

        #region Control

        /// <summary>
        /// Called when the bound view model is changed.
        /// </summary>
        /// <param name="sender">Control performing the event.</param>
        /// <param name="e">Event arguments.</param>
        private void Control_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only the cache is replaced here; command bindings are moved by AttachToViewModel and
            // DetachFromViewModel.
            _viewModel = e.NewValue as ViewModelBase;
        }

        /// <summary>
        /// Pushes pending control values to their sources and blocks mouse input
        /// while the view model under the mouse is busy.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Event data.</param>
        private void Control_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (ShouldHandleTopLevelInputEvents)
                {
                    IInputElement focusedElement = Keyboard.FocusedElement;
                    FrameworkElement sourceElement = e.Source as FrameworkElement;
                    // Clicking another element commits the edit still held by the focused control
                    // before the click is processed. A failure in this push is swallowed so that
                    // it does not block the click.
                    if (sourceElement != null && focusedElement != null && sourceElement != focusedElement)
                    {
                        try
                        {
                            Peldenor.Core.ViewModels.Wpf.Input.BindingServices.PushCurrentControlValuesToSource();
                        }
                        catch
                        {
                        }
                    }

                    Point position = e.GetPosition(_control);
                    // Marking the event handled stops the click from reaching controls whose view
                    // model is busy.
                    if (IsViewModelBusy(position))
                        e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Cancels drag and drop on escape, blocks keyboard input while the view model
        /// of the focused element is busy and pushes pending control values to their
        /// sources when return is pressed.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Event data.</param>
        private void Control_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // While a drag source is set, every key is swallowed, and Escape also cancels the
                // drag.
                if (_sourceElement != null)
                {
                    if (e.Key == Key.Escape)
                        CancelDragDrop();
                    e.Handled = true;
                }
                else if (ShouldHandleTopLevelInputEvents)
                {
                    FrameworkElement focusedElement = Keyboard.FocusedElement as FrameworkElement;
                    if (focusedElement != null)
                    {
                        // The focused element's top-left corner stands in for its position when
                        // the busy check hit-tests.
                        Point position = focusedElement.TranslatePoint(new Point(0, 0), _control);
                        if (IsViewModelBusy(position))
                            e.Handled = true;
                    }

                    if (!e.Handled && e.Key == Key.Return)
                    {
                        // Return with no modifier or with Ctrl commits pending edits, for example
                        // before a default button runs. Text boxes that accept Return are skipped,
                        // because there Return inserts a new line.
                        if (Keyboard.Modifiers == ModifierKeys.None || Keyboard.Modifiers == ModifierKeys.Control)
                        {
                            Control focusedControl = Keyboard.FocusedElement as Control;
                            if (focusedControl != null)
                            {
                                TextBoxBase textBox = focusedControl as TextBoxBase;
                                if (textBox == null || !textBox.AcceptsReturn)
                                    Peldenor.Core.ViewModels.Wpf.Input.BindingServices.PushCurrentControlValuesToSource();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Returns whether the bound view model, or the view model of any element
        /// at the specified point, is busy.
        /// </summary>
        /// <param name="point">Point relative to the control.</param>
        /// <returns><c>true</c> if a view model is busy; otherwise, <c>false</c>.</returns>
        private bool IsViewModelBusy(Point point)
        {
            bool isBusy = false;
            ViewModelBase viewModel = _control.DataContext as ViewModelBase;
            // A busy root model blocks input everywhere. Otherwise only elements under the point
            // whose own view model is busy block it, and the first one found stops the hit test.
            if (viewModel != null && viewModel.ReadyState == AppReadyState.Busy)
                isBusy = true;
            else
            {
                VisualTreeHelper.HitTest(_control, null, result =>
                {
                    FrameworkElement element = result.VisualHit as FrameworkElement;
                    if (element != null)
                    {
                        ViewModelBase elementViewModel = element.DataContext as ViewModelBase;
                        if (elementViewModel != null && elementViewModel.ReadyState == AppReadyState.Busy)
                        {
                            isBusy = true;
                            return HitTestResultBehavior.Stop;
                        }
                    }
                    return HitTestResultBehavior.Continue;
                }, new PointHitTestParameters(point));
            }
            return isBusy;
        }

        /// <summary>
        /// Adds the command bindings of the bound view model to the command binding control.
        /// </summary>
        internal void AttachToViewModel()
        {
            if (!IsAttached && ViewModel != null && CommandBindingControl != null)
            {
                CommandBindingCollection cbc = CommandBindingControl.CommandBindings;
                // The shared menu item binding is added only when the collection is empty. It goes
                // in first, before the view model's bindings.
                if (cbc.Count == 0)
                    cbc.Add(new CommandBinding(MenuItemInfo.Command, MenuItemCommand_Executed, MenuItemCommand_CanExecute));
                foreach (CommandBinding commandBinding in ViewModel.CommandBindings)
                {
                    // The Contains check keeps a binding from being added twice if the view model
                    // already registered it on this control.
                    if (!cbc.Contains(commandBinding))
                        cbc.Add(commandBinding);
                }
                IsAttached = true;
            }
        }

        /// <summary>
        /// Removes the command bindings of the bound view model from the command binding control.
        /// </summary>
        internal void DetachFromViewModel()
        {
            if (IsAttached && ViewModel != null && CommandBindingControl != null)
            {
                // The bindings are copied to an array first so that removing them does not modify
                // the collection being iterated.
                CommandBinding[] cbs = new CommandBinding[ViewModel.CommandBindings.Count];
                ViewModel.CommandBindings.CopyTo(cbs, 0);
                foreach (CommandBinding cb in cbs)
                    CommandBindingControl.CommandBindings.Remove(cb);
                // The cache is cleared so that the next attach reads the current data context.
                _viewModel = null;
                IsAttached = false;
            }
        }

        /// <summary>
        /// Called when a view model property changed.
        /// </summary>
        /// <param name="sender">Object firing the event.</param>
        /// <param name="e">Event arguments.</param>
        internal void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Called when a user message is sent, typically to interact with the user.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Event data.</param>
        internal void ViewModel_UserMessageSent(object sender, MessageEventArgs e)
        {
            try
            {
                // By default the caption is the window title, or empty when there is no window.
                string caption = Window?.Title ?? string.Empty;
                MessageBoxImage image = MessageBoxImage.None;
                MessageBoxButton button = MessageBoxButton.OK;

                // Figure out the message box arguments. A message's own caption is shown as it is;
                // the icon and buttons follow the severity either way.
                if (!string.IsNullOrEmpty(e.Caption) && e.Severity == MessageType.Default)
                    caption = e.Caption;
                else
                {
                    // For example, a Warning with title "Editor" gets a caption built from the
                    // format resource with the warning label and "Editor". With no title, the
                    // caption is just the severity label.
                    if (e.Severity != MessageType.Default)
                    {
                        string severity;
                        switch (e.Severity)
                        {
                            case MessageType.Info:
                                severity = Resources.LabelSeverityInformation;
                                image = MessageBoxImage.Asterisk;
                                break;

                            case MessageType.Question:
                                severity = Resources.LabelSeverityQuestion;
                                image = MessageBoxImage.Question;
                                // Only questions offer Yes, No and Cancel; every other severity
                                // shows OK alone.
                                button = MessageBoxButton.YesNoCancel;
                                break;

                            case MessageType.Warning:
                                severity = Resources.LabelSeverityWarning;
                                image = MessageBoxImage.Warning;
                                break;

                            case MessageType.Error:
                                severity = Resources.LabelSeverityError;
                                image = MessageBoxImage.Error;
                                break;

                            default:
                                // A severity value outside the known set throws here, and the
                                // catch below reports it as an error dialog.
                                throw new InvalidEnumArgumentException("e.Severity", (int) e.Severity, typeof (MessageType));
                        }
                        caption = !string.IsNullOrEmpty(e.Caption) ? e.Caption : string.IsNullOrEmpty(caption)
                            ? severity
                            : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                                Resources.MessageDialogDefaultCaptionFormat, severity, caption);
                    }
                }

                // Show the message box.
                MessageBoxResult result = Window == null
                    ? MessageBox.Show(e.Message, caption, button, image)
                    : MessageBox.Show(Window, e.Message, caption, button, image);

                // OK and Yes map to true, No maps to false, and Cancel or closing the dialog maps
                // to null.
                switch (result)
                {
                    case MessageBoxResult.OK:
                    case MessageBoxResult.Yes:
                        e.Result = true;
                        break;

                    case MessageBoxResult.No:
                        e.Result = false;
                        break;

                    default:
                        e.Result = null;
                        break;
                }
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Called when an unhandled error occurred.
        /// </summary>
        /// <param name="sender">Object firing the event.</param>
        /// <param name="e">Event arguments.</param>
        internal void ViewModel_UnhandledErrorOccurred(object sender, UnhandledErrorEventArgs e)
        {
            // The error is shown only if no earlier handler has dealt with it, and it is then
            // marked handled so that later handlers skip it.
            if (!e.Handled)
            {
                ShowError(e.Error);
                e.Handled = true;
            }
        }

        #endregion // Control

        #region Generic

        /// <summary>
        /// Displays the specified error in the active window.
        /// </summary>
        /// <param name="error">Error to display. Cannot be <c>null</c>.</param>
        private void ShowError(Exception error)
        {
            if (error == null)
                throw new ArgumentNullException(nameof(error));

            ShowError(null, error);
        }

        /// <summary>
        /// Displays the specified error in a dialog box.
        /// </summary>
        /// <param name="message">
        /// Error message to display this error in a troubleshooting dialog box
        /// that is displayed to the user. Pass in <c>null</c> for a default message.
        /// </param>
        /// <param name="error">Error to display. Cannot be <c>null</c>.</param>
        internal void ShowError(string message, Exception error)
        {
            if (message == null)
                message = Resources.ErrorDialogDefaultMessage;
            if (error == null)
                throw new ArgumentNullException(nameof(error));

            // Marshals the dialog to the control's UI thread, so view models may report errors
            // from worker threads. Invoke blocks the calling thread until the dialog is closed.
            _control.Dispatcher.Invoke(new Action(() =>
            {
                string caption = Resources.ErrorDialogCaption;
                MessageBoxButton buttons = MessageBoxButton.OK;
                MessageBoxImage icon = MessageBoxImage.Error;
                // The message is followed by a blank line and then the full exception text.
                string text = message + "\r\n\n" + error;

                if (Window == null)
                    MessageBox.Show(text, caption, buttons, icon);
                else
                    MessageBox.Show(Window, text, caption, buttons, icon);
            }));
        }

        #endregion // Generic

        #region Drag & Drop

        /// <summary>
        /// Returns drag data found by walking up the ancestors of the specified element.
        /// </summary>
        /// <param name="element">
        /// Element whose ancestors to search drag data represented by an element of its own.
        /// Cannot be <c>null</c>.
        /// </param>
        /// <returns>Data, if any; otherwise, <c>null</c>.</returns>
        private static object GetDragData(ref FrameworkElement element)
        {
            if (element == null)
                throw new ArgumentNullException(nameof(element));

            object result = null;
            DependencyObject obj = element;
            // Walks the visual tree upward from the element. The ref parameter is reset to the
            // ancestor that carries the drag data, and that ancestor becomes the element being
            // dragged.
            do
            {
                FrameworkElement feObj = obj as FrameworkElement;
                if (feObj != null)
                {
                    object data = DragDropInfo.GetDragData(feObj);
                    if (data != null)
                    {
                        result = data;
                        element = feObj;
                        break;
                    }
                }
                obj = VisualTreeHelper.GetParent(obj);
            } while (obj != null);

            return result;
        }

        /// <summary>
        /// Handles drag and drop start detection.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Event data.</param>
        internal void Control_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (_sourceElement == null && e.OriginalSource is FrameworkElement sourceElement)
                {
                    object data = GetDragData(ref sourceElement);
                    // Only a press the view model accepts as a drag start is recorded; the drag
                    // itself starts later, once the mouse has moved far enough.
                    if (ViewModel?.CanDrag(data) == true)
                    {
                        // Scroll viewers must be gathered before the first adjusted position is
                        // read, because that position adds their offsets.
                        RememberScrollViewers();

                        _startPoint = GetAdjustedPosition();
                        _sourceElement = sourceElement;
                        _dragData = data;
                        // The tick count is recorded here but is not read anywhere in this class.
                        _startTimeTicks = Environment.TickCount;
                    }
                }
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Remembers the scroll viewers containing the element under the mouse.
        /// </summary>
        private void RememberScrollViewers()
        {
            _scrollViewers = new List<ScrollViewer>();
            Point position = Mouse.GetPosition(_control);
            if (_control.InputHitTest(position) is FrameworkElement element)
            {
                // Collects every scroll viewer up to the root, innermost first. The list stays
                // empty when nothing is hit.
                DependencyObject obj = element;
                do
                {
                    ScrollViewer scrollViewer = obj as ScrollViewer;
                    if (scrollViewer != null)
                        _scrollViewers.Add(scrollViewer);
                    obj = VisualTreeHelper.GetParent(obj);
                } while (obj != null);
            }
        }

        /// <summary>
        /// Handles drag and drop start and progress.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Event data.</param>
        internal void Control_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (_sourceElement != null)
                {
                    Point position = GetAdjustedPosition();
                    if (!_isDragging)
                    {
                        // The drag begins only after the mouse moves beyond the system drag
                        // threshold on either axis; before that, a release counts as a plain
                        // click.
                        if (Math.Abs(position.X - _startPoint.X) > SystemParameters.MinimumHorizontalDragDistance ||
                            Math.Abs(position.Y - _startPoint.Y) > SystemParameters.MinimumVerticalDragDistance)
                        {
                            StartDragDrop();
                        }
                    }
                    else
                    {
                        // The adorner is offset by the distance moved since the press, so it
                        // follows the mouse.
                        _adornerElement.MoveTo(position.X - _startPoint.X, position.Y - _startPoint.Y);
                        UpdateDropTarget();
                        ViewModel?.HandleDragged();
                    }
                }
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Updates the drop target and drop indicator for the element under the mouse.
        /// </summary>
        private void UpdateDropTarget()
        {
            FrameworkElement indicator = null;
            Point position = Mouse.GetPosition(_control);
            FrameworkElement target = _control.InputHitTest(position) as FrameworkElement;

            if (target != null)
            {
                object dropTarget = DragDropInfo.GetDropTarget(target);
                DragDropInfo.Instance.Target = dropTarget;
                // No drop indicator is shown while the pointer is over the data being dragged
                // itself.
                if (dropTarget != DragDropInfo.Instance.Data)
                    indicator = DragDropInfo.GetDropIndicator(target);
            }
            else
                DragDropInfo.Instance.Target = null;

            // At most one indicator is visible at a time: the old one is hidden before the new one
            // is shown.
            if (_dropIndicatorElement != indicator)
            {
                if (_dropIndicatorElement != null)
                    _dropIndicatorElement.Visibility = Visibility.Collapsed;

                _dropIndicatorElement = indicator;

                if (_dropIndicatorElement != null)
                    _dropIndicatorElement.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Returns the mouse position adjusted by the offsets of the remembered scroll viewers.
        /// </summary>
        /// <returns>Adjusted mouse position.</returns>
        private Point GetAdjustedPosition()
        {
            Point position = Mouse.GetPosition(_control);
            // Adding the scroll offsets keeps the drag distance correct when content scrolls
            // during the drag. For example, a 30-pixel scroll plus a 5-pixel mouse move gives a
            // distance of 35.
            foreach (ScrollViewer sv in _scrollViewers)
            {
                position.X += sv.HorizontalOffset;
                position.Y += sv.VerticalOffset;
            }
            return position;
        }

        /// <summary>
        /// Handles the end of drag and drop.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Event data.</param>
        private void Control_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (_sourceElement != null)
                {
                    if (_isDragging)
                    {
                        // The target is refreshed at the release point so that the drop uses the
                        // element under the mouse.
                        UpdateDropTarget();
                        EndDragDrop();
                    }
                    else
                        CancelDragDrop();
                }
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Starts the drag and drop operation by adding the drag and drop
        /// adorner to the adorner layer of the visual hierarchy.
        /// </summary>
        private void StartDragDrop()
        {
            if (_control.Content is Visual visual)
            {
                _adornerLayer = AdornerLayer.GetAdornerLayer(visual);
                // Without an adorner layer the drag never starts, and the recorded source stays
                // set until the button is released.
                if (_adornerLayer != null)
                {
                    _isDragging = true;

                    _adornerElement = new DragDropAdorner(_sourceElement);
                    _adornerLayer.Add(_adornerElement);

                    DragDropInfo.Instance.Initialize(_sourceElement, _dragData);
                    if (ViewModel?.CanDrag(_dragData) == true)
                    {
                        ViewModel.HandleDragDropStarted();
                    }
                    // Once DragDropInfo holds the data, the local copy is no longer needed.
                    _dragData = null;
                }
            }
        }

        /// <summary>
        /// Ends an active drag and drop existing solely in the view.
        /// </summary>
        private void CancelDragDrop()
        {
            // The source is cleared before EndDragDrop, so HandleDropped is skipped and only
            // HandleDragDropCanceled runs.
            _sourceElement = null;
            EndDragDrop();
            ViewModel?.HandleDragDropCanceled();
        }

        /// <summary>
        /// Ends an active drag and drop.
        /// </summary>
        private void EndDragDrop()
        {
            try
            {
                if (_adornerElement != null)
                    _adornerLayer.Remove(_adornerElement);

                if (_sourceElement != null && ViewModel != null)
                    ViewModel.HandleDropped();
            }
            finally
            {
                // The finally block resets all drag state even if HandleDropped throws, so the
                // next press can start a new drag.
                if (_dropIndicatorElement != null)
                {
                    _dropIndicatorElement.Visibility = Visibility.Collapsed;
                    _dropIndicatorElement = null;
                }
                _adornerElement = null;
                _sourceElement = null;
                _isDragging = false;
                _scrollViewers = null;
            }
        }
        
        #endregion // Drag & Drop

        #region Commands

        /// <summary>
        /// Determines if a menu item command can execute.
        /// </summary>
        /// <param name="sender">Sender of the command.</param>
        /// <param name="e">Event data.</param>
        private void MenuItemCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                MenuItemInfo mii = e.Parameter as MenuItemInfo;
                // A menu item that is hidden or missing cannot execute.
                e.CanExecute = mii != null && mii.IsVisible && mii.CanExecute(mii);
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Executes a menu item command.
        /// </summary>
        /// <param name="sender">Sender of the command.</param>
        /// <param name="e">Event data.</param>
        private void MenuItemCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                MenuItemInfo mii = e.Parameter as MenuItemInfo;
                // Visibility and CanExecute are checked again here, because the state may have
                // changed since CanExecute last ran.
                if (mii?.Execute != null && mii.IsVisible && mii.CanExecute(mii))
                    mii.Execute(mii);
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        #endregion // Commands

        #endregion // Event Handlers
    }
}
