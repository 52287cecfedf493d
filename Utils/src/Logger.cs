using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace Utils
{
    /// <summary>
    /// Writes dated lines to "&lt;program name&gt;.log" in the application folder (SystemInfo), so
    /// a service without a console still leaves a trace. Logging never throws.
    /// </summary>
    public class Logger
    {
        private static readonly Lazy<Logger> lazy =
            new Lazy<Logger>(() => new Logger());
        public static Logger Instance { get { return lazy.Value; } }

        private readonly object fileLock = new object();

        public enum Severity
        {
            INFO,
            WARNING,
            ERROR
        }

        public enum Level
        {
            Error,
            Warning,
            Info
        }

        private Logger()
        {
            LogFilePath = Path.Combine(SystemInfo.SystemInfo.Instance.ApplicationDirName,
                Process.GetCurrentProcess().ProcessName + ".log");
        }

        public string LogFilePath { get; }

        /// <summary>
        /// With withDetails the exception's stack trace and inner exceptions are written too.
        /// </summary>
        public void Log(Exception exception, bool withDetails = false, Level level = Level.Error)
        {
            Write(level.ToString().ToUpperInvariant(), withDetails ? exception.ToString() : exception.GetType().Name + ": " + exception.Message);
        }

        /// <summary>
        /// With withCaller the calling method's name is written before the message.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Log(string message, Severity severity, bool withCaller)
        {
            Write(severity.ToString(), withCaller ? CallerName() + ": " + message : message);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Error(string message, bool withCaller)
        {
            Write(Severity.ERROR.ToString(), withCaller ? CallerName() + ": " + message : message);
        }

        public void Warning(string message)
        {
            Write(Severity.WARNING.ToString(), message);
        }

        /// <summary>
        /// The method that called the public Log or Error method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string CallerName()
        {
            var method = new StackTrace(2).GetFrame(0)?.GetMethod();
            return method == null ? "?" : method.DeclaringType?.Name + "." + method.Name;
        }

        private void Write(string severity, string text)
        {
            try
            {
                lock (fileLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
                    File.AppendAllText(LogFilePath, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2}{3}", DateTime.Now, severity, text, Environment.NewLine));
                }
            }
            catch
            {
                // A log that cannot be written must not stop the program.
            }
        }
    }
}
