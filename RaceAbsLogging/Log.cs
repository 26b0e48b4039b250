/*
 * Holds one log entry, stamped with the local time when no time is given, and renders it as
 * timestamp, bracketed level and message.
 */
using System;

namespace RaceAbsLogging
{
    /// <summary>
    /// One log entry: its text, level and time.
    /// </summary>
    public class Log
    {
        public Log(string message, LogLevel level) : this(message, level, DateTime.Now)
        {
        }

        public Log(string message, LogLevel level, DateTime time)
        {
            Message = message;
            Type = level;
            Time = time;
        }

        public string Message { get; }

        public LogLevel Type { get; }

        public DateTime Time { get; }

        public override string ToString()
        {
            // The level prints by its enum name, such as [Warn].
            return Time.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + Type + "] " + Message;
        }
    }
}
