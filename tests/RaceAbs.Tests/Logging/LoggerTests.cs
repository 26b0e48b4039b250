/*
 * Checks the logger's fan-out and the log view's queue. A Warn entry reaches both the listeners of
 * the static LogCreated event and the file that Logger.LogFileFor gives for the entry's time. The
 * queue test reads an ObservableQueue while another thread adds to it.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using RaceAbsLogging;
using RaceAbsViewMvvm.Models;
using Xunit;

namespace RaceAbs.Tests.Logging
{
    public class LoggerTests
    {
        [Fact]
        public void EntryReachesFileAndListenersWithLevelAndText()
        {
            var seen = new ConcurrentQueue<Log>();
            // The event is static and may fire for entries from other tests, so entries go into a
            // thread-safe queue and are picked out by a unique marker. The handler is removed in
            // finally so it does not outlive the test.
            EventHandler<LogEvent> handler = (s, e) => seen.Enqueue(e.LogObject);
            Logger.LogCreated += handler;
            try
            {
                string marker = Guid.NewGuid().ToString("N");
                Logger.GetLogger().Warn("pump " + marker, new InvalidOperationException("valve stuck"));

                Log log = Assert.Single(seen, l => l.Message.Contains(marker));
                Assert.Equal(LogLevel.Warn, log.Type);
                // The exception's message becomes part of the entry's text.
                Assert.Contains("valve stuck", log.Message);

                string file = File.ReadAllText(Logger.LogFileFor(log.Time));
                Assert.Contains("pump " + marker, file);
                // The file also records the name of the calling test method.
                Assert.Contains(nameof(EntryReachesFileAndListenersWithLevelAndText), file);
            }
            finally
            {
                Logger.LogCreated -= handler;
            }
        }

        /// <summary>
        /// The log view's queue, read through as its grid does while entries come in on another
        /// thread.
        /// </summary>
        [Fact]
        public void LogViewQueueReadsWhileEntriesComeIn()
        {
            var queue = new ObservableQueue<Log>();
            queue.EnqueueRange(new[] { new Log("first", LogLevel.Info), new Log("second", LogLevel.Info) });

            int read = 0;
            // Each step waits until another thread has enqueued one more entry. Enumeration
            // neither throws nor sees the added entries, so it ends after the two that were
            // present when it began.
            foreach (Log log in queue)
            {
                Task.Run(() => queue.EnqueueRange(new[] { new Log("later", LogLevel.Info) })).Wait();
                read++;
            }

            Assert.Equal(2, read);
        }
    }
}
