/*
 * Keeps one shared logger, and every level method funnels into Write. Write builds a Log entry
 * from the message, adding the exception's message when one is given. It appends a fuller line,
 * carrying the caller's member, line number and exception text, to the current day's file under
 * the application-data folder, then raises LogCreated. One lock serialises the file appends across
 * threads, and I/O or access failures are swallowed so that listeners still receive the entry.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace RaceAbsLogging
{
    /// <summary>
    /// The program's log. Each entry is appended to the day's log file under
    /// %APPDATA%\Ixdalin_Engineering_GmbH\RaceAbs and handed to the <see cref="LogCreated"/> listeners.
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// Created once when the class initialises; the private constructor leaves GetLogger as the
        /// only way to reach it.
        /// </summary>
        private static readonly Logger _instance = new Logger();
        private readonly object _fileLock = new object();

        /// <summary>
        /// Raised for every entry written, on the thread that wrote it.
        /// </summary>
        public static event EventHandler<LogEvent> LogCreated;

        private Logger()
        {
        }

        /// <summary>
        /// The folder that holds the log files.
        /// </summary>
        public static string LogFolder
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Ixdalin_Engineering_GmbH", "RaceAbs");
            }
        }

        /// <summary>
        /// The file the entries of the given day are written to.
        /// </summary>
        public static string LogFileFor(DateTime day)
        {
            return Path.Combine(LogFolder, "RaceAbs_" + day.ToString("yyyyMMdd") + ".log");
        }

        public static Logger GetLogger()
        {
            return _instance;
        }

        /// <summary>
        /// The compiler fills member and line from the call site, so callers pass only the message.
        /// </summary>
        public void Info(string message, [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            Write(LogLevel.Info, message, null, member, line);
        }

        public void Status(string message, [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            Write(LogLevel.Status, message, null, member, line);
        }

        public void Trace(string message, [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            Write(LogLevel.Trace, message, null, member, line);
        }

        public void Debug(string message, [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            Write(LogLevel.Debug, message, null, member, line);
        }

        public void Warn(string message, [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            Write(LogLevel.Warn, message, null, member, line);
        }

        public void Warn(string message, Exception ex, [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            Write(LogLevel.Warn, message, ex, member, line);
        }

        public void Error(string message, [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            Write(LogLevel.Error, message, null, member, line);
        }

        public void Error(string message, Exception ex, [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            Write(LogLevel.Error, message, ex, member, line);
        }

        public void Fatal(string message, [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            Write(LogLevel.Fatal, message, null, member, line);
        }

        public void Fatal(string message, Exception ex, [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            Write(LogLevel.Fatal, message, ex, member, line);
        }

        private void Write(LogLevel level, string message, Exception ex, string member, int line)
        {
            DateTime now = DateTime.Now;
            StringBuilder text = new StringBuilder(message ?? string.Empty);
            // For example, "Read failed" with an exception message "Timeout" becomes "Read failed
            // (Timeout)". An identical exception message is not repeated.
            if (ex != null && !string.Equals(ex.Message, message))
            {
                text.Append(" (").Append(ex.Message).Append(')');
            }

            Log log = new Log(text.ToString(), level, now);
            // Only the file line carries the caller and the full exception text with its stack
            // trace; listeners get the shorter entry.
            string fileLine = log + " <" + member + ":" + line + ">";
            if (ex != null)
            {
                fileLine += Environment.NewLine + ex;
            }

            try
            {
                lock (_fileLock)
                {
                    // The folder may not exist yet; CreateDirectory does nothing when it already
                    // does.
                    Directory.CreateDirectory(LogFolder);
                    // The file is picked by the entry's own time, so entries after midnight go
                    // into the next day's file.
                    File.AppendAllText(LogFileFor(now), fileLine + Environment.NewLine);
                }
            }
            catch (IOException)
            {
                // A log file that cannot be written must not stop the program; the listeners still
                // get the entry.
            }
            catch (UnauthorizedAccessException)
            {
            }

            // Raised outside the lock, so a slow listener does not block other writers; an
            // exception from a listener reaches the caller of the level method.
            LogCreated?.Invoke(this, new LogEvent(log));
        }
    }
}
