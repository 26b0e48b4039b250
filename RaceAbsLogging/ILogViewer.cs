using System;

namespace RaceAbsLogging
{
    /// <summary>
    /// A producer of log entries that a log view can show: it hands each entry on through
    /// <see cref="DumpItemLogs"/> and asks the view to empty itself through <see cref="ClearView"/>.
    /// </summary>
    public interface ILogViewer
    {
        event EventHandler<LogEvent> DumpItemLogs;

        event EventHandler ClearView;
    }
}
