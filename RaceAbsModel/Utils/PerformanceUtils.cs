using System;
using System.Threading.Tasks;
using RaceAbsLogging;

namespace RaceAbsModel.Utils
{
    /// <summary>
    /// Runs work off the calling thread.
    /// </summary>
    public static class PerformanceUtils
    {
        private static readonly Logger _log = Logger.GetLogger();

        /// <summary>
        /// Starts the action on the thread pool; an exception it throws is logged.
        /// </summary>
        public static Task DoAsync(Action action)
        {
            return Task.Run(action).ContinueWith(LogFault, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Starts the asynchronous work on the thread pool; an exception it throws is logged.
        /// </summary>
        public static Task DoAsync(Func<Task> work)
        {
            return Task.Run(work).ContinueWith(LogFault, TaskContinuationOptions.OnlyOnFaulted);
        }

        private static void LogFault(Task task)
        {
            Exception ex = task.Exception.GetBaseException();
            _log.Error("Background work failed: " + ex.Message, ex);
        }
    }
}
