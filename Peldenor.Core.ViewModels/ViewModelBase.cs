/*
 * Base class for view models. It holds a caption and tip, a ready state and status text driven by
 * a stack of status entries, a close result, and a close command binding. RunAsync pushes a status
 * entry and runs the operation on its own STA foreground thread; an auto-reset event lets only one
 * operation run at a time. When the operation ends, the worker removes the entry, asks WPF to
 * re-check commands and calls the completion callback. Close marks the model closed, raises Closed
 * and disposes it, and Dispose waits until every started operation has finished. The generic
 * subclass adds change notification from property expressions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Peldenor.Core.ComponentModel;
using Peldenor.Core.ViewModels.Wpf.Input;
using Peldenor.Core.ViewModels.Properties;

namespace Peldenor.Core.ViewModels
{
    public abstract class ViewModelBase : BindingObjectBase<ViewModelBase>
    {
        /// <summary>
        /// Taken from the running application at construction, and null when no Application exists.
        /// When it is null, Dispatch runs actions directly on the calling thread.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        
        public Dispatcher Dispatcher
        {
            get { return _dispatcher; }
        }

        protected static bool PushCurrentControlValuesToSource()
        {
            return Wpf.Input.BindingServices.PushCurrentControlValuesToSource();
        }

        protected static bool PushSourceValuesToCurrentControl()
        {
            return Wpf.Input.BindingServices.PushSourceValuesToCurrentControl();
        }

        /// <summary>
        /// Example: ConvertParameter&lt;string&gt;(5) throws ArgumentException naming String and
        /// '5'. A null parameter throws ArgumentNullException, with the message passed in the
        /// parameter-name slot.
        /// </summary>
        protected static T ConvertParameter<T>(object parameter) where T : class
        {
            if (parameter == null)
                throw new ArgumentNullException(string.Format(System.Globalization.CultureInfo.CurrentCulture, "Parameter is null and should be an instance of type {0}.", typeof(T).Name));

            var instance = parameter as T;
            if (instance == null)
                throw new ArgumentException(string.Format(System.Globalization.CultureInfo.CurrentCulture, "Parameter is not of the expected type ({0}), parameter string value = '{1}'.", typeof(T).Name, parameter));

            return instance;
        }

        /// <summary>
        /// Compiled only in DEBUG builds; in other builds calls to it are removed. It accepts null
        /// or any value whose ToString parses as a bool, so the string True passes and the number 1
        /// does not.
        /// </summary>
        [Conditional("DEBUG")]
        private static void AssertValidCloseResultParameter(object closeResult)
        {
            bool parsedResult;
            if (closeResult != null && !bool.TryParse(closeResult.ToString(), out parsedResult))
                throw new ArgumentException(string.Format(System.Globalization.CultureInfo.CurrentCulture, "Parameter is of type {0} and should be true, false, or null.", closeResult.GetType().FullName));
        }

        private string _caption;

        public virtual string Caption
        {
            get { return _caption; }
            set
            {
                if (_caption != value)
                {
                    _caption = value;
                    OnPropertyChanged(o => o.Caption);
                }
            }
        }
        
        private string _tip;

        public virtual string Tip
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

        /// <summary>
        /// Status entries in the order they were pushed. When a shown entry is removed, the last
        /// remaining entry decides what is shown. Access is locked on the list itself because
        /// RunAsync workers remove entries from other threads.
        /// </summary>
        private readonly List<AppStatusInfo> _statusList = new List<AppStatusInfo>();

        private AppReadyState _readyState;

        public virtual AppReadyState ReadyState
        {
            get { return _readyState; }
            // The setter is private, so outside code changes the state only through status
            // entries.
            private set
            {
                if (_readyState != value)
                {
                    _readyState = value;
                    OnPropertyChanged(o => o.ReadyState);
                }
            }
        }

        private string _statusText = string.Empty;
        
        public string StatusText
        {
            get { return _statusText; }
            set
            {
                if (_statusText != value)
                {
                    _statusText = value;
                    OnPropertyChanged(o => o.StatusText);
                }
            }
        }

        private readonly ViewModelBase _parent;

        public ViewModelBase Parent
        {
            get { return _parent; }
        }

        private bool _isClosed;

        public bool IsClosed
        {
            get { return _isClosed; }
            private set
            {
                if (_isClosed != value)
                {
                    _isClosed = value;
                    OnPropertyChanged(o => o.IsClosed);
                }
            }
        }

        private bool? _closeResult;

        public bool? CloseResult
        {
            get { return _closeResult; }
            set
            {
                if (_closeResult != value)
                {
                    _closeResult = value;
                    OnPropertyChanged(o => o.CloseResult);
                }
            }
        }

        /// <summary>
        /// A child reuses its parent's collection, so its CloseCommand binding lands in the root's
        /// bindings until the child is disposed.
        /// </summary>
        private readonly CommandBindingCollection _commandBindings;

        public CommandBindingCollection CommandBindings
        {
            get { return _commandBindings; }
        }

        /// <summary>
        /// By default the command is always allowed and does nothing; a subclass overrides these to
        /// give it behavior.
        /// </summary>
        protected virtual bool ItemDoubleClickCommand_CanExecute(object parameter)
        {
            return true;
        }

        protected virtual void ItemDoubleClickCommand_Executed(object parameter)
        {
        }

        public ICommand ItemDoubleClickCommand
		{
			get;
			private set;
		}

        protected virtual void CloseCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// A null parameter closes with no result. Any other parameter's text must parse as a bool,
        /// and text that does not makes bool.Parse throw into HandleException. For true, values
        /// still in controls are pushed to their sources, and the model closes only if Validate
        /// returns null or empty. For false, the model closes at once without validating.
        /// </summary>
        protected virtual void CloseCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                if (e.Parameter == null)
                {
                    Close(null);
                }
                else
                {
                    bool closeResult = bool.Parse(e.Parameter.ToString());
                    if (closeResult)
                        Wpf.Input.BindingServices.PushCurrentControlValuesToSource();

                    if (!closeResult || string.IsNullOrEmpty(Validate()))
                        Close(closeResult);
                }
            }
            catch (Exception ex)
            {
                if (!HandleException(ex))
                    throw;
            }
        }

        public ICommand CloseCommand
        {
            get;
            private set;
        }
        
        public event EventHandler<OpenViewEventArgs<object>> OpenViewRequested;

        protected virtual void OnOpenViewRequested(OpenViewEventArgs<object> e)
        {
            RaiseEvent(OpenViewRequested, e);
        }
        
        public event EventHandler Closed;
        
        /// <summary>
        /// Runs only once; a second call finds IsClosed already set and does nothing.
        /// </summary>
        public virtual void Close(bool? result = null)
        {
            if (!IsClosed)
            {
                IsClosed = true;
                CloseResult = result;
                // Raised through base.RaiseEvent because this class's override drops events once
                // IsClosed is true, and it is already true at this point.
                base.RaiseEvent(Closed, EventArgs.Empty);

                Dispose();
            }
        }
        
        /// <summary>
        /// After closing, events and view refreshes are dropped. An exception thrown by a handler
        /// goes to HandleException and is rethrown only when that returns false.
        /// </summary>
        protected override void RaiseEvent(Delegate del, EventArgs e)
        {
            try
            {
                if (!IsClosed)
                    base.RaiseEvent(del, e);
            }
            catch (Exception ex)
            {
                if (!HandleException(ex))
                    throw;
            }
        }
        
        protected override void RefreshPropertyBoundViews()
        {
            try
            {
                if (!IsClosed)
                    base.RefreshPropertyBoundViews();
            }
            catch (Exception ex)
            {
                if (!HandleException(ex))
                    throw;
            }
        }

        public virtual bool CanDrag(object data)
        {
            return false;
        }
        
        public virtual void HandleDragDropStarted()
        {
        }
        
        public virtual void HandleDragged()
        {
        }
        
        /// <summary>
        /// Not virtual, so an override cannot replace the clearing of the shared drag state on
        /// cancel.
        /// </summary>
        public void HandleDragDropCanceled()
        {
            DragDropInfo.Instance.Clear();
        }
        
        /// <summary>
        /// An override should still clear DragDropInfo.Instance. Otherwise the old source and data
        /// stay set, and the next press of the same button would make IsDragging true again.
        /// </summary>
        public virtual void HandleDropped()
        {
            DragDropInfo.Instance.Clear();
        }
        
        public ViewModelBase()
            : this(null)
        {
        }

        /// <summary>
        /// The caption defaults to the concrete type's name; for example, a subclass named
        /// MainViewModel starts with that caption. Each instance gets its own RoutedCommand for
        /// closing, owned by its type.
        /// </summary>
        public ViewModelBase(ViewModelBase parent = null)
        {
            _parent = parent;
            if (_parent != null)
            {
                _commandBindings = _parent.CommandBindings;
            }
            else
            {
                _commandBindings = new CommandBindingCollection();
            }

            if (Application.Current != null)
            {
                _dispatcher = Application.Current.Dispatcher;
            }

            ItemDoubleClickCommand = new RelayCommand(ItemDoubleClickCommand_Executed, ItemDoubleClickCommand_CanExecute);

            var type = GetType();
            _caption = type.Name;
            CloseCommand = new RoutedCommand(Resources.LabelClose, type);
            CommandBindings.AddRange(new[]
            {
                new CommandBinding(CloseCommand, CloseCommand_Executed, CloseCommand_CanExecute)
            });
        }
        
        /// <summary>
        /// Starts signaled, so the first worker passes straight through. Each worker takes the
        /// event and sets it again when done, so only one operation runs at a time. Dispose waits
        /// on the same event.
        /// </summary>
        private readonly AutoResetEvent _runAsyncEvent = new AutoResetEvent(true);
        /// <summary>
        /// Incremented just before a worker thread starts and decremented when it finishes; Dispose
        /// keeps looping until it reaches zero.
        /// </summary>
        private int _asyncOperationCount;
        private bool _isDisposing;

        /// <summary>
        /// Returns at once. The result's IsCompleted flag and WaitHandle are set when the worker
        /// ends, whether the operation ran, threw, or was skipped because disposal had begun.
        /// </summary>
        public RunAsyncResult RunAsync(Action operation, AppReadyState? readyState = null, string statusText = null, Action completedCallback = null)
        {
            if (operation == null)
                throw new ArgumentNullException("operation");

            RunAsyncResult result = new RunAsyncResult();
            try
            {
                AppStatusInfo status = new AppStatusInfo(readyState, statusText);
                AddStatus(status);

                // Captured on the calling thread so the worker can post the command re-check back
                // to it; null when there is no application.
                var dispatcher = Application.Current == null ? null : Dispatcher.CurrentDispatcher;
                var thread = new Thread(delegate()
                {
                    Exception exception = null;
                    try
                    {
                        try
                        {
                            // Waits for any earlier operation to finish. The check after it skips
                            // work that was still queued when disposal began.
                            _runAsyncEvent.WaitOne();
                            if (!_isDisposing && !IsDisposed)
                                operation();
                        }
                        catch (Exception e)
                        {
                            exception = e;

                            // An exception that HandleException does not take is rethrown on the
                            // UI thread through Dispatch, so it surfaces there. Without a
                            // dispatcher, Dispatch throws it on this worker thread instead.
                            if (!HandleException(e))
                                Dispatch(delegate { throw e; }, DispatcherPriority.Normal);
                        }
                    }
                    finally
                    {
                        try
                        {
                            // The entry is removed whether the operation ran, threw, or was
                            // skipped.
                            RemoveStatus(status);
                        }
                        catch (Exception e)
                        {
                            // A failure here is reported only if the operation itself did not
                            // fail, so only the first error is handled.
                            if (exception == null)
                                HandleException(e);
                        }

                        try
                        {
                            if (dispatcher != null && !dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished)
                            {
                                // Posted without waiting to the caller's dispatcher, so commands
                                // whose CanExecute depends on the finished work are checked again.
                                dispatcher.BeginInvoke((Action)delegate()
                                {
                                    CommandManager.InvalidateRequerySuggested();
                                });
                            }

                            if (!_isDisposing && !IsDisposed && completedCallback != null)
                                completedCallback();
                        }
                        catch (Exception e)
                        {
                            if (exception == null)
                                HandleException(e);
                        }
                        finally
                        {
                            // Released last, so Dispose returns only once the worker no longer
                            // uses the model.
                            Interlocked.Decrement(ref _asyncOperationCount);
                            _runAsyncEvent.Set();
                            result.IsCompleted = true;
                            result.WaitHandle.Set();
                        }
                    }
                });
                // A foreground thread, so the process does not exit while an operation is running.
                // STA, so the operation can use objects that need a single-threaded apartment.
                thread.IsBackground = false;
                thread.SetApartmentState(ApartmentState.STA);

                if (!_isDisposing && !IsDisposed)
                {
                    Interlocked.Increment(ref _asyncOperationCount);
                    thread.Start();
                }
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            return result;
        }

        /// <summary>
        /// Pushes the entry and shows its non-null parts right away, so the newest entry is
        /// displayed.
        /// </summary>
        public void AddStatus(AppStatusInfo status)
        {
            lock (_statusList)
            {
                _statusList.Add(status);
            }

            UpdateStatusProperties(status);
        }
        
        /// <summary>
        /// Removes the first entry with the same state and text, which need not be the same object.
        /// If only one entry is left, it is removed whatever its values and the display returns to
        /// Default. Otherwise the display changes only when the removed entry matches what is
        /// shown, and then it shows the last remaining entry. Example: with entries (S1, "a") then
        /// (S2, "b"), S2 and b are shown. Removing (S2, "b") brings back S1 and a, while removing
        /// (S1, "a") leaves S2 and b. Returns false when nothing matches.
        /// </summary>
        public bool RemoveStatus(AppStatusInfo status)
        {
            AppStatusInfo propertyStatus = null;
            lock (_statusList)
            {
                if (_statusList.Count == 1)
                {
                    status = _statusList[0];
                    propertyStatus = AppStatusInfo.Default;
                }
                else
                {
                    status = _statusList.FirstOrDefault(s => s.State == status.State && s.Text == status.Text);
                }

                if (status != null)
                    _statusList.Remove(status);
            }

            if (status != null)
            {
                if (propertyStatus == null)
                {
                    AppReadyState readyState = ReadyState;
                    string statusText = StatusText;
                    // Null text counts as empty here. An entry whose State is null never matches
                    // the shown state, so removing it leaves the display as it is.
                    if (readyState == status.State && (statusText ?? string.Empty) == (status.Text ?? string.Empty))
                    {
                        lock (_statusList)
                        {
                            if (_statusList.Count > 0)
                                propertyStatus = _statusList[_statusList.Count - 1];
                            else
                                propertyStatus = AppStatusInfo.Default;
                        }
                    }
                }

                if (propertyStatus != null)
                {
                    if (propertyStatus.State.HasValue)
                        _readyState = propertyStatus.State.Value;
                    if (propertyStatus.Text != null)
                        _statusText = propertyStatus.Text;

                    UpdateStatusProperties(propertyStatus);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes both fields before raising either notification, so a ReadyState handler already
        /// sees the new text. A null part keeps the old value and raises no notification.
        /// </summary>
        private void UpdateStatusProperties(AppStatusInfo status)
        {
            if (status.State.HasValue)
                _readyState = status.State.Value;
            if (status.Text != null)
                _statusText = status.Text;

            if (status.State.HasValue)
                OnPropertyChanged(o => o.ReadyState);
            if (status.Text != null)
                OnPropertyChanged(o => o.StatusText);
        }

        /// <summary>
        /// The action runs synchronously either way. From another thread, while the dispatcher is
        /// still running, it goes through Invoke on the UI thread; otherwise it runs directly on
        /// the calling thread.
        /// </summary>
        protected void Dispatch(Action action, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            if (_dispatcher != null && _dispatcher.Thread != Thread.CurrentThread && !_dispatcher.HasShutdownStarted && !_dispatcher.HasShutdownFinished)
            {
                _dispatcher.Invoke(action, priority);
            }
            else
            {
                action();
            }
        }

        public override string ToString()
        {
            return string.Format("{0} [{1}]", GetType().Name, Caption);
        }

        /// <summary>
        /// _isDisposing stops re-entry while this call is waiting and is cleared at the end.
        /// Workers also check it so they skip operations that have not begun.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!_isDisposing)
            {
                _isDisposing = true;
                try
                {
                    // On the UI thread the wait is cut into short steps that run what the
                    // operations dispatch to it meanwhile; else one calling Dispatch never ends.
                    bool isUiThread = _dispatcher != null && _dispatcher.Thread == Thread.CurrentThread && !_dispatcher.HasShutdownStarted;
                    // Loops because each wake-up only means that one operation finished. The event
                    // is set again straight away so the remaining workers can still take it.
                    while (_asyncOperationCount != 0)
                    {
                        bool isTaken = false;
                        try
                        {
                            // Example: on the UI thread with one worker still running, each 50 ms
                            // timeout runs an empty Invoke at Background priority. This lets
                            // queued work of higher priority, such as a worker's Dispatch call,
                            // run before the next wait.
                            isTaken = _runAsyncEvent.WaitOne(isUiThread ? 50 : Timeout.Infinite);
                            if (!isTaken)
                                _dispatcher.Invoke(delegate { }, DispatcherPriority.Background);
                        }
                        finally
                        {
                            if (isTaken)
                                _runAsyncEvent.Set();
                        }
                    }

                    // A child's close binding leaves the root's shared collection, so the root keeps
                    // no closed child alive.
                    if (_parent != null)
                    {
                        // ToArray copies the matching bindings first, because removing them from
                        // the collection while enumerating it would break the enumeration.
                        foreach (CommandBinding binding in CommandBindings.Cast<CommandBinding>().Where(b => b.Command == CloseCommand).ToArray())
                            CommandBindings.Remove(binding);
                    }

                    base.Dispose(disposing);
                }
                finally
                {
                    _isDisposing = false;
                }
            }
        }
    }

    /// <summary>
    /// Typed by the concrete subclass, so property-change notifications can name a property with a
    /// lambda such as o =&gt; o.Caption instead of a string.
    /// </summary>
    public class ViewModelBase<TViewModel> : ViewModelBase
        where TViewModel : ViewModelBase
    {
        public ViewModelBase()
            : this(null)
        {
        }

        public ViewModelBase(ViewModelBase parent = null)
            : base(parent)
        {
        }

        /// <summary>
        /// Turns the expression into a property name with GetPropertyName. Any exception, including
        /// one from a handler, goes to HandleException and is rethrown only when that returns
        /// false.
        /// </summary>
        protected virtual void OnPropertyChanged(System.Linq.Expressions.Expression<Func<TViewModel, object>> propertyExpression)
        {
            try
            {
                OnPropertyChanged(GetPropertyName(propertyExpression));
            }
            catch (Exception ex)
            {
                if (!HandleException(ex))
                    throw;
            }
        }
    }
}
