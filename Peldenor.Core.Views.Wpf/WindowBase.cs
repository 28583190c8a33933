using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;
using Peldenor.Core.ComponentModel;
using Peldenor.Core.ViewModels;

namespace Peldenor.Core.Views.Wpf
{
    /// <summary>
    /// Defines a window.
    /// </summary>
    public class WindowBase : Window
    {
        #region Fields

        /// <summary>
        /// View behavior.
        /// </summary>
        private ViewBehavior _viewBehavior;

        /// <summary>
        /// <c>true</c> when this instance is currently handling a window closing;
        /// otherwise, <c>false</c>.
        /// </summary>
        private bool _isHandlingWindowClosing;

        /// <summary>
        /// Bound view model.
        /// </summary>
        private ViewModelBase _viewModel;

        #endregion // Fields

        #region Properties

        #region Close Window

        /// <summary>
        /// Gets or sets a value indicating whether this window automatically should close when
        /// the ViewModel closed.
        /// </summary>
        /// <remarks>
        /// The default value is <c>true</c>.
        /// </remarks>
        public bool CloseWhenViewModelClosed
        {
            get => (bool) GetValue(CloseWhenViewModelClosedProperty);
            set => SetValue(CloseWhenViewModelClosedProperty, value);
        }

        /// <summary>
        /// Identifies the <see cref="CloseWhenViewModelClosed"/> dependency property.
        /// </summary>
        /// <value>Identifier for the <see cref="CloseWhenViewModelClosed"/> dependency property.</value>
        public static readonly DependencyProperty CloseWhenViewModelClosedProperty =
            DependencyProperty.Register(nameof(CloseWhenViewModelClosed), typeof(bool), typeof(WindowBase), new FrameworkPropertyMetadata(true));

        #endregion // Close Window

        #region Resources Dictionaries

        /// <summary>
        /// Specifies a collection of resource dictionaries to merge into the application's
        /// resources, which are merged by other controls.
        /// </summary>
        protected virtual IEnumerable<string> ResourceDictionaries => null;

        #endregion // Resources Dictionaries

        #endregion // Properties

        #region Constructors

        /// <summary>
        /// Initializes a new instance of this class.
        /// </summary>
        public WindowBase()
        {
            // The behavior is created inside the base constructor, so it reads
            // ResourceDictionaries before any subclass constructor has run.
            UseLayoutRounding = true;
            Loaded += WindowBase_Loaded;
            DataContextChanged += WindowBase_DataContextChanged;
            _viewBehavior = new ViewBehavior(this, ResourceDictionaries);
            // The Title binding to Caption is set only if no binding already exists on Title.
            if (GetBindingExpression(TitleProperty) == null) // Allow explicit bindings
                SetBinding(TitleProperty, nameof(ViewModelBase.Caption));
        }

        #endregion // Constructors

        #region Events Handlers

        #region DataContext

        /// <summary>
        /// Called when the window is loaded to the visual tree.
        /// </summary>
        /// <param name="sender">Object firing the event.</param>
        /// <param name="e">Event arguments.</param>
        private void WindowBase_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The data context may have been set before the Loaded event fires, so it is
                // picked up here if nothing has been cached yet.
                if (_viewModel == null)
                    _viewModel = DataContext as ViewModelBase;
                AttachToViewModelInternal();
            }
            catch (Exception error)
            {
                ShowError(error);
            }
        }

        /// <summary>
        /// Called when the window's data context is changed.
        /// </summary>
        /// <param name="sender">Object firing the event.</param>
        /// <param name="e">Event arguments.</param>
        private void WindowBase_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                // The handlers on the old model are removed before the new one is stored, so that
                // events from the old model stop arriving.
                if (_viewModel != null)
                    DetachFromViewModelInternal();
                _viewModel = e.NewValue as ViewModelBase;
                AttachToViewModelInternal();
            }
            catch (Exception error)
            {
                ShowError(error);
            }
        }

        /// <summary>
        /// Attaches this window to its bound view model.
        /// </summary>
        private void AttachToViewModelInternal()
        {
            try
            {
                // IsAttached keeps the handlers from being subscribed twice when both Loaded and
                // DataContextChanged attach.
                if (!_viewBehavior.IsAttached && _viewModel != null)
                {
                    _viewModel.PropertyChanged += ViewModel_PropertyChanged;
                    _viewModel.UserMessageSent += ViewModel_UserMessageSent;
                    _viewModel.OpenViewRequested += ViewModel_OpenViewRequested;
                    _viewModel.UnhandledErrorOccurred += ViewModel_UnhandledErrorOccurred;
                    _viewModel.Closed += ViewModel_Closed;
                    AttachToViewModel();
                }
            }
            catch (Exception error)
            {
                ShowError(error);
            }
        }

        /// <summary>
        /// Detaches this window from its bound view model.
        /// </summary>
        private void DetachFromViewModelInternal()
        {
            try
            {
                if (_viewBehavior.IsAttached && _viewModel != null)
                {
                    _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
                    _viewModel.UserMessageSent -= ViewModel_UserMessageSent;
                    _viewModel.OpenViewRequested -= ViewModel_OpenViewRequested;
                    _viewModel.UnhandledErrorOccurred -= ViewModel_UnhandledErrorOccurred;
                    _viewModel.Closed -= ViewModel_Closed;
                    DetachFromViewModel();
                }
            }
            catch (Exception error)
            {
                ShowError(error);
            }
        }

        /// <summary>
        /// Attaches this window to the bound ViewModel.
        /// </summary>
        protected virtual void AttachToViewModel()
        {
            _viewBehavior.AttachToViewModel();
        }

        /// <summary>
        /// Detaches this window from the bound ViewModel.
        /// </summary>
        protected virtual void DetachFromViewModel()
        {
            _viewBehavior.DetachFromViewModel();
        }

        #endregion // DataContext

        #region ViewModel

        /// <summary>
        /// Called when a view model property changed.
        /// </summary>
        /// <param name="sender">Object firing the event.</param>
        /// <param name="e">Event arguments.</param>
        protected virtual void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _viewBehavior.ViewModel_PropertyChanged(sender, e);
        }

        /// <summary>
        /// Called when a user message is sent, typically to interact with the user.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Event data.</param>
        protected virtual void ViewModel_UserMessageSent(object sender, MessageEventArgs e)
        {
            _viewBehavior.ViewModel_UserMessageSent(sender, e);
        }

        /// <summary>
        /// Called when another view model instance is requested to open. This
        /// callback allows the current view to either resolve the view first or
        /// perform behavior outside of the view model design, such hiding the view.
        /// </summary>
        /// <param name="sender">Object firing the event.</param>
        /// <param name="e">Event arguments.</param>
        protected virtual void ViewModel_OpenViewRequested(object sender, OpenViewEventArgs<object> e)
        {
        }

        /// <summary>
        /// Called when an unhandled error occurred.
        /// </summary>
        /// <param name="sender">Object firing the event.</param>
        /// <param name="e">Event arguments.</param>
        protected virtual void ViewModel_UnhandledErrorOccurred(object sender, UnhandledErrorEventArgs e)
        {
            _viewBehavior.ViewModel_UnhandledErrorOccurred(sender, e);
        }

        #endregion // ViewModel

        #region Generic

        /// <summary>
        /// Displays the specified error in the active window.
        /// </summary>
        /// <param name="error">Error to display. Cannot be <c>null</c>.</param>
        public void ShowError(Exception error)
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
        public virtual void ShowError(string message, Exception error)
        {
            _viewBehavior.ShowError(message, error);
        }

        #endregion // Generic

        #region Controls

        /// <summary>
        /// Called when a close button is clicked.
        /// </summary>
        /// <param name="sender">Object firing the event.</param>
        /// <param name="e">Event arguments.</param>
        protected void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Close();
            }
            catch (Exception error)
            {
                ShowError(error);
            }
        }

        #endregion // Controls

        #region Window

        /// <summary>
        /// Handles window closing.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected override void OnClosing(CancelEventArgs e)
        {
            try
            {
                // Raises Closing first, so its subscribers may cancel.
                base.OnClosing(e);
                if (!e.Cancel)
                {
                    if (!_isHandlingWindowClosing)
                    {
                        try
                        {
                            // This flag blocks re-entry while this closing is handled, such as
                            // when Close is called again during the commit.
                            _isHandlingWindowClosing = true;
                            if (_viewModel != null && !_viewModel.IsClosed)
                            {
                                if (Keyboard.FocusedElement != null)
                                {
                                    try
                                    {
                                        Peldenor.Core.ViewModels.Wpf.Input.BindingServices.PushCurrentControlValuesToSource();
                                    }
                                    catch
                                    {
                                    }
                                }

                                if (CloseWhenViewModelClosed)
                                {
                                    // Closing is cancelled and handed to the view model's close
                                    // command after the current closing finishes. If the model
                                    // then closes, ViewModel_Closed calls Close again, and that
                                    // time IsClosed lets it through.
                                    e.Cancel = true;
                                    Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        // The dialog result is passed as the command parameter.
                                        if (_viewModel.CloseCommand.CanExecute(DialogResult))
                                            _viewModel.CloseCommand.Execute(DialogResult);
                                    }));
                                }
                            }
                        }
                        catch (Exception error)
                        {
                            ShowError(error);
                        }
                        finally
                        {
                            _isHandlingWindowClosing = false;
                        }
                    }
                }
            }
            catch (Exception error)
            {
                ShowError(error);
            }
        }

        /// <summary>
        /// Handles window closed.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected override void OnClosed(EventArgs e)
        {
            try
            {
                base.OnClosed(e);
                // Handlers are removed after the window closes so that the model does not keep the
                // window alive.
                DetachFromViewModelInternal();
            }
            catch (Exception error)
            {
                ShowError(error);
            }
        }

        /// <summary>
        /// Called when the view model closed.
        /// </summary>
        /// <param name="sender">Object firing the event.</param>
        /// <param name="e">Event data.</param>
        private void ViewModel_Closed(object sender, EventArgs e)
        {
            try
            {
                if (CloseWhenViewModelClosed)
                {
                    // DialogResult is only set for modal windows; setting it while the window is
                    // closing can throw, and that exception is ignored.
                    if (ComponentDispatcher.IsThreadModal)
                    {
                        // Keep DialogResult in sync with the view model if possible.
                        if (DialogResult != _viewModel.CloseResult)
                        {
                            try
                            {
                                DialogResult = _viewModel.CloseResult;
                            }
                            catch (InvalidOperationException)
                            {
                                // This is probably going to happen since we're currently
                                // processing a closing event.
                            }
                        }
                    }
                    Close();
                }
            }
            catch (Exception error)
            {
                ShowError(error);
            }
        }

        /// <summary>
        /// Executes input bindings when the window is losing focus.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected override void OnDeactivated(EventArgs e)
        {
            // Pending edits are committed whenever the window loses focus, so switching to another
            // window does not lose them.
            base.OnDeactivated(e);

            // Update bindings
            Peldenor.Core.ViewModels.Wpf.Input.BindingServices.PushCurrentControlValuesToSource();
        }

        #endregion // Window

        #endregion // Event Handlers
    }
}
