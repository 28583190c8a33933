using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Peldenor.Core.Diagnostics
{
    /// <summary>
    /// Writes time-stamped lines to one log file. Each line is written only when the switch
    /// given to Open lets its level through; nothing is written while no file is open.
    /// </summary>
    public static class Tracer
    {
        private static readonly object _locker = new object();
        private static StreamWriter _writer;
        private static TraceSwitch _switch;

        public static bool IsOpen
        {
            get { return _writer != null; }
        }

        /// <summary>
        /// Opens the file, creating it and its folder when missing; append false starts it empty.
        /// </summary>
        public static void Open(string file, bool append, TraceSwitch traceSwitch)
        {
            lock (_locker)
            {
                Close();
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
                _writer = new StreamWriter(file, append) { AutoFlush = true };
                _switch = traceSwitch;
            }
        }

        public static void Close()
        {
            lock (_locker)
            {
                if (_writer != null)
                {
                    _writer.Dispose();
                    _writer = null;
                }
            }
        }

        public static void WriteInfo(string format, params object[] args)
        {
            Write(TraceLevel.Info, format, args);
        }

        public static void WriteError(string format, params object[] args)
        {
            Write(TraceLevel.Error, format, args);
        }

        public static void WriteUnhandled(Exception exception)
        {
            Write(TraceLevel.Error, "Unhandled error: {0}", exception);
        }

        /// <summary>
        /// Notes the calling method and its arguments at the Verbose level.
        /// </summary>
        public static void MethodStart(params object[] args)
        {
            Write(TraceLevel.Verbose, "Start {0}({1})", GetCallerName(), string.Join(", ", args ?? new object[0]));
        }

        public static void MethodEnd()
        {
            Write(TraceLevel.Verbose, "End {0}", GetCallerName());
        }

        private static string GetCallerName()
        {
            var method = new StackFrame(2).GetMethod();
            return method == null ? string.Empty : method.DeclaringType.Name + "." + method.Name;
        }

        private static void Write(TraceLevel level, string format, params object[] args)
        {
            lock (_locker)
            {
                if (_writer == null || _switch == null || _switch.Level < level)
                    return;

                string text = args == null || args.Length == 0 ? format : string.Format(CultureInfo.CurrentCulture, format, args);
                _writer.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1,-7} {2}", DateTime.Now, level, text);
            }
        }
    }
}
