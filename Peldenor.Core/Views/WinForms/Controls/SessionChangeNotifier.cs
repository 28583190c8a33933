using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Peldenor.Core.Views.WinForms.Controls
{
    /// <summary>
    /// Invisible control that reports when the current Windows session is locked and unlocked.
    /// It listens only while its window handle exists, so it must be hosted in a shown window.
    /// </summary>
    public class SessionChangeNotifier : Control
    {
        #region Fields

        private const int NOTIFY_FOR_THIS_SESSION = 0;
        private const int WM_WTSSESSION_CHANGE = 0x02B1;
        private const int WTS_SESSION_LOCK = 0x7;
        private const int WTS_SESSION_UNLOCK = 0x8;

        #endregion // Fields

        #region Events

        /// <summary>
        /// Occurs when the session is locked.
        /// </summary>
        public event EventHandler SessionSuspended;

        /// <summary>
        /// Occurs when the session is unlocked.
        /// </summary>
        public event EventHandler SessionResumed;

        #endregion // Events

        #region Methods

        /// <summary>
        /// Registers the new handle for session change notifications.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            WTSRegisterSessionNotification(Handle, NOTIFY_FOR_THIS_SESSION);
        }

        /// <summary>
        /// Unregisters the handle before it goes away.
        /// </summary>
        protected override void OnHandleDestroyed(EventArgs e)
        {
            WTSUnRegisterSessionNotification(Handle);
            base.OnHandleDestroyed(e);
        }

        /// <summary>
        /// Raises <see cref="SessionSuspended"/> or <see cref="SessionResumed"/> for a session
        /// lock or unlock message.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_WTSSESSION_CHANGE)
            {
                int reason = m.WParam.ToInt32();
                if (reason == WTS_SESSION_LOCK)
                {
                    SessionSuspended?.Invoke(this, EventArgs.Empty);
                }
                else if (reason == WTS_SESSION_UNLOCK)
                {
                    SessionResumed?.Invoke(this, EventArgs.Empty);
                }
            }
            base.WndProc(ref m);
        }

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSRegisterSessionNotification(IntPtr hWnd, int dwFlags);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSUnRegisterSessionNotification(IntPtr hWnd);

        #endregion // Methods
    }
}
