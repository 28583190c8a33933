using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Peldenor.Core.Security
{
    /// <summary>
    /// Logs a Windows user on with a name and password and impersonates that user until disposed.
    /// </summary>
    public class Impersonator : IDisposable
    {
        #region Fields

        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        /// <summary>
        /// User name as LogonUser takes it, without the domain part.
        /// </summary>
        private readonly string _userName;

        /// <summary>
        /// Domain for LogonUser: the given domain, "." for a local account, or <c>null</c> for a
        /// "user@domain" name.
        /// </summary>
        private readonly string _domain;

        private readonly string _password;

        /// <summary>
        /// Logon token of the user; <see cref="IntPtr.Zero"/> before a logon.
        /// </summary>
        private IntPtr _token;

        /// <summary>
        /// Impersonation in effect; <c>null</c> before <see cref="Impersonate"/>.
        /// </summary>
        private WindowsImpersonationContext _context;

        #endregion // Fields

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="Impersonator"/> class.
        /// </summary>
        /// <param name="name">User name: "DOMAIN\user", "user@domain", or a local account's
        /// name.</param>
        /// <param name="password">Password of the user.</param>
        public Impersonator(string name, string password)
        {
            int slash = name.IndexOf('\\');
            if (slash >= 0)
            {
                _domain = name.Substring(0, slash);
                _userName = name.Substring(slash + 1);
            }
            else if (name.Contains("@"))
            {
                _userName = name;
            }
            else
            {
                _domain = ".";
                _userName = name;
            }
            _password = password;
        }

        #endregion // Constructors

        #region Methods

        /// <summary>
        /// Logs the user on and impersonates it on the current thread.
        /// </summary>
        /// <exception cref="Win32Exception">The logon failed, for example for a wrong
        /// password.</exception>
        public void Impersonate()
        {
            if (!LogonUser(_userName, _domain, _password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out _token))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            _context = WindowsIdentity.Impersonate(_token);
        }

        /// <summary>
        /// Ends the impersonation and releases the logon token.
        /// </summary>
        public void Dispose()
        {
            if (_context != null)
            {
                _context.Undo();
                _context.Dispose();
                _context = null;
            }
            if (_token != IntPtr.Zero)
            {
                CloseHandle(_token);
                _token = IntPtr.Zero;
            }
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        #endregion // Methods
    }
}
