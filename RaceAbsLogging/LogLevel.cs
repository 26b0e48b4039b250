namespace RaceAbsLogging
{
    /// <summary>
    /// Severity of a log entry. The log panel shows the levels up to <see cref="Info"/> (value 4)
    /// and leaves out the more verbose ones.
    /// </summary>
    public enum LogLevel
    {
        Fatal = 0,
        Error = 1,
        Warn = 2,
        Status = 3,
        Info = 4,
        Debug = 5,
        Trace = 6,

        /// <summary>
        /// A step of a process that ended well; written by process logs such as the flasher's,
        /// not by the <see cref="Logger"/>.
        /// </summary>
        Success = 7
    }
}
