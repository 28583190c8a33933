// Stand-in for Peldenor.Core.Runtime.SystemManager, the Windows session and process API (session
// state and user, starting a program in a user's session, logging off) that Service.exe and CTM's
// App call. Here the only session is the current one with the current user, programs start
// through Process.Start, and LogOff only writes a line to the program's log (Tracer).
using System;
using System.Diagnostics;
using Peldenor.Core.Diagnostics;

namespace Peldenor.Core.Runtime {
    public class SystemManager {
        public enum SessionConnectionState {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit
        }

        public struct PROCESS_INFORMATION {
            public uint dwProcessId;
        }

        public int GetActiveSessionId() {
            using (Process process = Process.GetCurrentProcess()) {
                return process.SessionId;
            }
        }

        /// <summary>
        /// The current session is active; any other session is unknown (null).
        /// </summary>
        public SessionConnectionState? GetSessionState(int sessionId) {
            if (sessionId == GetActiveSessionId()) {
                return SessionConnectionState.WTSActive;
            }
            return null;
        }

        public string GetUserNameBySessionId(int sessionId) {
            return Environment.UserName;
        }

        /// <summary>
        /// Starts the file in the current session. A failed start throws Win32Exception, as
        /// Process.Start does.
        /// </summary>
        public void StartProcess(string file, out PROCESS_INFORMATION processInfo, int sessionId, bool inheritHandles) {
            using (Process process = Process.Start(new ProcessStartInfo(file) { UseShellExecute = false })) {
                processInfo = new PROCESS_INFORMATION { dwProcessId = (uint)process.Id };
            }
        }

        public void LogOff(bool force) {
            Tracer.WriteInfo("Log off requested (force={0}); the stand-in SystemManager does not log off.", force);
        }
    }
}
