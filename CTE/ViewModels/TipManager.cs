using System;
using System.ComponentModel.Composition;
using CTE.Models;
using CTE.Models.Repositories;
using CTE.Views;

namespace CTE.ViewModels
{
    /// <summary>
    /// Shows each tip once per user: a tip is due while its flag is set on the user.
    /// </summary>
    [Export(typeof(TipManager))]
    public class TipManager
    {
        [Import]
        private IRepository _repository;

        /// <summary>
        /// Returns false when the tip was already shown. Otherwise shows the message, if any, clears
        /// the flag, saves, and returns true so the caller can show the tip its own way.
        /// </summary>
        public bool ShowIfNeeded(User user, UserFlags flag, string caption, string message)
        {
            if (!user.IsFlagSet(flag))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(message))
            {
                new MessageWindow(new MessageViewModel(caption, message, null, false), null).ShowDialog();
            }

            user.SetFlag(flag, false);
            _repository.SaveChanges();
            return true;
        }
    }
}
