using System;
using System.Collections.Generic;
using System.IO;
using RaceAbsLogging;
using Xunit;

namespace RaceAbs.Tests.Logging
{
    public class LoggerTests
    {
        [Fact]
        public void EntryReachesFileAndListenersWithLevelAndText()
        {
            var seen = new List<Log>();
            string marker = Guid.NewGuid().ToString("N");
            // Other tests log on their own threads meanwhile; only this test's entry is kept.
            EventHandler<LogEvent> handler = (s, e) =>
            {
                if (e.LogObject.Message.Contains(marker))
                {
                    seen.Add(e.LogObject);
                }
            };
            Logger.LogCreated += handler;
            try
            {
                Logger.GetLogger().Warn("pump " + marker, new InvalidOperationException("valve stuck"));

                Log log = Assert.Single(seen, l => l.Message.Contains(marker));
                Assert.Equal(LogLevel.Warn, log.Type);
                Assert.Contains("valve stuck", log.Message);

                string file = File.ReadAllText(Logger.LogFileFor(log.Time));
                Assert.Contains("pump " + marker, file);
                Assert.Contains(nameof(EntryReachesFileAndListenersWithLevelAndText), file);
            }
            finally
            {
                Logger.LogCreated -= handler;
            }
        }
    }
}
