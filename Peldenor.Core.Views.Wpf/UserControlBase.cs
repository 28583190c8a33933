using System;
using System.Collections.Generic;
using System.Linq;
using Peldenor.Core;
using Peldenor.Core.ComponentModel;
using Peldenor.Core.Diagnostics;
using Peldenor.Core.ViewModels;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Peldenor.Core.Views.Wpf
{
    /// <summary>
    /// Base class for custom user controls.
    /// </summary>
    public class UserControlBase : UserControl
    {
        // Fields ---------------------------------------------------------------

        private ViewBehavior _viewBehavior;
        private ViewModelBase _viewModel;

        // Properties -----------------------------------------------------------

        protected virtual IEnumerable<string> ResourceDictionaries
        {
            get{return Enumerable.Empty<string>();}
        }

        // Constructors ---------------------------------------------------------

        public UserControlBase()
        {
            this.UseLayoutRounding = true;

            Loaded += UserControlBase_Loaded;
            DataContextChanged += UserControlBase_DataContextChanged;

            // ResourceDictionaries is virtual and read here in the constructor, so an override
            // runs before the derived constructor has set its fields.
            _viewBehavior = new ViewBehavior(this, ResourceDictionaries);
        }

        // Methods --------------------------------------------------------------

        void UserControlBase_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Takes the DataContext only if DataContextChanged did not already set a view
                // model.
                if (_viewModel == null)
                    _viewModel = DataContext as ViewModelBase;

                AttachToViewModelInternal();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        void UserControlBase_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                // Unsubscribes from the old view model before taking the new one, so events from a
                // replaced view model stop arriving here.
                if (_viewModel != null)
                    DetachFromViewModelInternal();

                // A DataContext that is not a ViewModelBase leaves the control without a view
                // model.
                _viewModel = e.NewValue as ViewModelBase;

                AttachToViewModelInternal();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        void AttachToViewModelInternal()
        {
            try
            {
                // The behavior's IsAttached flag guards against subscribing twice when both Loaded
                // and DataContextChanged fire.
                if (!_viewBehavior.IsAttached && _viewModel != null)
                {
                    _viewModel.PropertyChanged += ViewModel_PropertyChanged;
                    _viewModel.UserMessageSent += ViewModel_UserMessageSent;
                    _viewModel.OpenViewRequested += ViewModel_OpenViewRequested;
                    _viewModel.UnhandledErrorOccurred += ViewModel_UnhandledErrorOccurred;

                    AttachToViewModel();
                }
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        void DetachFromViewModelInternal()
        {
            try
            {
                if (_viewBehavior.IsAttached && _viewModel != null)
                {
                    _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
                    _viewModel.UserMessageSent -= ViewModel_UserMessageSent;
                    _viewModel.OpenViewRequested -= ViewModel_OpenViewRequested;
                    _viewModel.UnhandledErrorOccurred -= ViewModel_UnhandledErrorOccurred;

                    DetachFromViewModel();
                }
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Derived classes that override this should call the base so the behavior also attaches.
        /// </summary>
        protected virtual void AttachToViewModel()
        {
            _viewBehavior.AttachToViewModel();
        }

        /// <summary>
        /// This method is called when a view model is detached from this view.
        /// Use this method to unsubscribe from view model events.
        /// </summary>
        protected virtual void DetachFromViewModel()
        {
            _viewBehavior.DetachFromViewModel();
        }

        /// <summary>
        /// This method is called when a view model property value is changed.
        /// Use this method to synchronize view content with view model.
        /// </summary>
        protected virtual void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _viewBehavior.ViewModel_PropertyChanged(sender, e);
        }

        /// <summary>
        /// This method is called when a view model want to send a message.
        /// Use this method to display a message box.
        /// </summary>
        protected virtual void ViewModel_UserMessageSent(object sender, MessageEventArgs e)
        {
            // Messages are passed on only when the control is not inside a window.
            if (Window.GetWindow(this) == null)
                _viewBehavior.ViewModel_UserMessageSent(sender, e);
        }

        /// <summary>
        /// This method is called when a view model want to open a view.
        /// Use this method to open that view in this view.
        /// </summary>
        protected virtual void ViewModel_OpenViewRequested(object sender, OpenViewEventArgs<object> e)
        {
        }

        /// <summary>
        /// This method is called when an unhandled error occurs in the view model.
        /// </summary>
        protected virtual void ViewModel_UnhandledErrorOccurred(object sender, UnhandledErrorEventArgs e)
        {
            _viewBehavior.ViewModel_UnhandledErrorOccurred(sender, e);
        }

        /// <summary>
        /// Shows an error message and error details.
        /// </summary>
        protected void ShowError(Exception error)
        {
            // Rejects a null error before it reaches the two-argument overload, where the message
            // may be null.
            if (error == null)
                throw new ArgumentNullException("error");

            ShowError(null, error);
        }

        /// <summary>
        /// Shows an error message and error details.
        /// </summary>
        protected virtual void ShowError(string message, Exception error)
        {
            _viewBehavior.ShowError(message, error);
        }
    }
}
