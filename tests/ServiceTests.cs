using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace CTM.Tests
{
    /// <summary>
    /// The service (Service.exe) under mono-service, beside the built CTM.exe, which exits at once
    /// here since WPF can't load. MONO_EVENTLOG_TYPE=local: makes its event log one file per entry.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// The entries' messages in order: each file holds six header lines, then the message.
        /// </summary>
        private static string[] ReadEntries(string logFolder)
        {
            return Directory.GetFiles(logFolder, "*.log", SearchOption.AllDirectories)
                .OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f)))
                .Select(f => string.Join("\n", File.ReadAllLines(f).Skip(6)).TrimEnd('\0'))
                .ToArray();
        }

        private static void WaitUntil(Func<bool> condition, TimeSpan bound)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && (watch.Elapsed < bound))
            {
                Thread.Sleep(200);
            }
        }

        [Fact]
        public void Service_starts_CTM_restarts_it_on_exit_and_delays_restarts_after_fast_exits()
        {
            string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string lockFile = Path.Combine(temp, "service.lock");
            string logFolder = Path.Combine(temp, "log");
            Directory.CreateDirectory(logFolder);
            var start = new ProcessStartInfo("mono-service", $"-l:{lockFile} -d:{AppDomain.CurrentDomain.BaseDirectory} Service.exe") { UseShellExecute = false };
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + logFolder;
            try
            {
                using (var script = Process.Start(start))
                {
                    script.WaitForExit(); // The script sends the service to the background.
                }
                WaitUntil(() => ReadEntries(logFolder).Any(e => e == "Restart timer started."), TimeSpan.FromSeconds(60));
            }
            finally
            {
                WaitUntil(() => File.Exists(lockFile), TimeSpan.FromSeconds(10));
                using (var kill = Process.Start("kill", File.ReadAllText(lockFile).Trim()))
                {
                    kill.WaitForExit();
                }
                WaitUntil(() => !File.Exists(lockFile), TimeSpan.FromSeconds(10));
            }
            string[] entries = ReadEntries(logFolder);
            Directory.Delete(temp, true);

            Assert.False(File.Exists(lockFile), "The service did not stop.");
            string process = $"CTM in session {Process.GetCurrentProcess().SessionId} ({Environment.UserName}, WTSActive)";
            int monitoring = Array.IndexOf(entries, $"Monitoring process(es): {process}.");
            int exited = Array.IndexOf(entries, $"Process {process} exited.");
            int restarted = Array.IndexOf(entries, $"Process {process} was restarted.");
            int delaying = Array.IndexOf(entries, $"Delaying restart of process {process}.");
            int timer = Array.IndexOf(entries, "Restart timer started.");
            Assert.True((0 <= monitoring) && (monitoring < exited) && (exited < restarted) && (restarted < delaying) && (delaying < timer), string.Join("\n", entries));
        }
    }
}
