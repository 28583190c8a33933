/*
 * Keeps a fixed list of programs from the service's own folder running in active sessions that are
 * not owned by SYSTEM, and restarts them when they exit. A one-shot timer five seconds after start
 * and session-change events both lead into StartWatchingProcesses, which finds or launches each
 * program and subscribes to its Exited event. Process_Exited then hands the entry to
 * RestartProcess. Restarts that fail, or that follow repeated exits within 300 ms, are flagged for
 * delay and retried by a single re-arming 30-second timer in HandleRestartCheck. All tracking
 * state lives in _processInfos and is read or changed under a lock on it, and the timer lock is
 * only taken while that lock is held.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Diagnostics;
using System.Threading;
using Peldenor.Core.Runtime;

namespace Service {
    public class Service : ServiceBase {
        /// <summary>
        /// Each name is combined with _folder, and an entry counts as already tracked when its
        /// session and full path match, compared case-insensitively.
        /// </summary>
        private static readonly string[] _programNames = {
            "CTM.exe"
        };

        /// <summary>
        /// Wait between OnStart and the first check for an active session.
        /// </summary>
        private static readonly TimeSpan _startWatchingDelay = TimeSpan.FromSeconds(5);
        /// <summary>
        /// The restart timer is one-shot with this due time and is re-armed by hand after each pass
        /// that still has delayed entries.
        /// </summary>
        private static readonly TimeSpan _restartCheckTimerInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// At a timer pass, a delayed entry is restarted only if its last start try is more than
        /// this long ago, or lies in the future after a clock change.
        /// </summary>
        private static readonly TimeSpan _minDelayedRestartTime = TimeSpan.FromSeconds(1);
        /// <summary>
        /// This many fast exits in a row switch to delayed restarts.
        /// </summary>
        private const int _maxExitFastCount = 2;

        private readonly SystemManager _systemManager = new SystemManager();
        /// <summary>
        /// Keyed by session id, see ProcessInfoCollection.
        /// </summary>
        private readonly ProcessInfoCollection _processInfos = new ProcessInfoCollection();
        private readonly string _folder;
        private Timer _startupTimer;
        private readonly Timer _restartCheckTimer;
        private readonly object _restartCheckTimerLocker = new object();
        /// <summary>
        /// Read without the lock as a fast path, then checked again inside _restartCheckTimerLocker
        /// before the timer is changed.
        /// </summary>
        private bool _isRestartTimerActive;
        private IContainer components;

        public Service()
                : base() {
            InitializeComponent();
            // Programs are looked up next to the entry assembly, not in the working directory.
            _folder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            // Created disarmed; only StartRestartCheckTimer and HandleRestartCheck give it a due
            // time.
            _restartCheckTimer = new Timer(HandleRestartCheck, null, Timeout.Infinite, Timeout.Infinite);
        }

        protected override void OnStart(string[] args) {
            base.OnStart(args);
            // One-shot, so OnStart returns at once and the session check runs later on a timer
            // thread.
            _startupTimer = new Timer(HandleStartWatching, null, (int)_startWatchingDelay.TotalMilliseconds, Timeout.Infinite);
        }

        /// <summary>
        /// Picks up a session that is already active when the service starts, without waiting for a
        /// session-change event. It disposes its own timer first, so it runs once. Any exception is
        /// only logged.
        /// </summary>
        private void HandleStartWatching(object state) {
            try {
                _startupTimer.Dispose();
                _startupTimer = null;
                int sessionId = _systemManager.GetActiveSessionId();
                SystemManager.SessionConnectionState? sessionState = GetSessionState(sessionId);
                if ((sessionState == SystemManager.SessionConnectionState.WTSActive) && IsUserSession(sessionId)) {
                    lock (_processInfos) {
                        // Checked under the lock so that a session already handled by a logon
                        // event is not started a second time.
                        if (!_processInfos.Any(i => i.SessionId == sessionId)) {
                            StartWatchingProcesses(sessionId);
                        }
                    }
                }
            } catch (Exception ex) {
                HandleError(ex);
            }
        }

        protected override void OnSessionChange(SessionChangeDescription desc) {
            base.OnSessionChange(desc);
            SystemManager.SessionConnectionState? state = GetSessionState(desc.SessionId);
            EventLog.WriteEntry($"Session changed. Session ID={desc.SessionId}, reason={desc.Reason}, state={(state.HasValue ? state.ToString() : "(unknown)")}.", EventLogEntryType.Information);
            // Reasons not listed here, such as disconnect or lock, leave tracked entries as they
            // are.
            switch (desc.Reason) {
                case SessionChangeReason.ConsoleConnect:
                case SessionChangeReason.SessionLogon:
                    if ((state == SystemManager.SessionConnectionState.WTSActive) && IsUserSession(desc.SessionId)) {
                        StartWatchingProcesses(desc.SessionId);
                    }
                    break;

                case SessionChangeReason.SessionLogoff:
                    StopWatchingProcesses(desc.SessionId);
                    break;
            }
        }

        /// <summary>
        /// Unhooks Exited and disposes each Process handle so that exits during shutdown cause no
        /// restarts. Disposing a Process does not end the program. The array copy is needed because
        /// StopWatching removes from the collection being looped over.
        /// </summary>
        protected override void OnShutdown() {
            base.OnShutdown();
            lock (_processInfos) {
                ProcessInfo[] infos = _processInfos.ToArray();
                foreach (ProcessInfo info in infos) {
                    StopWatching(info);
                }
            }
        }

        /// <summary>
        /// A session id of -1 means the currently active session. For each program not yet tracked
        /// in that session, it makes up to two tries to get a live process, then logs the tracked
        /// set.
        /// </summary>
        private void StartWatchingProcesses(int sessionId = -1) {
            if (sessionId == -1) {
                sessionId = _systemManager.GetActiveSessionId();
            }
            lock (_processInfos) {
                foreach (string programName in _programNames) {
                    string file = Path.Combine(_folder, programName);
                    if (!_processInfos.Any(i => (i.SessionId == sessionId) && i.File.Equals(file, StringComparison.OrdinalIgnoreCase))) {
                        int attempts = 0;
                        // Each try either finds or starts the program; a process that has already
                        // exited by the time it is watched is untracked and disposed, and counts
                        // as a failed try.
                        while (true) {
                            Process process = GetOrStartProcess(file, sessionId);
                            ProcessInfo info = new ProcessInfo(sessionId, file, process);
                            if (process != null) {
                                StartWatching(info);
                                if (HasProcessExited(process)) {
                                    StopWatching(info);
                                    process.Dispose();
                                    process = null;
                                }
                            }
                            // Short-circuit: a live process breaks out at once without counting.
                            // Otherwise attempts goes 0 to 1 and loops, then 1 to 2 on the second
                            // failure, which takes the delayed path.
                            if ((process != null) || (++attempts == 2)) {
                                if (process == null) {
                                    StopWatching(info);
                                    EventLog.WriteEntry($"Process {info} kept immediately exiting, or the process object was invalid. Delaying start of this process.", EventLogEntryType.Warning);
                                    // info still holds the Process it was built with, which is
                                    // null or already disposed; HasProcessExited reports that as
                                    // exited, so HandleRestartCheck will retry it.
                                    _processInfos.Add(info);
                                    info.NeedDelayedRestart = true;
                                    StartRestartCheckTimer();
                                }
                                break;
                            }
                        }
                    }
                }
                EventLog.WriteEntry($"Monitoring process(es): {((_processInfos.Count == 0) ? "(none)" : string.Join(", ", _processInfos))}.", EventLogEntryType.Information);
            }
        }

        /// <summary>
        /// Looks for a running copy of the exact file in the given session, and starts one only if
        /// none is found. The lookup is retried once on error; a second failure rethrows the first
        /// exception. A failed start returns null.
        /// </summary>
        private Process GetOrStartProcess(string file, int sessionId) {
            int failures = 0;
            bool checkedProcesses = false;
            Exception firstException = null;
            Process process = null;
            string processName = Path.GetFileNameWithoutExtension(file);
            do {
                try {
                    Process[] processesByName = Process.GetProcessesByName(processName);
                    // SessionId is tested first, so MainModule is only read for processes in the
                    // target session. An exception from any one of them aborts the whole lookup
                    // and counts as a failure.
                    process = processesByName.FirstOrDefault(p => (p.SessionId == sessionId) && p.MainModule.FileName.Equals(file, StringComparison.OrdinalIgnoreCase));
                    checkedProcesses = true;
                } catch (Exception ex) {
                    EventLog.WriteEntry($"Error occurred while checking for existing process {processName}: {ex}", EventLogEntryType.Warning);
                    if (firstException == null) {
                        firstException = ex;
                    }
                    failures++;
                    if (failures == 2) {
                        throw firstException;
                    }
                }
            }
            while (!checkedProcesses);
            if (process == null) {
                process = StartProcess(file, sessionId);
            }
            return process;
        }

        /// <summary>
        /// Returns null if the launch throws Win32Exception, or if the new process id no longer
        /// maps to a running process.
        /// </summary>
        private Process StartProcess(string file, int sessionId) {
            SystemManager.PROCESS_INFORMATION processInfo;
            try {
                _systemManager.StartProcess(file, out processInfo, sessionId, false);
            } catch (Win32Exception) {
                return null;
            }
            try {
                // GetProcessById throws ArgumentException when no process with that id is running,
                // for example when the program already quit.
                return Process.GetProcessById((int)processInfo.dwProcessId);
            } catch (ArgumentException) {
                return null;
            }
        }

        /// <summary>
        /// EnableRaisingEvents must be true, or Process.Exited is never raised.
        /// </summary>
        private void StartWatching(ProcessInfo info) {
            lock (_processInfos) {
                info.Process.EnableRaisingEvents = true;
                info.Process.Exited += Process_Exited;
                _processInfos.Add(info);
            }
        }

        /// <summary>
        /// Removing an entry that is not in the collection does nothing, so this may be called on
        /// an entry that was already removed or never added.
        /// </summary>
        private void StopWatching(ProcessInfo info) {
            lock (_processInfos) {
                _processInfos.Remove(info);
                if (info.Process != null) {
                    info.Process.Exited -= Process_Exited;
                    info.Process.Dispose();
                }
            }
        }

        /// <summary>
        /// Raised on a pool thread. The entry is found by reference to the sender, which is
        /// disposed here whether or not an entry matches; an exit of an untracked process only ends
        /// there.
        /// </summary>
        private void Process_Exited(object sender, EventArgs e) {
            try {
                ProcessInfo info;
                lock (_processInfos) {
                    Process process = (Process)sender;
                    info = _processInfos.FirstOrDefault(i => i.Process == process);
                    process.Dispose();
                    if (info != null) {
                        EventLog.WriteEntry($"Process {info} exited.", EventLogEntryType.Information);
                        RestartProcess(info);
                    }
                }
            } catch (Exception ex) {
                HandleError(ex);
            }
        }

        private void StopWatchingProcesses(int sessionId) {
            lock (_processInfos) {
                // Logoff also prunes entries from any session whose process has already exited,
                // unless they wait for a delayed restart.
                foreach (ProcessInfo info in _processInfos.Where(i => (HasProcessExited(i.Process) && !i.NeedDelayedRestart) || (i.SessionId == sessionId)).ToArray()) {
                    StopWatching(info);
                }
            }
        }

        /// <summary>
        /// Any exception, including the one from a null or unusable Process, counts as exited.
        /// </summary>
        private bool HasProcessExited(Process process) {
            try {
                return process.HasExited;
            } catch {
                return true;
            }
        }

        /// <summary>
        /// Arms the one-shot timer only when it is not already pending, so repeated calls do not
        /// push the due time back.
        /// </summary>
        private void StartRestartCheckTimer() {
            if (!_isRestartTimerActive) {
                lock (_restartCheckTimerLocker) {
                    if (!_isRestartTimerActive) {
                        _restartCheckTimer.Change((int)_restartCheckTimerInterval.TotalMilliseconds, Timeout.Infinite);
                        _isRestartTimerActive = true;
                        EventLog.WriteEntry("Restart timer started.", EventLogEntryType.Information);
                    }
                }
            }
        }

        private void StopRestartCheckTimer() {
            if (_isRestartTimerActive) {
                lock (_restartCheckTimerLocker) {
                    if (_isRestartTimerActive) {
                        _isRestartTimerActive = false;
                        _restartCheckTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        EventLog.WriteEntry("Restart timer stopped.", EventLogEntryType.Information);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the timer thread. Delayed entries whose process is now running get their flags
        /// and fast-exit count cleared. The rest are restarted if old enough, and the timer is
        /// re-armed while any remained delayed at the start of the pass.
        /// </summary>
        private void HandleRestartCheck(object state) {
            try {
                lock (_processInfos) {
                    EventLog.WriteEntry("Handling delayed process restarts.", EventLogEntryType.Information);
                    ProcessInfo[] runningInfos = _processInfos.Where(i => i.NeedDelayedRestart && !HasProcessExited(i.Process)).ToArray();
                    foreach (ProcessInfo info in runningInfos) {
                        info.NeedDelayedRestart = false;
                        info.ExitedFastCount = 0;
                    }
                    ProcessInfo[] delayedInfos = _processInfos.Where(i => i.NeedDelayedRestart).ToArray();
                    DateTime now = DateTime.Now;
                    // Example: an entry whose last try was 0.4 s ago waits for the next pass; one
                    // tried 31 s ago is restarted.
                    foreach (ProcessInfo info in delayedInfos.Where(i => (i.StartTryTime > now) || ((now - i.StartTryTime) > _minDelayedRestartTime)).ToArray()) {
                        RestartProcess(info);
                    }
                    EventLog.WriteEntry("Done handling delayed process restarts.", EventLogEntryType.Information);
                    // delayedInfos was taken before the restarts, so a pass that restarted
                    // something re-arms once more; the next pass then sees the process running and
                    // clears its flag.
                    if (delayedInfos.Length == 0) {
                        StopRestartCheckTimer();
                    } else {
                        lock (_restartCheckTimerLocker) {
                            _isRestartTimerActive = true;
                            _restartCheckTimer.Change((int)_restartCheckTimerInterval.TotalMilliseconds, Timeout.Infinite);
                        }
                    }
                }
            } catch (Exception ex) {
                HandleError(ex);
            }
        }

        /// <summary>
        /// Drops the entry when its session is no longer active or its state can't be read.
        /// Otherwise it either flags a delay or tries to restart at once. NeedDelayedRestart stays
        /// set after a successful restart and is cleared by the next timer pass.
        /// </summary>
        private void RestartProcess(ProcessInfo info) {
            SystemManager.SessionConnectionState? sessionState = info.GetSessionState();
            if (!sessionState.HasValue || (sessionState.Value != SystemManager.SessionConnectionState.WTSActive)) {
                EventLog.WriteEntry($"Process {info} exited and will no longer be monitored.", EventLogEntryType.Information);
                StopWatching(info);
            } else {
                DateTime now = DateTime.Now;
                // Example: started at 10.000 s and exited at 10.250 s gives 250 ms, a fast exit. A
                // StartTryTime in the future counts as not fast. A restart from the timer is never
                // fast, because it needs more than 1 s since the last try.
                bool exitedFast = (now >= info.StartTryTime) && ((now - info.StartTryTime).TotalMilliseconds < 300.0);
                // The counter is capped at _maxExitFastCount. For example, two fast exits in a row
                // take it from 0 to 2, and the second one triggers the delayed path instead of an
                // immediate restart.
                if (exitedFast && (info.ExitedFastCount < _maxExitFastCount)) {
                    info.ExitedFastCount++;
                }
                if (exitedFast && (info.ExitedFastCount == _maxExitFastCount)) {
                    EventLog.WriteEntry($"Delaying restart of process {info}.", EventLogEntryType.Information);
                    info.NeedDelayedRestart = true;
                    StartRestartCheckTimer();
                } else {
                    try {
                        // Set before the attempt, so the next exit is measured from this try even
                        // if the program was already running.
                        info.StartTryTime = now;
                        Process process = GetOrStartProcess(info.File, info.SessionId);
                        if (process == null) {
                            EventLog.WriteEntry($"Process {info} restart attempt failed, will retry later.", EventLogEntryType.Information);
                            info.NeedDelayedRestart = true;
                            StartRestartCheckTimer();
                        } else {
                            process.EnableRaisingEvents = true;
                            process.Exited += Process_Exited;
                            // The old Process was already disposed in Process_Exited, so the entry
                            // is pointed at the new one.
                            info.Process = process;
                            if (info.NeedDelayedRestart) {
                                EventLog.WriteEntry($"Process {info} was restarted after delay.", EventLogEntryType.Information);
                            } else {
                                EventLog.WriteEntry($"Process {info} was restarted.", EventLogEntryType.Information);
                            }
                        }
                    } catch (Exception ex) {
                        EventLog.WriteEntry($"Error trying to restart process {info}: {ex}", EventLogEntryType.Error);
                        // An exception drops the entry for good; the program is watched again only
                        // after a new logon or console connect.
                        StopWatching(info);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the state can't be read, and callers treat null as not active.
        /// </summary>
        private SystemManager.SessionConnectionState? GetSessionState(int sessionId) {
            try {
                return _systemManager.GetSessionState(sessionId);
            } catch (Win32Exception) {
                return null;
            }
        }

        /// <summary>
        /// Sessions whose user name is SYSTEM, compared case-insensitively, are never watched.
        /// </summary>
        private bool IsUserSession(int sessionId) {
            return !_systemManager.GetUserNameBySessionId(sessionId).Equals("SYSTEM", StringComparison.OrdinalIgnoreCase);
        }

        private void HandleError(Exception ex) {
            EventLog.WriteEntry($"Error occurred: {ex}", EventLogEntryType.Error);
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Runs from the constructor, before the service starts. Without these flags,
        /// OnSessionChange and OnShutdown would not be called.
        /// </summary>
        private void InitializeComponent() {
            ServiceName = "CtmMonitor";
            CanHandleSessionChangeEvent = true;
            CanShutdown = true;
        }


        /// <summary>
        /// State for one watched program in one session. Only Process, StartTryTime,
        /// ExitedFastCount and NeedDelayedRestart change after construction, and only under the
        /// lock on the owning collection.
        /// </summary>
        class ProcessInfo {
            private readonly SystemManager _systemManager = new SystemManager();

            public ProcessInfo(int sessionId, string file, Process process) {
                SessionId = sessionId;
                Process = process;
                File = file;
                // Creation counts as the first start try for fast-exit timing.
                StartTryTime = DateTime.Now;
            }

            public string GetUserName() {
                return _systemManager.GetUserNameBySessionId(SessionId);
            }

            public SystemManager.SessionConnectionState? GetSessionState() {
                try {
                    return _systemManager.GetSessionState(SessionId);
                } catch (Win32Exception) {
                    return null;
                }
            }

            /// <summary>
            /// Reads the session state and user name on every call, so each log line that prints an
            /// entry makes these lookups again.
            /// </summary>
            public override string ToString() {
                SystemManager.SessionConnectionState? sessionState = GetSessionState();
                return $"{ProcessName} in session {SessionId} ({GetUserName()}, {(sessionState.HasValue ? sessionState.ToString() : "(unknown)")})";
            }

            public int SessionId { get; private set; }
            public string File { get; private set; }
            public Process Process { get; set; }
            public DateTime StartTryTime { get; set; }
            public int ExitedFastCount { get; set; }
            public bool NeedDelayedRestart { get; set; }

            public string ProcessName {
                get { return Path.GetFileNameWithoutExtension(File); }
            }
        }

        /// <summary>
        /// Keyed by session id. KeyedCollection throws ArgumentException when Add meets a key
        /// already present, so it holds at most one entry per session.
        /// </summary>
        class ProcessInfoCollection : KeyedCollection<int, ProcessInfo> {
            protected override int GetKeyForItem(ProcessInfo item) {
                return item.SessionId;
            }
        }
    }
}
