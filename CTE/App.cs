/*
 * Runs as a tray application that limits how long a Windows user without admin rights in the app
 * may stay logged on, storing used time as time marks and forcing logoff when the allowed time
 * reaches zero. Startup checks a per-user mutex, then sets up logging, folder access rules, a
 * hidden window hosting a session-change notifier, the database and the tray icon, and binds the
 * time monitor for limited users. Each monitor tick stores the running time mark and calls
 * CheckTime, which refreshes the tooltip, warns once as the limit nears, shortens the check
 * interval toward the next deadline and, at zero, starts a ten-second countdown to logoff. Marking
 * state and logoff state are fields shared by the icon, menu and monitor handlers, and a lock
 * guards marking transitions. Admin access from a limited session goes through a credentials
 * prompt and overrides the service's user name until the main window closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using System.ComponentModel.Composition.Hosting;
using CTE.ViewModels;
using CTE.Models;
using CTE.Models.Repositories;
using Peldenor.Core.Diagnostics;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using Peldenor.Core.Security;
using System.Windows.Interop;
using System.Windows.Threading;
using CTE.Views;
using Peldenor.Core.Runtime;
using Forms = System.Windows.Forms;
using System.ComponentModel.Composition;
using CTE.Models.Data;
using Peldenor.Core;
using Peldenor.Core.Views.WinForms.Controls;
using System.Windows.Automation;

namespace CTE
{
	public partial class App : Application
	{
		public const string AppLongName = "Computer Time Manager";
		public const string AppShortName = "CTM";
		public const string SupportMail = "support@timemanager.example";
		public const string PayPalDonateUrl = "https://www.paypal.com/cgi-bin/webscr?cmd=_s-xclick&hosted_button_id=YOUR_HOSTED_BUTTON_ID";
		private const string _guardianName = "Guardian";
		/// <summary>
		/// Floor for the monitor interval set in AdjustTimeCheckInterval, so checks are never
		/// scheduled closer than five seconds apart.
		/// </summary>
		private static readonly TimeSpan _minTimeBetweenTimeChecks = TimeSpan.FromSeconds(5);
		/// <summary>
		/// Checks are aimed this far ahead of the warning or logoff deadline, so a tick lands
		/// before the deadline instead of after it.
		/// </summary>
		private static readonly TimeSpan _actionTimeCheckMargin = TimeSpan.FromSeconds(2);
		/// <summary>
		/// Throttle for mouse-move tooltip updates, so GetEffectiveTimeRange runs at most once per
		/// five seconds from that path.
		/// </summary>
		private static readonly TimeSpan _minTimeBetweenIconTimeRefreshes = TimeSpan.FromSeconds(5);
		public static readonly Version Version;
		public static readonly string VersionText;
		public static readonly string AppDataFolder;
		public static readonly string UserDataFolder;
		public static readonly string DatabaseFolder;
		public static readonly string LogFolder;
		/// <summary>
		/// Held only when this process created the per-user mutex; OnExit releases it.
		/// </summary>
		private Mutex _processMutex;
		private string _guardianFile;
		private Process _guardianProcess;
		private Forms.NotifyIcon _notifyIcon;
		private Forms.ToolStripMenuItem _showWindowItem;
		private Forms.ToolStripMenuItem _exitItem;
		private Forms.ToolStripMenuItem _pauseItem;
		private Forms.ToolStripSeparator _adminItemsSeparator;
		/// <summary>
		/// Once set, AdjustTimeCheckInterval aims at the logoff deadline instead of the warning
		/// deadline, and CheckTime shows no further warning.
		/// </summary>
		private bool _hasWarnedUser;
		/// <summary>
		/// True only while the admin credentials prompt is open; the Manage item is disabled and
		/// its clicks ignored meanwhile.
		/// </summary>
		private bool _isPromptingForAdminUser;
		private TimeMarkingState _timeMarkingState;
		/// <summary>
		/// Any value other than None makes the context menu refuse to open and
		/// TimeMonitor_PropertyChanged ignore state changes.
		/// </summary>
		private LogoffState _logoffState;
		private DispatcherTimer _autoLogoffTimer;
		/// <summary>
		/// Built from this assembly; it fills the [Import] fields in the constructor and later each
		/// new MainViewModel.
		/// </summary>
		private readonly CompositionContainer _container;
		[Import]
		private IRepository _repository;
		[Import]
		private UserService _userService;
		[Import]
		private TimeMonitor _timeMonitor;
		[Import]
		private SettingService _settingService;
		[Import]
		private TipManager _tipManager;
		/// <summary>
		/// Set only while the main window is open; its Closed handler clears it, and error dialogs
		/// use it as their owner.
		/// </summary>
		private MainWindow _mainWindow;
		private DonateWindow _donateWindow;
		private User _user;
		/// <summary>
		/// Taken from Windows group membership, not from the app's user record; it decides whether
		/// InitFileSystem rewrites folder permissions.
		/// </summary>
		private bool _isUserWindowsAdmin;

		static App()
		{
			Version = Assembly.GetEntryAssembly().GetName().Version;
			VersionText = string.Format("{0}.{1}.{2}", Version.Major, Version.Minor, Version.Build);
			AppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LanneTra", AppShortName);
			UserDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), App.AppShortName);
			DatabaseFolder = Path.Combine(AppDataFolder, "Data");
			LogFolder = Path.Combine(UserDataFolder, "Logs");
		}

		/// <summary>
		/// Replace is called directly on text, so a null argument throws; %Year% takes the current
		/// year at each call.
		/// </summary>
		public static string ReplaceTokens(string text)
		{
			return text
				.Replace("%AppLongName%", AppLongName)
				.Replace("%AppShortName%", AppShortName)
				.Replace("%Year%", string.Format("{0:yyyy}", DateTime.Today))
				.Replace("%SupportMail%", SupportMail)
				.Replace("%Version%", VersionText);
		}

		protected bool IsMarkingTime
		{
			get { return _timeMarkingState == TimeMarkingState.Marking; }
		}

		/// <summary>
		/// Serialises marking transitions with the tick's mark update, so a tick cannot update a
		/// mark while another thread is opening or closing one.
		/// </summary>
		private readonly object _timeMarkLocker = new object();
		/// <summary>
		/// MinValue makes the first mouse move always query a fresh time range.
		/// </summary>
		private DateTime _nextIconTimeRefreshDeadline = DateTime.MinValue;
		/// <summary>
		/// Kept as the app's invisible top-level window; it hosts the session-change notifier.
		/// </summary>
		private readonly Window _hiddenWindow = new Window();

		/// <summary>
		/// Imports are satisfied here, so the services are ready before OnStartup uses them.
		/// </summary>
		public App()
		{
			_container = new CompositionContainer(
				new AssemblyCatalog(GetType().Assembly));
			_container.SatisfyImportsOnce(this);
		}

		protected override void OnStartup(StartupEventArgs e)
		{
			// Null keeps the app running; 2 means another instance already holds the per-user
			// mutex, 1 means startup threw.
			int? exitCode = null;
			ShutdownMode = ShutdownMode.OnExplicitShutdown; // Prevents exit before first window created.
			try
			{
				base.OnStartup(e);

				// Handle errors.
				AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
				// Both handlers are attached first, so a failure in any later startup step is
				// reported through HandleError.
				DispatcherUnhandledException += Current_DispatcherUnhandledException;

				// Find out if user is admin.
				WindowsIdentity identity = WindowsIdentity.GetCurrent();
				var principal = new WindowsPrincipal(identity);
				_isUserWindowsAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);

				// Ensure multiple-instance check passed. Check mutex in process.
				if (!CheckProcess())
				{
					exitCode = 2;
				}
				else
				{
					// Init logging.
					InitLogging();

					// Init file system (grant users access).
					InitFileSystem();

					// Init hidden window for session change monitoring.
					InitHiddenWindow();
					
					// Get user and init database.
					AppDomain.CurrentDomain.SetData("DataDirectory", DatabaseFolder);
					_user = _userService.GetCurrent();
					using (var context = new CteDbContext())
					{
						// Passing false runs database initialization only if it has not already
						// run in this AppDomain.
						context.Database.Initialize(false);
					}

					// Init UI.
					InitIcon();
					// Must follow InitIcon, because starting or stopping marking calls
					// RefreshIcon, which uses _notifyIcon and _user.
					InitStateBasedOnUser();
					ShowGreeting();

					// Finally prevent auto shutting down.
					_hiddenWindow.Show();
				}
			}
			catch (Exception error)
			{
				HandleError(error);
				exitCode = 1;
			}

			if (exitCode != null)
			{
				this.Shutdown((int)exitCode);
			}
		}

		/// <summary>
		/// Each cleanup block swallows its own exceptions, so a failure while stopping the monitor
		/// or closing the log still lets the tray icon be removed.
		/// </summary>
		protected override void OnExit(ExitEventArgs e)
		{
			try
			{
				if (_timeMonitor != null)
				{
					_timeMonitor.Stop();
				}

				if (Tracer.IsOpen)
				{
					Tracer.WriteInfo("--- App exiting.");
					Tracer.Close();
				}

				if (_processMutex != null)
				{
					// Only reached when CheckProcess created, and so owns, the mutex; otherwise
					// the field is null.
					_processMutex.ReleaseMutex();
					_processMutex.Dispose();
					_processMutex = null;
				}
			}
			catch
			{
			}

			try
			{
				if (_notifyIcon != null)
				{
					// Hidden before disposal so the icon does not linger in the notification area.
					_notifyIcon.Visible = false;
					_notifyIcon.Dispose();
				}
			}
			catch
			{ 
			}

			base.OnExit(e);
		}

		/// <summary>
		/// Logoff or shutdown is cancelled when the open main window has an edit that cannot be
		/// committed, or when CheckForChanges returns true; in either case the model's Close is
		/// called.
		/// </summary>
		protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
		{
			if (_mainWindow != null)
			{
				var model = (MainViewModel)_mainWindow.DataContext;
				if (!_mainWindow.CommitEdit())
				{
					e.Cancel = true;
				}
				else if (model.CheckForChanges())
				{
					e.Cancel = true;
				}

				if (e.Cancel)
				{
					model.Close();
				}
			}

			base.OnSessionEnding(e);
		}

		/// <summary>
		/// Permissions are rewritten when the user is a Windows admin or the shared folder does not
		/// exist yet; a limited user with an existing folder leaves it untouched. Administrators
		/// get full control, and Users get read, write and append of data and attributes but no
		/// delete or permission change, both inherited by subfolders and files.
		/// </summary>
		private void InitFileSystem()
		{
			bool appDataAlreadyExists = Directory.Exists(AppDataFolder);

			if (_isUserWindowsAdmin || !appDataAlreadyExists)
			{
				var sec = new DirectorySecurity();
				var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
				sec.AddAccessRule(new FileSystemAccessRule(admins, FileSystemRights.FullControl,
						InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
						PropagationFlags.None, AccessControlType.Allow));

				// See: http://support.microsoft.com/kb/319399
				// See rights: http://msdn.microsoft.com/en-us/library/system.security.principal.windowsbuiltinrole.aspx
				var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
				sec.AddAccessRule(new FileSystemAccessRule(users,
						FileSystemRights.ReadData | FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes | FileSystemRights.ReadPermissions,
						InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
						PropagationFlags.None, AccessControlType.Allow));

				// Blocks inheritance from the parent and drops the inherited rules, so only the
				// two rules above apply.
				sec.SetAccessRuleProtection(true, false);
				sec.SetGroup(admins);
				if (!appDataAlreadyExists)
				{
					Directory.CreateDirectory(AppDataFolder, sec);
				}
				else
				{
					Directory.SetAccessControl(AppDataFolder, sec);
				}
				// Created inside the protected folder, so it inherits both rules through the
				// inheritance flags.
				Directory.CreateDirectory(DatabaseFolder);
			}

			// The per-user log folder is created on every start, whatever the user's rights.
			Directory.CreateDirectory(LogFolder);
		}

		/// <summary>
		/// The mutex name carries the Windows user name, so one instance per user name is allowed.
		/// It is requested as initially owned, which only holds when it was newly created;
		/// otherwise the handle is disposed so OnExit never releases a mutex it does not own.
		/// </summary>
		private bool CheckProcess()
		{
			bool createdNew;
			_processMutex = new Mutex(true, "CTM_" + Environment.UserName, out createdNew);
			if (!createdNew)
			{
				_processMutex.Dispose();
				_processMutex = null;
			}
			return createdNew;
		}

		/// <summary>
		/// Probes the guardian mutex: if this call could create it, no guardian holds it, so it is
		/// released at once and StartGuardian launches a new one. Otherwise a running Guardian
		/// process whose executable path matches the one next to this app is looked up; if none
		/// matches, the field stays null and a new guardian is started too.
		/// </summary>
		private void InitGuardian()
		{
			_guardianFile = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location),
				"Guardian.exe");

			bool owned;
			using (var mutex = new Mutex(true, "CTM_Guardian_" + Environment.UserName, out owned))
			{
				if (owned)
				{
					mutex.ReleaseMutex();
				}
			}
			if (!owned)
			{
				_guardianProcess = Process.GetProcessesByName(_guardianName)
					.FirstOrDefault(p => p.MainModule.FileName.Equals(_guardianFile, StringComparison.OrdinalIgnoreCase));
			}

			StartGuardian(_guardianProcess);
		}

		/// <summary>
		/// With no process given, any old handle is disposed and the guardian is started with "-r".
		/// Raising events must be enabled, or Exited never fires and the guardian would not be
		/// restarted.
		/// </summary>
		private void StartGuardian(Process process = null)
		{
			if (process == null)
			{
				if (_guardianProcess != null)
				{
					_guardianProcess.Dispose();
				}
				_guardianProcess = Process.Start(_guardianFile, "-r");
			}
			_guardianProcess.EnableRaisingEvents = true;
			_guardianProcess.Exited += _guardianProcess_Exited;
		}

		/// <summary>
		/// Restarts the guardian unless the stop marker file exists or a forced logoff is under way
		/// or already requested.
		/// </summary>
		private void _guardianProcess_Exited(object sender, EventArgs e)
		{
			if (!File.Exists(@"C:\CTMStop")
				&& _logoffState != LogoffState.ActiveForcing
				&& _logoffState != LogoffState.ActiveForced)
			{
				StartGuardian();
			}
		}

		/// <summary>
		/// Handlers are removed first so repeated calls, on unlock or around admin access, never
		/// subscribe twice; removing a handler that is not attached does nothing. For admin or new
		/// users the monitor is stopped and the handlers stay detached, so no time is marked and no
		/// logoff is forced.
		/// </summary>
		private void InitStateBasedOnUser()
		{
			// Clean up last bindings.
			_timeMonitor.PropertyChanged -= TimeMonitor_PropertyChanged;
			_timeMonitor.Tick -= TimeMonitor_Tick;

			// Get user.
			_user = _userService.GetCurrent();

			// Stop limitations and time marking if user is admin or new.
			if (_user.IsAdmin || _user.IsNew)
			{
				_timeMonitor.Stop();
				return;
			}

			// Bind time monitor.
			_timeMonitor.PropertyChanged += TimeMonitor_PropertyChanged;
			_timeMonitor.Tick += TimeMonitor_Tick;
			_timeMonitor.Start();
		}
		
		/// <summary>
		/// Zero-size, borderless, transparent and kept out of the taskbar, so the window never
		/// shows while still hosting the WinForms notifier.
		/// </summary>
		private void InitHiddenWindow()
		{
			_hiddenWindow.Title = App.AppShortName;
			_hiddenWindow.Width = _hiddenWindow.Height = 0;
			_hiddenWindow.WindowStyle = WindowStyle.None;
			_hiddenWindow.ResizeMode = ResizeMode.NoResize;
			_hiddenWindow.Background = System.Windows.Media.Brushes.Transparent;
			_hiddenWindow.AllowsTransparency = true;
			_hiddenWindow.ShowInTaskbar = false;

			var notifier = new SessionChangeNotifier();
			notifier.SessionSuspended += notifier_SessionLocked;
			notifier.SessionResumed += notifier_SessionUnlocked;

			// Set the notifier as the content of the hidden window.
			var host = new Forms.Integration.WindowsFormsHost { Child = notifier };
			_hiddenWindow.Content = host;
		}

		/// <summary>
		/// Stopping the monitor ends marking through TimeMonitor_PropertyChanged when the monitor
		/// reports Stopped. The main window is closed only when CheckForChanges reports nothing
		/// pending after committing the current edit.
		/// </summary>
		private void notifier_SessionLocked(object sender, EventArgs e)
		{
			Tracer.WriteInfo("Session suspended.");

			_timeMonitor.Stop();

			// Save changes and close windows.
			if (_mainWindow != null)
			{
				var model = (MainViewModel)_mainWindow.DataContext;
				_mainWindow.CommitEdit();
				if (!model.CheckForChanges())
				{
					model.Close();
				}
			}
		}

		/// <summary>
		/// Re-reads the current user and restarts monitoring, which resumes marking unless the
		/// session was paused.
		/// </summary>
		private void notifier_SessionUnlocked(object sender, EventArgs e)
		{
			Tracer.WriteInfo("Session resumed.");

			InitStateBasedOnUser();
		}

		private void InitLogging()
		{
			var traceLogFile = Path.Combine(LogFolder, "CTM.log");
			var swTraceLog = new System.Diagnostics.TraceSwitch("TraceLog", "Trace log", "Info");
			Tracer.Open(traceLogFile, true, swTraceLog);

			Tracer.WriteInfo("--- App started.");
		}

		/// <summary>
		/// Between refresh deadlines range stays null, so RefreshIcon updates the icon image but
		/// keeps the last tooltip text.
		/// </summary>
		private void _notifyIcon_MouseMove(object sender, Forms.MouseEventArgs e)
		{
			TimeRange range = null;
			if (DateTime.Now > _nextIconTimeRefreshDeadline)
			{
				range = _userService.GetEffectiveTimeRange(_user, IsMarkingTime); // We're just interested in the info it yields.
				_nextIconTimeRefreshDeadline = DateTime.Now.Add(_minTimeBetweenIconTimeRefreshes);
			}
			RefreshIcon(range);
		}

		private void ShowWindowItem_Click(object sender, EventArgs e)
		{
			if (_isPromptingForAdminUser)
			{
				// If this event handler was invoked before the prompt box was shown,
				// the user locked us out of admin window access... so we ignore.
				return; 
			}

			ShowMainWindowIfAllowed();
		}

		private void ExitItem_Click(object sender, EventArgs e)
		{
		}
		
		/// <summary>
		/// Only app admins open the window by double-click; others go through the Manage item and
		/// its credentials prompt.
		/// </summary>
		private void _notifyIcon_DoubleClick(object sender, EventArgs e)
		{
			if (_user.IsAdmin)
			{
				ShowMainWindow();
			}
		}

		/// <summary>
		/// Pausing closes the running mark first; the overlay's Resume action calls
		/// StartMarkingTime, which opens a new mark.
		/// </summary>
		private void PauseItem_Click(object sender, EventArgs e)
		{
			PauseMarkingTime();

			OverlayWindow.Show("Your session is paused.", "Resume", IsMarkingTime, null, StartMarkingTime);
		}

		/// <summary>
		/// The menu is cancelled during any logoff state. Exit is always hidden and Pause only
		/// shows while a limited user is marking. Separators are then re-evaluated: Pause,
		/// separator, Manage keeps the separator at index 1, while with Pause hidden the separator
		/// sits at index 0 and is hidden, leaving only Manage.
		/// </summary>
		private void _notifyIcon_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
		{
			if (_logoffState != LogoffState.None)
			{
				e.Cancel = true;
				return;
			}

			_exitItem.Available = false;
			_showWindowItem.Enabled = !_isPromptingForAdminUser;
			_pauseItem.Available = !_user.IsAdmin && IsMarkingTime;
			// A separator hidden at the last opening is offered again; the loop below decides anew.
			_adminItemsSeparator.Available = true;
			// A snapshot of visible items only, so neighbour checks compare items the user will
			// actually see.
			var items = _notifyIcon.ContextMenuStrip.Items.Cast<Forms.ToolStripItem>().Where(i => i.Available).ToList();
			if (!items.Any())
			{
				e.Cancel = true;
				return;
			}

			for (int i = 0; i < items.Count; i++)
			{
				var item = items[i];
				if (item is Forms.ToolStripSeparator)
				{
					item.Available =
						i != 0 &&
						i != items.Count - 1 &&
						!(items[i - 1] is Forms.ToolStripSeparator) &&
						!(items[i + 1] is Forms.ToolStripSeparator);
				}
			}
		}

		/// <summary>
		/// On Started, marking resumes only if not paused and time remains; CheckTime may instead
		/// start auto logoff. On Stopped, a pause is kept, so pause, lock and unlock leaves marking
		/// paused.
		/// </summary>
		private void TimeMonitor_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (_logoffState == LogoffState.None && e.PropertyName == "State")
			{
				switch (_timeMonitor.State)
				{
					case TimeMonitorState.Started:
						if (_timeMarkingState != TimeMarkingState.Paused && CheckTime().AllowedTime != TimeSpan.Zero)
						{
							StartMarkingTime();
						}
						break;
					case TimeMonitorState.Stopped:
						if (_timeMarkingState != TimeMarkingState.Paused)
						{
							StopMarkingTime();
						}
						break;
					default:
						break;
				}

				RefreshIcon();
			}
		}

		/// <summary>
		/// The mark is updated under the lock so it cannot interleave with a transition writing the
		/// same mark; CheckTime runs outside the lock.
		/// </summary>
		private void TimeMonitor_Tick(object sender, EventArgs e)
		{
			// Add marked time to database.
			lock (_timeMarkLocker)
			{
				if (IsMarkingTime)
				{
					_userService.UpdateTimeMark(_user);
				}
			}

			CheckTime();
		}

		private void StartMarkingTime()
		{
			SetTimeMarkingState(TimeMarkingState.Marking);
		}

		private void PauseMarkingTime()
		{
			SetTimeMarkingState(TimeMarkingState.Paused);
		}

		private void StopMarkingTime()
		{
			SetTimeMarkingState(TimeMarkingState.NotMarking);
		}

		/// <summary>
		/// The outer test skips the lock when nothing changes; the inner test repeats it because
		/// another thread may have switched the state while this one waited.
		/// </summary>
		private void SetTimeMarkingState(TimeMarkingState state)
		{
			if (_timeMarkingState != state)
			{
				lock (_timeMarkLocker)
				{
					if(_timeMarkingState != state)
					{
						switch (state)
						{
							case TimeMarkingState.NotMarking:
								// Store last time mark if needed.
								if (_timeMarkingState == TimeMarkingState.Marking)
								{
									// Closes out the running mark before leaving Marking; from
									// Paused there is no open mark to update.
									_userService.UpdateTimeMark(_user);
								}
								Tracer.WriteInfo("Stopped time marking.");
								break;
							case TimeMarkingState.Paused:
								// Store last time mark if needed.
								if (_timeMarkingState == TimeMarkingState.Marking)
								{
									_userService.UpdateTimeMark(_user);
								}
								Tracer.WriteInfo("Paused time marking.");
								break;
							case TimeMarkingState.Marking: // Start new time mark.
								// Each entry into Marking adds a new mark, so resuming after a
								// pause starts a fresh mark instead of extending the old one.
								_userService.AddTimeMark(_user);
								Tracer.WriteInfo("Started time marking.");
								break;
							default:
								throw new InvalidEnumArgumentException("state", (int)state, typeof(TimeMarkingState));
						}
						// Assigned only after the service call, so if that call throws the state
						// stays as it was.
						_timeMarkingState = state;
						RefreshIcon();
					}
				}
			}
		}

		/// <summary>
		/// Zero allowed time starts auto logoff and skips the warning and interval steps. The 30
		/// seconds added shift the warning point: with a 5-minute setting, 4:40 left becomes 5:10
		/// and no warning shows, while 4:25 left becomes 4:55 and the warning shows.
		/// </summary>
		private TimeRange CheckTime()
		{
			TimeRange range = _userService.GetEffectiveTimeRange(_user, IsMarkingTime);
			RefreshIcon(range);
			if (range.AllowedTime == TimeSpan.Zero)
			{
				StartAutoLogoff();
				return range;
			}

			if (!_hasWarnedUser)
			{
				var timeLeft = range.AllowedTime;
				timeLeft = timeLeft.Add(TimeSpan.FromSeconds(30));
				if (timeLeft.TotalMinutes <= _settingService.TimeWarningMinutes)
				{
					// Blocks the calling thread for four seconds before the overlay appears.
					Thread.Sleep(4000); // Give users time to read notifier tooltip.
					_hasWarnedUser = true;
					OverlayWindow.Show(
						GetTimeLeftWarningMessage(range),
						"OK",
						IsMarkingTime,
						() =>
						{
							// The overlay can recompute its message from a fresh range, so the
							// minutes shown stay current while it is open.
							var updRange = _userService.GetEffectiveTimeRange(_user, IsMarkingTime);
							return GetTimeLeftWarningMessage(updRange);
						},
						null);
				}
			}

			AdjustTimeCheckInterval(range);

			return range;
		}

		/// <summary>
		/// Before the warning the target is the warning point, afterwards the logoff time. The
		/// chain caps the interval at that time less the 2-second margin and at the default, then
		/// floors it at 5 seconds: with a 60-second default, not yet warned, 6 minutes allowed and
		/// a 5-minute setting, the target is 1 minute and the interval becomes 58 seconds. A target
		/// already past gives the 5-second floor.
		/// </summary>
		private void AdjustTimeCheckInterval(TimeRange range)
		{
			var timeLeft = _hasWarnedUser
				? range.AllowedTime
				: range.AllowedTime - TimeSpan.FromMinutes(_settingService.TimeWarningMinutes);

			// Set interval and be at least max _actionTimeCheckMargin before deadline.
			_timeMonitor.Interval = _timeMonitor.Interval
				.Min(timeLeft - _actionTimeCheckMargin)
				.Min(_timeMonitor.DefaultInterval)
				.Max(_minTimeBetweenTimeChecks);
		}

		/// <summary>
		/// Rounded half away from zero: 1.5 minutes gives "about 2 minutes", 1.2 gives "about 1
		/// minute", and 0.4 rounds to 0 and gives "less than 1 minute".
		/// </summary>
		private string GetTimeLeftWarningMessage(TimeRange range)
		{
			int timeLeft = (int)Math.Round(range.AllowedTime.TotalMinutes, MidpointRounding.AwayFromZero);
			string timeLeftText = timeLeft >= 1
				? string.Format("about {0} minute{1}", timeLeft, timeLeft == 1 ? string.Empty : "s")
				: "less than 1 minute";

			return string.Format("You have {0} before automatic logoff.", timeLeftText);
		}

		/// <summary>
		/// The interval goes back to its default first. Only from None or Passive is the overlay
		/// shown, the state moved to ActiveForcing and the 10-second countdown started, so later
		/// ticks at zero do not start a second countdown.
		/// </summary>
		private void StartAutoLogoff()
		{
			_timeMonitor.Interval = _timeMonitor.DefaultInterval;
			// Ignore if already in logoff state (also prevents conflicts between multiple trigger sources).
			if (_logoffState == LogoffState.None || _logoffState == LogoffState.Passive)
			{
				OverlayWindow.Show("Your time has expired, or you are not allowed to login at this time. You will now be logged off.",
					null, false, null, null);

				_logoffState = LogoffState.ActiveForcing;
				_autoLogoffTimer = new DispatcherTimer(
					TimeSpan.FromSeconds(10),
					DispatcherPriority.Normal, 
					HandleAutoLogoff,
					this.Dispatcher);
				_autoLogoffTimer.Start();
			}
		}
		
		/// <summary>
		/// Stopped first so the countdown fires only once.
		/// </summary>
		private void HandleAutoLogoff(object sender, EventArgs e)
		{
			_autoLogoffTimer.Stop();
			AutoLogoff();
		}

		/// <summary>
		/// Time is checked again after the countdown, so logoff only happens if the allowed time is
		/// still zero. In Passive the countdown is restarted instead of logging off.
		/// </summary>
		private void AutoLogoff()
		{
			// Check if auto logoff is needed.
			bool needsLogoff = false;

			// If all time limits are over, prepare for logoff.
			if (_userService.GetEffectiveTimeRange(_user, IsMarkingTime).AllowedTime == TimeSpan.Zero)
			{
				if (_logoffState == LogoffState.Passive)
				{
					// User might have been logged in again very shortly after being forced on logoff;
					// restart monitoring.
					StartAutoLogoff();
				}
				else
				{
					// Do checks again when logoff failed.
					_timeMonitor.Interval = TimeSpan.FromMinutes(1); // Might have failed for some reason. In any case, restart monitoring.
					needsLogoff = true;
				}
			}

			// Auto logoff.
			if (needsLogoff)
			{
				// Forcing is requested only from ActiveForcing; moving to ActiveForced then keeps
				// the guardian from being restarted and makes later StartAutoLogoff calls do
				// nothing.
				new SystemManager().LogOff(_logoffState == LogoffState.ActiveForcing);
				if (_logoffState == LogoffState.ActiveForcing)
				{
					_logoffState = LogoffState.ActiveForced;
				}
			}
		}

		private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			HandleError((Exception)e.ExceptionObject); 
		}

		private void Current_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			HandleError(e.Exception);
			// Marked handled so the dispatcher keeps running after the error dialog.
			e.Handled = true;
		}

		public void HandleError(Exception error)
		{
			if (error == null)
			{
				throw new ArgumentNullException("error");
			}
			HandleError(null, error);
		}

		/// <summary>
		/// When the log write succeeds only the short message goes into the dialog, with full
		/// details in the log; otherwise the full exception text is shown. The dialog is modal and
		/// owned by the main window when one is open.
		/// </summary>
		public void HandleError(string message, Exception error)
		{
			if(string.IsNullOrWhiteSpace(message))
			{
				message = CTE.Properties.Resources.DefaultErrorIntroText;
			}

			// Store error in log if possible.
			string logMsg = null;
			if (Tracer.IsOpen)
			{
				try
				{
					Tracer.WriteUnhandled(error);
					logMsg = error.Message;
				}
				catch
				{
				}
			}
			if (logMsg == null)
			{
				logMsg = error.ToString();
			}

			// Show error dialog.
			var messageViewModel = new MessageViewModel("Error", 
				string.Format(CTE.Properties.Resources.ErrorMessageFormat, message, App.SupportMail, App.AppShortName, logMsg),
				"Error32ImageSource", false);
			new MessageWindow(messageViewModel, _mainWindow).ShowDialog();
		}

		/// <summary>
		/// Menu order matters to the separator logic in the Opening handler. _user must already be
		/// set, because RefreshIcon reads it.
		/// </summary>
		private void InitIcon()
		{
			_notifyIcon = new Forms.NotifyIcon
			{
				ContextMenuStrip = new Forms.ContextMenuStrip(),
				Visible = true
			};

			_notifyIcon.ContextMenuStrip.Items.AddRange(new Forms.ToolStripItem[] {
				_pauseItem = new Forms.ToolStripMenuItem("Pause", null, PauseItem_Click),
				_adminItemsSeparator = new Forms.ToolStripSeparator(),
				_showWindowItem = new Forms.ToolStripMenuItem("Manage...", null, ShowWindowItem_Click),
				_exitItem = new Forms.ToolStripMenuItem("Exit", null, ExitItem_Click) });

			_notifyIcon.Text = AppShortName;
			_notifyIcon.MouseMove += _notifyIcon_MouseMove;
			_notifyIcon.DoubleClick += _notifyIcon_DoubleClick;
			_notifyIcon.ContextMenuStrip.Opening += _notifyIcon_ContextMenuStrip_Opening;

			RefreshIcon();
		}

		/// <summary>
		/// Admin users and new users or unlimited ranges get the stop icon and a plain name.
		/// Otherwise the icon follows monitor and marking state, and tooltip text is rebuilt only
		/// when a range is given. Seconds are dropped: 1:05:40 left shows "1h 5m", 2:00:30 shows
		/// "2h", 45 seconds shows "Less than 1 minute", and 24 hours or more shows "24+h" with no
		/// logoff line.
		/// </summary>
		private void RefreshIcon(TimeRange range = null)
		{
			if (_user.IsAdmin)
			{
				_notifyIcon.Icon = CTE.Properties.Resources.TimerStop;
				_notifyIcon.Text = string.Format("{0} (admin)", AppShortName);
				return;
			}
			if (_user.IsNew || range == TimeRange.Unlimited)
			{
				_notifyIcon.Icon = CTE.Properties.Resources.TimerStop;
				_notifyIcon.Text = AppShortName;
				return;
			}
			if (_timeMonitor.State == TimeMonitorState.Stopped)
			{
				_notifyIcon.Icon = CTE.Properties.Resources.TimerStop;
			}
			else if (!IsMarkingTime)
			{
				_notifyIcon.Icon = CTE.Properties.Resources.TimerPause;
			}
			else
			{
				_notifyIcon.Icon = CTE.Properties.Resources.TimerStart;
			}

			if (range != null)
			{
				TimeSpan left = range.AllowedTime;
				string timeLeftText;
				string logoffTimeLine = null;
				if (left == TimeSpan.Zero)
				{
					logoffTimeLine = "\nLogoff time: Now";
					timeLeftText = "None";
				}
				else if (left < TimeSpan.FromMinutes(1))
				{
					logoffTimeLine = "\nLogoff time: " + range.EndTime.ToString("t");
					timeLeftText = "Less than 1 minute";
				}
				else if (left >= TimeSpan.FromHours(24))
				{
					logoffTimeLine = string.Empty;
					timeLeftText = "24+h";
				}
				else
				{
					logoffTimeLine = "\nLogoff time: " + range.EndTime.ToString("t");
					timeLeftText = string.Format("{0} {1}",
						left.Hours == 0 ? string.Empty : left.Hours + "h",
						left.Minutes == 0 ? string.Empty : left.Minutes + "m")
						.Trim();
				}

				_notifyIcon.Text = string.Format("{0}{1}\nTime left: {2}", AppShortName, logoffTimeLine, timeLeftText);
			}
		}

		/// <summary>
		/// Only admins get a greeting: a balloon when the tip manager reports the intro was shown,
		/// and the main window opened for as long as the closed-window tip flag is still set.
		/// </summary>
		private void ShowGreeting()
		{
			if (_user.IsAdmin)
			{
				if (_tipManager.ShowIfNeeded(_user, UserFlags.ShowAdminIntro, "Introduction", null))
				{
					string text = "This icon will appear for all users. You can right-click it for options.";
					_notifyIcon.ShowBalloonTip(10000, App.AppShortName, text, Forms.ToolTipIcon.Info);
				}

				if(_user.IsFlagSet(UserFlags.ShowAdminWindowClosedTip))
				{
					ShowMainWindow();
				}
			}
		}

		/// <summary>
		/// For a limited user, marking is paused, the service's user name is overridden with the
		/// admin's, and InitStateBasedOnUser then sees an admin and stops the monitor before the
		/// window opens. On close the override is cleared and StartMarkingTime opens a new mark
		/// before monitoring resumes. This Closed handler is added after ShowMainWindow's own, so
		/// that one still sees the override and skips the admin tip. On failure the same reset runs
		/// before the error is shown.
		/// </summary>
		private void ShowMainWindowIfAllowed()
		{
			if(_mainWindow != null)
			{
				_mainWindow.Activate();
			}
			else if (_user.IsAdmin)
			{
				ShowMainWindow();
			}
			else
			{
				string adminName = PromptForAdminUser();
				if (!string.IsNullOrEmpty(adminName))
				{
					try
					{
						PauseMarkingTime();
						_userService.OverrideUserName = adminName;
						InitStateBasedOnUser();
						ShowMainWindow();
						if (_mainWindow != null)
						{
							_mainWindow.Closed += (sender, e) =>
							{
								// Switch back to the current user and resume time marking.
								_userService.OverrideUserName = null;
								_user = _userService.GetCurrent();
								StartMarkingTime();
								InitStateBasedOnUser();
							};
						}
					}
					catch (Exception error)
					{
						_userService.OverrideUserName = null; // Reset to prevent nasty repeat.
						InitStateBasedOnUser();
						StartMarkingTime();
						HandleError(error);
					}
				}
				// else, user windows admin mode disabled/cancelled
			}
		}

		/// <summary>
		/// Credentials are never saved, up to four tries are allowed, each is checked by
		/// ValidateAdminCredentials, and the entered name is returned on success or null on cancel
		/// or when tries run out.
		/// </summary>
		private string PromptForAdminUser()
		{
			_isPromptingForAdminUser = true;
			try
			{
				using (var provider = new CredentialsProvider(AppShortName, "CTM Administrator Access", "Enter administrator user name and password.", null))
				{
					provider.Persist = provider.IsSaveChecked = provider.IsSaveDisplayed = false;
					provider.MaxTryCount = 4;
					if (provider.GetCredentials(null, ValidateAdminCredentials))
					{
						return provider.UserName;
					}
				}
				return null;
			}
			finally
			{
				_isPromptingForAdminUser = false;
			}
		}

		/// <summary>
		/// The name must belong to an app admin, and a Windows logon with the password must succeed
		/// through impersonation, which is undone at once by disposal. An unknown name makes the
		/// first lookup throw, which is logged as a denial. The record is read again afterwards and
		/// must still exist and be admin.
		/// </summary>
		private bool ValidateAdminCredentials(string name, string password, ref string message)
		{
			bool success = false;
			Impersonator impersonator = null;
			try
			{
				// User must be valid admin (at least at some time).	
				if (_userService.Get(name).IsAdmin)
				{
					// Try impersonation for windows admin rights.
					impersonator = new Impersonator(name, password);
					impersonator.Impersonate();
					success = true;
				}
			}
			catch (Exception error)
			{
				Tracer.WriteInfo("User {0} admin access was denied (tried user name {1}). Details: {2}", _user.Name, name, error);
			}
			finally
			{
				if (impersonator != null)
				{
					impersonator.Dispose();
					impersonator = null;
				}
			}

			// Impersonation must have been successful, and now user must be valid admin also with, or after, impersonation.
			if (success)
			{
				var user = _userService.Get(name);
				success = user != null && user.IsAdmin;
			}
			
			return success;
		}

		/// <summary>
		/// The view model gets its imports and starts loading before the window exists. On
		/// activation, focus moves to the first owned window, so a dialog is not left behind its
		/// owner.
		/// </summary>
		private void ShowMainWindow()
		{
			if(_mainWindow == null)
			{
				var viewModel = new MainViewModel();
				_container.SatisfyImportsOnce(viewModel);
				viewModel.LoadDataAsync();

				_mainWindow = new MainWindow();
				_mainWindow.DataContext = viewModel;
				_mainWindow.Activated += (sender, e) =>
				{
					var owned = ((Window)sender).OwnedWindows.Cast<Window>().FirstOrDefault();
					if(owned != null)
					{
						owned.Activate();
					}
				};
				_mainWindow.Closed += (sender, e) =>
				{
					// Cleared first so a later call builds a new window. Without an override the
					// user is reloaded, and the closed-window tip is shown once, its flag cleared
					// and saved.
					_mainWindow = null;
					if(_userService.OverrideUserName == null)
					{
						// Reset user so flag changes propagate.
						_user = _userService.GetCurrent();

						if (_user.IsAdmin && _user.IsFlagSet(UserFlags.ShowAdminWindowClosedTip))
						{
							string text = "You can re-open the Admin window by double-clicking this icon, or right-click it for options.";
							_notifyIcon.ShowBalloonTip(10000, App.AppShortName, text, Forms.ToolTipIcon.Info);

							// Only tell user once (in case he doesn't know the gestures).
							_user.SetFlag(UserFlags.ShowAdminWindowClosedTip, false);
							_repository.SaveChanges();
						}
					}
				};
				_mainWindow.Show();
			}
			_mainWindow.Activate();
		}

		/// <summary>
		/// With the main window open the dialog is modal and owned by it; otherwise it is modeless
		/// and kept in _donateWindow, so a second call only activates it until it closes.
		/// </summary>
		public void ShowDonateDialog()
		{
			if (_donateWindow == null)
			{
				var viewModel = new DonateViewModel();
				var view = new DonateWindow();
				view.DataContext = viewModel;

				view.Owner = _mainWindow;
				if (view.Owner != null)
				{
					view.Owner.Activate();
					view.ShowDialog();
				}
				else
				{
					view.Closed += (sender, e) =>
					{
						_donateWindow = null;
					};
					_donateWindow = view;
					view.Show();
					view.Activate();
				}
			}
			else
			{
				_donateWindow.Activate();
			}
		}

		/// <summary>
		/// ActiveForcing starts with the expiry overlay and countdown; ActiveForced follows a
		/// forced logoff request. Passive lets StartAutoLogoff and AutoLogoff start a new
		/// countdown.
		/// </summary>
		private enum LogoffState
		{
			None = 0,
			Passive = 1,
			ActiveForcing = 2,
			ActiveForced = 3
		}

		/// <summary>
		/// Paused differs from NotMarking in that monitor starts and stops do not change it; only
		/// Resume or admin access returns to Marking.
		/// </summary>
		private enum TimeMarkingState
		{
			NotMarking = 0,
			Marking = 1,
			Paused = 2
		}
	}
}
