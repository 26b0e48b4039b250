using System;

namespace RaceAbsLogging
{
    /// <summary>
    /// Carries a <see cref="Log"/> entry to the listeners of a log.
    /// </summary>
    public class LogEvent : EventArgs
    {
        public LogEvent(Log log)
        {
            LogObject = log;
        }

        public Log LogObject { get; }
    }
}
