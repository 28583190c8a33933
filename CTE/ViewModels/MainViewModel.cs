using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using CTE.Models;
using CTE.Models.Repositories;
using Peldenor.Core.ComponentModel;
using Peldenor.Core.ViewModels;
using Peldenor.Core.ViewModels.Wpf.Input;

namespace CTE.ViewModels
{
    /// <summary>
    /// The admin window: users, time windows with the users they apply to, and settings. Edits go
    /// to the shared repository and stay there until saved or abandoned.
    /// </summary>
    public class MainViewModel : ViewModelBase<MainViewModel>
    {
        [Import]
        private IRepository _repository;

        [Import]
        private UserService _userService;

        [Import]
        private SettingService _settingService;

        private ObservableCollection<User> _users;
        private ObservableCollection<TimeWindow> _timeWindows;
        private TimeWindow _selectedTimeWindow;
        private IEnumerable<ItemSelectionViewModel<User>> _selectedTimeWindowUsers;
        private int _timeWarningMinutes;

        public ObservableCollection<User> Users
        {
            get { return _users; }
            private set
            {
                if (_users != value)
                {
                    _users = value;
                    _users.CollectionChanged += Users_CollectionChanged;
                    OnPropertyChanged(o => o.Users);
                }
            }
        }

        public ObservableCollection<TimeWindow> TimeWindows
        {
            get { return _timeWindows; }
            private set
            {
                if (_timeWindows != value)
                {
                    _timeWindows = value;
                    _timeWindows.CollectionChanged += TimeWindows_CollectionChanged;
                    OnPropertyChanged(o => o.TimeWindows);
                }
            }
        }

        public TimeWindow SelectedTimeWindow
        {
            get { return _selectedTimeWindow; }
            set
            {
                if (_selectedTimeWindow != value)
                {
                    _selectedTimeWindow = value;
                    OnPropertyChanged(o => o.SelectedTimeWindow);
                    RefreshSelectedTimeWindowUsers();
                }
            }
        }

        /// <summary>
        /// Every user, checked when the selected time window applies to it; null while no window is
        /// selected.
        /// </summary>
        public IEnumerable<ItemSelectionViewModel<User>> SelectedTimeWindowUsers
        {
            get { return _selectedTimeWindowUsers; }
            private set
            {
                if (_selectedTimeWindowUsers != value)
                {
                    _selectedTimeWindowUsers = value;
                    OnPropertyChanged(o => o.SelectedTimeWindowUsers);
                }
            }
        }

        public int TimeWarningMinutes
        {
            get { return _timeWarningMinutes; }
            set
            {
                if (_timeWarningMinutes != value)
                {
                    _timeWarningMinutes = value;
                    _settingService.TimeWarningMinutes = value;
                    OnPropertyChanged(o => o.TimeWarningMinutes);
                }
            }
        }

        public ICommand SaveCommand
        {
            get;
            private set;
        }

        public ICommand DonateCommand
        {
            get;
            private set;
        }

        public MainViewModel()
        {
            Caption = App.AppLongName;
            SaveCommand = new RelayCommand(SaveCommand_Executed);
            DonateCommand = new RelayCommand(DonateCommand_Executed);
        }

        public void LoadDataAsync()
        {
            RunAsync(() =>
            {
                // Settings are read again, so they belong to the repository's current context.
                _settingService.RefreshData();
                _timeWarningMinutes = _settingService.TimeWarningMinutes;
                OnPropertyChanged(o => o.TimeWarningMinutes);

                Users = new ObservableCollection<User>(_repository.Query<User>().OrderBy(u => u.Name));
                TimeWindows = new ObservableCollection<TimeWindow>(_repository.Query<TimeWindow>().OrderBy(w => w.StartTimeMS));
            }, AppReadyState.Busy, "Loading...");
        }

        public bool CheckForChanges()
        {
            return _repository.CheckForChanges();
        }

        /// <summary>
        /// Returns a message naming the first user whose name fails UserService.IsValidUserName, or
        /// null when all are valid.
        /// </summary>
        public override string Validate()
        {
            // A new row has no name yet; it fails too, without reaching the regular expression.
            User user = _users == null ? null : _users.FirstOrDefault(u => u.Name == null || !_userService.IsValidUserName(u.Name));
            return user == null ? null : string.Format("\"{0}\" is not a valid user name.", user.Name);
        }

        /// <summary>
        /// With unsaved changes, asks first: Yes saves (and keeps the window when that is refused),
        /// No abandons the changes, Cancel keeps the window.
        /// </summary>
        public override void Close(bool? result = null)
        {
            try
            {
                if (!IsClosed && CheckForChanges())
                {
                    bool? answer = SendUserMessage("Do you want to save your changes?", null, MessageType.Question);
                    if (answer == null || answer == true && !Save())
                        return;

                    if (answer == false)
                    {
                        _repository.AbandonChanges();
                        // The cached settings belonged to the abandoned context.
                        _settingService.RefreshData();
                    }
                }

                base.Close(result);
            }
            catch (Exception ex)
            {
                if (!HandleException(ex))
                    throw;
            }
        }

        /// <summary>
        /// Saves unless Validate finds an error, which is shown instead; returns whether it saved.
        /// </summary>
        private bool Save()
        {
            PushCurrentControlValuesToSource();

            string error = Validate();
            if (!string.IsNullOrEmpty(error))
            {
                SendUserMessage(error, null, MessageType.Warning);
                return false;
            }

            _repository.SaveChanges();
            return true;
        }

        private void SaveCommand_Executed(object parameter)
        {
            try
            {
                Save();
            }
            catch (Exception ex)
            {
                if (!HandleException(ex))
                    throw;
            }
        }

        private void DonateCommand_Executed(object parameter)
        {
            try
            {
                ((App)Application.Current).ShowDonateDialog();
            }
            catch (Exception ex)
            {
                if (!HandleException(ex))
                    throw;
            }
        }

        private void Users_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateRepository<User>(e);
            RefreshSelectedTimeWindowUsers();
        }

        private void TimeWindows_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateRepository<TimeWindow>(e);
        }

        /// <summary>
        /// Rows added to a grid are added to the repository, rows removed are deleted from it.
        /// </summary>
        private void UpdateRepository<T>(NotifyCollectionChangedEventArgs e) where T : class
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    _repository.Add(e.NewItems.Cast<T>().ToArray());
                    break;
                case NotifyCollectionChangedAction.Remove:
                    _repository.Delete(e.OldItems.Cast<T>().ToArray());
                    break;
            }
        }

        private void RefreshSelectedTimeWindowUsers()
        {
            TimeWindow window = _selectedTimeWindow;
            SelectedTimeWindowUsers = window == null || _users == null
                ? null
                : _users.Select(u => new ItemSelectionViewModel<User>(u, window.Users.Contains(u), item =>
                    {
                        if (item.IsSelected)
                            window.Users.Add(item.Item);
                        else
                            window.Users.Remove(item.Item);
                    })).ToArray();
        }
    }
}
