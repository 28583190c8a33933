/*
 * Event data for a request to open a view, carrying the triggering command, the required view
 * model, an optional item handled by the base class, and a nullable Result that handlers can set.
 */
using System;
using System.Windows.Input;

namespace Peldenor.Core.ViewModels
{
    public class OpenViewEventArgs<TItem> : ItemEventArgs<TItem>
    {
        private readonly ICommand _command;
        public ICommand Command
        {
            get { return _command; }
        }

        private readonly ViewModelBase _viewModel;
        public ViewModelBase ViewModel
        {
            get { return _viewModel; }
        }

        public bool? Result { get; set; }

        public OpenViewEventArgs(ICommand command, ViewModelBase viewModel, TItem item)
            : base(item)
        {
            // Only viewModel is checked; command may be null.
            if (viewModel == null) throw new ArgumentNullException("viewModel");

            _command = command;
            _viewModel = viewModel;
        }

        /// <summary>
        /// Passes default(TItem) as the item, which is null for reference types.
        /// </summary>
        public OpenViewEventArgs(ICommand command, ViewModelBase viewModel)
            : this(command, viewModel, default(TItem))
        {
        }
    }
}
